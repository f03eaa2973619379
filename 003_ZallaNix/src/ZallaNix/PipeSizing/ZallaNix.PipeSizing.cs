/*
 * Holds the data passed through pipe sizing: sizing tables and load categories, a graph of pipe
 * sections with the tables and categories that apply to them, and per-pipe and per-run results.
 * Sections are linked through their Downstream lists, and AllSections walks that graph from the
 * main starts and from each vent tree's starts. DemandCurve turns a fixture-unit count into a flow
 * by interpolating between table points, or by extrapolating past the last point.
 * PipeSizingSettingsFile wraps the project's sizing data in a JSON envelope that carries a kind
 * and a version, and checks both when the file is read back. PipeSizingImportResult counts what an
 * import changed and renders that as a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
 
namespace ZallaNix.PipeSizing
{
    #region Sizing tables

    public class SizingRow                                          // one row of a sizing table
    {
        public double NominalFt;                                    // diameter, decimal feet
        public double MaxHorizontal;                                // max FU, horizontal inclusive
        public double MaxVertical;                                  // max FU, vertical inclusive
        public bool NoVertical;                                     // the vertical limit isn't applicable
        /// <summary>
        /// Newtonsoft.Json calls a ShouldSerializeX method to decide whether to write X, so
        /// NoVertical is left out of the JSON whenever it is false.
        /// </summary>
        public bool ShouldSerializeNoVertical() => NoVertical;
        public bool Enabled = true;
    }
 
    public class SizingTable
    {
        public string Id;
        public string Name;
        public string SystemTypeKey;
        public string SegmentKey;
        public int SortOrder;
        public bool HorizontalOnly;
        public double MinDrainFraction;
        public bool WaterDemandCalculator;
        public bool Active = true;
        public double VerticalAngle = 45;                           // degrees
        public List<SizingRow> Rows = new List<SizingRow>();
    }
 
    public class LookupRow                                          // one row of the load-to-size lookup
    {
        public double Count;
        public double Load;
        public double? MinNominalFt;                                // the minimum nominal size
        public double? MinNominalVerticalFt;                        // the minimum nominal size, vertical

        /// <summary>
        /// For a vertical pipe, the vertical minimum is used when it is set, and otherwise the
        /// general minimum. With MinNominalFt 0.25 and no vertical value, both MinFor(true) and
        /// MinFor(false) return 0.25. A horizontal pipe always gets MinNominalFt, which may be
        /// null.
        /// </summary>
        public double? MinFor(bool vertical) => vertical ? (MinNominalVerticalFt ?? MinNominalFt) : MinNominalFt;
    }
 
    public class LoadCategory                                      // one entry of the load list
    {
        public const string ImplicitName = "Fixture Units";
 
        public string Name;
        public LoadConversion Conversion;
        public double Multiplier;
        public string Into;                                         // the next category's name
        public string Curve;
        public double? Flow;
        public double? Probability;
        /// <summary>
        /// A category passes its load on to another category only when Into is not blank and the
        /// conversion is Multiplier, Lookup or WaterDemand. Any other conversion ends the chain,
        /// even when Into is filled in.
        /// </summary>
        public bool HasInto() => !string.IsNullOrWhiteSpace(Into) &&
                                 (Conversion == LoadConversion.Multiplier || Conversion == LoadConversion.Lookup
                                  || Conversion == LoadConversion.WaterDemand);
        public List<LookupRow> Lookup = new List<LookupRow>();
    }
 
    public class FixtureLoad                                        // the load one fixture contributes, per category
    {
        public string FixtureId;                                    // the fixture the load comes from
        public FixtureSide Side;
        public bool FlushValve;
        public bool NoValues;
        public Dictionary<string, double> Loads         = new Dictionary<string, double>();     // by category name
        public Dictionary<string, double> BothLoads     = new Dictionary<string, double>();     // by category name
    }
 
    #endregion
 
    #region Model
 
    public class PipeSection
    {
        public string Id;
        public string SystemTypeKey;
        public string SegmentKey;
        public double LengthFt;
        public double AngleDeg;
        public double MaxElevationFt;
        public double? FixtureElevationFt;
        public string SizingTableId;
        public bool SizeLocked;
        public double CurrentNominalFt;
        public double? ConnectorNominalFt;
        public Dictionary<string, double> FixtureLoads = new Dictionary<string, double>();
        public List<FixtureLoad> Fixtures = new List<FixtureLoad>();
        /// <summary>
        /// AllSections follows these links to walk the network, so every section reachable from a
        /// start must be listed here.
        /// </summary>
        public List<PipeSection> Downstream = new List<PipeSection>();
        public List<PipeSection> DrainJunctions = new List<PipeSection>();
        public List<FittingTieIn> FittingTieIns = new List<FittingTieIn>();
    }
 
    public class FittingTieIn
    {
        public PipeSection Parent;
        public List<PipeSection> Children = new List<PipeSection>();
    }
 
    public class VentTree
    {
        public string RootId;
        /// <summary>
        /// AllSections walks these starts after the main Starts, one vent tree at a time.
        /// </summary>
        public List<PipeSection> Starts = new List<PipeSection>();
    }
 
    public class PipeRing                                            // one closed run of pipes
    {
        public List<PipeSection> Sections = new List<PipeSection>();
    }
 
    public class PipeSizingInput
    {
        public List<PipeSection> Starts = new List<PipeSection>();
        public List<PipeRing> Rings = new List<PipeRing>();
        public List<VentTree> VentTrees = new List<VentTree>();
        public List<SizingTable> Tables = new List<SizingTable>();
        public Dictionary<string, List<LoadCategory>> Categories = new Dictionary<string, List<LoadCategory>>();   // by system type
        public Dictionary<string, string> Classifications = new Dictionary<string, string>();                      // system type key -> Plumbing/Sanitary
        public Dictionary<string, string> SystemTypeNames = new Dictionary<string, string>();                      // key -> name, for messages
        public Dictionary<string, List<double>> SegmentSizesFt = new Dictionary<string, List<double>>();            // by segment
        public List<DemandCurve> DemandCurves = new List<DemandCurve>();

        public IEnumerable<PipeSection> AllSections()
        {
            // The walk is lazy and depth-first. The stack is empty again after each group of
            // starts, so one stack can serve every group.
            var stack = new Stack<PipeSection>();
            // Groups are walked in order: the main Starts first, then the Starts of each vent tree
            // in list order.
            foreach (var starts in new[] { Starts }.Concat(VentTrees.Select(t => t.Starts)))
            {
                // Starts are pushed in list order, so the last start of a group is popped and
                // yielded first.
                foreach (var start in starts) stack.Push(start);
                // The visited set is rebuilt for each group. A section is yielded at most once
                // within a group, and that is what ends the walk when links form a cycle. A
                // section that can be reached from two groups is yielded once for each of them.
                var seen = new HashSet<PipeSection>();
                while (stack.Count > 0)
                {
                    var section = stack.Pop();
                    if (!seen.Add(section)) continue;
                    yield return section;
                    foreach (var next in section.Downstream) stack.Push(next);
                }
            }
        }
    }
 
    public class PipeSizingResult
    {
        public string PipeId;                                       // the section's Id
        public double BaseLoad;
        public string TableId;
        public string TableName;
        public bool TableDefaulted;
        public SizingColumn Column;
        public double SizeBeforeFt;
        public double SizeAfterFt;
        public double SizeProposedFt;
        public SizeGovernedBy GovernedBy;
        public bool Overflow;
        public bool NotInSegment;                                   // the proposed diameter isn't a nominal size in the pipe's segment
        public double DistanceFromSourceFt;                         // DevelopedLengthFt = these two together
        public double DistanceToFarthestFixtureFt;
        /// <summary>
        /// Computed on each read, for example 30 ft from the source plus 12 ft to the farthest
        /// fixture gives 42 ft.
        /// </summary>
        public double DevelopedLengthFt => DistanceFromSourceFt + DistanceToFarthestFixtureFt;
        public double MaxFixtureElevationFt;
        public bool IsVent;
        public double? DrainServedFt;
        public List<KeyValuePair<string, double>> Loads = new List<KeyValuePair<string, double>>();              // category name to count, before conversion
        public List<KeyValuePair<string, double>> ConvertedLoads = new List<KeyValuePair<string, double>>();
        public List<string> Notes = new List<string>();
        public bool FlushValve;
        public bool WaterDemand;
        public string BeyondCurve;
        public int? Ring;
    }
 
    public class PipeSizingRunResult
    {
        public List<PipeSizingResult> Pipes = new List<PipeSizingResult>();
        public List<string> NoTablePipeIds = new List<string>();
        public List<string> LoopPipeIds = new List<string>();
        public List<string> NotInSegmentPipeIds = new List<string>();
        public List<List<string>> Rings = new List<List<string>>();            // the ids of the pipes in each closed run
        public List<string> WaterDemandEstimatedPipeIds = new List<string>();
        public int OverflowCount;
        public bool HasLoop => LoopPipeIds.Count > 0;
        /// <summary>
        /// Built fresh on each read. It lists pipes that fell back to a default table, leaving out
        /// those governed by NoTable because no table applied to them at all.
        /// </summary>
        public List<string> DefaultTablePipeIds => Pipes.Where(p => p.TableDefaulted && p.GovernedBy != SizeGovernedBy.NoTable).Select(p => p.PipeId).ToList();
    }
 
    #endregion
 
    #region Demand curves
 
    public class CurvePoint                                         // one row of the curve table
    {
        public double FixtureUnits;
        public double Flow;
    }
 
    public class DemandCurve
    {
        public string Name;
        public List<CurvePoint> FlushTank = new List<CurvePoint>();
        public List<CurvePoint> FlushValve = new List<CurvePoint>();
 
        // Past the curve's end the flow is extrapolated from the last two points, and beyond is set.
        public double FlowAt(double fixtureUnits, bool valve, out bool beyond)
        {
            beyond = false;
            // The flush-valve points are used only when valve is requested and that list has
            // points; otherwise the flush-tank points serve both cases. Points whose fixture units
            // are zero or negative are dropped, and the rest are sorted, so the lists may be
            // stored in any order.
            var points = (valve && FlushValve.Count > 0 ? FlushValve : FlushTank)
                         .Where(p => p.FixtureUnits > 0).OrderBy(p => p.FixtureUnits).ToList();
            // A count that is zero or negative, or a curve with no usable points, gives zero flow
            // and leaves beyond false.
            if (fixtureUnits <= 0 || points.Count == 0) return 0;
            // Below the first point the flow is held at that point's value rather than
            // extrapolated downward. For example, the Hunter valve curve begins at 5, so a count
            // of 3 on that curve returns 15.0.
            if (fixtureUnits <= points[0].FixtureUnits) return points[0].Flow;
            // Picks the first segment whose upper point reaches the count. On the Hunter tank
            // curve, 22 falls between (20, 19.6) and (25, 21.5), giving 19.6 + 1.9 × 2 / 5 =
            // 20.36.
            for (int i = 1; i < points.Count; i++)
                if (fixtureUnits <= points[i].FixtureUnits)
                    return Interpolate(points[i - 1], points[i], fixtureUnits);
            beyond = true;
            // A curve with a single point can't give a slope, so past that point the flow stays
            // flat at that point's value, and beyond is still reported.
            if (points.Count == 1) return points[0].Flow;
            // The line through the last two points is extended. On the Hunter tank curve, 12000
            // uses (9000, 785) and (10000, 835) to give 835 + 0.05 × 2000 = 935. The result is
            // clamped at zero so that a falling final segment can't yield a negative flow.
            return Math.Max(0, Interpolate(points[points.Count - 2], points[points.Count - 1], fixtureUnits));
        }
        private static double Interpolate(CurvePoint a, CurvePoint b, double x)
            => b.FixtureUnits == a.FixtureUnits ? b.Flow : a.Flow + (b.Flow - a.Flow) * (x - a.FixtureUnits) / (b.FixtureUnits - a.FixtureUnits);

        public static DemandCurve Hunter()
        {
            // "Tank" = flush tank fixtures, "valve" = flush valve.
            double[,] tankTable = {
                {   1, 3.0}, {   2, 5.0}, {   3, 6.5}, {   4, 8.0}, {   5, 9.4}, {   6, 10.7}, {   7, 11.8},
                {   8, 12.8}, {   9, 13.7}, {  10, 14.6}, {  11, 15.4}, {  12, 16.0}, {  13, 16.5}, {  14, 17.0},
                {  15, 17.5}, {  16, 18.0}, {  17, 18.4}, {  18, 18.8}, {  19, 19.2}, {  20, 19.6}, {  25, 21.5},
                {  30, 23.3}, {  35, 24.9}, {  40, 26.3}, {  45, 27.7}, {  50, 29.1}, {  60, 32.0}, {  70, 35.0},
                {  80, 38.0}, {  90, 41.0}, { 100, 43.5}, { 120, 48.0}, { 140, 52.5}, { 160, 57.0}, { 180, 61.0},
                { 200, 65.0}, { 225, 70.0}, { 250, 75.0}, { 275, 80.0}, { 300, 85.0}, { 400, 105.0}, { 500, 124.0},
                { 750, 170.0}, {1000, 208.0}, {1250, 239.0}, {1500, 269.0}, {1750, 297.0}, {2000, 325.0},
                {2500, 380.0}, {3000, 433.0}, {4000, 525.0}, {5000, 593.0}, {6000, 643.0}, {7000, 685.0},
                {8000, 735.0}, {9000, 785.0}, {10000, 835.0}
            };
            // Both tables hold pairs of fixture units and flow in ascending order. FlowAt sorts
            // them anyway, so the order here is not relied on.
            double[,] valveTable = {
                {   5, 15.0}, {   6, 17.4}, {   7, 19.8}, {   8, 22.2}, {   9, 24.6}, {  10, 27.0}, {  11, 27.8},
                {  12, 28.6}, {  13, 29.4}, {  14, 30.2}, {  15, 31.0}, {  16, 31.8}, {  17, 32.6}, {  18, 33.4},
                {  19, 34.2}, {  20, 35.0}, {  25, 38.0}, {  30, 42.0}, {  35, 44.0}, {  40, 46.0}, {  45, 48.0},
                {  50, 50.0}, {  60, 54.0}, {  70, 58.0}, {  80, 61.2}, {  90, 64.3}, { 100, 67.5}, { 120, 73.0},
                { 140, 77.0}, { 160, 81.0}, { 180, 85.5}, { 200, 90.0}, { 225, 95.5}, { 250, 101.0}, { 275, 104.5},
                { 300, 108.0}, { 400, 127.0}, { 500, 143.0}, { 750, 177.0}, {1000, 208.0}, {1250, 239.0},
                {1500, 269.0}, {1750, 297.0}, {2000, 325.0}, {2500, 380.0}, {3000, 433.0}, {4000, 525.0},
                {5000, 593.0}, {6000, 643.0}, {7000, 685.0}, {8000, 735.0}, {9000, 785.0}, {10000, 835.0}
            };
            return new DemandCurve
            {
                Name      = DefaultName,
                FlushTank = Points(tankTable),
                FlushValve = Points(valveTable)
            };
        }

        private static List<CurvePoint> Points(double[,] table)
        {
            var list = new List<CurvePoint>();
            // Each row of the two-column array becomes one point: column 0 holds the fixture units
            // and column 1 holds the flow.
            for (int i = 0; i < table.GetLength(0); i++)
                list.Add(new CurvePoint { FixtureUnits = table[i, 0], Flow = table[i, 1] });
            return list;
        }
 
        public const string DefaultName = "Hunter";
    }
 
    public class DemandCurveFile
    {
        /// <summary>
        /// With no upgrade steps, the current version comes only from what
        /// PipeSizingJson.CurrentVersion computes for an empty list.
        /// </summary>
        public static readonly PipeSizingJson.UpgradeStep[] Upgrades = { };
        public static int CurrentVersion => PipeSizingJson.CurrentVersion(Upgrades);
 
        public int Version = CurrentVersion;
        public List<DemandCurve> DemandCurves = new List<DemandCurve>();
        public string ToJson() => PipeSizingJson.Serialize(this);
        public static DemandCurveFile FromJson(string json)
        {
            var file = PipeSizingJson.Deserialize<DemandCurveFile>(json, Upgrades, "demand curve file");
            // A file that reads correctly but contains no curves is rejected, so the caller never
            // gets back an empty curve list.
            if (file == null || file.DemandCurves == null || file.DemandCurves.Count == 0)
                throw new InvalidOperationException("The file has no demand curves.");
            return file;
        }
    }

    #endregion

    #region Capture

    // A system type already in the document.
    public class PipeSizingSystemTypeInfo
    {
        public ElementRef Ref;
        public string Classification;
    }

    // A pipe segment already in the document, with its nominal sizes.
    public class PipeSizingSegmentInfo
    {
        public ElementRef Ref;
        public List<double> SizesFt = new List<double>();
    }

    #endregion

    #region Settings file

    // The sizing tables, the systems' load categories and the related settings, in one file of its own, so they
    // can be carried from one project to the next.
    public class PipeSizingSettingsFile
    {
        public const string Kind = "pipeSizingSettings";
        public const string FileFilter = "Pipe sizing settings (*.json)|*.json|All files (*.*)|*.*";
        public const string DefaultFileName = "Sizing Tables.json";

        public static readonly PipeSizingJson.UpgradeStep[] Upgrades = { };
        public static int CurrentVersion => PipeSizingJson.CurrentVersion(Upgrades);

        public int Version = CurrentVersion;
        public string WrittenBy;

        // Every system type the file names, with its classification.
        public List<SystemTypeEntry> SystemTypes = new List<SystemTypeEntry>();

        public PipeSizingProjectData Data = new PipeSizingProjectData();

        // The classification the file records for a system type, if it has one.
        public string ClassificationOf(string systemTypeName)
            => SystemTypes.FirstOrDefault(s => PipeSizingTransfer.SameName(s.Name, systemTypeName))?.Classification;

        public class SystemTypeEntry
        {
            public string Name;
            public string Classification;
        }

        public string ToJson() => new JObject
        {
            ["kind"] = Kind, ["version"] = Version, ["writtenBy"] = WrittenBy,
            ["systemTypes"] = new JArray(SystemTypes.Select(s => (JToken)new JObject
            {
                ["name"] = s.Name, ["classification"] = s.Classification
            }).ToArray()),
            ["pipeSizing"] = PipeSizingJson.ParseObject(Data.ToJson())
        }.ToString(Formatting.Indented);

        public static PipeSizingSettingsFile FromJson(string json)
        {
            JObject root;
            // A parse failure is rethrown as InvalidOperationException, so callers only need to
            // catch that one exception type.
            try { root = PipeSizingJson.ParseObject(json); }
            catch (JsonException exc)
            { throw new InvalidOperationException("The file can't be read: " + exc.Message, exc); }

            // The file needs the matching kind and a pipeSizing value that is an object. The
            // pattern variable data is the one read below.
            if (root == null || root.Value<string>("kind") != Kind || !(root["pipeSizing"] is JObject data))
            {
                throw new InvalidOperationException(
                    "The file is not a pipe sizing settings file: export one from Settings.");
            }
            // A missing version is taken as 1, and any value below 1 is raised to 1, so very old
            // or malformed headers are treated as the first version.
            int fileVersion = Math.Max(1, root.Value<int?>("version") ?? 1);
            // Only files newer than this code are refused. Older or equal versions are read as
            // they are, because no upgrade steps are defined.
            if (fileVersion > CurrentVersion)
            {
                throw new InvalidOperationException(
                    "The file was written by a newer version of DalmeDexBIM. Update to import it.");
            }
            var file = new PipeSizingSettingsFile
            {
                Version   = CurrentVersion,
                WrittenBy = root.Value<string>("writtenBy"),
                Data      = PipeSizingProjectData.FromJson(data.ToString(Formatting.None)),
            };
            // The systemTypes list is optional. If it is missing, or not an array, or converts to
            // null, the file keeps an empty list.
            if (root["systemTypes"] is JArray names)
                file.SystemTypes = PipeSizingJson.ToObject<List<SystemTypeEntry>>(names) ?? new List<SystemTypeEntry>();
            return file;
        }
    }

    #endregion
 
    public class PipeSizingImportOptions
    {
        public bool Tables = true;
        public bool DemandCurves = true;
        public bool FixtureMappings = true;
 
        public HashSet<string> SystemTypeKeys;
        /// <summary>
        /// Converts feet to inches and formats with the invariant culture using up to three
        /// decimals plus an inch mark. For example, 0.25 ft becomes 3", and 1/12 ft becomes 1".
        /// </summary>
        public Func<double, string> FormatSize = ft => (ft * 12).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "\"";
        public Func<string, List<LoadCategory>, List<SizingTableData>, string> Refuse;
    }

    public class PipeSizingImportResult
    {
        public List<string> TablesAdded = new List<string>();
        public List<string> TablesReplaced = new List<string>();
        public List<string> CategoriesSet = new List<string>();
        public List<string> CategoriesCleared = new List<string>();
        public List<string> CurvesAdded = new List<string>();
        public List<string> CurvesReplaced = new List<string>();
        public int MappingsAdded, MappingsReplaced;
        public List<Skipped> SkippedItems = new List<Skipped>();
        public List<string> Notes = new List<string>();

        /// <summary>
        /// True when at least one table, category set, curve or mapping was added, replaced, set or
        /// cleared. Skipped items and notes alone don't count as a change.
        /// </summary>
        public bool Changed => TablesAdded.Count + TablesReplaced.Count + CategoriesSet.Count +
                               CategoriesCleared.Count + CurvesAdded.Count + CurvesReplaced.Count +
                               MappingsAdded + MappingsReplaced > 0;
 
        public class Skipped { public string What; public string Reason; }

        public string Describe()
        {
            var lines = new List<string>();
            // Adds a line only when the count is above zero, such as "2 sizing tables added.",
            // with the word form chosen from the count by DMUtil.MakePlural.
            void add(int n, string one, string many, string done) { if (n > 0) lines.Add($"{n} {DMUtil.MakePlural(n, one, many)} {done}."); }
 
            add(TablesAdded.Count, "sizing table", "sizing tables", "added");
            add(TablesReplaced.Count, "sizing table", "sizing tables", "replaced");
            // Category sets and clears are added together and reported as one "set" line. For
            // example, 1 set and 2 cleared are reported as 3.
            add(CategoriesSet.Count + CategoriesCleared.Count, "system type's load categories", "system types' load categories", "set");
            add(CurvesAdded.Count, "demand curve", "demand curves", "added");
            add(CurvesReplaced.Count, "demand curve", "demand curves", "replaced");
            add(MappingsAdded, "fixture mapping", "fixture mappings", "added");
            add(MappingsReplaced, "fixture mapping", "fixture mappings", "replaced");
 
            // This appears only when every count is zero. Skipped items and notes are still listed
            // after it.
            if (lines.Count == 0) lines.Add("Nothing was imported.");
 
            if (SkippedItems.Count > 0)
            {
                // An empty line separates each following block from the counts. The final join
                // turns it into a blank line.
                lines.Add("");
                lines.Add("Not imported:");
                lines.AddRange(SkippedItems.Select(s => "• " + s.What + ": " + s.Reason));
            }
            if (Notes.Count > 0)
            {
                lines.Add("");
                lines.AddRange(Notes.Select(n => "• " + n));
            }
            return string.Join("\n", lines);
        }
    }
}
