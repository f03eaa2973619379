/*
 * View models and Revit dialogs for editing pipe sizing tables. A TableRowViewModel wraps one
 * SizingTableData and writes its name and flags through at once. It keeps the vertical angle and
 * the drain percentage as text until CommitValues parses them back into the table. Its
 * ValueRowViewModel rows are built on first use from the segment's sizes plus the table's own row
 * sizes. Each row edit calls back into its table's RaiseWarning, so CapacityWarning is recomputed
 * from the rows as they stand on screen.
 */
namespace ZallaNix.UIForm
{
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.Revit.DB.Plumbing;
    using Autodesk.Revit.UI;
    using ZallaNix.PipeSizing;
    using Newtonsoft.Json;

    /// <summary>
    /// A segment that can be chosen on the settings page.
    /// </summary>
    public class SegmentChoice : ViewModelBase
    {
        /// <summary>
        /// Backs IsUsed; the setter raises the change on every assignment, even when the value is
        /// the same.
        /// </summary>
        private bool _isUsed;

        public PipeSizingSegmentItem Item { get; }
        public SegmentChoice(PipeSizingSegmentItem item) { this.Item = item; }
        public bool IsUsed { get => _isUsed; set { _isUsed = value; RaisePropertyChanged(nameof(IsUsed)); } }
        public string Name => this.Item.Name;
        public override string ToString() => Name;
    }

    /// <summary>
    /// A size that can be blank, with the text it is shown as.
    /// </summary>
    public class SizeOption
    {
        /// <summary>
        /// Null stands for a blank size; ToString returns Text so a list holding these objects
        /// displays that text.
        /// </summary>
        public double? Ft { get; }
        public string Text { get; }
        public SizeOption(double? ft, string text) { this.Ft = ft; this.Text = text; }
        public override string ToString() => Text;
    }

    /// <summary>
    /// A deep copy of a value, made through JSON.
    /// </summary>
    internal static class PipeSizingSettingsCopy
    {
        /// <summary>
        /// Serializes to JSON and reads it back, so the result shares no references with the input
        /// and carries only the members Json.NET writes by default.
        /// </summary>
        public static T Of<T>(T value) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
    }

    public static class PipeSizingDialogs
    {
        /// <summary>
        /// A clear yes or no, with No the safe answer.
        /// </summary>
        public static bool AskYesNo(string instruction, string content)
        {
            // TitleAutoPrefix is turned off on the next line so the title appears exactly as
            // given.
            TaskDialog dialog = new TaskDialog("ZentaNo");
            dialog.TitleAutoPrefix = false;
            dialog.MainInstruction = instruction;
            dialog.MainContent = content;
            dialog.CommonButtons = TaskDialogCommonButtons.No | TaskDialogCommonButtons.Yes;
            // Making No the default means pressing Enter declines rather than agrees.
            dialog.DefaultButton = TaskDialogResult.No;
            // Any result other than Yes, including closing the dialog, counts as no.
            return dialog.Show() == TaskDialogResult.Yes;
        }

        /// <summary>
        /// Yes, no, or null when cancelled.
        /// </summary>
        public static bool? AskYesNoCancel(string instruction, string content)
        {
            TaskDialog dialog = new TaskDialog("ZentaNo");
            dialog.TitleAutoPrefix = false;
            dialog.MainInstruction = instruction;
            dialog.MainContent = content;
            dialog.CommonButtons = TaskDialogCommonButtons.Cancel | TaskDialogCommonButtons.No | TaskDialogCommonButtons.Yes;
            // Unlike AskYesNo, Yes is the default here.
            dialog.DefaultButton = TaskDialogResult.Yes;
            switch (dialog.Show())
            {
                case TaskDialogResult.Yes: return true;
                case TaskDialogResult.No: return false;
                // Cancel, or any other way of closing, maps to null, so callers must treat null
                // separately from false.
                default: return null;
            }
        }
    }

    public class SystemTypeEntryViewModel : ViewModelBase
    {
        public readonly PipeSizingSystemTypeItem Item;
        public SystemTypeEntryViewModel(PipeSizingSystemTypeItem item) { this.Item = item; }

