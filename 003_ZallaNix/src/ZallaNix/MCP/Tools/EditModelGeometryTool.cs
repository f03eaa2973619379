/*
 * Runs one named geometry operation against a Revit document, always inside RevitDispatcher after
 * resolving the target document from the arguments. Solids and pads are each built in one
 * McpWriteScope. Sleeves and openings first gather crossings: the runs to check, candidate walls,
 * floors and roofs in the host model and in loaded links, and the merged stretches of each run's
 * centre line that lie inside those hosts' solids. Each crossing is then placed, or only reported
 * on a dry run, and each sleeve or opening is made in its own SubTransaction so one refusal leaves
 * the others standing. Re-runs look for earlier results first: pad floors by their Comments,
 * sleeves by Comments at the crossing's middle, openings by bounding box in the same host. All
 * lengths are internal feet; output keys and rounding follow McpUnits.Current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Structure.StructuralSections;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using static ZallaNix.MCP.Tools.McpGeom;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Model geometry edits: DirectShape solids, housekeeping pads under equipment, sleeves and openings
    /// where a straight pipe, duct, conduit or cable tray crosses a wall, floor or roof, and the
    /// architectural wall / floor / ceiling operations.
    ///
    /// Crossings are measured on the run's own centre line against the host's actual solids, in the host
    /// model and (optionally) in loaded links. A run lying inside a host, crossing its face at under ~15°,
    /// is counted but gets nothing.
    /// </summary>
    internal static partial class EditModelGeometryTool
    {
        /// <summary>
        /// The tool name, passed to OpTool.Unhandled when the op string matches no case.
        /// </summary>
        public const string Name = "edit_model_geometry";

        /// <summary>Start of the Comments a pad floor carries; the equipment id follows.</summary>
        private const string PadComment = "Housekeeping pad for ";

        /// <summary>
        /// |cos| between the run and a host's normal below which the run counts as running ALONG the host
        /// rather than through it.
        /// </summary>
        private const double AlongCosine = 0.26; // ~15°

        /// <summary>
        /// One crossing: where a segment of a run enters a host and where it leaves, in host coordinates,
        /// and the run's section. Entry/Exit sit on the run's own centre line.
        /// </summary>
        private sealed class Crossing
        {
            /// <summary>
            /// The MEP element whose centre line was tested; it always lives in the host document,
            /// even when Host is in a link.
            /// </summary>
            public MEPCurve Run;
            /// <summary>
            /// The run's location line in host coordinates; only straight runs reach a Crossing.
            /// </summary>
            public Line Axis;
            public Section Sec;
            /// <summary>
            /// The wall, floor or roof that was crossed; it belongs to Scope.Doc, which is a link
            /// document when Scope.IsLink.
            /// </summary>
            public Element Host;
            /// <summary>
            /// The document the host came from; its PointFromHost / PointToHost convert between
            /// host and link coordinates.
            /// </summary>
            public LinkScope Scope;
            /// <summary>
            /// "wall", "roof" or "floor", chosen in FindCrossings from the host's class.
            /// </summary>
            public string Kind;
            public XYZ Entry, Exit;
        }

        /// <summary>A run's outer section, insulation included.</summary>
        private sealed class Section
        {
            /// <summary>
            /// When true, Height is set equal to Width and Width is the outside diameter.
            /// </summary>
            public bool Round;
            /// <summary>
            /// Across the run in feet: outside diameter for round sections, else the width; zero
            /// when no size parameter had a value.
            /// </summary>
            public double Width;
            public double Height;
            /// <summary>X and Y axes of an end connector's coordinate system — how the section stands across the run.</summary>
            public XYZ WDir, HDir;
            /// <summary>Insulation thickness is included in Width and Height.</summary>
            public bool Insulated;
        }

        /// <summary>
        /// Picks both the key suffix and the rounding of every unit-dependent output value below.
        /// </summary>
        private static bool Metric => McpUnits.Current.Length.Metric;

        /// <summary>
        /// Example: stem "size" gives "sizeMeters" in a metric project and "sizeFeet" otherwise.
        /// </summary>
        private static string NamedLengthKey(string stem) => stem + (Metric ? "Meters" : "Feet");

        /// <summary>
        /// Example: stem "thickness" gives "thicknessMm" or "thicknessInches".
        /// </summary>
        private static string NamedSmallKey(string stem) => stem + (Metric ? "Mm" : "Inches");

        /// <summary>
        /// Converts internal feet for small sizes: 0.5/12 ft gives 12.7 (mm, one decimal) or 0.5
        /// (inches, three decimals).
        /// </summary>
        private static double Small(double internalFeet) =>
            Metric ? Math.Round(internalFeet * 304.8, 1) : Math.Round(internalFeet * 12, 3);

        /// <summary>
        /// Writes the converted value under the unit-dependent key, so callers pass only the stem.
        /// </summary>
        private static void SetNamedSmall(JObject o, string stem, double internalFeet) =>
            o[NamedSmallKey(stem)] = Small(internalFeet);

        /// <summary>
        /// Human-readable size for reports and sleeve Comments: 0.5 ft gives "152.4 mm" or 6".
        /// </summary>
        private static string SmallLabel(double internalFeet) =>
            Metric
                ? FormattableString.Invariant($"{internalFeet * 304.8:0.#} mm")
                : FormattableString.Invariant($"{internalFeet * 12:0.###}\"");

        /// <summary>
        /// Every op runs inside RevitDispatcher.RunAsync so all Revit API calls happen in its
        /// callback; the target document is resolved before the op is chosen, and an unknown op
        /// throws.
        /// </summary>
        public static Task<JToken> ExecuteAsync(string op, JObject args)
        {
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;

                switch (op)
                {
                    case "solid":    return Solids(uiapp, doc, args);
                    case "pad":      return Pads(uiapp, doc, args);
                    // Sleeve and opening share the crossing search; the flag only decides what is
                    // placed at each crossing.
                    case "sleeve":   return Penetrations(uiapp, doc, args, sleeve: true);
                    case "opening":  return Penetrations(uiapp, doc, args, sleeve: false);

                    // ------------------------------ architectural geometry -----------------------------
                    case "wall":     return ArchitectureOps.Walls(uiapp, doc, args);
                    // Floors and ceilings share one builder; the final flag selects the ceiling
                    // case.
                    case "floor":    return ArchitectureOps.Floors(uiapp, doc, args, false);
                    case "ceiling":  return ArchitectureOps.Floors(uiapp, doc, args, true);
                    case "edit_wall":   return ArchitectureOps.EditWalls(uiapp, doc, args);
                    case "split_wall":  return ArchitectureOps.SplitWall(uiapp, doc, args);

                    default: throw OpTool.Unhandled(Name, op);
                }
            });
        }

        // --------------------------------------------------------------------- solids

        /// <summary>
        /// DirectShapes: fixed solid masses with no type and no parameters.
        /// </summary>
        private static JToken Solids(UIApplication uiapp, Document doc, JObject args)
        {
            // The solids array is required; each entry is read as one shape profile.
            var items = OpArgs.RequireArray(args, "solids");
            // The category is resolved once for the whole batch and defaults to Generic Models.
            var category = ShapeProfiles.ProjectCategory(doc, args.Value<string>("category"), "OST_GenericModel");

            var result = new JObject { ["document"] = doc.Title };
            // All items are made inside one write scope named "Create solids".
            return McpWriteScope.Write(uiapp, doc, "Create solids", () =>
            {
                var made = new JArray();
                for (int i = 0; i < items.Count; i++)
                {
                    // A copy of the loop counter, so the lambda captures this iteration's value
                    // rather than the shared loop variable.
                    int index = i;
                    // Each item goes through FamilyDrawingShared.Item with the array name, its
                    // index and a message for the case where nothing was made.
                    made.Add(FamilyDrawingShared.Item("solids", index, () =>
                    {
                        var item = (JObject)items[index];
                        var profile = ShapeProfiles.Read(item);
                        var ds = ShapeProfiles.ProjectSolid(doc, profile, category, item.Value<string>("name"));
                        // Regenerated before the bounding box is read so the box reflects the
                        // newly made DirectShape.
                        doc.Regenerate();
                        return new JObject
                        {
                            ["id"] = ds.Id.GetIdValue(),
                            ["shape"] = profile.Shape,
                            ["element"] = "DirectShape",
                            ["category"] = ds.Category?.Name,
                            ["boundingBox"] = Bbox(ds.get_BoundingBox(null)),
                        };
                    }, "Nothing was created (rolled back)."));
                }
                result["solids"] = made;
                result["note"] = "DirectShapes: fixed masses with no type or parameters; a solid that must flex or carry connectors belongs in a family.";
                return result;
            });
        }

        // ------------------------------------------------------------------ pads

        /// <summary>
        /// Housekeeping pads: a floor under each equipment instance, sized from the footprint of its solid
        /// geometry plus a margin. Unless <c>raiseEquipment</c> is false the instance is raised onto the pad.
        /// Each pad's Comments name the equipment id, so a re-run does not make a second one.
        /// </summary>
        private static JToken Pads(UIApplication uiapp, Document doc, JObject args)
        {
            // Duplicate ids are removed so one instance yields one row and one pad.
            var ids = OpArgs.RequireArray(args, "equipmentIds")
                .Select(t => t.Value<long>()).Distinct().ToList();
            // The default thickness is one third of a foot, 4 inches.
            double thickness = OpArgs.Length(args, "thickness") ?? 0.25 / 0.75;
            // The default margin round the footprint is 6 inches on every side.
            double margin = OpArgs.Length(args, "margin") ?? 6.0 / 12.0;
            // Written as a negated comparison so a NaN thickness is rejected along with zero and
            // negatives.
            if (!(thickness > 0.0001)) throw new McpException(-32602, "thickness must be positive.", null);
            if (margin < 0) throw new McpException(-32602, "margin cannot be negative.", null);
            // Raising the equipment onto the pad is on unless the caller passes false.
            bool raise = args.Value<bool?>("raiseEquipment") ?? true;

            // Solids whose graphics style names one of these are not part of the footprint.
            var ignore = args["ignoreSubcategories"] is JArray ig
                ? ig.Select(t => t.ToString()).Where(s => s.Length > 0).ToList()
                : new List<string> { "Clearance" };

            // The label names the pad type, so a later run with the same thickness finds the same
            // type; e.g. 1/3 ft gives "4 in", or "101.6 mm" when metric or thicknessMm was passed.
            string thicknessLabel = args["thicknessMm"] != null || Metric
                ? FormattableString.Invariant($"{thickness * 304.8:0.#} mm")
                : FormattableString.Invariant($"{thickness * 12:0.##} in");

            var result = new JObject { ["document"] = doc.Title };
            return McpWriteScope.Write(uiapp, doc, "Create housekeeping pads", () =>
            {
                // The type is resolved inside the write scope because PadType may duplicate a
                // floor type; a created type is reported into result.
                var type = PadType(doc, args.Value<long?>("floorTypeId"), thickness, thicknessLabel, result);
                // The type's own compound-structure width wins over the thickness argument, so a
                // given floorTypeId sets how far equipment is raised; thickness is used only when
                // the type has no structure.
                double cover = type.GetCompoundStructure()?.GetWidth() ?? thickness;

                var pads = new JArray();
                var skipped = new JArray();
                // Each id gets a row; PadOne fills it and returns null on success or a reason,
                // which sends the row to skipped instead.
                foreach (long id in ids)
                {
                    var row = new JObject { ["equipmentId"] = id };
                    string reason = PadOne(doc, id, type, cover, margin, raise, ignore, row);
                    if (reason is null) pads.Add(row);
                    else { row["reason"] = reason; skipped.Add(row); }
                }
                result["floorTypeId"] = type.Id.GetIdValue();
                result["floorType"] = type.Name;
                // Reports the actual cover used, which can differ from the requested thickness
                // when floorTypeId was given.
                SetNamedSmall(result, "thickness", cover);
                result["pads"] = pads;
                if (skipped.Count > 0) result["skipped"] = skipped;
                return result;
            });
        }

        /// <summary>
        /// One equipment instance's pad. Returns why it was passed over, or null when a pad was made.
        /// </summary>
        private static string PadOne(Autodesk.Revit.DB.Document doc, long id, FloorType type, double thickness, double margin, bool raise,
                                     List<string> ignore, JObject row)
        {
            // Null for a missing id as well as for any element that is not a family instance.
            var fi = doc.GetElement(id.MakeElementId()) as FamilyInstance;
            if (fi is null) return "not a family instance";

            row["name"] = fi.Symbol?.FamilyName + ": " + fi.Name;

            // A pad made on an earlier run is reported, not made again.
            var exists = new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>()
                .FirstOrDefault(f =>
                {
                    // Floors without Comments read as an empty string and never match.
                    string m = f.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
                    // Matches "Housekeeping pad for 12 (M-1)" or exactly "Housekeeping pad for
                    // 12"; the trailing space stops id 12 from matching a pad made for 123.
                    return m.StartsWith(PadComment + id + " ", StringComparison.Ordinal) || m == PadComment + id;
                });
            if (exists is not null)
            {
                row["padId"] = exists.Id.GetIdValue();
                return "already has a pad";
            }

            // The total transform carries the instance's rotation and position and is used both to
            // measure and to place the pad.
            var tf = fi.GetTotalTransform();
            // Only an instance whose local Z is world Z has a flat footprint; a rotation about Z
            // alone still passes.
            if (!tf.BasisZ.IsAlmostEqualTo(XYZ.BasisZ))
                return "not upright (tilted or upside down), so it has no footprint on a floor";

            // Edge points of the instance's solids, minus the ignored subcategories, all in
            // project coordinates.
            var pts = SolidPoints(doc, fi, ignore);
            if (pts.Count == 0) return "no solid geometry to take a footprint from";

            // The footprint on its own axes, then given back in project coordinates: the pad follows the
            // instance's rotation, not the world's.
            var inv = tf.Inverse;
            // Start values that any real point replaces; minZ is tracked in project coordinates,
            // which matches local Z for an upright instance.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue, minZ = double.MaxValue;
            foreach (var p in pts)
            {
                var l = inv.OfPoint(p);
                minX = Math.Min(minX, l.X); maxX = Math.Max(maxX, l.X);
                minY = Math.Min(minY, l.Y); maxY = Math.Max(maxY, l.Y);
                minZ = Math.Min(minZ, p.Z);
            }

            // A pad floor must be hosted on a level, so an instance without one is skipped.
            var level = LevelOf(doc, fi);
            if (level is null) return "has no level to put a pad on";

            // With raising, the pad top sits where the equipment bottom will be after the move:
            // bottom 10.0 ft and cover 0.333 ft give a top at 10.333 ft.
            double topZ = raise ? minZ + thickness : minZ;
            // The floor is drawn at the level's elevation; the height offset below lifts it to
            // topZ.
            double levelZ = level.ProjectElevation;

            // Local rectangle grown by the margin, mapped back to project space and flattened to
            // the level; a 2 x 3 ft footprint with a 0.5 ft margin becomes a 3 x 4 ft pad.
            var corners = new[]
            {
                new XYZ(minX - margin, minY - margin, 0),
                new XYZ(maxX + margin, minY - margin, 0),
                new XYZ(maxX + margin, maxY + margin, 0),
                new XYZ(minX - margin, maxY + margin, 0),
            }.Select(c => { var p = tf.OfPoint(c); return new XYZ(p.X, p.Y, levelZ); }).ToList();

            // Four lines from corner i to corner (i+1) mod 4 close the loop in the order the
            // corners were listed.
            var loop = CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(corners[i], corners[(i + 1) % 4])).ToList());
            var floor = Floor.Create(doc, new List<CurveLoop> { loop }, type.Id, level.Id);
            // The offset is measured from the level: level at 10.0 ft and topZ 10.333 ft give
            // 0.333 ft above level.
            floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(topZ - levelZ);
            try
            {
                // Marks the pad non-structural; any failure here is ignored and the pad is kept.
                floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.Set(0);
            }
            catch { }
            // The equipment's Mark, when present, is added in parentheses after the id, which the
            // match above still recognises.
            var mark = fi.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
            floor.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(
                PadComment + id + (string.IsNullOrWhiteSpace(mark) ? "" : " (" + mark + ")"));

            if (raise)
            {
                // The instance moves up by exactly the pad's cover, onto the pad top computed
                // above.
                ElementTransformUtils.MoveElement(doc, fi.Id, new XYZ(0, 0, thickness));
                McpUnits.SetNamedLength(row, "raised", thickness);
            }

            // Regenerated so the floor's bounding box and the moved equipment's geometry are
            // current for the report.
            doc.Regenerate();
            var bbox = floor.get_BoundingBox(null);
            row["padId"] = floor.Id.GetIdValue();
            row["levelId"] = level.Id.GetIdValue();
            // Falls back to the computed top and bottom when the floor has no bounding box yet.
            row["padTop"] = Len(bbox?.Max.Z ?? topZ);
            row["padBottom"] = Len(bbox?.Min.Z ?? topZ - thickness);
            // Reported size is footprint plus the margin on both sides, along the instance's own
            // axes.
            row[NamedLengthKey("size")] = new JObject { ["x"] = Len(maxX - minX + 2 * margin), ["y"] = Len(maxY - minY + 2 * margin) };
            if (raise)
            {
                // Re-measured after the move so the report shows where the equipment bottom
                // actually ended up.
                var after = SolidPoints(doc, fi, ignore);
                if (after.Count > 0) row["equipmentBottom"] = Len(after.Min(p => p.Z));
                // Connected runs are counted only to warn that they moved with the equipment.
                int branches = ConnectedCount(fi);
                if (branches > 0) row["note"] = $"{branches} connected run(s) moved with it; check their slopes / fittings.";
            }
            return null;
        }

        /// <summary>
        /// Every edge point of the element's solid geometry in project coordinates, skipping solids whose
        /// graphics style names one of <paramref name="ignore"/>.
        /// </summary>
        private static List<XYZ> SolidPoints(Document doc, Element e, List<string> ignore)
        {
            // Fine detail with hidden objects excluded, the same options FindCrossings uses for
            // hosts.
            var pts = new List<XYZ>();
            var opts = new Options { DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false };
            CollectSolidPoints(e.get_Geometry(opts), doc, ignore, pts);
            return pts;
        }

        private static void CollectSolidPoints(GeometryElement ge, Document doc, List<string> ignore, List<XYZ> pts)
        {
            if (ge is null) return;
            foreach (GeometryObject obj in ge)
            {
                // Nested family geometry is opened with GetInstanceGeometry, which gives it in the
                // parent's placed coordinates, and searched the same way.
                if (obj is GeometryInstance gi)
                {
                    CollectSolidPoints(gi.GetInstanceGeometry(), doc, ignore, pts);
                    continue;
                }
                // Non-solid objects and solids with no volume add no points.
                if (obj is not Solid solid || solid.Volume < 1e-9) continue;
                // The style check runs only when something is to be ignored and the solid has a
                // graphics style.
                if (ignore.Count > 0 && doc.GetElement(solid.GraphicsStyleId) is GraphicsStyle style)
                {
                    // Prefers the style's subcategory name, then the style's own name.
                    string styleName = style.GraphicsStyleCategory?.Name ?? style.Name ?? "";
                    // Case-insensitive substring match, so "Clearance" also drops a "Service
                    // Clearance" subcategory.
                    if (ignore.Any(x => styleName.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                }
                // Tessellated edge points stand for the solid; their extremes give the footprint
                // and lowest Z.
                foreach (Edge edge in solid.Edges) pts.AddRange(edge.Tessellate());
            }
        }

        /// <summary>How many of the instance's connectors are connected.</summary>
        private static int ConnectedCount(FamilyInstance fi)
        {
            int n = 0;
            // Any API failure ends counting and returns what was counted so far.
            try
            {
                // Families without an MEP model or connector manager count as having no
                // connections.
                var cm = fi.MEPModel?.ConnectorManager;
                if (cm is null) return 0;
                foreach (Connector c in cm.Connectors)
                    if (c.IsConnected) n++;
            }
            catch { }
            return n;
        }

        /// <summary>
        /// The floor type a pad is built from: the one given, else a "Housekeeping Pad" type made from an
        /// ordinary project floor type — one layer of concrete (if the project has one) with exactly the
        /// thickness. A type made for us is reported back.
        /// </summary>
        private static FloorType PadType(Document doc, long? floorTypeId, double thickness, string label, JObject result)
        {
            // A given type is used unchanged, with its own thickness.
            if (floorTypeId.HasValue)
            {
                // Throws with kind NotAFloorType rather than falling back to a made type.
                if (doc.GetElement(floorTypeId.Value.MakeElementId()) is not FloorType given)
                    throw new McpException(-32602, $"floorTypeId {floorTypeId} is not a floor type.",
                        new JObject { ["kind"] = "NotAFloorType" });
                return given;
            }

            // Example: a 4-inch pad looks for or makes "Housekeeping Pad 4 in".
            string name = "Housekeeping Pad " + label;
            var floorTypes = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().ToList();
            // Case-insensitive reuse, so repeated runs with the same label share one type.
            var made = floorTypes.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
            if (made is not null) return made;

            // The basis is the alphabetically first non-foundation floor type that has a layer
            // structure.
            var basis = floorTypes.Where(t => !t.IsFoundationSlab && t.GetCompoundStructure() != null)
                .OrderBy(t => t.Name).FirstOrDefault();
            if (basis is null) throw new McpException(-32003, "This project has no floor type to make a pad type from; pass floorTypeId.",
                                  new JObject { ["kind"] = "NoFloorType" });

            // Concrete is sought in falling preference: exact name "Concrete", then the shortest
            // cast-in-place name, then the shortest concrete name without masonry, block, CMU or
            // precast, then any concrete.
            var materials = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList();
            var concrete = materials.FirstOrDefault(m => string.Equals(m.Name, "Concrete", StringComparison.OrdinalIgnoreCase))
                ?? materials.Where(m => NameHas(m, "Cast-in-Place") || NameHas(m, "Cast in Place")).OrderBy(m => m.Name.Length).FirstOrDefault()
                ?? materials.Where(m => NameHas(m, "Concrete") && !NameHas(m, "Masonry") && !NameHas(m, "Block") && !NameHas(m, "CMU") && !NameHas(m, "Precast")).OrderBy(m => m.Name.Length).FirstOrDefault()
                ?? materials.Where(m => NameHas(m, "Concrete")).OrderBy(m => m.Name.Length).FirstOrDefault();

            // The duplicate keeps the basis type's other properties; only its structure is
            // replaced.
            var dup = (FloorType)basis.Duplicate(name);
            // One structural layer exactly as thick as requested; with no concrete found the layer
            // has no material.
            var cs = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, thickness, concrete?.Id ?? ElementId.InvalidElementId);
            var src = basis.GetCompoundStructure();
            // End cap and opening wrapping are copied from the basis; a refused wrapping copy is
            // ignored.
            cs.EndCap = src.EndCap;
            try { cs.OpeningWrapping = src.OpeningWrapping; } catch { }
            dup.SetCompoundStructure(cs);
            result["createdFloorType"] = new JObject
            {
                ["id"] = dup.Id.GetIdValue(),
                ["name"] = name,
                ["material"] = concrete?.Name,
                ["copiedFrom"] = basis.Name,
            };
            return dup;
        }

        /// <summary>
        /// Case-insensitive substring test on a material's name.
        /// </summary>
        internal static bool NameHas(Material m, string s) => m.Name.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;

        // --------------------------------------------------------------- sleeves and openings

        /// <summary>
        /// Sleeves (round runs only) or openings for every crossing found. <c>dryRun</c> reports without placing.
        /// </summary>
        private static JToken Penetrations(UIApplication uiapp, Document doc, JObject args, bool sleeve)
        {
            // A dry run finds and sizes everything but places nothing.
            bool dryRun = args.Value<bool?>("dryRun") ?? false;
            // At most this many crossings are handled; 200 unless given.
            int maxResults = ArgParse.ReadMaxResults(args, 200);
            bool includeLinks = args.Value<bool?>("includeLinks") ?? true;
            var hostKinds = ReadHosts(args);

            // Clearance is per side: 0.5 inch around a sleeve and 1 inch around an opening by
            // default.
            double clearance = OpArgs.Length(args, "clearance") ?? (sleeve ? 0.5 / 12.0 : 1.0 / 12.0);
            if (clearance < 0) throw new McpException(-32602, "clearance cannot be negative.", null);
            // Extension beyond the host faces applies only to sleeves; openings always use zero.
            double extend = sleeve ? OpArgs.Length(args, "extend") ?? 0 : 0;
            if (extend < 0) throw new McpException(-32602, "extend cannot be negative.", null);
            // Rounding of the sleeve diameter up to a step applies only to sleeves; zero means no
            // rounding.
            double roundUp = sleeve ? OpArgs.Length(args, "roundUpTo") ?? 0 : 0;
            if (roundUp < 0) throw new McpException(-32602, "roundUpToInches / roundUpToMm cannot be negative.", null);

            var runs = Runs(doc, args);
            var skipped = new JArray();
            var alongExamples = new List<JObject>();
            // Non-straight runs are written straight into skipped, and along-the-host stretches
            // are only counted, so they never become crossings.
            var crossings = FindCrossings(doc, runs, hostKinds, includeLinks, skipped, out int alongCount, alongExamples);
            int total = crossings.Count;
            // The full count is kept in total so the report can say how many were left over.
            if (crossings.Count > maxResults) crossings = crossings.Take(maxResults).ToList();

            var result = new JObject
            {
                ["document"] = doc.Title,
                ["runsChecked"] = runs.Count,
                ["penetrationCount"] = total,
                ["dryRun"] = dryRun,
            };
            if (alongCount > 0)
            {
                result["runningAlongInsideCount"] = alongCount;
                result["runningAlongInsideExamples"] = new JArray(alongExamples.Cast<object>().ToArray());
                result["runningAlongInsideNote"] = "Runs lying inside a wall or floor (crossing its face at under ~15°) are not penetrations and get nothing; they are counted here because they usually mean a run modelled in the wrong place.";
            }
            if (total > crossings.Count) result["notHandledCount"] = total - crossings.Count;

            // For sleeves exactly one of these ends up set: a family type from familyTypeId, or a
            // DirectShape category.
            FamilySymbol symbol = null;
            ElementId dsCategory = null;
            if (sleeve)
            {
                long? typeId = args.Value<long?>("familyTypeId");
                if (typeId.HasValue)
                {
                    symbol = doc.GetElement(typeId.Value.MakeElementId()) as FamilySymbol
                        ?? throw new McpException(-32602, $"familyTypeId {typeId} is not a family type.",
                            new JObject { ["kind"] = "NotAFamilySymbol" });
                }
                else dsCategory = ShapeProfiles.ProjectCategory(doc, args.Value<string>("category"), "OST_GenericModel");
            }
            // Family parameter names written on a placed sleeve family; "Diameter" and "Length"
            // unless given.
            string diaName = args.Value<string>("diameterParameter") ?? "Diameter";
            string lenName = args.Value<string>("lengthParameter") ?? "Length";

            // Shared by the dry-run and write paths; rows with a reason join the same skipped list
            // as non-straight runs.
            JArray Place()
            {
                var rows = new JArray();
                foreach (var c in crossings)
                {
                    var row = Describe(c);
                    string reason = sleeve
                        ? Sleeve(doc, c, row, dryRun, clearance, extend, roundUp, symbol, dsCategory, diaName, lenName)
                        : Opening(doc, c, row, dryRun, clearance);
                    if (reason is not null)
                    {
                        row["reason"] = reason;
                        skipped.Add(row);
                    }
                    else rows.Add(row);
                }
                return rows;
            }

            // Place runs outside any write scope here; Sleeve and Opening return before changing
            // anything when dryRun is set.
            if (dryRun)
            {
                result[sleeve ? "sleeves" : "openings"] = Place();
                AttachSkipped(result, skipped);
                result["note"] = "Dry run: nothing was changed. The listed rows are what would be made.";
                return result;
            }

            // The real placement runs inside one write scope, with each sleeve or opening in its
            // own sub-transaction within it.
            return McpWriteScope.Write(uiapp, doc, sleeve ? "Place sleeves" : "Cut openings", () =>
            {
                result[sleeve ? "sleeves" : "openings"] = Place();
                AttachSkipped(result, skipped);
                if (sleeve && symbol is null)
                    result["note"] = "Sleeves are DirectShapes named 'Sleeve' (Comments say what each is for). Pass familyTypeId to place your own sleeve family instead.";
                return result;
            });
        }

        /// <summary>The skipped rows, at most 100 of them listed.</summary>
        private static void AttachSkipped(JObject result, JArray skipped)
        {
            if (skipped.Count == 0) return;
            // skippedCount always carries the full total even when the list is cut.
            result["skippedCount"] = skipped.Count;
            // Only the first 100 rows are copied into the report.
            result["skipped"] = skipped.Count > 100 ? new JArray(skipped.Take(100).ToArray<object>()) : skipped;
        }

        /// <summary>Which host kinds to check: walls, floors and roofs by default.</summary>
        private static HashSet<string> ReadHosts(JObject args)
        {
            var kinds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (args["hosts"] is JArray list && list.Count > 0)
            {
                foreach (var t in list)
                {
                    // Normalised by trimming, lowercasing and dropping trailing s, so "Walls"
                    // becomes "wall".
                    string kind = t.ToString().Trim().ToLowerInvariant().TrimEnd('s');
                    // Any other word throws, so a misspelt host kind never silently drops hosts.
                    if (kind != "wall" && kind != "floor" && kind != "roof")
                        throw new McpException(-32602, $"hosts entry '{t}' must be walls, floors or roofs.", null);
                    kinds.Add(kind);
                }
            }
            else
            {
                // With no hosts array, or an empty one, all three kinds are checked.
                kinds.Add("wall");
                kinds.Add("floor");
                kinds.Add("roof");
            }
            return kinds;
        }

        /// <summary>
        /// The runs to check: the given element ids, else every pipe, duct, conduit and cable tray of the
        /// given categories (optionally on one reference level). Flex pipes and flex ducts are not runs.
        /// </summary>
        private static List<MEPCurve> Runs(Document doc, JObject args)
        {
            var runs = new List<MEPCurve>();
            // Explicit ids replace the category search; one bad id throws for the whole call.
            if (args["elementIds"] is JArray ids && ids.Count > 0)
            {
                foreach (var t in ids)
                {
                    long id = t.Value<long>();
                    var e = doc.GetElement(id.MakeElementId());
                    if (e is not MEPCurve run || e is FlexPipe || e is FlexDuct)
                        throw new McpException(-32602, $"elementIds: {id} is not a pipe, duct, conduit or cable tray.",
                            new JObject { ["kind"] = "NotARun" });
                    runs.Add(run);
                }
                // Explicit runs keep the order given.
                return runs;
            }

            // The default categories are pipes, ducts, conduits and cable trays.
            var names = (args["categories"] as JArray)?.Select(t => t.ToString()).ToList()
                ?? new List<string> { "OST_PipeCurves", "OST_DuctCurves", "OST_Conduit", "OST_CableTray" };
            var cats = new List<BuiltInCategory>();
            foreach (string name in names)
            {
                // "PipeCurves" becomes "OST_PipeCurves"; names are parsed ignoring case.
                string full = name.StartsWith("OST_", StringComparison.OrdinalIgnoreCase) ? name : "OST_" + name;
                if (!Enum.TryParse(full, true, out BuiltInCategory bic))
                    throw new McpException(-32602, "categories: '" + name + "' is not a BuiltInCategory name.", null);
                cats.Add(bic);
            }

            long? levelId = args.Value<long?>("levelId");
            foreach (Element e in new FilteredElementCollector(doc).WherePasses(new ElementMulticategoryFilter(cats)).WhereElementIsNotElementType())
            {
                if (e is not MEPCurve run || e is FlexPipe || e is FlexDuct) continue;
                // With levelId set, runs with no reference level are left out as well.
                if (levelId.HasValue && run.ReferenceLevel?.Id.GetIdValue() != levelId.Value) continue;
                runs.Add(run);
            }
            // Sorted by id so results come out in a stable order.
            return runs.OrderBy(m => m.Id.GetIdValue()).ToList();
        }

        /// <summary>
        /// A run's outer section from its size parameters (outside diameter first), with insulation added
        /// on every side and the axes of its first end connector.
        /// </summary>
        private static Section SectionOf(Document doc, MEPCurve run)
        {
            var sec = new Section();
            // Pipes use outside diameter, falling back to the diameter parameter when that reads
            // zero.
            if (run is Pipe)
            {
                sec.Round = true;
                sec.Width = ParamDouble(run, BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
                if (sec.Width <= 0) sec.Width = ParamDouble(run, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            }
            else if (run is Conduit)
            {
                sec.Round = true;
                sec.Width = ParamDouble(run, BuiltInParameter.RBS_CONDUIT_OUTER_DIAM_PARAM);
                if (sec.Width <= 0) sec.Width = ParamDouble(run, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
            }
            else if (run is CableTray)
            {
                // Cable trays are always rectangular: width and height.
                sec.Width = ParamDouble(run, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM);
                sec.Height = ParamDouble(run, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);
            }
            else
            {
                // Ducts and any other run: round when a curve diameter is set, else width by
                // height.
                double diameter = ParamDouble(run, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                if (diameter > 0)
                {
                    sec.Round = true;
                    sec.Width = diameter;
                }
                else
                {
                    sec.Width = ParamDouble(run, BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                    sec.Height = ParamDouble(run, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                }
            }
            if (sec.Round) sec.Height = sec.Width;

            try
            {
                // Only the first insulation with positive thickness counts, added on both sides: a
                // 4-inch pipe with 1-inch insulation reads 6 inches.
                foreach (ElementId id in InsulationLiningBase.GetInsulationIds(doc, run.Id))
                {
                    double t = doc.GetElement(id) is InsulationLiningBase ins ? ins.Thickness : 0;
                    if (t > 0)
                    {
                        sec.Width += 2 * t;
                        sec.Height += 2 * t;
                        sec.Insulated = true;
                        break;
                    }
                }
            }
            catch { }

            try
            {
                // Axes come from the first End connector; without one WDir and HDir stay null and
                // SectionSamples picks its own axes.
                foreach (Connector con in run.ConnectorManager.Connectors)
                {
                    if (con.ConnectorType != ConnectorType.End) continue;
                    sec.WDir = con.CoordinateSystem.BasisX;
                    sec.HDir = con.CoordinateSystem.BasisY;
                    break;
                }
            }
            catch { }
            return sec;
        }

        private static double ParamDouble(MEPCurve run, BuiltInParameter bip)
        {
            try
            {
                var p = run.get_Parameter(bip);
                // Zero stands for absent, unset or unreadable, which SectionOf treats as "try the
                // next parameter".
                return p != null && p.HasValue ? p.AsDouble() : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>A straight wall's orientation, or null for a curved one.</summary>
        private static XYZ SafeOrientation(Wall w)
        {
            try
            {
                // A wall without a straight location line gets null, which turns off the
                // along-the-host test for it.
                return w.Location is LocationCurve lc && lc.Curve is Line ? w.Orientation : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Every place a straight run passes through a host's solid, in the host model and in loaded links.
        /// Curtain walls are not hosts. A segment lying inside a wall, floor or roof is counted in
        /// <paramref name="alongCount"/> instead.
        /// </summary>
        private static List<Crossing> FindCrossings(Document doc, List<MEPCurve> runs, HashSet<string> kinds, bool includeLinks,
                                                    JArray skipped, out int alongCount, List<JObject> alongExamples)
        {
            alongCount = 0;
            // The host model comes first as a scope with no link, then every loaded link when
            // includeLinks is set.
            var scopes = new List<LinkScope> { LinkScope.Open(doc, null) };
            if (includeLinks) scopes.AddRange(LinkScope.AllLoaded(doc));

            var cats = new List<BuiltInCategory>();
            if (kinds.Contains("wall")) cats.Add(BuiltInCategory.OST_Walls);
            if (kinds.Contains("floor")) cats.Add(BuiltInCategory.OST_Floors);
            if (kinds.Contains("roof")) cats.Add(BuiltInCategory.OST_Roofs);

            var opts = new Options { DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false };
            var found = new List<Crossing>();
            // Keyed "linkInstance:hostId", with 0 for the host model, so equal ids in different
            // documents never share solids.
            var solidCache = new Dictionary<string, List<Solid>>();

            foreach (var run in runs)
            {
                if (run.Location is not LocationCurve lc || lc.Curve is not Line axis)
                {
                    skipped.Add(new JObject { ["mepElementId"] = run.Id.GetIdValue(), ["reason"] = "not a straight run" });
                    continue;
                }

                var sec = SectionOf(doc, run);
                // The search box is the run's end points grown by half its larger size plus 0.1
                // ft; a 1 ft duct grows it by 0.6 ft.
                double pad = Math.Max(sec.Width, sec.Height) / 2 + 0.1;
                foreach (var scope in scopes)
                {
                    // End points are moved into the scope's coordinates so they can be tested
                    // against that document's solids.
                    XYZ a = scope.PointFromHost(axis.GetEndPoint(0));
                    XYZ b = scope.PointFromHost(axis.GetEndPoint(1));
                    var min = new XYZ(Math.Min(a.X, b.X) - pad, Math.Min(a.Y, b.Y) - pad, Math.Min(a.Z, b.Z) - pad);
                    var max = new XYZ(Math.Max(a.X, b.X) + pad, Math.Max(a.Y, b.Y) + pad, Math.Max(a.Z, b.Z) + pad);
                    var line = Line.CreateBound(a, b);
                    var candidates = new FilteredElementCollector(scope.Doc)
                        .WherePasses(new ElementMulticategoryFilter(cats))
                        .WhereElementIsNotElementType()
                        .WherePasses(new BoundingBoxIntersectsFilter(new Outline(min, max)));

                    foreach (Element host in candidates)
                    {
                        // Curtain walls are never hosts and give no crossing.
                        if (host is Wall curtain && curtain.WallType?.Kind == WallKind.Curtain) continue;

                        // Anything that is neither a Wall nor a RoofBase is counted as a floor.
                        string kind = host is Wall ? "wall" : host is RoofBase ? "roof" : "floor";
                        string key = scope.InstanceIdValue.GetValueOrDefault() + ":" + host.Id.GetIdValue();
                        if (!solidCache.TryGetValue(key, out var solids)) solidCache[key] = solids = HostSolids(host, opts);

                        // Spans are distances along the run from end a, so stretches from several
                        // solids of one host can be merged.
                        var spans = new List<(double, double)>();
                        XYZ dir = (b - a).Normalize();
                        foreach (var solid in solids)
                        {
                            SolidCurveIntersection hit;
                            try
                            {
                                // CurveSegmentsInside gives the parts of the centre line inside
                                // the solid; a solid that throws is skipped.
                                hit = solid.IntersectWithCurve(line, new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside });
                            }
                            catch
                            {
                                continue;
                            }
                            for (int i = 0; i < hit.SegmentCount; i++)
                            {
                                var seg = hit.GetCurveSegment(i);
                                // Each segment end is projected onto the run direction and the
                                // pair is stored low to high.
                                double s0 = (seg.GetEndPoint(0) - a).DotProduct(dir);
                                double s1 = (seg.GetEndPoint(1) - a).DotProduct(dir);
                                spans.Add((Math.Min(s0, s1), Math.Max(s0, s1)));
                            }
                        }

                        // Floors and roofs use world Z as their normal, pitched roofs included.
                        XYZ normal = host is Wall wall ? SafeOrientation(wall) : XYZ.BasisZ;
                        // A horizontal pipe in a floor gives |cos| 0 and lies along it; a pipe 10°
                        // off a wall face gives cos 80° ≈ 0.17, also along; a vertical pipe
                        // through a floor gives 1 and crosses it.
                        bool along = normal != null && Math.Abs(dir.DotProduct(normal)) < AlongCosine;
                        foreach (var (start, end) in Merge(spans))
                        {
                            // Stretches shorter than 0.001 ft are ignored.
                            if (end - start < 0.001) continue;
                            if (along)
                            {
                                alongCount++;
                                // Every along stretch is counted, but only the first five are kept
                                // as examples.
                                if (alongExamples.Count < 5)
                                {
                                    var example = new JObject
                                    {
                                        ["mepElementId"] = run.Id.GetIdValue(),
                                        ["hostElementId"] = host.Id.GetIdValue(),
                                        ["kind"] = kind,
                                        ["linkInstanceId"] = scope.InstanceIdValue,
                                    };
                                    McpUnits.SetNamedLength(example, "lengthInside", end - start);
                                    alongExamples.Add(example);
                                }
                            }
                            else
                            {
                                // Entry and exit are taken back into host coordinates so placement
                                // happens in the host model.
                                found.Add(new Crossing
                                {
                                    Run = run,
                                    Axis = axis,
                                    Sec = sec,
                                    Host = host,
                                    Scope = scope,
                                    Kind = kind,
                                    Entry = scope.PointToHost(a + dir * start),
                                    Exit = scope.PointToHost(a + dir * end),
                                });
                            }
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>Overlapping or touching spans merged into one.</summary>
        private static List<(double, double)> Merge(List<(double, double)> spans)
        {
            var merged = new List<(double, double)>();
            // Sorted by start so each span only needs comparing with the last merged one.
            foreach (var s in spans.OrderBy(x => x.Item1))
            {
                // Joins when the next start lies within 0.001 ft of the last end: (0,1), (0.9,2),
                // (2.0005,3), (5,6) become (0,3) and (5,6).
                if (merged.Count > 0 && s.Item1 <= merged[merged.Count - 1].Item2 + 0.001)
                    merged[merged.Count - 1] = (merged[merged.Count - 1].Item1, Math.Max(merged[merged.Count - 1].Item2, s.Item2));
                else
                    merged.Add((s.Item1, s.Item2));
            }
            return merged;
        }

        private static List<Solid> HostSolids(Element host, Options opts)
        {
            var list = new System.Collections.Generic.List<Solid>();
            // Any geometry failure leaves an empty list, so that host yields no crossing.
            try
            {
                CollectSolids(host.get_Geometry(opts), list);
            }
            catch { }
            return list;
        }

        private static void CollectSolids(GeometryElement ge, List<Solid> list)
        {
            if (ge is null) return;
            foreach (GeometryObject obj in ge)
            {
                // Nested instance geometry is searched too; solids of no volume are left out.
                if (obj is GeometryInstance gi) CollectSolids(gi.GetInstanceGeometry(), list);
                else if (obj is Solid solid && solid.Volume > 1e-9) list.Add(solid);
            }
        }

        /// <summary>The report row for one crossing: run, size, host, entry and exit.</summary>
        private static JObject Describe(Crossing c)
        {
            var row = new JObject
            {
                ["mepElementId"] = c.Run.Id.GetIdValue(),
                ["mepCategory"] = c.Run.Category?.Name,
                ["size"] = c.Sec.Round ? SmallLabel(c.Sec.Width) + " OD" : SmallLabel(c.Sec.Width) + " x " + SmallLabel(c.Sec.Height),
                ["host"] = new JObject { ["elementId"] = c.Host.Id.GetIdValue(), ["kind"] = c.Kind, ["name"] = c.Host.Name },
                ["entry"] = Point(c.Entry),
                ["exit"] = Point(c.Exit),
            };
            // The length inside the host along the centre line, from entry to exit.
            McpUnits.SetNamedLength(row, "lengthThrough", c.Entry.DistanceTo(c.Exit));
            if (c.Sec.Insulated) row["insulationIncluded"] = true;
            // Link hosts also name the link instance and link document, since their ids belong to
            // that document.
            if (c.Scope.IsLink)
            {
                row["host"]["linkInstanceId"] = c.Scope.InstanceIdValue;
                row["host"]["linkDocument"] = c.Scope.Doc.Title;
            }
            return row;
        }

        /// <summary>
        /// A sleeve around a round run where it crosses a host: a DirectShape cylinder, or an instance of the
        /// given family with its diameter and length set. Returns why none was placed, or null.
        /// </summary>
        private static string Sleeve(Document doc, Crossing c, JObject row, bool dryRun, double clearance, double extend, double roundUp,
                                     FamilySymbol symbol, ElementId dsCategory, string diaName, string lenName)
        {
            // Rectangular runs get no sleeve; the reason points to the opening op.
            if (!c.Sec.Round) return "rectangular run — use op opening";

            // A 4.5-inch OD with 0.5-inch clearance gives 5.5 inches; rounding up to 1 inch makes
            // 6 inches.
            double dia = c.Sec.Width + 2 * clearance;
            // The small subtraction keeps an exact multiple such as 6.0 inches from stepping up to
            // 7.
            if (roundUp > 1e-9) dia = Math.Ceiling(dia / roundUp - 1e-9) * roundUp;
            XYZ dir = (c.Exit - c.Entry).Normalize();
            // The sleeve starts extend before the entry and runs extend past the exit as well.
            XYZ start = c.Entry - dir * extend;
            double length = c.Entry.DistanceTo(c.Exit) + 2 * extend;
            XYZ mid = (c.Entry + c.Exit) / 2;
            SetNamedSmall(row, "sleeveDiameter", dia);
            McpUnits.SetNamedLength(row, "sleeveLength", length);

            // Checked before the dry-run return, so dry runs also report crossings that are
            // already sleeved.
            var existing = ExistingSleeve(doc, mid);
            if (existing is not null)
            {
                row["sleeveId"] = existing.Id.GetIdValue();
                return "already sleeved";
            }
            if (dryRun) return null;

            // The Comments always start "Sleeve ", which ExistingSleeve looks for on later runs.
            string comment = $"Sleeve {SmallLabel(dia)} for {c.Run.Category?.Name} {c.Run.Id.GetIdValue()} through {c.Kind} {c.Host.Id.GetIdValue()}"
                + (c.Scope.IsLink ? $" (link {c.Scope.InstanceIdValue})" : "");

            // Each sleeve gets its own sub-transaction so a refusal rolls back only this sleeve.
            using (var sub = new SubTransaction(doc))
            {
                sub.Start();
                try
                {
                    Element made;
                    ReferencePlane plane = null;
                    if (symbol is null)
                    {
                        // The default sleeve is a cylinder from start along the run for the full
                        // length.
                        var profile = new ShapeProfiles.Profile
                        {
                            Shape = "cylinder",
                            Origin = start,
                            Normal = dir,
                            Depth = length,
                            Curves = ShapeProfiles.Circle(start, dia / 2, dir),
                        };
                        made = ShapeProfiles.ProjectSolid(doc, profile, dsCategory, "Sleeve");
                    }
                    else
                    {
                        // An inactive symbol is activated before placement.
                        if (!symbol.IsActive) symbol.Activate();
                        FamilyInstance fi;
                        // Work-plane-based families are placed on a plane built through start with
                        // the run direction, whatever the run's slope.
                        if (symbol.Family.FamilyPlacementType == FamilyPlacementType.WorkPlaneBased)
                        {
                            var workPlane = InsertFamilyInstanceTool.WorkPlaneThrough(doc, start, dir);
                            // The reference direction is horizontal and square to the run, or
                            // world X when the run is vertical.
                            XYZ refDir = Math.Abs(dir.Z) > 0.999 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(dir).Normalize();
                            fi = doc.Create.NewFamilyInstance(workPlane.GetReference(), start, refDir, symbol);
                            // The plane is named after the sleeve; a refused name is ignored.
                            try { workPlane.Name = $"Sleeve work plane {fi.Id.GetIdValue()}"; } catch { }
                            plane = workPlane;
                        }
                        else if (Math.Abs(dir.Z) > 0.999 && c.Run.ReferenceLevel != null)
                        {
                            // Placed at the lower end of the extended span: start when the run
                            // points up, otherwise the far end.
                            XYZ at = dir.Z > 0 ? start : start + dir * length;
                            fi = doc.Create.NewFamilyInstance(at, symbol, c.Run.ReferenceLevel, StructuralType.NonStructural);
                        }
                        else
                        {
                            // Any other placement type is rolled back and reported as a reason.
                            sub.RollBack();
                            return $"'{symbol.FamilyName}' is {symbol.Family.FamilyPlacementType}: only a work plane-based sleeve family can follow a horizontal or sloped run";
                        }

                        var notSet = new List<string>();
                        // Parameters that are missing, read-only, not lengths or refused are
                        // listed in parametersNotSet.
                        if (!SetLength(fi, diaName, dia)) notSet.Add(diaName);
                        if (!SetLength(fi, lenName, length)) notSet.Add(lenName);
                        if (notSet.Count > 0) row["parametersNotSet"] = new JArray(notSet.ToArray());
                        made = fi;
                    }

                    made.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(comment);
                    doc.Regenerate();
                    sub.Commit();
                    row["sleeveId"] = made.Id.GetIdValue();
                    if (plane is not null)
                    {
                        row["workPlaneId"] = plane.Id.GetIdValue();
                        row["workPlaneName"] = plane.Name;
                    }
                    return null;
                }
                catch (McpException)
                {
                    if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
                    throw;
                }
                catch (Exception ex)
                {
                    if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
                    return "Revit refused: " + ex.Message;
                }
            }
        }

        private static bool SetLength(Element e, string name, double v)
        {
            var p = e.LookupParameter(name);
            // Only a writable parameter that stores a double is set.
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) return false;
            try
            {
                return p.Set(v);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>A DirectShape or family instance at the crossing's middle whose Comments start with "Sleeve ".</summary>
        private static Element ExistingSleeve(Document doc, XYZ mid)
        {
            // A 0.01 ft box around the middle catches any element whose bounding box contains that
            // point.
            var box = new Outline(mid - new XYZ(0.01, 0.01, 0.01), mid + new XYZ(0.01, 0.01, 0.01));
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(new BoundingBoxIntersectsFilter(box)))
            {
                if (e is not DirectShape && e is not FamilyInstance) continue;
                string comment = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
                // Ordinal match on the Comments prefix that Sleeve writes.
                if (comment.StartsWith("Sleeve ", StringComparison.Ordinal)) return e;
            }
            return null;
        }

        /// <summary>
        /// An opening where a run crosses a host in this model: a rectangle along a straight wall, else a
        /// horizontal profile at the top of the crossing (a circle for a vertical round run). Roofs go to
        /// <see cref="RoofOpening"/>. Returns why none was cut, or null.
        /// </summary>
        private static string Opening(Document doc, Crossing c, JObject row, bool dryRun, double clearance)
        {
            // Links cannot be cut from the host model, so they are reported with a pointer to
            // sleeves.
            if (c.Scope.IsLink)
                return $"the {c.Kind} is in the linked model '{c.Scope.Doc.Title}' — an opening has to be cut there (or place a sleeve with op sleeve)";

            XYZ dir = (c.Exit - c.Entry).Normalize();
            // Outline points at entry and exit, so a sloped run's full extent through the host is
            // covered.
            var samples = SectionSamples(c, dir);
            CurveArray profile = null;
            XYZ lo = null, hi = null;

            if (c.Host is Wall wall)
            {
                if (wall.Location is not LocationCurve lc || lc.Curve is not Line wallLine)
                    return "curved wall — cut it by hand";

                // Horizontal direction along the wall, measured from the wall line's first end
                // point.
                XYZ u = new XYZ(wallLine.Direction.X, wallLine.Direction.Y, 0).Normalize();
                XYZ o = wallLine.GetEndPoint(0);
                // Extents along the wall and in Z, each grown by clearance; a 6-inch pipe square
                // to a wall with 1-inch clearance gives an 8 x 8 inch opening.
                double u0 = samples.Min(p => (p - o).DotProduct(u)) - clearance;
                double u1 = samples.Max(p => (p - o).DotProduct(u)) + clearance;
                double z0 = samples.Min(p => p.Z) - clearance;
                double z1 = samples.Max(p => p.Z) + clearance;
                // Opposite corners of the opening on the wall line, which NewOpening for walls
                // takes as the rectangle.
                lo = new XYZ(o.X + u.X * u0, o.Y + u.Y * u0, z0);
                hi = new XYZ(o.X + u.X * u1, o.Y + u.Y * u1, z1);
                row[NamedSmallKey("openingSize")] = new JObject { ["width"] = Small(u1 - u0), ["height"] = Small(z1 - z0) };
            }
            else
            {
                // The profile is drawn at the higher of entry and exit.
                double zTop = Math.Max(c.Entry.Z, c.Exit.Z);
                // A round run within about 5° of vertical (|dir.Z| > 0.996) gets a circular
                // profile.
                if (c.Sec.Round && Math.Abs(dir.Z) > 0.996)
                {
                    double radius = c.Sec.Width / 2 + clearance;
                    XYZ mid = (c.Entry + c.Exit) / 2;
                    profile = new CurveArray();
                    foreach (Curve cv in ShapeProfiles.Circle(new XYZ(mid.X, mid.Y, zTop), radius, XYZ.BasisZ)) profile.Append(cv);
                    SetNamedSmall(row, "openingDiameter", 2 * radius);
                }
                else
                {
                    // For near-vertical runs the connector's width axis, flattened, orients the
                    // rectangle; other runs, or a near-vertical axis, use world X.
                    XYZ ax = c.Sec.WDir != null ? new XYZ(c.Sec.WDir.X, c.Sec.WDir.Y, 0) : XYZ.BasisX;
                    if (ax.GetLength() < 0.1 || Math.Abs(dir.Z) < 0.996) ax = XYZ.BasisX;
                    ax = ax.Normalize();
                    // The second axis is horizontal and square to the first.
                    XYZ ay = XYZ.BasisZ.CrossProduct(ax).Normalize();
                    // Extents of all outline samples on both horizontal axes, each grown by
                    // clearance.
                    double a0 = samples.Min(p => p.DotProduct(ax)) - clearance;
                    double a1 = samples.Max(p => p.DotProduct(ax)) + clearance;
                    double b0 = samples.Min(p => p.DotProduct(ay)) - clearance;
                    double b1 = samples.Max(p => p.DotProduct(ay)) + clearance;

                    // Maps rectangle coordinates back to a horizontal point at zTop.
                    XYZ Corner(double s, double t)
                    {
                        XYZ q = ax * s + ay * t;
                        return new XYZ(q.X, q.Y, zTop);
                    }

                    var pts = new[] { Corner(a0, b0), Corner(a1, b0), Corner(a1, b1), Corner(a0, b1) };
                    profile = new CurveArray();
                    for (int i = 0; i < 4; i++) profile.Append(Line.CreateBound(pts[i], pts[(i + 1) % 4]));
                    row[NamedSmallKey("openingSize")] = new JObject { ["a"] = Small(a1 - a0), ["b"] = Small(b1 - b0) };
                }
            }

            // Checked before the dry-run return, so dry runs also report crossings that already
            // have an opening.
            var existing = ExistingOpening(doc, c.Host, (c.Entry + c.Exit) / 2);
            if (existing is not null)
            {
                row["openingId"] = existing.Id.GetIdValue();
                return "already inside an opening";
            }
            if (dryRun) return null;
            // Roofs get their own sequence of attempts, using the horizontal profile built above.
            if (c.Host is RoofBase) return RoofOpening(doc, c, row, profile);

            using (var sub = new SubTransaction(doc))
            {
                sub.Start();
                try
                {
                    // Walls take the rectangle by corners; floors take the profile cut square to
                    // their face.
                    Autodesk.Revit.DB.Opening opening = c.Host is Wall hostWall
                        ? doc.Create.NewOpening(hostWall, lo, hi)
                        : doc.Create.NewOpening(c.Host, profile, true);
                    doc.Regenerate();
                    sub.Commit();
                    row["openingId"] = opening.Id.GetIdValue();
                    return null;
                }
                catch (Exception ex)
                {
                    if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
                    return "Revit refused: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// A roof opening, tried in order: a vertical roof opening, a shaft over just the roof's thickness,
        /// then an opening square to the roof's face. Each refusal is rolled back and reported.
        /// </summary>
        private static string RoofOpening(Document doc, Crossing c, JObject row, CurveArray profile)
        {
            var refusals = new List<string>();

            // Each attempt runs in its own sub-transaction; a success records its method and a
            // failure is rolled back and its message kept.
            Autodesk.Revit.DB.Opening Attempt(string method, Func<Autodesk.Revit.DB.Opening> make)
            {
                using (var sub = new SubTransaction(doc))
                {
                    sub.Start();
                    try
                    {
                        var made = make();
                        doc.Regenerate();
                        sub.Commit();
                        row["openingMethod"] = method;
                        return made;
                    }
                    catch (Exception ex)
                    {
                        if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
                        refusals.Add(method + ": " + ex.Message);
                        return null;
                    }
                }
            }

            // The coalescing chain tries the next method only when the previous one returned null.
            var opening = Attempt("vertical", () => doc.Create.NewOpening(c.Host, profile, false))
                ?? Attempt("shaft", () => Shaft(doc, c, profile))
                ?? Attempt("squareToFace", () => doc.Create.NewOpening(c.Host, profile, true));
            // When all three fail, every refusal message is reported.
            if (opening is null) return "Revit refused: " + string.Join("; ", refusals);

            row["openingId"] = opening.Id.GetIdValue();
            // Shaft and square-to-face openings add a note on how they differ from a vertical cut.
            string how = (string)row["openingMethod"];
            if (how == "shaft")
                row["note"] = "Revit would not cut this roof with a vertical roof opening, so a shaft opening was made over just the roof's thickness; it shows in plan views as a shaft.";
            else if (how == "squareToFace")
                row["note"] = "Revit would cut this roof only square to its face, which leans off vertical on a pitched roof: check the opening clears the run.";
            return null;
        }

        /// <summary>
        /// A shaft opening over the roof's thickness under the profile, half an inch beyond it each way,
        /// based on the highest level at or below its bottom.
        /// </summary>
        private static Autodesk.Revit.DB.Opening Shaft(Document doc, Crossing c, CurveArray profile)
        {
            // The roof's span under the profile, widened by half an inch at bottom and top.
            var (bottom, top) = RoofSpanUnder(c, profile);
            bottom -= 0.5 / 12.0;
            top += 0.5 / 12.0;

            // Levels sorted by elevation so the highest one at or below the bottom can be taken.
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.ProjectElevation).ToList();
            // Falls back to the lowest level; a document without levels throws, which Attempt
            // reports as a refusal.
            Level baseLevel = levels.LastOrDefault(l => l.ProjectElevation <= bottom + 1e-6)
                ?? levels.FirstOrDefault()
                ?? throw new InvalidOperationException("the document has no levels.");

            var moved = new CurveArray();
            // The profile sits at zTop and is moved down onto the base level's elevation.
            double dz = baseLevel.ProjectElevation - profile[0].GetEndPoint(0).Z;
            var shift = Transform.CreateTranslation(new XYZ(0, 0, dz));
            foreach (Curve cv in profile) moved.Append(cv.CreateTransformed(shift));

            // Base and top both start at the base level; the offsets below set the real span.
            var shaft = doc.Create.NewOpening(baseLevel, baseLevel, moved);

            // A parameter that cannot be set throws so Attempt rolls the shaft back.
            void SetOffset(BuiltInParameter bip, double v)
            {
                var p = shaft.get_Parameter(bip);
                if (p == null || p.IsReadOnly || !p.Set(v))
                    throw new InvalidOperationException($"could not set the shaft's {bip}.");
            }

            // Level at 20 ft and a span of 24.9 to 25.6 ft give offsets 5.6 and 4.9; setting top
            // first keeps base never above top.
            SetOffset(BuiltInParameter.WALL_TOP_OFFSET, top - baseLevel.ProjectElevation);
            SetOffset(BuiltInParameter.WALL_BASE_OFFSET, bottom - baseLevel.ProjectElevation);
            return shaft;
        }

        /// <summary>
        /// The roof's bottom and top under the profile: at points along each profile curve, the roof solid
        /// nearest the crossing on a vertical line, widened to cover the crossing itself.
        /// </summary>
        private static (double, double) RoofSpanUnder(Crossing c, CurveArray profile)
        {
            // The crossing's own Z range, which the result always covers.
            double zMin = Math.Min(c.Entry.Z, c.Exit.Z);
            double zMax = Math.Max(c.Entry.Z, c.Exit.Z);
            var solids = HostSolids(c.Host, new Options { DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false });
            // Without roof solids the crossing's range is all there is.
            if (solids.Count == 0) return (zMin, zMax);

            double bottom = zMin;
            double top = zMax;
            foreach (Curve edge in profile)
            {
                // Four points per profile curve, at normalised parameters 0, 0.25, 0.5 and 0.75.
                for (int k = 0; k < 4; k++)
                {
                    XYZ p;
                    try
                    {
                        p = edge.Evaluate(k / 4.0, true);
                    }
                    catch
                    {
                        continue;
                    }

                    // A vertical probe 10 ft beyond the crossing's range each way.
                    var probe = Line.CreateBound(new XYZ(p.X, p.Y, zMin - 10), new XYZ(p.X, p.Y, zMax + 10));
                    (double, double)? nearest = null;
                    double best = double.MaxValue;
                    foreach (var solid in solids)
                    {
                        SolidCurveIntersection hit;
                        try
                        {
                            hit = solid.IntersectWithCurve(probe, new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside });
                        }
                        catch
                        {
                            continue;
                        }
                        for (int s = 0; s < hit.SegmentCount; s++)
                        {
                            var seg = hit.GetCurveSegment(s);
                            double lo = Math.Min(seg.GetEndPoint(0).Z, seg.GetEndPoint(1).Z);
                            double hi = Math.Max(seg.GetEndPoint(0).Z, seg.GetEndPoint(1).Z);
                            // Gap is the Z distance from the segment to the crossing range, zero
                            // when they overlap; only the closest segment is kept.
                            double gap = Math.Max(0, Math.Max(lo - zMax, zMin - hi));
                            if (gap < best)
                            {
                                best = gap;
                                nearest = (lo, hi);
                            }
                        }
                    }
                    if (nearest.HasValue)
                    {
                        // The roof's bottom and top only ever widen the span.
                        bottom = Math.Min(bottom, nearest.Value.Item1);
                        top = Math.Max(top, nearest.Value.Item2);
                    }
                }
            }
            return (bottom, top);
        }

        /// <summary>
        /// Points on the run's outline at entry and exit: 24 around a round section, the four corners of a
        /// rectangular one, on the connector's axes when they stand across the run.
        /// </summary>
        private static List<XYZ> SectionSamples(Crossing c, XYZ dir)
        {
            var pts = new List<XYZ>();
            XYZ w = c.Sec.WDir;
            XYZ h = c.Sec.HDir;
            // Falls back when the connector axes are missing or not square to the run: w
            // horizontal and square to it, h = dir × w.
            if (w == null || h == null || Math.Abs(w.DotProduct(dir)) > 0.001)
            {
                w = Math.Abs(dir.Z) > 0.999 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(dir).Normalize();
                h = dir.CrossProduct(w).Normalize();
            }

            // Entry and exit each add 24 points for a round section or 4 corners for a rectangle.
            foreach (XYZ at in new[] { c.Entry, c.Exit })
            {
                if (c.Sec.Round)
                {
                    double r = c.Sec.Width / 2;
                    for (int k = 0; k < 24; k++)
                    {
                        double angle = 2 * Math.PI * k / 24;
                        pts.Add(at + w * (r * Math.Cos(angle)) + h * (r * Math.Sin(angle)));
                    }
                }
                else
                {
                    double halfW = c.Sec.Width / 2;
                    double halfH = c.Sec.Height / 2;
                    foreach (var (sx, sy) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                        pts.Add(at + w * (sx * halfW) + h * (sy * halfH));
                }
            }
            return pts;
        }

        /// <summary>An opening in the same host whose bounding box holds the crossing's middle.</summary>
        private static Element ExistingOpening(Document doc, Element host, XYZ mid)
        {
            // Every opening in the document is tested.
            foreach (var op in new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Opening)).Cast<Autodesk.Revit.DB.Opening>())
            {
                try
                {
                    // Hostless openings, such as shafts, count only for floors and roofs; others
                    // must share the host's id.
                    if (op.Host == null ? host is Wall : op.Host.Id != host.Id) continue;
                    var bb = op.get_BoundingBox(null);
                    if (bb == null) continue;
                    // X and Y must fall within 0.001 ft of the box, Z within 0.5 ft.
                    if (mid.X >= bb.Min.X - 0.001 && mid.X <= bb.Max.X + 0.001
                        && mid.Y >= bb.Min.Y - 0.001 && mid.Y <= bb.Max.Y + 0.001
                        && mid.Z >= bb.Min.Z - 0.5 && mid.Z <= bb.Max.Z + 0.5)
                        return op;
                }
                catch { }
            }
            return null;
        }
    }
}
