/*
 * Lists every fluid type in the resolved document, ordered by name through McpSort.ByName, with
 * each one serialized by FluidShared.FluidJson.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class ListFluidTypesTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(-32602, "request is required.");
            // includeTemperatures defaults to true. When false, only the temperatures array is
            // removed, so temperatureCount still reports how many rows each fluid has.
            bool temps = args.Value<bool?>("includeTemperatures") ?? true;

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;

                var fluids = new JArray();
                foreach (var f in McpSort.ByName(
                             new FilteredElementCollector(doc).OfClass(typeof(FluidType)).Cast<FluidType>(),
                             x => x.Name))
                {
                    var j = FluidShared.FluidJson(doc, f);
                    if (!temps) j.Remove("temperatures");
                    fluids.Add(j);
                }

                return new JObject { ["count"] = fluids.Count, ["fluidTypes"] = fluids };
            });
        }
    }
}