        public string Name => this.Item.Name;
        public string Status { get; private set; }
        public bool IsSetUp { get; private set; }

        /// <summary>
        /// Sets both values before raising either change, so a binding that reads one never sees it
        /// paired with a stale other.
        /// </summary>
        public void SetStatus(string status, bool isSetUp)
        {
            this.Status = status;
            this.IsSetUp = isSetUp;
            RaisePropertyChanged(nameof(Status));
            RaisePropertyChanged(nameof(IsSetUp));
        }

        public override string ToString() => Name;
    }

    /// <summary>
    /// One table: its name, its pages, and its values' units and warning.
    /// </summary>
    public class TableRowViewModel : ViewModelBase, System.ComponentModel.IDataErrorInfo
    {
        /// <summary>
        /// Name, Active, HorizontalOnly and WaterDemandCalculator write straight into this table;
        /// the angle, percentage and row values reach it only through CommitValues.
        /// </summary>
        public readonly SizingTableData Table;
        private readonly PipeSizingSegmentItem segment;
        private readonly PipeSizingUnits units;
        /// <summary>
        /// Null means not yet read from the table; once set, it holds whatever the user typed,
        /// valid or not.
        /// </summary>
        private string _verticalAngleText;
        private string _minDrainPercentText;
        /// <summary>
        /// Stays null until Values is first read; the methods below treat null as a page never
        /// shown and fall back to Table.Rows.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<ValueRowViewModel> values;

        public TableRowViewModel(SizingTableData table, PipeSizingSegmentItem segment, PipeSizingUnits units)
        {
            this.Table = table;
            this.segment = segment;
            this.units = units;
        }

        public string Name { get => Table.Name; set { Table.Name = value; RaisePropertyChanged(nameof(Name)); } }
        public bool Active { get => Table.Active; set { Table.Active = value; RaisePropertyChanged(nameof(Active)); } }
        /// <summary>
        /// Besides its own change, this raises SeparateVertical and UsesVertical, which derive from
        /// it, refreshes each built row's vertical edit flags, which read table.HorizontalOnly, and
        /// refreshes the warning, because the rule check takes this flag.
        /// </summary>
        public bool HorizontalOnly
        {
            get => Table.HorizontalOnly;
            set
            {
                Table.HorizontalOnly = value;
                RaisePropertyChanged(nameof(HorizontalOnly));
                RaisePropertyChanged(nameof(SeparateVertical));
                RaisePropertyChanged(nameof(UsesVertical));
                if (values != null) { foreach (ValueRowViewModel row in values) row.RaiseVertical(); }
                RaiseWarning();
            }
        }
        public bool SeparateVertical { get => !HorizontalOnly; set => HorizontalOnly = !value; }
        public bool UsesVertical => !Table.HorizontalOnly;

        // The angle and the percentage are edited as text.
        public string VerticalAngleText
        {
            // The first read formats the stored angle and caches it; later reads return the cached
            // text.
            get => _verticalAngleText ?? (_verticalAngleText = PipeSizingSettingsViewModel.Format(Table.VerticalAngle));
            set { _verticalAngleText = value; RaisePropertyChanged(nameof(VerticalAngleText)); }
        }
        /// <summary>
        /// Trims spaces and a trailing degree sign, so "45°" parses as 45, and the number must also
        /// draw a null result from InvalidVerticalAngle.
        /// </summary>
        private static bool TryVerticalAngle(string text, out double degrees) =>
            PipeSizingSettingsViewModel.TryNumber((text ?? "").Trim().TrimEnd('°'), out degrees)
            && SizingTableRules.InvalidVerticalAngle(degrees) == null;
        public bool WaterDemandCalculator { get => Table.WaterDemandCalculator; set { Table.WaterDemandCalculator = value; RaisePropertyChanged(nameof(WaterDemandCalculator)); } }

        public string MinDrainPercentText
        {
            // The table stores a fraction and the page shows a percentage: 0.02 is shown as the
            // formatted 2, and a null fraction as blank.
            get => _minDrainPercentText ?? (_minDrainPercentText = Table.MinDrainFraction.HasValue
                ? PipeSizingSettingsViewModel.Format(Table.MinDrainFraction.Value * 100) : "");
            // MinDrainPercentInvalid is derived from this text, so its change is raised here as
            // well.
            set { _minDrainPercentText = value; RaisePropertyChanged(nameof(MinDrainPercentText)); RaisePropertyChanged(nameof(MinDrainPercentInvalid)); }
        }
        public bool MinDrainPercentInvalid { get { double? fraction; return !TryMinDrainPercent(MinDrainPercentText, out fraction); } }

