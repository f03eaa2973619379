/*
 * Turns JSON tool arguments into Revit walls, floors and ceilings, edits existing walls in place,
 * and cuts one straight wall into two. Each public entry point reads its array or ids and resolves
 * levels and element types through ResolveLevel and ResolveType, where a per-item value wins over
 * the call's top-level defaults. It then makes its changes inside McpWriteScope.Write, under one
 * named transaction label. Wall creation and wall edits share ApplyWallSettings for heights,
 * offsets and location line, and both report through WallJson after a Regenerate, so geometry
 * reads back settled. Argument errors raise McpException with -32602 and a kind tag, and most
 * refusals from the model side use -32003.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Architectural-shell operations: creating walls, floors and ceilings, editing walls, and splitting a straight wall in two.
    /// </summary>
    internal static class ArchitectureOps
    {
        // Resolves a level: the call's own key, else the defaults' key, else (when required) the active plan's level.
        private static Level ResolveLevel(Document doc, JObject o, JObject defaults, string key = "levelId", bool required = true)
        {
            // A null JObject on either side reads as absent, so a call with null defaults simply
            // yields no id from them. A call value of 12 wins over a defaults value of 34.
            long? id = (long?)o?[key] ?? (long?)defaults?[key];
            if (id.HasValue)
            {
                // An id that resolves to nothing and an id of a non-level element both get the
                // same NotALevel error.
                if (!(doc.GetElement(DmExtensions.MakeElementId(id.Value)) is Level lv))
                    throw new McpException(-32602, key + " " + id + " is not a level (list_levels).",
                        new JObject { ["kind"] = "NotALevel" });
                return lv;
            }
            // Optional lookups (top levels, edit re-levels) stop here with null, before the
            // active-view fallback, so an optional level never comes from the view.
            if (!required) return null;
            // Only a plan view with an associated level can supply the default; any other active
            // view falls through to the LevelRequired error.
            if (doc.ActiveView is ViewPlan plan && plan.GenLevel != null) return plan.GenLevel;
            throw new McpException(-32602, key + " is required (list_levels): the active view is not a plan with a level to default to.",
                new JObject { ["kind"] = "LevelRequired" });
        }

        // Resolves a type: the call's id, else its name, else the default (document default, else the first the project has).
        private static T ResolveType<T>(Document doc, JObject o, JObject defaults, string idKey, string nameKey,
            ElementTypeGroup group, string what) where T : ElementType
        {
            // A name given in the call blocks the defaults' id. With o {wallType:"A"} and defaults
            // {wallTypeId:7}, id stays null and the name path runs, so a per-item name beats a
            // call-wide id. An id given in the call is still read first, even if a name is also
            // given.
            long? id = (long?)o?[idKey] ?? (string.IsNullOrWhiteSpace((string)o?[nameKey]) ? (long?)defaults?[idKey] : null);
            // The name falls back to the defaults' name on its own, so a defaults name applies
            // when the call gives neither id nor name and the defaults give no id.
            string name = (string)o?[nameKey] ?? (string)defaults?[nameKey];
            if (id.HasValue)
            {
                // The `is T` test rejects an id of a different element class, e.g. a floor type id
                // passed as wallTypeId.
                if (!(doc.GetElement(DmExtensions.MakeElementId(id.Value)) is T got))
                    throw new McpException(-32602, idKey + " " + id + " is not a " + what + " type.",
                        new JObject { ["kind"] = "WrongType" });
                return got;
            }
            // Collected only when no id settled the type; the one list serves both the name match
            // and the last-resort first type.
            List<T> types = new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();
            if (!string.IsNullOrWhiteSpace(name))
            {
                // Matching trims the request and ignores case, so ' generic - 200mm ' finds
                // 'Generic - 200mm'. If several types share a name, the first in collector order
                // wins.
                T found = types.FirstOrDefault(t => string.Equals(t.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
                if (found != null) return found;
                // The error lists at most 40 type names to keep the message bounded.
                throw new McpException(-32602, "No " + what + " type is named '" + name + "'. Types: " + string.Join(", ", types.Select(t => t.Name).Take(40)) + ".",
                    new JObject { ["kind"] = "TypeNotFound" });
            }
            // With no id and no name, the document's default type for the group is used when it
            // exists and is of the requested class.
            ElementId default_ = doc.GetDefaultElementTypeId(group);
            if (default_ != null && default_ != ElementId.InvalidElementId && doc.GetElement(default_) is T def) return def;
            // The last resort is the first type the collector returns; only a project with no type
            // of this class at all raises NoType.
            T first = types.FirstOrDefault();
            if (first == null) throw new McpException(-32003, "The project has no " + what + " type to use.",
                new JObject { ["kind"] = "NoType" });
            return first;
        }

        // Points [{x, y}, …] in the document's length unit: two or more for walls, three or more for a floor/ceiling boundary.
        private static List<XYZ> ReadPoints(JToken tok, string name, int min)
        {
            // A non-array token and a too-short array get the same message. min is 2 for wall
            // chains and 3 for boundary loops.
            if (!(tok is JArray ja) || ja.Count < min)
                throw new McpException(-32602, name + " needs at least " + min + " points [{x, y}, …] in the document's length unit.", null);
            List<XYZ> outPts = new List<XYZ>();
            // Each point is read with z allowed and defaulting to 0. Callers replace z with a
            // level elevation later, so a given z does not affect placement.
            for (int i = 0; i < ja.Count; i++)
                outPts.Add(ArgParse.ReadPoint(ja[i], name + "[" + i + "]", required: true, defaultZ: 0, allowZ: true));
            return outPts;
        }

        // One CLOSED loop, counter- or clockwise as given: repeated last point dropped, each edge >= 1/256 ft.
        private static CurveLoop Loop(List<XYZ> pts, double z, string name)
        {
            // Only a list of more than three points loses a repeated closing point, so a square
            // given as five points with the first repeated becomes four corners. Three points
            // whose first and last match are kept and then fail the edge check below.
            if (pts.Count > 3 && pts[0].IsAlmostEqualTo(pts[pts.Count - 1])) pts = pts.Take(pts.Count - 1).ToList();
            if (pts.Count < 3) throw new McpException(-32602, name + " needs at least 3 distinct corners.", null);
            CurveLoop loop = new CurveLoop();
            for (int i = 0; i < pts.Count; i++)
            {
                // The modulo closes the loop: for four corners the last edge runs from corner 3
                // back to corner 0. Every corner is flattened onto the given elevation z.
                XYZ a = new XYZ(pts[i].X, pts[i].Y, z), b = new XYZ(pts[(i + 1) % pts.Count].X, pts[(i + 1) % pts.Count].Y, z);
                // Edges shorter than 1/256 ft are refused with the indices of both corners, e.g.
                // corners 3 and 0 when the closing edge repeats the start.
                if (a.DistanceTo(b) < 1.0 / 256.0) throw new McpException(-32602, name + ": corners " + i + " and " + ((i + 1) % pts.Count) + " are the same point.",
                    new JObject { ["kind"] = "ZeroLengthEdge" });
                loop.Append(Line.CreateBound(a, b));
            }
            return loop;
        }

        private static List<CurveLoop> Loops(JObject o, double z, string where)
        {
            // The boundary is always loop 0 and each opening follows in order, which is why the
            // caller reports openingCount as loops.Count - 1.
            List<CurveLoop> loops = new List<CurveLoop> { Loop(ReadPoints(o["boundary"], where + ".boundary", 3), z, where + ".boundary") };
            // openings is optional; a value that is not an array is ignored rather than rejected.
            if (o["openings"] is JArray holes)
                for (int h = 0; h < holes.Count; h++) loops.Add(Loop(ReadPoints(holes[h], where + ".openings[" + h + "]", 3), z, where + ".openings[" + h + "]"));
            return loops;
        }

        /// <summary>
        /// A name's index in this array is the integer written to the wall's location-line
        /// parameter, so the order must not change. Matching against it ignores case.
        /// </summary>
        private static readonly string[] LocationLines = { "WallCenterline", "CoreCenterline", "FinishFaceExterior", "FinishFaceInterior", "CoreFaceExterior", "CoreFaceInterior" };

        /// <summary>
        /// Builds the reported shape of a wall: id, type name, location-line ends and length, base
        /// level, offsets, heights, width and orientation. Callers Regenerate before calling it so
        /// the values reflect pending changes.
        /// </summary>
        private static JObject WallJson(Document doc, Wall w)
        {
            JObject o = new JObject
            {
                ["wallId"] = w.Id.GetIdValue(),
                ["wallType"] = w.WallType?.Name
            };
            // Only walls with a curve location report start, end and length; for other walls these
            // keys are left out.
            if (w.Location is LocationCurve lc)
            {
                o["start"] = McpGeom.Point(lc.Curve.GetEndPoint(0));
                o["end"] = McpGeom.Point(lc.Curve.GetEndPoint(1));
                o["length"] = McpGeom.Len(lc.Curve.Length);
            }
            o["levelId"] = w.LevelId.GetIdValue();
            // Each try block swallows a missing parameter or a failed read, so one unreadable
            // value drops only its own keys and not the whole report.
            try
            {
                o["baseOffset"] = McpGeom.Len(w.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble());
            }
            catch { }
            try
            {
                // Unconnected walls have no top level: WALL_HEIGHT_TYPE is InvalidElementId and the height lives on the unconnected-height
                // parameter instead.
                ElementId top = w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId();
                // topLevelId is written as JSON null for an unconnected wall, so clients can tell
                // it apart from a missing key.
                o["topLevelId"] = (top != null && top != ElementId.InvalidElementId) ? (JToken)top.GetIdValue() : JValue.CreateNull();
                // If a read here throws, the keys after it in this block are skipped, while keys
                // already set stay.
                o["topOffset"] = McpGeom.Len(w.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).AsDouble());
                o["unconnectedHeight"] = McpGeom.Len(w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble());
            }
            catch { }
            // Width is read in its own try, so a failure leaves out only this key.
            try { o["width"] = McpGeom.Len(w.Width); } catch { }
            o["orientation"] = McpGeom.Direction(w.Orientation);
            return o;
        }

        // The knobs wall creation and edit_model_geometry entityType=wall share: top level (or an unconnected height), base/top offsets,
        // location line and room bounding.
        private static void ApplyWallSettings(Document doc, Wall w, JObject o, JObject defaults)
        {
            // Every setting reads the per-call value first and the defaults second. Edits pass
            // null defaults, so an edit changes only what it names.
            double? baseOffset = ArgParse.ReadNamedLength(o, "baseOffset") ?? ArgParse.ReadNamedLength(defaults, "baseOffset");
            if (baseOffset.HasValue) w.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).Set(baseOffset.Value);

            Level top = ResolveLevel(doc, o, null, "topLevelId", required: false); // unconnected if neither topLevelId nor (defaults) top
            // This is only the call's own height; the defaults' height is considered below, and
            // only when the call gave no top level.
            double? height = ArgParse.ReadNamedLength(o, "height");
            // Refused before the top constraint or the height is touched.
            if (top != null && height.HasValue) throw new McpException(-32602, "Pass height (an unconnected wall) or topLevelId, not both.",
                new JObject { ["kind"] = "ConflictingArguments" });
            // No top level and no explicit height in THIS call: fall back to the defaults' top level and height.
            Level moveTop = top ?? (height.HasValue ? null : ResolveLevel(doc, defaults, null, "topLevelId", required: false));
            // newHeight takes the call's height, or the defaults' height only when the call gave
            // no top level. Example: with defaults {topLevelId:L2}, an item with height 9 gives
            // moveTop null and newHeight 9, an unconnected wall; an item with neither takes L2
            // from the defaults.
            double? newHeight = height ?? (top == null ? ArgParse.ReadNamedLength(defaults, "height") : null);
            // Setting the height-type parameter to a level constrains the wall's top to that
            // level.
            if (moveTop != null) w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Set(moveTop.Id);
            // A height given in this call also suppresses the defaults' topOffset, since an
            // unconnected wall takes height instead of a top offset.
            double? topOffset = ArgParse.ReadNamedLength(o, "topOffset") ?? (height.HasValue ? null : ArgParse.ReadNamedLength(defaults, "topOffset"));
            if (topOffset.HasValue)
            {
                // The check reads the wall as it is now, so an edit that passes only topOffset is
                // accepted for a wall already attached to a top level.
                if (moveTop == null && w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).AsElementId() == ElementId.InvalidElementId)
                    throw new McpException(-32602, "topOffset needs a top level (topLevelId); an unconnected wall takes height instead.",
                        new JObject { ["kind"] = "TopOffsetNeedsTopLevel" });
                w.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).Set(topOffset.Value);
            }
            if (newHeight.HasValue)
            {
                // Here this is reachable only when the defaults supply both a top level and a
                // height and the call gives neither.
                if (moveTop != null) throw new McpException(-32602, "Pass height (an unconnected wall) or topLevelId, not both.",
                    new JObject { ["kind"] = "ConflictingArguments" });
                // Zero and negative heights are refused.
                if (newHeight.Value <= 0) throw new McpException(-32602, "height must be greater than 0.", null);
                // Clearing the top constraint first makes the wall unconnected, so the user-height
                // parameter set next is the one that governs.
                w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Set(ElementId.InvalidElementId);
                w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).Set(newHeight.Value);
            }
            // ToString lets a non-string token reach the name match, where it fails with the list
            // of accepted names.
            string loc = (o?["locationLine"] ?? defaults?["locationLine"])?.ToString();
            if (!string.IsNullOrEmpty(loc))
            {
                int v = Array.FindIndex(LocationLines, s => s.Equals(loc, StringComparison.OrdinalIgnoreCase));
                if (v < 0) throw new McpException(-32602, "locationLine '" + loc + "' is not one of " + string.Join(", ", LocationLines) + ".", null);
                w.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM).Set(v);
            }
            // roomBounding has no defaults fallback; true stores 1 and false stores 0.
            if (o?["roomBounding"] != null) w.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING).Set(o.Value<bool>("roomBounding") ? 1 : 0);
        }

        // ---- Walls ----

        public static JToken Walls(UIApplication uiapp, Document doc, JObject args)
        {
            // The array is read before the write scope opens.
            JArray items = OpArgs.RequireArray(args, "walls");
            return McpWriteScope.Write(uiapp, doc, "Create walls (MCP)", delegate
            {
                JArray created = new JArray();
                // Each item is one chain. Items run in order, and an error in any item raises out
                // of the scope.
                for (int i = 0; i < items.Count; i++)
                {
                    if (!(items[i] is JObject o))
                        throw new McpException(-32602, "walls[" + i + "] must be an object.", null);
                    // Level and type come from the item, then from the call's top-level args,
                    // which act as defaults for every chain.
                    Level level = ResolveLevel(doc, o, args);
                    WallType type = ResolveType<WallType>(doc, o, args, "wallTypeId", "wallType", ElementTypeGroup.WallType, "wall");
                    List<XYZ> pts = ReadPoints(o["points"], "walls[" + i + "].points", 2);
                    // closed is read per item only, unlike structural, which also falls back to
                    // the call.
                    bool closed = o.Value<bool?>("closed") ?? false;
                    if (closed && pts.Count < 3) throw new McpException(-32602, "walls[" + i + "]: a closed chain needs at least 3 points.", null);
                    bool structural = o.Value<bool?>("structural") ?? args.Value<bool?>("structural") ?? false;
                    bool flip = o.Value<bool?>("flip") ?? false;
                    // Segment count: an open chain of 4 points makes 3 walls; closed, the same
                    // points make 4, the last running from point 3 back to point 0.
                    int n = closed ? pts.Count : pts.Count - 1;
                    List<Wall> made = new List<Wall>();
                    for (int s = 0; s < n; s++)
                    {
                        // Both ends sit at the level's elevation; vertical placement comes from
                        // the base offset and height, not from point z.
                        XYZ a = new XYZ(pts[s].X, pts[s].Y, level.Elevation), b = new XYZ(pts[(s + 1) % pts.Count].X, pts[(s + 1) % pts.Count].Y, level.Elevation);
                        // Segments under 0.01 ft are refused with both point indices.
                        if (a.DistanceTo(b) < 0.01) throw new McpException(-32602, "walls[" + i + "]: points " + s + " and " + ((s + 1) % pts.Count) + " are the same point.",
                            new JObject { ["kind"] = "ZeroLengthWall" });
                        // Each segment is created 10 ft high (Revit's internal feet) with a zero
                        // base offset. That height stays unless ApplyWallSettings then sets a top
                        // level or height.
                        Wall w = Wall.Create(doc, Line.CreateBound(a, b), type.Id, level.Id, 10.0, 0.0, flip, structural);
                        ApplyWallSettings(doc, w, o, args);
                        made.Add(w);
                    }
                    doc.Regenerate(); // so the walls read back with their final geometry
                    foreach (Wall w in made)
                    {
                        // chain records which input item produced the wall, so clients can group
                        // the segments of one chain.
                        JObject r = WallJson(doc, w); r["chain"] = i;
                        created.Add(r);
                    }
                }
                return new JObject
                {
                    ["createdCount"] = created.Count,
                    ["walls"] = created,
                    ["note"] = "Walls drawn as a chain join at their shared corners as Revit's Wall tool joins them. Points are the wall's location line (locationLine, default the type's). Doors and windows go in with insert_family_instance (hostElementId = the wall)."
                };
            });
        }

        // ---- Floors and ceilings ----

        public static JToken Floors(UIApplication uiapp, Document doc, JObject args, bool ceiling)
        {
            // key serves as the args array name, the error prefix and the result array name.
            string key = ceiling ? "ceilings" : "floors";
            JArray items = OpArgs.RequireArray(args, key);
            return McpWriteScope.Write(uiapp, doc, ceiling ? "Create ceilings (MCP)" : "Create floors (MCP)", delegate
            {
                JArray created = new JArray();
                for (int i = 0; i < items.Count; i++)
                {
                    if (!(items[i] is JObject o))
                        throw new McpException(-32602, key + "[" + i + "] must be an object.", null);
                    Level level = ResolveLevel(doc, o, args);
                    // The boundary and openings are flattened to the level's elevation; the
                    // vertical position is set afterwards through heightOffset.
                    List<CurveLoop> loops = Loops(o, level.Elevation, key + "[" + i + "]");
                    // heightOffset falls back to the call-wide value; when neither is set, the
                    // element keeps the offset it was created with.
                    double? heightOffset = ArgParse.ReadNamedLength(o, "heightOffset") ?? ArgParse.ReadNamedLength(args, "heightOffset");
                    Element made;
                    if (ceiling)
                    {
                        CeilingType type = ResolveType<CeilingType>(doc, o, args, "ceilingTypeId", "ceilingType", ElementTypeGroup.CeilingType, "ceiling");
                        // Revit's own exception message is wrapped as BoundaryRejected with the
                        // item's index.
                        try { made = Ceiling.Create(doc, loops, type.Id, level.Id); }
                        catch (Exception e) { throw new McpException(-32003, "Revit would not make ceilings[" + i + "]: " + e.Message + " (the boundary must be one closed loop that does not cross itself; openings inside it).", new JObject { ["kind"] = "BoundaryRejected" }); }
                        if (heightOffset.HasValue) made.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).Set(heightOffset.Value);
                    }
                    else
                    {
                        FloorType type = ResolveType<FloorType>(doc, o, args, "floorTypeId", "floorType", ElementTypeGroup.FloorType, "floor");
                        // For floors, structural has no call-wide fallback, unlike walls.
                        bool structural = o.Value<bool?>("structural") ?? false;
                        // A null slope arrow and a slope of 0.0 make a flat floor.
                        try { made = Floor.Create(doc, loops, type.Id, level.Id, structural, null, 0.0); }
                        catch (Exception e) { throw new McpException(-32003, "Revit would not make floors[" + i + "]: " + e.Message + " (the boundary must be one closed loop that does not cross itself; openings inside it).", new JObject { ["kind"] = "BoundaryRejected" }); }
                        if (heightOffset.HasValue) made.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).Set(heightOffset.Value);
                    }
                    // Regenerate before reading back, so the offset and computed area reflect the
                    // new element.
                    doc.Regenerate();
                    JObject r = new JObject();
                    r[ceiling ? "ceilingId" : "floorId"] = made.Id.GetIdValue();
                    r["type"] = doc.GetElement(made.GetTypeId())?.Name;
                    r["levelId"] = level.Id.GetIdValue();
                    r["openingCount"] = loops.Count - 1;
                    // area is the display string from AsValueString, formatted in project units. A
                    // missing parameter here drops only these keys.
                    try
                    {
                        Parameter pOff = made.get_Parameter(ceiling ? BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM : BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
                        r["heightOffset"] = McpGeom.Len(pOff.AsDouble());
                        r["area"] = made.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsValueString();
                    }
                    catch { }
                    created.Add(r);
                }
                return new JObject
                {
                    ["createdCount"] = created.Count,
                    [key] = created,
                    ["note"] = ceiling ? "heightOffset is the ceiling's height above its level (Revit's Height Offset From Level). Face-hosted devices go on it with insert_family_instance hostFaceHint:BottomFace." : "heightOffset is the top of the floor relative to its level. Openings in it: openings[] here, or edit_model_geometry op opening where pipes and ducts pass through."
                };
            });
        }

        // ---- edit_model_geometry: walls ----

        // Edits existing walls without recreating them (so hosted doors/windows and tags keep their host): each edit replaces the
        // straight location line (start/end), re-levels it (levelId = base level, topLevelId or topOffset, height = an unconnected
        // wall), sets wallTypeId, baseOffset, locationLine, roomBounding, and flip. Each reports changed[] (what was set) and the
        // wall's new geometry.
        public static JToken EditWalls(UIApplication uiapp, Document doc, JObject args)
        {
            JArray items = OpArgs.RequireArray(args, "edits");
            return McpWriteScope.Write(uiapp, doc, "Edit walls (MCP)", delegate
            {
                JArray edited = new JArray();
                for (int i = 0; i < items.Count; i++)
                {
                    if (!(items[i] is JObject o))
                        throw new McpException(-32602, "edits[" + i + "] must be an object.", null);
                    // wallId is the only field every edit must have.
                    long? id = o.Value<long?>("wallId");
                    if (!id.HasValue) throw new McpException(-32602, "edits[" + i + "].wallId is required.", null);
                    if (!(doc.GetElement(DmExtensions.MakeElementId(id.Value)) is Wall w))
                        throw new McpException(-32602, "edits[" + i + "].wallId " + id + " is not a wall.",
                            new JObject { ["kind"] = "NotAWall" });
                    List<string> changed = new List<string>();

                    XYZ start = ArgParse.ReadPoint(o["start"], "edits[" + i + "].start", required: false, defaultZ: 0, allowZ: true);
                    XYZ end = ArgParse.ReadPoint(o["end"], "edits[" + i + "].end", required: false, defaultZ: 0, allowZ: true);
                    // Either end may move on its own; the other end keeps its current point.
                    if (start != null || end != null)
                    {
                        // A curved wall is refused only when an end is being moved; other edits
                        // still apply to it.
                        if (!(w.Location is LocationCurve lc) || !(lc.Curve is Line cur))
                            throw new McpException(-32003, "Wall " + id + " is not straight; only a straight wall's ends can be moved here.",
                                new JObject { ["kind"] = "NotStraight" });
                        double z = cur.GetEndPoint(0).Z; // keep the elevation: moving a wall sideways must not raise it
                        XYZ a2 = start != null ? new XYZ(start.X, start.Y, z) : cur.GetEndPoint(0);
                        XYZ b2 = end != null ? new XYZ(end.X, end.Y, z) : cur.GetEndPoint(1);
                        // Uses the same 0.01 ft minimum length as wall creation.
                        if (a2.DistanceTo(b2) < 0.01) throw new McpException(-32602, "edits[" + i + "]: start and end are the same point.", null);
                        // Joins are disallowed only at the ends that move, so the wall can slide
                        // free of its neighbours. They are allowed again after the move so Revit
                        // can re-join at the new position.
                        if (start != null) WallUtils.DisallowWallJoinAtEnd(w, 0);
                        if (end != null) WallUtils.DisallowWallJoinAtEnd(w, 1);
                        lc.Curve = Line.CreateBound(a2, b2);
                        if (start != null) WallUtils.AllowWallJoinAtEnd(w, 0);
                        if (end != null) WallUtils.AllowWallJoinAtEnd(w, 1);
                        changed.Add("ends");
                    }
                    // Here levelId is optional with no defaults, and unlike creation no
                    // active-view level is used.
                    Level level = ResolveLevel(doc, o, null, "levelId", required: false);
                    if (level != null)
                    {
                        // Only the base constraint changes; the base offset stays unless the edit
                        // also gives baseOffset.
                        w.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT).Set(level.Id);
                        changed.Add("level");
                    }
                    // ResolveType runs only when the edit names a type, so an edit without one
                    // never falls back to a default type.
                    if (o["wallTypeId"] != null || o["wallType"] != null)
                    {
                        w.WallType = ResolveType<WallType>(doc, o, null, "wallTypeId", "wallType", ElementTypeGroup.WallType, "wall");
                        changed.Add("type");
                    }
                    // Called with null defaults, so only keys present in this edit change the
                    // wall.
                    ApplyWallSettings(doc, w, o, null);
                    // changed[] comes from which keys are present, in any of their three
                    // spellings, not from whether a value differed. e.g. baseOffsetFeet records
                    // baseOffset.
                    foreach (string key in new[] { "baseOffset", "topLevelId", "topOffset", "height", "locationLine", "roomBounding" })
                        if (o[key] != null || o[key + "Feet"] != null || o[key + "Meters"] != null) changed.Add(key);
                    // A flip of false and a missing flip both do nothing; only true flips the
                    // wall.
                    if (o.Value<bool?>("flip") == true) { w.Flip(); changed.Add("flip"); }
                    // An edit that names nothing recognised is refused rather than reported as a
                    // no-op.
                    if (changed.Count == 0)
                        throw new McpException(-32602, "edits[" + i + "] changes nothing: pass start, end, levelId, baseOffset, topLevelId, topOffset, height, wallTypeId, locationLine, roomBounding or flip.", null);
                    doc.Regenerate();
                    JObject r = WallJson(doc, w); r["changed"] = new JArray(changed.ToArray());
                    edited.Add(r);
                }
                return new JObject { ["editedCount"] = edited.Count, ["walls"] = edited };
            });
        }

        // ---- split_wall ----

        // True when the two elements' bounding boxes overlap (with a hair of tolerance), for re-joining geometry after the split.
        private static bool Touch(Element a, Element b)
        {
            // Boxes are taken in model coordinates, since no view is passed.
            BoundingBoxXYZ ba = a.get_BoundingBox(null), bb = b.get_BoundingBox(null);
            if (ba == null || bb == null) return false;
            // Each axis must overlap within 0.01 ft. Example: boxes spanning x 0..10 and
            // 10.005..20 count as touching, because 10.005 <= 10 + 0.01.
            return ba.Min.X <= bb.Max.X + 0.01 && bb.Min.X <= ba.Max.X + 0.01 && ba.Min.Y <= bb.Max.Y + 0.01 && bb.Min.Y <= ba.Max.Y + 0.01
                && ba.Min.Z <= bb.Max.Z + 0.01 && bb.Min.Z <= ba.Max.Z + 0.01;
        }

        // Cuts one straight wall into two sharing an end (the original keeps its id and the part before the cut; a copy takes the
        // rest): doors and windows past the cut move to the copy (movedInserts maps old ids to new ones), joins at the ends and joined
        // geometry are restored, and other hosted elements past the cut are reported with the host they have now.
        public static JToken SplitWall(UIApplication uiapp, Document doc, JObject args)
        {
            long? id = args.Value<long?>("wallId");
            if (!id.HasValue) throw new McpException(-32602, "wallId is required.", null);
            XYZ at = ArgParse.ReadPoint(args["point"], "point", required: false, defaultZ: 0, allowZ: true);
            double? along = ArgParse.ReadNamedLength(args, "distanceFromStart");
            // True when both are missing or both are given, so either case is refused as
            // ConflictingArguments.
            if ((at == null) == !along.HasValue) throw new McpException(-32602, "Pass point {x, y} (projected onto the wall) or distanceFromStart, one of them.", new JObject { ["kind"] = "ConflictingArguments" });
            if (!(doc.GetElement(DmExtensions.MakeElementId(id.Value)) is Wall wall))
                throw new McpException(-32602, "wallId " + id + " is not a wall.", new JObject { ["kind"] = "NotAWall" });
            if (!(wall.Location is LocationCurve lc) || !(lc.Curve is Line line))
                throw new McpException(-32003, "Wall " + id + " is not straight; split_wall splits straight walls.",
                    new JObject { ["kind"] = "NotStraight" });
            // Curtain walls are refused before anything changes.
            if (wall.CurtainGrid != null)
                throw new McpException(-32003, "Wall " + id + " is a curtain wall; split_wall splits basic and stacked walls.",
                    new JObject { ["kind"] = "CurtainWall" });
            XYZ p0 = line.GetEndPoint(0), p1 = line.GetEndPoint(1);
            // dir is the unit vector from start to end, so t below measures distance from the
            // start in feet.
            XYZ dir = (p1 - p0).Normalize();
            double len = line.Length;
            // Example: for a wall from (0,0) to (20,0), point (7.5, 1) gives t = 7.5. The point's
            // z is replaced by the wall's start z first.
            double t = along ?? (new XYZ(at.X, at.Y, p0.Z) - p0).DotProduct(dir); // the point projected onto the location line
            if (at != null)
            {
                // off is the perpendicular distance from the point to the line; for the example
                // above it is 1.
                double off = (new XYZ(at.X, at.Y, p0.Z) - (p0 + dir * t)).GetLength();
                // The tolerance grows with thickness: a 0.5 ft wall accepts points up to 2 ft
                // away, and a 1 ft wall up to 4 ft.
                if (off > Math.Max(2.0, wall.Width * 4.0))
                    throw new McpException(-32602, "point is " + Math.Round(off, 2) + " ft from wall " + id + "'s location line; pass a point on the wall.",
                        new JObject { ["kind"] = "PointOffWall" });
            }
            // This also catches a projection beyond either end, where t is negative or greater
            // than len.
            if (t < 0.1 || t > len - 0.1)
                throw new McpException(-32602, "The split is " + Math.Round(t, 3) + " ft from the wall's start on a " + Math.Round(len, 3) + " ft wall: each piece must be at least " + 0.1 + " ft long.",
                    new JObject { ["kind"] = "SplitAtEnd", ["wallLength"] = McpGeom.Len(len), ["distanceFromStart"] = McpGeom.Len(t) });
            XYZ split = p0 + dir * t;

            // Doors and windows past the cut move to the new wall (the copy's instances are kept, the originals deleted); an opening the
            // cut runs through is refused before anything changes.
            List<(FamilyInstance Fi, double Along)> inserts = new List<(FamilyInstance, double)>();
            // Rectangular openings are requested along with the wall's inserts; anything that is
            // not a point-placed family instance is skipped below.
            foreach (ElementId eid in wall.FindInserts(true, false, false, false))
            {
                if (!(doc.GetElement(eid) is FamilyInstance fi) || !(fi.Location is LocationPoint fp)) continue;
                double along2 = (fp.Point - p0).DotProduct(dir);
                double halfW = 0;
                // Width is looked up on the type under three parameters in turn. When none exists,
                // the half width stays 0 and only the 0.05 ft margin applies.
                try { Parameter pw = fi.Symbol.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM) ?? fi.Symbol.get_Parameter(BuiltInParameter.WINDOW_WIDTH) ?? fi.Symbol.get_Parameter(BuiltInParameter.GENERIC_WIDTH); halfW = pw == null ? 0 : pw.AsDouble() / 2; } catch { }
                // Example: for a 3 ft door centred 10 ft along and a cut at 11 ft, |10 - 11| = 1 <
                // 1.5 + 0.05, so the split is refused.
                if (Math.Abs(along2 - t) < halfW + 0.05)
                    throw new McpException(-32003, "The split point falls inside " + fi.Category?.Name + " " + fi.Id.GetIdValue() + " ('" + fi.Symbol?.FamilyName + ": " + fi.Symbol?.Name + "'); move the point clear of it.",
                        new JObject { ["kind"] = "SplitThroughOpening", ["elementId"] = fi.Id.GetIdValue() });
                // Inserts on both sides are kept with their positions; those before the cut stay
                // on the original, and those after are matched to the copy later.
                inserts.Add((fi, along2));
            }
            // Other family instances hosted on the wall past the cut, reported afterwards with the host they end up on.
            List<ElementId> hostedPast = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(f => f.Host?.Id == wall.Id && !inserts.Any(x => x.Fi.Id == f.Id))
                .Where(f => f.Location is LocationPoint lph && (lph.Point - p0).DotProduct(dir) > t + 0.01)
                .Select(f => f.Id).ToList();

            JToken result = McpWriteScope.Write(uiapp, doc, "Split wall (MCP)", delegate
            {
                // Copy first: the copy carries the original's parameter values (type, level, height, offsets, location line, …) and a
                // brand-new id, then the two walls are moved to share the cut and their inserts reconciled by position.
                ElementId copyId = ElementTransformUtils.CopyElement(doc, wall.Id, XYZ.Zero).FirstOrDefault(i => doc.GetElement(i) is Wall);
                // The copy overlaps the original exactly, having been moved by zero. CopyElement
                // can return hosted elements too, hence the search for the one wall among the
                // returned ids.
                if (!(doc.GetElement(copyId) is Wall twin))
                    throw new McpException(-32000, "Revit did not copy the wall.", new JObject { ["kind"] = "CopyFailed" });
                doc.Regenerate(); // settle the copy and its inserts before reading them
                // The copy's insert positions are measured along the original line before either
                // wall moves, so they compare directly with the stored positions of the originals.
                List<(FamilyInstance Fi, double Along)> live = twin.FindInserts(true, false, false, false).Select(i => doc.GetElement(i))
                    .OfType<FamilyInstance>().Where(f => f.Location is LocationPoint)
                    .Select(f => (f, (((LocationPoint)f.Location).Point - p0).DotProduct(dir))).ToList();
                // Every join at either end is parted before the line moves and re-joined after: a joined wall resists the move, and a
                // join where the location line now deviates shows as an error on the model.
                List<(Wall Subject, int End)> parted = new List<(Wall, int)>();
                // heal collects each element geometry-joined to either wall, without duplicates,
                // so it can be re-joined after the move.
                List<ElementId> heal = new List<ElementId>();
                foreach (Wall other in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>())
                {
                    // The wall being split and its copy are skipped; only other walls' joins to
                    // them are parted.
                    if (other.Id == wall.Id || other.Id == twin.Id || !(other.Location is LocationCurve olc)) continue;
                    for (int e = 0; e < 2; e++)
                    {
                        bool here = false;
                        // An end whose joins cannot be read counts as not joined to either wall.
                        try { foreach (Element j in olc.get_ElementsAtJoin(e)) { if (j.Id == wall.Id || j.Id == twin.Id) { here = true; break; } } } catch { }
                        if (here) { WallUtils.DisallowWallJoinAtEnd(other, e); parted.Add((other, e)); }
                    }
                }
                foreach (Wall sub in new[] { wall, twin })
                    foreach (ElementId jid in JoinGeometryUtils.GetJoinedElements(doc, sub).ToList())
                    {
                        // If an unjoin fails, that element stays off the heal list.
                        try { JoinGeometryUtils.UnjoinGeometry(doc, sub, doc.GetElement(jid)); if (!heal.Contains(jid)) heal.Add(jid); } catch { }
                    }
                // The cut ends are the original's end 1 and the copy's end 0. Disallowing them
                // keeps the two halves from joining while their lines are reassigned.
                WallUtils.DisallowWallJoinAtEnd(wall, 1);
                WallUtils.DisallowWallJoinAtEnd(twin, 0);
                ((LocationCurve)twin.Location).Curve = Line.CreateBound(split, p1);
                ((LocationCurve)wall.Location).Curve = Line.CreateBound(p0, split);
                // Regenerate so the neighbours' joins are allowed again against the moved
                // geometry.
                doc.Regenerate();
                foreach (var (other, e) in parted) WallUtils.AllowWallJoinAtEnd(other, e);
                foreach (ElementId jid in heal)
                {
                    Element j = doc.GetElement(jid);
                    if (j == null) continue;
                    foreach (Wall sub in new[] { wall, twin })
                    {
                        try
                        {
                            // Only pieces whose box still meets the element are re-joined, so an
                            // element past the cut re-joins the copy and not the original.
                            if (Touch(sub, j) && !JoinGeometryUtils.AreElementsJoined(doc, sub, j)) JoinGeometryUtils.JoinGeometry(doc, sub, j);
                        }
                        catch { }
                    }
                }
                JArray movedInserts = new JArray();
                List<ElementId> deletions = new List<ElementId>();
                foreach (var (fi, ti) in inserts.Where(x => x.Along > t))
                {
                    // A copied insert matches when it has the same type and sits within 0.01 ft of
                    // the original's position; with no match, newId is null.
                    var cand = live.Where(c => c.Item1.Symbol.Id == fi.Symbol.Id && Math.Abs(c.Item2 - ti) < 0.01).Select(c => c.Item1).FirstOrDefault();
                    movedInserts.Add(new JObject { ["oldId"] = fi.Id.GetIdValue(), ["newId"] = cand != null ? (JToken)cand.Id.GetIdValue() : JValue.CreateNull(), ["category"] = fi.Category?.Name });
                    // The original past the cut is deleted, leaving the copy's instance on the new
                    // wall.
                    if (doc.GetElement(fi.Id) != null) deletions.Add(fi.Id);
                }
                // The copy's own duplicates of inserts before the cut are deleted, so those stay
                // only on the original.
                foreach (var (fi, ti) in live.Where(x => x.Along < t)) if (doc.GetElement(fi.Id) != null) deletions.Add(fi.Id);
                // All deletions happen in one call after matching, so the lookups above never meet
                // a removed element.
                if (deletions.Count > 0) doc.Delete(deletions);
                // Now the two halves may join at the shared cut point.
                WallUtils.AllowWallJoinAtEnd(wall, 1);
                WallUtils.AllowWallJoinAtEnd(twin, 0);
                doc.Regenerate();
                JArray devices = new JArray();
                // Each element found past the cut before the change is read again; deleted ones
                // are skipped, and hostNow shows whether it followed the copy.
                foreach (ElementId oldId in hostedPast)
                {
                    if (!(doc.GetElement(oldId) is FamilyInstance fi)) continue;
                    Element host = fi.Host;
                    devices.Add(new JObject { ["elementId"] = oldId.GetIdValue(), ["category"] = fi.Category?.Name, ["family"] = fi.Symbol?.FamilyName, ["hostNow"] = host == null ? (JToken)JValue.CreateNull() : host.Id.GetIdValue() });
                }
                JObject r = new JObject
                {
                    ["originalWall"] = WallJson(doc, wall),
                    ["newWall"] = WallJson(doc, twin),
                    ["splitPoint"] = McpGeom.Point(split),
                    ["distanceFromStart"] = McpGeom.Len(t),
                };
                if (movedInserts.Count > 0)
                {
                    r["movedInserts"] = movedInserts;
                    r["movedInsertsNote"] = "Doors and windows past the split point now belong to the new wall: they were re-created there (newId), so tags or schedules keyed to the old ids need checking.";
                }
                if (devices.Count > 0)
                {
                    r["devicesPastSplit"] = devices;
                    // orphaned counts devices left with no host, so the note can say how many need
                    // rehosting.
                    int orphaned = devices.Count(s => s["hostNow"].Type == JTokenType.Null);
                    r["devicesPastSplitNote"] = "These face-hosted elements were on the wall past the split point; hostNow is where each is now. Revit usually moves one onto the new wall itself, but can leave it in place with no host" + (orphaned > 0 ? (" (" + orphaned + " here have hostNow null): put those on the new wall with transform_elements op rehost (newWall.wallId).") : ".");
                }
                return r;
            });
            // All argument and opening checks ran before McpWriteScope.Write was called, so
            // invalid input fails before any model change is attempted.
            return result;
        }
    }
}
