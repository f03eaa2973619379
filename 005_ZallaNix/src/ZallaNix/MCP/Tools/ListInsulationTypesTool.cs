/*
 * Reads the target document on the Revit dispatcher and returns one JSON array per insulation or
 * lining type class, each built by the same local collector function.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// list_insulation_types: the pipe insulation, duct insulation and duct lining types in the open model,
    /// each sorted by name with its type id.
    /// </summary>
    internal static class ListInsulationTypesTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpException.InvalidParams, "request is required.");
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;

                // Shared by all three keys, so each runs a fresh collector over the whole document
                // filtered to exactly one type class.
                System.Func<System.Type, JArray> list = t =>
                {
                    // Each entry carries only the numeric type id and the name; nothing else about
                    // the type is read.
                    var items = McpSort.ByName(new FilteredElementCollector(doc).OfClass(t).Cast<ElementType>(), x => x.Name)
                        .Select(x => (JToken)new JObject { ["typeId"] = x.Id.GetIdValue(), ["name"] = x.Name }).ToArray();
                    return new JArray(items);
                };

                // All three keys are present in every response; a model without a class gets an
                // empty array, not a missing key.
                return new JObject
                {
                    ["pipeInsulationTypes"] = list(typeof(PipeInsulationType)),
                    ["ductInsulationTypes"] = list(typeof(DuctInsulationType)),
                    ["ductLiningTypes"] = list(typeof(DuctLiningType)),
                };
            });
        }
    }
}