        /// <summary>
        /// Null for the whole object; per-property messages come from the indexer below.
        /// </summary>
        public string Error => null;
        public string this[string columnName]
        {
            get
            {
                if (columnName == nameof(MinDrainPercentText) && MinDrainPercentInvalid) return "A percentage from 0 to 100. Blank: none.";
                if (columnName == nameof(VerticalAngleText) && !TryVerticalAngle(VerticalAngleText, out _))
                    return "Degrees from horizontal, more than 0 and at most 90.";
                return null;
            }
        }

        /// <summary>
        /// Blank is valid and yields a null fraction. Otherwise it trims, drops a trailing '%' and
        /// requires 0 to 100 inclusive. "2.5%" gives 0.025, while "0" is accepted but gives null,
        /// the same as blank.
        /// </summary>
        private static bool TryMinDrainPercent(string text, out double? fraction)
        {
            fraction = null;
            if (string.IsNullOrWhiteSpace(text)) return true;
            if (!PipeSizingSettingsViewModel.TryNumber(text.Trim().TrimEnd('%'), out double percent) || percent < 0 || percent > 100) return false;
            if (percent > 0) fraction = percent / 100;
            return true;
        }
        public System.Collections.ObjectModel.ObservableCollection<ValueRowViewModel> Values
        {
            get
            {
                if (values == null)
                {
                    // Starts from the segment's sizes and adds each table row size that matches
                    // none of them by SameSize. For example, segment {0.5, 1.0} with rows at {1.0,
                    // 1.5} yields 0.5 with no row, 1.0 with its row, and 1.5 with its row but
                    // marked not in segment. The list is built once and then kept.
                    var sizes = new List<double>(this.segment.SizesFt);
                    foreach (SizingRow r in Table.Rows)
                        if (!sizes.Exists(s => PipeSizingSettingsViewModel.SameSize(s, r.NominalFt))) sizes.Add(r.NominalFt);
                    // Sizes are shown in ascending order; each takes the first table row matching
                    // by SameSize, or null.
                    values = new System.Collections.ObjectModel.ObservableCollection<ValueRowViewModel>(sizes.OrderBy(s => s).Select(s =>
                    {
                        SizingRow row = Table.Rows.FirstOrDefault(r => PipeSizingSettingsViewModel.SameSize(r.NominalFt, s));
                        bool inSegment = this.segment.SizesFt.Any(z => PipeSizingSettingsViewModel.SameSize(z, s));
                        return new ValueRowViewModel(this, s, units.Size(s), row, inSegment);
                    }));
                }
                return this.values;
            }
        }
        /// <summary>
        /// What is wrong with this page, or null. A value is a number of 0 or more.
        /// </summary>
        public string InvalidValue()
        {
            // Checks run in this order and the first failure is returned; the angle matters only
            // when the table has a separate vertical column, and rows only once they have been
            // built.
            if (!TryMinDrainPercent(MinDrainPercentText, out _)) return "the percentage of the drain served is not a number from 0 to 100.";
            if (!HorizontalOnly && !TryVerticalAngle(VerticalAngleText, out _)) return "the vertical angle is not a number of degrees more than 0 and at most 90.";
            if (values == null) return null;
            foreach (ValueRowViewModel row in values)
            {
                if (row.HorizontalInvalid) return "the horizontal flow of " + row.SizeText + " is not a number of 0 or more.";
                if (row.VerticalInvalid) return "the vertical flow of " + row.SizeText + " is not a number of 0 or more.";
            }
            return null;
        }

