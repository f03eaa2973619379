/*
 * Caps the open connectors of pipe and duct elements, picked directly or through their systems,
 * inside one write scope. It returns a JSON report listing the caps placed and the elements
 * skipped, each with a reason. Duct-category elements are capped one connector at a time through
 * DuctCapShared, using the caller's cap type when one is given. The remaining pipe-category
 * elements are capped in a single PlumbingUtils.PlaceCapOnOpenEnds call. The new caps are then
 * found again by matching connector positions recorded beforehand. Each attempt runs in its own
 * subtransaction, so a failure rolls back only that attempt and the loop goes on with the next end
 * or element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ZallaNix.MCP.Tools;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// Puts a cap on every open end of these pipes / ducts / fittings.
/// A pipe cap comes from the pipe type's routing preferences (fittings.caps), so a model whose pipe
/// types have no caps gets a hint: edit_mep_settings op routing_preferences, group caps.
/// </summary>
internal static class CapOpenEndsTool
{
    public static Task<JToken> ExecuteAsync(JObject? args)
    {
        // At least one of the two id lists must be non-empty; both may be given together.
        if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
        var ids = ArgParse.ReadIdList(args["elementIds"]);
        var systemIds = ArgParse.ReadIdList(args["systemIds"]);
        if (ids.Count == 0 && systemIds.Count == 0)
            throw new McpException(McpErrorCodes.InvalidParams, "Pass elementIds and/or systemIds.");
        // Only the duct path uses capTypeId. An id that resolves to something other than a
        // FamilySymbol gives null, the same as leaving it out.
        var capTypeId = args.Value<long?>("capTypeId");

        return RevitDispatcher.RunAsync(uiapp =>
        {
            var doc = DocumentTarget.Resolve(uiapp, args).Document;
            return (JToken)McpWriteScope.Write(uiapp, doc, "Cap open ends", () => {
            var targets = MepDiscovery.FromElementsAndSystems(doc, ids, systemIds);
            // Category ids are compared as the long value of each BuiltInCategory, so an element
            // in any other category lands in skipped.
            var capCats = new HashSet<long>(new[] { BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting,
                BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctFitting,
                BuiltInCategory.OST_DuctAccessory }.Select(c => (long)c));
            // This subset sends an element down the duct path; every other accepted category takes
            // the piping path below.
            var ductCats = new HashSet<long>(new[] { BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctFitting,
                BuiltInCategory.OST_DuctAccessory }.Select(c => (long)c));
            var capType = capTypeId.HasValue ? doc.GetElement(new ElementId(capTypeId.Value)) as FamilySymbol : null;

            var capped = new JArray();
            var skipped = new JArray();
            // One element can get several skipped entries (one per failed end) and can also appear
            // in capped when some of its ends succeeded.
            void Skipped(string reason, Element e) => skipped.Add(new JObject
            { ["elementId"] = e.Id.GetIdValue(), ["category"] = e.Category?.Name, ["reason"] = reason });

            foreach (var e in targets)
            {
                if (e.Category == null || !capCats.Contains(e.Category.Id.GetIdValue()))
                { Skipped("not a pipe, duct, or pipe / duct fitting or accessory", e); continue; }

                if (ductCats.Contains(e.Category.Id.GetIdValue()))
                {
                    if (e is Autodesk.Revit.DB.Mechanical.Duct mduct && MepCurveShared.IsPlaceholder(DuctShared.Kind, mduct))
                    { Skipped("a placeholder: convert_duct_placeholders first", e); continue; }
                    // Each open HVAC connector gets its own subtransaction, so a failure on one
                    // end leaves caps already placed on the other ends in place.
                    var freeD = MepConnectivity.Connectors(e, Domain.DomainHvac).Where(MepConnectivity.IsOpen).ToList();
                    if (freeD.Count == 0) { Skipped("no open end", e); continue; }
                    foreach (var con in freeD)
                    {
                        // The origin is read before placement, so the report and the error text
                        // keep the location of the original end.
                        var at = con.Origin;
                        var sub = new SubTransaction(doc);
                        sub.Start();
                        try
                        {
                            var cap = DuctCapShared.CapSymbolFor(doc, e, con, capType);
                            var fitting = DuctCapShared.Place(doc, e, con, cap, out var note);
                            sub.Commit();
                            var o = new JObject { ["elementId"] = e.Id.GetIdValue(), ["capId"] = fitting.Id.GetIdValue(),
                                ["familyName"] = cap.FamilyName, ["typeName"] = cap.Name, ["point"] = McpGeom.Point(at) };
                            if (note != null) o["note"] = note;
                            capped.Add(o);
                        }
                        catch (Exception ex)
                        {
                            // The rollback is wrapped so that an error during rollback cannot
                            // replace the original exception, whose message is recorded.
                            try { sub.RollBack(); } catch { }
                            Skipped($"open end at {JsonConvert.SerializeObject(McpGeom.Point(at))}: Revit could not cap it: " + ex.Message.Trim(), e);
                        }
                    }
                    // Duct elements end here and never reach the piping path.
                    continue;
                }

                if (e is Autodesk.Revit.DB.Plumbing.Pipe pipe3 && MepCurveShared.IsPlaceholder(PipeShared.Kind, pipe3))
                { Skipped("a placeholder: convert_pipe_placeholders first", e); continue; }
                var free = MepConnectivity.Connectors(e, Domain.DomainPiping).Where(MepConnectivity.IsOpen).ToList();
                if (free.Count == 0) { Skipped("no open end", e); continue; }
                var pts = free.Select(c => c.Origin).ToList();   // capture before the cap renumbers things

                // Only pipe curves are checked for cap rules; pipe fittings and accessories go
                // straight to placement. If reading the rule count throws, capRules becomes 1, so
                // placement is tried anyway and any failure is caught below.
                if (e is Autodesk.Revit.DB.Plumbing.Pipe pipe2 && pipe2.PipeType is { } pipeType)
                {
                    int capRules;
                    try { capRules = pipeType.RoutingPreferenceManager.GetNumberOfRules(RoutingPreferenceRuleGroupType.Caps); }
                    catch { capRules = 1; }
                    if (capRules == 0)
                    { Skipped($"pipe type '{pipeType.Name}' (id {pipeType.Id.GetIdValue()}) has no cap rule in its routing preferences. Add one with edit_mep_settings op routing_preferences " +
                        "(group caps, partId a cap family type: list_family_symbols category OST_PipeFitting), then call this again.", e); continue; }
                }

                var st = new SubTransaction(doc);
                st.Start();
                try
                {
                    // A single call caps every open end of the element. Regenerate then makes the
                    // new caps' connections visible to the lookup that follows.
                    PlumbingUtils.PlaceCapOnOpenEnds(doc, e.Id, ElementId.InvalidElementId);
                    doc.Regenerate();
                    var placed = 0;
                    foreach (var pt in pts)
                    {
                        // For each recorded point, the element's nearest connector is taken, and
                        // the first FamilyInstance joined to it counts as the cap. For example, a
                        // pipe whose open ends were at A and B finds one cap at each end. A point
                        // whose connector has no joined family instance is left out of the report.
                        var closest = MepConnectivity.Connectors(e, Domain.DomainPiping).OrderBy(x => x.Origin.DistanceTo(pt)).First();
                        var cap = MepConnectivity.Joined(closest)
                            .Select(r => r.Owner).OfType<FamilyInstance>().FirstOrDefault();
                        if (cap == null) continue;
                        placed++;
                        capped.Add(new JObject { ["elementId"] = e.Id.GetIdValue(), ["capId"] = cap.Id.GetIdValue(),
                            ["familyName"] = cap.Symbol?.FamilyName, ["typeName"] = cap.Symbol?.Name, ["point"] = McpGeom.Point(pt) });
                    }
                    // Throwing here rolls back the subtransaction, and the element is reported
                    // with the routing-preference hint.
                    if (placed == 0) throw new InvalidOperationException("Revit placed no cap.");
                    st.Commit();
                }
                catch (Exception ex)
                {
                    try { st.RollBack(); } catch { }
                    Skipped("Revit could not cap it: " + ex.Message.Trim() +
                        " The cap comes from the pipe type's routing preferences (list_piping_types: fittings.caps); add one with edit_mep_settings op routing_preferences (group caps; list_family_symbols category OST_PipeFitting for a cap family).", e);
                }
            }

            // cappedCount counts cap entries, not elements, so a pipe with both ends capped adds
            // 2.
            return new JObject { ["targetCount"] = targets.Count, ["cappedCount"] = capped.Count, ["caps"] = capped, ["skipped"] = skipped };
            });
        });
    }
}
