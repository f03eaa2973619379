using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// Reading and authoring Revit schedules (`get_revit_schedule` and
/// `create_revit_schedule`, which share this file). A *Revit* schedule is a
/// <see cref="ViewSchedule"/>; its fields, filters, sorting and formatting all live in its
/// <see cref="ScheduleDefinition"/>.
/// </summary>
internal static class RevitScheduleShared
{
    /// <summary>
    /// Creates a schedule for a category. An Areas schedule lists one area scheme, named by
    /// `areaScheme`, or the only one there is, or the first when `pickFirst` is set.
    /// </summary>
    public static ViewSchedule Create(Document doc, Category cat, string areaScheme, bool pickFirst)
    {
        // A building category's schedule is made from the category alone.
        if (cat.Id.GetIdValue() != (long)BuiltInCategory.OST_Areas)
        {
            // areaScheme is refused for other categories rather than ignored.
            if (!string.IsNullOrWhiteSpace(areaScheme))
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"areaScheme is only for an Areas schedule, not {cat.Name}.",
                    new JObject { ["kind"] = "NotAnAreaSchedule" });
            return ViewSchedule.CreateSchedule(doc, cat.Id);
        }

        // schemes[0] is the first in the order McpSort.ByName returns, so pickFirst and the
        // lone-scheme case take that one.
        var schemes = McpSort.ByName(new FilteredElementCollector(doc)
            .OfClass(typeof(AreaScheme)).Cast<AreaScheme>(), s => s.Name);
        // Pick on an empty list still gives "areaSchemes": [], so the error data keeps its shape.
        if (schemes.Count == 0)
            throw new McpException(-32003,
                "The project has no area schemes, so there is nothing for an Areas schedule to list.",
                Pick("NoAreaScheme", schemes));