        /// <summary>
        /// The page read off the screen. Null when a number is broken. New rows
        /// that are empty are left out unless keepEmpty is set.
        /// </summary>
        private List<SizingRow> RowsFromValues(bool keepEmpty)
        {
            // Precondition: values has been built. One broken entry makes the whole result null
            // rather than a partial list.
            var rows = new List<SizingRow>();
            foreach (ValueRowViewModel row in values)
            {
                if (row.HorizontalInvalid || row.VerticalInvalid) return null;
                // Blank text parses as 0, so an empty cell counts as zero capacity.
                ValueRowViewModel.TryCapacity(row.HorizontalText, out double horizontal);
                ValueRowViewModel.TryCapacity(row.VerticalText, out double vertical);
                bool noVertical = row.NoVertical;
                // Skips a size that had no row and was left untouched: both values zero, no
                // NoVertical and not enabled. Sizes that had a row are kept even when all zero.
                if (!keepEmpty && !row.HadRow && horizontal == 0 && vertical == 0 && !noVertical && !row.Enabled) continue;
                rows.Add(new SizingRow { NominalFt = row.NominalFt, MaxHorizontal = horizontal, MaxVertical = vertical, Enabled = row.Enabled, NoVertical = noVertical });
            }
            return rows;
        }
        /// <summary>
        /// Writes the entries back into the table; a broken entry leaves its value as it was.
        /// </summary>
        public void CommitValues()
        {
            // Each piece is committed on its own, so a broken percentage leaves the old fraction
            // while the angle and rows may still change.
            if (TryMinDrainPercent(MinDrainPercentText, out double? fraction)) Table.MinDrainFraction = fraction;
            if (TryVerticalAngle(VerticalAngleText, out double degrees)) Table.VerticalAngle = degrees;
            if (values == null) return;
            // When any row is broken the old rows stay whole; otherwise the rows from the page
            // replace Table.Rows entirely.
            Table.Rows = RowsFromValues(false) ?? Table.Rows;
        }
        /// <summary>
        /// The break in the table as it is being edited, for the warning.
        /// </summary>
        public SizingTableRules.Break RuleBreak()
        {
            // Before the page is built, the stored rows are checked. Afterwards, every shown size
            // is checked, empty ones included, and a broken number gives null without checking.
            if (values == null) return SizingTableRules.FindBreak(Table.Rows, HorizontalOnly);
            List<SizingRow> rows = RowsFromValues(true);
            return rows == null ? null : SizingTableRules.FindBreak(rows, HorizontalOnly);
        }
        /// <summary>
        /// Passes NominalText so the description names sizes as they read on this page.
        /// </summary>
        public string RuleBroken() => SizingTableRules.Describe(RuleBreak(), NominalText);

        /// <summary>
        /// How a size reads on this page, or in the units when it has no row.
        /// </summary>
        public string NominalText(double ft) =>
            (values == null ? null : values.FirstOrDefault(v => PipeSizingSettingsViewModel.SameSize(v.NominalFt, ft))?.SizeText)
            ?? units.Size(ft);

        /// <summary>
        /// Reading Values here builds the rows if they do not exist yet.
        /// </summary>
        public ValueRowViewModel ValueAt(double ft) => Values.FirstOrDefault(v => PipeSizingSettingsViewModel.SameSize(v.NominalFt, ft));
        /// <summary>
        /// Recomputed on every read; RaiseWarning only tells bindings to read it again.
        /// </summary>
        public string CapacityWarning => RuleBroken();
        public void RaiseWarning() => RaisePropertyChanged(nameof(CapacityWarning));
    }

    /// <summary>
    /// One row in a table: a pipe size and its horizontal and vertical capacity.
    /// </summary>
    public class ValueRowViewModel : ViewModelBase
    {
        /// <summary>
        /// The owning table, read for HorizontalOnly and told to refresh its warning after each
        /// edit.
        /// </summary>
        private readonly TableRowViewModel table;
        private bool _noVertical;
        private string _horizontalText;
        private string _verticalText;
        private bool _enabled;
        /// <summary>
        /// A size with no table row starts as formatted zeros, disabled, with HadRow false, which
        /// lets RowsFromValues skip it if it is left alone.
        /// </summary>
        public ValueRowViewModel(TableRowViewModel table, double nominalFt, string sizeText, SizingRow row, bool inSegment)
        {
            this.table = table;
            NominalFt = nominalFt;
            SizeText = sizeText;
            HadRow = row != null;
            InSegment = inSegment;
            _horizontalText = PipeSizingSettingsViewModel.Format(row != null ? row.MaxHorizontal : 0);
            _verticalText = PipeSizingSettingsViewModel.Format(row != null ? row.MaxVertical : 0);
            _noVertical = row != null && row.NoVertical;
            _enabled = row != null && row.Enabled;
        }

