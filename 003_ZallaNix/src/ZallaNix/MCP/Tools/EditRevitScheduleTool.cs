/*
 * Parses and checks the request before anything runs on Revit's side. Then, inside one write
 * scope, it makes every edit and returns the schedule re-read with a change report merged in. The
 * edits run in a fixed order: filters, sort, the column list (fields, or addFields then
 * removeFields), deferred removal, totals, the schedule flags, the name, column settings and
 * autofit. Fields hidden by the column steps go into one shared list and are deleted only after
 * filters and sort are final, so deletion can check what those still use. fields, addFields,
 * sortBy and filters resolve names through FieldOrAdd; removeFields and totalFields only look up
 * fields already in the schedule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// The write half of the scheduling surface. Changes one schedule of the open project or family
    /// document: its visible columns, their order, filters, sort order, column settings, itemise, the
    /// grand-total row, filter-by-sheet and the name. All of it flows through the ScheduleDefinition API.
    ///
    /// A field is found by its name or its column heading; a field the schedule does not hold yet is
    /// added from the fields the schedule can take.
    ///
    /// An added field is appended to the end of the field order, so a new column is moved into place
    /// after the last visible column. Removing a field the schedule keeps for its filters or its sort
    /// order would delete the filter or the sort: such a field is hidden instead, reported back, and
    /// still drives the filter or sort.
    ///
    /// Every edited result comes back as RevitScheduleShared.Read returns it, the changes included,
    /// so a caller can chain its next edit without a round trip.
    /// </summary>
    internal static class EditRevitScheduleTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // Everything before RevitDispatcher.RunAsync only inspects args, so a malformed
            // request fails before any Revit work is queued.
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            var scheduleId = args.Value<long?>("scheduleId")
                ?? throw new McpException(McpErrorCodes.InvalidParams,
                    "scheduleId is required (list_views viewType='Schedule' lists them).");
            // Each list is null when its key is absent or JSON null, and otherwise holds the
            // trimmed, non-blank names; an array of only blanks gives an empty list, which still
            // counts as asking for a change.
            var fieldNames = NameList(args, "fields");
            var addNames = NameList(args, "addFields");
            var removeNames = NameList(args, "removeFields");
            var sortNames = NameList(args, "sortBy");
            var totalNames = NameList(args, "totalFields");
            var filterArgs = args["filters"] as JArray;
            var columnArgs = args["columns"] as JArray;
            // autoWidth is the only flag with a default, so false and absent mean the same; the
            // other flags stay null when absent, and only the settings actually passed are
            // written.
            bool autoWidth = args.Value<bool?>("autoWidth") ?? false;
            bool? itemize = args.Value<bool?>("itemize");
            bool? grandTotal = args.Value<bool?>("showGrandTotal");
            bool? filterBySheet = args.Value<bool?>("filterBySheet");
            string name = args.Value<string>("name");
            // maxRows only bounds the rows in the read returned at the end; the default here is
            // 20.
            int maxRows = ArgParse.ReadMaxResults(args, defaultValue: 20);

            // fields replaces the whole visible column list, so combining it with the incremental
            // addFields / removeFields is refused.
            if (fieldNames != null && (addNames != null || removeNames != null))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Pass fields (the whole column list, in order) OR addFields / removeFields, not both.",
                    new JObject { ["kind"] = "ConflictingArguments" });
            // An empty fields list, including one made only of blank names, would hide every
            // column, so it fails here before any Revit work.
            if (fieldNames != null && fieldNames.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "fields: a schedule needs at least one column.");
            // This only refuses the call that asked for nothing at all.
            if (fieldNames == null && addNames == null && removeNames == null && sortNames == null
                && totalNames == null && filterArgs == null && columnArgs == null && !autoWidth
                && itemize == null && grandTotal == null && filterBySheet == null
                && string.IsNullOrWhiteSpace(name))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Nothing to change: pass at least one of fields, addFields, removeFields, columns, "
                    + "autoWidth, filters, sortBy, totalFields, itemize, showGrandTotal, "
                    + "filterBySheet, name. read_schedule shows the schedule's fields, filters and sort.");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                var vs = RevitScheduleShared.RequireSchedule(doc, scheduleId);
                // View templates are refused even when scheduleId resolves to one.
                if (vs.IsTemplate)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"'{vs.Name}' is a view template, not a schedule.",
                        new JObject { ["kind"] = "IsTemplate" });
                // The rename clash check compares the trimmed name case-insensitively against
                // every other ViewSchedule; this schedule is excluded, so keeping its name or
                // changing only its case is allowed. It runs before the write scope, so a clash
                // changes nothing.
                if (!string.IsNullOrWhiteSpace(name) && new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewSchedule)).Any(v => v.Id != vs.Id
                            && string.Equals(v.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)))
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"A schedule named '{name.Trim()}' already exists.",
                        new JObject { ["kind"] = "DuplicateViewName" });

                // All definition changes happen inside this write scope; the JObject the lambda
                // returns becomes json and is merged into the final read.
                var json = McpWriteScope.Write(uiapp, doc, "Edit schedule", () =>
                {
                    var def = vs.Definition;
                    Category cat = null;
                    // cat is only passed to UnknownField for its error message; if the category
                    // lookup throws, cat stays null and editing carries on.
                    try { cat = Category.GetCategory(doc, def.CategoryId); } catch { }
                    // available lists the fields the schedule can take; it is computed once and
                    // used whenever FieldOrAdd has to add a missing field.
                    var available = RevitScheduleShared.Fields(doc, def);

                    var notes = new JArray();
                    // removed collects ids hidden by the fields and removeFields steps; they are
                    // deleted only at the reservedIds step, once filters and sort are final.
                    var removed = new List<ScheduleFieldId>();
                    JArray filtersApplied = null;

                    // Filters go first: they may pull a column in that fields or removeFields name.
                    if (filterArgs != null)
                    {
                        // Filters are replaced wholesale: existing ones are cleared and only those
                        // in filterArgs remain. A field a filter needs but the schedule lacks is
                        // added hidden, so it filters without becoming a column.
                        def.ClearFilters();
                        filtersApplied = RevitScheduleShared.AddFilters(doc, def, filterArgs,
                            (fn, argName) => FieldOrAdd(def, available, cat, fn, argName,
                                addHidden: true));
                    }

                    if (sortNames != null)
                    {
                        // Sort is replaced wholesale too: each name becomes an ascending
                        // sort/group level in list order, and a missing field is added hidden
                        // through FieldOrAdd's default.
                        def.ClearSortGroupFields();
                        foreach (var fn in sortNames)
                            def.AddSortGroupField(new ScheduleSortGroupField(
                                FieldOrAdd(def, available, cat, fn, "sortBy").FieldId,
                                ScheduleSortOrder.Ascending));
                    }

                    if (fieldNames != null)
                    {
                        // Visibility first: only visible fields are columns (a filtered-only field is
                        // a hidden entry in the field order, which must not become a column).
                        var keep = new List<ScheduleField>();
                        foreach (var fn in fieldNames)
                        {
                            // A missing field is added visible here; an existing field keeps its
                            // hidden state until the next lines unhide it.
                            var f = FieldOrAdd(def, available, cat, fn, "fields", addHidden: false);
                            // Duplicates are judged by FieldId, so a field name and its column
                            // heading in the same list also count as listing it twice.
                            if (keep.Any(t => t.FieldId == f.FieldId))
                                throw new McpException(McpErrorCodes.InvalidParams,
                                    $"fields lists '{fn}' twice.",
                                    new JObject { ["kind"] = "DuplicateField" });
                            f.IsHidden = false;
                            keep.Add(f);
                        }
                        // reserved is the requested set. Every other visible field is hidden and
                        // queued for removal; fields already hidden, such as filter-only or
                        // sort-only ones, are left as they are.
                        var reserved = new HashSet<ScheduleFieldId>(keep.Select(t => t.FieldId));
                        foreach (var id in def.GetFieldOrder())
                        {
                            var f = def.GetField(id);
                            if (reserved.Contains(id) || f.IsHidden) continue;
                            // Visible but not asked for: hidden now, removed below unless a filter
                            // or the sort order still needs it.
                            f.IsHidden = true;
                            removed.Add(id);
                        }
                        // Requested fields come first in the given order, then every other id in
                        // its old relative order, all of them now hidden. Example: order [A, B,
                        // C(hidden)] with fields [B, D] appends D, hides and queues A, and gives
                        // the new order [B, D, A, C].
                        var newOrder = keep.Select(t => t.FieldId).ToList();
                        newOrder.AddRange(def.GetFieldOrder().Where(id => !reserved.Contains(id)));
                        def.SetFieldOrder(newOrder);
                    }

                    if (addNames != null)
                    {
                        foreach (var fn in addNames)
                        {
                            var f = FieldOrAdd(def, available, cat, fn, "addFields", addHidden: false);
                            f.IsHidden = false;
                            // Take it out of the order, then seat it after the last visible column.
                            var order = def.GetFieldOrder().Where(id => id != f.FieldId).ToList();
                            // If no column is visible, FindLastIndex gives -1 and the field goes
                            // first. Example: order [A, B, H(hidden), X] for a newly added X drops
                            // to [A, B, H]; the last visible index is 1, so X is inserted at 2,
                            // giving [A, B, X, H]. A field that is already visible is moved there
                            // too.
                            int last = order.FindLastIndex(id => !def.GetField(id).IsHidden);
                            order.Insert(last + 1, f.FieldId);
                            def.SetFieldOrder(order);
                        }
                    }

                    if (removeNames != null)
                    {
                        foreach (var fn in removeNames)
                        {
                            // removeFields only finds fields already in the schedule and never
                            // adds one; an unknown name fails the whole call.
                            var f = RevitScheduleShared.FieldByNameOrHeading(def, fn)
                                ?? throw new McpException(McpErrorCodes.InvalidParams,
                                    $"removeFields: the schedule has no field or column heading "
                                    + $"'{fn}'.",
                                    new JObject { ["kind"] = "FieldNotInSchedule", ["field"] = fn });
                            // The field is hidden now and queued; whether it is then deleted
                            // depends on the filters and sort checked below.
                            f.IsHidden = true;
                            removed.Add(f.FieldId);
                        }
                    }

                    // reservedIds holds what the final filters and sort still use. A queued field
                    // in it is kept as a hidden field and gets a note, instead of being deleted.
                    var reservedIds = new HashSet<ScheduleFieldId>(
                        def.GetFilters().Select(t => t.FieldId)
                            .Concat(def.GetSortGroupFields().Select(s => s.FieldId)));
                    var removedNames = new JArray();
                    // Distinct drops an id queued twice, such as a name repeated in removeFields,
                    // so RemoveField is not called twice on it; the name is read before removal
                    // for the report.
                    foreach (var id in removed.Distinct().ToList())
                    {
                        var f = def.GetField(id);
                        string fieldName = f.GetName();
                        if (reservedIds.Contains(id))
                        {
                            notes.Add($"'{fieldName}' is no longer a column but is kept hidden: a "
                                      + "filter or the sort uses it.");
                            continue;
                        }
                        def.RemoveField(id);
                        removedNames.Add(fieldName);
                    }
                    // This is checked after removals. If every remaining field is hidden, or none
                    // remain, All is true and the call fails with NoFields.
                    if (def.GetFieldOrder().All(id => def.GetField(id).IsHidden))
                        throw new McpException(McpErrorCodes.InvalidParams,
                            "That would leave the schedule with no visible column.",
                            new JObject { ["kind"] = "NoFields" });

                    if (totalNames != null)
                    {
                        // Every total name is validated before any display type changes, so one
                        // bad name fails the call before this step alters anything.
                        foreach (var fn in totalNames)
                        {
                            var f = RevitScheduleShared.FieldByNameOrHeading(def, fn);
                            if (f == null || f.IsHidden || !f.CanTotal())
                                throw new McpException(McpErrorCodes.InvalidParams,
                                    $"totalFields: '{fn}' is not a visible field that Revit can total.",
                                    new JObject { ["kind"] = "CannotTotal", ["field"] = fn });
                        }
                        // totalFields is the complete set. Visible fields it names get Totals,
                        // visible fields on Totals that it does not name go back to Standard, and
                        // hidden fields are untouched. An empty totalFields list therefore clears
                        // every total on the visible columns.
                        foreach (var id in def.GetFieldOrder())
                        {
                            var f = def.GetField(id);
                            if (f.IsHidden) continue;
                            bool total = totalNames.Any(tn =>
                                RevitScheduleShared.FieldByNameOrHeading(def, tn)?.FieldId == id);
                            if (total) f.DisplayType = ScheduleFieldDisplayType.Totals;
                            else if (f.DisplayType == ScheduleFieldDisplayType.Totals)
                                f.DisplayType = ScheduleFieldDisplayType.Standard;
                        }
                    }

                    if (itemize != null) def.IsItemized = itemize.Value;
                    if (grandTotal != null)
                    {
                        def.ShowGrandTotal = grandTotal.Value;
                        // Turning the grand total on also shows its title; turning it off leaves
                        // the title setting as it was.
                        if (grandTotal.Value) def.ShowGrandTotalTitle = true;
                    }
                    if (filterBySheet != null)
                    {
                        // The category check applies only when turning filter-by-sheet on; turning
                        // it off is always written.
                        if (filterBySheet.Value && !def.IsValidCategoryForFilterBySheet())
                            throw new McpException(McpErrorCodes.InvalidParams,
                                "filterBySheet: Revit cannot filter this schedule's category by sheet.",
                                new JObject { ["kind"] = "CannotFilterBySheet" });
                        def.IsFilteredBySheet = filterBySheet.Value;
                    }

                    // The name is written trimmed, matching the duplicate check made before the
                    // write scope.
                    if (!string.IsNullOrWhiteSpace(name)) vs.Name = name.Trim();

                    // Column settings are applied after every field change, so they run against
                    // the final field list; their result is handed to AutoFit.
                    var columnsSet = RevitScheduleShared.ApplyColumns(def, columnArgs);

                    // Autofit runs last, on a regenerated schedule.
                    JArray autoWidthResult = null;
                    if (autoWidth)
                    {
                        doc.Regenerate();
                        autoWidthResult = RevitScheduleShared.AutoFit(vs, columnsSet);
                    }

                    // Only non-empty parts are reported, so removedFields, notes and the rest
                    // appear only when they apply.
                    var changes = new JObject();
                    if (filtersApplied != null) changes["filtersApplied"] = filtersApplied;
                    if (removedNames.Count > 0) changes["removedFields"] = removedNames;
                    if (autoWidthResult != null) changes["autoWidth"] = autoWidthResult;
                    if (notes.Count > 0) changes["notes"] = notes;
                    return changes;
                });
                // The schedule is read after the write scope returns. The change keys are copied
                // over the read result, replacing any read key of the same name, and edited marks
                // the response as an edit.
                var updated = RevitScheduleShared.Read(vs, maxRows);
                foreach (var p in json.Properties().ToList()) updated[p.Name] = p.Value;
                updated["edited"] = true;
                return (JToken)updated;
            });
        }

        /// <summary>
        /// Returns null for a missing or JSON-null key and throws for any non-array value. Items
        /// are turned into strings, blanks are dropped and the rest trimmed, so [" Area ", ""]
        /// gives ["Area"]; duplicates are kept.
        /// </summary>
        private static List<string> NameList(JObject args, string key)
        {
            var token = args[key];
            if (token == null || token.Type == JTokenType.Null) return null;
            if (!(token is JArray array))
                throw new McpException(McpErrorCodes.InvalidParams,
                    key + " must be an array of field names.");
            return array.Select(t => t?.ToString())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Trim())
                .ToList();
        }

        /// <summary>
        /// Resolves a name in three steps. First, an existing field by name or heading. Otherwise,
        /// the schedulable field of that name from available, throwing UnknownField with argName if
        /// there is none. Finally, the definition's existing field for that schedulable, or a newly
        /// added one. Only a newly added field is hidden by addHidden (default true); an existing
        /// field keeps its hidden state.
        /// </summary>
        private static ScheduleField FieldOrAdd(ScheduleDefinition def,
            List<(string, SchedulableField)> available, Category cat, string fn, string argName,
            bool addHidden = true)
        {
            var field = RevitScheduleShared.FieldByNameOrHeading(def, fn);
            if (field != null) return field;
            var schedulable = RevitScheduleShared.FindField(available, fn)
                ?? throw RevitScheduleShared.UnknownField(fn, argName, available, cat);
            field = RevitScheduleShared.FieldInDefinition(def, schedulable);
            if (field != null) return field;
            field = def.AddField(schedulable);
            if (addHidden) field.IsHidden = true;
            return field;
        }
    }
}
