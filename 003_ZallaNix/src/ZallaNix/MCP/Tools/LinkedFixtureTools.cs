using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using ZallaNix.PipeSizing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// One set of rules for the linked-fixture tools: the host-model side of the link
    /// mechanism.
    ///
    /// A plan / sectional view of a fixture comes from the CONTRACTOR'S model, which cannot be
    /// enrolled or edited, so the proposal goes in the HOST model as a STAND-IN: an unhosted family
    /// instance of the contractor's fixture at the true position, plus a <see
    /// cref="LinkedFixturePairing"/> extensible-storage record that carries the contractor's link
    /// reference, linked element id and placement.
    ///
    /// This class owns the rules and nothing else: which element is a real linked fixture and which
    /// is our placeholder; how to read/write the record; how to find and place the stand-ins.
    /// </summary>
    internal static class LinkedFixtureShared
    {
        /// <summary>
        /// The default category set the verify / apply tools scan: plumbing fixtures.
        /// </summary>
        public static readonly BuiltInCategory[] DefaultCategories =
        {
            BuiltInCategory.OST_PlumbingFixtures,
        };

        /// <summary>
        /// A missing, empty or non-array "categories" gives the default set. Names may leave out
        /// the "OST_" prefix and are matched case-insensitively.
        /// </summary>
        public static List<BuiltInCategory> ReadCategories(JObject args)
        {
            var list = new List<BuiltInCategory>();
            if (args["categories"] is JArray cats)
            {
                foreach (var t in cats)
                {
                    var name = ((string)t ?? "").Trim();
                    if (!name.StartsWith("OST_", System.StringComparison.OrdinalIgnoreCase)) name = "OST_" + name;
                    // -1 is BuiltInCategory.INVALID. It parses, but it names no category, so it is
                    // rejected.
                    if (!System.Enum.TryParse(name, ignoreCase: true, out BuiltInCategory bic) || (long)bic == -1L)
                        throw new McpException(-32602,
                            $"categories entry '{t}' is not a Revit category name, e.g. OST_PlumbingFixtures or OST_MechanicalEquipment.",
                            new JObject { ["kind"] = "UnknownCategory" });
                    list.Add(bic);
                }
            }
            return list.Count > 0 ? list : DefaultCategories.ToList();
        }

        // ===================== link tabulation ===========================================

        /// <summary>Degrees → the app-wide value: two decimals, and exactly zero — never "360.00".</summary>
        public static double Deg(double degrees)
        {
            // The value is normalized before rounding, so 359.996 rounds to 360.00 and is then
            // reported as 0.
            var v = System.Math.Round(LinkedFixtureCheck.Normalize(degrees), 2);
            return (v >= 360 || v == 0) ? 0 : v;
        }

        // ===================== scanning ==================================================

        /// <summary>
        /// Every point-placed family instance in the host model that is not one of our linked
        /// stand-ins.
        /// </summary>
        public static List<FamilyInstance> UnlinkedInstances(Document doc)
        {
            var forLinked = new HashSet<long>(
                FixtureInfo.LinkedStandIns(doc).Select(s => s.Id.GetIdValue()));
            return new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .Where(fi => fi.Location is LocationPoint && !forLinked.Contains(fi.Id.GetIdValue()))
                .ToList();
        }

        public static List<FamilyInstance> Fixtures(Document doc, List<BuiltInCategory> categories)
        {
            // Only point-placed instances are kept, because Placement and Turn cast Location to
            // LocationPoint.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(FamilyInstance))
                .WherePasses(new ElementMulticategoryFilter(categories))
                .Cast<FamilyInstance>()
                .Where(fi => fi.Location is LocationPoint)
                .ToList();
        }

        // ===================== geometry marshalling ======================================

        public static Point3 P(XYZ p) => new Point3(p.X, p.Y, p.Z);
        public static XYZ X(Point3 p) => new XYZ(p.X, p.Y, p.Z);

        public static FixturePlacement Placement(FamilyInstance fi)
        {
            var t = fi.GetTransform();
            // The angle is measured from +Y toward −X. BasisY (0,1) gives 0°, and BasisY (−1,0)
            // gives 90°.
            var normal = t.BasisY; // a rotation-only instance: BasisY is the fixture's front (+ mirror sign)
            var lp = (LocationPoint)fi.Location;
            return new FixturePlacement
            {
                Family = fi.Symbol?.FamilyName,
                Type = fi.Symbol?.Name,
                Point = P(lp.Point),
                Rotation = LinkedFixtureCheck.Normalize(System.Math.Atan2(-normal.X, normal.Y) * 180.0 / System.Math.PI),
                Mirrored = fi.Mirrored,
                Level = ArgParse.ResolveLevelName(fi.Document, fi),
            };
        }

        /// <summary>
        /// The link's rotation is the angle of its X axis in the host. BasisX (0,1) gives 90°.
        /// </summary>
        public static LinkPlacement LinkPlacementOf(LinkScope link) => new LinkPlacement
        {
            Origin = P(link.ToHost.Origin),
            Rotation = LinkedFixtureCheck.Normalize(
                System.Math.Atan2(link.ToHost.BasisX.Y, link.ToHost.BasisX.X) * 180.0 / System.Math.PI),
        };

        /// <summary>Snapshot of both ends of the link from an already-resolved <see cref="LinkScope"/>.</summary>
        public static LinkedFixtureData Snapshot(LinkScope link, FamilyInstance linked, FamilyInstance standIn) =>
            new LinkedFixtureData
            {
                Link = new ElementRef(link.Instance.UniqueId, link.Instance.Name),
                LinkedUniqueId = linked.UniqueId,
                Linked = Placement(linked),
                LinkTransform = LinkPlacementOf(link),
                StandIn = Placement(standIn),
            };

        // ===================== stand-in <-> real fixture =================================

        public static LinkedFixtureData Read(Element standIn)
        {
            // Only InvalidOperationException is turned into an MCP error. Other exceptions pass
            // through unchanged.
            try { return FixtureInfo.ReadLinkedFixture(standIn); }
            catch (System.InvalidOperationException ex)
            {
                throw new McpException(-32003, $"Element {standIn.Id.GetIdValue()}: {ex.Message}",
                    new JObject { ["kind"] = "LinkedFixtureDataUnreadable" });
            }
        }

        public static LinkScope LinkOf(Document doc, LinkedFixtureData data, Dictionary<string, LinkScope> links)
        {
            // Null means the record names no link, or the link it names is not among the loaded
            // links.
            return data?.Link?.UniqueId != null && links.TryGetValue(data.Link.UniqueId, out var s) ? s : null;
        }

        public static Dictionary<string, LinkScope> LoadedLinks(Document doc)
        {
            return LinkScope.AllLoaded(doc).ToDictionary(s => s.Instance.UniqueId);
        }

        // ===================== placing / replacing a stand-in ============================

        public static FamilySymbol FindSymbol(Document doc, string family, string type)
        {
            // The first symbol matching both family and type name is used. The collector's order
            // breaks ties.
            return new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(s => LinkedFixtureCheck.SameName(s.FamilyName, family) && LinkedFixtureCheck.SameName(s.Name, type));
        }

        /// <summary>
        /// The level a stand-in at this elevation belongs to: the highest level at or below it, else
        /// the lowest level. A plumbing fixture sits on a floor, so this recovers the host floor
        /// level the fixture was loaded on.
        /// </summary>
        public static Level LevelFor(Document doc, double z)
        {
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).ToList();
            if (levels.Count == 0)
                throw new McpException(-32003, "The project has no levels to place a stand-in on.",
                    new JObject { ["kind"] = "NoLevels" });
            // The 0.01 ft slack makes a point just under a level count as on it. With levels at 0
            // and 10, z = 9.995 gives the level at 10, and z = −3 gives the level at 0.
            return levels.LastOrDefault(l => l.Elevation <= z + 0.01) ?? levels[0];
        }

        /// <summary>Every MEP connector the fixture has, paired with the element it is connected to (if any).</summary>
        public static List<(Connector connector, Element connected)> Connections(FamilyInstance fi)
        {
            var result = new List<(Connector, Element)>();
            ConnectorManager cm = null;
            // A fixture with no MEP model, or one that throws when asked, yields an empty list.
            try { cm = fi.MEPModel?.ConnectorManager; } catch { }
            if (cm == null) return result;
            foreach (Connector c in cm.Connectors)
            {
                try
                {
                    if (!c.IsConnected) continue;
                    foreach (Connector other in c.AllRefs)
                    {
                        // Links back to the fixture itself and Reference connectors are skipped,
                        // so only real neighbours are listed.
                        if (other.Owner == null || other.Owner.Id == fi.Id) continue;
                        if (other.ConnectorType == ConnectorType.Reference) continue;
                        result.Add((c, other.Owner));
                    }
                }
                catch { }
            }
            return result;
        }

        public static JArray ConnectedIds(FamilyInstance fi)
        {
            // The ids are de-duplicated and sorted, so the reply is stable whatever order the
            // connectors are in.
            return new JArray(Connections(fi).Select(c => c.connected.Id.GetIdValue()).Distinct().OrderBy(x => x).Cast<object>().ToArray());
        }

        public static JObject FixtureJson(FamilyInstance fi) => new JObject
        {
            ["family"] = fi.Symbol?.FamilyName,
            ["type"] = fi.Symbol?.Name,
        };

        /// <summary>
        /// Drop an unhosted instance of the contractor's family at the fixture's true position,
        /// rotated the way it was.
        ///
        /// A level-based family is placed on the level at or below the point and then moved onto
        /// the exact elevation; a work-plane family is placed on a horizontal sketch plane through
        /// the point. Either way the instance is finally rotated about its insertion point to the
        /// recorded angle.
        /// </summary>
        public static FamilyInstance Place(Document doc, FamilySymbol symbol, FixturePlacement target)
        {
            // Activating a symbol changes the document, so Place must run inside an open
            // transaction.
            if (!symbol.IsActive) symbol.Activate();
            var xyz = X(target.Point);
            var level = LevelFor(doc, xyz.Z);

            FamilyInstance inst;
            switch (symbol.Family.FamilyPlacementType)
            {
                case FamilyPlacementType.OneLevelBased:
                case FamilyPlacementType.OneLevelBasedHosted:
                    inst = doc.Create.NewFamilyInstance(xyz, symbol, level, StructuralType.NonStructural);
                    // Regenerating first makes the Location point reflect the placement before the
                    // drift is measured.
                    doc.Regenerate();
                    // Snap the placement offset away so the fixture sits exactly at the linked
                    // position — the level is a vertical datum only.
                    var drift = xyz.Z - ((LocationPoint)inst.Location).Point.Z;
                    if (System.Math.Abs(drift) > 1e-9)
                        ElementTransformUtils.MoveElement(doc, inst.Id, new XYZ(0, 0, drift));
                    break;
                case FamilyPlacementType.WorkPlaneBased:
                    // The plane is horizontal and passes through the point, so the instance lands
                    // at the exact elevation without a move.
                    var plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, xyz);
                    var sketchPlane = SketchPlane.Create(doc, plane);
                    inst = doc.Create.NewFamilyInstance(xyz, symbol, sketchPlane, StructuralType.NonStructural);
                    var levelParam = inst.get_Parameter(BuiltInParameter.ELEM_REFERENCE_LEVEL_PARAM);
                    // Setting the reference level is best-effort. A missing or read-only parameter
                    // leaves it unset.
                    if (levelParam != null && !levelParam.IsReadOnly) levelParam.Set(level.Id);
                    break;
                default:
                    throw new McpException(-32003,
                        $"Stand-in '{symbol.FamilyName}: {symbol.Name}' is placed {symbol.Family.FamilyPlacementType}; a stand-in is placed unhosted, so it must be a level-based or work-plane-based family.",
                        new JObject { ["kind"] = "StandInNotPlaceable", ["placementType"] = symbol.Family.FamilyPlacementType.ToString() });
            }

            // Regenerating here lets Turn read the instance's final transform.
            doc.Regenerate();
            Turn(doc, inst, target.Rotation);
            return inst;
        }

        /// <summary>Turn a fixture to an absolute angle about the vertical through its insertion point.</summary>
        public static void Turn(Document doc, FamilyInstance fi, double rotation)
        {
            var cur = Placement(fi).Rotation;
            // The difference is wrapped into −180..180 so the turn takes the short way. Turning
            // from 350° to 10° gives −340, which wraps to +20.
            var delta = rotation - cur;
            while (delta > 180) delta -= 360;
            while (delta < -180) delta += 360;
            // An instance already at the angle is not rotated, which avoids a needless
            // regeneration.
            if (System.Math.Abs(delta) < 1e-6) return;
            var p = ((LocationPoint)fi.Location).Point;
            var axis = Line.CreateBound(p, p + XYZ.BasisZ);
            // RotateElement takes radians, and a positive angle turns counter-clockwise about +Z.
            ElementTransformUtils.RotateElement(doc, fi.Id, axis, delta * System.Math.PI / 180.0);
            doc.Regenerate();
        }
    }
}