        public bool NoVertical
        {
            get => _noVertical;
            // Changing this affects CanEditVertical and the table's rule check, so both are
            // refreshed.
            set
            {
                _noVertical = value;
                RaisePropertyChanged(nameof(NoVertical));
                RaiseVertical();
                table.RaiseWarning();
            }
        }

        public double NominalFt { get; }
        public string SizeText { get; }
        /// <summary>
        /// The size had a row of its own when the page was opened.
        /// </summary>
        public bool HadRow { get; }
        /// <summary>
        /// The size is one this segment uses.
        /// </summary>
        public bool InSegment { get; }
        public string SizeNoteText => InSegment ? null : "  not in segment";
        /// <summary>
        /// Blank is valid and yields 0. Otherwise the number must be finite and not negative: "-1"
        /// fails, and a NaN also fails the &gt;= 0 test.
        /// </summary>
        public static bool TryCapacity(string text, out double value)
        {
            if (string.IsNullOrWhiteSpace(text)) { value = 0; return true; }
            return PipeSizingSettingsViewModel.TryNumber(text, out value) && value >= 0 && !double.IsInfinity(value);
        }
        public string HorizontalText
        {
            get => _horizontalText;
            // Editing the value clears only the horizontal flag; the vertical flag is left as it
            // is.
            set { _horizontalText = value; RaisePropertyChanged(nameof(HorizontalText)); RaisePropertyChanged(nameof(HorizontalInvalid));
                  if (HorizontalFlagged) { HorizontalFlagged = false; RaisePropertyChanged(nameof(HorizontalFlagged)); } table.RaiseWarning(); }
        }
        public string VerticalText
        {
            get => _verticalText;
            set { _verticalText = value; RaisePropertyChanged(nameof(VerticalText)); RaisePropertyChanged(nameof(VerticalInvalid));
                  if (VerticalFlagged) { VerticalFlagged = false; RaisePropertyChanged(nameof(VerticalFlagged)); } table.RaiseWarning(); }
        }
        public bool HorizontalInvalid => !TryCapacity(_horizontalText, out _);
        public bool VerticalInvalid => !TryCapacity(_verticalText, out _);

        /// <summary>
        /// Marks the horizontal or the vertical value; editing that value clears the mark.
        /// </summary>
        public bool HorizontalFlagged { get; private set; }
        public bool VerticalFlagged { get; private set; }
        /// <summary>
        /// Sets one side and clears the other, so at most one value of a row is flagged at a time.
        /// </summary>
        public void Flag(bool vertical)
        {
            HorizontalFlagged = !vertical;
            VerticalFlagged = vertical;
            RaisePropertyChanged(nameof(HorizontalFlagged));
            RaisePropertyChanged(nameof(VerticalFlagged));
        }

        public bool Enabled
        {
            get => _enabled;
            set
            {
                // Enabling gates every edit flag below, so all of them and the table warning are
                // refreshed.
                _enabled = value;
                RaisePropertyChanged(nameof(Enabled));
                RaisePropertyChanged(nameof(CanEditHorizontal));
                RaiseVertical();
                table.RaiseWarning();
            }
        }
        public bool CanEditHorizontal => _enabled;
        /// <summary>
        /// The vertical value is editable only on an enabled row in a table with a separate
        /// vertical column, and only when NoVertical is off.
        /// </summary>
        public bool CanEditVertical => _enabled && !table.HorizontalOnly && !_noVertical;
        public bool CanEditNoVertical => _enabled && !table.HorizontalOnly;
        /// <summary>
        /// Called by the table when HorizontalOnly changes and by this row when Enabled or
        /// NoVertical change, since both edit flags read those values.
        /// </summary>
        public void RaiseVertical() { RaisePropertyChanged(nameof(CanEditVertical)); RaisePropertyChanged(nameof(CanEditNoVertical)); }
    }
}
