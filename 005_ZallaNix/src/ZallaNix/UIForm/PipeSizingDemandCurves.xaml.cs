using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZallaNix.PipeSizing;

namespace ZallaNix.UIForm
{
    public partial class PipeSizingDemandCurves : Window
    {
        /// <summary>
        /// Shared with the settings window that opened this one, so it outlives this window.
        /// </summary>
        private readonly PipeSizingSettingsViewModel vm;
        private readonly PipeSizingSettingsViewModel.CurveSnapshot snapshot;

        /// <summary>
        /// Holds the splitter column width between sessions.
        /// </summary>
        private const string CurvesWidthKey = "GridPlacement:PipeSizingDemandCurves:Curves";

        public PipeSizingDemandCurves(PipeSizingSettingsViewModel vm, Window owner)
        {
            InitializeComponent();
            this.vm = vm;
            DataContext = vm;
            Owner = owner;

            // Cancel restores the curves from this snapshot
            snapshot = vm.SnapshotCurves();
            // Removed in Window_Closing, so the shared view model doesn't keep calling into a
            // closed window.
            vm.EditCurveNameRequested += EditCurveName;
            PipeSizingEditGate.Attach(this, vm.TryEdit);
        }

        /// <summary>A new demand curve is still being named — jump to its name cell</summary>
        private void EditCurveName(CurveRowViewModel row)
        {
            PipeSizingGrids.EditFirstCell(gridCurves, row, 0);
        }

        /// <summary>Keyboard focus takes the row along: the row being edited is the selected one</summary>
        private void Row_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var row = sender as DataGridRow;
            if (row != null && !row.IsSelected) row.IsSelected = true;
        }

        private void CommitGrids()
        {
            PipeSizingGrids.Commit(gridCurves, gridTankPoints, gridValvePoints);
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // A cell still being edited must reach the points before the check below
            CommitGrids();

            // The dialog stays open when a curve is broken, with that curve selected
            PipeSizingSettingsViewModel.RuleBroken broken = vm.CheckCurves();
            if (broken != null)
            {
                vm.SelectedCurve = broken.Curve;
                DMUtil.MessageBoxWarning(broken.Message);
            }
            else DialogResult = true;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Anything but OK abandons the edits
            if (!DialogResult.GetValueOrDefault()) vm.RestoreCurves(snapshot);

            vm.EditCurveNameRequested -= EditCurveName;
            WPFUtil.SavePlacement(this, "");
            // Only a fixed, positive width is saved; a star or auto width leaves the stored value
            // as it was. "R" with the invariant culture reads back exactly under any locale.
            if (colCurves.Width.IsAbsolute && colCurves.Width.Value > 0)
                DMUtil.RegPut(CurvesWidthKey, colCurves.Width.Value.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>Restores the window placement and the saved splitter width</summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);

            double width = DMUtil.RegGetDouble(CurvesWidthKey);
            // A stored width of zero or less keeps the XAML width; a stored width below MinWidth
            // is raised to it.
            if (width > 0) colCurves.Width = new GridLength(Math.Max(width, colCurves.MinWidth));
        }
    }
}
