/*
 * Implements the MCP tools that list, create and edit Revit HVAC zones. ZoneShared reads a zone's
 * spaces and level without letting exceptions escape, serializes a zone to JSON at standard or
 * complete detail, and resolves an id to a zone or throws a typed error. Each tool validates its
 * JSON arguments first, then resolves the target document inside RevitDispatcher.RunAsync. Create
 * and edit make their changes inside McpWriteScope.Write, call Regenerate, and return the
 * serialized zone. Edit serializes the zone before changing it, so its response holds both the
 * before and after states.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZallaNix.MCP.Tools
{
    internal static class ZoneShared
    {
        public static List<Space> SpacesOf(Zone z)
        {
            var s = new List<Space>();
            // Any exception while walking z.Spaces is swallowed. The spaces gathered up to that
            // point, possibly none, are returned, so serialization is never aborted.
            try { foreach (Space x in z.Spaces) s.Add(x); } catch { }
            return s;
        }

        public static ElementId LevelIdOf(Zone z)
        {
            // Gives InvalidElementId when the parameter is absent or reading it throws. ZoneJson
            // then finds no Level and omits the level fields, and the levelId filter in list_zones
            // does not match.
            try { return z.get_Parameter(BuiltInParameter.ZONE_LEVEL_PARAM)?.AsElementId() ?? ElementId.InvalidElementId; }
            catch { return ElementId.InvalidElementId; }
        }

        /// <summary>
        /// With complete false the result has ids, name, level, spaceCount, the StandardFields
        /// values and a flat spaceIds array. With complete true it drops spaceIds and adds the
        /// default-zone flag, phase name, CompleteFields values and per-space objects with id, name
        /// and number. Create and edit use the complete default.
        /// </summary>
        public static JObject ZoneJson(Document doc, Zone z, bool complete = true)
        {
            var o = new JObject { ["zoneId"] = z.Id.GetIdValue(), ["name"] = z.Name };
            if (doc.GetElement(LevelIdOf(z)) is Level lvl) { o["levelId"] = lvl.Id.GetIdValue(); o["levelName"] = lvl.Name; }
            var spaces = SpacesOf(z);
            o["spaceCount"] = spaces.Count;
            McpUnits.Fields(z, o, StandardFields);
            if (!complete)
            {
                o["spaceIds"] = new JArray(spaces.Select(s => (object)s.Id.GetIdValue()).ToArray());
                return o;                                   // standard detail
            }
            // The two reads are guarded separately, so a throwing property only omits its own key.
            try { o["isDefaultZone"] = z.IsDefaultZone; } catch { }
            try { if (z.Phase != null) o["phaseName"] = z.Phase.Name; } catch { }
            McpUnits.Fields(z, o, CompleteFields);
            o["spaces"] = new JArray(spaces.Select(s => new JObject
            {
                ["spaceId"] = s.Id.GetIdValue(),
                ["name"] = s.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString(),
                ["number"] = s.Number,
            }).ToArray());
            return o;
        }

        public static Zone RequireZone(Document doc, long id)
        {
            // An id that resolves to nothing, or to an element that is not a Zone, fails with code
            // -32002 and kind NotAZone. The message describes what the id actually is.
            if (doc.GetElement(id.MakeElementId()) is Zone z) return z;
            throw new McpException(-32002,
                $"zoneId {id} is not an HVAC zone (got {AnnotationShared.Describe(doc, id)}). See list_zones.",
                new JObject { ["kind"] = "NotAZone" });
        }

        /// <summary>
        /// Key is the JSON property name and Param is the built-in parameter name, passed as a
        /// string to McpUnits.Fields.
        /// </summary>
        public static readonly (string Key, string Param)[] StandardFields = new[]
        {
            ("area", "ZONE_AREA"),
            ("calculatedSupplyAirflow", "ZONE_CALCULATED_SUPPLY_AIRFLOW_PARAM"),
            ("calculatedCoolingLoad", "ZONE_CALCULATED_COOLING_LOAD_PARAM"),
            ("calculatedHeatingLoad", "ZONE_CALCULATED_HEATING_LOAD_PARAM"),
        };

        public static readonly (string Key, string Param)[] CompleteFields = new[]
        {
            ("volume", "ZONE_VOLUME"),
            ("grossArea", "ZONE_AREA_GROSS"),
            ("grossVolume", "ZONE_VOLUME_GROSS"),
            ("serviceType", "ZONE_SERVICE_TYPE_PARAM"),
            ("coolingSetPoint", "ZONE_COOLING_SET_POINT_PARAM"),
            ("heatingSetPoint", "ZONE_HEATING_SET_POINT_PARAM"),
            ("coolingAirTemperature", "ZONE_COOLING_AIR_TEMPERATURE_PARAM"),
            ("heatingAirTemperature", "ZONE_HEATING_AIR_TEMPERATURE_PARAM"),
        };
    }

    /// <summary>
    /// <c>list_zones</c> — zones other than the per-level default zone. Optional
    /// <c>includeDefault</c> adds the per-level catch-all zone; <c>zoneIds</c>, <c>levelId</c> and
    /// <c>nameFilter</c> narrow the view.
    /// </summary>
    internal static class ListZonesTool
    {
        /// <summary>
        /// A zone whose IsDefaultZone read throws counts as non-default, so it is listed even
        /// without includeDefault.
        /// </summary>
        private static bool IsDefault(Zone z) { try { return z.IsDefaultZone; } catch { return false; } }

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            var includeDefault = args.Value<bool?>("includeDefault") ?? false;
            var detail = (args.Value<string>("detail") ?? "standard").Trim().ToLowerInvariant();
            if (detail != "standard" && detail != "complete")
                throw new McpException(McpErrorCodes.InvalidParams, "detail must be 'standard' (default) or 'complete'.");
            long? levelId = args.Value<long?>("levelId");
            var nameFilter = args.Value<string>("nameFilter");
            // An explicit zoneIds list replaces the default-zone test: listed zones are returned
            // even when they are default zones and includeDefault is false. The level and name
            // filters still apply to them. Non-integer entries make Value<long> throw before any
            // Revit work.
            var ids = args["zoneIds"] is JArray zids ? new HashSet<long>(zids.Select(x => x.Value<long>())) : null;
            // Caps how many zones are serialized, not how many are counted. The default is 50.
            int max = ArgParse.ReadMaxResults(args, 50);
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                var zones = new FilteredElementCollector(doc).OfClass(typeof(Zone)).Cast<Zone>()
                    .Where(z => ids != null ? ids.Contains(z.Id.GetIdValue()) : includeDefault || !IsDefault(z))
                    .Where(z => levelId == null || ZoneShared.LevelIdOf(z).GetIdValue() == levelId.Value)
                    .Where(z => string.IsNullOrWhiteSpace(nameFilter) || (z.Name ?? "").IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();
                // count is the full match total before the cap. For example, 120 matches with max
                // 50 give count 120, returned 50 and truncated true. truncated is omitted when
                // everything fits.
                var ordered = McpSort.ByName(zones, z => z.Name ?? "");
                var items = new JArray(ordered.Take(max).Select(z => ZoneShared.ZoneJson(doc, z, detail == "complete")).ToArray());
                var r = new JObject { ["count"] = ordered.Count, ["returned"] = items.Count, ["detail"] = detail, ["zones"] = items };
                if (items.Count < ordered.Count) r["truncated"] = true;
                return r;
            });
        }
    }

    /// <summary>
    /// <c>create_zone</c> — groups the given spaces into one HVAC zone. Level and Phase
    /// follow the first space.
    /// </summary>
    internal static class CreateZoneTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            var ids = ArgParse.RequireElementIds(args, "spaceIds");
            var name = args.Value<string>("name");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                // Distinct drops repeated ids, and every remaining id must be a space or
                // RequireSpace throws before any transaction opens. The first space in this order
                // decides both level and phase.
                var spaces = ids.Distinct().Select(id => SpaceShared.RequireSpace(doc, id, "spaceIds entry")).ToList();
                if (!(doc.GetElement(spaces[0].LevelId) is Level level))
                    throw new McpException(McpErrorCodes.Refused, $"Space {spaces[0].Id.GetIdValue()} has no level.",
                        new JObject { ["kind"] = "NoLevel" });
                Phase phase = null;
                // The phase comes from the first space's ROOM_PHASE parameter. If that is missing,
                // is not a Phase, or the read throws, SpaceShared.LastPhase supplies it.
                try { phase = doc.GetElement(spaces[0].get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId() ?? ElementId.InvalidElementId) as Phase; }
                catch { }
                phase = phase ?? SpaceShared.LastPhase(doc);

                return McpWriteScope.Write(uiapp, doc, "Create zone", () =>
                {
                    // NewZone takes only level and phase, so membership is set afterwards through
                    // a SpaceSet.
                    var zone = doc.Create.NewZone(level, phase);
                    var set = new SpaceSet();
                    foreach (var s in spaces) set.Insert(s);
                    zone.AddSpaces(set);
                    // A blank name leaves the name Revit assigned; otherwise the trimmed name is
                    // applied.
                    if (!string.IsNullOrWhiteSpace(name)) zone.Name = name.Trim();
                    // Regenerates before serializing, so area, airflow and load values are read
                    // after the membership change.
                    doc.Regenerate();
                    return ZoneShared.ZoneJson(doc, zone);
                });
            });
        }
    }

    /// <summary>
    /// <c>edit_zone</c> — add/remove spaces on a zone and/or rename it. One transaction.
    /// </summary>
    internal static class EditZoneTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            // zoneId is mandatory, and both space lists default to empty. At least one of
            // addSpaceIds, removeSpaceIds or a non-blank name is required, and this is checked
            // before Revit is touched.
            var zoneId = args.Value<long?>("zoneId") ?? throw new McpException(McpErrorCodes.InvalidParams, "zoneId is required.");
            var add = args["addSpaceIds"] is JArray a ? a.Select(x => x.Value<long>()).ToList() : new List<long>();
            var remove = args["removeSpaceIds"] is JArray r ? r.Select(x => x.Value<long>()).ToList() : new List<long>();
            var name = args.Value<string>("name");
            if (add.Count == 0 && remove.Count == 0 && string.IsNullOrWhiteSpace(name))
                throw new McpException(McpErrorCodes.InvalidParams, "Nothing to change: pass addSpaceIds, removeSpaceIds and/or name.");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                var zone = ZoneShared.RequireZone(doc, zoneId);
                // Every add and remove id is resolved before the write scope starts, so one bad id
                // fails the whole request with nothing changed.
                var addSpaces = add.Distinct().Select(id => SpaceShared.RequireSpace(doc, id, "addSpaceIds entry")).ToList();
                var removeSpaces = remove.Distinct().Select(id => SpaceShared.RequireSpace(doc, id, "removeSpaceIds entry")).ToList();
                return McpWriteScope.Write(uiapp, doc, "Edit zone", () =>
                {
                    // Captured inside the write scope but before any change, so it shows the zone
                    // as it was before this edit.
                    var before = ZoneShared.ZoneJson(doc, zone);
                    // Removal runs before addition, so an id in both lists is removed and then
                    // added back.
                    if (removeSpaces.Count > 0)
                    {
                        var set = new SpaceSet();
                        foreach (var s in removeSpaces) set.Insert(s);
                        zone.RemoveSpaces(set);
                    }
                    if (addSpaces.Count > 0)
                    {
                        var set = new SpaceSet();
                        foreach (var s in addSpaces) set.Insert(s);
                        zone.AddSpaces(set);
                    }
                    // As in create_zone, a non-blank name is trimmed and applied after the
                    // membership changes, within the same transaction.
                    if (!string.IsNullOrWhiteSpace(name)) zone.Name = name.Trim();
                    doc.Regenerate();
                    return new JObject { ["before"] = before, ["after"] = ZoneShared.ZoneJson(doc, zone) };
                });
            });
        }
    }
}
