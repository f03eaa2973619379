/*
 * Drives a dialog for choosing a sizing table per system type and editing its schedule title,
 * column headings and column widths. Each PipeSizingTablePickerItem works on the value returned by
 * Copy() of a table's ScheduleLabels, and builds PipeSizingTableColumn rows whose getter and
 * setter delegates read and write that value directly. PipeSizingTablePickerViewModel filters the
 * items by the selected system type and, outside editing mode, remembers the last picked table id
 * in the registry. The window checks the selection and any custom widths before closing with
 * DialogResult true, and stores its placement and the pick column's width for the next opening.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZallaNix.PipeSizing;
using Newtonsoft.Json;

namespace ZallaNix.UIForm
{
    public class PipeSizingTablePickerItem : ViewModelBase
    {
        public string TableId;
        public string SystemTypeKey;
        public string Text;
        readonly string tableName;
        public readonly ScheduleLabels Labels;
        /// <summary>
        /// JSON snapshot taken at construction; LabelsChanged compares the current serialization
        /// against it, so an edit that is later undone compares equal again.
        /// </summary>
        readonly string originalJson;
        public PipeSizingTablePickerItem(SizingTableData table, string systemTypeKey, string text,
                                         PipeSizingProjectOptions options, string unit)
        {
            TableId = table.Id;
            SystemTypeKey = systemTypeKey;
            Text = text;
            tableName = table.Name ?? "";
            Labels = table.ScheduleOrDefault().Copy();
            originalJson = JsonConvert.SerializeObject(Labels);
            // A blank size heading becomes "SIZE". The flow headings store null when blank or
            // equal to the unit default, so the shown heading keeps following the unit.
            Columns = new List<PipeSizingTableColumn>
            {
                new PipeSizingTableColumn("Size", () => Labels.SizeHeading,
                    v => Labels.SizeHeading = string.IsNullOrWhiteSpace(v) ? "SIZE" : v,
                    () => Labels.SizeWidth, v => Labels.SizeWidth = v, options.SizeColumnWidth),
                new PipeSizingTableColumn("Horizontal", () => Labels.HorizontalHeadingFor(unit, table.HorizontalOnly),
                    v => Labels.HorizontalHeading = DefaultIsNull(v, ScheduleLabels.DefaultHorizontalHeading(unit, table.HorizontalOnly)),
                    () => Labels.HorizontalWidth, v => Labels.HorizontalWidth = v, options.FlowColumnWidth),
            };
            // Horizontal-only tables get no vertical column, so Columns holds two entries instead
            // of three.
            if (!table.HorizontalOnly)
                Columns.Add(new PipeSizingTableColumn("Vertical", () => Labels.VerticalHeadingFor(unit),
                    v => Labels.VerticalHeading = DefaultIsNull(v, ScheduleLabels.DefaultVerticalHeading(unit)),
                    () => Labels.VerticalWidth, v => Labels.VerticalWidth = v, options.FlowColumnWidth));
        }
        /// <summary>
        /// Example: with unitDefault "A", both "  " and "A" give null, while "B" stays "B".
        /// </summary>
        static string DefaultIsNull(string value, string unitDefault) =>
            string.IsNullOrWhiteSpace(value) || value == unitDefault ? null : value;
        public override string ToString() => Text;
        public bool LabelsChanged => JsonConvert.SerializeObject(Labels) != originalJson;
        /// <summary>
        /// Returns null rather than the labels when they are all default.
        /// </summary>
        public ScheduleLabels LabelsToSave => Labels.IsDefault ? null : Labels;
        public string ScheduleTitle
        {
            // Falls back to the upper-cased table name; a null table name was turned into "" in
            // the constructor, so this cannot throw.
            get => Labels.Title ?? tableName.ToUpperInvariant();
            set
            {
                string v = string.IsNullOrWhiteSpace(value) ? null : value;
                // Typing the upper-cased table name, such as "DRAIN" for a table named "Drain",
                // stores null, so the title keeps following the name.
                Labels.Title = v == tableName.ToUpperInvariant() ? null : v;
                RaisePropertyChanged();
            }
        }
        public List<PipeSizingTableColumn> Columns { get; }
        /// <summary>
        /// Only custom columns are checked. The first one whose text does not parse yields a
        /// message such as "The vertical column's width must be ..."; null means every width is
        /// usable.
        /// </summary>
        public string WidthProblem() =>
            Columns.FirstOrDefault(c => c.IsCustom && PipeSizingProjectOptions.ParseWidth(c.WidthText) == null) is PipeSizingTableColumn bad
                ? "The " + bad.Name.ToLowerInvariant() + " column's width must be " + PipeSizingProjectOptions.WidthRule + "."
                : null;
    }
    public class PipeSizingTableColumn : ViewModelBase
    {
        public const string SameAsProject = "Same as project options";
        public const string Custom = "Custom";
        public List<string> WidthModes { get; } = new List<string> { SameAsProject, Custom };

        readonly Func<string> getHeading;
        readonly Action<string> setHeading;
        readonly Func<double?> getWidth;
        readonly Action<double?> setWidth;
        /// <summary>
        /// Width used whenever the column is not custom, and shown as the starting text.
        /// </summary>
        readonly double projectWidth;
        /// <summary>
        /// Kept apart from the stored width so unparsable text can sit in the box without
        /// overwriting the last valid width.
        /// </summary>
        string _widthText;
        public PipeSizingTableColumn(string name, Func<string> getHeading, Action<string> setHeading,
                                     Func<double?> getWidth, Action<double?> setWidth, double projectWidth)
        {
            Name = name;
            this.getHeading = getHeading;
            this.setHeading = setHeading;
            this.getWidth = getWidth;
            this.setWidth = setWidth;
            this.projectWidth = projectWidth;
            // Shows the custom width if one is stored, else the project width.
            _widthText = PipeSizingProjectOptions.FormatWidth(getWidth() ?? projectWidth);
        }
        public string Name { get; }
        public string Heading
        {
            get => getHeading();
            set
            {
                setHeading(value ?? "");
                RaisePropertyChanged();
            }
        }
        /// <summary>
        /// A column is custom exactly when its stored width is non-null; WidthMode, WidthText and
        /// WidthProblem all key off this.
        /// </summary>
        public bool IsCustom => getWidth() != null;
        public string WidthMode
        {
            get => IsCustom ? Custom : SameAsProject;
            set
            {
                // Switching to Custom seeds the width from the current text if it parses, else
                // from the project width. Choosing Custom again while already custom changes
                // nothing. Switching back clears the stored width and resets the text to the
                // project width.
                if (value == Custom && !IsCustom) setWidth(PipeSizingProjectOptions.ParseWidth(_widthText) ?? projectWidth);
                else if (value == SameAsProject) { setWidth(null); _widthText = PipeSizingProjectOptions.FormatWidth(projectWidth); }
                RaisePropertyChanged();
                // IsCustom and WidthText are raised as well, because both can change with the
                // mode.
                RaisePropertyChanged(nameof(IsCustom));
                RaisePropertyChanged(nameof(WidthText));
            }
        }
        public string WidthText
        {
            get => _widthText;
            set
            {
                _widthText = value;
                // The text is always kept but only stored when the column is custom and it parses;
                // otherwise the last good width stays and WidthProblem reports the text.
                if (IsCustom && PipeSizingProjectOptions.ParseWidth(value) is double w) setWidth(w);
                RaisePropertyChanged();
            }
        }
    }
    public class PipeSizingTablePickerViewModel : ViewModelBase
    {
        const string LastTableKey = "PipeSizingInsertTable";
        public ObservableCollection<PipeSizingTablePickerItem> Tables { get; } = new ObservableCollection<PipeSizingTablePickerItem>();
        readonly List<PipeSizingTablePickerItem> all;
        PipeSizingSystemTypeItem _selectedSystemType;
        PipeSizingTablePickerItem _selectedTable;
        public PipeSizingTablePickerViewModel(List<PipeSizingSystemTypeItem> systemTypes,
                                              List<PipeSizingTablePickerItem> tables, string preferredTableId,
                                              bool editing = false)
        {
            all = tables;
            Editing = editing;
            // System types that have no table are left out of the list.
            SystemTypes = systemTypes.Where(s => tables.Any(t => t.SystemTypeKey == s.Key)).ToList();
            // An explicit preferred id wins over the one remembered in the registry.
            string wanted = preferredTableId ?? DMUtil.RegGetStr(LastTableKey);
            // If the wanted id is not found, the first table is used and its system type selected;
            // with no tables both stay null.
            var start = tables.FirstOrDefault(t => t.TableId == wanted) ?? tables.FirstOrDefault();
            _selectedSystemType = SystemTypes.FirstOrDefault(s => s.Key == start?.SystemTypeKey) ?? SystemTypes.FirstOrDefault();
            LoadTables();
            // LoadTables must run first so Tables holds the selected type's items; the start item
            // is matched by reference.
            SelectedTable = Tables.FirstOrDefault(t => ReferenceEquals(t, start)) ?? Tables.FirstOrDefault();
        }
        public bool Editing { get; }
        public bool CanPick => !Editing;
        public string WindowTitle => Editing ? "Format Sizing Table" : "Place Sizing Table";
        public List<PipeSizingSystemTypeItem> SystemTypes { get; }
        public PipeSizingSystemTypeItem SelectedSystemType
        {
            get => _selectedSystemType;
            set
            {
                _selectedSystemType = value;
                RaisePropertyChanged();
                LoadTables();
                // A new system type reloads the list and selects its first table, or null if it
                // has none.
                SelectedTable = Tables.FirstOrDefault();
            }
        }
        void LoadTables()
        {
            // The collection instance is kept, since Tables has no setter; its items are cleared
            // and re-added instead.
            Tables.Clear();
            foreach (var t in all.Where(t => t.SystemTypeKey == _selectedSystemType?.Key)) Tables.Add(t);
        }
        public PipeSizingTablePickerItem SelectedTable
        {
            get => _selectedTable;
            set
            {
                _selectedTable = value;
                // Only picks made outside editing mode are remembered, so formatting a table does
                // not change the next default.
                if (value != null && !Editing) DMUtil.RegPut(LastTableKey, value.TableId);
                RaisePropertyChanged();
            }
        }
    }
    public partial class PipeSizingTablePicker : Window
    {
        readonly PipeSizingTablePickerViewModel vm;
        const string PlacementName = "WithColumns";
        const string SplitKey = "PipeSizingTablePickerSplit";
        public PipeSizingTablePicker(PipeSizingTablePickerViewModel vm)
        {
            InitializeComponent();
            this.vm = vm;
            DataContext = vm;
            WPFUtil.SetRevitAsOwner(this);
        }
        bool CheckSelected()
        {
            // Pushes the focused text box's pending text into its source first, so an edit not yet
            // committed by losing focus is also checked.
            if (Keyboard.FocusedElement is TextBox tb) tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            if (vm.SelectedTable == null) { DMUtil.MessageBoxWarning("Pick a sizing table."); return false; }
            if (vm.SelectedTable.WidthProblem() is string problem) { DMUtil.MessageBoxWarning(problem); return false; }
            return true;
        }
        void OK_Click(object sender, RoutedEventArgs e)
        {
            if (CheckSelected()) DialogResult = true;
        }
        void Tables_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The null check avoids the "Pick a sizing table." warning when double-clicking with
            // nothing selected.
            if (vm.SelectedTable != null && CheckSelected()) DialogResult = true;
        }
        void WidthMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes that removed nothing, such as a first selection, and acts
            // only when switching to Custom.
            if (!(sender is ComboBox combo) || e.RemovedItems.Count == 0) return;
            if (!(combo.DataContext is PipeSizingTableColumn column) || ((string)combo.SelectedItem) != PipeSizingTableColumn.Custom) return;
            // Deferred to Input priority so bindings updated by the mode change can settle before
            // the width box is looked up.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)(() =>
            {
                var row = gridColumns.ItemContainerGenerator.ContainerFromItem(column) as DataGridRow;
                // Column index 3 is taken as the width column; if any lookup fails, or the box is
                // disabled, focus is left alone.
                var cell = row != null ? gridColumns.Columns[3].GetCellContent(row) : null;
                var box = cell != null ? FindChild<TextBox>(cell) : null;
                if (box == null || !box.IsEnabled) return;
                box.Focus();
                Keyboard.Focus(box);
                box.SelectAll();
            }));
        }
        /// <summary>
        /// Depth-first search that returns the parent itself if it matches, else the first match
        /// among its descendants, or null.
        /// </summary>
        static T FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent is T match) return match;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var found = FindChild<T>(VisualTreeHelper.GetChild(parent, i));
                if (found != null) return found;
            }
            return null;
        }
        void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, PlacementName);
            // Saved as a rounded integer in invariant culture, matching the parse in
            // Window_Loaded.
            DMUtil.RegPut(SplitKey, ((int)Math.Round(pickColumn.ActualWidth)).ToString(CultureInfo.InvariantCulture));
        }
        void Window_SourceInitialized(object sender, EventArgs e) => WPFUtil.LoadPlacement(this, PlacementName, true);
        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a valid positive saved value, a third of the window width is used; a
            // 900-wide window gives 300.
            double saved = double.TryParse(DMUtil.RegGetStr(SplitKey), NumberStyles.Float, CultureInfo.InvariantCulture, out double w) && w > 0
                ? w : ActualWidth / 3.0;
            // Clamped to at most the window width minus 320, and MinWidth wins if that is smaller;
            // saved 700 in a 900-wide window gives 580.
            pickColumn.Width = new GridLength(Math.Max(pickColumn.MinWidth, Math.Min(saved, ActualWidth - 320.0)));
        }
    }
}
