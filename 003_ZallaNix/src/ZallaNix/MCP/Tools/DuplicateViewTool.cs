/*
 * Duplicates up to 100 views in one call. The ids, the duplication mode and an optional names list
 * are checked before dispatch. On the Revit thread every source view is loaded and checked for the
 * chosen option before any change is made. A single "Duplicate view" write then copies the views
 * in input order, renames copies whose name is not blank, and returns each copy's info with its
 * source id and the mode as given.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// <c>duplicate_view</c> — duplicates each of viewIds and optionally names each new copy <c>names[i]</c>.
    /// </summary>
    internal static class DuplicateViewTool
    {
        /// <summary>Upper bound on the views one call may duplicate.</summary>
        private const int MaxViews = 100;

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");

            var viewIds = ArgParse.RequireElementIds(args, "viewIds");
            // The message hard-codes 100, so changing MaxViews needs the text changed too.
            if (viewIds.Count > MaxViews) throw new McpException(McpErrorCodes.InvalidParams, "viewIds: at most 100 per call.");
            string mode = (args.Value<string>("mode") ?? "duplicate").Trim();
            ViewDuplicateOption option;
            // Mode is matched after trimming and ignoring case, so "WithDetailing" selects
            // WithDetailing. The result echoes the trimmed text as typed.
            switch (mode.ToLowerInvariant())
            {
                case "duplicate":    option = ViewDuplicateOption.Duplicate; break;
                case "withdetailing": option = ViewDuplicateOption.WithDetailing; break;
                case "asdependent":  option = ViewDuplicateOption.AsDependent; break;
                default: throw new McpException(McpErrorCodes.InvalidParams,
                    $"mode '{mode}' is not duplicate, withDetailing or asDependent.");
            }
            // Only an actual array of names is used; any other value of `names` is ignored.
            var namesArr = args["names"] as JArray;
            // Null entries become null names, and non-string entries become their ToString text.
            var names    = namesArr?.Select(t => t?.ToString()).ToList();
            // Names pair with viewIds by position, so any count mismatch is rejected, including an
            // empty array.
            if (names != null && names.Count != viewIds.Count)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"names has {names.Count} entries but viewIds has {viewIds.Count}; give one name per view, in the same order.");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                var doc   = uidoc.Document;

                // All sources are resolved and checked up front, so one missing or non-duplicable
                // view fails the whole call before any copy exists.
                var sources = viewIds.Select(id => ViewToolsShared.RequireView(doc, id, "viewIds entry", false)).ToList();
                foreach (var v in sources)
                    if (!v.CanViewBeDuplicated(option))
                        throw new McpException(McpErrorCodes.InvalidFieldValue,
                            $"View '{v.Name}' ({v.ViewType}) cannot be duplicated {mode}.",
                            new JObject { ["kind"] = "ViewNotDuplicable", ["viewId"] = DmExtensions.GetIdValue(v.Id) });

                return McpWriteScope.Write(uiapp, doc, "Duplicate view", () =>
                {
                    var result = new JArray();
                    for (int i = 0; i < sources.Count; i++)
                    {
                        var fresh = (View)doc.GetElement(sources[i].Duplicate(option));
                        // A null or blank name leaves the name Revit assigned to the copy.
                        if (names != null && !string.IsNullOrWhiteSpace(names[i])) ViewToolsShared.SetName(fresh, names[i]);
                        var info = ViewContextShared.ViewInfo(fresh, uidoc.ActiveView?.Id, includeSettings: false);
                        // The source id lets callers match each copy to its input view, since the
                        // copies come back in viewIds order.
                        info["sourceViewId"] = DmExtensions.GetIdValue(sources[i].Id);
                        result.Add(info);
                    }
                    return new JObject { ["mode"] = mode, ["views"] = result };
                });
            });
        }
    }
}
