/*
 * Holds the appearance settings of a pipe sizing schedule: text type and line style names, plus
 * two column widths in paper inches. The Rows table pairs each setting with a name, label, kind,
 * default and string getter and setter, so code can read or write any setting by its name. Widths
 * pass through FormatWidth and ParseWidth on the way in and out of text. JSON serialization,
 * deserialization and copying go through PipeSizingJson, with this class's own version and upgrade
 * list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZallaNix.PipeSizing
{
    /// <summary>
    /// The Revit-facing appearance of a pipe sizing schedule — project data that travels
    /// with the project from one drafter to the next.
    /// </summary>
    public class PipeSizingProjectOptions
    {
        public const string DefaultTitleTextType = "ABIM 3/16\"";
        public const string DefaultTextType = "ABIM 3/32\"";
        public const string DefaultBorderLineStyle = "ABIM Schedule Border";
        public const string DefaultCellLineStyle = "ABIM Schedule Cell";

        public const double DefaultSizeColumnWidth = 1.0;
        public const double DefaultFlowColumnWidth = 2.0;

        public const string Section = "Pipe Sizing Tables";
        public const string Subsection = "Schedule Settings";

        /// <summary>
        /// The credible range, in paper inches.
        /// </summary>
        public const double MinWidth = 0.1;
        /// <summary>
        /// Both bounds are inclusive in ParseWidth, so 0.1 and 20 are accepted while 0.05 and 20.5
        /// are refused; WidthRule quotes the same two numbers.
        /// </summary>
        public const double MaxWidth = 20.0;

        /// <summary>
        /// Depends only on Upgrades, so this version changes only when that list does.
        /// </summary>
        public static int CurrentVersion => PipeSizingJson.CurrentVersion(Upgrades);
        public static readonly PipeSizingJson.UpgradeStep[] Upgrades = { };

        /// <summary>
        /// Starts at the current version, so a newly built object is written as current.
        /// </summary>
        public int Version = CurrentVersion;
        public string TitleTextType = DefaultTitleTextType;
        public string ColumnHeaderTextType = DefaultTextType;
        public string DataTextType = DefaultTextType;
        public string BorderLineStyle = DefaultBorderLineStyle;
        public string CellLineStyle = DefaultCellLineStyle;
        public double SizeColumnWidth = DefaultSizeColumnWidth;
        public double FlowColumnWidth = DefaultFlowColumnWidth;

        public enum RowKind { TextType, LineStyle, Width }

        public sealed class Row
        {
            public string Name;
            public string Label;
            public RowKind Kind;
            public string Default;
            /// <summary>
            /// Only TextType rows set CreatedTextSizeFt and only LineStyle rows set
            /// CreatedLineWeight; Width rows leave both at zero.
            /// </summary>
            public double CreatedTextSizeFt;
            public int CreatedLineWeight;
            public Func<PipeSizingProjectOptions, string> Get;
            /// <summary>
            /// For Width rows, Set calls ParseWidth(v).Value, so text that ParseWidth refuses makes
            /// Set throw InvalidOperationException rather than store a value.
            /// </summary>
            public Action<PipeSizingProjectOptions, string> Set;
        }

        /// <summary>
        /// One source of truth for names, labels, kinds and defaults.
        /// </summary>
        public static readonly List<Row> Rows = new List<Row>
        {
            new Row
            {
                // The size is in feet: 0.015625 × 12 = 0.1875 inches, or 3/16; the two 0.0078125
                // rows below come to 3/32 inch.
                Name = "pipeSizingTableTitleTextType", Label = "Title text type", Kind = RowKind.TextType, Default = DefaultTitleTextType,
                CreatedTextSizeFt = 0.015625,
                Get = o => o.TitleTextType, Set = (o, v) => o.TitleTextType = v,
            },
            new Row
            {
                Name = "pipeSizingTableColumnHeaderTextType", Label = "Column header text type", Kind = RowKind.TextType, Default = DefaultTextType,
                CreatedTextSizeFt = 0.0078125,
                Get = o => o.ColumnHeaderTextType, Set = (o, v) => o.ColumnHeaderTextType = v,
            },
            new Row
            {
                Name = "pipeSizingTableDataTextType", Label = "Data text type", Kind = RowKind.TextType, Default = DefaultTextType,
                CreatedTextSizeFt = 0.0078125,
                Get = o => o.DataTextType, Set = (o, v) => o.DataTextType = v,
            },
            new Row
            {
                Name = "pipeSizingTableBorderLineStyle", Label = "Border line style", Kind = RowKind.LineStyle, Default = DefaultBorderLineStyle,
                CreatedLineWeight = 5,
                Get = o => o.BorderLineStyle, Set = (o, v) => o.BorderLineStyle = v,
            },
            new Row
            {
                Name = "pipeSizingTableCellLineStyle", Label = "Cell line style", Kind = RowKind.LineStyle, Default = DefaultCellLineStyle,
                CreatedLineWeight = 3,
                Get = o => o.CellLineStyle, Set = (o, v) => o.CellLineStyle = v,
            },
            new Row
            {
                Name = "pipeSizingTableSizeColumnWidth", Label = "Size column width", Kind = RowKind.Width, Default = FormatWidth(DefaultSizeColumnWidth),
                Get = o => FormatWidth(o.SizeColumnWidth), Set = (o, v) => o.SizeColumnWidth = ParseWidth(v).Value,
            },
            new Row
            {
                Name = "pipeSizingTableFlowColumnWidth", Label = "Flow column width", Kind = RowKind.Width, Default = FormatWidth(DefaultFlowColumnWidth),
                Get = o => FormatWidth(o.FlowColumnWidth), Set = (o, v) => o.FlowColumnWidth = ParseWidth(v).Value,
            },
        };

        /// <summary>
        /// Case-insensitive, so "PIPESIZINGTABLEDATATEXTTYPE" finds the data text row; returns null
        /// when no row matches.
        /// </summary>
        public static Row Find(string name) => Rows.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        public string ToJson() => PipeSizingJson.Serialize(this);

        /// <summary>
        /// A null result from Deserialize becomes a fresh object holding every default.
        /// </summary>
        public static PipeSizingProjectOptions FromJson(string json) =>
            PipeSizingJson.Deserialize<PipeSizingProjectOptions>(json, Upgrades, "project options") ?? new PipeSizingProjectOptions();

        public PipeSizingProjectOptions Copy() => PipeSizingJson.Copy(this);

        /// <summary>
        /// The width for <paramref name="labels"/>'s column kind: the labels' own value,
        /// or — when it left that unset — the project-wide fallback.
        /// </summary>
        public double SizeWidthFor(ScheduleLabels labels) => labels?.SizeWidth ?? SizeColumnWidth;
        /// <summary>
        /// Horizontal and vertical columns both fall back to FlowColumnWidth; either null labels or
        /// an unset labels value gives the project-wide width.
        /// </summary>
        public double HorizontalWidthFor(ScheduleLabels labels) => labels?.HorizontalWidth ?? FlowColumnWidth;
        public double VerticalWidthFor(ScheduleLabels labels) => labels?.VerticalWidth ?? FlowColumnWidth;

        /// <summary>
        /// A width in inches as the dialog and a text export present it: invariant culture,
        /// so a project file reads the same on every machine.
        /// </summary>
        public static string FormatWidth(double inches) => inches.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// A drafter's width. "in" and the double-quote Revit shows as the unit are both
        /// accepted; a value outside the credible range is refused rather than carried into
        /// a project file.
        /// </summary>
        public static double? ParseWidth(string text)
        {
            // Null text is refused in the same way as unreadable text.
            if (text is null) return null;
            var value = text.Trim();
            // At most one suffix is removed, because of the break: "1.5\"" becomes "1.5" and "2
            // inches" becomes "2".
            foreach (var suffix in new[] { "\"", "inches", "inch", "in" })
            {
                if (value.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    value = value.Substring(0, value.Length - suffix.Length).Trim();
                    break;
                }
            }
            double inches;
            // Invariant culture comes first, so "1.5" parses on every machine. NumberStyles.Float
            // allows no thousands separator, so "1,5" fails there and is retried in the current
            // culture, where a comma decimal separator reads it as 1.5.
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out inches)
                && !double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out inches)) return null;
            // NaN fails every comparison, so it needs its own check. Infinity exceeds MaxWidth and
            // is refused by the range test.
            if (double.IsNaN(inches) || inches < MinWidth || inches > MaxWidth) return null;
            return inches;
        }

        /// <summary>
        /// Built from the same constants ParseWidth checks, so it reads "a width in inches on the
        /// printed sheet, from 0.1 to 20".
        /// </summary>
        public static string WidthRule =>
            $"a width in inches on the printed sheet, from {FormatWidth(MinWidth)} to {FormatWidth(MaxWidth)}";
    }
}
