/*
 * Holds the records that capture an element's state before it is replaced, plus small helpers for
 * geometry, graphics overrides and JSON reports. A Plan collects one element's type, placement,
 * flags, tags, wires, connections, circuits, view overrides, panel branches and schedules, and
 * nests further Plans in Children to form a tree. The helpers build JSON entries for blockers,
 * lost spares or spaces and lost connections, and walk result objects through their
 * "hostedChildren" arrays to collect id mappings and count losses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static partial class RehostElementsTool
    {
        /// <summary>
        /// One mutable capture record per element; Children holds nested Plans, so a root Plan and
        /// its descendants form a tree. Lost and Warnings gather report entries for that element.
        /// </summary>
        private sealed class Plan
        {
            public ElementId OldId; public long Old; public string UniqueId; public Transform OldTransform;
            public long? HostedOn; public ElementId SymbolId; public string SymbolLabel; public XYZ Point; public ElementId LevelId;
            public List<Plan> Children = new List<Plan>(); public HashSet<ElementId> Subtree = new HashSet<ElementId>();
            public JObject OldPlacement; public string Mark; public bool Pinned; public int? WorksetId; public List<TagCap> Tags = new List<TagCap>();
            public bool CanFlipHand, HandFlipped, CanFlipFacing, FacingFlipped, Mirrored, FaceBased;
            public double? Angle; public XYZ OldOut; public List<WireCap> Wires = new List<WireCap>();
            public List<ConnCap> Conns = new List<ConnCap>(); public List<ElementId> Circuits = new List<ElementId>();
            public List<ElementId> OverrideViews = new List<ElementId>(); public List<ElementId> HiddenViews = new List<ElementId>();
            /// <summary>
            /// Each pair is another element's id and the connector id on that element.
            /// </summary>
            public List<(long other, int otherConnectorId)> BaseConns = new List<(long, int)>();
            public bool KeepHostOffset, Feeds; public string PanelName;
            public List<BranchCap> Branches = new List<BranchCap>(); public List<ScheduleCap> Schedules = new List<ScheduleCap>();
            public JArray Lost = new JArray(); public List<string> Warnings = new List<string>();
        }
        /// <summary>
        /// Enough of a tag to place it again: view, type, head point, orientation and leader
        /// geometry.
        /// </summary>
        private sealed class TagCap { public long Id; public ElementId ViewId; public string ViewName; public ElementId TypeId; public XYZ Head; public TagOrientation Orientation;
            public bool HasLeader; public LeaderEndCondition EndCondition; public XYZ Elbow, End; public bool Keynote; public string KeyValue; public bool MultiReference; }
        /// <summary>
        /// OldAtStart and OldConnectorId record which wire end met which connector on the old
        /// element; OtherOwnerId is null when the other end had no recorded owner.
        /// </summary>
        private sealed class WireCap { public long Id; public ElementId TypeId, ViewId; public WiringType WiringType; public List<XYZ> Vertices; public bool OldAtStart; public int OldConnectorId;
            public long? OtherOwnerId; public int OtherConnectorId; public List<TagCap> Tags = new List<TagCap>(); public string Mark; }
        private sealed class PathCap { public ElementId CircuitId; public ElectricalCircuitPathMode Mode; public double Offset; public List<XYZ> Path; }
        private sealed class ConnCap { public int ConnectorId; public long PartnerId; public int PartnerConnectorId; public Domain Domain; }
        /// <summary>
        /// Locked is nullable, so an unknown lock state stays distinct from false.
        /// </summary>
        private sealed class BranchCap { public ElementId Id; public string Number; public int Slot; public CircuitType Type; public bool? Locked; }
        private sealed class ScheduleCap { public ElementId Id; public string Name; public ElementId TemplateId;
            public List<(ElementId old, XYZ origin, long tagFrom)> Placements = new List<(ElementId, XYZ, long)>(); }
        /// <summary>
        /// Refs keeps references as strings, and Texts keeps per-part overrides, so both can be
        /// matched again later.
        /// </summary>
        private sealed class DimCap { public long Id; public ElementId ViewId; public string ViewName; public ElementId TypeId; public XYZ Origin, Direction;
            public List<string> Refs = new List<string>(); public List<(string part, string text, string above, string below, string prefix)> Texts = new List<(string, string, string, string, string)>();
            public bool? Equal; }

        /// <summary>Signed angle of <paramref name="basisX"/>, projected onto the plane of
        /// <paramref name="normal"/>, from a fixed reference direction in that plane; null when undefined.</summary>
        private static double? InPlaneAngle(XYZ basisX, XYZ normal)
        {
            // An API failure, such as normalizing a zero-length normal, yields null instead of
            // throwing.
            try
            {
                var n = normal.Normalize();
                // Builds a reference axis lying in the plane. For normal (0,0,1), |Z| is 1, which
                // is not below 0.9, so ref0 = BasisX − n·0 = (1,0,0). For normal (1,0,0), ref0 = Z
                // × X = (0,1,0).
                var ref0 = Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(n).Normalize()
                                               : (XYZ.BasisX - n * n.X).Normalize();
                // Removes the component along the normal, leaving only the in-plane part.
                var x = basisX - n * basisX.DotProduct(n);
                // A basisX parallel to the normal has no in-plane direction, so no angle exists.
                if (x.GetLength() < 1e-9) return null;
                x = x.Normalize();
                // The sine comes from the triple product along n, and the cosine from the dot
                // product. With n=(0,0,1) and basisX=(0,1,0): ref0×x=(0,0,1), giving
                // atan2(1,0)=π/2.
                return Math.Atan2(n.DotProduct(ref0.CrossProduct(x)), ref0.DotProduct(x));
            }
            catch { return null; }
        }
        /// <summary>
        /// Wraps an angle into (−π, π]. For example, 3π/2 becomes −π/2, and −π becomes π.
        /// </summary>
        private static double Normalize(double a)
        {
            while (a > Math.PI) a -= 2 * Math.PI;
            while (a <= -Math.PI) a += 2 * Math.PI;
            return a;
        }
        /// <summary>
        /// Null counts as default. Otherwise the result is true only when every listed override is
        /// unset and every pattern stays visible.
        /// </summary>
        private static bool IsDefault(OverrideGraphicSettings o) =>
            o == null ||
            (!o.Halftone && o.Transparency == 0 && o.DetailLevel == ViewDetailLevel.Undefined &&
             !o.ProjectionLineColor.IsValid && !o.CutLineColor.IsValid &&
             o.ProjectionLineWeight == OverrideGraphicSettings.InvalidPenNumber &&
             o.CutLineWeight == OverrideGraphicSettings.InvalidPenNumber &&
             o.ProjectionLinePatternId == ElementId.InvalidElementId && o.CutLinePatternId == ElementId.InvalidElementId &&
             o.SurfaceForegroundPatternId == ElementId.InvalidElementId && o.SurfaceBackgroundPatternId == ElementId.InvalidElementId &&
             o.CutForegroundPatternId == ElementId.InvalidElementId && o.CutBackgroundPatternId == ElementId.InvalidElementId &&
             !o.SurfaceForegroundPatternColor.IsValid && !o.SurfaceBackgroundPatternColor.IsValid &&
             !o.CutForegroundPatternColor.IsValid && !o.CutBackgroundPatternColor.IsValid &&
             o.IsSurfaceForegroundPatternVisible && o.IsSurfaceBackgroundPatternVisible &&
             o.IsCutForegroundPatternVisible && o.IsCutBackgroundPatternVisible);

        /// <summary>
        /// Recursively fills idMap from a result object and all its hosted children, keyed by old
        /// id. A later duplicate old id overwrites an earlier one.
        /// </summary>
        private static void Harvest(JObject r, JObject idMap)
        {
            // Keys use the invariant culture so the id text does not depend on the machine's
            // locale.
            idMap[r.Value<long>("oldElementId").ToString(CultureInfo.InvariantCulture)] = r["newElementId"];
            // A missing or non-array "hostedChildren" is treated as empty, and non-object entries
            // are skipped.
            foreach (var c in (r["hostedChildren"] as JArray ?? new JArray()).OfType<JObject>()) Harvest(c, idMap);
        }

        /// <summary>
        /// Sums the "lost" array lengths across the whole tree; a missing array counts as 0.
        /// </summary>
        internal static int Count(JObject r) =>
            ((r["lost"] as JArray)?.Count ?? 0) + (r["hostedChildren"] as JArray ?? new JArray()).OfType<JObject>().Sum(Count);
        private static void Block(string kind, string message, JArray blockers, JToken elementId) =>
            blockers.Add(new JObject { ["elementId"] = elementId, ["kind"] = kind, ["message"] = message });

        /// <summary>
        /// Any circuit type other than Spare is reported as "space".
        /// </summary>
        private static JObject Report(BranchCap sp, string why) =>
            new JObject
            {
                ["kind"] = sp.Type == CircuitType.Spare ? "spare" : "space",
                ["id"] = sp.Id.GetIdValue(), ["slot"] = sp.Slot,
                ["detail"] = $"The {(sp.Type == CircuitType.Spare ? "spare" : "space")} in slot {sp.Slot} could not be made again on the new panel ({why}); add it back on the panel schedule."
            };

        /// <summary>
        /// Drops Z so vectors can be compared in plan.
        /// </summary>
        internal static XYZ Flat(XYZ v) => new XYZ(v.X, v.Y, 0);
        /// <summary>
        /// True when both vectors are non-zero and meet at more than 60° either way, since |cos|
        /// &lt; 0.5. For example, (1,0,0) and (1,2,0) give cos ≈ 0.447, which is true; (1,1,0)
        /// gives 0.707, which is false.
        /// </summary>
        internal static bool Across(XYZ a, XYZ b) => a.GetLength() > 1e-6 && b.GetLength() > 1e-6 && Math.Abs(a.Normalize().DotProduct(b.Normalize())) < 0.5;
        /// <summary>
        /// Compares X and Y only, within 1e-3, so points at different heights still match.
        /// </summary>
        internal static bool SamePlan(XYZ a, XYZ b) => Math.Abs(a.X - b.X) < 1e-3 && Math.Abs(a.Y - b.Y) < 1e-3;
        /// <summary>
        /// The list must hold at least one point, since the sum is divided by its count.
        /// </summary>
        internal static XYZ Average(IList<XYZ> pts) => pts.Aggregate(XYZ.Zero, (a, b) => a + b) / pts.Count;
        private static JObject Lost(ConnCap c, string why) => new JObject
        {
            ["kind"] = "connection", ["id"] = c.PartnerId, ["connectorId"] = c.ConnectorId,
            ["detail"] = $"Element {c.PartnerId} was connected to the old element's connector {c.ConnectorId} and could not be reconnected ({why}). Reconnect it with connect_runs."
        };

        /// <summary>
        /// Same test as SamePlan: only X and Y are compared, within 1e-3.
        /// </summary>
        internal static bool Touch(XYZ a, XYZ b) => Math.Abs(a.X - b.X) < 1e-3 && Math.Abs(a.Y - b.Y) < 1e-3;
        /// <summary>
        /// True only when the system's base equipment connector belongs to owner and has the given
        /// connector id.
        /// </summary>
        private static bool ConnectorExists(MEPSystem system, Element owner, int connectorId)
        {
            try
            {
                // A system that is neither piping nor mechanical fails the cast, and a null system
                // fails on member access; both are caught and give false.
                Connector bc = system is PipingSystem ps ? ps.BaseEquipmentConnector : ((MechanicalSystem)system).BaseEquipmentConnector;
                return bc != null && bc.Owner.Id == owner.Id && bc.Id == connectorId;
            }
            catch { return false; }
        }
        /// <summary>
        /// Null gives false; zero, or a value above zero within a −1e-9 tolerance, gives true.
        /// </summary>
        internal static bool Aligned(double? v) => v.HasValue && v.Value > -1e-9;
    }
}
