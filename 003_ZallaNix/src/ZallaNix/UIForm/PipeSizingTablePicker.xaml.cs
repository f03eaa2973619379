/*
 * Drives a dialog for picking a pipe sizing table by system type, or for editing an inserted
 * table's title, column headings and widths. The view model lists only system types that own a
 * table and refills Tables whenever the selected type changes. Outside edit mode it stores each
 * picked table id so the next opening can start there. Each table item edits a private copy of its
 * labels, with a JSON snapshot to detect changes, and each column reads and writes those labels
 * through delegates. Before closing with DialogResult true, the window commits any text-box edit
 * in progress and checks the selection and the custom widths.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZallaNix.PipeSizing;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Lists the sizing tables by system type, either to pick a table to place or to edit
    /// an inserted table's captions and column widths.
    /// </summary>
    public class PipeSizingTablePickerViewModel : ViewModelBase
    {
        /// <summary>
        /// Key under which the last picked table id is stored and read back when no preferred id is
        /// passed in.
        /// </summary>
        const string LastTableKey = "PipeSizingInsertTable";
        /// <summary>
        /// Every table across all system types; Tables is refilled from this list.
        /// </summary>
        readonly List<PipeSizingTablePickerItem> all;
        PipeSizingSystemTypeItem _selectedSystemType;
        PipeSizingTablePickerItem _selectedTable;

        /// <summary>
        /// The start table is the preferred id, else the stored id, else the first table. Setting
        /// the field rather than SelectedSystemType avoids that setter's reset to the first table.
        /// Example: preferred null, stored "B", tables A (type X) and B (type Y): type Y is
        /// selected, Tables holds [B] and B is selected.
        /// </summary>
        public PipeSizingTablePickerViewModel(List<PipeSizingSystemTypeItem> systemTypes,
            List<PipeSizingTablePickerItem> tables, string preferredTableId, bool editing = false)
        {
            all = tables;
            Editing = editing;
            // With no tables, SystemTypes ends up empty and both selections stay null.
            SystemTypes = systemTypes.Where(s => tables.Any(t => t.SystemTypeKey == s.Key)).ToList();
            var wanted = preferredTableId ?? DMUtil.RegGetStr(LastTableKey);
            var start = tables.FirstOrDefault(t => t.TableId == wanted) ?? tables.FirstOrDefault();
            _selectedSystemType = SystemTypes.FirstOrDefault(s => s.Key == start?.SystemTypeKey)
                ?? SystemTypes.FirstOrDefault();
            LoadTables();
            // Assigning through the property raises the change and, when not editing, stores the
            // id again.
            SelectedTable = Tables.FirstOrDefault(t => t == start) ?? Tables.FirstOrDefault();
        }

        public bool Editing { get; }
        public bool CanPick => !Editing;
        public string WindowTitle => Editing ? "Format Sizing Table" : "Place Sizing Table";
        public List<PipeSizingSystemTypeItem> SystemTypes { get; }
        public ObservableCollection<PipeSizingTablePickerItem> Tables { get; }
            = new ObservableCollection<PipeSizingTablePickerItem>();

        public PipeSizingSystemTypeItem SelectedSystemType
        {
            get => _selectedSystemType;
            // The change is raised before Tables is refilled; the earlier table selection is then
            // dropped for the new type's first table, or null if it has none.
            set
            {
                _selectedSystemType = value;
                RaisePropertyChanged(nameof(SelectedSystemType));
                LoadTables();
                SelectedTable = Tables.FirstOrDefault();
            }
        }

        /// <summary>
        /// Clears and refills the bound collection in the order of all; a null system type matches
        /// only tables whose key is null.
        /// </summary>
        void LoadTables()
        {
            Tables.Clear();
            foreach (var table in all.Where(t => t.SystemTypeKey == _selectedSystemType?.Key))
                Tables.Add(table);
        }

        public PipeSizingTablePickerItem SelectedTable
        {
            get => _selectedTable;
            set
            {
                _selectedTable = value;
                // Only pick mode stores the choice, so formatting an inserted table leaves the
                // remembered pick alone; a null selection is never stored.
                if (value != null && !Editing) DMUtil.RegPut(LastTableKey, value.TableId);
                RaisePropertyChanged(nameof(SelectedTable));
            }
        }
    }

    public class PipeSizingTablePickerItem : ViewModelBase
    {
        public string TableId, SystemTypeKey, Text;
        readonly string tableName;
        /// <summary>A copy of the table's labels, so edits stay local to this item.</summary>
        public readonly ScheduleLabels Labels;
        /// <summary>
        /// JSON of the labels as first copied; LabelsChanged compares against it, so an edit that
        /// is typed and then undone counts as unchanged.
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
            originalJson = Newtonsoft.Json.JsonConvert.SerializeObject(Labels);
            // Headings are read through delegates: their defaults depend on the unit.
            Columns = new List<PipeSizingTableColumn>
            {
                new PipeSizingTableColumn("Size", () => Labels.SizeHeading,
                    v => Labels.SizeHeading = string.IsNullOrWhiteSpace(v)
                        ? "SIZE" : v,
                    () => Labels.SizeWidth, v => Labels.SizeWidth = v, options.SizeColumnWidth),
                new PipeSizingTableColumn("Horizontal",
                    () => Labels.HorizontalHeadingFor(unit, table.HorizontalOnly),
                    v => Labels.HorizontalHeading = DefaultIsNull(v,
                        ScheduleLabels.DefaultHorizontalHeading(unit, table.HorizontalOnly)),
                    () => Labels.HorizontalWidth, v => Labels.HorizontalWidth = v,
                    options.FlowColumnWidth),
            };
            // Horizontal-only tables get no Vertical column, so Columns holds two or three
            // entries. A blank Size heading becomes "SIZE", whereas the flow headings fall back to
            // null through DefaultIsNull.
            if (!table.HorizontalOnly)
                Columns.Add(new PipeSizingTableColumn("Vertical",
                    () => Labels.VerticalHeadingFor(unit),
                    v => Labels.VerticalHeading = DefaultIsNull(v,
                        ScheduleLabels.DefaultVerticalHeading(unit)),
                    () => Labels.VerticalWidth, v => Labels.VerticalWidth = v,
                    options.FlowColumnWidth));
        }

        // A heading that is blank or equal to the unit's own wording is stored as no override.
        static string DefaultIsNull(string value, string unitDefault)
            => string.IsNullOrWhiteSpace(value) || value == unitDefault ? null : value;

        /// <summary>
        /// Controls that show the item without a template display its Text.
        /// </summary>
        public override string ToString() => Text;

        /// <summary>Whether the labels differ from those loaded.</summary>
        public bool LabelsChanged =>
            Newtonsoft.Json.JsonConvert.SerializeObject(Labels) != originalJson;

        /// <summary>Null when every caption and width is still the default.</summary>
        public ScheduleLabels LabelsToSave => Labels.IsDefault ? null : Labels;

        /// <summary>The table's title; it defaults to the table name in upper case,
        /// which is then not stored.</summary>
        public string ScheduleTitle
        {
            // The value shown is the stored override, else the table name in upper case.
            get => Labels.Title ?? tableName.ToUpperInvariant();
            set
            {
                // Blank input, or input equal to the upper-cased name, clears the override so the
                // title follows the table name. The compare is case-sensitive: for a table named
                // "Cold Water", "COLD WATER" stores null and "Cold water" is kept.
                var title = string.IsNullOrWhiteSpace(value) ? null : value;
                Labels.Title = title == tableName.ToUpperInvariant() ? null : title;
                RaisePropertyChanged(nameof(ScheduleTitle));
            }
        }

        /// <summary>
        /// In order: Size, Horizontal, then Vertical when present.
        /// </summary>
        public List<PipeSizingTableColumn> Columns { get; }

        /// <summary>Null when every custom width is valid.</summary>
        public string WidthProblem()
        {
            // Checks WidthText rather than the stored width, because invalid text is never written
            // to the labels. Only custom columns are checked, and the first bad one in column
            // order is reported, e.g. "The vertical column's width must be " followed by
            // WidthRule.
            var bad = Columns.FirstOrDefault(c =>
                c.IsCustom && !PipeSizingProjectOptions.ParseWidth(c.WidthText).HasValue);
            return bad == null ? null
                : $"The {bad.Name.ToLowerInvariant()} column's width must be {PipeSizingProjectOptions.WidthRule}.";
        }
    }

    /// <summary>One editable column of the selected table's labels, read and written
    /// through delegates.</summary>
    public class PipeSizingTableColumn : ViewModelBase
    {
        /// <summary>
        /// Choices for the width combo; WidthMode is derived from whether the stored width is null.
        /// </summary>
        public const string SameAsProject = "Same as project options";
        public const string Custom = "Custom";
        public List<string> WidthModes { get; } = new List<string> { SameAsProject, Custom };

        readonly Func<string> getHeading;
        readonly Action<string> setHeading;
        readonly Func<double?> getWidth;
        readonly Action<double?> setWidth;
        /// <summary>
        /// Width from the project options, shown when no custom width is set and used as the
        /// fallback seed.
        /// </summary>
        readonly double projectWidth;
        /// <summary>
        /// Text in the width box; it may hold input that does not parse and so never reached the
        /// labels.
        /// </summary>
        string _widthText;

        public PipeSizingTableColumn(string name, Func<string> getHeading,
            Action<string> setHeading, Func<double?> getWidth, Action<double?> setWidth,
            double projectWidth)
        {
            Name = name;
            this.getHeading = getHeading;
            this.setHeading = setHeading;
            this.getWidth = getWidth;
            this.setWidth = setWidth;
            this.projectWidth = projectWidth;
            // Starts from the custom width if one is stored, else from the project width.
            _widthText = PipeSizingProjectOptions.FormatWidth(getWidth() ?? projectWidth);
        }

        public string Name { get; }

        public string Heading
        {
            get => getHeading();
            // Null becomes "" so the setter delegates always get a string; they map blank text to
            // their own defaults.
            set { setHeading(value ?? ""); RaisePropertyChanged(nameof(Heading)); }
        }

        /// <summary>
        /// Read live through the delegate; a null width means the project width applies.
        /// </summary>
        public bool IsCustom => getWidth() != null;

        /// <summary>Chooses between the project's width and a custom one.</summary>
        public string WidthMode
        {
            get => IsCustom ? Custom : SameAsProject;
            set
            {
                // Switching to Custom seeds the width from the current text if it parses, else
                // from the project width. Text such as "abc" therefore stores the project width
                // but stays on screen, and WidthProblem flags it. Picking Custom while already
                // custom only raises the changes.
                if (value == Custom && !IsCustom)
                    setWidth(PipeSizingProjectOptions.ParseWidth(_widthText) ?? projectWidth);
                else if (value == SameAsProject)
                {
                    // Clearing the width also discards any typed custom text, so the box shows the
                    // project width again.
                    setWidth(null);
                    _widthText = PipeSizingProjectOptions.FormatWidth(projectWidth);
                }
                // IsCustom and WidthText depend on the mode, so all three are raised.
                RaisePropertyChanged(nameof(WidthMode));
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
                // The text is always kept, but only a parsed width is written and only while
                // custom; invalid text leaves the previously stored width in place.
                if (IsCustom && PipeSizingProjectOptions.ParseWidth(value) is double width)
                    setWidth(width);
                RaisePropertyChanged(nameof(WidthText));
            }
        }
    }

    public partial class PipeSizingTablePicker : Window
    {
        readonly PipeSizingTablePickerViewModel vm;
        /// <summary>
        /// Name under which this window's placement is saved and loaded.
        /// </summary>
        const string PlacementName = "WithColumns";
        /// <summary>
        /// Key for the table list's width, read in Window_Loaded and written in Window_Closing.
        /// </summary>
        const string SplitKey = "PipeSizingTablePickerSplit";

        public PipeSizingTablePicker(PipeSizingTablePickerViewModel vm)
        {
            InitializeComponent();
            this.vm = vm;
            DataContext = vm;
            WPFUtil.SetRevitAsOwner(this);
        }

        /// <summary>
        /// Without the commit, a width still being typed might not have reached WidthText, so
        /// WidthProblem would check stale text. A failed check shows a warning and keeps the window
        /// open.
        /// </summary>
        bool CheckSelected()
        {
            // Commit a mid-edit value typed into the custom width box before reading it.
            if (Keyboard.FocusedElement is TextBox box)
                box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            if (vm.SelectedTable == null)
            {
                DMUtil.MessageBoxWarning("Pick a sizing table.");
                return false;
            }
            if (vm.SelectedTable.WidthProblem() is string problem)
            {
                DMUtil.MessageBoxWarning(problem);
                return false;
            }
            return true;
        }

        void OK_Click(object sender, RoutedEventArgs e)
        {
            if (CheckSelected()) DialogResult = true;
        }

        void Tables_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click with no selected table does nothing, so no warning appears.
            if (vm.SelectedTable != null && CheckSelected()) DialogResult = true;
        }

        void WidthMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection with nothing removed, such as the combo's first one, is ignored; only a
            // switch to Custom goes on to move focus.
            if (!(sender is ComboBox combo) || e.RemovedItems.Count == 0) return;
            object item = combo.DataContext;
            if (!(item is PipeSizingTableColumn column) || (string)combo.SelectedItem != PipeSizingTableColumn.Custom)
                return;

            // Once the grid has updated, focus the row's width box so a custom width can be typed.
              Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
              {
                // Finds the row for this column, the content of the cell at column index 3 and the
                // first TextBox inside it; if any of these is missing, or the box is disabled,
                // nothing happens.
                DataGridRow row = gridColumns.ItemContainerGenerator.ContainerFromItem(column) as DataGridRow;
                FrameworkElement content = row == null
                ? null : gridColumns.Columns[3].GetCellContent(row);
                TextBox box = content == null ? null : FindChild<TextBox>(content);
                if (box == null || !box.IsEnabled) return;
                box.Focus(); Keyboard.Focus(box); box.SelectAll();
              }));
        }

        // Depth-first search of the visual tree for the first element of type T.
              static T FindChild<T>(DependencyObject parent) where T : DependencyObject
              {
              // The parent itself counts as a match; the result is null when nothing of type T is
              // found.
              if (parent is T wanted) return wanted;
              for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
              {
              T match = FindChild<T>(VisualTreeHelper.GetChild(parent, i));
              if (match != null) return match;
              }
              return null;
        }

        void Window_SourceInitialized(object sender, EventArgs e)
            => WPFUtil.LoadPlacement(this, PlacementName);

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            double saved;
            // Uses a positive stored width parsed with the invariant culture, else a third of the
            // window width.
            double split = double.TryParse(DMUtil.RegGetStr(SplitKey), NumberStyles.Float,
                CultureInfo.InvariantCulture, out saved) && saved > 0 ? saved : ActualWidth / 3d;
            // Clamps the width to at most ActualWidth − 320, with MinWidth applied last so it wins
            // on a narrow window. Example: at ActualWidth 900 with nothing stored, 300 is used; a
            // stored 700 becomes 580.
            pickColumn.Width = new GridLength(System.Math.Max(pickColumn.MinWidth,
                System.Math.Min(split, ActualWidth - 320d)));
        }

        void Window_Closing(object sender, CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, PlacementName);
            // Stored as a rounded integer in the invariant culture, so Window_Loaded can parse it
            // back.
            DMUtil.RegPut(SplitKey, ((int)System.Math.Round(pickColumn.ActualWidth)).ToString(CultureInfo.InvariantCulture));
        }
    }
}
