using ZallaNix.PipeSizing;
using ZallaNix.MCP.Tools;
using ZallaNix.Utilities.Extensions;
using System;
using System.Windows;

namespace ZallaNix.UIForm
{
  public partial class PipeInstanceEdit : Window
  {
    /// <summary>
    /// The view model is the window's DataContext, so list bindings and selection logic live there;
    /// this window only forwards events to it.
    /// </summary>
    readonly PipeInstanceEditViewModel vm;
    /// <summary>
    /// Stays false until the window has loaded, so SelectionChanged events raised while bindings
    /// are first applied do not reach the view model.
    /// </summary>
    bool loaded;

    public PipeInstanceEdit( PipeInstanceEditViewModel vm )
    {
      InitializeComponent();
      this.vm = vm;
      DataContext = vm;
      WPFUtil.SetRevitAsOwner( this );
      // Once the window is loaded, the view model gets one SelectionChanged call for the initial
      // selection.
      this.Loaded += ( s, e ) =>
      {
        loaded = true;
        vm.SelectionChanged();
      };
    }

    void ItemList_SelectionChanged( object sender, System.Windows.Controls.SelectionChangedEventArgs e )
    {
      if( loaded ) vm.SelectionChanged();
    }

    void Exit_Click( object sender, RoutedEventArgs e )
    {
      Close();
    }

    void Window_Closing( object sender, System.ComponentModel.CancelEventArgs e )
    {
      // Placement is saved under an empty key, matching the key used in Window_SourceInitialized.
      WPFUtil.SavePlacement( this, "" );
    }

    void Window_SourceInitialized( object sender, EventArgs e )
    {
      // Restoring placement here, before the window is shown, avoids a visible jump in position.
      WPFUtil.LoadPlacement( this, "", true );
      itemList.Focus();
    }
  }

  public class PipeSizeOption
  {
    public bool IsVaries;
    public double? SizeFt;
    public string TableId;
    public string Text;
    public override string ToString() => Text;

    /// <summary>
    /// Equality ignores Text. IsVaries wins over the others; sizes compare in inches rounded to 4
    /// places, so SizeFt 0.5 gives "size:6" and nearby float values match; without a size the table
    /// id decides.
    /// </summary>
    string Key =>
      IsVaries ? "varies"
        : SizeFt.HasValue ? "size:" + Math.Round( SizeFt.Value * 12, 4 ) : "table:" + TableId;

    public override bool Equals( object obj )
    {
      return obj is PipeSizeOption option && option.Key == Key;
    }

    /// <summary>
    /// Hashes the same Key as Equals, so equal options hash alike in dictionaries and sets.
    /// </summary>
    public override int GetHashCode() => Key.GetHashCode();
  }

  public class PipeInstanceItem : ViewModelBase
  {
    bool _isSelected;

    public PipeInstanceItem( Autodesk.Revit.DB.Plumbing.Pipe pipe,
      PipeSizingPipeData settings, bool isEnabled, string toolTip )
    {
      Pipe = pipe;
      Settings = settings;
      SystemType = MepCurveShared.SystemTypeOf( pipe ) as Autodesk.Revit.DB.Plumbing.PipingSystemType;
      IsEnabled = isEnabled;
      ToolTip = toolTip;
      // Items start selected exactly when they are enabled.
      _isSelected = isEnabled;
      Refresh();
    }

    public Autodesk.Revit.DB.Plumbing.Pipe Pipe { get; }
    public PipeSizingPipeData Settings { get; }
    public Autodesk.Revit.DB.Plumbing.PipeSegment Segment { get; private set; }
    public Autodesk.Revit.DB.Plumbing.PipingSystemType SystemType { get; }
    public double DiameterFt { get; private set; }
    public string Size { get; private set; }
    public string Name { get; private set; }
    public bool IsEnabled { get; }
    public string ToolTip { get; }

    public bool IsSelected
    {
      get => _isSelected;
      set
      {
        _isSelected = value;
        RaisePropertyChanged( nameof( IsSelected ) );
      }
    }

    public void Refresh()
    {
      DiameterFt = ((Autodesk.Revit.DB.MEPCurve) Pipe).Diameter;
      // Reading PipeSegment can throw; any exception leaves Segment null.
      try { Segment = Pipe.PipeSegment; }
      catch { Segment = null; }
      Size = FormatSize( Pipe.Document, DiameterFt );
      // A missing pipe type leaves the text before the colon empty, while the size and element id
      // still follow.
      Name = $"{Pipe.PipeType?.Name}: {Size} ({Pipe.Id.GetIdValue()})";
      RaisePropertyChanged( nameof( Name ) );
    }

    public static string FormatSize( Autodesk.Revit.DB.Document doc, double ft ) =>
      PipeSizingUnits.FormatSize( doc.GetUnits(), ft );
  }
}
