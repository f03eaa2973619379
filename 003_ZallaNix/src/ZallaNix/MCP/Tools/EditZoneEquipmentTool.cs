/*
 * Creates, edits or deletes a ZoneEquipment element and can move spaces into it, then reads
 * Revit's space-to-equipment map back to report what actually moved. Space ids are parsed before
 * Revit runs, then de-duplicated and resolved as Space elements before the write scope starts, so
 * an unknown id fails before any change. Inside the write scope the equipment is found or created,
 * only the supplied fields are set, and MoveSpaces groups the spaces by their current equipment
 * and moves each group. After the scope, the id held in zoneEqId is used to reread the equipment
 * and build the after snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using LS = ZallaNix.MCP.Tools.LoadShared;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Create, edit or delete a zone equipment, and say which spaces it serves.
    ///
    /// A space joins it with ZoneEquipment.MoveSpaceToEquipment(doc, fromEquipmentIds,
    /// spaceId, toEquipmentId). The source equipment of each space is read right before
    /// the move. Action 'delete' removes the zone equipment.
    /// </summary>
    internal static class EditZoneEquipmentTool
    {
        public static Task<JToken> ExecuteAsync(JObject? args)
        {
            args ??= new JObject();
            string action = (args.Value<string>("action") ?? "").Trim().ToLowerInvariant();
            if (action != "create" && action != "edit" && action != "delete")
                throw new McpException(-32602, "action is required: 'create', 'edit' or 'delete'.");

            // Each entry is read as a long. When assignSpaceIds is absent or not an array, the
            // list is empty and no move is attempted.
            var move = (args["assignSpaceIds"] as JArray)?.Select(x => x.Value<long>()).ToList()
                       ?? new List<long>();

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                // Distinct drops repeated ids, so [7, 7, 9] yields two spaces and requested
                // reports 2.
                var spaces = move.Distinct().Select(id => LS.RequireSpace(doc, id, "assignSpaceIds entry")).ToList();
                // This is set inside the write scope and read after it. It stays invalid only on
                // delete, which returns before the value is used.
                ElementId zoneEqId = ElementId.InvalidElementId;

                var result = McpWriteScope.Write(uiapp, doc, "Edit zone equipment", () =>
                {
                    ZoneEquipment z;
                    JObject? before = null;
                    if (action == "create")
                    {
                        string? name = args.Value<string>("name")?.Trim();
                        if (string.IsNullOrEmpty(name))
                            throw new McpException(-32602, "name is required to create zone equipment.");
                        z = ZoneEquipment.Create(doc, name);
                    }
                    else
                    {
                        // When both keys are sent, zoneEquipmentId wins. On create, name is the
                        // new equipment's name instead.
                        var key = args["zoneEquipmentId"] ?? args["name"]
                            ?? throw new McpException(-32602,
                                "zoneEquipmentId or name picks the zone equipment (describe_load_settings sections ['zone_equipment']).");
                        z = LS.Resolve<ZoneEquipment>(doc, key,
                            args["zoneEquipmentId"] != null ? "zoneEquipmentId" : "name");
                        before = LS.ZoneEquipmentJson(doc, z);
                        if (action == "delete")
                        {
                            doc.Delete(z.Id);
                            return new JObject { ["deleted"] = before };
                        }
                        string? rename = args.Value<string>("newName")?.Trim();
                        if (!string.IsNullOrEmpty(rename)) z.Name = rename!;
                    }

                    // Only keys present in args are written. System links go through Sys, where 0
                    // clears a link and any other id must be an analytical system.
                    using (var zoneEqData = z.GetZoneEquipmentData())
                    {
                        if (args["equipmentType"] != null)
                            zoneEqData.EquipmentType = LS.ParseEnum<ZoneEquipmentHvacType>(args["equipmentType"], "equipmentType");
                        if (args["behavior"] != null)
                            zoneEqData.EquipmentBehavior = LS.ParseEnum<ZoneEquipmentBehavior>(args["behavior"], "behavior");
                        if (args["heatingCoilType"] != null)
                            zoneEqData.HeatingCoilType = LS.ParseEnum<AirHeatingCoilType>(args["heatingCoilType"], "heatingCoilType");
                        if (args["coolingCoilType"] != null)
                            zoneEqData.CoolingCoilType = LS.ParseEnum<AirCoolingCoilType>(args["coolingCoilType"], "coolingCoilType");
                        if (args["airSystemId"] != null) zoneEqData.AirSystemId = Sys(doc, args, "airSystemId");
                        if (args["hotWaterLoopId"] != null) zoneEqData.HotWaterLoopId = Sys(doc, args, "hotWaterLoopId");
                        if (args["chilledWaterLoopId"] != null) zoneEqData.ChilledWaterLoopId = Sys(doc, args, "chilledWaterLoopId");
                        if (args["condenserWaterLoopId"] != null) zoneEqData.CondenserWaterLoopId = Sys(doc, args, "condenserWaterLoopId");
                        if (args["vrfLoopId"] != null) zoneEqData.VRFLoopId = Sys(doc, args, "vrfLoopId");
                    }

                    zoneEqId = z.Id;
                    var changed = new JObject();
                    if (before != null) changed["before"] = before; else changed["created"] = true;
                    if (spaces.Count > 0) changed["move"] = MoveSpaces(doc, z, spaces);
                    return changed;
                });

                // A deleted element cannot be read back, so delete returns only the before
                // snapshot, with no after.
                if (action == "delete") return result;

                var zAfter = doc.GetElement(zoneEqId) as ZoneEquipment;
                // The map is read once, after the write scope returns, and serves both the move
                // check and the after snapshot.
                var byEq = LS.SpacesByEquipment(doc);
                if (spaces.Count > 0)
                {
                    // Read the map back rather than trust the call, and say what did not move.
                    HashSet<long> inIt = byEq.TryGetValue(zAfter!.Id.GetIdValue(), out var got)
                        ? got.Select(x => x.Id.GetIdValue()).ToHashSet()
                        : new HashSet<long>();
                    var notMoved = spaces.Where(x => !inIt.Contains(x.Id.GetIdValue())).Select(x => (object)x.Id.GetIdValue()).ToArray();
                    var moveInfo = (JObject)result["move"]!;
                    // Spaces already in the equipment also appear in the map, so they are not in
                    // notMoved and must be subtracted here. For example, 5 requested, 1 not moved
                    // and 2 already in gives moved = 2.
                    moveInfo["moved"] = spaces.Count - notMoved.Length - ((moveInfo["alreadyInEquipmentSpaceIds"] as JArray)?.Count ?? 0);
                    if (notMoved.Length > 0)
                    {
                        moveInfo["notMovedSpaceIds"] = new JArray(notMoved);
                        moveInfo["note"] = "Revit did not put these spaces in the equipment. Assign them in Revit (select the zone equipment > Edit Spaces).";
                    }
                }
                // When no space maps to the equipment, an empty list is passed in place of a map
                // entry.
                result["after"] = LS.ZoneEquipmentJson(doc, zAfter, byEq.TryGetValue(zAfter!.Id.GetIdValue(), out var sp) ? sp : new List<Space>());
                return result;
            });
        }

        /// <summary>
        /// Put spaces in the equipment. When a space has no analytical space, the energy
        /// model is rebuilt first.
        /// </summary>
        private static JObject MoveSpaces(Document doc, ZoneEquipment z, List<Space> spaces)
        {
            // requested counts the de-duplicated spaces passed in, including those already in this
            // equipment.
            var summary = new JObject { ["requested"] = spaces.Count };

            // analytical maps each Space id value to its analytical space id; the move call below
            // takes these analytical ids, not Space ids.
            var analytical = LS.AnalyticalSpaceIds(doc);
            // A single space missing from the map triggers one full rebuild of the energy model
            // (Final tier, building-element type). The map is then read again.
            if (spaces.Any(s => !analytical.ContainsKey(s.Id.GetIdValue())))
            {
                using (var opts = new EnergyAnalysisDetailModelOptions
                       { Tier = EnergyAnalysisDetailModelTier.Final, EnergyModelType = EnergyModelType.BuildingElement })
                    EnergyAnalysisDetailModel.Create(doc, opts);
                doc.Regenerate();
                analytical = LS.AnalyticalSpaceIds(doc);
                summary["energyModelRebuilt"] = true;
            }

            // Spaces still missing after the rebuild abort the whole request with -32003 before
            // any move is attempted. The message lists at most 20 ids.
            var notAnalytical = spaces.Where(s => !analytical.ContainsKey(s.Id.GetIdValue())).ToList();
            if (notAnalytical.Count > 0)
                throw new McpException(-32003,
                    $"{notAnalytical.Count} space(s) are not in the energy model (ids {string.Join(", ", notAnalytical.Take(20).Select(s => s.Id.GetIdValue()))}), " +
                    "so they cannot go in zone equipment: check they are enclosed and that Energy Settings uses spaces " +
                    "(edit_load_settings op energy_settings analysisMode RoomsOrSpaces, exportCategory spaces). Nothing was changed.",
                    new JObject { ["kind"] = "NotInEnergyModel" });

            var alreadyIn = new JArray();
            var noSource = new List<Space>();
            var byEquipment = new List<(Space Space, ElementId From)>();
            foreach (var space in spaces)
            {
                // fromSet is the equipment set that currently holds the space. When it already
                // contains this equipment, the space is only reported, not moved.
                var fromSet = LS.EquipmentOf(doc, space, analytical);
                if (fromSet != null && fromSet.Contains(z.Id))
                {
                    alreadyIn.Add(space.Id.GetIdValue());
                    continue;
                }
                // The source is the first valid id in that set. With none, the space's HVAC zone
                // id is tried instead, and any exception from reading Zone is swallowed, so the
                // space falls back to having no source.
                ElementId? from = fromSet != null ? fromSet.FirstOrDefault(id => id != null && id != ElementId.InvalidElementId) : null;
                if (from == null)
                {
                    try
                    {
                        from = space.Zone?.Id;
                    }
                    catch
                    {
                    }
                }
                if (from == null) from = ElementId.InvalidElementId;
                // Spaces with no source still join byEquipment under InvalidElementId; noSource
                // only records them for the error message below.
                if (from == ElementId.InvalidElementId) noSource.Add(space);
                byEquipment.Add((space, from));
            }

            // Each call takes one source, so spaces are grouped by it. For example, spaces coming
            // from equipment A, A and B make two calls.
            foreach (var group in byEquipment.GroupBy(m => m.From))
            {
                try
                {
                    ZoneEquipment.MoveSpaceToEquipment(doc,
                        new HashSet<ElementId>(group.Select(m => analytical[m.Space.Id.GetIdValue()])), group.Key, z.Id);
                }
                catch (Exception ex) when (group.Key == ElementId.InvalidElementId && ex is not McpException)
                {
                    // Only failures of the no-source group are rewrapped as -32003 NoSourceZone;
                    // errors from other groups, and McpExceptions, propagate unchanged. noSource
                    // holds exactly that group's spaces, so its count matches the failing call.
                    throw new McpException(-32003,
                        $"Revit would not move {noSource.Count} space(s) that are in no zone equipment and no HVAC zone (ids " +
                        $"{string.Join(", ", noSource.Take(20).Select(s => s.Id.GetIdValue()))}) " +
                        $"into zone equipment: {ex.Message} Nothing was changed.",
                        new JObject { ["kind"] = "NoSourceZone" });
                }
            }

            // The key is set only when some space was already present. The caller reads its count
            // when computing moved.
            if (alreadyIn.Count > 0) summary["alreadyInEquipmentSpaceIds"] = alreadyIn;
            return summary;
        }

        /// <summary>
        /// This makes the same check as the local Sys in EditAnalyticalSystemTool, but takes doc
        /// and args explicitly. Callers invoke it only after finding the key present in args.
        /// </summary>
        private static ElementId Sys(Document doc, JObject args, string key)
        {
            long id = args.Value<long>(key);
            if (id == 0) return ElementId.InvalidElementId;                    // 0 clears the reference
            return doc.GetElement(id.MakeElementId()) is MEPAnalyticalSystem
                ? doc.GetElement(id.MakeElementId())!.Id
                : throw new McpException(-32002, $"{key} {id} is not an analytical system (describe_load_settings sections ['analytical_systems']).",
                    LS.KindNotA(doc, id, "AnalyticalSystem"));
        }
    }
}
