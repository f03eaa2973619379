using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ZallaNix.PipeSizing;

/// <summary>
/// A reference to a model element by its unique id, with a readable name.
/// </summary>
public class ElementRef
{
    public string UniqueId;
    public string Name;

    public ElementRef()
    {
    }

    public ElementRef(string uniqueId, string name)
    {
        UniqueId = uniqueId;
        Name = name;
    }
}

/// <summary>
/// One sizing table as the project stores it: which system type and segment it
/// sizes, how it is drawn, and its rows.
/// </summary>
public class SizingTableData
{
    public string Id;
    public string Name;
    public ElementRef SystemType;
    public ElementRef Segment;
    public int SortOrder;
    public bool Active = true;
    public bool HorizontalOnly;
    public double VerticalAngle = 45;
    public double? MinDrainFraction;

    /// <summary>
    /// A false value is left out of the saved JSON.
    /// </summary>
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public bool WaterDemandCalculator;

    public ScheduleLabels Schedule;

    public List<SizingRow> Rows = new List<SizingRow>();

    /// <summary>
    /// When no schedule is stored, each call returns a new instance, so edits to it are lost unless
    /// it is assigned to Schedule.
    /// </summary>
    public ScheduleLabels ScheduleOrDefault() => Schedule ?? new ScheduleLabels();

    /// <summary>
    /// Falls back to the upper-cased name, or "" when the name is null too.
    /// </summary>
    public string ScheduleTitle => Schedule?.Title ?? (Name ?? "").ToUpperInvariant();

    public SizingTable ToSizingTable()
    {
        // Rows is handed over as the same list, so row edits through either object show in both.
        return new SizingTable
        {
            Id = Id,
            Name = Name,
            SystemTypeKey = SystemType?.UniqueId,
            SegmentKey = Segment?.UniqueId,
            SortOrder = SortOrder,
            Active = Active,
            HorizontalOnly = HorizontalOnly,
            VerticalAngle = VerticalAngle,
            MinDrainFraction = MinDrainFraction ?? 0,
            WaterDemandCalculator = WaterDemandCalculator,
            Rows = Rows,
        };
    }
}

/// <summary>
/// The title, headings and column widths a sizing table's schedule is drawn with.
/// Anything left unset falls back to a heading derived from the flow unit.
/// </summary>
public class ScheduleLabels
{
    public string Title;

    public string SizeHeading = "SIZE";

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string HorizontalHeading;

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string VerticalHeading;

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public double? SizeWidth;

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public double? HorizontalWidth;

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public double? VerticalWidth;

    /// <summary>
    /// Must match the field initializers above; a new field has to be added here too, or a changed
    /// schedule would read as default.
    /// </summary>
    [JsonIgnore]
    public bool IsDefault => Title == null
        && SizeHeading == "SIZE"
        && HorizontalHeading == null
        && VerticalHeading == null
        && !SizeWidth.HasValue
        && !HorizontalWidth.HasValue
        && !VerticalWidth.HasValue;

    /// <summary>
    /// Unit "gpm" gives "HORIZONTAL GPM", or just "GPM" when horizontal only; a blank unit gives
    /// "FLOW".
    /// </summary>
    public static string DefaultHorizontalHeading(string unit, bool horizontalOnly)
        => horizontalOnly ? Unit(unit) : "HORIZONTAL " + Unit(unit);

    public static string DefaultVerticalHeading(string unit) => "VERTICAL " + Unit(unit);

    private static string Unit(string unit)
        => string.IsNullOrWhiteSpace(unit) ? "FLOW" : unit.Trim().ToUpperInvariant();

    public string HorizontalHeadingFor(string unit, bool horizontalOnly)
        => HorizontalHeading ?? DefaultHorizontalHeading(unit, horizontalOnly);

    public string VerticalHeadingFor(string unit) => VerticalHeading ?? DefaultVerticalHeading(unit);

