/*
 * Builds the list_duct_types answer inside a Revit dispatcher call. It resolves the target
 * document from the arguments, then collects duct types, optional size lists, mechanical system
 * types and flex duct types, each sorted by name. Reads that can throw are wrapped in empty
 * catches, so an item whose routing preferences or parameters cannot be read still appears, only
 * with fewer fields. Shape strings come from DuctShared, so they match the duct descriptions built
 * there.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using McpSort = ZallaNix.MCP.Tools.McpSort;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// list_duct_types: the duct types with their shape, default flag, preferred junction and
    /// routing fittings; the flex duct types; the mechanical system types; and, with
    /// includeSizes, the document's duct size lists.
    /// </summary>
    internal static class ListDuctTypesTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // The null check runs before dispatch, so a missing request fails without touching
            // Revit. An absent or null includeSizes counts as false.
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.", null);
            bool includeSizes = args.Value<bool?>("includeSizes") ?? false;
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;

                // isDefault is true only for the type whose id equals this document default. When
                // there is no default, no id matches it.
                var defDt = doc.GetDefaultElementTypeId(ElementTypeGroup.DuctType);
                var ductTypes = new JArray();
                foreach (var t in McpSort.ByName(new FilteredElementCollector(doc).OfClass(
                             typeof(DuctType)).Cast<DuctType>(), t => t.Name))
                {
                    var row = new JObject
                    {
                        ["ductTypeId"] = t.Id.GetIdValue(),
                        ["name"] = t.Name,
                        ["shape"] = DuctShared.ShapeName(DuctShared.ShapeOf(t)),
                        ["isDefault"] = defDt != null && t.Id == defDt,
                    };
                    // fittings is created outside the try, so every row carries a fittings object.
                    // If the routing preference manager throws, that object stays empty and
                    // preferredJunction is left out.
                    var fittings = new JObject();
                    try
                    {
                        var rpm = t.RoutingPreferenceManager;
                        // Any junction type other than Tap is reported as "tee".
                        row["preferredJunction"] = rpm.PreferredJunctionType == PreferredJunctionType.Tap ? "tap" : "tee";
                        MepCurveShared.AddRoutingFittings(doc, rpm, fittings);
                    }
                    catch { }
                    row["fittings"] = fittings;
                    ductTypes.Add(row);
                }

                // includeSizes=true: the sizes used in size lists, per duct shape, sorted.
                var sizes = new JObject();
                try
                {
                    // Settings are read only when includeSizes is set. Each key is a shape enum
                    // name in lower case, so a Round key becomes "round". Only sizes flagged
                    // UsedInSizeLists are kept, as nominal diameters in feet sorted ascending,
                    // before SizeList formats them.
                    var settings = includeSizes ? DuctSizeSettings.GetDuctSizeSettings(doc) : null;
                    if (settings != null)
                        foreach (var kv in settings)
                        {
                            var feet = kv.Value.Cast<MEPSize>().Where(s => s.UsedInSizeLists)
                                .Select(s => s.NominalDiameter).OrderBy(x => x).ToList();
                            // If reading the settings throws, sizes stays empty, and with
                            // includeSizes the answer still carries ductSizes as {}.
                            sizes[kv.Key.ToString().ToLowerInvariant()] = MepCurveShared.SizeList(
                                SpecTypeId.DuctSize, feet);
                        }
                }
                catch { }

                var sysTypes = new JArray();
                foreach (var t in McpSort.ByName(new FilteredElementCollector(doc).OfClass(
                             typeof(MechanicalSystemType)).Cast<MechanicalSystemType>(), t => t.Name))
                {
                    string abbr = null;
                    // A missing or empty abbreviation is written as JSON null rather than "".
                    try { abbr = t.get_Parameter(BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM)?.AsString(); } catch { }
                    sysTypes.Add(new JObject
                    {
                        ["systemTypeId"] = t.Id.GetIdValue(),
                        ["name"] = t.Name,
                        ["classification"] = t.SystemClassification.ToString(),
                        ["abbreviation"] = string.IsNullOrEmpty(abbr) ? (JToken)JValue.CreateNull() : abbr,
                    });
                }

                var defFlex = doc.GetDefaultElementTypeId(ElementTypeGroup.FlexDuctType);
                var flexTypes = new JArray();
                foreach (var t in McpSort.ByName(new FilteredElementCollector(doc).OfClass(
                             typeof(FlexDuctType)).Cast<FlexDuctType>(), t => t.Name))
                {
                    string shape = "unknown";
                    // A flex type whose Shape cannot be read keeps the "unknown" shape.
                    try { shape = DuctShared.ShapeName(t.Shape); } catch { }
                    flexTypes.Add(new JObject
                    {
                        ["flexDuctTypeId"] = t.Id.GetIdValue(),
                        ["name"] = t.Name,
                        ["shape"] = shape,
                        ["isDefault"] = defFlex != null && t.Id == defFlex,
                    });
                }

                var res = new JObject
                {
                    ["ductTypeCount"] = ductTypes.Count,
                    ["ductTypes"] = ductTypes,
                    ["flexDuctTypes"] = flexTypes,
                };
                // ductSizes is added only on request, between the flex duct types and the system
                // type fields in key order.
                if (includeSizes) res["ductSizes"] = sizes;
                res["systemTypeCount"] = sysTypes.Count;
                res["mechanicalSystemTypes"] = sysTypes;
                return res;
            });
        }
    }
}
