/*
 * Lists the schedulable field names and field types for either an existing schedule, looked up by
 * id, or a category. For a category it builds a temporary schedule inside a transaction that is
 * rolled back. Both paths go through BuildListing, which can narrow names by a case-insensitive
 * substring and reports both the full and the narrowed counts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// list_schedule_fields — what you can schedule in a category or an existing schedule: every schedulable field name + type, complementing create_schedule and modify_schedule.set_fields.
    /// </summary>
    internal static class ListScheduleFieldsTool
    {
        public static Task<JToken> ExecuteAsync(JObject? args)
        {
            if (args is null) throw new McpException(-32602, "request is required.");
            string? category = args.Value<string>("category");
            long? scheduleId = args.Value<long?>("scheduleId");
            string? nameFilter = args.Value<string>("nameFilter");
            // The two sides are equal when both arguments or neither are given. For example,
            // category "Doors" with scheduleId 12 gives false == false and throws.
            if (string.IsNullOrWhiteSpace(category) == !scheduleId.HasValue)
                throw new McpException(-32602, "Pass exactly one of category or scheduleId.");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;

                // A schedule is an id lookup (no mutation at all); a category gets a transient, never-committed
                // schedule — listing its fields is the only way to learn its schedulable-field set.
                if (scheduleId.HasValue)
                    return BuildListing(RevitScheduleShared.RequireSchedule(doc, scheduleId.Value), null, doc, nameFilter);

                Category cat = ViewFilterShared.ResolveCategory(doc, category, "category");
                if (!ViewSchedule.IsValidCategoryForSchedule(cat.Id))
                    throw new McpException(-32602, "Revit cannot schedule the " + cat.Name + " category.",
                        new JObject { ["kind"] = "NotSchedulable" });
                // The listing is built while the transaction is open. The finally block then rolls
                // back, so the temporary schedule never stays in the document, even when
                // BuildListing throws.
                using (new McpWriteScope(uiapp, 1))
                using (var tx = new Transaction(doc, "List schedule fields"))
                {
                    tx.Start();
                    try { return BuildListing(RevitScheduleShared.Create(doc, cat, null, true), cat, doc, nameFilter); }
                    finally { tx.RollBack(); }
                }
            });
        }

        private static JToken BuildListing(ViewSchedule vs, Category? cat, Document doc, string? nameFilter)
        {
            var available = RevitScheduleShared.Fields(doc, vs.Definition);
            // The filter is trimmed and matched anywhere in the name, so "len" keeps "Length" and
            // "Cut Length".
            var shown = string.IsNullOrWhiteSpace(nameFilter)
                ? available
                : available.Where(f => f.Item1.IndexOf(nameFilter!.Trim(), System.StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            return new JObject
            {
                ["category"] = cat != null ? ViewFilterShared.CategoryKey(cat) : RevitScheduleShared.CategoryName(doc, vs.Definition.CategoryId),
                ["totalFieldCount"] = available.Count,
                ["fieldCount"] = shown.Count,
                ["fields"] = new JArray(shown.Select(f => (JToken)new JObject { ["name"] = f.Item1, ["fieldType"] = f.Item2.FieldType.ToString() })),
            };
        }
    }
}
