/*
 * Recognises requests for a keynote legend by category name and creates one in a project document,
 * refusing arguments that only apply to ordinary schedules. Creation runs on Revit's side inside a
 * write scope, where only filter-by-sheet and the name can be set. The new schedule is then read
 * back with the creation details merged in.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Keynote legend: a schedule of keynote text, one row per distinct key shown by the keynote
    /// tags placed in the project (ViewSchedule.CreateKeynoteLegend). Revit makes its own columns
    /// (Key Value, Keynote Text) and the API cannot place the keynote tags themselves, so this is
    /// create-only.
    /// </summary>
    internal static class KeynoteLegend
    {
        /// <summary>
        /// Both Revit's own spelling ("OST_KeynoteTags") and the friendlier ones a caller is
        /// more likely to reach for.
        /// </summary>
        public static bool IsRequested(string category)
        {
            // Spaces and underscores are stripped before comparing, so "OST_KeynoteTags", "Keynote
            // Tags" and "keynote_legend" all match; a null category becomes empty and never
            // matches.
            string k = (category ?? "").Trim().Replace(" ", "").Replace("_", "");
            return k.Equals("OSTKeynoteTags", StringComparison.OrdinalIgnoreCase)
                || k.Equals("KeynoteTags", StringComparison.OrdinalIgnoreCase)
                || k.Equals("KeynoteLegend", StringComparison.OrdinalIgnoreCase);
        }

        public static Task<JToken> CreateAsync(JObject args, string name, bool? filterBySheet, int maxRows)
        {
            // Every listed argument that is present and not JSON null is collected, so the error
            // names all of them at once rather than just the first.
            var extra = new[] { "fields", "sortBy", "totalFields", "filters", "itemize",
                                "showGrandTotal", "areaScheme" }
                .Where(f => args[f] != null && args[f].Type != JTokenType.Null).ToList();
            if (extra.Count > 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"A keynote legend does not take {string.Join(", ", extra)}: Revit makes its "
                    + "columns (Key Value, Keynote Text). It takes name, filterBySheet and maxResults.",
                    new JObject { ["kind"] = "FieldNotForKeynoteLegend", ["fields"] = new JArray(extra) });

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                if (doc.IsFamilyDocument)
                    throw new McpException(-32003,
                        "A keynote legend belongs to a project, not a family.",
                        new JObject { ["kind"] = "NotInFamily" });
                // Unlike the rename check in EditRevitScheduleTool, this compares the trimmed name
                // case-insensitively against every view in the document, not just schedules.
                if (!string.IsNullOrWhiteSpace(name) && new FilteredElementCollector(doc)
                        .OfClass(typeof(View)).Any(v => string.Equals(
                            v.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)))
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"A view named '{name.Trim()}' already exists. Pick another name, or read it "
                        + "with read_schedule.",
                        new JObject { ["kind"] = "DuplicateViewName" });

                // created is captured inside the write scope so the new schedule can be read after
                // the scope returns.
                ViewSchedule created = null;
                var json = McpWriteScope.Write(uiapp, doc, "Create keynote legend", () =>
                {
                    var vs = ViewSchedule.CreateKeynoteLegend(doc);
                    created = vs;
                    var def = vs.Definition;
                    if (filterBySheet != null) def.IsFilteredBySheet = filterBySheet.Value;
                    // The value is read back after the optional set, so the response reports
                    // Revit's own default when filterBySheet was not passed.
                    bool filteredBySheet = def.IsFilteredBySheet;
                    if (!string.IsNullOrWhiteSpace(name)) vs.Name = name.Trim();
                    return new JObject
                    {
                        ["keynoteLegend"] = true,
                        ["filterBySheet"] = filteredBySheet,
                        ["fields"] = new JArray(def.GetFieldOrder().Select(id => def.GetField(id))
                            .Select(f => (JToken)new JObject
                            {
                                ["name"] = f.GetName(),
                                ["hidden"] = f.IsHidden,
                            }).ToArray()),
                    };
                });
                // The creation details are copied over the read result, replacing any read key of
                // the same name.
                var updated = RevitScheduleShared.Read(created, maxRows);
                foreach (var p in json.Properties().ToList()) updated[p.Name] = p.Value;
                updated["created"] = true;
                // rowCount comes from Read. A legend has no rows until keynote tags are placed, so
                // the note explains an empty result.
                if ((int)updated["rowCount"] == 0)
                    updated["note"] = "The legend is empty until keynote tags are placed (in Revit: "
                        + "Annotate > Keynote; Revit's API cannot place them); it lists the keys they "
                        + "show.";
                return (JToken)updated;
            });
        }
    }
}
