using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// <para>Helpers shared by connect_mep_curve and connect_mep_fixture: the same rule in each.</para>
/// </summary>
internal static partial class MepCurveShared
{
    /// <summary>
    /// <para>A placed part's type: the PartType of the fitting's MEPModel, or else the part-type
    /// parameter of its family; null when neither can be read.</para>
    /// </summary>
    public static PartType? PartTypeOf(FamilyInstance fi)
    {
        if (fi is null)
            return null;

        try
        {
            // Read errors are swallowed so that the family parameter is still tried.
            if (fi.MEPModel is MechanicalFitting mfit)
                return mfit.PartType;
        }
        catch
        {
        }
        try
        {
            var pt = fi.Symbol?.Family?.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE);
            // Only an integer parameter is cast to PartType; any other storage gives null.
            if (pt is { StorageType: StorageType.Integer })
                return (PartType)pt.AsInteger();
        }
        catch
        {
        }

        return null;
    }

    public static PartType? PartTypeOf(FamilySymbol s)
    {
        try
        {
            // A null symbol or family ends the chain as null, giving null.
            var pt = s?.Family?.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE);
            if (pt is { StorageType: StorageType.Integer })
                return (PartType)pt.AsInteger();
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// <para>A takeoff part: a tap or a spud, perpendicular or adjustable.</para>
    /// </summary>
    public static bool IsTapPart(PartType? p) =>
        p is PartType.TapPerpendicular or PartType.TapAdjustable or PartType.SpudPerpendicular
            or PartType.SpudAdjustable;

    /// <summary>
    /// <para>How wide one connector's shape stands along a direction in feet: its diameter, or
    /// its width along the direction if rectangular or oval.</para>
    /// </summary>
    private static double ExtentAcross(Connector c, XYZ dir)
    {
        // For a non-round profile, the direction is split onto the connector's X and Y axes. At
        // 45° to a 1 ft × 0.5 ft face that gives 0.707·1 + 0.707·0.5 ≈ 1.06 ft.
        if (c.Shape == ConnectorProfileType.Round)
            return c.Radius * 2.0;
        var T = c.CoordinateSystem;
        return Math.Abs(dir.DotProduct(T.BasisX)) * c.Width + Math.Abs(dir.DotProduct(T.BasisY)) * c.Height;
    }

    /// <summary>
    /// <para>A takeoff cannot be larger than the face of the main it is cut into (Revit would
    /// place it anyway and then warn "The Tap must be attached to duct"). When the branch is
    /// larger across than that face, refuse before Revit does.</para>
    /// </summary>
    private static void CheckTapFits(MepCurveKind k, MEPCurve main, MEPCurve branch,
        Connector branchEnd)
    {
        try
        {
            // This direction is square to both curves, so both are measured across the same line
            // on the main's face.
            var angleN = CurveOf(main).Direction.CrossProduct(CurveOf(branch).Direction);
            if (angleN.GetLength() is var nl && nl < 1e-6)
                return; // parallel: nothing to measure in one direction
            angleN = angleN.Normalize();
            // The main's profile is read from its first end connector.
            var nearEnd = EndConnectors(main, k.Domain).FirstOrDefault();
            if (nearEnd is null)
                return;

            var mainFace = ExtentAcross(nearEnd, angleN);
            var branchFace = ExtentAcross(branchEnd, angleN);
            // 0.0052083 ft is 1/16 in (1/192 ft), allowed so that equal sizes with rounding noise
            // still pass.
            if (branchFace <= mainFace + 0.005208333333333333) // 1/16 in
                return;
            // When the measured direction is mostly vertical (|Z| > 0.7, about 45° or more), the
            // face size is its height.
            var face = Math.Abs(angleN.Z) > 0.7 ? "high" : "wide";
            throw new McpException(-32003,
                $"A tap cannot go there: {k.Noun} {branch.Id.GetIdValue()} is {FtIn(branchFace)} " +
                $"across where it meets {k.Noun} {main.Id.GetIdValue()}, but that face of " +
                $"{main.Id.GetIdValue()} is only {FtIn(mainFace)} {face}, and a takeoff has to " +
                "fit on the face it is cut into (Revit would place it anyway and then warn " +
                "\"The Tap must be attached to duct\"). Reduce the branch to fit (a transition " +
                "on its last leg), or enlarge the main there (set_" + k.Noun + "s). Nothing was changed.",
                new JObject
                {
                    ["kind"] = "TapLargerThanMain",
                    ["branchAcross"] = McpUnits.Size(SizeSpec(k), branchFace),
                    ["mainFace"] = McpUnits.Size(SizeSpec(k), mainFace),
                });
        }
        catch (McpException)
        {
            throw;
        }
        catch
        {
        }
    }

    /// <summary>
    /// <para>Whether a placed part is one of the tee part types.</para>
    /// </summary>
    public static bool IsTee(FamilyInstance fi)
    {
        var p = PartTypeOf(fi);
        return p is PartType.Tee or PartType.LateralTee
            or PartType.ChannelCableTrayTee or PartType.LadderCableTrayTee;
    }

    /// <summary>
    /// <para>When the fitting at the new curve's far end is a tee whose other two ends are
    /// mains and whose branch comes straight at the new curve's other end: turn the tee into a
    /// cross. Returns true if it did (kind/fitting/replacedTeeId go in result); the caller must
    /// then stop, because the cross moved the curve's end and rebuilt it. When the tee cannot
    /// be made a cross, it is refused if <paramref name="refuse" /> is set, and false is
    /// returned otherwise.</para>
    /// </summary>
    public static bool TryCross(Autodesk.Revit.DB.Document doc, MepCurveKind k, MEPCurve src, Connector srcEnd,
        FamilyInstance tee, JObject result, bool refuse)
    {
        var teeId = tee.Id.GetIdValue();
        bool Bail(string why, string kind)
        {
            // Without refuse, any reason this is not a cross just returns false and leaves the tee
            // as it is.
            if (refuse)
                return MccRefusePlacement(why, kind);
            return false;
        }
        var ends = EndConnectors(tee, k.Domain);
        if (ends.Count != 3)
            return Bail($"it has {ends.Count} {k.Noun} ends, not 3.", "NotATee");
        // Each of the tee's three ends must be joined to a curve of the same kind as the new one.
        var ce = new List<(Connector c, MEPCurve m, XYZ far)>();
        // A transition is recorded only when a curve was found beyond it, so it is deleted
        // together with the tee.
        var adapters = new List<ElementId>();
        foreach (var c in ends)
        {
            var partner = Partners(c).FirstOrDefault();
            if (partner?.Owner is FamilyInstance adapter
                && PartTypeOf(adapter) == PartType.Transition)
            {
                // The end may be joined through a transition: look past it to the curve beyond,
                // and remove the transition together with the tee.
                var across = EndConnectors(adapter, k.Domain)
                    .FirstOrDefault(x => x.Origin.DistanceTo(partner.Origin) > 1e-6);
                partner = across is null ? null : Partners(across).FirstOrDefault();
                if (partner is not null)
                    adapters.Add(adapter.Id);
            }
            // The curve must be the same runtime type as src; a pipe cannot make a cross with a
            // duct.
            if (partner?.Owner is not MEPCurve m || m.GetType() != src.GetType())
            {
                return Bail($"its end at {Xyz(c.Origin)} is not joined to a {k.Noun}; a cross is " +
                            $"placed between four {k.Noun}s.", "CrossNeedsCurves");
            }

            ce.Add((c, m, partner.Origin));
        }

        int branchIdx = -1;
        // End i is the branch when the other two face opposite ways (dot < -0.999, within about
        // 2.6°); the first such i wins.
        for (int i = 0; i < 3 && branchIdx < 0; i++)
        {
            // Two ends that turn opposite ways while the branch makes a tee.
            var bz = ce[(i + 1) % 3].c.CoordinateSystem.BasisZ;
            var tz = ce[(i + 2) % 3].c.CoordinateSystem.BasisZ;
            if (bz.DotProduct(tz) < -0.999)
                branchIdx = i;
        }

        if (branchIdx < 0)
            return Bail($"its ends are not two straight mains and a branch.", "NotATee");

        var run = ce[(branchIdx + 1) % 3];
        var other = ce[(branchIdx + 2) % 3];
        var stub = ce[branchIdx];
        var mainLine = Line.CreateUnbound(run.c.Origin, (other.c.Origin - run.c.Origin).Normalize());
        // The branch end projected onto the run line gives the tee's centre, where the new curve
        // has to end.
        var mainPt = mainLine.Project(stub.c.Origin).XYZPoint;
        // The new curve must come in opposite the tee's own branch, on the branch's line, so
        // it can meet the tee's centre.
        var teeDir = stub.c.CoordinateSystem.BasisZ;
        var srcCurve = (Curve)CurveOf(src);
        // This picks the endpoint of src farther from srcEnd, which is then checked against the
        // branch line.
        var srcNearEnd = srcCurve.GetEndPoint(0).DistanceTo(srcEnd.Origin) > srcCurve.GetEndPoint(1).DistanceTo(srcEnd.Origin)
            ? srcCurve.GetEndPoint(0) : srcCurve.GetEndPoint(1);
        var srcDir = srcNearEnd - mainPt;
        // A zero-length offset gives 0, which fails the opposition test and refuses.
        var oppose = srcDir.GetLength() > 1e-9 ? srcDir.Normalize().DotProduct(teeDir) : 0.0;
        var miss = Line.CreateUnbound(mainPt, teeDir).Distance(srcNearEnd);
        // The new curve must head within about 2.6° of the exact opposite of the branch, and
        // within 0.05 ft (0.6 in) of its line.
        if (oppose > -0.999 || miss > 0.05)
        {
            // Adding 0.0 turns a rounded -0 into 0, so the heading never prints as "-0".
            return Bail($"{k.Noun} {src.Id.GetIdValue()} does not come in opposite the tee's branch. A cross's branches are in line: draw the new {k.Noun} along the branch's line " +
                        $"(through {Xyz(mainPt)}, heading ({McpUnits.Inv(Math.Round(-teeDir.X, 3) + 0.0)}, {McpUnits.Inv(Math.Round(-teeDir.Y, 3) + 0.0)}, {McpUnits.Inv(Math.Round(-teeDir.Z, 3) + 0.0)}) away from it) on the other side of the main, ending near the tee.",
                "NotOppositeBranch");
        }

        // A conduit or cable tray type can have no cross fitting set: check before touching
        // anything, so the refusal does not cost the tee.
        if (k.Domain == Domain.DomainCableTrayConduit)
        {
            Parameter crossParam = null;
            try { crossParam = doc.GetElement(run.m.GetTypeId())?.get_Parameter(BuiltInParameter.RBS_CURVETYPE_DEFAULT_CROSS_PARAM); }
            catch { }
            // An unset cross means a null or invalid id. The check runs before any deletion, so a
            // refusal leaves the tee in place.
            if (crossParam is { StorageType: StorageType.ElementId } && (crossParam.AsElementId() == null || crossParam.AsElementId() == ElementId.InvalidElementId))
            {
                string typeName = null;
                try { typeName = doc.GetElement(run.m.GetTypeId())?.Name; } catch { }
                var which = k.Noun == "conduit" ? "edit_mep_settings op conduit_type" : "edit_mep_settings op cable_tray_type";
                throw new McpException(-32003, $"Cannot make tee {teeId} a cross: {k.Noun} type '{typeName}' has no cross fitting set ({k.ListTool}: fittings.cross is null). Set one with {which} fittings.cross, then connect again; nothing was changed.",
                    new JObject { ["kind"] = "FittingFailed", ["fittingKind"] = "cross", ["teeId"] = teeId });
            }
        }

        // Read before the deletes and the Regenerate, which can change connectors.
        var branchPt = srcEnd.Origin;
        doc.Delete(tee.Id);
        foreach (var aId in adapters)
            doc.Delete(aId);
        doc.Regenerate();
        if (branchPt.DistanceTo(mainPt) > PointTolFt)
        {
            // The new curve's end is pulled to the tee's centre so that the cross meets all four
            // curves there.
            MoveEnd(src, k.Domain, EndNear(src, k.Domain, branchPt), mainPt);
            result["movedEnd"] = new JObject { ["from"] = McpGeom.Point(branchPt), ["to"] = McpGeom.Point(mainPt) };
            doc.Regenerate();
        }

        FamilyInstance cross;
        try
        {
            // Each curve's connector is found by the position it had at the tee before deletion.
            cross = doc.Create.NewCrossFitting(EndNear(run.m, k.Domain, run.far),
                EndNear(other.m, k.Domain, other.far), EndNear(stub.m, k.Domain, stub.far),
                EndNear(src, k.Domain, mainPt));
        }
        catch (Exception ex)
        {
            string fam = null;
            try { fam = doc.GetElement(run.m.GetTypeId())?.Name; } catch { }
            throw new McpException(-32000,
                $"Revit could not place a cross at tee {teeId}: {ex.Message} The cross comes from {k.Noun} type '{fam}' ({k.ListTool} shows its fittings: " +
                $"a cross rule / cross fitting must be set); nothing was changed.",
                new JObject
                {
                    ["kind"] = "FittingFailed",
                    ["fittingKind"] = "cross",
                    ["teeId"] = teeId
                });
        }

        result["kind"] = "cross";
        result["fitting"] = FittingJson(cross, "cross");
        result["replacedTeeId"] = teeId;
        if (adapters.Count > 0)
            result["replacedTransitionIds"] = new JArray(adapters.Select(x => (object)x.GetIdValue()).ToArray());
        return true;
    }

    /// <summary>
    /// <para>The connectors of a placed part or fixture that join to a surface (a face of a
    /// panel or box).</para>
    /// </summary>
    public static List<Connector> SurfaceConnectors(Element e, Domain domain)
    {
        var list = new List<Connector>();
        var manager = Manager(e);
        if (manager is null)
            return list;
        foreach (Connector c in manager.Connectors)
        {
            try
            {
                // The connector type is compared by its name, so either name counts as a surface
                // connector.
                var type = c.ConnectorType.ToString();
                if (c.Domain == domain && (type == "MainSurface" || type == "MasterSurface"))
                    list.Add(c);
            }
            catch
            {
            }
        }

        return list;
    }

    /// <summary>
    /// <para>Lays a straight curve's open end onto an element's face: from that end, in the
    /// curve's own direction, the face it meets is found; the end is moved there and then
    /// joined to one of the element's surface connectors if Revit accepts it. Refused, with
    /// SurfaceNotReached, if the curve does not head into any face of the element.</para>
    /// </summary>
    private static void ConnectToSurface(Autodesk.Revit.DB.Document doc, MepCurveKind k, MEPCurve src, Element target, JObject result)
    {
        var conduitId = src.Id.GetIdValue();
        var targetId = target.Id.GetIdValue();
        // Of the unconnected ends, the one closest to the target's bounding box is used.
        var free = EndConnectors(src, k.Domain).Where(c => !c.IsConnected).OrderBy(c => DistanceToBox(target, c.Origin)).FirstOrDefault();
        if (free is null)
        {
            throw new McpException(-32003, $"{k.Noun} {conduitId} has no open end.", new JObject { ["kind"] = "NoOpenConnector" });
        }

        // The ray starts at the opposite end, so a face the curve already passes into is still
        // found.
        var from = OtherEnd(src, k.Domain, free).Origin;
        var dir = (free.Origin - from).Normalize();
        var hit = FirstFaceHit(target, from, dir);
        if (hit is null)
        {
            throw new McpException(-32003, $"{k.Noun} {conduitId} does not point at {targetId} ({AnnotationShared.Describe(doc, targetId)}): its {k.Noun} connections are " +
                                           $"faces, so the {k.Noun} must run straight at the face it should land on — its centerline, extended past its open end, " +
                                           "never meets the element. Redraw the last segment so it heads into the face (e.g. straight down into the top of a panel).",
                new JObject { ["kind"] = "SurfaceNotReached", ["elementId"] = targetId });
        }

        var surfacePoint = hit;
        var curEnd = free.Origin;
        if (curEnd.DistanceTo(surfacePoint) > MepCurveShared.PointTolFt)
        {
            // Connectors are looked up again at the new point after regeneration, rather than
            // reusing the old object.
            MoveEnd(src, k.Domain, free, surfacePoint);
            result["movedEnd"] = new JObject { ["from"] = McpGeom.Point(curEnd), ["to"] = McpGeom.Point(surfacePoint) };
            doc.Regenerate();
            free = EndNear(src, k.Domain, surfacePoint);
        }

        // Each surface connector is tried in turn. Failures are swallowed, and success counts only
        // if the end reports connected after regeneration.
        foreach (var conn in SurfaceConnectors(target, k.Domain))
        {
            try
            {
                free.ConnectTo(conn);
                doc.Regenerate();
                free = EndNear(src, k.Domain, surfacePoint);
                if (free.IsConnected)
                {
                    result["kind"] = "surface";
                    result["connected"] = true;
                    result["surfacePoint"] = McpGeom.Point(surfacePoint);
                    return;
                }
            }
            catch
            {
            }
        }

        // Every attempt failed: the end stays on the face, unjoined, and the result says so
        // instead of throwing.
        result["kind"] = "landedOnFace";
        result["connected"] = false;
        result["surfacePoint"] = McpGeom.Point(surfacePoint);
        result["note"] = $"{targetId}'s conduit connections are face connectors, which Revit's API cannot join a {k.Noun} to. " +
                         $"The {k.Noun}'s end now sits on the face at the point above but is not connected (it will not move with the " +
                         $"element). To make Revit's own surface connection, in Revit drag the conduit end off the face and back on, or redraw the last segment from the face. Wiring and circuits are unaffected.";
    }

    /// <summary>
    /// <para>The first place a straight ray from a point meets any face of an element's solid,
    /// in feet, or null if it meets none.</para>
    /// </summary>
    private static XYZ FirstFaceHit(Element e, XYZ from, XYZ dir)
    {
        // The ray is bounded at 1000 ft; faces beyond that are never hit.
        var ray = Line.CreateBound(from, from + dir * 1000.0);
        XYZ best = null;
        var bestT = double.MaxValue;
        foreach (var solid in Solids(e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine })))
        {
            foreach (Face face in solid.Faces)
            {
                var r = face.Intersect(ray, out var results);
                if (r != SetComparisonResult.Overlap || results is null)
                    continue;
                foreach (IntersectionResult ir in results)
                {
                    // t is the distance along the ray; hits at the start point (t ≤ 1e-6) are
                    // ignored, and the nearest remaining hit wins.
                    var t = (ir.XYZPoint - from).DotProduct(dir);
                    if (t > 1e-6 && t < bestT)
                    {
                        bestT = t;
                        best = ir.XYZPoint;
                    }
                }
            }
        }

        return best;
    }

    private static IEnumerable<Solid> Solids(GeometryElement g)
    {
        if (g is null)
            yield break;
        foreach (var o in g)
        {
            // Empty or zero-volume solids are skipped. Nested instances are read through their
            // instance geometry, so faces are in model coordinates.
            if (o is Solid s && s.Faces.Size > 0 && s.Volume > 1e-9)
                yield return s;
            else if (o is GeometryInstance gi)
                foreach (var inner in Solids(gi.GetInstanceGeometry()))
                    yield return inner;
        }
    }

    /// <summary>The straight-line gap between a point and an element's bounding box, in feet.</summary>
    private static double DistanceToBox(Element e, XYZ p)
    {
        var bb = e.get_BoundingBox(null);
        // An element without a box counts as distance 0, so it ties with any point inside a box.
        if (bb is null)
            return 0;
        // The gap on each axis is zero when the point lies within the box's span on that axis.
        var dx = Math.Max(0, Math.Max(bb.Min.X - p.X, p.X - bb.Max.X));
        var dy = Math.Max(0, Math.Max(bb.Min.Y - p.Y, p.Y - bb.Max.Y));
        var dz = Math.Max(0, Math.Max(bb.Min.Z - p.Z, p.Z - bb.Max.Z));
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// <para>Resize a set of curves, keeping the fittings on their joins.</para>
    /// <para>Every fitting around <paramref name="curves" /> is planned for a refit, the
    /// planned fittings are deleted, each curve is resized, and the fittings are placed
    /// again; <paramref name="fittingsToPlace" /> is told how many will be placed.</para>
    /// </summary>
    public static JArray ResizeKeepingFittings(Autodesk.Revit.DB.Document doc, MepCurveKind k,
        List<MEPCurve> curves, Action<MEPCurve> resize, Action<int> fittingsToPlace = null)
    {
        using (McpUnits.ForCommand(doc))
        {
        // All fittings are planned before any is deleted, because planning reads them and their
        // joins while they still exist.
        var moving = new HashSet<ElementId>(curves.Select(c => c.Id));
        var plan = new List<Refit>();
        foreach (var fi in FittingsAround(curves, k))
        {
            // A fitting that Plan declines (null) is left as it is; the reason is not used here.
            var r = Refit.Plan(fi, k, moving, out var reason);
            if (r is not null)
                plan.Add(r);
        }
        plan = WithoutAbsorbed(plan);
        fittingsToPlace?.Invoke(plan.Count);

        foreach (var r in plan)
            r.Delete(doc);
        foreach (var c in curves)
            resize(c);
        // Regeneration before placing lets the fittings see the curves' new sizes.
        doc.Regenerate();
        return PlaceAll(doc, plan);
        }
    }
}
