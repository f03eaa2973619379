using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZallaNix.PipeSizing;

namespace ZallaNix.UIForm
{
    public partial class PipeSizingSettings : Window
    {
        private PipeSizingSettingsViewModel vm;
        /// <summary>
        /// Set by the Cancel button; when true, closing skips the unsaved-changes question.
        /// </summary>
        private bool cancelPressed;
        /// <summary>
        /// The only table whose PropertyChanged this window listens to; WatchTable swaps it.
        /// </summary>
        private TableRowViewModel watchedTable;

        /// <summary>
        /// Splitter names are appended, e.g. "GridPlacement:PipeSizingSettings:Tables".
        /// </summary>
        private const string SplitterKey = "GridPlacement:PipeSizingSettings:";

        public PipeSizingSettingsViewModel ViewModel => vm;

        public PipeSizingSettings(PipeSizingSettingsViewModel vm)
        {
            InitializeComponent();
            Attach(vm);
            // Reads this.vm when called, not now, so after an import the gate uses the imported
            // view model.
            PipeSizingEditGate.Attach(this, () => this.vm.TryEdit());
            WPFUtil.SetRevitAsOwner(this);
        }

        /// <summary>
        /// Import calls this again on a new view model, after Detach; every subscription here must
        /// have its removal in Detach.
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
            // True only when the copy prompt was closed with OK.
            vm.ShowCopyDialog = prompt => new PipeSizingTableCopy(prompt).ShowDialog() == true;
            // BaseUnitChanged only fires on later changes, so the headers are set once here.
            SetFlowHeaders();
            SetLookupHeaders();
            // Also unhooks the previous view model's table, which Detach leaves hooked.
            WatchTable();
        }

        private void Detach()
        {
            vm.BaseUnitChanged -= SetFlowHeaders;
            vm.BaseUnitChanged -= SetLookupHeaders;
            vm.PropertyChanged -= Vm_PropertyChanged;
            vm.EditTableNameRequested -= EditTableName;
            vm.EditCategoryNameRequested -= EditCategoryName;
        }

        /// <summary>A new or copied table is still being named — jump to its name cell</summary>
        private void EditTableName(TableRowViewModel row)
        {
            PipeSizingGrids.EditFirstCell(gridTables, row, 1);
        }

        /// <summary>The flow headers carry the base unit</summary>
        private void SetFlowHeaders()
        {
            // A horizontal-only table shows a single flow column, so it is headed just "Flow".
            colHorizontal.Header = FlowHeader(watchedTable?.HorizontalOnly == true ? "Flow" : "Horizontal Flow");
            colVertical.Header = FlowHeader("Vertical Flow");
        }

        private TextBlock FlowHeader(string column)
        {
            // E.g. "Vertical Flow" with the base unit in brackets on a second line.
            return new TextBlock
            {
                Text = column + "\n(" + vm.BaseUnit + ")",
                TextAlignment = TextAlignment.Center
            };
        }

        /// <summary>The lookup headers come from the selected category</summary>
        private void SetLookupHeaders()
        {
            var category = vm.SelectedCategory;
            colLookupCount.Header = new TextBlock { Text = category?.LookupCountHeader ?? "" };
            colLookupLoad.Header = new TextBlock { Text = category?.LookupLoadHeader ?? "" };
        }

