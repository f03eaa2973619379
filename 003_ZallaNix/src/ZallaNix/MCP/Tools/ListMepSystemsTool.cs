using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// The systems in the document, with piping and duct together by default. Classification, flow and member count
    /// make the list actionable: slab piping and drain piping read very differently; so does a duct system of fresh air
    /// next to one of supply at 20 000 l/s.
    /// </summary>
    internal static class ListMepSystemsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");

            // A missing domain means "all"; the value is trimmed and lowercased, so matching
            // ignores case.
            var domain = (args.Value<string>("domain") ?? "all").Trim().ToLowerInvariant();
            if (domain != "all" && domain != "piping" && domain != "duct")
                throw new McpException(McpErrorCodes.InvalidParams, "domain must be 'all', 'piping' or 'duct'.");
            var cls = args.Value<string>("classification");
            var nameFilter = args.Value<string>("nameFilter");
            var max = ArgParse.ReadMaxResults(args, 100);

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                var systems = new List<MEPSystem>();
                if (domain != "duct") systems.AddRange(new FilteredElementCollector(doc).OfClass(typeof(PipingSystem)).Cast<MEPSystem>());
                if (domain != "piping") systems.AddRange(new FilteredElementCollector(doc).OfClass(typeof(MechanicalSystem)).Cast<MEPSystem>());

                // Filters run after sorting, so the order is by name whatever domain a system came
                // from. Classification is matched without regard to case.
                var ordered = McpSort.ByName(systems, s => s.Name)
                    .Where(s => string.IsNullOrEmpty(nameFilter) || (s.Name ?? "").IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Where(s => string.IsNullOrEmpty(cls) || string.Equals(MepSystemShared.Classification(doc, s), cls, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                var shown = new JArray(ordered.Take(max).Select(s => MepSystemShared.Summary(doc, s)).ToArray());
                return (JToken)new JObject
                {
                    // count is the page that is shown; totalCount is every system that passed the
                    // filters.
                    ["count"] = shown.Count,
                    ["totalCount"] = ordered.Count,
                    // Classified over the whole list, not the page, so the roll-up is complete when truncated.
                    ["byClassification"] = MepSystemShared.RollUp(doc, ordered),
                    ["systems"] = shown
                };
            });
        }
    }
}
