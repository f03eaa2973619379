/*
 * Edits the demand curves of the settings view-model shared with the owner dialog. The curves are
 * snapshotted when the window opens and restored whenever it closes without DialogResult true. OK
 * commits pending grid edits and asks the view-model to check the curves. If a curve is broken, it
 * is selected, a warning is shown and the window stays open. Every close also unhooks the
 * name-edit request and saves the placement and the curves column width.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
	/// <summary>
	/// Dialog behind 'Edit Demand Curves' in the Pipe Size Settings dialog - the curves are
	/// restored unless it is closed with OK.
	/// </summary>
	public partial class PipeSizingDemandCurves : Window
	{
		private readonly PipeSizingSettingsViewModel vm;
		private readonly PipeSizingSettingsViewModel.CurveSnapshot snapshot;
		private const string CurvesWidthKey = "GridPlacement:PipeSizingDemandCurves:Curves";

		public PipeSizingDemandCurves(PipeSizingSettingsViewModel vm, Window owner)
		{
			InitializeComponent();
			this.vm = vm;
			DataContext = vm;
			Owner = owner;
			// Taken before any edit, so Window_Closing can put the curves back after Cancel or the
			// close box.
			snapshot = vm.SnapshotCurves();
			vm.EditCurveNameRequested += EditCurveName;
			PipeSizingEditGate.Attach(this, vm.TryEdit);
		}

		private void EditCurveName(CurveRowViewModel row)
		{
			PipeSizingGrids.EditFirstCell(gridCurves, row, 0);
		}

		private void Row_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			if (sender is DataGridRow row && !row.IsSelected)
				row.IsSelected = true;
		}

		private void CommitGrids() => PipeSizingGrids.Commit(gridCurves, gridTankPoints, gridValvePoints);

		private void OK_Click(object sender, RoutedEventArgs e)
		{
			CommitGrids();
			var broken = vm.CheckCurves();
			if (broken != null)
			{
				vm.SelectedCurve = broken.Curve;
				DMUtil.MessageBoxWarning(broken.Message);
				return;
			}
			DialogResult = true;
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (!DialogResult.GetValueOrDefault())
				vm.RestoreCurves(snapshot);
			// Unhooked on every close, because the view-model stays with the owner dialog and
			// would otherwise keep calling into this window.
			vm.EditCurveNameRequested -= EditCurveName;
			WPFUtil.SavePlacement(this);
			if (colCurves.Width.IsAbsolute && colCurves.Width.Value > 0)
				DMUtil.RegPut(CurvesWidthKey, colCurves.Width.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
		}

		private void Window_SourceInitialized(object sender, EventArgs e)
		{
			WPFUtil.LoadPlacement(this);
			double width = DMUtil.RegGetDouble(CurvesWidthKey);
			// Only a positive stored width is applied, raised to the column's MinWidth if it is
			// smaller.
			if (width > 0)
				colCurves.Width = new GridLength(Math.Max(width, colCurves.MinWidth));
		}
	}
}
