using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZallaNix.PipeSizing;

namespace ZallaNix.UIForm
{
	/// <summary>
	/// Pipe Size Settings dialog. Edits stay in the view-model until OK.
	/// </summary>
	public partial class PipeSizingSettings : Window
	{
		private PipeSizingSettingsViewModel vm;
		private bool cancelPressed;
		// The table whose HorizontalOnly checkbox the Vertical Flow columns follow.
		private TableRowViewModel watchedTable;
		// Registry key prefix for the remembered splitter widths.
		private const string SplitterKey = "GridPlacement:PipeSizingSettings:";

		public PipeSizingSettingsViewModel ViewModel => vm;

		public PipeSizingSettings(PipeSizingSettingsViewModel vm)
		{
			InitializeComponent();
			Attach(vm);
			// The lambda reads this.vm on each call, so after an Import the gate edits through the
			// new view-model.
			PipeSizingEditGate.Attach(this, () => this.vm.TryEdit());
			WPFUtil.SetRevitAsOwner(this);
		}

		/// <summary>
		/// Hooks the window up to a view-model - used at construction and again after an Import,
		/// which gives the dialog a whole new set of settings to edit.
		/// </summary>
		private void Attach(PipeSizingSettingsViewModel next)
		{
			vm = next;
			DataContext = vm;
			vm.BaseUnitChanged += SetFlowHeaders;
			vm.BaseUnitChanged += SetLookupHeaders;
			vm.PropertyChanged += Vm_PropertyChanged;
			vm.EditTableNameRequested += EditTableName;
			vm.EditCategoryNameRequested += EditCategoryName;
			// True only when the copy dialog is closed with OK.
			vm.ShowCopyDialog = prompt => new PipeSizingTableCopy(prompt).ShowDialog() == true;
			// The handlers above fire only on later changes, so the headers and columns are set
			// once here for the current state.
			SetFlowHeaders();
			SetLookupHeaders();
			WatchTable();
		}

		/// <summary>Unhooks the window from its view-model - called before switching to a new one.</summary>
		private void Detach()
		{
			// This must undo every subscription made in Attach, or the old view-model keeps
			// calling into this window after an Import.
			vm.BaseUnitChanged -= SetFlowHeaders;
			vm.BaseUnitChanged -= SetLookupHeaders;
			vm.PropertyChanged -= Vm_PropertyChanged;
			vm.EditTableNameRequested -= EditTableName;
			vm.EditCategoryNameRequested -= EditCategoryName;
		}

		private void EditTableName(TableRowViewModel row)
		{
			PipeSizingGrids.EditFirstCell(gridTables, row, 1);
		}

		private void SetFlowHeaders()
		{
			// With no selected table, the header reads "Horizontal Flow".
			colHorizontal.Header = FlowHeader(watchedTable?.HorizontalOnly == true ? "Flow" : "Horizontal Flow");
			colVertical.Header = FlowHeader("Vertical Flow");
		}

		/// <summary>The flow header - column name over the base unit.</summary>
		private TextBlock FlowHeader(string column)
		{
			// The column name goes on the first line and the base unit, in parentheses, on the
			// second, e.g. "Vertical Flow" over "(unit)".
			return new TextBlock { Text = column + "\n(" + vm.BaseUnit + ")", TextAlignment = TextAlignment.Center };
		}

		private void SetLookupHeaders()
		{
			var category = vm.SelectedCategory;
			// With no selected category, both headers are blank.
			colLookupCount.Header = new TextBlock { Text = category?.LookupCountHeader ?? "" };
			colLookupLoad.Header = new TextBlock { Text = category?.LookupLoadHeader ?? "" };
		}