    /// <summary>
    /// Every field is a string or a nullable double, so this shallow copy shares nothing mutable.
    /// </summary>
    public ScheduleLabels Copy() => (ScheduleLabels)MemberwiseClone();
}

/// <summary>
/// The load categories configured for one system type.
/// </summary>
public class SystemCategoriesData
{
    public ElementRef SystemType;

    public List<LoadCategory> Categories = new List<LoadCategory>();

    [JsonIgnore]
    public bool IsEmpty => Categories.Count == 0;
}

/// <summary>
/// Everything the project knows about its pipe sizing: the sizing tables and
/// their rows, which loads the system types carry, which family types map to
/// which fixtures, and the demand curves the tables read.
///
/// A PipeSizingProjectData is what one project knows. A PipeSizingInput is what
/// the calculations read.
/// </summary>
public class PipeSizingProjectData
{
    /// <summary>
    /// The upgrade steps applied when older data is read. No steps yet.
    /// </summary>
    public static readonly PipeSizingJson.UpgradeStep[] Upgrades =
    {
    };

    public static int CurrentVersion => PipeSizingJson.CurrentVersion(Upgrades);

    /// <summary>
    /// Deserialization overwrites this with the stored version when the JSON has one.
    /// </summary>
    public int Version = CurrentVersion;

    public List<SizingTableData> Tables = new List<SizingTableData>();

    public List<SystemCategoriesData> Categories = new List<SystemCategoriesData>();

    public List<FixtureMappingRow> FixtureMappings = new List<FixtureMappingRow>();

    public List<DemandCurve> DemandCurves = new List<DemandCurve>();

    /// <summary>
    /// Leaves the demand curves out of the saved data when there are none.
    /// </summary>
    public bool ShouldSerializeDemandCurves() => DemandCurves != null
        && DemandCurves.Count > 0;

    public SystemCategoriesData CategoriesFor(string systemTypeUniqueId)
    {
        // Returns null when none match; a null id matches an entry whose SystemType or UniqueId is
        // null.
        return Categories.Find(c => c.SystemType?.UniqueId == systemTypeUniqueId);
    }

    public IEnumerable<SizingTableData> TablesFor(string systemTypeUniqueId)
    {
        return Tables.Where(t => t.SystemType?.UniqueId == systemTypeUniqueId);
    }

    public DemandCurve Curve(string name)
    {
        // Trimmed and case-insensitive, so " hunter" finds "Hunter".
        return DemandCurves.Find(c =>
            string.Equals(c.Name?.Trim(), name?.Trim(), System.StringComparison.OrdinalIgnoreCase));
    }

    // A project with no demand curves gets Hunter's curve seeded once; the name
    // returned is the first curve's, so the designer stays free to rename and
    // delete the rows.
    public string EnsureDefaultCurve()
    {
        if (DemandCurves.Count == 0) DemandCurves.Add(DemandCurve.Hunter());
        return DemandCurves[0].Name;
    }

    /// <summary>
    /// Adds this project's demand curves, tables and configured categories to
    /// what the calculations read.
    /// </summary>
    public void AddTo(PipeSizingInput input)
    {
        // Appends to what the input already holds; a category list for a key already present
        // replaces the earlier one.
        input.DemandCurves.AddRange(DemandCurves);
        input.Tables.AddRange(Tables.ConvertAll(t => t.ToSizingTable()));

        foreach (SystemCategoriesData values in Categories)
        {
            if (values.SystemType?.UniqueId != null)
            {
                input.Categories[values.SystemType.UniqueId] = values.Categories;
            }
        }
    }

