/*
 * Creates Revit walls, floors and ceilings from the JSON arguments of MCP tool calls, edits
 * existing walls, and splits a straight wall in two. Each public entry point reads an array of
 * item objects and resolves a level and an element type through ResolveLevel and ResolveType. Both
 * look at the item first and then fall back to the call's own top-level arguments. Model changes
 * happen inside a delegate passed to McpWriteScope.Write, and the result is a JObject describing
 * what was made, with walls reported through WallJson. Bad input raises McpException with a
 * numeric code and usually a "kind" tag, and messages carry the item's index so a caller can tell
 * which entry failed.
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
    /// Holds no mutable state: the only shared data is the read-only LocationLines table, and every
    /// method works on the Document passed to it.
    /// </summary>
    internal static class ArchitectureOps
    {
        /// <summary>
        /// Order matters: a name's index in this array is the integer ApplyWallSettings writes into
        /// WALL_KEY_REF_PARAM. "CoreCenterline" writes 1, so reordering the array changes which
        /// location line a name selects.
        /// </summary>
        private static readonly string[] LocationLines = { "WallCenterline", "CoreCenterline",
            "FinishFaceExterior", "FinishFaceInterior", "CoreFaceExterior", "CoreFaceInterior" };

        // ---- args -------------------------------------------------------------------

        /// <summary>The level a wall/floor's base sits on: levelId, else the active
        /// plan's level, else -32602.</summary>
        private static Level ResolveLevel(Document doc, JObject o, JObject defaults, string key = "levelId", bool required = true)
        {
            // The item's key wins over the default. For example, an item without levelId in a call
            // whose args carry levelId 311 resolves to element 311.
            long? id = o?.Value<long?>(key) ?? defaults?.Value<long?>(key);
            if (id.HasValue)
            {
                // An id that names no element and an id that names a non-level element both end in
                // NotALevel.
                if (doc.GetElement(id.Value.MakeElementId()) is Level lv) return lv;
                throw new McpException(-32602, key + " " + id.Value + " is not a level (list_levels).",
                    new JObject { ["kind"] = "NotALevel" });
            }
            // With required false and no id anywhere, null means "not given". Callers use this for
            // topLevelId and for an edit's levelId, where absence leaves the wall as it is.
            if (!required) return null;
            // The active-view fallback works only when that view is a plan with a generating
            // level. With a 3D view active and no levelId, the call fails with LevelRequired.
            if (!(doc.ActiveView is ViewPlan active) || active.GenLevel == null)
                throw new McpException(-32602, key + " is required (list_levels): the active view is not a plan with a level to default to.",
                    new JObject { ["kind"] = "LevelRequired" });
            return active.GenLevel;
        }

        /// <summary>
        /// Picks a type in this order: an explicit id, then a name, then the document's default
        /// type for the group, then the first type of class T found.
        /// </summary>
        private static T ResolveType<T>(Document doc, JObject o, JObject defaults, string idKey, string nameKey, ElementTypeGroup group, string what) where T : ElementType
        {
            // The call-level default id is used only when the item gives no name of its own. An
            // item's wallType name therefore overrides args.wallTypeId, while an item's own id
            // still overrides everything.
            long? id = o?.Value<long?>(idKey) ?? (string.IsNullOrWhiteSpace(o?.Value<string>(nameKey)) ? defaults?.Value<long?>(idKey) : null);
            string name = o?.Value<string>(nameKey) ?? defaults?.Value<string>(nameKey);
            if (id.HasValue)
            {
                if (doc.GetElement(id.Value.MakeElementId()) is T t) return t;
                throw new McpException(-32602, idKey + " " + id.Value + " is not a " + what + " type.",
                    new JObject { ["kind"] = "WrongType" });
            }

            // All types are collected before the name test so that the not-found message can list
            // up to 40 of their names.
            var all = new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();
            if (!string.IsNullOrWhiteSpace(name))
            {
                // The given name is trimmed and compared without case, but type names are compared
                // as stored. If several types match, the first in collector order wins.
                var hit = all.FirstOrDefault(t => string.Equals(t.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
                if (hit != null) return hit;
                throw new McpException(-32602, "No " + what + " type is named '" + name + "'. Types: " +
                    string.Join(", ", all.Select(t => t.Name).Take(40)) + ".",
                    new JObject { ["kind"] = "TypeNotFound" });
            }

            // This is reached only when neither an id nor a name was given anywhere. The group
            // default is used only if it resolves to an element of class T; otherwise the first
            // collected type is used, and a project with none fails with NoType (-32003).
            var defId = doc.GetDefaultElementTypeId(group);
            if (defId != null && defId != ElementId.InvalidElementId && doc.GetElement(defId) is T defT) return defT;
            var first = all.FirstOrDefault();
            if (first == null) throw new McpException(-32003, "The project has no " + what + " type to use.",
                new JObject { ["kind"] = "NoType" });
            return first;
        }

        /// <summary>An open polyline: [{x,y}, …] in the document's length unit,
        /// at least `min` points.</summary>
        private static List<XYZ> ReadPoints(JToken tok, string name, int min)
        {
            // A missing token, a non-array or an array shorter than min all fail with the same
            // message.
            if (!(tok is JArray arr) || arr.Count < min)
                throw new McpException(-32602, name + " needs at least " + min + " points [{x, y}, …] in the document's length unit.");
            var points = new List<XYZ>();
            for (int i = 0; i < arr.Count; i++)
                points.Add(ArgParse.ReadPoint(arr[i], $"{name}[{i}]", true, 0, true));
            return points;
        }

        /// <summary>A closed loop [{x,y}, …] at elevation z; repeating the first point at
        /// the end is tolerated (a drawn loop says its closing point).</summary>
        private static CurveLoop Loop(List<XYZ> pts, double z, string name)
        {
            // The closing repeat is dropped only when there are more than 3 points: [A,B,C,A]
            // becomes a triangle. [A,B,A] keeps 3 points, and its last edge A→A then fails the
            // zero-length check as "corners 2 and 0".
            if (pts.Count > 3 && pts[0].IsAlmostEqualTo(pts[pts.Count - 1])) pts = pts.Take(pts.Count - 1).ToList();
            if (pts.Count < 3) throw new McpException(-32602, name + " needs at least 3 distinct corners.");
            var loop = new CurveLoop();
            // Edge i runs from corner i to corner (i+1) % n, so the last edge closes the loop back
            // to corner 0. Only X and Y are kept; every corner is placed at the given z.
            for (int i = 0; i < pts.Count; i++)
            {
                var a = new XYZ(pts[i].X, pts[i].Y, z);
                var b = new XYZ(pts[(i + 1) % pts.Count].X, pts[(i + 1) % pts.Count].Y, z);
                // Edges shorter than this tolerance are refused with ZeroLengthEdge before any
                // Line is built.
                if (a.DistanceTo(b) < 0.00390625)
                    throw new McpException(-32602, $"{name}: corners {i} and {(i + 1) % pts.Count} are the same point.",
                        new JObject { ["kind"] = "ZeroLengthEdge" });
                loop.Append(Line.CreateBound(a, b));
            }
            return loop;
        }

        private static List<CurveLoop> Loops(JObject o, double z, string where)
        {
            // The boundary is always loops[0] and openings follow in input order. Floors relies on
            // this when it reports openingCount as loops.Count - 1.
            var loops = new List<CurveLoop> { Loop(ReadPoints(o["boundary"], where + ".boundary", 3), z, where + ".boundary") };
            // openings is optional, and a value that is not an array is ignored rather than
            // refused.
            if (o["openings"] is JArray openings)
                for (int i = 0; i < openings.Count; i++)
                    loops.Add(Loop(ReadPoints(openings[i], $"{where}.openings[{i}]", 3), z, $"{where}.openings[{i}]"));
            return loops;
        }

        // ---- results ----------------------------------------------------------------

        private static JObject WallJson(Document doc, Wall w)
        {
            // Each group of parameter reads below sits in its own try, so a wall lacking one
            // parameter still reports the rest. A null parameter makes AsDouble throw, and that
            // key is simply left out.
            var j = new JObject { ["wallId"] = w.Id.GetIdValue(), ["wallType"] = w.WallType?.Name };
            if (w.Location is LocationCurve lc)
            {
                j["start"] = McpGeom.Point(lc.Curve.GetEndPoint(0));
                j["end"] = McpGeom.Point(lc.Curve.GetEndPoint(1));
                j["length"] = McpGeom.Len(lc.Curve.Length);
            }
            // LevelId is the wall's base level; its height above that level is baseOffset.
            j["levelId"] = w.LevelId.GetIdValue();
            try
            {
                j["baseOffset"] = McpGeom.Len(w.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble());
            }
            catch { /* no base offset */ }
            try
            {
                var topId = w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId();
                // WALL_HEIGHT_TYPE holds the top-constraint level id. InvalidElementId means an
                // unconnected wall, which is reported as topLevelId null.
                j["topLevelId"] = topId != null && topId != ElementId.InvalidElementId ? (JToken)topId.GetIdValue() : JValue.CreateNull();
                // topOffset and unconnectedHeight share the try above, so a failed read there also
                // drops the keys that follow it.
                j["topOffset"] = McpGeom.Len(w.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).AsDouble());
                j["unconnectedHeight"] = McpGeom.Len(w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble());
            }
            catch { /* no top constraint */ }
            try
            {
                j["width"] = McpGeom.Len(w.Width);
            }
            catch { }
            // orientation is the wall's Orientation vector passed through McpGeom.Direction.
            j["orientation"] = McpGeom.Direction(w.Orientation);
            return j;
        }

        // ---- walls ------------------------------------------------------------------

        /// <summary>Reads the wall keys off `o`, falling back to `defaults` (the call's
        /// own arguments). Omit everything to keep the type's settings.</summary>
        private static void ApplyWallSettings(Document doc, Wall w, JObject o, JObject defaults)
        {
            // F applies the item-then-defaults fallback to a raw token. Only locationLine uses it;
            // the length keys read each object separately through ReadNamedLength.
            JToken F(string k) => o?[k] ?? defaults?[k];
            double? baseOffset = ArgParse.ReadNamedLength(o, "baseOffset") ?? ArgParse.ReadNamedLength(defaults, "baseOffset");
            if (baseOffset.HasValue) w.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).Set(baseOffset.Value);

            // topLevelId is read from the item alone at first, so the conflict test compares only
            // the item's own keys. A default topLevelId combined with an item height is not a
            // conflict: the item's height wins.
            Level topLevel = ResolveLevel(doc, o, null, "topLevelId", required: false);
            double? ownHeight = ArgParse.ReadNamedLength(o, "height");
            if (topLevel != null && ownHeight.HasValue)
                throw new McpException(-32602, "Pass height (an unconnected wall) or topLevelId, not both.",
                    new JObject { ["kind"] = "ConflictingArguments" });
            // Example: item {} with args {topLevelId:5, height:10} gives topLevel null and
            // ownHeight null, so toLevel becomes level 5 and height becomes 10. The check in the
            // height block then raises ConflictingArguments. Item {height:12} with the same args
            // gives toLevel null and an unconnected wall 12 high.
            Level toLevel = topLevel ?? (ownHeight.HasValue ? null : ResolveLevel(doc, defaults, null, "topLevelId", required: false));
            double? height = ownHeight ?? (topLevel == null ? ArgParse.ReadNamedLength(defaults, "height") : null);
            // The top level is written before topOffset so that the check below sees the wall's
            // new constraint.
            if (toLevel != null) w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Set(toLevel.Id);
            // A default topOffset is ignored when the item gives its own height, because that wall
            // is going to be unconnected.
            double? topOffset = ArgParse.ReadNamedLength(o, "topOffset") ?? (ownHeight.HasValue ? null : ArgParse.ReadNamedLength(defaults, "topOffset"));
            if (topOffset.HasValue)
            {
                // The offset needs a top level, either one set just now or one the wall already
                // has.
                if (toLevel == null && w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).AsElementId() == ElementId.InvalidElementId)
                    throw new McpException(-32602, "topOffset needs a top level (topLevelId); an unconnected wall takes height instead.",
                        new JObject { ["kind"] = "TopOffsetNeedsTopLevel" });
                w.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).Set(topOffset.Value);
            }
            if (height.HasValue)
            {
                if (toLevel != null) throw new McpException(-32602, "Pass height (an unconnected wall) or topLevelId, not both.",
                    new JObject { ["kind"] = "ConflictingArguments" });
                // This check comes after the conflict test, so a zero height combined with a top
                // level reports the conflict first.
                if (height.Value <= 0) throw new McpException(-32602, "height must be greater than 0.");
                // Clearing the top constraint to InvalidElementId makes the wall unconnected
                // before its height is written.
                w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Set(ElementId.InvalidElementId);
                w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).Set(height.Value);
            }

            string loc = F("locationLine")?.ToString();
            if (!string.IsNullOrEmpty(loc))
            {
                // Matching is case-insensitive, and the index found is the value written (see
                // LocationLines).
                int locIndex = Array.FindIndex(LocationLines, s => s.Equals(loc, StringComparison.OrdinalIgnoreCase));
                if (locIndex < 0) throw new McpException(-32602, "locationLine '" + loc + "' is not one of " + string.Join(", ", LocationLines) + ".");
                w.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM).Set(locIndex);
            }
            // roomBounding comes from the item only, never from defaults. It is written as 1 or 0.
            if (o?["roomBounding"] != null) w.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING).Set(o.Value<bool>("roomBounding") ? 1 : 0);
        }

        /// <summary>
        /// Each entry of "walls" is one chain of points, and each segment of a chain becomes one
        /// wall.
        /// </summary>
        public static JToken Walls(UIApplication uiapp, Document doc, JObject args)
        {
            // The array is read before McpWriteScope.Write, so a missing "walls" fails before the
            // write begins.
            JArray items = OpArgs.RequireArray(args, "walls");
            return McpWriteScope.Write(uiapp, doc, "Create walls (MCP)", delegate
            {
                var created = new JArray();
                for (int ci = 0; ci < items.Count; ci++)
                {
                    if (!(items[ci] is JObject c)) throw new McpException(-32602, "walls[" + ci + "] must be an object.");
                    // The call's args act as defaults for every chain, which lets one levelId or
                    // wallType cover all of them.
                    Level level = ResolveLevel(doc, c, args);
                    WallType type = ResolveType<WallType>(doc, c, args, "wallTypeId", "wallType", ElementTypeGroup.WallType, "wall");
                    var pts = ReadPoints(c["points"], "walls[" + ci + "].points", 2);
                    bool closed = c.Value<bool?>("closed") ?? false;
                    if (closed && pts.Count < 3) throw new McpException(-32602, "walls[" + ci + "]: a closed chain needs at least 3 points.");
                    // structural falls back from the item to the call and then to false; flip is
                    // read from the item only.
                    bool structural = c.Value<bool?>("structural") ?? (args.Value<bool?>("structural") ?? false);
                    bool flip = c.Value<bool?>("flip") ?? false;

                    // An open chain of n points gives n-1 walls, and a closed one gives n. Four
                    // corners with closed:true make 4 walls, the last running from point 3 back to
                    // point 0.
                    int segments = closed ? pts.Count : pts.Count - 1;
                    var made = new List<Wall>();
                    for (int i = 0; i < segments; i++)
                    {
                        // Input Z is ignored: both ends sit at the level's elevation.
                        var a = new XYZ(pts[i].X, pts[i].Y, level.Elevation);
                        var b = new XYZ(pts[(i + 1) % pts.Count].X, pts[(i + 1) % pts.Count].Y, level.Elevation);
                        // A closed chain whose last point repeats the first is refused here.
                        // [A,B,C,A] closed makes segment 3 run A→A.
                        if (a.DistanceTo(b) < 0.01)
                            throw new McpException(-32602, $"walls[{ci}]: points {i} and {(i + 1) % pts.Count} are the same point.",
                                new JObject { ["kind"] = "ZeroLengthWall" });
                        // Height 10.0 and offset 0.0 are starting values that ApplyWallSettings
                        // may replace. With no height, top level or offset given, the wall keeps
                        // them.
                        var wall = Wall.Create(doc, Line.CreateBound(a, b), type.Id, level.Id, 10.0, 0.0, flip, structural);
                        ApplyWallSettings(doc, wall, c, args);
                        made.Add(wall);
                    }
                    // Revit joins walls drawn head to tail as the Wall tool does when you
                    // click their ends.
                    doc.Regenerate();
                    // Walls are reported after Regenerate, and "chain" records the input index so
                    // a caller can group the walls by entry.
                    foreach (var wall in made)
                    {
                        JObject wj = WallJson(doc, wall);
                        wj["chain"] = ci;
                        created.Add(wj);
                    }
                }
                // createdCount counts walls, not chains.
                return new JObject
                {
                    ["createdCount"] = created.Count,
                    ["walls"] = created,
                    ["note"] = "Walls drawn as a chain join at their shared corners as Revit's Wall tool " +
                        "joins them. Points are the wall's location line (locationLine, default the type's). " +
                        "Doors and windows go in with insert_family_instance (hostElementId = the wall).",
                };
            });
        }

        // ---- floors & ceilings --------------------------------------------------------

        public static JToken Floors(UIApplication uiapp, Document doc, JObject args, bool ceiling)
        {
            // key names both the input array and the result array, and the id field in each result
            // is "ceilingId" or "floorId" to match.
            string key = ceiling ? "ceilings" : "floors";
            JArray items = OpArgs.RequireArray(args, key);
            return McpWriteScope.Write(uiapp, doc, ceiling ? "Create ceilings (MCP)" : "Create floors (MCP)", delegate
            {
                var created = new JArray();
                for (int ci = 0; ci < items.Count; ci++)
                {
                    if (!(items[ci] is JObject c)) throw new McpException(-32602, key + "[" + ci + "] must be an object.");
                    Level level = ResolveLevel(doc, c, args);
                    // Loops are built at the level's elevation. heightOffset is not part of the
                    // geometry; it is written as a parameter after creation.
                    List<CurveLoop> loops = Loops(c, level.Elevation, key + "[" + ci + "]");
                    double? offset = ArgParse.ReadNamedLength(c, "heightOffset") ?? ArgParse.ReadNamedLength(args, "heightOffset");

                    Element made;
                    if (ceiling)
                    {
                        CeilingType type = ResolveType<CeilingType>(doc, c, args, "ceilingTypeId", "ceilingType", ElementTypeGroup.CeilingType, "ceiling");
                        // The exception filter lets McpException pass through untouched. Any other
                        // exception from Create becomes BoundaryRejected carrying Revit's message.
                        try
                        {
                            made = Ceiling.Create(doc, loops, type.Id, level.Id);
                        }
                        catch (Exception ex) when (!(ex is McpException))
                        {
                            throw new McpException(-32003, $"Revit would not make {key}[{ci}]: {ex.Message} (the boundary must " +
                                "be one closed loop that does not cross itself; openings inside it).",
                                new JObject { ["kind"] = "BoundaryRejected" });
                        }
                        // The offset is written as CEILING_HEIGHTABOVELEVEL_PARAM, falling back
                        // from the item to the call.
                        if (offset.HasValue) made.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).Set(offset.Value);
                    }
                    else
                    {
                        FloorType type = ResolveType<FloorType>(doc, c, args, "floorTypeId", "floorType", ElementTypeGroup.FloorType, "floor");
                        // Unlike Walls, structural for a floor is read from the item only, with no
                        // call-level default.
                        bool structural = c.Value<bool?>("structural") ?? false;
                        try
                        {
                            // A null slope arrow and slope 0.0 give a flat floor.
                            made = Floor.Create(doc, loops, type.Id, level.Id, structural, null, 0.0);
                        }
                        catch (Exception ex) when (!(ex is McpException))
                        {
                            throw new McpException(-32003, $"Revit would not make {key}[{ci}]: {ex.Message} (the boundary must " +
                                "be one closed loop that does not cross itself; openings inside it).",
                                new JObject { ["kind"] = "BoundaryRejected" });
                        }
                        if (offset.HasValue) made.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).Set(offset.Value);
                    }
                    // Regenerate comes before the reads below, so the computed area reflects the
                    // new element.
                    doc.Regenerate();
                    var j = new JObject
                    {
                        [ceiling ? "ceilingId" : "floorId"] = made.Id.GetIdValue(),
                        ["type"] = doc.GetElement(made.GetTypeId())?.Name,
                        ["levelId"] = level.Id.GetIdValue(),
                        ["openingCount"] = loops.Count - 1,
                    };
                    // heightOffset and area share one try, so a missing offset parameter drops
                    // both from the result.
                    try
                    {
                        var off = made.get_Parameter(ceiling ? BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM : BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
                        j["heightOffset"] = McpGeom.Len(off.AsDouble());
                        j["area"] = made.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsValueString();
                    }
                    catch { /* no offset parameter to read */ }
                    created.Add(j);
                }
                return new JObject
                {
                    ["createdCount"] = created.Count,
                    [key] = created,
                    ["note"] = ceiling
                        ? "heightOffset is the ceiling's height above its level (Revit's Height Offset From Level). " +
                          "Face-hosted devices go on it with insert_family_instance hostFaceHint:BottomFace."
                        : "heightOffset is the top of the floor relative to its level. Openings in it: " +
                          "openings[] here, or edit_model_geometry op opening where pipes and ducts pass through.",
                };
            });
        }

        // ---- edit walls ---------------------------------------------------------------

        /// <summary>Re-runs the create-time settings on a wall that already exists:
        /// the joins at a moved end are lifted first, so Revit re-solves rather than rejects.</summary>
        public static JToken EditWalls(UIApplication uiapp, Document doc, JObject args)
        {
            // Each edit needs wallId and at least one change, and edits are applied in array
            // order.
            JArray items = OpArgs.RequireArray(args, "edits");
            return McpWriteScope.Write(uiapp, doc, "Edit walls (MCP)", delegate
            {
                var edited = new JArray();
                for (int i = 0; i < items.Count; i++)
                {
                    if (!(items[i] is JObject o)) throw new McpException(-32602, "edits[" + i + "] must be an object.");
                    long? wallId = o.Value<long?>("wallId");
                    if (wallId == null) throw new McpException(-32602, "edits[" + i + "].wallId is required.");
                    if (!(doc.GetElement(wallId.Value.MakeElementId()) is Wall w))
                        throw new McpException(-32602, "edits[" + i + "].wallId " + wallId.Value + " is not a wall.",
                            new JObject { ["kind"] = "NotAWall" });
                    var changed = new List<string>();

                    // start and end may each be absent. Giving only one moves just that end.
                    XYZ start = ArgParse.ReadPoint(o["start"], $"edits[{i}].start", false, 0, true);
                    XYZ end = ArgParse.ReadPoint(o["end"], $"edits[{i}].end", false, 0, true);
                    if (start != null || end != null)
                    {
                        if (!(w.Location is LocationCurve lc) || !(lc.Curve is Line line))
                            throw new McpException(-32003, $"Wall {wallId.Value} is not straight; only a straight wall's ends can be moved here.",
                                new JObject { ["kind"] = "NotStraight" });
                        // Moved ends keep the wall's current Z, so only X and Y change.
                        double z = line.GetEndPoint(0).Z;
                        var a = start != null ? new XYZ(start.X, start.Y, z) : line.GetEndPoint(0);
                        var b = end != null ? new XYZ(end.X, end.Y, z) : line.GetEndPoint(1);
                        // The check uses the final ends, so moving start onto the unchanged end is
                        // also refused.
                        if (a.DistanceTo(b) < 0.01) throw new McpException(-32602, "edits[" + i + "]: start and end are the same point.");
                        // Lift the joins first so the new curve is accepted.
                        if (start != null) WallUtils.DisallowWallJoinAtEnd(w, 0);
                        if (end != null) WallUtils.DisallowWallJoinAtEnd(w, 1);
                        lc.Curve = Line.CreateBound(a, b);
                        // The joins are re-allowed at the same ends after the curve is set, so
                        // Revit can form them again at the new positions.
                        if (start != null) WallUtils.AllowWallJoinAtEnd(w, 0);
                        if (end != null) WallUtils.AllowWallJoinAtEnd(w, 1);
                        changed.Add("ends");
                    }
                    // levelId changes the base constraint only, and only when the edit gives it.
                    Level level = ResolveLevel(doc, o, null, "levelId", required: false);
                    if (level != null)
                    {
                        w.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT).Set(level.Id);
                        changed.Add("level");
                    }
                    if (o["wallTypeId"] != null || o["wallType"] != null)
                    {
                        // With null defaults, ResolveType uses the edit's id or name. It is called
                        // only when one of them is present, so the default-type fallback is never
                        // reached here.
                        w.WallType = ResolveType<WallType>(doc, o, null, "wallTypeId", "wallType", ElementTypeGroup.WallType, "wall");
                        changed.Add("type");
                    }
                    // Passing null defaults means only keys present on this edit apply, so the
                    // wall's other settings stay as they were.
                    ApplyWallSettings(doc, w, o, null);
                    // "changed" lists the keys that were given, under the plain name or with a
                    // Feet or Meters suffix, not whether the value differed. Bad values have
                    // already thrown inside ApplyWallSettings by this point.
                    foreach (string k in new[] { "baseOffset", "topLevelId", "topOffset", "height", "locationLine", "roomBounding" })
                        if (o[k] != null || o[k + "Feet"] != null || o[k + "Meters"] != null) changed.Add(k);
                    // Only flip:true flips the wall; flip:false is ignored and not listed.
                    if (o.Value<bool?>("flip") == true)
                    {
                        w.Flip();
                        changed.Add("flip");
                    }
                    // An edit that gives none of these keys is an error.
                    if (changed.Count == 0)
                        throw new McpException(-32602, "edits[" + i + "] changes nothing: pass start, end, levelId, baseOffset, " +
                            "topLevelId, topOffset, height, wallTypeId, locationLine, roomBounding or flip.");
                    doc.Regenerate();
                    JObject wj = WallJson(doc, w);
                    wj["changed"] = new JArray(changed.ToArray());
                    edited.Add(wj);
                }
                return new JObject { ["editedCount"] = edited.Count, ["walls"] = edited };
            });
        }

        // ---- split a wall -------------------------------------------------------------

        /// <summary>True if two boxes (with a 3 mm tolerance) touch.</summary>
        private static bool Touch(Element a, Element b)
        {
            // get_BoundingBox(null) gives a model-space box. Without one, the elements are treated
            // as not touching.
            var ba = a.get_BoundingBox(null);
            var bb = b.get_BoundingBox(null);
            if (ba == null || bb == null) return false;
            const double tol = 0.01;
            // Two boxes touch when their intervals overlap on all three axes, each widened by tol.
            return ba.Min.X <= bb.Max.X + tol && bb.Min.X <= ba.Max.X + tol
                && ba.Min.Y <= bb.Max.Y + tol && bb.Min.Y <= ba.Max.Y + tol
                && ba.Min.Z <= bb.Max.Z + tol && bb.Min.Z <= ba.Max.Z + tol;
        }

        /// <summary>Splits one straight wall at a point along it: the wall is copied,
        /// the original is cut back to the split point and the copy takes the rest.
        /// Joins are lifted while the pieces move and restored afterwards. Doors and
        /// windows past the split end up on the new wall, and face-hosted elements
        /// past the split are reported with their host afterwards. Curtain walls and
        /// a split point inside an insert are refused.</summary>
        public static JToken SplitWall(UIApplication uiapp, Document doc, JObject args)
        {
            // Everything before McpWriteScope.Write only reads the model, so a call refused here
            // changes nothing.
            long? wallId = args.Value<long?>("wallId");
            if (wallId == null) throw new McpException(-32602, "wallId is required.");
            XYZ point = ArgParse.ReadPoint(args["point"], "point", false, 0, true);
            double? fromStart = ArgParse.ReadNamedLength(args, "distanceFromStart");
            // Exactly one of the two is required; both or neither gives ConflictingArguments.
            if ((point == null) == (fromStart == null))
                throw new McpException(-32602, "Pass point {x, y} (projected onto the wall) or distanceFromStart, one of them.",
                    new JObject { ["kind"] = "ConflictingArguments" });

            if (!(doc.GetElement(wallId.Value.MakeElementId()) is Wall wall))
                throw new McpException(-32602, "wallId " + wallId.Value + " is not a wall.",
                    new JObject { ["kind"] = "NotAWall" });
            if (!(wall.Location is LocationCurve lc) || !(lc.Curve is Line line))
                throw new McpException(-32003, "Wall " + wallId.Value + " is not straight; split_wall splits straight walls.",
                    new JObject { ["kind"] = "NotStraight" });
            if (wall.CurtainGrid != null)
                throw new McpException(-32003, "Wall " + wallId.Value + " is a curtain wall; split_wall splits basic and " +
                    "stacked walls.", new JObject { ["kind"] = "CurtainWall" });

            XYZ p0 = line.GetEndPoint(0), p1 = line.GetEndPoint(1);
            var dir = (p1 - p0).Normalize();
            double length = line.Length;
            // t is the distance from the wall's start along its line. A point is projected onto
            // the line: with p0 (0,0), p1 (10,0) and point (4,1.5), t = 4.
            double t = fromStart ?? (new XYZ(point.X, point.Y, p0.Z) - p0).DotProduct(dir);
            if (point != null)
            {
                // off is the perpendicular distance, 1.5 in that example. The limit is max(2, 4 ×
                // width): 2.0 ft for a 0.5 ft wall, 4.0 ft for a 1 ft wall.
                double off = (new XYZ(point.X, point.Y, p0.Z) - (p0 + dir * t)).GetLength();
                if (off > Math.Max(2.0, wall.Width * 4))
                    throw new McpException(-32602, "point is " + Math.Round(off, 2) + " ft from wall " + wallId.Value +
                        "'s location line; pass a point on the wall.",
                        new JObject { ["kind"] = "PointOffWall" });
            }
            // t must lie in [0.10, length − 0.10]; on a 10 ft wall that is 0.10 to 9.90. A
            // distanceFromStart beyond the wall's ends is caught here too.
            if (t < 0.10 || t > length - 0.10)
                throw new McpException(-32602, "The split is " + Math.Round(t, 3) + " ft from the wall's start on a " +
                    Math.Round(length, 3) + " ft wall: each piece must be at least " + 0.10 + " ft long.",
                    new JObject { ["kind"] = "SplitAtEnd", ["wallLength"] = McpGeom.Len(length),
                        ["distanceFromStart"] = McpGeom.Len(t) });

            XYZ split = p0 + dir * t;

            // Recorded before any move: the wall's inserts and where each sits along it;
            // a split point that falls inside one is refused.
            var inserts = new List<(FamilyInstance fi, double ti)>();
            // Openings are included, but only FamilyInstances with a point location are kept
            // below. Each ti is measured along the original line, before any move.
            foreach (ElementId id in wall.FindInserts(true, false, false, false))
            {
                if (!(doc.GetElement(id) is FamilyInstance fi) || !(fi.Location is LocationPoint loc)) continue;
                double ti = (loc.Point - p0).DotProduct(dir);
                double half = 0;
                // Half width comes from the first of window, generic or door width found on the
                // type, else 0. For a 3 ft door at ti 5, any t strictly between 3.45 and 6.55 is
                // refused.
                try { var p = fi.Symbol.get_Parameter(BuiltInParameter.WINDOW_WIDTH) ?? fi.Symbol.get_Parameter(BuiltInParameter.GENERIC_WIDTH) ?? fi.Symbol.get_Parameter(BuiltInParameter.DOOR_WIDTH); half = (p?.AsDouble() ?? 0) / 2; } catch { }
                if (Math.Abs(ti - t) < half + 0.05)
                    throw new McpException(-32003, "The split point falls inside " + fi.Category?.Name +
                        " " + fi.Id.GetIdValue() + " ('" + (fi.Symbol?.FamilyName ?? "") + ": " + (fi.Symbol?.Name ?? "") +
                        "'); move the point clear of it.",
                        new JObject { ["kind"] = "SplitThroughOpening", ["elementId"] = fi.Id.GetIdValue() });
                // Because any t within half + 0.05 of an insert is refused, no recorded insert
                // sits exactly at t. Each one later counts as either before or past the split.
                inserts.Add((fi, ti));
            }
            // face-hosted devices on the wall past the split: recorded as a report
            // item, not refused
            List<ElementId> hostedPast = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>().Where(f => f.Host?.Id == wall.Id && !inserts.Any(x => x.fi.Id == f.Id))
                .Where(f => f.Location is LocationPoint lpx && (lpx.Point - p0).DotProduct(dir) > t + 0.01)
                .Select(f => f.Id).ToList();

            return McpWriteScope.Write(uiapp, doc, "Split wall (MCP)", delegate
            {
                // the twin: a copy translated zero away carries copies of the inserts
                ElementId copyId = ElementTransformUtils.CopyElement(doc, wall.Id, XYZ.Zero).FirstOrDefault(i => doc.GetElement(i) is Wall);
                if (!(doc.GetElement(copyId) is Wall twin)) throw new McpException(-32000, "Revit did not copy the wall.",
                    new JObject { ["kind"] = "CopyFailed" });
                // Regenerate runs before the twin's copied inserts are looked up and measured
                // along the original line.
                doc.Regenerate();
                // the copy's inserts, with where each sits along the wall
                var copyInserts = twin.FindInserts(true, false, false, false)
                    .Select(i => doc.GetElement(i)).OfType<FamilyInstance>()
                    .Where(f => f.Location is LocationPoint)
                    .Select(f => (fi: f, ti: (((LocationPoint)f.Location).Point - p0).DotProduct(dir))).ToList();

                // parted records every other wall whose end is joined to either piece. Those ends
                // are disallowed now and re-allowed after the pieces move.
                var parted = new List<(Wall wall, int end)>();
                foreach (Wall other in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>())
                {
                    if (other.Id == wall.Id || other.Id == twin.Id) continue;
                    if (!(other.Location is LocationCurve olc)) continue;
                    for (int end = 0; end < 2; end++)
                    {
                        bool mine = false;
                        // A failure to read the joined elements is treated as no join at that end.
                        try { foreach (Element e in olc.get_ElementsAtJoin(end)) if (e.Id == wall.Id || e.Id == twin.Id) { mine = true; break; } } catch { }
                        if (mine) { WallUtils.DisallowWallJoinAtEnd(other, end); parted.Add((other, end)); }
                    }
                }
                // the geometry joins of both pieces are lifted too, and their partners kept
                var neighbours = new List<ElementId>();
                // Geometry joins of both pieces are undone, and each partner id is kept once for
                // rejoining later.
                foreach (Wall half in new Wall[] { wall, twin })
                    foreach (ElementId nid in JoinGeometryUtils.GetJoinedElements(doc, half).ToList())
                        try { JoinGeometryUtils.UnjoinGeometry(doc, half, doc.GetElement(nid)); if (!neighbours.Contains(nid)) neighbours.Add(nid); } catch { }
                // The two inner ends, the original's end 1 and the twin's end 0, are kept unjoined
                // until the inserts are sorted out; they are re-allowed further down.
                WallUtils.DisallowWallJoinAtEnd(wall, 1);
                WallUtils.DisallowWallJoinAtEnd(twin, 0);
                // move the pieces apart first, then re-join a neighbour only once both
                // halves are where they belong
                ((LocationCurve)twin.Location).Curve = Line.CreateBound(split, p1);
                ((LocationCurve)wall.Location).Curve = Line.CreateBound(p0, split);
                // The new curves must be in place before the outer joins are restored, so those
                // joins form against the trimmed pieces.
                doc.Regenerate();
                foreach (var (wallJ, end) in parted) WallUtils.AllowWallJoinAtEnd(wallJ, end);
                // a join that cannot form is skipped
                foreach (ElementId nid in neighbours)
                {
                    var partner = doc.GetElement(nid);
                    if (partner == null) continue;
                    // A piece is rejoined with a partner only if their boxes still touch and they
                    // are not already joined. A failed join is skipped.
                    foreach (Wall half in new Wall[] { wall, twin })
                        try { if (Touch(half, partner) && !JoinGeometryUtils.AreElementsJoined(doc, half, partner)) JoinGeometryUtils.JoinGeometry(doc, half, partner); } catch { }
                }
                // inserts (doors, windows…) past the split point now belong to the
                // twin, which holds copies of them: delete the originals there, and
                // the twin's copies that fall before the split
                var moved = new JArray();
                var drop = new List<ElementId>();
                // Each original insert past the split is matched to the twin's copy with the same
                // type at the same ti within 0.01. If none matches, newId is null, and the
                // original is deleted either way.
                foreach (var (fi, ti) in inserts.Where(x => x.ti > t))
                {
                    FamilyInstance onBackup = copyInserts.Where(c => c.fi.Symbol.Id == fi.Symbol.Id && Math.Abs(c.ti - ti) < 0.01)
                        .Select(c => c.fi).FirstOrDefault();
                    moved.Add(new JObject { ["oldId"] = fi.Id.GetIdValue(),
                        ["newId"] = onBackup != null ? (JToken)onBackup.Id.GetIdValue() : JValue.CreateNull(),
                        ["category"] = fi.Category?.Name });
                    // Only ids that still resolve are queued, so Delete receives no missing ids.
                    if (doc.GetElement(fi.Id) != null) drop.Add(fi.Id);
                }
                // The twin's copies before the split belong on the original's piece, so they are
                // removed.
                foreach (var (fi, ti) in copyInserts.Where(x => x.ti < t)) { if (doc.GetElement(fi.Id) != null) drop.Add(fi.Id); }
                if (drop.Count > 0) doc.Delete(drop);
                // The inner ends are re-allowed only after the deletions, so the two pieces can
                // join to each other.
                WallUtils.AllowWallJoinAtEnd(wall, 1);
                WallUtils.AllowWallJoinAtEnd(twin, 0);
                doc.Regenerate();
                // where each face-hosted element past the split is hosted now
                var devices = new JArray();
                // hostNow is read after the final Regenerate and is null when an element was left
                // with no host.
                foreach (ElementId id in hostedPast)
                {
                    if (!(doc.GetElement(id) is FamilyInstance fi)) continue;
                    Element host = fi.Host;
                    devices.Add(new JObject { ["elementId"] = id.GetIdValue(), ["category"] = fi.Category?.Name,
                        ["family"] = fi.Symbol?.FamilyName,
                        ["hostNow"] = host == null ? (JToken)JValue.CreateNull() : host.Id.GetIdValue() });
                }
                var j = new JObject
                {
                    ["originalWall"] = WallJson(doc, wall),
                    ["newWall"] = WallJson(doc, twin),
                    ["splitPoint"] = McpGeom.Point(split),
                    ["distanceFromStart"] = McpGeom.Len(t),
                };
                // movedInserts and its note are added only when at least one insert was past the
                // split.
                if (moved.Count > 0)
                {
                    j["movedInserts"] = moved;
                    j["movedInsertsNote"] = "Doors and windows past the split point now belong to the new wall: they were " +
                        "re-created there (newId), so tags or schedules keyed to the old ids need checking.";
                }
                if (devices.Count > 0)
                {
                    j["devicesPastSplit"] = devices;
                    // stuck counts devices with a null host, and the note gains a rehost
                    // instruction only when it is above 0.
                    int stuck = devices.Count(s => s["hostNow"].Type == JTokenType.Null);
                    j["devicesPastSplitNote"] = "These face-hosted elements were on the wall past the split point; " +
                        "hostNow is where each is now. Revit usually moves one onto the new wall itself, but can leave " +
                        "it in place with no host" + (stuck > 0 ? $" ({stuck} here have hostNow null): put those on the " +
                        "new wall with transform_elements op rehost (newWall.wallId)." : ".");
                }
                return j;
            });
        }
    }
}
