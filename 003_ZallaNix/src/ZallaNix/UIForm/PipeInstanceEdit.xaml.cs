/*
 * Backs a WPF window that lists Revit pipes for editing, using the supplied view model as its
 * DataContext. List selection changes reach the view model's SelectionChanged only after the
 * window has loaded, and one call is made on load. PipeSizeOption stands for one size choice
 * (varies, an explicit diameter or a table) and compares by a derived key. PipeInstanceItem wraps
 * one pipe with its settings, system type, segment and display text, which Refresh rebuilds from
 * the pipe.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ZallaNix.MCP.Core;
using ZallaNix.MCP.Tools;
using ZallaNix.PipeSizing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;


namespace ZallaNix.UIForm
{
    public partial class PipeInstanceEdit : Window
    {
        private readonly PipeInstanceEditViewModel vm;
        private bool loaded;

        public PipeInstanceEdit(PipeInstanceEditViewModel vm)
        {
            InitializeComponent();
            this.vm = vm;
            this.DataContext = vm;
            WPFUtil.SetRevitAsOwner(this);
            // Selection events raised before Loaded are ignored by ItemList_SelectionChanged, so
            // the view model first sees the selection here, once the window is fully built.
            this.Loaded += (s, e) => { loaded = true; vm.SelectionChanged(); };
        }

        private void ItemList_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (loaded) vm.SelectionChanged(); }
        private void Exit_Click(object sender, RoutedEventArgs e) { Close(); }
        
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) { WPFUtil.SavePlacement(this, ""); }
        private void Window_SourceInitialized(object sender, EventArgs e) { WPFUtil.LoadPlacement(this, "", true); itemList.Focus(); }
    }


    public class PipeSizeOption
    {
        public bool IsVaries;
        public double? SizeFt;
        public string TableId;
        public string Text;

        /// <summary>
        /// IsVaries wins over SizeFt, which wins over TableId; the size is turned into inches and
        /// rounded to four places, so SizeFt 0.5 gives "size:6".
        /// </summary>
        private string Key => IsVaries ? "varies" : SizeFt.HasValue ? "size:" + Math.Round(SizeFt.Value * 12, 4) : "table:" + TableId;
        public override string ToString() => Text;
        /// <summary>
        /// Equality and hashing use only Key, so options with different Text but the same size or
        /// table compare equal.
        /// </summary>
        public override bool Equals(object obj) => obj is PipeSizeOption o && o.Key == Key;
        public override int GetHashCode() => Key.GetHashCode();
    }


    public class PipeInstanceItem : ViewModelBase
    {
        private bool _isSelected;

        public PipeInstanceItem(Autodesk.Revit.DB.Plumbing.Pipe pipe, PipeSizingPipeData settings, bool isEnabled, string toolTip)
        {
            // Disabled items start unselected because _isSelected copies isEnabled; SystemType is
            // null when the pipe's system type is not a PipingSystemType.
            this.Pipe = pipe; this.Settings = settings; this.SystemType = MepCurveShared.SystemTypeOf(pipe) as PipingSystemType; this.IsEnabled = isEnabled; this.ToolTip = toolTip; _isSelected = isEnabled; Refresh();
        }
        public Autodesk.Revit.DB.Plumbing.Pipe Pipe { get; }
        public PipeSizingPipeData Settings { get; }
        public PipingSystemType SystemType { get; }
        public PipeSegment Segment { get; private set; }
        public double DiameterFt { get; private set; }
        public string Size { get; private set; }
        public string Name { get; private set; }
        public bool IsEnabled { get; }
        public string ToolTip { get; }
        public bool IsSelected { get => _isSelected; set { this._isSelected = value; RaisePropertyChanged("IsSelected"); } }
        public void Refresh()
        {
            DiameterFt = Pipe.Diameter;
            // Reading PipeSegment can throw, so any failure leaves Segment null instead of
            // stopping Refresh.
            try { this.Segment = Pipe.PipeSegment; } catch { Segment = null; }
            Size = FormatSize(Pipe.Document, DiameterFt);
            Name = $"{Pipe.PipeType?.Name}: {Size} ({Pipe.Id.GetIdValue()})";
            RaisePropertyChanged("Name");
        }
        public static string FormatSize(Document doc, double ft) => PipeSizingUnits.FormatSize(doc.GetUnits(), ft);
    }
}
