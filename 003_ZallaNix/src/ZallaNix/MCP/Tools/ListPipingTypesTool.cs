/*
 * Answers an MCP tool call by reading piping types from the Revit document chosen by the request
 * arguments and returning them as one JSON object. Inside a single RevitDispatcher.RunAsync
 * callback it builds three arrays in turn. First come pipe types with their sizes, routing
 * segments and fittings, then piping system types, then flex pipe types. PipeShared and
 * MepCurveShared supply the size list and the fitting entries. Each collection is passed through
 * McpSort.ByName, keyed on Name, before its JSON is built.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using ZallaNix.MCP;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Lists the document's pipe types, flex pipe types and piping system types, with each
    /// pipe type's available nominal sizes, its routing preference segments and fittings,
    /// and which pipe and flex pipe types are the document's defaults.
    /// </summary>
    internal static class ListPipingTypesTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A null argument object is rejected with JSON-RPC code -32602 (invalid params) before
            // any work is queued for Revit.
            if (args == null) throw new McpException(-32602, "request is required.");
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                // The document comes from DocumentTarget.Resolve with the same args, so every
                // query below runs against that one document.
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                // Read once before the loop, and each pipe type is compared against it to set
                // isDefault; a null id leaves every entry false.
                ElementId defaultId = doc.GetDefaultElementTypeId(ElementTypeGroup.PipeType);

                JArray pipeTypes = new JArray();
                foreach (PipeType t in McpSort.ByName(
                    new FilteredElementCollector(doc).OfClass(typeof(PipeType)).Cast<PipeType>(), x => x.Name))
                {
                    JObject o = new JObject
                    {
                        ["pipeTypeId"] = t.Id.GetIdValue(),
                        ["name"] = t.Name,
                        ["isDefault"] = defaultId != null && t.Id == defaultId
                    };
                    var sizes = PipeShared.AvailableSizes(doc, t);
                    // Only the nominal diameter of each available size is passed on, formatted by
                    // MepCurveShared.SizeList under the pipe size spec.
                    o["sizes"] = MepCurveShared.SizeList(SpecTypeId.PipeSize, sizes.Select(s => s.NominalDiameter));
                    JArray segs = new JArray();
                    JObject fittings = new JObject();
                    // Any exception while reading routing preferences is swallowed, so one type
                    // cannot fail the whole listing. The entry keeps whatever segments and
                    // fittings were added before the throw, and preferredJunction may be absent.
                    try
                    {
                        RoutingPreferenceManager mgr = t.RoutingPreferenceManager;
                        // Any junction type other than Tap is reported as tee.
                        o["preferredJunction"] = mgr.PreferredJunctionType == PreferredJunctionType.Tap ? "tap" : "tee";
                        int n = mgr.GetNumberOfRules(RoutingPreferenceRuleGroupType.Segments);
                        for (int i = 0; i < n; i++)
                        {
                            // A rule whose part id does not resolve to a Segment element is
                            // skipped, so segments can hold fewer entries than the rule count.
                            if (doc.GetElement(
                                mgr.GetRule(RoutingPreferenceRuleGroupType.Segments, i).MEPPartId) is Segment seg)
                                segs.Add(new JObject { ["segmentId"] = seg.Id.GetIdValue(), ["name"] = seg.Name });
                        }
                        MepCurveShared.AddRoutingFittings(doc, mgr, fittings);
                    }
                    catch { }
                    o["segments"] = segs;
                    o["fittings"] = fittings;
                    pipeTypes.Add(o);
                }

                JArray systemTypes = new JArray();
                foreach (PipingSystemType t in McpSort.ByName(
                    new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).Cast<PipingSystemType>(),
                    x => x.Name))
                {
                    string abbrev = null;
                    try
                    {
                        abbrev = t.get_Parameter(BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM)?.AsString();
                    }
                    catch { }
                    systemTypes.Add(new JObject
                    {
                        ["systemTypeId"] = t.Id.GetIdValue(),
                        ["name"] = t.Name,
                        ["classification"] = t.SystemClassification.ToString(),
                        ["abbreviation"] = string.IsNullOrEmpty(abbrev) ? (JToken)JValue.CreateNull() : abbrev
                    });
                }

                ElementId flexDefaultId = doc.GetDefaultElementTypeId(ElementTypeGroup.FlexPipeType);
                JArray flexTypes = new JArray();
                foreach (FlexPipeType t in McpSort.ByName(
                    new FilteredElementCollector(doc).OfClass(typeof(FlexPipeType)).Cast<FlexPipeType>(), x => x.Name))
                    flexTypes.Add(new JObject
                    {
                        ["flexPipeTypeId"] = t.Id.GetIdValue(),
                        ["name"] = t.Name,
                        ["isDefault"] = flexDefaultId != null && t.Id == flexDefaultId
                    });
                // Counts are given only for pipe types and system types; flex types are listed
                // without a count.
                return new JObject
                {
                    ["pipeTypeCount"] = pipeTypes.Count,
                    ["pipeTypes"] = pipeTypes,
                    ["flexPipeTypes"] = flexTypes,
                    ["systemTypeCount"] = systemTypes.Count,
                    ["pipingSystemTypes"] = systemTypes
                };
            });
        }
    }
}