        private void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(vm.SelectedCategory)) SetLookupHeaders();
            if (e.PropertyName == nameof(vm.SelectedTable)) WatchTable();
        }

        /// <summary>A horizontal-only table has no second flow column</summary>
        private void WatchTable()
        {
            // Unhook before re-hooking, so an old table stops driving the columns and no table
            // gets the handler twice.
            if (watchedTable != null) watchedTable.PropertyChanged -= Table_PropertyChanged;
            watchedTable = vm.SelectedTable;
            if (watchedTable != null) watchedTable.PropertyChanged += Table_PropertyChanged;
            SetVerticalColumns();
        }

        private void Table_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(TableRowViewModel.HorizontalOnly)) SetVerticalColumns();
        }

        private void SetVerticalColumns()
        {
            var visibility = watchedTable?.HorizontalOnly == true ? Visibility.Collapsed : Visibility.Visible;
            colVertical.Visibility = visibility;
            colNoVertical.Visibility = visibility;
            SetFlowHeaders();
        }

        /// <summary>Keyboard focus takes the row along: the row being edited is the selected one</summary>
        private void Row_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var row = sender as DataGridRow;
            if (row != null && !row.IsSelected) row.IsSelected = true;
        }

        /// <summary>A new or copied category is still being named — jump to its name cell</summary>
        private void EditCategoryName(CategoryRowViewModel row)
        {
            PipeSizingGrids.EditFirstCell(gridCategories, row, 0);
        }

        /// <summary>Writes the grids' pending edits to the view model</summary>
        private void CommitGrids()
        {
            PipeSizingGrids.Commit(gridTables, gridValues, gridCategories, gridLookup);
        }

        private void EditCurves_Click(object sender, RoutedEventArgs e)
        {
            EditCurves();
        }

        /// <summary>The grids commit first, so the curves window sees the current edits</summary>
        private void EditCurves()
        {
            CommitGrids();
            new PipeSizingDemandCurves(vm, this).ShowDialog();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            CommitGrids();
            // Rules first: the rename plan is only built from settings that pass them.
            if (RulesBroken()) return;
            if (!AskRenameInFamilies()) return;
            DialogResult = true;
        }

        /// <summary>When the settings were renamed, asks whether the values in the project's
        /// families should be renamed too. Returns false to go back to the settings;
        /// No saves the settings without renaming</summary>
        private bool AskRenameInFamilies()
        {
            // Recomputed on every OK
            vm.RenamePlan = null;

            var renames = vm.Renames();
            if (renames.Count == 0) return true;

            var plan = LoadCategoryRenames.Plan(vm.Doc, vm.Commit(), renames);
            if (plan.IsEmpty) return true;

            var answer = PipeSizingDialogs.AskYesNoCancel("Rename the families' values too?", plan.Question());
            // Yes goes on; No returns true (save without renaming); Cancel returns false (back to
            // the settings).
            if (answer != true) return answer != null;

            // Every element must be borrowed before any renaming; one blocked element stops the
            // rename.
            var blocked = PipeSizingBorrow.Borrow(vm.Doc, plan.Elements);
            if (blocked.Count > 0)
            {
                var where = blocked.Values.First();
                // Names only the first blocked element; e.g. 3 blocked adds ", and 2 more can't be
                // changed either".
                DMUtil.MessageBoxWarning("The families' values can't be renamed: " + where.Name + " " + where.Reason +
                    (blocked.Count > 1 ? string.Format(", and {0} more can't be changed either", blocked.Count - 1) : "") +
                    ". " + PipeSizingBorrow.WhatToDo(blocked.Values) + " Or answer No to save the settings without renaming them.");
                // RenamePlan stays null here, so a later No still saves without renaming.
                return false;
            }

            vm.RenamePlan = plan;
            return true;
        }

        /// <summary>Shows the first broken rule — it has to be fixed before the settings can be
        /// applied. A broken curve opens the curves window; a broken cell gets the cursor.
        /// The context, if any, is added to the message.</summary>
        private bool RulesBroken(string context = null)
        {
            var broken = vm.CheckRules();
            if (broken == null) return false;

            vm.ShowRuleBroken(broken);
            if (broken.Cell != null)
            {
                // Brings the grid up to date with what ShowRuleBroken selected, so the scroll
                // finds the row.
                UpdateLayout();
                gridValues.ScrollIntoView(broken.Cell);
            }

            DMUtil.MessageBoxWarning(context == null ? broken.Message : broken.Message + "\n\n" + context);
            // The curves window is modal and commits the grids again before opening.
            if (broken.Curve != null) EditCurves();
            if (broken.Cell != null)
            {
                // The focused column follows which flow broke the rule.
                PipeSizingGrids.FocusCell(gridValues, broken.Cell,
                    broken.Break.Vertical ? colVertical : colHorizontal);
            }
            return true;
        }

        /// <summary>A file that breaks the rules is not exported</summary>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            CommitGrids();
            if (RulesBroken("Fix this before exporting.")) return;
            vm.Export();
        }

        /// <summary>Reload the whole window on the imported view model</summary>
        private void Import_Click(object sender, RoutedEventArgs e)
        {
            CommitGrids();

            var next = vm.Import();
            // Null leaves the window on the current view model.
            if (next == null) return;

            // Detach first, so the old view model's events stop reaching this window.
            Detach();
            Attach(next);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            cancelPressed = WPFUtil.IsCancelButtonPress();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!DialogResult.GetValueOrDefault() && !cancelPressed)
            {
                // Commit first, so a cell still being edited counts towards HasChanges.
                CommitGrids();
                // No -> abandon the edits and close; Cancel -> stay in place
                if (vm.HasChanges() && !WPFUtil.ConfirmDiscardChanges("Pipe Size Settings")) { e.Cancel = true; return; }
            }

            // Reached only when the window really closes; a kept-open close returns above.
            Detach();
            WPFUtil.SavePlacement(this, "");
            SaveSplitter(colSystemTypes, "SystemTypes");
            SaveSplitter(colTables, "Tables");
        }

        /// <summary>Restores the window placement and the saved splitter widths</summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
            LoadSplitter(colSystemTypes, "SystemTypes");
            LoadSplitter(colTables, "Tables");
        }

        private static void SaveSplitter(ColumnDefinition column, string name)
        {
            // Only a fixed, positive width is saved.
            if (column.Width.IsAbsolute && column.Width.Value > 0)
                DMUtil.RegPut(SplitterKey + name, column.Width.Value.ToString("R", CultureInfo.InvariantCulture));
        }

        private static void LoadSplitter(ColumnDefinition column, string name)
        {
            double width = DMUtil.RegGetDouble(SplitterKey + name);
            // Zero or less keeps the XAML width; the stored width is never set below MinWidth.
            if (width > 0) column.Width = new GridLength(Math.Max(width, column.MinWidth));
        }
    }

    /// <summary>Grid editing helpers shared by the settings window and the demand curves window</summary>
    static class PipeSizingGrids
    {
        /// <summary>Puts the cursor in the given cell of the row — the row's name — when the
        /// row has just been added or copied.</summary>
        public static void EditFirstCell(DataGrid grid, object row, int column)
        {
            // Deferred: the row's controls only exist once it has been rendered
            grid.Dispatcher.BeginInvoke(new Action(() =>
            {
                grid.ScrollIntoView(row);
                grid.UpdateLayout();
                // A column index past the last column does nothing.
                if (grid.Columns.Count <= column) return;
                var cell = grid.Columns[column].GetCellContent(row);
                // A cell already showing a TextBox takes focus directly; any other cell is put
                // into edit mode through CurrentCell.
                if (cell is TextBox) { ((TextBox)cell).Focus(); ((TextBox)cell).SelectAll(); }
                else if (cell != null)
                {
                    grid.CurrentCell = new DataGridCellInfo(row, grid.Columns[column]);
                    grid.Focus();
                    // BeginEdit acts on the current cell, so CurrentCell and focus come first.
                    grid.BeginEdit();
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>Selects the cell that broke a rule and puts the cursor in it. Deferred:
        /// the row can only be scrolled into view once the grid has been laid out.</summary>
        public static void FocusCell(DataGrid grid, object row, DataGridColumn column)
        {
            grid.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Scrolling to the column as well lets GetCellContent find the cell after the
                // layout pass.
                grid.ScrollIntoView(row, column);
                grid.UpdateLayout();
                grid.SelectedItem = row;
                grid.CurrentCell = new DataGridCellInfo(row, column);

                // If the cell holds no TextBox, the cell is still selected but nothing takes
                // focus.
                var box = FindTextBox(column.GetCellContent(row));
                if (box != null) { box.Focus(); box.SelectAll(); }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Depth-first; returns the first TextBox found, or null.
        /// </summary>
        private static TextBox FindTextBox(DependencyObject d)
        {
            if (d == null) return null;
            if (d is TextBox) return (TextBox)d;
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); i++)
            {
                TextBox box = FindTextBox(System.Windows.Media.VisualTreeHelper.GetChild(d, i));
                if (box != null) return box;
            }
            return null;
        }

        /// <summary>A cell or row a user was still editing must reach the view model side
        /// before it is read</summary>
        public static void Commit(params DataGrid[] grids)
        {
            foreach (var grid in grids)
            {
                // Cell before row, so the cell's value is part of what the row commits.
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
                grid.CommitEdit(DataGridEditingUnit.Row, true);
            }

            // A TextBox still being edited hasn't written back its binding until LostFocus
            var box = Keyboard.FocusedElement as TextBox;
            if (box != null)
            {
                var binding = box.GetBindingExpression(TextBox.TextProperty);
                if (binding != null) binding.UpdateSource();
            }
        }
    }

    /// <summary>Makes a TextBox, an EditBox or a ComboBox commit its binding when Enter
    /// is pressed. Attach with PipeSizingFields.Commit="True".</summary>
    public static class PipeSizingFields
    {
        public static readonly DependencyProperty CommitProperty =
            DependencyProperty.RegisterAttached("Commit", typeof(bool), typeof(PipeSizingFields),
                new PropertyMetadata(false, OnCommitChanged));

        public static bool GetCommit(DependencyObject d)
        {
            return (bool)d.GetValue(CommitProperty);
        }

        public static void SetCommit(DependencyObject d, bool value)
        {
            d.SetValue(CommitProperty, value);
        }

        private static void OnCommitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = d as UIElement;
            // Only a change to true attaches handlers.
            if (element == null || !(bool)e.NewValue) return;

            element.PreviewKeyDown += (s, args) =>
            {
                // Return is the Enter key.
                if (args.Key == Key.Return) Update(s as DependencyObject);
            };

            // A combo box also commits when its drop-down closes
            var combo = d as ComboBox;
            if (combo != null)
            {
                // A pick from the drop-down is committed without waiting for Enter.
                combo.DropDownClosed += (s, args) => Update(combo);
            }
        }

        private static void Update(DependencyObject d)
        {
            var combo = d as ComboBox;
            // Checked in this order; the first matching type commits and returns, and any other
            // type is left as it is.
            if (combo != null) { var b = combo.GetBindingExpression(ComboBox.TextProperty); if (b != null) b.UpdateSource(); return; }

            var editBox = d as EditBox;
            if (editBox != null) { var b = editBox.GetBindingExpression(EditBox.TextProperty); if (b != null) b.UpdateSource(); return; }

            var box = d as TextBox;
            if (box != null) { var b = box.GetBindingExpression(TextBox.TextProperty); if (b != null) b.UpdateSource(); }
        }

        /// <summary>Commits the binding of the field that has the keyboard focus</summary>
        public static void CommitFocused()
        {
            var d = Keyboard.FocusedElement as DependencyObject;
            if (d == null) return;

            // The text box of an editable combo box commits through the combo box
            var box = d as TextBox;
            ComboBox combo;
            // An editable combo box's text lives in its template's TextBox; the binding sits on
            // the ComboBox's Text.
            if (box != null && (combo = box.TemplatedParent as ComboBox) != null) { Update(combo); return; }

            // Starts at the focused element itself and walks up the visual tree to the nearest
            // enclosing EditBox.
            for (DependencyObject p = d; p != null; p = System.Windows.Media.VisualTreeHelper.GetParent(p))
            {
                var editor = p as EditBox;
                if (editor != null) { Update(editor); return; }
            }
            Update(d);
        }
    }
}