		private void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(vm.SelectedCategory))
				SetLookupHeaders();
			if (e.PropertyName == nameof(vm.SelectedTable))
				WatchTable();
		}

		/// <summary>Follows the Horizontal Only checkbox of the selected table.</summary>
		private void WatchTable()
		{
			// The old table is unhooked first, so only the selected table drives the Vertical Flow
			// columns.
			if (watchedTable != null)
				watchedTable.PropertyChanged -= Table_PropertyChanged;
			watchedTable = vm.SelectedTable;
			if (watchedTable != null)
				watchedTable.PropertyChanged += Table_PropertyChanged;
			SetVerticalColumns();
		}

		private void Table_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(TableRowViewModel.HorizontalOnly))
				SetVerticalColumns();
		}

		/// <summary>
		/// Hides the Vertical Flow columns for a table that is horizontal only.
		/// </summary>
		private void SetVerticalColumns()
		{
			Visibility visibility = watchedTable?.HorizontalOnly == true ? Visibility.Collapsed : Visibility.Visible;
			colVertical.Visibility = visibility;
			colNoVertical.Visibility = visibility;
			SetFlowHeaders();
		}

		/// <summary>
		/// Tabbing into a row selects it, so the selected item follows the keyboard as well as the
		/// mouse.
		/// </summary>
		private void Row_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			if (sender is DataGridRow row && !row.IsSelected)
				row.IsSelected = true;
		}

		private void EditCategoryName(CategoryRowViewModel row)
		{
			PipeSizingGrids.EditFirstCell(gridCategories, row, 0);
		}

		/// <summary>Commits whatever's being edited in the grids.</summary>
		private void CommitGrids()
		{
			PipeSizingGrids.Commit(gridTables, gridValues, gridCategories, gridLookup);
		}

		private void EditCurves_Click(object sender, RoutedEventArgs e)
		{
			EditCurves();
		}

		private void EditCurves()
		{
			// Pending grid edits are committed before the curve dialog takes its snapshot.
			CommitGrids();
			new PipeSizingDemandCurves(vm, this).ShowDialog();
		}

		private void OK_Click(object sender, RoutedEventArgs e)
		{
			// Order matters: commit, then check the rules, then plan renames, so a plan is only
			// built from values that pass.
			CommitGrids();
			if (RulesBroken())
				return;
			if (!AskRenameInFamilies())
				return;
			DialogResult = true;
		}

		/// <summary>
		/// Works out what renaming would change in the families and asks whether to rename
		/// their values too.
		/// </summary>
		private bool AskRenameInFamilies()
		{
			// Cleared first so that a No answer, no renames or an empty plan all save with no
			// plan.
			vm.RenamePlan = null;
			var renames = vm.Renames();
			if (renames.Count == 0)
				return true;
			var plan = LoadCategoryRenames.Plan(vm.Doc, vm.Commit(), renames);
			if (plan.IsEmpty)
				return true;
			bool? answer = PipeSizingDialogs.AskYesNoCancel("Rename the families' values too?", plan.Question());
			// Cancel keeps the dialog open.
			if (answer == null)
				return false;
			// On a Yes, check now that the families can be changed.
			if (answer == false)
				return true;
			// Every entry returned is an element that can't be changed. The message names the
			// first one and counts the rest, e.g. 3 locked gives ", and 2 more can't be changed
			// either".
			var locked = PipeSizingBorrow.Borrow(vm.Doc, plan.Elements);
			if (locked.Count > 0)
			{
				PipeSizingBorrow.Locked reason = locked.Values.First();
				DMUtil.MessageBoxWarning($"The families' values can't be renamed: {reason.Name} {reason.Reason}" +
				                         (locked.Count > 1 ? $", and {locked.Count - 1} more can't be changed either" : "") +
				                         $". {PipeSizingBorrow.WhatToDo(locked.Values)} Or answer No to save the settings without renaming them.");
				return false;
			}
			// Set only on Yes with nothing locked.
			vm.RenamePlan = plan;
			return true;
		}

		/// <summary>Picks out the first rule the values break, and puts the dialog back there.</summary>
		private bool RulesBroken(string context = null)
		{
			var broken = vm.CheckRules();
			if (broken == null)
				return false;
			vm.ShowRuleBroken(broken);
			if (broken.Cell != null)
			{
				// Lay out first so the row can be scrolled into view.
				UpdateLayout();
				gridValues.ScrollIntoView(broken.Cell);
			}
			DMUtil.MessageBoxWarning(context == null ? broken.Message : broken.Message + "\n\n" + context);
			// A curve rule is fixed in the curve dialog, which opens modally after the warning.
			if (broken.Curve != null)
				EditCurves();
			// The cell is focused after the message box closes. Which column gets focus follows
			// whether the broken value is vertical or horizontal.
			if (broken.Cell != null)
				PipeSizingGrids.FocusCell(gridValues, broken.Cell, broken.Break.Vertical ? colVertical : colHorizontal);
			return true;
		}

		private void Export_Click(object sender, RoutedEventArgs e)
		{
			CommitGrids();
			if (RulesBroken("Fix this before exporting."))
				return;
			vm.Export();
		}

		private void Import_Click(object sender, RoutedEventArgs e)
		{
			CommitGrids();
			PipeSizingSettingsViewModel next = vm.Import();
			if (next == null)
				return;
			Detach();
			Attach(next);
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			// Records whether Cancel was really pressed, so Window_Closing can skip the discard
			// prompt for it.
			cancelPressed = WPFUtil.IsCancelButtonPress();
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Closed without OK or Cancel - commit the edits and ask before discarding changes.
			if (!DialogResult.GetValueOrDefault() && !cancelPressed)
			{
				CommitGrids();
				if (vm.HasChanges() && !WPFUtil.ConfirmDiscardChanges("Pipe Size Settings"))
				{
					// The close is stopped before Detach, so the window stays fully hooked up.
					e.Cancel = true;
					return;
				}
			}
			Detach();
			WPFUtil.SavePlacement(this);
			SaveSplitter(colSystemTypes, "SystemTypes");
			SaveSplitter(colTables, "Tables");
		}

		private void Window_SourceInitialized(object sender, EventArgs e)
		{
			WPFUtil.LoadPlacement(this);
			LoadSplitter(colSystemTypes, "SystemTypes");
			LoadSplitter(colTables, "Tables");
		}

		// One value per splitter, so saving one doesn't overwrite the others.
		private static void SaveSplitter(ColumnDefinition column, string name)
		{
			// Same rule as the curve dialog: only positive pixel widths, stored round-trippable
			// and culture-invariant.
			if (column.Width.IsAbsolute && column.Width.Value > 0)
				DMUtil.RegPut(SplitterKey + name, column.Width.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
		}

		private static void LoadSplitter(ColumnDefinition column, string name)
		{
			double width = DMUtil.RegGetDouble(SplitterKey + name);
			// Zero or missing keeps the XAML width. A stored width is never allowed below
			// MinWidth.
			if (width > 0)
				column.Width = new GridLength(Math.Max(width, column.MinWidth));
		}
	}

	/// <summary>
	/// Helpers shared by the grids of the pipe sizing dialogs.
	/// </summary>
	internal static class PipeSizingGrids
	{
		/// <summary>
		/// Scrolls the row into view and puts the cursor in its name cell.
		/// </summary>
		public static void EditFirstCell(DataGrid grid, object row, int column)
		{
			// Once the row has been added and laid out.
			grid.Dispatcher.BeginInvoke((Action)(() =>
			{
				grid.ScrollIntoView(row);
				grid.UpdateLayout();
				// A column index past the end of the grid does nothing.
				if (grid.Columns.Count <= column)
					return;
				var content = grid.Columns[column].GetCellContent(row);
				// A cell showing a TextBox is focused directly. Other content goes through the
				// grid's edit mode instead.
				if (content is TextBox textBox)
				{
					textBox.Focus();
					textBox.SelectAll();
				}
				else if (content != null)
				{
					grid.CurrentCell = new DataGridCellInfo(row, grid.Columns[column]);
					grid.Focus();
					grid.BeginEdit();
				}
			}), System.Windows.Threading.DispatcherPriority.Background);
		}

		/// <summary>
		/// Scrolls the cell into view and puts the cursor in it (selected), once the grid has
		/// realized its row - used to point out the value a checked rule points at.
		/// </summary>
		public static void FocusCell(DataGrid grid, object row, DataGridColumn column)
		{
			// Background priority runs after pending layout and render work, so a newly added row
			// has been generated by then.
			grid.Dispatcher.BeginInvoke((Action)(() =>
			{
				grid.ScrollIntoView(row, column);
				grid.UpdateLayout();
				grid.SelectedItem = row;
				grid.CurrentCell = new DataGridCellInfo(row, column);
				// The cell template may wrap the TextBox, so its visual tree is searched
				// depth-first.
				TextBox textBox = FindTextBox(column.GetCellContent(row));
				if (textBox != null)
				{
					textBox.Focus();
					textBox.SelectAll();
				}
			}), System.Windows.Threading.DispatcherPriority.Background);
		}

		private static TextBox FindTextBox(DependencyObject d)
		{
			if (d == null)
				return null;
			if (d is TextBox textBox)
				return textBox;
			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); ++i)
			{
				TextBox found = FindTextBox(VisualTreeHelper.GetChild(d, i));
				if (found != null)
					return found;
			}
			return null;
		}

		/// <summary>
		/// Commits the edits in the grids and the text box that has the keyboard focus.
		/// </summary>
		public static void Commit(params DataGrid[] grids)
		{
			foreach (DataGrid grid in grids)
			{
				// The cell is committed before the row, so the row commit includes the edit in the
				// open cell.
				grid.CommitEdit(DataGridEditingUnit.Cell, true);
				grid.CommitEdit(DataGridEditingUnit.Row, true);
			}
			// A text box outside the grids has not pushed its text yet if its binding updates on
			// lost focus, so it is pushed here.
			if (Keyboard.FocusedElement is TextBox focused)
				focused.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
		}
	}

	/// <summary>
	/// Attached property that commits a field's value on Enter, and a combo box's value when
	/// its list closes.
	/// </summary>
	public static class PipeSizingFields
	{
		public static readonly DependencyProperty CommitProperty =
			DependencyProperty.RegisterAttached("Commit", typeof(bool), typeof(PipeSizingFields),
				new PropertyMetadata(false, OnCommitChanged));

		public static bool GetCommit(DependencyObject d) => (bool)d.GetValue(CommitProperty);
		public static void SetCommit(DependencyObject d, bool value) => d.SetValue(CommitProperty, value);

		private static void OnCommitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (!(d is UIElement element) || !(bool)e.NewValue)
				return;
			// Commit on Enter.
			element.PreviewKeyDown += (s, args) =>
			{
				if (args.Key == Key.Enter)
					Update(s as DependencyObject);
			};
			if (d is ComboBox combo)
				// Commit when the drop-down closes.
				combo.DropDownClosed += (s, args) => Update(combo);
		}

		private static void Update(DependencyObject d)
		{
			// Editable combo boxes are committed through their Text binding rather than the
			// selection.
			if (d is ComboBox combo)
				combo.GetBindingExpression(ComboBox.TextProperty)?.UpdateSource();
			else if (d is EditBox editBox)
				editBox.GetBindingExpression(EditBox.TextProperty)?.UpdateSource();
			else if (d is TextBox textBox)
				textBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
		}

		/// <summary>
		/// Commits the field that has the keyboard focus.
		/// </summary>
		public static void CommitFocused()
		{
			if (!(Keyboard.FocusedElement is DependencyObject focused))
				return;
			// The text box inside an editable combo box - commit the combo box.
			if (focused is TextBox textBox && textBox.TemplatedParent is ComboBox combo)
			{
				Update(combo);
				return;
			}
			// Walks up from the focused element, so focus inside an EditBox commits the EditBox
			// itself.
			for (DependencyObject walk = focused; walk != null; walk = VisualTreeHelper.GetParent(walk))
			{
				if (walk is EditBox editBox)
				{
					Update(editBox);
					return;
				}
			}
			Update(focused);
		}
	}
}