        AreaScheme scheme;
        if (!string.IsNullOrWhiteSpace(areaScheme))
        {
            var want = areaScheme.Trim();
            // A scheme matches by name, ignoring case, or by its id written as invariant digits,
            // e.g. "312" for id 312. The first scheme in the sorted order that matches either way
            // wins.
            var hit = schemes.FirstOrDefault(s => string.Equals(s.Name, want, StringComparison.OrdinalIgnoreCase)
                || s.Id.GetIdValue().ToString(CultureInfo.InvariantCulture) == want);
            if (hit == null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"There is no area scheme '{want}'. Area schemes: {string.Join(", ", schemes.Select(s => s.Name))}.",
                    Pick("UnknownAreaScheme", schemes));
            scheme = hit;
        }
        else if (schemes.Count == 1 || pickFirst)
        { scheme = schemes[0]; }
        else
        {
            // With several schemes and neither areaScheme nor pickFirst, no scheme is chosen
            // silently.
            throw new McpException(McpErrorCodes.InvalidParams,
                "An Areas schedule lists one area scheme; pass areaScheme naming one of: "
                + string.Join(", ", schemes.Select(s => s.Name)) + ".",
                Pick("AreaSchemeRequired", schemes));
        }
        return ViewSchedule.CreateSchedule(doc, cat.Id, scheme.Id);
    }

    /// <summary>
    /// The schedule a `scheduleId` names. An id that is not found is refused as `NotFound`,
    /// and an id of anything else, a panel schedule included, as `NotASchedule`.
    /// </summary>
    public static ViewSchedule RequireSchedule(Document doc, long id)
    {
        var el = doc.GetElement(DmExtensions.MakeElementId(id))
            ?? throw new McpException(-32002, $"scheduleId {id} not found.",
                new JObject { ["kind"] = "NotFound" });
        // A panel schedule is a TableView but not a ViewSchedule, so the cast gives null and it
        // falls through to NotASchedule.
        var vs = el as ViewSchedule;
        if (vs != null) return vs;
        throw new McpException(-32002,
            $"scheduleId {id} is a {el.GetType().Name} ('{AnnotationShared.SafeName(el)}'), not a Revit schedule. "
            + "Panel schedules and DorleRa's drafted schedules are not read by this tool.",
            new JObject { ["kind"] = "NotASchedule" });
    }

    // --------------------------------------------- FIELDS AND FILTERS ----

    /// <summary>
    /// Every schedulable field this definition offers, by the name a reader sees. Naming
    /// one that is not here is refused.
    /// </summary>
    public static List<(string Name, SchedulableField F)> Fields(Document doc, ScheduleDefinition def)
    {
        var list = new List<(string, SchedulableField)>();
        foreach (var f in def.GetSchedulableFields())
        {
            string name;
            try { name = f.GetName(doc); } catch { continue; } // a couple of built-ins throw when asked for a name
            // Fields with an empty name are dropped. Duplicate names are kept, and FindField takes
            // the first.
            if (!string.IsNullOrEmpty(name)) list.Add((name, f));
        }
        return list;
    }

    /// <summary>
    /// The schedulable field whose built-in parameter is named by `want`, or — when
    /// none is — whose name equals `want`, case-insensitively. Revit localises
    /// <c>GetName</c>, so the stable way to name a parameter is the <c>BuiltInParameter</c>
    /// itself; a name that parses as one is matched against the field's <c>ParameterId</c>.
    /// </summary>
    public static SchedulableField FindField(List<(string Name, SchedulableField F)> fields, string want)
    {
        // Enum.TryParse here is case-sensitive and also accepts numeric strings, so "12" is first
        // tried as a parameter id before any name match.
        if (Enum.TryParse<BuiltInParameter>(want, out var bip) && bip != BuiltInParameter.INVALID)
        {
            var pid = new ElementId(bip);
            var byId = fields.FirstOrDefault(f => f.F.ParameterId == pid);
            // A missed FirstOrDefault gives a default tuple whose F is null, so the name match
            // below still runs.
            if (byId.F != null) return byId.F;
        }
        // Returns null when nothing matches, and the caller reports it with UnknownField.
        return fields.FirstOrDefault(f => string.Equals(f.Name, want, StringComparison.OrdinalIgnoreCase)).F;
    }

    /// <summary>Refuse a field name the category does not offer, listing what it does.</summary>
    public static McpException UnknownField(string want, string argName,
        List<(string Name, SchedulableField F)> fields, Category cat)
    {
        // Names are de-duplicated ignoring case and at most 120 are listed. With 150 available,
        // the text says "Available (150)", lists 120, then ", …".
        var available = fields.Select(f => f.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return new McpException(McpErrorCodes.InvalidParams,
            $"{argName}: '{want}' is not a field a {cat?.Name ?? "this"} schedule can show. "
            + $"Available ({available.Count}): {string.Join(", ", available.Take(120))}"
            + (available.Count > 120 ? ", …" : "") + ".",
            new JObject { ["kind"] = "UnknownScheduleField", ["field"] = want });
    }

    /// <summary>
    /// The <c>ScheduleField</c> a definition already holds for this schedulable field,
    /// or null when it is not placed. Matching is on <c>ParameterId</c> AND
    /// <c>FieldType</c>.
    /// </summary>
    public static ScheduleField FieldInDefinition(ScheduleDefinition def, SchedulableField sf)
    {
        foreach (var id in def.GetFieldOrder())
        {
            var f = def.GetField(id);
            // ParameterId alone could match the same parameter offered under a different
            // FieldType, so both must agree.
            if (f.ParameterId == sf.ParameterId && f.FieldType == sf.FieldType) return f;
        }
        return null;
    }

    public static ScheduleFilterType ParseComparison(string s)
    {
        // A missing comparison means equals. Matching ignores case and surrounding space, so
        // "GreaterThan" and " greaterthan " both parse.
        switch ((s ?? "equals").Trim().ToLowerInvariant())
        {
            case "equals":            return ScheduleFilterType.Equal;
            case "notequals":         return ScheduleFilterType.NotEqual;
            case "contains":          return ScheduleFilterType.Contains;
            case "notcontains":       return ScheduleFilterType.NotContains;
            case "beginswith":        return ScheduleFilterType.BeginsWith;
            case "notbeginswith":     return ScheduleFilterType.NotBeginsWith;
            case "endswith":          return ScheduleFilterType.EndsWith;
            case "notendswith":       return ScheduleFilterType.NotEndsWith;
            case "greaterthan":      return ScheduleFilterType.GreaterThan;
            case "greaterthanorequal": return ScheduleFilterType.GreaterThanOrEqual;
            case "lessthan":         return ScheduleFilterType.LessThan;
            case "lessthanorequal":   return ScheduleFilterType.LessThanOrEqual;
            case "hasvalue":          return ScheduleFilterType.HasValue;
            case "hasnovalue":        return ScheduleFilterType.HasNoValue;
            default:
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"filters[].comparison '{s}' is not one of equals, notEquals, contains, notContains, beginsWith, "
                    + "notBeginsWith, endsWith, notEndsWith, greaterThan, greaterThanOrEqual, lessThan, "
                    + "lessThanOrEqual, hasValue, hasNoValue.");
        }
    }

    public static bool TakesValue(ScheduleFilterType t) =>
        t != ScheduleFilterType.HasValue && t != ScheduleFilterType.HasNoValue;

    /// <summary>
    /// Output round-trips through ParseComparison: GreaterThanOrEqual becomes "greaterThanOrEqual".
    /// Equal and NotEqual are special-cased because their enum names are not the accepted words.
    /// </summary>
    public static string ComparisonName(ScheduleFilterType t)
    {
        var s = t.ToString();
        if (t == ScheduleFilterType.Equal) return "equals";
        if (t == ScheduleFilterType.NotEqual) return "notEquals";
        return char.ToLowerInvariant(s[0]) + s.Substring(1);
    }

    public static JArray AddFilters(Document doc, ScheduleDefinition def, JArray filterArgs,
        Func<string, string, ScheduleField> ensure)
    {
        var back = new JArray();
        if (filterArgs == null) return back;
        // The limit of 8 is checked before any filter is added, so an over-long list adds none.
        if (filterArgs.Count > 8)
            throw new McpException(McpErrorCodes.InvalidParams, "Revit allows at most 8 schedule filters.");
        // Entries that are not JSON objects are skipped without error.
        foreach (var o in filterArgs.OfType<JObject>())
        {
            string fieldName = o.Value<string>("field")
                ?? throw new McpException(McpErrorCodes.InvalidParams, "filters[].field is required.");
            var type = ParseComparison(o.Value<string>("comparison"));
            // Both a JSON null and an absent value give null. Other tokens are stringified, so 5
            // becomes "5".
            string value = o["value"]?.Type == JTokenType.Null ? null : o["value"]?.ToString();

            var field = ensure(fieldName, "filters[].field");
            // hasValue / hasNoValue take nothing; supplying a value anyway is refused so
            // a mistake in the request is not silently ignored.
            if (!TakesValue(type))
            {
                // An empty string counts as no value, so "" is accepted for hasValue and
                // hasNoValue.
                if (!string.IsNullOrEmpty(value))
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"filters[]: {ComparisonName(type)} on '{fieldName}' takes no value; drop value.",
                        new JObject { ["kind"] = "ValueNotTaken" });
                try { def.AddFilter(new ScheduleFilter(field.FieldId, type)); }
                catch (Exception ex) { throw new McpException(McpErrorCodes.InvalidParams,
                    $"Could not filter '{field.GetName()}' by {ComparisonName(type)}: {ex.Message}",
                    new JObject { ["kind"] = "InvalidScheduleFilter", ["field"] = field.GetName() }); }
                back.Add(new JObject { ["field"] = fieldName, ["comparison"] = ComparisonName(type) });
                continue;
            }
            // Only null is refused here. An empty string goes on to AddFilter as a string value.
            if (value == null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"filters[].value is required for {ComparisonName(type)} (hasValue / hasNoValue take none).");

            AddFilter(doc, def, field, type, value);
            back.Add(new JObject { ["field"] = fieldName, ["comparison"] = ComparisonName(type), ["value"] = value });
        }
        return back;
    }

    /// <summary>
    /// The schedule's filters, each as its field, comparison and value. An
    /// <c>ElementId</c> filter value is shown by the element's NAME.
    /// </summary>
    public static JArray DescribeFilters(Document doc, ScheduleDefinition def)
    {
        var back = new JArray();
        foreach (var f in def.GetFilters())
        {
            ScheduleField sf = null;
            // If the field lookup fails, the filter is still listed, with a null field.
            try { sf = def.GetField(f.FieldId); } catch { }
            var o = new JObject { ["field"] = sf?.GetName(), ["comparison"] = ComparisonName(f.FilterType) };
            try
            {
                if (!TakesValue(f.FilterType)) { /* hasValue / hasNoValue */ }
                else if (f.IsStringValue) o["value"] = f.GetStringValue();
                else if (f.IsIntegerValue) o["value"] = f.GetIntegerValue();
                else if (f.IsElementIdValue)
                {
                    var el = doc.GetElement(f.GetElementIdValue());
                    // When the element no longer exists, the raw id number is shown instead of a
                    // name.
                    o["value"] = el != null ? (JToken)AnnotationShared.SafeName(el) : f.GetElementIdValue().GetIdValue();
                }
                else if (f.IsDoubleValue)
                {
                    // A measurable field's value is shown in this document's units.
                    ForgeTypeId spec = null;
                    try { spec = sf?.GetSpecTypeId(); } catch { }
                    var measured = false;
                    try { measured = spec != null && UnitUtils.IsMeasurableSpec(spec); } catch { }
                    // If Quantity returns null, the raw double is shown in Revit's internal units.
                    o["value"] = (measured ? (JToken)McpUnits.Quantity(doc, spec, f.GetDoubleValue(), null)
                                           : null) ?? f.GetDoubleValue();
                }
            }
            catch { }
            back.Add(o);
        }
        return back;
    }

    // ------------------------------------------------ A COLUMN'S DISPLAY ----

    /// <summary>
    /// Every field a schedule already HAS, in column order, each with how it is set up:
    /// the heading, the width, the alignment, whether it is hidden and whether it totals.
    /// </summary>
    public static JArray DescribeFields(ScheduleDefinition def)
    {
        var back = new JArray();
        foreach (var id in def.GetFieldOrder())
        {
            var f = def.GetField(id);
            var o = new JObject { ["name"] = f.GetName() };
            try { o["heading"] = f.ColumnHeading; } catch { }
            // SheetColumnWidth is in feet and SetPaper is given inches, e.g. 0.25 ft is written as
            // 3 in.
            try { McpUnits.SetPaper(o, "width", f.SheetColumnWidth * 12.0); } catch { }
            try { o["alignment"] = f.HorizontalAlignment.ToString().ToLowerInvariant(); } catch { }
            o["hidden"] = f.IsHidden;
            o["totals"] = f.DisplayType == ScheduleFieldDisplayType.Totals;
            back.Add(o);
        }
        return back;
    }

    /// <summary>
    /// The column NAMED by a caller: the column a field puts there, or one a reader has already
    /// given that name as its HEADING. A column's heading IS its name to a reader, and the two
    /// need not agree. The field wins over a heading where both could answer; among equal
    /// matches a visible column wins over a hidden one.
    /// </summary>
    public static ScheduleField FieldByNameOrHeading(ScheduleDefinition def, string want)
    {
        if (string.IsNullOrWhiteSpace(want)) return null;
        want = want.Trim();
        var fields = def.GetFieldOrder().Select(def.GetField).ToList();
        // OrderBy is stable, so within visible and within hidden columns the schedule's column
        // order still decides ties.
        return fields.OrderBy(f => f.IsHidden ? 1 : 0).FirstOrDefault(f =>
                   string.Equals(f.GetName(), want, StringComparison.OrdinalIgnoreCase))
            ?? fields.OrderBy(f => f.IsHidden ? 1 : 0).FirstOrDefault(f =>
                   { try { return string.Equals(f.ColumnHeading, want, StringComparison.OrdinalIgnoreCase); } catch { return false; } });
    }

    /// <summary>
    /// Applies the requested display to fields ALREADY IN the definition — a field that is
    /// not there is refused rather than silently added, because `columns` sets how a column
    /// is shown and `fields` decides what is shown.
    /// Returns the columns whose WIDTH was set by the caller, so a request's explicit
    /// widths can be told apart from the ones fitted to content.
    /// </summary>
    public static HashSet<ScheduleFieldId> ApplyColumns(ScheduleDefinition def, JArray columns)
    {
        var widthSet = new HashSet<ScheduleFieldId>();
        if (columns == null) return widthSet;
        // Columns are changed one entry at a time, so a refusal on a later entry leaves earlier
        // entries already changed.
        foreach (var o in columns.OfType<JObject>())
        {
            var name = o.Value<string>("field")
                ?? throw new McpException(McpErrorCodes.InvalidParams, "columns[].field is required.");
            var prop = $"columns['{name}']";
            var field = FieldByNameOrHeading(def, name);
            if (field == null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"{prop}: the schedule has no field or column heading '{name}'. Its fields: "
                    + string.Join(", ", def.GetFieldOrder().Select(id => def.GetField(id).GetName()))
                    + ". Add a field with fields / addFields first.",
                    new JObject { ["kind"] = "FieldNotInSchedule", ["field"] = name });

            // A JSON null heading leaves the heading as is. An empty string clears it.
            if (o["heading"] != null && o["heading"].Type != JTokenType.Null)
                field.ColumnHeading = o["heading"].ToString();

            // A column width is a length and comes in the requested unit.
            var width = McpUnits.ReadPaper(o, "width", prop);
            if (width != null)
            {
                if (width.Value <= 0)
                    throw new McpException(McpErrorCodes.InvalidParams, $"{prop}: the width must be more than 0.");
                // The width is read in inches and stored in feet, e.g. 1.5 in becomes 0.125 ft.
                field.SheetColumnWidth = width.Value / 12.0;
                // Recorded so AutoFit can be told to leave explicitly sized columns alone.
                widthSet.Add(field.FieldId);
            }

            var alignment = o.Value<string>("alignment");
            if (!string.IsNullOrWhiteSpace(alignment))
                switch (alignment.Trim().ToLowerInvariant())
                {
                    case "left": field.HorizontalAlignment = ScheduleHorizontalAlignment.Left; break;
                    case "center":
                    case "centre": field.HorizontalAlignment = ScheduleHorizontalAlignment.Center; break;
                    case "right": field.HorizontalAlignment = ScheduleHorizontalAlignment.Right; break;
                    default:
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"{prop}: alignment '{alignment}' is not left, center or right.");
                }
        }
        return widthSet;
    }

    // -------------------------------------------------- COLUMN WIDTHS ----

    public static readonly string[] TakeoffFieldCandidates =
        { "System Type", "Family and Type", "Size", "Length", "Count" };
    /// <summary>The fields a takeoff totals by default.</summary>
    public static readonly string[] DefaultTotalFields = { "Length", "Count", "Area", "Volume" };

    /// <summary>
    /// Arial advance widths for 32-126, in thousandths of an em.
    /// </summary>
    private static readonly short[] ArialWidths =
    {
        278,278,355,556,556,889,667,191,333,333,389,584,278,333,278,278,556,556,556,556,556,556,556,556,556,556,
        278,278,584,584,584,556,1015,667,667,722,722,667,611,778,722,278,500,667,556,833,722,778,667,778,722,667,
        611,722,667,944,667,667,611,278,278,278,469,556,333,556,556,500,556,556,278,556,556,222,222,500,222,833,
        556,556,556,556,333,500,278,556,500,722,500,500,500,334,260,334,584,
    };

    internal static double ArialEms(string text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        int u = 0;
        // Characters outside 32–126 are counted as a flat 556 thousandths, e.g. "é" gives 0.556
        // em.
        foreach (var c in text) u += c >= 32 && c <= 126 ? ArialWidths[c - 32] : 556;
        return u / 1000.0;
    }

    /// <summary>
    /// Sizes each visible column to its content: wide enough for its longest body line and
    /// the widest word of its heading, measured in Arial at the schedule's body and header
    /// text sizes. A heading that is at most half as wide again as that is fitted whole.
    /// Widths are kept between 1/4" and 8". Columns in `skip` are left as they are.
    /// </summary>
    public static JArray AutoFit(ViewSchedule vs, HashSet<ScheduleFieldId> skip)
    {
        var doc = vs.Document;
        var def = vs.Definition;
        (double sx, double srk) body = TextSize(doc, vs.BodyTextTypeId) ?? (3.0 / 32 / 12, 1.0);
        // The header falls back to the body size, not to the 3/32 inch default directly.
        var head = TextSize(doc, vs.HeaderTextTypeId) ?? body;
        // sx is in feet, so these widths come out in feet like SheetColumnWidth.
        double bodyW(string t) => ArialEms(t) * 1.3966480446927374 * body.sx * body.srk * 1.05;
        double headW(string t) => ArialEms(t) * 1.3966480446927374 * head.sx * head.srk * 1.05;

        var cols = def.GetFieldOrder().Select(def.GetField).Where(f => !f.IsHidden).ToList();
        var needed = new double[cols.Count];
        // A null heading becomes "". A heading that throws is replaced by the field name.
        var heads = cols.Select(f => { try { return f.ColumnHeading ?? ""; } catch { return f.GetName(); } }).ToList();

        var sec = vs.GetTableData().GetSectionData(SectionType.Body);
        var data = 0;
        if (sec != null)
            for (int r = sec.FirstRowNumber; r <= sec.LastRowNumber && data < 2000; r++)
            {
                var words = new List<string>();
                for (int c = sec.FirstColumnNumber; c <= sec.LastColumnNumber; c++)
                {
                    string t; try { t = vs.GetCellText(SectionType.Body, r, c); } catch { t = ""; }
                    words.Add(t ?? "");
                }
                if (words.All(string.IsNullOrEmpty)) continue;
                // A row equal to the headings is the heading row and is not measured. A data row
                // with identical text would be skipped too.
                if (words.Count == heads.Count && words.SequenceEqual(heads)) continue;
                // The grand total row is recognised only by this English prefix.
                if (words.Count > 0 && words[0].StartsWith("Grand total", StringComparison.OrdinalIgnoreCase)) continue;
                data++;
                // Cell i is taken as visible column i. Cells beyond the visible column count are
                // ignored.
                for (int i = 0; i < Math.Min(words.Count, cols.Count); i++)
                    needed[i] = Math.Max(needed[i], bodyW(words[i]));
            }

        var set = new JArray();
        for (int i = 0; i < cols.Count; i++)
        {
            var f = cols[i];
            if (skip != null && skip.Contains(f.FieldId)) continue;
            var h = heads[i];
            // Only the widest word of the heading has to fit, so a long heading may wrap at its
            // spaces.
            var widest = h.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(headW).DefaultIfEmpty(0).Max();
            var width = Math.Max(needed[i], widest);
            // For example, at a 1 in width a 1.4 in heading is fitted whole, while a 1.6 in
            // heading keeps 1 in and wraps.
            if (headW(h) <= width * 1.5) width = Math.Max(width, headW(h));
            // Padding of 1/128 ft (3/32 in) is added before clamping to 1/4"–8". An empty column
            // therefore ends at 1/4".
            width = Math.Min(8.0 / 12, Math.Max(1.0 / 48, width + 1.0 / 128));
            // This writes to the schedule, so Revit requires the caller to have a transaction
            // open.
            f.SheetColumnWidth = width;
            // The answer says how wide each column IS, in the requested unit.
            var row = new JObject { ["field"] = f.GetName() };
            McpUnits.SetPaper(row, "width", width * 12.0);
            set.Add(row);
        }
        return set;
    }

    static (double sx, double srk)? TextSize(Document doc, ElementId typeId)
    {
        if (typeId == null || typeId == ElementId.InvalidElementId) return null;
        var t = doc.GetElement(typeId);
        if (t == null) return null;
        var pSize = t.get_Parameter(BuiltInParameter.TEXT_SIZE);
        var pRk = t.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE);
        var sx = pSize?.AsDouble() ?? 0;
        // A missing or non-positive size gives null, so the caller uses its fallback.
        if (sx <= 0) return null;
        double rk = pRk?.AsDouble() ?? 1.0;
        // A missing or non-positive width scale is treated as 1.
        return (sx, rk > 0 ? rk : 1.0);
    }

    public static void AddFilter(Document doc, ScheduleDefinition def, ScheduleField field,
        ScheduleFilterType type, string value)
    {
        // Try the several shapes a filter value can take until one fits the field;
        // if none do, report it rather than silently filtering a schedule on the wrong thing.
        ForgeTypeId spec = null;
        try { spec = field.GetSpecTypeId(); } catch { }
        var candidates = new List<Func<ScheduleFilter>>();
        var measured = false;
        try { measured = spec != null && UnitUtils.IsMeasurableSpec(spec); } catch { }
        // A measured field takes a bare number in the reporting unit or a value with
        // units; it is tried first.
        if (measured)
        {
            double? quantity = null;
            try { quantity = McpUnits.ParseQuantity(doc, spec, value, $"filter on '{field.GetName()}'", out _); }
            catch (McpException) { }
            if (quantity != null)
            {
                var q = quantity.Value;
                // Copied into a local so the lambda captures a plain double rather than the
                // nullable.
                candidates.Add(() => new ScheduleFilter(field.FieldId, type, q));
            }
        }
        // Candidates are tried in order: quantity, string, integer, then each named element. The
        // string candidate is always present, so at least one attempt is made.
        candidates.Add(() => new ScheduleFilter(field.FieldId, type, value));
        // Only invariant-culture integers are tried, so "1,000" never becomes an integer value.
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int iv))
            candidates.Add(() => new ScheduleFilter(field.FieldId, type, iv));
        // An element named as the value — any element type, then a level or a phase.
        var named = new FilteredElementCollector(doc).WhereElementIsElementType()
            .Concat(new FilteredElementCollector(doc).OfClass(typeof(Level)))
            .Concat(new FilteredElementCollector(doc).OfClass(typeof(Phase)))
            .Where(t => string.Equals(t.Name, value, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Several elements can share the name, ignoring case. Each is tried in collector order.
        foreach (var el in named)
        {
            var id = el.Id;
            candidates.Add(() => new ScheduleFilter(field.FieldId, type, id));
        }

        Exception last = null;
        foreach (var make in candidates)
        {
            // The first filter that AddFilter accepts is kept and the rest are never built.
            try { def.AddFilter(make()); return; }
            catch (Exception ex) { last = ex; }
        }
        // Only the last candidate's error message is reported.
        throw new McpException(McpErrorCodes.InvalidParams,
            $"Could not filter '{field.GetName()}' {type} '{value}': {last?.Message}. "
            + "Measured fields take a bare number in the reporting unit (ft / m, in / mm, CFM / L/s … — the unit "
            + "get_element_data reports) or a value with units (e.g. 2\" or 10' or 300 mm); "
            + "a field that names an element (System Type, Level, Phase) takes that element's exact name.",
            new JObject { ["kind"] = "InvalidScheduleFilter", ["field"] = field.GetName() });
    }

    // -------------------------------------------------------------- READ ----

    public static JObject Read(ViewSchedule vs, int maxRows)
    {
        var def = vs.Definition;
        // Column names are the ones the schedule displays, and the ones a caller sets.
        var names = new List<string>();
        foreach (var id in def.GetFieldOrder())
        {
            var sf = def.GetField(id);
            if (sf.IsHidden) continue;
            // A heading that throws falls back to the field name, to match what DescribeFields
            // names the column.
            string heading; try { heading = sf.ColumnHeading; } catch { heading = sf.GetName(); }
            names.Add(heading);
        }
        var rows = new JArray();
        int total = 0;
        var body = vs.GetTableData().GetSectionData(SectionType.Body);
        if (body != null)
            for (int r = body.FirstRowNumber; r <= body.LastRowNumber; r++)
            {
                var row = new List<string>();
                for (int c = body.FirstColumnNumber; c <= body.LastColumnNumber; c++)
                {
                    string t; try { t = vs.GetCellText(SectionType.Body, r, c); } catch { t = ""; }
                    row.Add(t ?? "");
                }
                // Blank rows between groups and the heading row are cells in the
                // table too, so they are not counted.
                if (row.All(string.IsNullOrEmpty)) continue;
                // A data row identical to the headings is dropped as well.
                if (row.Count == names.Count && row.SequenceEqual(names)) continue;
                // total counts every data row, even past maxRows. With maxRows 0, rows stays empty
                // but rowCount is still full.
                total++;
                if (rows.Count < maxRows) rows.Add(new JArray(row.Select(x => (JToken)x).ToArray()));
            }
        var result = new JObject
        {
            ["scheduleId"] = vs.Id.GetIdValue(),
            ["name"] = vs.Name,
            ["category"] = CategoryName(vs.Document, def.CategoryId),
            ["itemized"] = def.IsItemized,
            ["columns"] = new JArray(names.Select(x => (JToken)x).ToArray()),
            ["rowCount"] = total,
            ["rows"] = rows,
            ["fields"] = DescribeFields(def),
            ["filters"] = DescribeFilters(vs.Document, def),
            ["sortBy"] = new JArray(def.GetSortGroupFields().Select(s =>
            {
                // A null keeps each entry at the position of its sort or group level.
                try { return (JToken)def.GetField(s.FieldId).GetName(); } catch { return JValue.CreateNull(); }
            }).ToArray()),
        };
        ArgParse.AttachTruncation(result, total, rows.Count, "Filter the schedule, or set itemize:false, to shorten it.");
        return result;
    }

    public static string CategoryName(Document doc, ElementId catId)
    {
        // An invalid category id is reported as Multi-Category.
        if (catId == null || catId == ElementId.InvalidElementId) return "Multi-Category";
        try { return Category.GetCategory(doc, catId)?.Name; } catch { return null; }
    }

    /// <summary>
    /// Lists each scheme's id and name, so the caller can retry with either as areaScheme.
    /// </summary>
    static JObject Pick(string kind, List<AreaScheme> schemes) => new JObject
    {
        ["kind"] = kind,
        ["areaSchemes"] = new JArray(schemes.Select(s => (JToken)new JObject
        { ["id"] = s.Id.GetIdValue(), ["name"] = s.Name }).ToArray()),
    };
}
