/*
 * Converts between Revit piping elements, the stored pipe sizing project data, and the JSON bodies
 * the sizing tools take and return. Readers such as RequireSystemType, RequireTable, ReadRows,
 * ReadMinDrainFraction and ApplySchedule check tool arguments and throw McpException with a "kind"
 * tag, so a caller can tell one failure from another. Writers such as TableJson, SystemTypeJson,
 * CategoryJson and PipeSettingsJson render stored data back. Stored data holds elements as
 * ElementRef pairs of unique id and name; Find resolves them by id first and falls back to name,
 * and the JSON flags that fallback. Nominal sizes are feet compared within a small tolerance, so a
 * size entered in one unit still matches a segment size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ZallaNix.PipeSizing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

// Helpers shared by the pipe sizing table tools.
namespace ZallaNix.MCP.Tools
{
    internal static class PipeSizingShared
    {
        // Said beside the tables: the capacities are the engineer's to fill.
        public const string PlaceholderNote =
            "Sizing tables are the engineer's: ZentaNo ships no code-correct capacities. "
            + "Fill them from the code table the user gives, never from memory.";

        /// <summary>
        /// Turns only an InvalidOperationException from reading the stored data into an application
        /// error of kind SizingDataUnreadable, keeping its message. Any other exception passes
        /// through unchanged.
        /// </summary>
        public static PipeSizingProjectData Read(Document doc)
        {
            try { return ProjectData.ReadPipeSizing(doc); }
            catch (InvalidOperationException ex)
            {
                throw new McpException(McpException.ErrorApplicationError, ex.Message,
                                       new JObject { ["kind"] = "SizingDataUnreadable" });
            }
        }

        /// <summary>
        /// Keeps the current name beside the unique id so Find can still locate the element by name
        /// if the id stops resolving.
        /// </summary>
        public static ElementRef ToRef(Element e) => new ElementRef(e.UniqueId, e.Name);

        /// <summary>
        /// Looks the id up first. An id that resolves to an element of another type counts as
        /// unresolved and falls through to the name search. The name search uses exact,
        /// case-sensitive equality, and the first match in collector order wins when names repeat.
        /// byName is true only when that fallback found something. A null reference returns null
        /// with byName false.
        /// </summary>
        public static T Find<T>(Document doc, ElementRef r, out bool byName) where T : Element
        {
            byName = false;
            if (r == null) return null;
            if (r.UniqueId != null && doc.GetElement(r.UniqueId) is T e) return e;
            if (r.Name == null) return null;
            var match = new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>()
                        .FirstOrDefault(x => x.Name == r.Name);
            byName = match != null;
            return match;
        }

        /// <summary>
        /// A found element gives its id and safe name. Otherwise the id is JSON null, the name is
        /// the one stored in the reference, and missing is true. For example, a table whose system
        /// type was deleted yields {"systemTypeId": null, "name": &lt;stored name&gt;, "missing":
        /// true}. matchedByName is added only when the name fallback was used.
        /// </summary>
        public static JObject RefJson(Document doc, ElementRef r, Element found, bool byName, string idKey)
        {
            var json = new JObject
            {
                [idKey] = found != null ? (JToken)found.Id.GetIdValue() : JValue.CreateNull(),
                ["name"] = found != null ? RoomToolsShared.SafeName(found) : r == null ? null : r.Name,
            };
            if (found == null) json["missing"] = true;
            if (byName) json["matchedByName"] = true;
            return json;
        }

        /// <summary>
        /// Any exception while reading the classification gives null instead of failing. Callers
        /// must cope with null; ReadMinDrainFraction, for instance, treats it as not Vent.
        /// </summary>
        public static string Classification(PipingSystemType t)
        {
            try { return t.SystemClassification.ToString(); }
            catch { return null; }
        }

        // Whether a system type leans on a feature this program does not ship. The verdict is
        // AquaBIM's (PipeSizingProduct).
        public static bool RequiresAquaBIM(PipingSystemType t, PipeSizingProjectData data, out string reason) =>
            PipeSizingProduct.RequiresAquaBIM(
                Classification(t),
                data.CategoriesFor(t.UniqueId)?.Categories,
                data.TablesFor(t.UniqueId), out reason);

        public static void RequireHorizontalOnlyHere(bool horizontalOnly) { }

        public static void RequireSizeableHere(PipingSystemType t, PipeSizingProjectData data) { }

        /// <summary>
        /// Only builds the error; the caller decides whether to throw it. The reason appears both
        /// in the message and in the body's reason field, next to the system type id.
        /// </summary>
        public static McpException RequiresAquaBIMError(PipingSystemType t, string reason) =>
            new McpException(McpException.ErrorApplicationError,
                $"System type \"{t.Name}\": Uses AquaBIM sizing features. Edit it in AquaBIM. {reason}",
                new JObject { ["kind"] = "RequiresAquaBIM",
                              ["systemTypeId"] = t.Id.GetIdValue(), ["reason"] = reason });

        /// <summary>
        /// A missing key or a JSON null is rejected here with a pointer to list_piping_types.
        /// Existence and type checks are left to MepSettingsShared.Require, which gets the
        /// parameter name and the listing tool for its own error.
        /// </summary>
        public static PipingSystemType RequireSystemType(Document doc, JObject args)
        {
            long? requested = args.Value<long?>("systemTypeId");
            if (requested == null) throw new McpException(McpException.ErrorInvalidParams,
                "systemTypeId is required (list_piping_types).");
            return MepSettingsShared.Require<PipingSystemType>(
                doc, requested.Value, "systemTypeId", "list_piping_types");
        }

        // The Vent-only MIN DRAIN FRACTION control. Absent reads as nothing asked; 0 stores nothing.
        public static bool ReadMinDrainFraction(JObject args, PipingSystemType systemType, out double? fraction)
        {
            // The return value says whether the key was present, and fraction says what to store.
            // Traces: absent gives false and null; JSON null gives true and null, which clears; 0
            // gives true and null; 0.5 on a Vent type gives true and 0.5. NaN or a value outside 0
            // to 1 is rejected.
            fraction = null;
            JToken tok = args["minDrainFraction"];
            if (tok == null) return false;
            if (tok.Type != JTokenType.Null)
            {
                double v = tok.Value<double>();
                if (double.IsNaN(v) || v < 0 || v > 1)
                    throw new McpException(McpException.ErrorInvalidParams,
                        $"minDrainFraction {v} is not between 0 and 1 (0.5 is half the drain).");
                if (v > 0) fraction = v;
            }
            // Only a positive fraction is checked against the classification, so null or 0 is
            // accepted on any system type. An unreadable classification (null) is not "Vent" and
            // is refused.
            if (fraction != null && Classification(systemType) != "Vent")
                throw new McpException(McpException.ErrorApplicationError,
                    $"minDrainFraction is for a Vent system type's table; \"{systemType?.Name}\" is {Classification(systemType)}.",
                    new JObject { ["kind"] = "NotAVentTable" });
            return true;
        }

        public static SizingTableData RequireTable(PipeSizingProjectData data, JObject args)
        {
            // The tableId is matched by exact, case-sensitive string equality against the stored
            // table ids. A missing id is an invalid-params error; an unknown id is
            // ResourceNotFound.
            string id = args.Value<string>("tableId")
                        ?? throw new McpException(McpException.ErrorInvalidParams,
                                                  "tableId is required (list_pipe_sizing_tables).");
            var table = data.Tables.FirstOrDefault(t => t.Id == id);
            if (table == null)
                throw new McpException(McpException.ErrorResourceNotFound,
                    $"No sizing table {id}. See list_pipe_sizing_tables.",
                    new JObject { ["kind"] = "TableNotFound" });
            return table;
        }

        // A table answers only for its own system type and segment.
        static bool SameKey(SizingTableData a, SizingTableData b) =>
            a.SystemType?.UniqueId == b.SystemType?.UniqueId
            && a.Segment?.UniqueId == b.Segment?.UniqueId;

        // Every table that key has.
        public static List<SizingTableData> Siblings(PipeSizingProjectData data, SizingTableData t) =>
            data.Tables.Where(o => SameKey(o, t)).ToList();

        // A size in feet as a length body.
        public static JObject Size(double ft) => MepSettingsShared.Length(ft);

        // Sizes written in different units agree within a hair, not a whole size.
        const double SizeTolerance = 0.0005;
        /// <summary>
        /// The comparison is strict, so two sizes exactly the tolerance apart differ. For example,
        /// 0.25 and 0.2503 differ by 0.0003 and are the same size, while 0.25 and 0.251 differ by
        /// 0.001 and are not.
        /// </summary>
        static bool SameSize(double a, double b) => Math.Abs(a - b) < SizeTolerance;

        // A table as read; its rows only when asked for.
        public static JObject TableJson(Document doc, SizingTableData t, bool rows, PipeSizingProjectData data)
        {
            // When the segment can't be resolved, segmentSizes stays null. That turns off both the
            // per-row inSegment flag and segmentSizesWithoutRow, instead of reporting every row as
            // missing from the segment.
            PipingSystemType systemType = Find<PipingSystemType>(doc, t.SystemType, out bool systemByName);
            PipeSegment segment = Find<PipeSegment>(doc, t.Segment, out bool segmentByName);
            List<double> segmentSizes = segment == null
                ? null
                : segment.GetSizes().Select(s => s.NominalDiameter).ToList();
            // rowCount counts every stored row, even when the rows themselves are left out.
            var json = new JObject
            {
                ["tableId"] = t.Id,
                ["name"] = t.Name,
                ["systemType"] = RefJson(doc, t.SystemType, systemType, systemByName, "systemTypeId"),
                ["segment"] = RefJson(doc, t.Segment, segment, segmentByName, "segmentId"),
                ["sortOrder"] = t.SortOrder,
                ["active"] = t.Active,
                ["horizontalOnly"] = t.HorizontalOnly,
                ["verticalAngle"] = t.VerticalAngle,
                ["rowCount"] = t.Rows.Count,
            };
            if (t.MinDrainFraction.HasValue)
                json["minDrainFraction"] = t.MinDrainFraction.Value;
            // The key appears only when the table has the calculator set and the feature flag is
            // on. With the flag off, a stored true stays hidden.
            if (t.WaterDemandCalculator && FeatureFlags.IsOn(FeatureFlag.ABIM_WaterDemandCalculator))
                json["waterDemandCalculator"] = true;
            // Rows come out sorted by nominal size, ascending, whatever order they are stored in.
            if (rows)
                json["rows"] = new JArray(t.Rows.OrderBy(r => r.NominalFt).Select(r =>
                {
                    var o = new JObject
                    {
                        ["nominal"] = Size(r.NominalFt),
                        ["maxHorizontal"] = r.MaxHorizontal,
                        ["maxVertical"] = r.MaxVertical,
                        ["standardSize"] = r.Enabled,
                    };
                    if (r.NoVertical) o["noVertical"] = true;
                    // inSegment false is written only when the segment resolved and none of its
                    // sizes lies within tolerance of the row's nominal size.
                    if (segmentSizes != null && !segmentSizes.Any(s => SameSize(s, r.NominalFt)))
                        o["inSegment"] = false;                   // the segment no longer holds this size
                    return o;
                }));
            // Compares in the other direction from the row check. Each segment size with no row
            // within tolerance is listed in ascending order, and the key is added only when at
            // least one exists.
            if (segmentSizes != null)
            {
                // Sizes the segment holds that this table has no row for.
                var extra = segmentSizes
                    .Where(s => !t.Rows.Any(r => SameSize(r.NominalFt, s)))
                    .OrderBy(s => s)
                    .ToList();
                if (extra.Count > 0) json["segmentSizesWithoutRow"] = new JArray(extra.Select(Size));
            }
            // A broken rule is reported here, not thrown, so a table that breaks a rule can still
            // be listed. RequireValid throws the same message text.
            string broken = SizingTableRules.Invalid(t, FormatSize);
            if (broken != null) json["ruleBroken"] = broken;
            // SizingUnit returns null when the system type is missing, and that null unit goes to
            // the heading builders.
            json["schedule"] = ScheduleJson(t, SizingUnit(doc, data, t));
            return json;
        }

        // Refuses a table that breaks a sizing rule, naming what to fix.
        public static void RequireValid(SizingTableData t)
        {
            // The same rule check as in TableJson, but fatal. The message adds what standardSize
            // and noVertical mean in rows, because those flags are the usual way to fix a broken
            // table.
            string broken = SizingTableRules.Invalid(t, FormatSize);
            if (broken != null)
                throw new McpException(
                    McpException.ErrorInvalidParams,
                    $"Sizing table \"{t.Name}\": {broken} In rows, standardSize false leaves a size out, "
                    + "and noVertical true makes it not allowed vertically. Nothing was changed.",
                    new JObject { ["kind"] = "TableRuleBroken" });
        }

        // The vertical angle; null when absent or null.
        public static double? ReadVerticalAngle(JObject args)
        {
            JToken tok = args["verticalAngle"];
            // Absent and JSON null both return null, so this method can't tell "leave alone" from
            // "clear". Range checking is left to SizingTableRules.
            if (tok == null || tok.Type == JTokenType.Null) return null;
            double angle = tok.Value<double>();
            string broken = SizingTableRules.InvalidVerticalAngle(angle);
            if (broken != null)
                throw new McpException(McpException.ErrorInvalidParams, "verticalAngle: " + broken,
                                       new JObject { ["kind"] = "BadValue" });
            return angle;
        }

        // The schedule labels and widths a table is drawn with.
        public static JObject ScheduleJson(SizingTableData t, string unit)
        {
            // Uses the stored labels, or the defaults when none are stored. The horizontal heading
            // text depends on both the load unit and HorizontalOnly.
            ScheduleLabels def = t.ScheduleOrDefault();
            var o = new JObject
            {
                ["title"] = t.ScheduleTitle,
                ["sizeHeading"] = def.SizeHeading,
                ["horizontalHeading"] = def.HorizontalHeadingFor(unit, t.HorizontalOnly),
            };
            // The vertical heading and width are both left out for a Horizontal Only table, so the
            // keys present follow the table's flag.
            if (!t.HorizontalOnly)
                o["verticalHeading"] = def.VerticalHeadingFor(unit);    // Horizontal Only has no vertical column
            o["sizeWidth"] = def.SizeWidth;
            o["horizontalWidth"] = def.HorizontalWidth;
            if (!t.HorizontalOnly)
                o["verticalWidth"] = def.VerticalWidth;
            return o;
        }

        // Merges a schedule object over the table's own labels. Absent keys asked for nothing;
        // a null or empty heading clears it. The three show* flags are gone: every column is
        // drawn, and the vertical one only for a table that isn't horizontalOnly.
        public static bool ApplySchedule(JObject args, SizingTableData table)
        {
            // Returns false when the key is absent (nothing changed) and true whenever
            // table.Schedule was touched. JSON null drops the stored schedule, which puts the
            // table back on the defaults.
            JToken tok = args["schedule"];
            if (tok == null) return false;
            if (tok.Type == JTokenType.Null) { table.Schedule = null; return true; }
            if (!(tok is JObject o))
                throw new McpException(McpException.ErrorInvalidParams,
                    "schedule must be an object {title, sizeHeading, horizontalHeading, verticalHeading, "
                    + "sizeWidth, horizontalWidth, verticalWidth}, or null for the defaults.", null);

            // The check is whether the key is present, so a retired key sent with a JSON null
            // value is rejected too.
            foreach (string retired in new[] { "showSize", "showHorizontal", "showVertical" })
                if (o[retired] != null)
                    throw new McpException(McpException.ErrorInvalidParams,
                        $"schedule.{retired} is gone: every column is drawn, and the vertical one only "
                        + "for a table that isn't horizontalOnly.",
                        new JObject { ["kind"] = "ShowColumnRemoved" });

            // Edits go to the Copy result and reach table.Schedule only through the assignment at
            // the end. Defaults are built fresh to supply the fallback size heading.
            ScheduleLabels current = table.ScheduleOrDefault().Copy();
            ScheduleLabels defaults = new ScheduleLabels();

            // The title is stored only when it is not blank and differs from the table's name
            // in capitals; otherwise nothing is stored.
            if (o["title"] != null)
            {
                // Sending the table's name in capitals stores nothing, which keeps the default
                // title. For example, with a table named "Cold Water", the title "COLD WATER"
                // stores null, but "Cold water" is stored as given, because the comparison is
                // case-sensitive.
                string wanted = o.Value<string>("title");
                current.Title = !string.IsNullOrWhiteSpace(wanted) && wanted != (table.Name ?? "").ToUpperInvariant()
                    ? wanted : null;
            }
            // A null sizeHeading falls back to the default heading text instead of being stored as
            // null, unlike the horizontal and vertical headings below.
            if (o["sizeHeading"] != null) current.SizeHeading = o.Value<string>("sizeHeading") ?? defaults.SizeHeading;
            // A blank or whitespace-only heading is stored as null. Any other text is stored
            // exactly as sent, without trimming.
            if (o["horizontalHeading"] != null)
                current.HorizontalHeading = string.IsNullOrWhiteSpace(o.Value<string>("horizontalHeading")) ? null : o.Value<string>("horizontalHeading");
            if (o["verticalHeading"] != null)
                current.VerticalHeading = string.IsNullOrWhiteSpace(o.Value<string>("verticalHeading")) ? null : o.Value<string>("verticalHeading");
            // Each width goes through ReadWidth. An explicit null stores null, which the error
            // text says means the project options' width.
            if (o["sizeWidth"] != null) current.SizeWidth = ReadWidth(o, "sizeWidth");
            if (o["horizontalWidth"] != null) current.HorizontalWidth = ReadWidth(o, "horizontalWidth");
            if (o["verticalWidth"] != null)
            {
                // A Horizontal Only table has no vertical column to give a width; an explicit
                // null still clears.
                if (table.HorizontalOnly && o["verticalWidth"].Type != JTokenType.Null)
                    throw new McpException(McpException.ErrorInvalidParams,
                        $"\"{table.Name}\" is Horizontal Only, so it has no vertical column to give a width. "
                        + "Leave verticalWidth out, or set horizontalOnly false.",
                        new JObject { ["kind"] = "HorizontalOnlyTable" });
                current.VerticalWidth = ReadWidth(o, "verticalWidth");
            }

            // A schedule equal to the defaults is stored as null, so the table keeps no schedule
            // of its own.
            table.Schedule = current.IsDefault ? null : current;
            return true;
        }

        // A width in feet from a number or text; absent or null reads as none.
        static double? ReadWidth(JObject o, string name)
        {
            JToken tok = o[name];
            if (tok == null || tok.Type == JTokenType.Null) return null;
            // A number is turned into invariant-culture text and parsed by the same ParseWidth as
            // text input, so both forms pass one rule. For example, 1.5 becomes "1.5". Booleans,
            // objects and arrays become null and fall into the BadWidth error, as does text that
            // ParseWidth rejects.
            double? ft = tok.Type == JTokenType.String
                ? PipeSizingProjectOptions.ParseWidth((string)tok)
                : tok.Type == JTokenType.Integer || tok.Type == JTokenType.Float
                    ? PipeSizingProjectOptions.ParseWidth(((double)tok).ToString(CultureInfo.InvariantCulture))
                    : null;
            if (ft == null)
                throw new McpException(McpException.ErrorInvalidParams,
                    $"schedule.{name} must be {PipeSizingProjectOptions.WidthRule}, "
                    + "or null for the project options' width.",
                    new JObject { ["kind"] = "BadWidth" });
            return ft;
        }

        // A size as one string without quotes: the value and the pipe size unit's symbol.
        public static string FormatSize(double ft) =>
            FormattableString.Invariant($"{MepCurveShared.SizeValue(SpecTypeId.PipeSize, ft)} {MepCurveShared.SizeSymbol(SpecTypeId.PipeSize)}");

        // The project's piping system types for the transfer file, named by Revit's own
        // classification.
        public static List<PipeSizingSystemTypeInfo> TransferSystemTypes(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).Cast<PipingSystemType>()
            .Select(t => new PipeSizingSystemTypeInfo { Ref = ToRef(t), Classification = Classification(t) })
            .ToList();

        /// <summary>
        /// Lists every pipe segment in the document, with its nominal sizes in feet sorted
        /// ascending, for the transfer codec to match against.
        /// </summary>
        public static List<PipeSizingSegmentInfo> TransferSegments(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(PipeSegment)).Cast<PipeSegment>()
            .Select(s => new PipeSizingSegmentInfo
            {
                Ref = ToRef(s),
                SizesFt = s.GetSizes().Select(z => z.NominalDiameter).OrderBy(z => z).ToList(),
            })
            .ToList();

        public static string ImportRefusal(string classification,
                                           List<LoadCategory> categories, IEnumerable<SizingTableData> tables) =>
            null;

        // The transfer codec's import, against this document's system types and segments.
        public static PipeSizingImportResult Import(Document doc, PipeSizingProjectData data,
                                                    PipeSizingSettingsFile file, PipeSizingImportOptions options)
        {
            // Overwrites any Refuse or FormatSize callbacks already set on the caller's options
            // object before it hands them to the codec.
            options.Refuse = ImportRefusal;
            options.FormatSize = FormatSize;
            return PipeSizingTransfer.Import(data, file, TransferSystemTypes(doc), TransferSegments(doc), options);
        }

        // The transfer codec's export of the project's system types.
        public static PipeSizingSettingsFile Export(Document doc, PipeSizingProjectData data,
                                                    HashSet<string> onlySystemTypeKeys) =>
            PipeSizingTransfer.Export(data, TransferSystemTypes(doc), TransferSegments(doc),
                                      onlySystemTypeKeys, "ZentaNo");

        // Stand-ins this document has not loaded, as "family: type" names.
        public static List<string> StandInsNotLoaded(Document doc, IEnumerable<FixtureMappingRow> rows) =>
            rows.Where(r => r.StandIn != null
                            && LinkedFixtureShared.FindSymbol(doc, r.StandIn.Family, r.StandIn.Type) == null)
                .Select(r => r.StandIn.Family + ": " + r.StandIn.Type)
                .Distinct().ToList();

        // A load category with the fields its conversion uses.
        public static JObject CategoryJson(LoadCategory c)
        {
            // Only the fields that the conversion reads are written. For example, a Multiplier
            // category gives name, conversion "multiplier" and multiplier; a Hunter one gives
            // name, conversion and curve.
            var o = new JObject
            {
                ["name"] = c.Name,
                ["conversion"] = ConversionName(c.Conversion),
            };
            if (c.Conversion == LoadConversion.Multiplier) o["multiplier"] = c.Multiplier;
            // into is written only when HasInto allows it, and trimmed.
            if (c.HasInto()) o["into"] = c.Into.Trim();
            if (c.Conversion == LoadConversion.Hunter) o["curve"] = c.Curve;
            if (c.Conversion == LoadConversion.WaterDemand)
            {
                o["flow"] = c.Flow;
                o["probability"] = c.Probability;
                // For WaterDemand the multiplier is optional and appears only when it is positive.
                if (c.Multiplier > 0) o["multiplier"] = c.Multiplier;
            }
            if (c.Conversion == LoadConversion.Lookup)
            {
                // Rows with a count of zero or more are written in ascending order. A negative
                // count marks the each-additional row, which is reported on its own below. For
                // example, counts 3, 1 and -1 give a lookup of rows 1 and 3, plus eachAdditional
                // taken from the -1 row. If there are several negative rows, only the first is
                // reported.
                o["lookup"] = new JArray(c.Lookup
                    .Where(r => r.Count >= 0)                               // a negative count is the each-additional row
                    .OrderBy(r => r.Count)
                    .Select(r =>
                    {
                        var row = new JObject { ["count"] = r.Count, ["load"] = r.Load };
                        if (r.MinNominalFt != null) row["minNominal"] = Size(r.MinNominalFt.Value);
                        if (r.MinNominalVerticalFt != null) row["minNominalVertical"] = Size(r.MinNominalVerticalFt.Value);
                        return (JToken)row;
                    }));
                LookupRow tail = c.Lookup.FirstOrDefault(r => r.Count < 0);
                if (tail != null) o["eachAdditional"] = tail.Load;
            }
            return o;
        }

        /// <summary>
        /// Lowercases the enum name, except WaterDemand, which keeps its camel case. For example,
        /// Hunter gives "hunter" and WaterDemand gives "waterDemand".
        /// </summary>
        public static string ConversionName(LoadConversion c) =>
            c == LoadConversion.WaterDemand ? "waterDemand" : c.ToString().ToLowerInvariant();

        // A demand curve's points; usedBy names the categories that read it, or is absent.
        public static JObject CurveJson(Document doc, PipeSizingProjectData data, DemandCurve c)
        {
            // Both point lists are sorted by fixture units through CurvePoints.
            var o = new JObject { ["name"] = c.Name, ["flushTank"] = CurvePoints(c.FlushTank), ["flushValve"] = CurvePoints(c.FlushValve) };
            List<string> users = CurveUsers(data, c.Name);
            // usedBy is left out entirely when no Hunter category names this curve.
            if (users.Count > 0) o["usedBy"] = new JArray(users.Cast<object>());
            return o;
        }

        // Which system types' Hunter categories read this curve (case and padding ignored).
        public static List<string> CurveUsers(PipeSizingProjectData data, string curve) =>
            data.Categories.SelectMany(s => s.Categories
                    .Where(c => c.Conversion == LoadConversion.Hunter
                                && string.Equals(c.Curve?.Trim(), curve?.Trim(), StringComparison.OrdinalIgnoreCase))
                    .Select(c => s.SystemType?.Name + ": " + c.Name))
                .ToList();

        // Every value name across the loaded families' connector-loads stores, trimmed.
        public static HashSet<string> ValueNames(Document doc)
        {
            // The set ignores case, so "Flow" and "FLOW" collapse into whichever was added first.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Family f in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>())
            {
                ConnectorLoadsData load;
                // A family whose loads store can't be read, or that has no store, adds no names
                // and doesn't stop the scan.
                try { load = FamilyInfo.ReadConnectorLoads(f); }
                catch (InvalidOperationException) { continue; }     // unreadable families aren't names
                if (load == null) continue;
                foreach (string v in load.NamesOn(null)) names.Add(v.Trim());
            }
            return names;
        }

        // A mapping row as read: the linked fixture, and unless ignored, its stand-in with
        // offset and rotation.
        public static JObject FixtureMappingJson(Document doc, FixtureMappingRow r)
        {
            var o = new JObject { ["linkedFamily"] = r.LinkedFamily };
            if (!string.IsNullOrEmpty(r.LinkedType)) o["linkedType"] = r.LinkedType;
            if (r.Ignore) { o["ignore"] = true; return o; }
            o["standIn"] = new JObject { ["family"] = r.StandIn?.Family, ["type"] = r.StandIn?.Type };
            if (r.StandIn != null
                && LinkedFixtureShared.FindSymbol(doc, r.StandIn.Family, r.StandIn.Type) == null)
                o["standInNotLoaded"] = true;
            // A missing offset is written as the zero point, not left out.
            Point3 offset = r.Offset ?? new Point3();
            o["offset"] = McpGeom.Point(new XYZ(offset.X, offset.Y, offset.Z));
            o["rotation"] = r.Rotation;
            return o;
        }

        // The unit a table's loads are in: the first load category of its system type, or the
        // implicit one when it has none; null when the system type is missing.
        public static string SizingUnit(Document doc, PipeSizingProjectData data, SizingTableData table)
        {
            PipingSystemType t = Find<PipingSystemType>(doc, table.SystemType, out _);
            if (t == null) return null;
            // A system type without stored categories falls back to the implicit categories for
            // its classification and name. The first category's name is the unit. Indexing [0]
            // needs that implicit list to be non-empty.
            List<LoadCategory> categories = data.CategoriesFor(t.UniqueId)?.Categories ?? new List<LoadCategory>();
            return (categories.Count > 0
                       ? categories
                       : PipeSizingClassification.ImplicitCategories(Classification(t), t.Name))[0].Name;
        }

        /// <summary>
        /// tableCount resolves each table's system type reference through Find, so tables that
        /// match only by name are counted too. baseLoadUnit follows the same rule as SizingUnit.
        /// The note appears only when no categories are stored, and names the implicit value that
        /// gets added up.
        /// </summary>
        public static JObject SystemTypeJson(Document doc, PipingSystemType t, PipeSizingProjectData data)
        {
            List<LoadCategory> categories = data.CategoriesFor(t.UniqueId)?.Categories ?? new List<LoadCategory>();
            string classification = Classification(t);
            var json = new JObject
            {
                ["systemTypeId"] = t.Id.GetIdValue(),
                ["name"] = RoomToolsShared.SafeName(t),
                ["classification"] = classification,
                ["tableCount"] = data.Tables.Count(x => Find<PipingSystemType>(doc, x.SystemType, out _)?.Id == t.Id),
                ["baseLoadUnit"] = (categories.Count > 0
                    ? categories
                    : PipeSizingClassification.ImplicitCategories(classification, t.Name))[0].Name,
                ["categories"] = new JArray(categories.Select(CategoryJson)),
            };
            if (categories.Count == 0)
                json["note"] = "No load categories: it adds up the fixture connectors' \""
                               + PipeSizingClassification.ImplicitCategories(classification, t.Name)[0].Name + "\" values.";
            return json;
        }

        // Rows as given: every row's nominal size must be a size of the segment; sizes the
        // segment doesn't hold are refused together before any write. Returns each row's
        // matched segment size in feet with the row's JSON.
        public static List<(double nominalFt, JObject row)> ReadRows(JToken tok, PipeSegment segment)
        {
            var rows = new List<(double, JObject)>();
            // Absent or JSON null returns an empty list, meaning no rows were asked for; a
            // non-array is rejected.
            if (tok == null || tok.Type == JTokenType.Null) return rows;       // absent or null asks nothing
            if (!(tok is JArray array))
                throw new McpException(McpException.ErrorInvalidParams, "rows must be an array.");

            // segment must not be null, because its sizes are read before any row is looked at.
            var segmentSizes = segment.GetSizes().Select(s => s.NominalDiameter).ToList();
            var unknown = new List<string>();
            for (int i = 0; i < array.Count; i++)
            {
                if (!(array[i] is JObject row))
                    throw new McpException(McpException.ErrorInvalidParams, $"rows[{i}] must be an object.");
                // Missing nominal, wrong row shapes and negative capacities throw at once, on the
                // first row found. Only unknown sizes are collected to be reported together.
                double nominal = MepCurveShared.ReadLengthFeet(row, "nominal", 200.0, SpecTypeId.PipeSize)
                    ?? throw new McpException(McpException.ErrorInvalidParams,
                                              $"rows[{i}] needs nominalInches, nominalMm or nominal "
                                              + "(the document's pipe size unit).");
                foreach (string key in new[] { "maxHorizontal", "maxVertical" })
                {
                    double? value = row.Value<double?>(key);
                    if (value != null && value < 0)
                        throw new McpException(McpException.ErrorInvalidParams,
                                               $"rows[{i}].{key} can't be negative.");
                }
                // The matched segment size, not the given value, is returned. For example, a given
                // 0.2503 ft matches a segment size of 0.25 and the row is keyed at exactly 0.25.
                double? size = segmentSizes.Cast<double?>().FirstOrDefault(s => SameSize(s.Value, nominal));
                if (size == null) { unknown.Add(FormatSize(nominal)); continue; }    // collected, so one error names them all
                rows.Add((size.Value, row));
            }
            // The error lists every unknown size, then all of the segment's sizes in ascending
            // order, so one failed call shows everything to correct.
            if (unknown.Count > 0)
                throw new McpException(McpException.ErrorInvalidParams,
                    $"Not sizes of segment \"{segment.Name}\": {string.Join(", ", unknown)}. "
                    + $"Its sizes: {string.Join(", ", segmentSizes.OrderBy(s => s).Select(FormatSize))} "
                    + "(list_pipe_segments; add sizes with edit_mep_settings op pipe_segment).",
                    new JObject { ["kind"] = "SizeNotInSegment" });
            return rows;
        }

        // Applies the given values to a row. An explicit standardSize always wins; otherwise a
        // new, empty row that gets a horizontal capacity becomes a standard size.
        public static void ApplyRow(SizingRow row, JObject o)
        {
            // fresh is decided before any value changes. For example, an untouched row given
            // maxHorizontal 12 without standardSize becomes enabled. A row given only maxVertical
            // stays disabled, because MaxHorizontal is still 0. A row that was disabled but
            // already has capacities keeps Enabled as it is.
            bool fresh = !row.Enabled && row.MaxHorizontal == 0 && row.MaxVertical == 0;
            if (o.Value<double?>("maxHorizontal") is double h) row.MaxHorizontal = h;
            if (o.Value<double?>("maxVertical") is double v) row.MaxVertical = v;
            if (o.Value<bool?>("noVertical") is bool nv) row.NoVertical = nv;
            if (o.Value<bool?>("standardSize") is bool se) row.Enabled = se;
            else if (fresh && row.MaxHorizontal > 0) row.Enabled = true;
        }

        // The load categories of a system type, found through each entry's resolved system type.
        public static List<LoadCategory> CategoriesOf(Document doc, PipeSizingProjectData data, PipingSystemType t) =>
            data.Categories.FirstOrDefault(c => Find<PipingSystemType>(doc, c.SystemType, out _)?.Id == t.Id)
                ?.Categories ?? new List<LoadCategory>();

        // One pipe's own sizing read back.
        public static JObject PipeSettingsJson(PipeSizingProjectData data, PipeSizingPipeData s)
        {
            var o = new JObject
            {
                ["sizingTableId"] = s.SizingTableId,             // null means Same As Previous
                ["sizeLocked"] = s.SizeLocked,
            };
            if (s.Recirculation) o["recirculation"] = true;
            // The table name is null when the stored id matches no table in the data.
            if (s.SizingTableId != null) o["table"] = data.Tables.FirstOrDefault(t => t.Id == s.SizingTableId)?.Name;
            else o["note"] = "Same as Previous: the table comes from the nearest pipe upstream.";
            if (s.Loads != null)
            {
                var keyed = new JObject();
                // Each load is keyed by its category, and a null category becomes the key "". If a
                // category repeats, the last value wins. Values are rounded to four decimals.
                foreach (PipeSizingLoad l in s.Loads) keyed[l.Category ?? ""] = Math.Round(l.Value, 4);
                o["loads"] = keyed;
            }
            if (s.BaseLoad is double b)
            {
                o["baseLoad"] = Math.Round(b, 4);
                // The base load unit is the first load's category, written only when loads exist.
                if (s.Loads != null && s.Loads.Count > 0) o["baseLoadUnit"] = s.Loads[0].Category;
            }
            return o;
        }

        // A pipe's own sizing read back, or null for a pipe the tool never sized.
        public static JObject PipeSizingOf(Document doc, Pipe pipe, ref PipeSizingProjectData data)
        {
            PipeSizingPipeData s;
            // A pipe whose sizing can't be read is treated the same as one never sized and returns
            // null.
            try { s = PipeInfo.ReadSizing(pipe); }
            catch (InvalidOperationException) { return null; }
            if (s.IsEmpty) return null;
            // The project data is read at most once through the ref argument, so a caller looping
            // over pipes can share it. If it can't be read, empty data is used, so table names
            // come back null instead of failing.
            if (data == null)
            {
                try { data = ProjectData.ReadPipeSizing(doc); }
                catch (InvalidOperationException) { data = new PipeSizingProjectData(); }
            }
            return PipeSettingsJson(data, s);
        }

        // A table name no other table of the same key has: the wanted one, checked, or the
        // first free default.
        public static string UniqueName(List<SizingTableData> siblings, string wanted,
                                        SizingTableData self = null)
        {
            // The wanted name is trimmed and must not be empty. It must differ, ignoring case,
            // from every sibling except self, which is compared by reference so that renaming a
            // table to its own name passes.
            if (wanted != null)
            {
                wanted = wanted.Trim();
                if (wanted.Length == 0) throw new McpException(McpException.ErrorInvalidParams, "name can't be empty.");
                if (siblings.Any(s => s != self && string.Equals(s.Name, wanted, StringComparison.OrdinalIgnoreCase)))
                    throw new McpException(McpException.ErrorInvalidParams,
                        $"There is already a sizing table \"{wanted}\" for this system type and segment.",
                        new JObject { ["kind"] = "DuplicateName" });
                return wanted;
            }
            // Tries "New Sizing Table 1", then 2, and so on, and returns the first one not taken,
            // ignoring case. For example, with 1 and 3 taken it returns 2. This loop doesn't skip
            // self.
            for (int n = 1; ; n++)
            {
                string name = $"New Sizing Table {n}";
                if (!siblings.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))) return name;
            }
        }

        /// <summary>
        /// Points are written in ascending order of fixture units, each with its flow.
        /// </summary>
        internal static JArray CurvePoints(List<CurvePoint> points) => new JArray(points.OrderBy(p => p.FixtureUnits).Select(p => (JToken)new JObject { ["fixtureUnits"] = p.FixtureUnits, ["flow"] = p.Flow }));
    }
}
