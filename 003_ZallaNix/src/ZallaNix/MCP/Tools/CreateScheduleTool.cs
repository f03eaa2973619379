/*
 * Creates a Revit schedule from one JSON request and returns its rows. It first checks the
 * arguments, then resolves the document and category on the Revit thread. It refuses categories
 * Revit can't schedule and names already in use. Inside a single write scope it builds the
 * schedule and applies fields, sort/group order, itemizing, totals, filters, sheet filtering, the
 * name and column widths. The write scope returns a description of the built definition. After it
 * closes, the new schedule is read with a row cap and that description is merged onto the read
 * result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// create_schedule — builds a whole schedule definition in one call: which fields, how they're totaled, sorted/grouped and filtered, whether it filters by sheet and how its columns are sized, and returns rows in the same shape as read_schedule. Leaving `fields` out takes off a default set of candidate fields that the category has, sorted by the non-total ones and not itemized. A wrong request — a category Revit can't schedule, an unknown field, a field that can't be totaled — is refused and rolled back.
    /// </summary>
    internal static class CreateScheduleTool
    {
        public static Task<JToken> ExecuteAsync(JObject? args)
        {
            if (args is null) throw new McpException(-32602, "request is required.");
            string? category = args.Value<string>("category");
            if (string.IsNullOrWhiteSpace(category)) throw new McpException(-32602, "category is required (e.g. OST_PipeCurves, Conduits, Lighting Fixtures).");
            var name = args.Value<string>("name");
            // Null and blank entries are dropped, so ["", " "] becomes an empty list and later
            // switches to take-off mode. The list stays null when `fields` is missing or not an
            // array; the `!` only silences the nullability warning.
            var fieldNames = (args["fields"] as JArray)?.Select(t => t?.ToString()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList()!;
            var areaScheme = args["areaScheme"]?.ToString();
            var sortNames = (args["sortBy"] as JArray)?.Select(t => t?.ToString()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList()!;
            bool? itemizeArg = args.Value<bool?>("itemize");
            var totalNames = (args["totalFields"] as JArray)?.Select(t => t?.ToString()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList()!;
            bool grandTotal = args.Value<bool?>("showGrandTotal") ?? true;
            var filterArgs = args["filters"] as JArray;
            // The filter count is checked before any Revit work, so an oversized request fails
            // without touching the document.
            if (filterArgs is not null && filterArgs.Count > 8) throw new McpException(-32602, "Revit allows at most 8 schedule filters.");
            // The cap applies to the rows returned by the read after creation; 50 is passed as the
            // default.
            int maxRows = ArgParse.ReadMaxResults(args, 50);
            bool? filterBySheet = args.Value<bool?>("filterBySheet");
            var columnArgs = args["columns"] as JArray;
            bool autoWidth = args.Value<bool?>("autoWidth") ?? true;

            // Keynote legend requests leave here, before any category resolution, and reuse the
            // name, sheet flag and row cap read above.
            if (KeynoteLegend.IsRequested(category))
                return KeynoteLegend.CreateAsync(args, name, filterBySheet, maxRows);

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                var cat = ViewFilterShared.ResolveCategory(doc, category, "category");
                if (!ViewSchedule.IsValidCategoryForSchedule(cat.Id))
                    throw new McpException(-32602, "Revit cannot schedule the " + cat.Name + " category.",
                        new JObject { ["kind"] = "NotSchedulable" });
                // The name is trimmed and compared case-insensitively with every existing schedule
                // view, so "  Pipe Totals " collides with "pipe totals". The check runs before the
                // write scope, so nothing is created on a clash.
                if (!string.IsNullOrWhiteSpace(name) && new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Any(v => string.Equals(v.Name, name!.Trim(), System.StringComparison.OrdinalIgnoreCase)))
                    throw new McpException(-32602, "A schedule named '" + name!.Trim() + "' already exists. Pick another name, or read it with read_schedule.",
                        new JObject { ["kind"] = "DuplicateViewName" });
                // Take-off mode is used when `fields` is missing or every entry is blank.
                bool takeoff = fieldNames == null || fieldNames.Count == 0;
                // Assigned inside the write callback so the schedule can still be read after the
                // scope returns.
                ViewSchedule? created = null;
                var payload = McpWriteScope.Write(uiapp, doc, "Create schedule", () =>
                {
                    var vs = RevitScheduleShared.Create(doc, cat, areaScheme, false);
                    created = vs;
                    var def = vs.Definition;
                    // A list of (name, SchedulableField) pairs; FindField, AddByName and the
                    // filter callback below all resolve user names against it.
                    var available = RevitScheduleShared.Fields(doc, def);
                    var added = new List<ScheduleField>();
                    // In take-off mode missing candidates are skipped quietly. An explicit list
                    // throws on the first name the category lacks, before sorting, totals or
                    // filters are touched.
                    foreach (var fn in takeoff ? RevitScheduleShared.TakeoffFieldCandidates.ToList() : fieldNames!)
                    {
                        var sf = RevitScheduleShared.FindField(available, fn);
                        if (sf == null)
                        {
                            if (takeoff) continue;   // auto-take-off takes whatever's there
                            throw RevitScheduleShared.UnknownField(fn!, "fields", available, cat);
                        }
                        // already in the schedule — don't add it a second time
                        if (RevitScheduleShared.FieldInDefinition(def, sf) != null) continue;
                        added.Add(def.AddField(sf));
                    }
                    // This is reached when every name was already in the definition, or when
                    // take-off found none of its candidates in this category.
                    if (added.Count == 0)
                        throw new McpException(-32602, "None of the fields could be added to a " + cat.Name + " schedule. Pass `fields` (list_schedule_fields lists them).",
                            new JObject { ["kind"] = "NoFields" });

                    // sorting / grouping
                    var orderFields = new List<ScheduleField>();
                    // An explicit sortBy can bring in fields that are not listed columns;
                    // AddByName adds them hidden. In take-off mode with no sortBy, the schedule
                    // groups by every added field that is neither a default total field nor a
                    // Count field. An explicit field list with no sortBy gets no sorting.
                    if (sortNames != null && sortNames.Count > 0) orderFields = sortNames.Select(s => AddByName(def, available, doc, cat, s, "sortBy")).ToList();
                    else if (takeoff) orderFields = added.Where(f => !RevitScheduleShared.DefaultTotalFields.Contains(f.GetName(), System.StringComparer.OrdinalIgnoreCase)
                                                                     && f.FieldType != ScheduleFieldType.Count).ToList();
                    // Each field is sorted ascending and added in list order, so the first sortBy
                    // name becomes the first sort/group key.
                    foreach (var f in orderFields) def.AddSortGroupField(new ScheduleSortGroupField(f.FieldId, ScheduleSortOrder.Ascending));
                    // The default is itemized for an explicit field list and not itemized for a
                    // take-off, so a take-off shows one row per group.
                    def.IsItemized = itemizeArg ?? !takeoff;

                    // totals
                    var totals = new List<string>();
                    foreach (var f in added)
                    {
                        // When totalFields is given, only the names in it are totaled. Otherwise
                        // the default total names and any Count field are totaled. Fields added
                        // only for sorting or filtering are not in `added`, so they are never
                        // totaled here.
                        bool wantTotal = totalNames != null ? totalNames.Contains(f.GetName(), System.StringComparer.OrdinalIgnoreCase)
                                                            : RevitScheduleShared.DefaultTotalFields.Contains(f.GetName(), System.StringComparer.OrdinalIgnoreCase)
                                                              || f.FieldType == ScheduleFieldType.Count;
                        if (!wantTotal) continue;
                        // Fields that can't total are skipped silently here; a requested one is
                        // reported by the check below.
                        if (f.CanTotal()) { f.DisplayType = ScheduleFieldDisplayType.Totals; totals.Add(f.GetName()); }
                    }
                    if (totalNames != null)
                    {
                        // Every requested name must have ended up totaled. For example,
                        // ["Length","Comments"] where Comments can't total fails on Comments. This
                        // also catches unknown names and hidden sort-only fields.
                        var unknown = totalNames.Where(tn => !totals.Contains(tn, System.StringComparer.OrdinalIgnoreCase)).ToList();
                        if (unknown.Count > 0) throw new McpException(-32602, "totalFields: '" + unknown[0] + "' is not a visible field that Revit can total.",
                            new JObject { ["kind"] = "CannotTotal", ["field"] = unknown[0] });
                    }
                    def.ShowGrandTotal = grandTotal;
                    // The grand-total count is shown only when no column is totaled, so the
                    // grand-total row still carries a number.
                    if (grandTotal) { def.ShowGrandTotalTitle = true; def.ShowGrandTotalCount = totals.Count == 0; }
                    // Filter field names are resolved the same way as in AddByName: a field
                    // already in the definition is reused, and any other is added hidden.
                    var filterDefs = RevitScheduleShared.AddFilters(doc, def, filterArgs, (fn, argName) =>
                    {
                        var sf = RevitScheduleShared.FindField(available, fn) ?? throw RevitScheduleShared.UnknownField(fn, argName, available, cat);
                        var f = RevitScheduleShared.FieldInDefinition(def, sf);
                        if (f != null) return f;
                        f = def.AddField(sf);   // filterable even when not a displayed column
                        f.IsHidden = true;
                        return f;
                    });
                    // Whole-project vs this-sheet filtering.
                    if (filterBySheet == true)
                    {
                        // Only an explicit true reaches this check. False or a missing value
                        // leaves the sheet setting at its default.
                        if (!def.IsValidCategoryForFilterBySheet())
                            throw new McpException(-32602, "filterBySheet: Revit cannot filter a " + cat.Name + " schedule by sheet.",
                                new JObject { ["kind"] = "CannotFilterBySheet" });
                        def.IsFilteredBySheet = filterBySheet.Value;
                    }
                    // Renaming is the last step before widths, after the duplicate check made
                    // outside the scope.
                    if (!string.IsNullOrWhiteSpace(name)) vs.Name = name!.Trim();
                    var widthSet = RevitScheduleShared.ApplyColumns(def, columnArgs);
                    JArray? autoFitted = null;
                    if (autoWidth)
                    {
                        // The document is regenerated so the new definition is up to date before
                        // AutoFit runs. AutoFit also gets the widths that ApplyColumns set
                        // explicitly.
                        doc.Regenerate();
                        autoFitted = RevitScheduleShared.AutoFit(vs, widthSet);
                    }
                    var data = RevitScheduleShared.DescribeFields(def);
                    var built = new JObject
                    {
                        ["filterBySheet"] = def.IsFilteredBySheet,
                        ["fields"] = data,
                        ["sortBy"] = new JArray(orderFields.Select(f => (JToken)f.GetName())),
                        ["filters"] = filterDefs,
                    };
                    if (autoFitted != null) built["autoWidth"] = autoFitted;   // per-column width report
                    return built;
                });

                var result = RevitScheduleShared.Read(created!, maxRows);
                // Payload keys overwrite any same-named keys from the read, so sortBy, filters and
                // fields describe the definition as built.
                foreach (var prop in payload.Properties().ToList()) result[prop.Name] = prop.Value;
                result["created"] = true;
                return result;
            });
        }

        /// <summary>
        /// Resolves a user-given name and returns the definition's existing field when there is
        /// one. Otherwise it adds the field hidden, so it can drive sorting without appearing as a
        /// column. An unknown name throws an error that names the argument.
        /// </summary>
        private static ScheduleField AddByName(ScheduleDefinition def, List<(string, SchedulableField)> available, Document doc, Category cat, string fieldName, string argName)
        {
            var sf = RevitScheduleShared.FindField(available, fieldName) ?? throw RevitScheduleShared.UnknownField(fieldName, argName, available, cat);
            var existing = RevitScheduleShared.FieldInDefinition(def, sf);
            if (existing != null) return existing;
            var f = def.AddField(sf);
            f.IsHidden = true;
            return f;
        }
    }
}