    /// <summary>
    /// Writes the implicit categories of the tables' system types that have none
    /// configured. Each system keeps what it has; only the empty ones get the
    /// categories their classification implies, and only where the description
    /// gives a classification.
    /// </summary>
    public void SaveImplicitCategories(
        System.Func<string, (string Classification, string Name)?> describe)
    {
        // Null ids are dropped and duplicates removed, so each system type is described once.
        foreach (string key in Tables.ConvertAll(t => t.SystemType?.UniqueId)
                     .FindAll(k => k != null).Distinct().ToList())
        {
            SystemCategoriesData existing = CategoriesFor(key);
            // Only missing or empty category lists are filled; configured ones are never touched.
            if (existing != null && !existing.IsEmpty) continue;

            (string Classification, string Name)? described = describe(key);
            // Skipped when the description is null or has no classification; the name may still be
            // null.
            if (described is not { Classification: { } classification, Name: var name }) continue;

            if (existing == null)
            {
                existing = new SystemCategoriesData { SystemType = new ElementRef(key, name) };
                Categories.Add(existing);
            }
            existing.Categories = PipeSizingClassification.NewImplicitCategories(
                classification, name);
        }
    }

    public string ToJson() => PipeSizingJson.Serialize(this);

    /// <summary>
    /// A round trip through JSON, so the copy shares no objects and passes through the upgrade
    /// steps.
    /// </summary>
    public PipeSizingProjectData Clone() => FromJson(ToJson());

    public static PipeSizingProjectData FromJson(string json)
    {
        var data = PipeSizingJson.Deserialize<PipeSizingProjectData>(
            json, Upgrades, "project's pipe sizing data");
        // A null result from deserialization gives empty data instead of null.
        return data ?? new PipeSizingProjectData();
    }

    /// <summary>
    /// Combines several copies of the project's data. copies[0] is kept as it is;
    /// from the others, only tables, categories, curves and fixture mappings it
    /// doesn't already have are added. Nothing is written back to any of them.
    /// </summary>
    public static PipeSizingProjectData Merge(IList<PipeSizingProjectData> copies)
    {
        // copies must hold at least one item. Cloning it keeps copies[0] itself unchanged.
        var merged = copies[0].Clone();

        foreach (PipeSizingProjectData theirs in copies.Skip(1))
        {
            foreach (var table in theirs.Tables)
            {
                // Tables are matched by Id; a table already present is kept and theirs is dropped.
                if (merged.Tables.Exists(t => t.Id == table.Id)) continue;

                // A table whose name is already taken for the same system type
                // and segment is added under a numbered name.
                var rival = merged.Tables.FindAll(t =>
                    t.SystemType?.UniqueId == table.SystemType?.UniqueId
                    && t.Segment?.UniqueId == table.Segment?.UniqueId);

                string name = table.Name;
                // Each try is built from the original name: "Main" becomes "Main (2)", then "Main
                // (3)", until no rival has it.
                for (int n = 2; rival.Exists(t =>
                    string.Equals(t.Name?.Trim(), name?.Trim(),
                        System.StringComparison.OrdinalIgnoreCase)); n++)
                {
                    name = $"{table.Name} ({n})";
                }

                table.Name = name;
                merged.Tables.Add(table);
            }

            foreach (var values in theirs.Categories)
            {
                // The first copy holding a system type wins, even when its list is empty.
                if (merged.CategoriesFor(values.SystemType?.UniqueId) == null)
                {
                    merged.Categories.Add(values);
                }
            }

            foreach (DemandCurve curve in theirs.DemandCurves)
            {
                if (merged.Curve(curve.Name) == null) merged.DemandCurves.Add(curve);
            }

            foreach (var mapping in theirs.FixtureMappings)
            {
                // A mapping is identified by family and type, ignoring case.
                if (!merged.FixtureMappings.Exists(m =>
                    string.Equals(m.LinkedFamily, mapping.LinkedFamily,
                        System.StringComparison.OrdinalIgnoreCase)
                    && string.Equals(m.LinkedType, mapping.LinkedType,
                        System.StringComparison.OrdinalIgnoreCase)))
                {
                    merged.FixtureMappings.Add(mapping);
                }
            }
        }

        return merged;
    }
}
