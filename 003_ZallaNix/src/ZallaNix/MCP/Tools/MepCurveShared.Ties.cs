using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// What duct and pipe agree on, so the two tool sets stay one tool set.
    /// Every place the two differ is an <see cref="MepCurveKind"/> field.
    /// </summary>
    internal static partial class MepCurveShared
    {
        /// <summary>
        /// Joins run <paramref name="src"/> to <paramref name="target"/> and
        /// reports in <paramref name="result"/> what was made. When the target
        /// is a run of the same kind, <paramref name="joinAs"/> says how:
        /// "auto" (at an end when the run lands near one, otherwise a tee or
        /// tap), "end" (at the target's nearer end) or "branch" (a tee or tap
        /// into its middle); <paramref name="fitting"/>, when given, decides
        /// between tap and tee. Otherwise <paramref name="targetConnectorId"/>
        /// picks the target's port, and <paramref name="reachBy"/> says how
        /// the run gets to it.
        /// </summary>
        public static void Connect(
            Document doc, MepCurveKind k, MEPCurve src, Element target, JObject result,
            FamilySymbol? fitting = null, string joinAs = "auto", int? targetConnectorId = null,
            string reachBy = "move")
        {
            long srcId = ((Element)src).Id.GetIdValue();
            long tgtId = target.Id.GetIdValue();

            if (target is MEPCurve { } mainCurve && mainCurve.GetType() == ((Element)src).GetType())
            {
                if (targetConnectorId != null)
                    throw new McpException(-32602,
                        $"targetConnectorId picks a port on equipment, a fixture or a fitting; " +
                        $"target {tgtId} is a {k.Noun}, where the joint follows from where the run's " +
                        $"end lands (joinAs 'end' or 'branch' says which).",
                        new JObject { ["kind"] = "ConnectorIdNotForRun" });

                string? teeNote = null;
                Line mainLine = CurveOf(mainCurve);
                // Taken before any split or move, so the pieces can later be listed in order from
                // the main's original start.
                XYZ mARaw = mainLine.GetEndPoint(0);
                Connector srcEnd = EndConnectors(src, k.Domain)
                    .Where(c => !c.IsConnected)
                    .OrderBy(c => mainLine.Distance(c.Origin)).FirstOrDefault()
                    ?? throw new McpException(-32003, $"{k.Noun} {srcId} has no open end.",
                        new JObject { ["kind"] = "NoOpenConnector" });
                XYZ srcPoint = srcEnd.Origin;
                // Where the run's end lands on the target's axis, not the
                // nearest of its two ends.
                var mA = Line.CreateUnbound(mainLine.GetEndPoint(0), mainLine.Direction);
                XYZ onMain = mA.Project(srcPoint).XYZPoint;
                double mLen = mainLine.Length;
                // along is the landing point's fraction of the main's length from its start, and
                // is not clamped. For example, on a 10 ft main an end landing 2 ft past the start
                // gives 0.2, one 1 ft before it gives -0.1, and one past the far end gives more
                // than 1.
                double along = (onMain - mainLine.GetEndPoint(0)).DotProduct(mainLine.Direction) / mLen;
                double zone = EndZone(mainCurve);
                // Landing at or past an end, or within the end zone of it, counts as an end joint.
                // On a main shorter than two end zones both flags can be true, and then the start
                // wins below.
                bool atStart = along <= 0 || along * mLen < zone;
                bool atEnd = along >= 1 || (1 - along) * mLen < zone;
                if (joinAs == "end")
                {
                    // joinAs 'end' ignores the zone and takes the nearer half. Exactly 0.5 goes to
                    // the far end.
                    atStart = along < 0.5;
                    atEnd = !atStart;
                }
                else if (joinAs == "branch")
                {
                    // Only a landing within PointTolFt of an end, or past it, is refused. A
                    // landing inside the end zone but farther in than that still gets a tee. Past
                    // an end one of the two products is negative, so it is refused too.
                    if (along * mLen <= PointTolFt || (1 - along) * mLen <= PointTolFt)
                        throw new McpException(-32003,
                            $"joinAs 'branch': {k.Noun} {srcId} lands {(along <= 0 || along >= 1 ? "past" : "at")} " +
                            $"an end of {k.Noun} {tgtId}, so there is no {k.Noun} on both sides to tee into. " +
                            $"End the run along it.",
                            new JObject { ["kind"] = "BranchNotOnRun" });
                    // Clearing both flags skips the end-joint block, so a branch is always teed
                    // into the middle.
                    atStart = atEnd = false;
                }

                Connector? open = null;
                if (atStart || atEnd)
                {
                    Connector nearest = EndNear(mainCurve, k.Domain,
                        atStart ? mainLine.GetEndPoint(0) : mainLine.GetEndPoint(1));
                    if (nearest.IsConnected)
                    {
                        // A tee already on this end is tried as a crossing first. Placeholders
                        // never are. When TryCross declines, the usual end checks go on.
                        var occupant = Partners(nearest)
                            .Select(r => r.Owner).OfType<FamilyInstance>().FirstOrDefault(IsTee);
                        if (occupant != null && !IsPlaceholder(k, src)
                            && TryCross(doc, k, src, srcEnd, occupant, result, false))
                            return;
                        var occupants = Partners(nearest)
                            .Select(r => r.Owner.Id.GetIdValue()).ToList();
                        double nearness = onMain.DistanceTo(nearest.Origin);
                        // The occupied end is only bypassed by a tee beside it when the landing
                        // lies strictly inside the main and clear of the connector. joinAs 'end'
                        // and a landing at or past the end always throw.
                        if (joinAs != "end" && along > 0 && along < 1 && nearness > PointTolFt)
                        {
                            teeNote =
                                $"{k.Noun} {srcId} lands {FtIn(nearness)} from the end of " +
                                $"{k.Noun} {tgtId}, which is already connected " +
                                $"(to [{string.Join(",", occupants)}]), so it is teed in beside it.";
                        }
                        else throw new McpException(-32003,
                            $"{k.Noun} {srcId} reaches the end of {k.Noun} {tgtId}, but that end is already " +
                            $"connected (to [{string.Join(",", occupants)}]). " +
                            (joinAs == "end"
                                ? $"joinAs 'end' joins at the target's nearer end. "
                                : $"A run's end landing at or past a target's end, or within " +
                                  $"{FtIn(zone)} of it (1.5 times the {k.Noun}'s size, 3\" to 1 ft), " +
                                  $"is joined AT that end. ") +
                            $"This one lands {FtIn(nearness)} " +
                            $"{(along <= 0 || along >= 1 ? "past it" : "from it")}. Connect to the element " +
                            $"that is actually there, or end the run along the {k.Noun} for a tee.",
                            WithLength(new JObject
                            {
                                ["kind"] = "EndAlreadyConnected",
                                ["connectedElementIds"] = McpJson.Ids(occupants),
                            }, "distanceFromEnd", nearness));
                    }
                    else open = nearest;
                }
                if (open != null)
                {
                    XYZ srcDir = CurveOf(src).Direction;
                    // Parallel means the cosine is within 1e-4 of 1 in size, either direction.
                    // Only a parallel run is stretched onto the open end. Any other is handed to
                    // Join where it lies.
                    bool parallel = Math.Abs(Math.Abs(srcDir.DotProduct(mainLine.Direction)) - 1) < 1e-4;
                    XYZ openPoint = open.Origin;
                    if (parallel && srcPoint.DistanceTo(openPoint) > PointTolFt)
                    {
                        MoveEnd(src, k.Domain, srcEnd, openPoint);
                        result["movedEnd"] = new JObject { ["from"] = McpGeom.Point(srcPoint), ["to"] = McpGeom.Point(openPoint) };
                        // Regenerate so the moved end's connector reports its new origin. It is
                        // then looked up again by position rather than reusing the old reference.
                        doc.Regenerate();
                        srcEnd = EndNear(src, k.Domain, openPoint);
                    }
                    var (kind, fittingInst) = Join(doc, k, srcEnd, open);
                    result["kind"] = kind;
                    if (IsPlaceholder(k, src)) result["placeholder"] = true;
                    if (fittingInst != null) result["fitting"] = FittingJson(fittingInst, kind);
                    return;
                }

                // A branch that is not square to the main, or does not point
                // at it, reaches it through a short leg square to the main.
                if (reachBy == "leg" && !Placeholders(k, src, (MEPCurve)target))
                {
                    // The absolute cosine folds the angle into 0..90 degrees. Min keeps Acos from
                    // getting a value just over 1 from rounding.
                    double branchAngle = Math.Acos(Math.Min(
                        1.0, Math.Abs(CurveOf(src).Direction.DotProduct(mainLine.Direction)))) * 180.0 / Math.PI;
                    // The branch points at the main when its end already lies on it, or when its
                    // direction is within 1 degree of the line to its foot on the main. The cross
                    // product of two unit vectors is the sine of the angle between them.
                    bool onSlope = srcPoint.DistanceTo(onMain) <= PointTolFt
                        || CurveOf(src).Direction.CrossProduct((onMain - srcPoint).Normalize()).GetLength()
                            < Math.Sin(1.0 * Math.PI / 180);
                    // Square means within 0.25 degree of 90. A square branch that points at the
                    // main needs no leg and falls through.
                    if (Math.Abs(branchAngle - 90.0) > 0.25 || !onSlope)
                    {
                        SquareLegBranch(doc, k, src, srcEnd, (MEPCurve)target, result, fitting, teeNote);
                        return;
                    }
                }

                // reachBy "reslope" swings a branch that is not square to the
                // main square onto it: the branch reaches the point its other
                // end projects to on the main, which must lie on the main.
                if (reachBy == "reslope" && !Placeholders(k, src, (MEPCurve)target))
                {
                    double branchAngle = Math.Acos(Math.Min(
                        1.0, Math.Abs(CurveOf(src).Direction.DotProduct(mainLine.Direction)))) * 180.0 / Math.PI;
                    if (Math.Abs(branchAngle - 90.0) > 0.25)
                    {
                        var os = OtherEnd(src, k.Domain, srcEnd).Origin;
                        var onMainReslope = mA.Project(os).XYZPoint;
                        // rAt is a distance in feet, not a fraction like along. The projected
                        // point has to be more than PointTolFt inside both ends.
                        double rAt = (onMainReslope - mainLine.GetEndPoint(0)).DotProduct(mainLine.Direction);
                        if (rAt <= PointTolFt || rAt >= mLen - PointTolFt)
                            throw new McpException(-32003,
                                $"reachBy 'reslope': {k.Noun} {tgtId} is square to branch " +
                                $"{k.Noun} {srcId}'s other end only past its own end, so the " +
                                $"branch can't be swung square onto it. Nothing was changed.",
                                new JObject { ["kind"] = "BranchNotOnRun" });
                        // The end is then reached to the foot of the other end, which is what
                        // makes the branch square.
                        onMain = onMainReslope;
                    }
                }
                if (srcPoint.DistanceTo(onMain) > PointTolFt)
                {
                    // ReachEnd may replace src, so src is passed by ref and every later use reads
                    // the new run.
                    ReachEnd(doc, k, ref src, srcEnd, onMain, reachBy, result);
                    doc.Regenerate();
                }
                // Looked up again after the reach, because the end now sits at onMain.
                Connector srcConn = EndNear(src, k.Domain, onMain);
                double branchDeg = Math.Acos(Math.Min(
                    1.0, Math.Abs(CurveOf(src).Direction.DotProduct(mainLine.Direction)))) * 180.0 / Math.PI;
                bool squareBranch = Math.Abs(branchDeg - 90.0) <= 0.25;
                if (!squareBranch) result["branchAngleDegrees"] = Math.Round(branchDeg, 2);

                if (Placeholders(k, src, (MEPCurve)target))
                {
                    PlaceholderTee(doc, k, (MEPCurve)target, src, result);
                    if (result["splitNewId"] is { } phNew &&
                        doc.GetElement(phNew.Value<long>().MakeElementId()) is MEPCurve splitPh)
                        result["targetPieces"] = PiecesInOrder((MEPCurve)target, splitPh, mARaw);
                }
                else
                {
                    // A fitting passed in decides tap or tee by its part type;
                    // otherwise the kind's own preference does.
                    bool asTap = fitting != null ? IsTapPart(PartTypeOf(fitting)) : k.PrefersTap((MEPCurve)target);
                    if (asTap) CheckTapFits(k, (MEPCurve)target, src, srcConn);
                    MEPCurve? splitNew = null; // target's second half when we split it
                    try
                    {
                        if (asTap)
                        {
                            FamilyInstance ftg = doc.Create.NewTakeoffFitting(srcConn, (MEPCurve)target);
                            result["kind"] = "tap"; result["fitting"] = FittingJson(ftg, "tap");
                        }
                        else
                        {
                            // The target keeps one side and splitNew the other. Regenerate before
                            // RequireRoom so both halves have their new lengths.
                            splitNew = k.Break(doc, (MEPCurve)target, onMain);
                            doc.Regenerate();
                            RequireRoom(doc, k, "tee", onMain,
                                new List<(MEPCurve, string)>
                                {
                                    ((MEPCurve)target, $"{k.Noun} {tgtId} (one side of the branch)"),
                                    (splitNew, $"{k.Noun} {tgtId}'s other side"),
                                    (src, $"branch {k.Noun} {srcId}")
                                }, $"on {k.Noun} {tgtId}" + (teeNote != null ? " (" + teeNote.TrimEnd('.') + ")" : ""));
                            // The two halves of the main go first and the branch third.
                            // NewTeeFitting takes its third connector as the branch.
                            FamilyInstance ftg = doc.Create.NewTeeFitting(
                                EndNear((MEPCurve)target, k.Domain, onMain),
                                EndNear(splitNew, k.Domain, onMain),
                                EndNear(src, k.Domain, onMain));
                            result["kind"] = "tee"; result["fitting"] = FittingJson(ftg, "tee");
                            result["splitNewId"] = ((Element)splitNew).Id.GetIdValue();
                            result["targetPieces"] = PiecesInOrder((MEPCurve)target, splitNew, mARaw);
                        }
                        // An open end of the main within 3 ft of the tee or tap
                        // is left as a stub: say so, and how to turn the corner
                        // there instead.
                        if (teeNote != null) AddNote(result, teeNote);
                        // Only "auto" adds stub notes. This if governs the whole nested foreach
                        // below.
                        if (joinAs == "auto")
                        foreach (MEPCurve taken in new[] { (MEPCurve)target, splitNew }.Where(m => m != null))
                        foreach (Connector freeEnd in EndConnectors(taken, k.Domain))
                        {
                            double d;
                            // A connector that throws when read is skipped, not reported.
                            try { if (freeEnd.IsConnected) continue; d = freeEnd.Origin.DistanceTo(onMain); }
                            catch { continue; }
                            if (d < 3.0)
                                AddNote(result,
                                    $"The {(asTap ? "tap" : "tee")} is {FtIn(d)} from the open end of " +
                                    $"{k.Noun} {((Element)taken).Id.GetIdValue()}, which is left as a stub. " +
                                    $"To turn the corner there instead (an elbow), undo and connect again with joinAs 'end'.");
                        }
                    }
                    catch (McpException) { throw; }
                    catch (Exception ex)
                    {
                        string? typeName = null;
                        // The type name is only for the message. If it can't be read, it is left
                        // null.
                        try { typeName = doc.GetElement(target.GetTypeId())?.Name; } catch { }
                        // A branch at anything but 90 degrees is the usual reason
                        // a family with a fixed 90 degree branch won't take it,
                        // and Revit's message never says so.
                        var fkind = new JObject
                        {
                            ["kind"] = "FittingFailed",
                            ["fittingKind"] = asTap ? "tap" : "tee",
                        };
                        string tapSizeAdvice = squareBranch ? "" :
                            $" The branch meets the main at {McpUnits.Inv(Math.Round(branchDeg, 2))}°, not 90° (one of them slopes): a {(asTap ? "tap" : "tee")} family with a fixed 90° branch cannot take that — " +
                            $"end the branch with a short leg square to the main (e.g. a level leg into a vertical stack), or pass fittingTypeId " +
                            $"with a fitting that takes the angle (a wye, or a tee whose branch connector allows slope adjustments).";
                        string reachHowTo = !asTap && splitNew != null
                            ? ReachNote(doc, k, "tee", onMain,
                                new List<(MEPCurve, string)>
                                {
                                    ((MEPCurve)target, $"{k.Noun} {tgtId} (one side of the branch)"),
                                    (splitNew, $"{k.Noun} {tgtId}'s other side"),
                                    (src, $"branch {k.Noun} {srcId}")
                                }, fkind)
                            : "";
                        // Otherwise say which fittings stand near the point.
                        if (reachHowTo == "")
                            reachHowTo = NearbyFittingsNote(k, splitNew != null
                                ? new[] { (MEPCurve)target, splitNew } : new[] { (MEPCurve)target }, onMain, fkind);
                        if (!squareBranch)
                        {
                            fkind["branchAngleDegrees"] = Math.Round(branchDeg, 2);
                            // The angle is only blamed when the note above reported
                            // placedOnLongLegs as false.
                            if (fkind.Value<bool?>("placedOnLongLegs") == false)
                            {
                                fkind["kind"] = "BranchAngleUnsupported";
                                // Tees only. A negative tolerance means Revit refused the tee even
                                // with a square branch.
                                double? daylight = asTap ? null :
                                    TeeAngleTolerance(doc, k, (MEPCurve)target, src, onMain,
                                        90.0 - branchDeg);
                                if (daylight != null && daylight >= 0)
                                {
                                    fkind["maxDegreesOffSquare"] = Math.Round(daylight.Value, 2);
                                    tapSizeAdvice += FormattableString.Invariant(
                                        $" On the side this branch leans, the tee takes up to {Math.Round(daylight.Value, 2)}° off square ({Math.Round(90.0 - daylight.Value, 2)}° to 90°); this branch is {Math.Round(90.0 - branchDeg, 2)}° off.");
                                }
                                else if (daylight != null)
                                    tapSizeAdvice += " Revit refuses this tee even with a square " +
                                        "branch here, so the size or the type's fittings are the " +
                                        "problem, not only the angle.";
                                // Reslope is offered when the branch is at most MaxReslopeDegrees
                                // off square. Otherwise a leg is offered.
                                tapSizeAdvice += 90.0 - branchDeg <= MaxReslopeDegrees
                                    ? " reachBy 'reslope' swings the branch square onto the " +
                                      "main (re-making the elbow at its other end), so the tee " +
                                      "fits."
                                    : " reachBy 'leg' joins the branch through a short leg " +
                                      "square to the main, so the tee is square.";
                            }
                        }
                        throw new McpException(-32000,
                            $"Revit could not place the {(asTap ? "tap" : "tee")} on {k.Noun} {tgtId}: {ex.Message}" +
                            (teeNote != null ? " " + teeNote : "") +
                            tapSizeAdvice + reachHowTo +
                            $" The fitting comes from {k.Noun} type '{typeName}' ({k.ListTool} shows its fittings).", fkind);
                    }
                }
                return;
            }

            // The target is not a run of the same kind. A tee with every end
            // taken is crossed, and a target with every end taken but a
            // surface connector is joined there; otherwise the named port, or
            // the nearest open pair, is joined.
            if (targetConnectorId == null && target is FamilyInstance teeTarget && IsTee(teeTarget)
                && EndConnectors(target, k.Domain).All(c =>
                {
                    // A connector that throws when read counts as taken, so it can't make the
                    // target look open.
                    try { return c.IsConnected; } catch { return true; }
                }))
            {
                // The run's open end nearest any end of the tee is the one that crosses.
                Connector srcX = EndConnectors(src, k.Domain)
                    .Where(c => !c.IsConnected)
                    .OrderBy(c => EndConnectors(teeTarget, k.Domain).Min(p => p.Origin.DistanceTo(c.Origin)))
                    .FirstOrDefault()
                    ?? throw new McpException(-32003, $"{k.Noun} {srcId} has no open end.",
                        new JObject { ["kind"] = "NoOpenConnector" });
                // The crossing's outcome is not checked here; the method returns whatever TryCross
                // did.
                TryCross(doc, k, src, srcX, teeTarget, result, true);
                return;
            }
            if (targetConnectorId == null
                && EndConnectors(target, k.Domain).All(c =>
                {
                    try { return c.IsConnected; } catch { return true; }
                })
                && SurfaceConnectors(target, k.Domain).Count > 0)
            {
                ConnectToSurface(doc, k, src, target, result);
                return;
            }
            var notes = new JArray();
            Connector tgt;
            Connector srcOpen;
            if (targetConnectorId != null)
            {
                tgt = ConnectorById(target, k, targetConnectorId.Value,
                    "targetConnectorId", SystemTypeOf(src), notes);
                // An end that throws when read is left out, unlike in the all-taken test above.
                srcOpen = EndConnectors(src, k.Domain)
                    .Where(c => { try { return !c.IsConnected; }
                        catch { return false; } })
                    .OrderBy(c => c.Origin.DistanceTo(tgt.Origin)).FirstOrDefault()
                    ?? throw new McpException(-32003, $"{k.Noun} {srcId} has no open end.",
                        new JObject { ["kind"] = "NoOpenConnector" });
            }
            else (srcOpen, tgt) = NearestOpenPair(src, target, k, notes);
            foreach (JToken note in notes) AddNote(result, (string)note);

            XYZ srcOrigin = srcOpen.Origin;
            if (srcOrigin.DistanceTo(tgt.Origin) > PointTolFt)
            {
                srcOpen = ReachEnd(doc, k, ref src, srcOpen, tgt.Origin, reachBy, result);
                doc.Regenerate();
                // Looked up again after Regenerate, so the joint uses the connector at the
                // target's port.
                srcOpen = EndNear(src, k.Domain, tgt.Origin);
            }

            var (kindValue, joined) = Join(doc, k, srcOpen, tgt);
            result["kind"] = kindValue;
            if (joined != null) result["fitting"] = FittingJson(joined, kindValue);
            // Two ends joined directly may still differ in size.
            if (kindValue == "direct" && SizeMismatch(k, tgt, src) is { } sizeMess)
                result["sizeNote"] = sizeMess;
        }

        /// <summary>
        /// Where a branch drawn toward <paramref name="near"/> ties into
        /// <paramref name="main"/>: on a vertical main, at the height of
        /// <paramref name="near"/>; otherwise at the point of the main's axis
        /// nearest <paramref name="near"/> in plan, at the main's height there
        /// (FixedZ). Null when that point falls within the end zone of either
        /// end. ReplacesPoint says <paramref name="near"/> was on the main
        /// itself: within half its cross size plus 3" in plan, and in height
        /// too when the main is not vertical.
        /// </summary>
        public static BranchTiePoint? BranchTie(MEPCurve main, XYZ near)
        {
            Line l = CurveOf(main);
            XYZ a0 = l.GetEndPoint(0);
            XYZ d = l.GetEndPoint(1) - a0;
            double len = l.Length;
            double dXY = Math.Sqrt(d.X * d.X + d.Y * d.Y);
            // A main counts as vertical when its plan extent is under 0.1% of its length. For
            // example, a 10 ft main must drift under 0.01 ft in plan.
            var stack = dXY < 1e-3 * len;
            double t; XYZ p;
            if (stack)
            {
                // On a stack, t is the fraction of the rise at near's height. The tie point keeps
                // near's Z.
                t = (near.Z - a0.Z) / d.Z;
                p = new XYZ(a0.X + d.X * t, a0.Y + d.Y * t, near.Z);
            }
            else
            {
                // Elsewhere t comes from projecting in plan only. p then takes the main's own
                // height at t.
                t = ((near.X - a0.X) * d.X + (near.Y - a0.Y) * d.Y) / (dXY * dXY);
                p = a0 + d * t;
            }
            // Too near an end of the main for a tee.
            double zone = EndZone(main);
            // t*len is the distance from the start. A t outside 0..1 makes one side negative, so
            // ties past either end are null too.
            if (t * len < zone || (1 - t) * len < zone) return null;
            // For example, a cross size of 1.0 gives 0.5 + 0.25 = 0.75 ft.
            double within = CrossSize(main) / 2 + 0.25;
            double miss = Math.Sqrt((near.X - p.X) * (near.X - p.X) + (near.Y - p.Y) * (near.Y - p.Y));
            return new BranchTiePoint
            {
                Main = main,
                Point = p,
                FixedZ = !stack,
                ReplacesPoint = miss <= within && (stack || Math.Abs(near.Z - p.Z) <= within),
            };
        }

        /// <summary>
        /// The tie (see <see cref="BranchTie"/>) for a run end lying at
        /// <paramref name="near"/> when <paramref name="el"/> is a run of type
        /// <typeparamref name="T"/> and the end is not named by a connector
        /// id; otherwise null.
        /// </summary>
        public static BranchTiePoint? RunEndTie<T>(Element el, int? connectorId, XYZ? near)
            where T : MEPCurve =>
            el is T main && connectorId == null && near != null
                ? BranchTie(main, near) : null;

        /// <summary>
        /// Refuses a tie into a vertical main at the height of
        /// <paramref name="p"/> when that height is past the stack or within
        /// its end zone.
        /// </summary>
        public static void RequireStackTee(BranchTiePoint? tie, XYZ p, string which, string by)
        {
            // This goes on only for a tie on a vertical main (FixedZ false) where p itself gives
            // no tie. A null tie or a horizontal main returns at once.
            if (tie is not { FixedZ: false } || BranchTie(tie.Main, p) != null) return;
            Line l = CurveOf(tie.Main);
            double zLo = Math.Min(l.GetEndPoint(0).Z, l.GetEndPoint(1).Z);
            double zHi = Math.Max(l.GetEndPoint(0).Z, l.GetEndPoint(1).Z);
            string what = tie.Main is Duct ? "duct" : tie.Main is Pipe ? "pipe" : "run";
            throw new McpException(-32003,
                $"The run's {which} tees into vertical {what} {tie.Main.Id.GetIdValue()} " +
                $"at the run's height, which {by} put at z = {LenText(p.Z)}: " +
                (p.Z < zLo || p.Z > zHi
                    ? "past the end of the stack"
                    : "within " + FtIn(EndZone(tie.Main)) + " of an end of the stack") +
                $" (it runs z = {LenText(zLo)} to {LenText(zHi)}), so there is no stack on " +
                $"both sides to tee into. Change the offset or slope, or move the points. " +
                $"Nothing was drawn.",
                new JObject
                {
                    ["kind"] = "TeeOffStack",
                    ["elementId"] = tie.Main.Id.GetIdValue(),
                    ["z"] = McpGeom.Len(p.Z),
                });
        }

        /// <summary>
        /// Tees a run's end into the main of <paramref name="tie"/> and records
        /// the tee in <paramref name="connections"/>, its fitting in
        /// <paramref name="fittings"/> and its notes in <paramref name="notes"/>.
        /// </summary>
        public static void TeeRunEnd(Document doc, MepCurveKind k, BranchTiePoint tie,
            MEPCurve curve, string which, JArray fittings, JArray connections, JArray notes)
        {
            // Connect writes into a scratch object. Its fitting and notes are moved to the shared
            // arrays and the rest is kept on this tee's entry.
            var scratch = new JObject();
            // "branch" refuses a landing at or past the main's ends, so this always makes a tee or
            // tap or throws.
            Connect(doc, k, curve, tie.Main, scratch, joinAs: "branch");
            var teeJson = new JObject { ["end"] = which, ["elementId"] = tie.Main.Id.GetIdValue() };
            foreach (JProperty p in scratch.Properties())
            {
                if (p.Name == "fitting")
                {
                    teeJson["fittingId"] = p.Value["fittingId"];
                    fittings.Add(p.Value);
                }
                else if (p.Name == "notes")
                    foreach (JToken note in (JArray)p.Value) notes.Add(note);
                else teeJson[p.Name] = p.Value;
            }
            connections.Add(teeJson);
        }

        private static string Xyz(XYZ p)
        {
            // Points are written in the length unit the input uses, not the reporting default.
            McpUnits.ReportUnit u = McpUnits.ForInput().Length;
            return FormattableString.Invariant(
                $"({u.ToReport(p.X)}, {u.ToReport(p.Y)}, {u.ToReport(p.Z)}) {u.Symbol}");
        }

        /// <summary>
        /// Sets the length named <paramref name="stem"/> on <paramref name="o"/>
        /// and returns <paramref name="o"/>.
        /// </summary>
        private static JObject WithLength(JObject o, string stem, double ft)
        {
            McpUnits.SetNamedLength(o, stem, ft);
            return o;
        }
    }
}
