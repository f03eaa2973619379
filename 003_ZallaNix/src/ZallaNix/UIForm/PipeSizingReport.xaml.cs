using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix.UIForm
{
    /// <summary>One alert — a rendered text line plus the Revit elements to select when it's clicked.</summary>
    public class PipeSizingReportRow
    {
        public string Title { get; set; }
        public string Detail { get; set; }
        public List<long> ElementIds { get; set; } = new List<long>();
    }

    public class PipeSizingReportViewModel
    {
        public string Summary { get; set; }
        public List<PipeSizingReportRow> Rows { get; } = new List<PipeSizingReportRow>();
    }

    /// <summary>
    /// Alert report; clicking a row selects the offending pipes in the model.
    /// </summary>
    public partial class PipeSizingReport : Window
    {
        readonly Action<List<long>> select;

        public PipeSizingReport(PipeSizingReportViewModel vm, Action<List<long>> select)
        {
            InitializeComponent();
            DataContext = vm;
            this.select = select;
            // Placement is restored when the source is initialized and saved on closing, in both
            // cases under this window's default placement name.
            WPFUtil.SetRevitAsOwner(this);
        }

        void Rows_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A row with no element ids can be selected but calls nothing, so select only ever
            // receives a non-empty list.
            if (listRows.SelectedItem is PipeSizingReportRow row && row.ElementIds.Count > 0)
                select(row.ElementIds);
        }

        void Window_SourceInitialized(object sender, EventArgs e)
            => WPFUtil.LoadPlacement(this);

        void Window_Closing(object sender, CancelEventArgs e)
            => WPFUtil.SavePlacement(this);
    }
}
