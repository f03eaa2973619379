/*
 * Joins an open end of a duct or pipe run to a target element and records what was done in a
 * result JObject. When the target is a run of the same class, the source's nearest open end is
 * projected onto the target's line. The landing point then picks one of two paths: move the end
 * onto a free target end and join there, or reach the point and place a tap or split the target
 * and place a tee. Otherwise the target is a tee to cross, a surface to join, or an element whose
 * open connector is paired with the run's end. BranchTie works out where a branch meets a main,
 * RunEndTie and RequireStackTee guard that point, and TeeRunEnd calls Connect with joinAs "branch"
 * and sorts its result into the caller's arrays. Every failure is an McpException whose data
 * carries a "kind".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

// Helpers shared by the duct tools and the pipe tools.
internal static partial class MepCurveShared
{
    /// <summary>
    /// Joins an open end of <paramref name="src"/> to <paramref name="target"/>.
    /// A run of the same kind is joined at its end (elbow, union, transition)
    /// or taken off mid-span with a tee or a tap. A tee whose ends are all
    /// taken is crossed, a target with only surface connectors is joined
    /// there, and anything else is joined at an open connector. The end is
    /// reached first as <paramref name="reachBy"/> says. Failures throw an
    /// McpException whose data names the kind of problem.
    /// </summary>
    public static void Connect(
        Document doc, MepCurveKind k, MEPCurve src, Element target, JObject result,
        FamilySymbol fitting = null, string joinAs = "auto", int? targetConnectorId = null,
        string reachBy = "move")
    {
        // Ids are read before any change, because src is passed by ref to ReachEnd below and may
        // be a different element afterwards.
        var srcId = src.Id.GetIdValue();
        var targetId = target.Id.GetIdValue();
        var targetCurve = target as MEPCurve;

        // Exact runtime types are compared, so a pipe aimed at a duct, or two different MEPCurve
        // subclasses, take the fitting/equipment path below.
        if (targetCurve != null && targetCurve.GetType() == src.GetType())
        {
            if (targetConnectorId != null)
                throw new McpException(McpException.InvalidParams,
                    $"targetConnectorId picks a port on equipment, a fixture or a fitting; target {targetId} " +
                    $"is a {k.Noun}, where the joint follows from where the run's end lands (joinAs 'end' " +
                    $"or 'branch' says which).",
                    new JObject { ["kind"] = "ConnectorIdNotForRun" });

            string portNote = null;
            // port is the target's axis; mainStart keeps its original start so PiecesInOrder can
            // order the pieces after a split.
            Line port = CurveOf(targetCurve);
            var mainStart = port.GetEndPoint(0);
            // The source end used is the open one nearest the target's axis; an end that is
            // already connected is never moved.
            var near = EndConnectors(src, k.Domain)
                .Where(c => !c.IsConnected)
                .OrderBy(c => port.Distance(c.Origin))
                .FirstOrDefault();
            if (near == null)
                throw new McpException(-32003, $"{k.Noun} {srcId} has no open end.",
                    new JObject { ["kind"] = "NoOpenConnector" });

            var sourcePoint = near.Origin;
            // align is the landing point as a fraction of the target's length, because
            // Line.Direction is a unit vector. Example: on a 10 ft target a point projecting 2.5
            // ft from the start gives align 0.25; points before the start or past the end give
            // values below 0 or above 1.
            var entity = Line.CreateUnbound(port.GetEndPoint(0), port.Direction);
            var projected = entity.Project(sourcePoint).XYZPoint;
            double len = port.Length;
            double align = (projected - port.GetEndPoint(0)).DotProduct(port.Direction) / len;

            double zone = EndZone(targetCurve);
            // A landing at or past an end, or closer to it than the end zone, counts as that end.
            // Example: len 10 ft, zone 1 ft, align 0.05 puts the point 0.5 ft from the start, so
            // atStart. On a target shorter than two zones both flags can be true; the start then
            // wins below.
            bool atStart = align <= 0 || align * len < zone;
            bool atEnd = align >= 1 || (1 - align) * len < zone;
            // joinAs "end" ignores the zone and takes whichever end is nearer by the halfway
            // point.
            if (joinAs == "end") { atStart = align < 0.5; atEnd = !atStart; }
            else if (joinAs == "branch")
            {
                // A branch needs target on both sides, so a point within PointTolFt of an end, or
                // beyond it (align*len negative or (1-align)*len negative), is refused before
                // anything changes.
                if (align * len <= PointTolFt || (1 - align) * len <= PointTolFt)
                    throw new McpException(-32003,
                        $"joinAs 'branch': {k.Noun} {srcId} lands {(align > 0 && align < 1 ? "at" : "past")} an end of " +
                        $"{k.Noun} {targetId}, so there is no {k.Noun} on both sides to tee into. End the run along it.",
                        new JObject { ["kind"] = "BranchNotOnRun" });
                // Clearing both flags sends a forced branch straight to the tap/tee code, even if
                // it lands inside the end zone.
                atStart = atEnd = false;
            }

            Connector port_ = null;
            if (atStart || atEnd)
            {
                // EndNear picks the target's connector at the chosen end; an open one becomes
                // port_ for an end-to-end join.
                var portConnector = EndNear(targetCurve, k.Domain, atStart ? port.GetEndPoint(0) : port.GetEndPoint(1));
                if (portConnector.IsConnected)
                {
                    // When the taken end belongs to a tee, the run may cross that tee instead; a
                    // placeholder source skips this, and a false return from TryCross falls
                    // through to the checks below.
                    var joinElement = Partners(portConnector).Select(c => c.Owner).OfType<FamilyInstance>()
                        .FirstOrDefault(IsTee);
                    if (joinElement != null && !IsPlaceholder(k, src)
                        && TryCross(doc, k, src, near, joinElement, result, false))
                        return;
                    // A landing strictly inside the span and more than PointTolFt from the taken
                    // end is teed in beside it, with portNote explaining why. A landing at or past
                    // the end, or any joinAs "end", is refused and names the connected elements.
                    var connectedIds = Partners(portConnector).Select(c => c.Owner.Id.GetIdValue()).ToList();
                    double gap = projected.DistanceTo(portConnector.Origin);
                    if (joinAs != "end" && align > 0 && align < 1 && gap > PointTolFt)
                        portNote = $"{k.Noun} {srcId} lands {FtIn(gap)}" +
                                   $" from the end of {k.Noun} {targetId}, which is already connected " +
                                   $"(to [{string.Join(",", connectedIds)}]), so it is teed in beside it.";
                    else
                        // That end is already taken by the elements named
                        // below; this run is not added to it.
                        throw new McpException(-32003,
                            $"{k.Noun} {srcId} reaches the end of {k.Noun} {targetId}, but that end is already connected " +
                            $"(to [{string.Join(",", connectedIds)}]). " +
                            (joinAs == "end" ? "joinAs 'end' joins at the target's nearer end. " :
                                "A run's end landing at or past a target's end, or within " + FtIn(zone) +
                                " of it (1.5 times the " + k.Noun + "'s size, 3\" to 1 ft), is joined AT that end. ") +
                            $"This one lands {FtIn(gap)} {(align > 0 && align < 1 ? "from it" : "past it")}. " +
                            $"Connect to the element that is actually there, or end the run along the " +
                            $"{k.Noun} for a tee.", WithLength(new JObject
                            {
                                ["kind"] = "EndAlreadyConnected",
                                ["connectedElementIds"] = McpJson.Ids(connectedIds),
                            }, "distanceFromEnd", gap));
                }
                else port_ = portConnector;
            }

            // port_ is set only when the chosen target end is open, so this is the end-to-end join
            // (elbow, union, transition or direct).
            if (port_ != null)
            {
                // A run in line with the target has its end moved onto the
                // target's end before the two are joined.
                var tieDirection = CurveOf(src).Direction;
                // inLine allows either direction along the axis: |cos| must be within 1e-4 of 1,
                // which is parallel or anti-parallel.
                bool inLine = Math.Abs(Math.Abs(tieDirection.DotProduct(port.Direction)) - 1) < 1e-4;
                var portPoint = port_.Origin;
                // Only an in-line run whose end is off the target's end is moved; a run at an
                // angle keeps its end and is joined by Join as it lies.
                if (inLine && sourcePoint.DistanceTo(portPoint) > PointTolFt)
                {
                    MoveEnd(src, k.Domain, near, portPoint);
                    result["movedEnd"] = new JObject
                    {
                        ["from"] = McpGeom.Point(sourcePoint),
                        ["to"] = McpGeom.Point(portPoint),
                    };
                    // Regenerate updates connector origins after the move, and near is fetched
                    // again at the new point before joining.
                    doc.Regenerate();
                    near = EndNear(src, k.Domain, portPoint);
                }
                // Join returns the joint kind and the fitting it made, or null when no fitting was
                // placed.
                var (joinKind, joinFitting) = Join(doc, k, near, port_);
                result["kind"] = joinKind;
                if (IsPlaceholder(k, src)) result["placeholder"] = true;
                if (joinFitting != null) result["fitting"] = FittingJson(joinFitting, joinKind);
                return;
            }

            // Branch: the run's end is taken off the target between its ends.
            if (reachBy == "leg" && !Placeholders(k, src, targetCurve))
            {
                // Math.Min(1, ...) keeps the dot product inside the domain of Acos when rounding
                // pushes it just above 1.
                double branchAngle = Math.Acos(Math.Min(1, Math.Abs(CurveOf(src).Direction.DotProduct(port.Direction))))
                    * 180 / Math.PI;
                bool putToTarget = sourcePoint.DistanceTo(projected) <= PointTolFt
                    || CurveOf(src).Direction.CrossProduct((projected - sourcePoint).Normalize()).GetLength()
                        < Math.Sin(Math.PI / 180);
                if (!(Math.Abs(branchAngle - 90) <= 0.25 && putToTarget))
                {
                    SquareLegBranch(doc, k, src, near, targetCurve, result, fitting, portNote);
                    return;
                }
            }
            // reachBy "reslope" moves the tie point instead of adding a leg, so that the branch
            // lines up square with the main.
            if (reachBy == "reslope" && !Placeholders(k, src, targetCurve))
            {
                double branchAngle = Math.Acos(Math.Min(1, Math.Abs(CurveOf(src).Direction.DotProduct(port.Direction))))
                    * 180 / Math.PI;
                if (Math.Abs(branchAngle - 90) > 0.25)
                {
                    // The branch is aimed at the point square across from its
                    // other end, so it meets the target square.
                    var targetPoint = OtherEnd(src, k.Domain, near).Origin;
                    var targetProjection = entity.Project(targetPoint).XYZPoint;
                    // targetAlign is a distance in feet along the target, not a fraction. Example:
                    // on a 10 ft main the other end projecting 4 ft from the start gives a tee at
                    // 4 ft, allowed because it is more than PointTolFt from both ends.
                    double targetAlign = (targetProjection - port.GetEndPoint(0)).DotProduct(port.Direction);
                    if (targetAlign <= PointTolFt || targetAlign >= len - PointTolFt)
                        throw new McpException(-32003,
                            $"reachBy 'reslope': {k.Noun} {targetId} is square to branch {k.Noun} {srcId}'s other " +
                            $"end only past its own end, so the branch can't be swung square onto it. Nothing " +
                            $"was changed.", new JObject { ["kind"] = "BranchNotOnRun" });
                    // From here on the near end is driven to this point instead of its own
                    // projection.
                    projected = targetProjection;
                }
            }
            // ReachEnd carries the near end to the tee point in the way reachBy asks; src is ref
            // because the run element may change.
            if (sourcePoint.DistanceTo(projected) > PointTolFt)
            {
                ReachEnd(doc, k, ref src, near, projected, reachBy, result);
                doc.Regenerate();
            }
            var sourceDirection = CurveOf(src).Direction;
            // The branch connector is fetched again at the tee point, since the reach may have
            // moved or replaced it.
            var near2 = EndNear(src, k.Domain, projected);
            var branchAngle2 = Math.Acos(Math.Min(1, Math.Abs(sourceDirection.DotProduct(port.Direction))))
                * 180 / Math.PI;
            // The angle is measured after the reach; anything over 0.25° from square is reported
            // and feeds the failure message below.
            bool nonSquare = Math.Abs(branchAngle2 - 90) > 0.25;
            if (nonSquare) result["branchAngleDegrees"] = Math.Round(branchAngle2, 2);

            // When Placeholders holds for the pair, PlaceholderTee makes the joint; if it split
            // the target, the pieces are listed from the original start.
            if (Placeholders(k, src, targetCurve))
            {
                // Placeholder target: the tee is made by PlaceholderTee.
                PlaceholderTee(doc, k, targetCurve, src, result);
                if (result["splitNewId"] != null && doc.GetElement(result["splitNewId"].Value<long>().MakeElementId()) is MEPCurve mk)
                    result["targetPieces"] = PiecesInOrder(targetCurve, mk, mainStart);
                return;
            }
            // Tap onto the target, or split it at the point and place a tee.
            bool wantTap = fitting != null ? IsTapPart(PartTypeOf(fitting))
                : k.PrefersTap(targetCurve);
            // CheckTapFits runs before anything is created, so a tap that cannot fit is refused
            // without splitting the target.
            if (wantTap) CheckTapFits(k, targetCurve, src, near2);
            MEPCurve halfB = null;
            try
            {
                if (wantTap)
                {
                    var tap = doc.Create.NewTakeoffFitting(near2, targetCurve);
                    result["kind"] = "tap";
                    result["fitting"] = FittingJson(tap, "tap");
                }
                else
                {
                    // Break splits the target at the tee point; targetCurve keeps one side and
                    // halfB is the new other side. Regenerate lets their end connectors be found
                    // there.
                    halfB = k.Break(doc, targetCurve, projected);
                    doc.Regenerate();
                    // A third curve to one connector is the error the generic
                    // one would otherwise be: name the element that already
                    // holds the point before placing the fitting.
                    RequireRoom(doc, k, "tee", projected,
                        new List<(MEPCurve, string)>
                        {
                            (targetCurve, $"{k.Noun} {targetId} (one side of the branch)"),
                            (halfB, $"{k.Noun} {targetId}'s other side"),
                            (src, $"branch {k.Noun} {srcId}"),
                        },
                        $"on {k.Noun} {targetId}" + (portNote != null
                            ? " (" + portNote.TrimEnd('.') + ")" : ""));
                    // The tee takes the two target pieces' ends and the branch end, all looked up
                    // at the same point.
                    var tee = doc.Create.NewTeeFitting(
                        EndNear(targetCurve, k.Domain, projected),
                        EndNear(halfB, k.Domain, projected),
                        EndNear(src, k.Domain, projected));
                    result["kind"] = "tee";
                    result["fitting"] = FittingJson(tee, "tee");
                    result["splitNewId"] = halfB.Id.GetIdValue();
                    result["targetPieces"] = PiecesInOrder(targetCurve, halfB, mainStart);
                }
                if (portNote != null) AddNote(result, portNote);
                // Only joinAs "auto" adds these notes: each open end of the target pieces within 3
                // ft of the joint is reported as a stub, and joinAs "end" is given as the way to
                // get an elbow there instead.
                if (joinAs == "auto")
                    foreach (var curve in new[] { targetCurve, halfB }.Where(v => v != null))
                        foreach (var c in EndConnectors(curve, k.Domain))
                        {
                            // Only open ends are left as stubs.
                            double d = 0;
                            // A connector whose state or origin cannot be read is skipped instead
                            // of failing the whole connect after the fitting is made.
                            try
                            {
                                if (c.IsConnected) continue;
                                d = c.Origin.DistanceTo(projected);
                            }
                            catch { continue; }
                            if (d < 3.0)
                                AddNote(result,
                                    $"The {(wantTap ? "tap" : "tee")} is {FtIn(d)} from the open end of " +
                                    $"{k.Noun} {curve.Id.GetIdValue()}, which is left as a stub. " +
                                    $"To turn the corner there instead (an elbow), undo and connect again with joinAs 'end'.");
                        }
            }
            catch (McpException) { throw; }
            catch (Exception ex)
            {
                // Explain why the fitting could not be placed: the target's
                // type, the branch angle and what is near the point.
                string typeName = null;
                // The type name is only used in the message, so a failure reading it leaves it
                // null.
                try { typeName = doc.GetElement(targetCurve.GetTypeId())?.Name; } catch { }
                var data = new JObject { ["kind"] = "FittingFailed", ["fittingKind"] = wantTap ? "tap" : "tee" };
                string shapeNote = !nonSquare ? "" :
                    $" The branch meets the main at {McpUnits.Inv(Math.Round(branchAngle2, 2))}°, not 90° (one " +
                    $"of them slopes): a {(wantTap ? "tap" : "tee")} family with a fixed 90° branch cannot take that " +
                    $"— end the branch with a short leg square to the main (e.g. a level leg into a vertical stack), " +
                    $"or pass fittingTypeId with a fitting that takes the angle (a wye, or a tee whose branch " +
                    $"connector allows slope adjustments).";
                // ReachNote only applies after a split for a tee; taps and unsplit targets fall
                // back to NearbyFittingsNote.
                string note = wantTap || halfB == null ? "" : ReachNote(doc, k, "tee", projected,
                    new List<(MEPCurve, string)>
                    {
                        (targetCurve, $"{k.Noun} {targetId} (one side of the branch)"),
                        (halfB, $"{k.Noun} {targetId}'s other side"),
                        (src, $"branch {k.Noun} {srcId}"),
                    }, data);
                if (note == "") note = NearbyFittingsNote(
                    k, halfB != null ? new[] { targetCurve, halfB } : new[] { targetCurve }, projected, data);
                if (nonSquare)
                {
                    data["branchAngleDegrees"] = Math.Round(branchAngle2, 2);
                    // How far off square this tee goes, so the report names
                    // the limit.
                    if (data.Value<bool?>("placedOnLongLegs") == false)
                    {
                        // tol is null for taps. A negative tolerance means the tee fails even when
                        // square, so the size or the type's fittings are named instead of the
                        // angle.
                        double? tol = wantTap ? null : TeeAngleTolerance(
                            doc, k, targetCurve, src, projected, 90 - branchAngle2);
                        data["kind"] = "BranchAngleUnsupported";
                        // Example: a branch at 85° is 5° off square; with offSquare 3 the message
                        // reports a limit of 3° (87° to 90°) against this branch's 5°.
                        if (tol is { } offSquare && offSquare >= 0)
                        {
                            data["maxDegreesOffSquare"] = Math.Round(offSquare, 2);
                            shapeNote += FormattableString.Invariant(
                                $" On the side this branch leans, the tee takes up to {Math.Round(offSquare, 2)}° off square " +
                                $"({Math.Round(90 - offSquare, 2)}° to 90°); this branch is {Math.Round(90 - branchAngle2, 2)}° off.");
                        }
                        else if (tol != null) shapeNote +=
                            " Revit refuses this tee even with a square branch here, so the size or the type's " +
                            "fittings are the problem, not only the angle.";
                        // Reslope is suggested only when the lean is within MaxReslopeDegrees;
                        // larger leans get the square leg suggestion.
                        shapeNote += (90 - branchAngle2) <= MaxReslopeDegrees
                            ? " reachBy 'reslope' swings the branch square onto the main (re-making the elbow at " +
                              "its other end), so the tee fits."
                            : " reachBy 'leg' joins the branch through a short leg square to the main, so the " +
                              "tee is square.";
                    }
                }
                // The code is -32000, unlike the -32003 refusals above, and the message ends by
                // pointing to the run type whose fittings were used.
                throw new McpException(-32000,
                    $"Revit could not place the {(wantTap ? "tap" : "tee")} on {k.Noun} {targetId}: {ex.Message}" +
                    (portNote != null ? " " + portNote : "") + shapeNote + note +
                    $" The fitting comes from {k.Noun} type '{typeName}' ({k.ListTool} shows its fittings).",
                    data);
            }
        }
        else
        {
            // The target is a fitting, a fixture or equipment. A tee whose
            // ends are all taken is crossed by the run instead.
            if (targetConnectorId == null
                && target is FamilyInstance teeTarget &&
                IsTee(teeTarget)
                && EndConnectors(target, k.Domain).All(c =>
                {
                    try { return c.IsConnected; }
                    catch { return true; }
                }))
            {
                // The branch end used is the open end of src nearest to any of the tee's end
                // connectors.
                var branchEnd = EndConnectors(src, k.Domain).Where(c =>
                !c.IsConnected).OrderBy(c => EndConnectors(teeTarget, k.Domain).Min(p =>
                p.Origin.DistanceTo(c.Origin))).FirstOrDefault();
                if (branchEnd == null)
                    throw new McpException(-32003, $"{k.Noun} {srcId} has no open end.",
                        new JObject { ["kind"] = "NoOpenConnector" });
                // The last argument is true here and false in the run-end case above.
                TryCross(doc, k, src, branchEnd, teeTarget, result, true);
                return;
            }

            // Surface connectors are used only when no connector was picked and every end
            // connector on the target is taken.
            if (targetConnectorId == null
                && EndConnectors(target, k.Domain).All(c =>
                {
                    try { return c.IsConnected; }
                    catch { return true; }
                })
                && SurfaceConnectors(target, k.Domain).Count > 0)
            {
                ConnectToSurface(doc, k, src, target, result);
                return;
            }

            var extra = new JArray();
            Connector pc;
            Connector sc;
            if (targetConnectorId != null)
            {
                // ConnectorById checks the picked connector against the run's system type and may
                // add notes to extra.
                pc = ConnectorById(target, k, targetConnectorId.Value,
                    "targetConnectorId", SystemTypeOf(src), extra);
                // Here a connector whose state cannot be read counts as not open, the reverse of
                // the checks above, so it is never chosen as the run's end.
                sc = EndConnectors(src, k.Domain).Where(c =>
                {
                    try { return !c.IsConnected; }
                    catch { return false; }
                }).OrderBy(c => c.Origin.DistanceTo(pc.Origin)).FirstOrDefault();
                if (sc == null)
                    throw new McpException(-32003, $"{k.Noun} {srcId} has no open end.",
                        new JObject { ["kind"] = "NoOpenConnector" });
            }
            else
            {
                (sc, pc) = NearestOpenPair(src, target, k, extra);
            }

            // Notes from connector selection are added to the result before any change is made.
            foreach (var note in extra) AddNote(result, (string)note);
            var sourcePoint = sc.Origin;
            var targetPoint = pc.Origin;
            // After ReachEnd and Regenerate, the run's connector is fetched again at the target
            // connector's origin rather than trusting the returned one.
            if (sourcePoint.DistanceTo(targetPoint) > PointTolFt)
            {
                sc = ReachEnd(doc, k, ref src, sc, targetPoint, reachBy, result);
                doc.Regenerate();
                sc = EndNear(src, k.Domain, pc.Origin);
            }
            // Only a direct joint is checked for size mismatch; a joint through a fitting is left
            // to the fitting.
            var (joinKind, joinFitting) = Join(doc, k, sc, pc);
            result["kind"] = joinKind;
            if (joinFitting != null) result["fitting"] = FittingJson(joinFitting, joinKind);

            // A direct joint between different sizes is reported, not refused.
            if (joinKind == "direct" && SizeMismatch(k, pc, src) is string shortNote)
                result["sizeNote"] = shortNote;
        }
    }

    /// <summary>
    /// Where a branch reaching from <paramref name="near"/> would tee into
    /// <paramref name="main"/>: on a vertical main at near's height, on any
    /// other main at near's plan position. Null when that point lies within
    /// the end zone of either end of the main.
    /// </summary>
    public static BranchTiePoint BranchTie(MEPCurve main, XYZ near)
    {
        // direction is end minus start, not a unit vector, so t below is a fraction of the main's
        // length.
        var line = CurveOf(main);
        var start = line.GetEndPoint(0);
        var direction = line.GetEndPoint(1) - start;
        double length = line.Length;
        double run = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y);

        // The main counts as vertical when its horizontal run is under 0.1% of its length.
        bool toZ = run < 1e-3 * length;
        // Vertical main: t comes from heights and the tie keeps the main's plan position at near's
        // height. Otherwise t is the plan projection, and the tie's height follows the main's
        // slope. Example: main (0,0,0) to (10,0,1) and near (4,3,5) give run 10, t = 40/100 = 0.4,
        // tie (4,0,0.4).
        double t = toZ ? (near.Z - start.Z) / direction.Z
            : ((near.X - start.X) * direction.X + (near.Y - start.Y) * direction.Y) / (run * run);
        var tie = toZ ? new XYZ(start.X + direction.X * t, start.Y + direction.Y * t, near.Z)
            : start + direction * t;
        double zone = EndZone(main);
        // t*length is the distance along the main, so a tie inside the end zone at either end, or
        // beyond an end, gives null.
        if (t * length < zone || (1 - t) * length < zone) return null;
        // ReplacesPoint is true when near already lies within half the main's cross size plus 0.25
        // ft of the tie: in plan, and for a non-vertical main also in height.
        double reach = CrossSize(main) / 2 + 0.25;
        double sourceToTie = Math.Sqrt((near.X - tie.X) * (near.X - tie.X) + (near.Y - tie.Y) * (near.Y - tie.Y));
        return new BranchTiePoint
        {
            Main = main, Point = tie, FixedZ = !toZ,
            ReplacesPoint = sourceToTie <= reach && (toZ || Math.Abs(near.Z - tie.Z) <= reach),
        };
    }

    /// <summary>
    /// The tie for a run's end given as <paramref name="el"/>: only a run of
    /// kind <typeparamref name="T"/>, with no connector picked and a point to
    /// reach.
    /// </summary>
    public static BranchTiePoint RunEndTie<T>(Element el, int? connectorId, XYZ near) where T : MEPCurve
        => el is T pipe && connectorId == null && near != null ? BranchTie(pipe, near) : null;

    /// <summary>
    /// Refuses a tie on a vertical main when the run's height
    /// <paramref name="p"/> leaves no stack on both sides of it:
    /// <paramref name="which"/> names the run's end and
    /// <paramref name="by"/> what set that height.
    /// </summary>
    public static void RequireStackTee(BranchTiePoint tie, XYZ p, string which, string by)
    {
        // Nothing is refused when there is no tie, when the main is not vertical, or when height p
        // still gives a tie on the stack.
        if (tie == null || tie.FixedZ || BranchTie(tie.Main, p) != null) return;
        var line = CurveOf(tie.Main);
        // The stack's bottom and top heights tell a point past the stack from one only inside its
        // end zone.
        double ends = Math.Min(line.GetEndPoint(0).Z, line.GetEndPoint(1).Z);
        double ende = Math.Max(line.GetEndPoint(0).Z, line.GetEndPoint(1).Z);
        string kind = tie.Main is Duct ? "duct" : tie.Main is Pipe ? "pipe" : "run";
        throw new McpException(-32003,
            $"The run's {which} tees into vertical {kind} {tie.Main.Id.GetIdValue()} at the run's height, which " +
            $"{by} put at z = {LenText(p.Z)}: " +
            (p.Z < ends || p.Z > ende
                ? "past the end of the stack"
                : $"within {FtIn(EndZone(tie.Main))} of an end of the stack") +
            $" (it runs z = {LenText(ends)} to {LenText(ende)}), so there is no stack on both sides to tee into. " +
            "Change the offset or slope, or move the points. Nothing was drawn.",
            new JObject { ["kind"] = "TeeOffStack", ["elementId"] = tie.Main.Id.GetIdValue(), ["z"] = McpGeom.Len(p.Z) });
    }

    /// <summary>
    /// Tees a run's end into the tie's main as a branch and files the
    /// fitting, the connection and any notes in the caller's lists.
    /// </summary>
    public static void TeeRunEnd(Document doc, MepCurveKind k, BranchTiePoint tie, MEPCurve curve, string which,
        JArray fittings, JArray connections, JArray notes)
    {
        // Connect writes into a fresh object; joinAs "branch" forces the tee or tap and refuses a
        // landing at an end.
        var sub = new JObject();
        Connect(doc, k, curve, tie.Main, sub, joinAs: "branch");
        var o = new JObject { ["end"] = which, ["elementId"] = tie.Main.Id.GetIdValue() };
        // The fitting goes to fittings with only its id on the connection, notes go to notes, and
        // every other result key is copied onto the connection.
        foreach (var p in sub.Properties())
        {
            if (p.Name == "fitting")
            {
                // The tee: its id goes on the connection, its full
                // description goes under "fittings".
                o["fittingId"] = p.Value["fittingId"];
                fittings.Add(p.Value);
            }
            else if (p.Name == "notes")
            {
                foreach (var n in (JArray)p.Value) notes.Add(n);
            }
            else o[p.Name] = p.Value;
        }
        connections.Add(o);
    }

    private static string Xyz(XYZ p)
    {
        // The point is written in the input length units with invariant formatting, so decimals
        // always use a dot.
        var u = McpUnits.ForInput().Length;
        return FormattableString.Invariant($"({u.ToReport(p.X)}, {u.ToReport(p.Y)}, {u.ToReport(p.Z)}) {u.Symbol}");
    }

    /// <summary>Sets a named length on <paramref name="o"/> and returns it.</summary>
    private static JObject WithLength(JObject o, string stem, double ft)
    {
        // Returning o lets the length be set inside an object initializer, as in the
        // EndAlreadyConnected error.
        McpUnits.SetNamedLength(o, stem, ft);
        return o;
    }
}
