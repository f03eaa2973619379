/*
 * Creates, edits or deletes an MEP analytical system inside one write scope on Revit's thread,
 * then reports its state. Create needs a name and a domain, limited to AirSystem or WaterLoop.
 * Edit and delete find an existing system by analyticalSystemId or name and take a snapshot of it
 * first. After a create or edit, only the arguments present are applied to the domain's data
 * object. The document is then regenerated, and the reply holds either before or created, plus
 * after, and a warning for air systems. Loop links go through the local Sys check, where 0 clears
 * a link.
 */
using System;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using LS = ZallaNix.MCP.Tools.LoadShared;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Create, edit or delete an analytical system (an air system or a water loop),
    /// which zone equipment can reference.
    /// </summary>
    internal static class EditAnalyticalSystemTool
    {
        public static Task<JToken> ExecuteAsync(JObject? args)
        {
            args ??= new JObject();
            // A missing action becomes an empty string, so it fails the check below with the same
            // error as an unknown one. Case and surrounding spaces are ignored, so ' Edit ' is
            // accepted.
            string action = (args.Value<string>("action") ?? "").Trim().ToLowerInvariant();
            if (action != "create" && action != "edit" && action != "delete")
                throw new McpException(-32602, "action is required: 'create', 'edit' or 'delete'.");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                return McpWriteScope.Write(uiapp, doc, "Edit analytical system", () =>
                {
                    MEPAnalyticalSystem sys;
                    JObject? before = null;

                    if (action == "create")
                    {
                        string? name = args.Value<string>("name")?.Trim();
                        if (string.IsNullOrEmpty(name))
                            throw new McpException(-32602, "name is required to create an analytical system.");
                        // The throw fires only when the domain key is absent. ParseEnum then turns
                        // the value into the enum, and the next check narrows it to the two
                        // domains this tool handles.
                        var domain = LS.ParseEnum<AnalyticalSystemDomain>(args["domain"]
                            ?? throw new McpException(-32602, "domain is required: AirSystem or WaterLoop."), "domain");
                        if (domain != AnalyticalSystemDomain.AirSystem && domain != AnalyticalSystemDomain.WaterLoop)
                            throw new McpException(-32602, "domain: AirSystem or WaterLoop.");
                        sys = MEPAnalyticalSystem.Create(doc, domain, name);
                    }
                    else
                    {
                        // When both keys are sent, analyticalSystemId wins and name is ignored.
                        // The label passed to Resolve names whichever argument supplied the key.
                        // Here name finds an existing system, while on create it is the new
                        // system's name.
                        var key = args["analyticalSystemId"] ?? args["name"]
                            ?? throw new McpException(-32602,
                                "analyticalSystemId or name picks the analytical system (describe_load_settings sections ['analytical_systems']).");
                        sys = LS.Resolve<MEPAnalyticalSystem>(doc, key,
                            args["analyticalSystemId"] != null ? "analyticalSystemId" : "name");
                        // The snapshot is taken before any change, so delete can return the
                        // removed system's data and edit can show it as before.
                        before = LS.AnalyticalSystemJson(doc, sys);
                        if (action == "delete")
                        {
                            doc.Delete(sys.Id);
                            return new JObject { ["deleted"] = before };
                        }
                        string? rename = args.Value<string>("newName")?.Trim();
                        if (!string.IsNullOrEmpty(rename)) sys.Name = rename!;
                    }

                    // This branches on the system's own domain, not on an argument, so on edit the
                    // settable fields follow what the system already is. Keys meant for the other
                    // domain are ignored.
                    if (sys.AnalyticalSystemDomain == AnalyticalSystemDomain.AirSystem)
                    {
                        using (var data = sys.GetAirSystemData())
                        {
                            if (args["fanType"] != null) data.AirFanType = LS.ParseEnum<AirFanType>(args["fanType"], "fanType");
                            if (args["coolingCoilType"] != null) data.CoolingCoilType = LS.ParseEnum<AirCoolingCoilType>(args["coolingCoilType"], "coolingCoilType");
                            if (args["heatingCoilType"] != null) data.HeatingCoilType = LS.ParseEnum<AirHeatingCoilType>(args["heatingCoilType"], "heatingCoilType");
                            if (args["preheatCoilType"] != null) data.PreheatCoilType = LS.ParseEnum<AirHeatingCoilType>(args["preheatCoilType"], "preheatCoilType");
                            if (args["heatExchangerType"] != null) data.HeatExchangerType = LS.ParseEnum<AirHeatExchangerType>(args["heatExchangerType"], "heatExchangerType");
                            // Sys checks that the id belongs to an analytical system; a value of 0
                            // unlinks the loop.
                            if (args["chilledWaterLoopId"] != null) data.ChilledWaterLoopId = Sys("chilledWaterLoopId");
                            if (args["heatingHotWaterLoopId"] != null) data.HeatingHotWaterLoopId = Sys("heatingHotWaterLoopId");
                            if (args["preheatHotWaterLoopId"] != null) data.PreheatHotWaterLoopId = Sys("preheatHotWaterLoopId");
                        }
                    }
                    else
                    {
                        using (var data = sys.GetWaterLoopData())
                        {
                            if (args["loopType"] != null) data.WaterLoopType = LS.ParseEnum<WaterLoopType>(args["loopType"], "loopType");
                            if (args["chillerType"] != null) data.ChillerType = LS.ParseEnum<WaterChillerType>(args["chillerType"], "chillerType");
                            if (args["condenserWaterLoopId"] != null) data.CondenserWaterLoopId = Sys("condenserWaterLoopId");
                        }
                    }

                    // Regenerate runs before the after snapshot so that the returned JSON reflects
                    // the changes just applied.
                    doc.Regenerate();
                    var changed = new JObject();
                    if (before != null) changed["before"] = before; else changed["created"] = true;
                    changed["after"] = LS.AnalyticalSystemJson(doc, sys);
                    // The warning is added on every create or edit of an air system, not only when
                    // some argument touched it.
                    if (sys.AnalyticalSystemDomain == AnalyticalSystemDomain.AirSystem)
                        changed["warning"] = "Revit's API cannot give an analytical air system an availability schedule, and Systems Analysis fails in OpenStudio's gbxml_hvac_import step " +
                                             "(setAvailabilitySchedule) while one made here is in the model, connected to zone equipment or not (live, Revit 2025; it has no schedule parameter either). Delete it (action 'delete') " +
                                             "before run_load_analysis engine 'systems'.";
                    return changed;
                });

                // This local function captures doc and args. Value<long> is read only after the
                // caller has checked that the key is present. Any nonzero id must resolve to an
                // MEPAnalyticalSystem, or a -32002 error is raised that carries the kind of
                // element actually found.
                ElementId Sys(string key)
                {
                    var v = args!.Value<long>(key);
                    if (v == 0) return ElementId.InvalidElementId;
                    return doc.GetElement(v.MakeElementId()) is MEPAnalyticalSystem
                        ? doc.GetElement(v.MakeElementId()).Id
                        : throw new McpException(-32002,
                            $"{key} {v} is not an analytical system (describe_load_settings sections ['analytical_systems']).",
                            LS.KindNotA(doc, v, "AnalyticalSystem"));
                }
            });
        }
    }
}
