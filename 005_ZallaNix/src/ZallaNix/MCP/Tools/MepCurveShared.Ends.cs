using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Helpers shared by the tools that draw and connect MEP curves (pipes, ducts).
    /// </summary>
    static partial class MepCurveShared
    {
        /// <summary>
        /// Which two open ends of src and target lie closest together, closest pair wins.
        /// Throws if either has none. Surface (face) connectors don't count.
        ///
        /// <para>notes gets the assumptions this had to make to find a connector on target:
        /// that the one it took is for the wrong kind of system, or what else target has open.</para>
        /// </summary>
        public static (Connector from, Connector to) NearestOpenPair(MEPCurve src, Element target, MepCurveKind k, JArray notes)
        {
            // IsConnected can throw on some connectors. Those count as not open rather than
            // failing the whole search.
            var fromEnds = EndConnectors(src, k.Domain).Where(c => { try { return !c.IsConnected; } catch { return false; } }).ToList();
            if (fromEnds.Count == 0)
                throw new McpException(-32003, $"{k.Noun} {src.Id.GetIdValue()} has no open end.",
                    new JObject { ["kind"] = "NoOpenConnector" });

            MEPSystemType wantSystem = SystemTypeOf(src);
            // No connector is excluded here. When no open target connector accepts src's system
            // type, mismatch comes back true and all open ones are still returned.
            var toEnds = OpenConnectors(target, k, "targetId", wantSystem, out bool mismatch, null);

            // Neither list is empty at this point: the check above and OpenConnectors both throw
            // first. With strict less-than, the first pair found keeps a tie.
            Connector srcEnd = null, tgtEnd = null;
            double best = double.MaxValue;
            foreach (var f in fromEnds)
                foreach (var t in toEnds)
                {
                    double d = f.Origin.DistanceTo(t.Origin);
                    if (d < best) { best = d; srcEnd = f; tgtEnd = t; }
                }

            // Only one note is added. A classification mismatch outranks listing the target's
            // other open connectors.
            if (mismatch)
                notes?.Add(ClassificationMismatch(target, "targetId", wantSystem, tgtEnd));
            else if (Alternatives(target, "targetId", tgtEnd, toEnds) is string alt)
                notes?.Add(alt);

            return (srcEnd, tgtEnd);
        }

        /// <summary>
        /// Open end connectors of e.
        ///
        /// <para>With <paramref name="prefer"/> set, connectors that have a classification accepting it
        /// come first, then any that accept it; when none does, all open ones are returned and
        /// <paramref name="mismatch"/> is set.</para>
        ///
        /// <para><paramref name="except"/> is dropped from the list: if that leaves nothing at all,
        /// the run's other end is the only thing this target has left, and the error says so.</para>
        /// </summary>
        static List<Connector> OpenConnectors(Element e, MepCurveKind kind, string role, MEPSystemType prefer,
            out bool mismatch, Connector except = null)
        {
            mismatch = false;
            var open = EndConnectors(e, kind.Domain)
                .Where(c => { try { return !c.IsConnected; } catch { return false; } })
                .ToList();
            // This error is raised only when except was actually among the open connectors and was
            // the last one. If except was already connected, the general no-open-connector error
            // below applies instead.
            if (except != null && open.RemoveAll(c => c.Id == except.Id) > 0 && open.Count == 0)
                throw new McpException(-32003,
                    $"{role} {e.Id.GetIdValue()} ({AnnotationShared.Describe(e.Document, e.Id.GetIdValue())}): its only open {kind.Noun} connector, {ConnectorLabel(except)}, " +
                    "is already the run's other end. A run cannot start and end on one connector.",
                    new JObject { ["kind"] = "SameConnector", ["elementId"] = e.Id.GetIdValue(), ["connectorId"] = except.Id });
            // Face connectors are not end connectors, so a target that has only face connectors
            // lands here. The message then points to connecting onto the face.
            if (open.Count == 0)
                throw new McpException(-32003,
                    $"{role} {e.Id.GetIdValue()} ({AnnotationShared.Describe(e.Document, e.Id.GetIdValue())}) has no OPEN {kind.Noun} connector " +
                    "(none at all, or all already connected)." +
                    (SurfaceConnectors(e, kind.Domain).Count > 0
                        ? $" Its {kind.Noun} connections are FACE connectors (connect anywhere on a face): end the run near the element, pointing at the face, and {kind.ConnectTool} it to {e.Id.GetIdValue()} to land it on the face."
                        : ""),
                    new JObject { ["kind"] = "NoOpenConnector", ["elementId"] = e.Id.GetIdValue() });

            if (prefer == null) return open;

            // This tier keeps connectors that both carry a classification and accept prefer. The
            // next tier also admits unclassified connectors that accept it.
            var matched = open.Where(c => ConnectorClassification(c) != null && Accepts(c, prefer)).ToList();
            if (matched.Count > 0) return matched;

            var any = open.Where(c => Accepts(c, prefer)).ToList();
            if (any.Count > 0) return any;

            // The caller still gets every open connector and must report that none fit the system.
            mismatch = true;
            return open;
        }

        /// <summary>Whichever of m's ends lies closer to this point.</summary>
        public static Connector EndNear(MEPCurve m, Domain domain, XYZ pt) =>
            EndConnectors(m, domain).OrderBy(c => c.Origin.DistanceTo(pt)).First();

        /// <summary>The end of m that is not <paramref name="c"/>.</summary>
        public static Connector OtherEnd(MEPCurve m, Domain domain, Connector c) =>
            EndConnectors(m, domain).OrderByDescending(x => x.Origin.DistanceTo(c.Origin)).First();

        /// <summary>
        /// This cast only holds for line-based runs. An arc or other curve throws
        /// InvalidCastException.
        /// </summary>
        public static Line CurveOf(MEPCurve m) => (Line)((LocationCurve)m.Location).Curve;

        /// <summary>
        /// Moves an end of a straight run to a new point.
        ///
        /// <para>Refused, with nothing changed, when the move would swing the run more than a degree
        /// about its other end while that end is joined to another element: Revit cannot keep that joint.</para>
        /// </summary>
        public static void MoveEnd(MEPCurve m, Domain domain, Connector end, XYZ to)
        {
            // Revit lengths are in feet, so a move under 1e-9 ft is a no-op.
            if (end.Origin.DistanceTo(to) <= 1e-9) return;
            var start = OtherEnd(m, domain, end);
            var swing = (end.Origin - start.Origin).Normalize();
            var toward = to - start.Origin;
            // A zero-length toward means the point is the other end itself. That is treated as a
            // full half-turn so it is always refused when joined. The clamp keeps rounding from
            // pushing the dot product past ±1, where Acos returns NaN.
            double radians = toward.GetLength() < 1e-9 ? Math.PI :
                Math.Acos(Math.Max(-1, Math.Min(1, swing.DotProduct(toward.Normalize()))));

            var joined = Partners(start);
            // A 10 ft run whose end moves 0.2 ft sideways swings atan(0.02) ≈ 1.15°. That exceeds
            // one degree and is refused if the other end is joined.
            if (radians > Math.PI / 180.0 && joined.Count > 0)
            {
                // The type name is lowercased into "pipe" or "duct" for the message, and the check
                // below relies on those words. CableTray is split into two words by hand.
                string kind = m.GetType().Name == "CableTray" ? "cable tray" : m.GetType().Name.ToLowerInvariant();
                throw new McpException(-32003,
                    $"Reaching {Xyz(to)} would swing {kind} {m.Id.GetIdValue()} {McpUnits.Inv(Math.Round(radians * 180 / Math.PI, 1))}° about its other end, " +
                    "which is joined to " + string.Join(", ", joined.Select(p => $"{p.Owner.Category?.Name} {p.Owner.Id.GetIdValue()}")) +
                    "; Revit cannot keep that joint. " +
                    $"Either draw the {kind} so its end lies in line with the target, or leave it and run a connecting leg from its open end (the insert tool with startElementId = {m.Id.GetIdValue()} and the target as endElementId, or a short run then connect). " +
                    (kind == "pipe" || kind == "duct" ? "connect_runs does either itself: reachBy 'leg' adds the connecting leg (square to the main, for a branch), reachBy 'reslope' swings the run and re-makes the elbow at its other end at the new angle. " : "") +
                    "Nothing was changed.",
                    new JObject
                    {
                        ["kind"] = "WouldSwingJoinedCurve",
                        ["elementId"] = m.Id.GetIdValue(),
                        ["swingDegrees"] = Math.Round(radians * 180 / Math.PI, 2),
                        ["heldBy"] = McpJson.Ids(joined.Select(p => p.Owner.Id.GetIdValue()).ToList()),
                    });
            }
            // Setting the connector's origin is what moves the run's end.
            end.Origin = to;
        }

        /// <summary>How far a run swings about its other end when this end is moved to a point, radians.</summary>
        static double SwingOf(MEPCurve m, Domain domain, Connector end, XYZ to)
        {
            var start = OtherEnd(m, domain, end);
            var swing = (end.Origin - start.Origin).Normalize();
            var toward = to - start.Origin;
            return toward.GetLength() < 1e-9 ? Math.PI :
                Math.Acos(Math.Max(-1, Math.Min(1, swing.DotProduct(toward.Normalize()))));
        }

        /// <summary>
        /// Brings a run's end to a point. When reaching it swings the run, reachBy 'leg' draws a copy
        /// of the run from the end to the point and joins it there, and reachBy 'reslope' swings the
        /// run and re-makes the elbow at its other end; otherwise the end is moved.
        /// </summary>
        static Connector ReachEnd(Document doc, MepCurveKind k, ref MEPCurve src, Connector end, XYZ to, string reachBy, JObject result)
        {
            var from = end.Origin;
            if (from.DistanceTo(to) <= 1e-9) return end;

            // This uses the same one-degree threshold as MoveEnd, so swings below it just move the
            // end.
            bool swings = SwingOf(src, k.Domain, end, to) > Math.PI / 180.0;
            // Placeholders never get a leg. They fall through to reslope or a plain move.
            if (swings && reachBy == "leg" && !IsPlaceholder(k, src))
            {
                var leg = CopyLeg(doc, src, from, to);
                // Near from, src's end is the original end and the leg's end is the leg's start.
                var (method, fit) = Join(doc, k, EndNear(src, k.Domain, from), EndNear(leg, k.Domain, from));
                var legOut = new JObject { ["elementId"] = leg.Id.GetIdValue(), ["joint"] = method };
                if (fit != null) legOut["fitting"] = FittingJson(fit, method);
                McpUnits.SetNamedLength(legOut, "length", from.DistanceTo(to));
                result["leg"] = legOut;
                // The caller's run becomes the leg, so later steps work from the leg's far end at
                // to.
                src = leg;
                doc.Regenerate();
                return EndNear(leg, k.Domain, to);
            }
            // Reslope only applies when the other end is joined. Otherwise MoveEnd runs, and it
            // throws if a joined swing remains without reachBy 'reslope'.
            if (swings && reachBy == "reslope" && Partners(OtherEnd(src, k.Domain, end)).Count > 0)
                Reslope(doc, k, src, end, to, result);
            else
                MoveEnd(src, k.Domain, end, to);
            result["movedEnd"] = new JObject { ["from"] = McpGeom.Point(from), ["to"] = McpGeom.Point(to) };
            doc.Regenerate();
            return EndNear(src, k.Domain, to);
        }

        /// <summary>
        /// Copies a straight run and lays the copy between two points, so size, system and type
        /// are the run's own. Refused when the points lie closer than <see cref="PointTolFt"/>.
        /// </summary>
        static MEPCurve CopyLeg(Document doc, MEPCurve like, XYZ a, XYZ b)
        {
            // PointTolFt guards against a zero or near-zero line, which Line.CreateBound would
            // reject.
            if (a.DistanceTo(b) < PointTolFt)
                throw new McpException(-32003, "The connecting leg would be " + FtIn(a.DistanceTo(b)) + " long, too short to draw.",
                    new JObject { ["kind"] = "LegTooShort" });
            // A zero offset copies the run in place. Its line is then replaced, keeping size, type
            // and system.
            var copy = (MEPCurve)doc.GetElement(ElementTransformUtils.CopyElement(doc, like.Id, XYZ.Zero).First());
            ((LocationCurve)copy.Location).Curve = Line.CreateBound(a, b);
            doc.Regenerate();
            return copy;
        }

        /// <summary>
        /// Re-slopes a run so its end reaches a point: the elbows at the run's other end are deleted,
        /// the end is moved, and the elbows are placed again at the new angle. Refused past
        /// <see cref="MaxReslopeDegrees"/>, or when the other end is held by anything but an elbow.
        /// </summary>
        static void Reslope(Document doc, MepCurveKind k, MEPCurve m, Connector end, XYZ to, JObject result)
        {
            double swing = SwingOf(m, k.Domain, end, to) * 180 / Math.PI;
            long mid = m.Id.GetIdValue();
            if (swing > MaxReslopeDegrees)
                throw new McpException(-32003,
                    $"reachBy 'reslope' would swing {k.Noun} {mid} {McpUnits.Inv(Math.Round(swing, 1))}° about its other end; it re-slopes up to {MaxReslopeDegrees}°. " +
                    "Use reachBy 'leg', or draw the run again. Nothing was changed.",
                    new JObject { ["kind"] = "ReslopeTooFar", ["elementId"] = mid, ["swingDegrees"] = Math.Round(swing, 2) });
            var from = end.Origin;
            var start = OtherEnd(m, k.Domain, end);

            // Plan the refits before anything changes, so a refusal leaves the run untouched.
            var refits = new List<Refit>();
            // Every partner is checked and planned before any deletion. One non-elbow partner
            // refuses the whole reslope.
            foreach (var partner in Partners(start))
            {
                var fitting = partner.Owner as FamilyInstance;
                if (fitting == null || RefitKind(PartTypeOf(fitting)) != "elbow")
                    throw new McpException(-32003,
                        $"reachBy 'reslope' re-makes an elbow at the other end of {k.Noun} {mid}, " +
                        $"but it is joined there to {partner.Owner.Category?.Name} " +
                        $"{partner.Owner.Id.GetIdValue()}" +
                        (fitting != null ? $" ({FittingText(fitting)})" : "") +
                        ", which can't follow the new angle. Use reachBy 'leg'. Nothing was changed.",
                        new JObject { ["kind"] = "ReslopeNeedsElbow", ["elementId"] = mid, ["heldBy"] = partner.Owner.Id.GetIdValue() });
                // This includes m itself and every other run on the elbow. The plan uses it to
                // know what to rejoin.
                var others = new HashSet<ElementId>(EndConnectors(fitting, k.Domain).SelectMany(Partners).Select(q => q.Owner.Id));
                var refitPlan = MepCurveShared.Refit.Plan(fitting, k, others, out string whyNot)
                    ?? throw new McpException(-32003,
                        $"reachBy 'reslope' can't re-make {FittingText(fitting)}: {whyNot} Use reachBy 'leg'. Nothing was changed.",
                        new JObject { ["kind"] = "ReslopeNeedsElbow", ["elementId"] = mid, ["heldBy"] = fitting.Id.GetIdValue() });

                // An elbow turns at most 90°: when the swung run would turn it further against
                // one of the other runs on it, refused here, while the run is untouched.
                var ePoint = start.Origin;
                var eAway = (to - ePoint).Normalize();
                foreach (var run in refitPlan.Ends.Select(x => x.Item1).Where(c => c.Id != m.Id))
                {
                    var eLine = CurveOf(run);
                    var eFar = FarEnd(run, ePoint);
                    // eInner is the end of the other run nearer the elbow.
                    var eInner = eLine.GetEndPoint(0).IsAlmostEqualTo(eFar) ? eLine.GetEndPoint(1) : eLine.GetEndPoint(0);
                    var eEnd = (eFar - eInner).Normalize();
                    // This is the turn between the other run leaving the elbow and m's new
                    // direction. Straight through is 0°, and square is 90°. At 85° between them,
                    // the turn is 95° and is refused. The extra 0.01 absorbs rounding.
                    double turn = 180 - Math.Acos(Math.Max(-1, Math.Min(1, eEnd.DotProduct(eAway)))) * 180 / Math.PI;
                    if (turn > 90.01)
                        throw new McpException(-32003,
                            $"reachBy 'reslope' would leave {FittingText(fitting)} at the other end of {k.Noun} {mid} turning {McpUnits.Inv(Math.Round(turn, 2))}°, and Revit's elbows turn at most 90°: " +
                            $"the swing tilts the {k.Noun} back over {k.Noun} {run.Id.GetIdValue()}. " +
                            "It can't be squared from this side by re-sloping. " +
                            "Pass fittingTypeId with a fitting that takes the angle (a wye, or a sanitary tee whose branch allows slope adjustments), or re-route the run so it meets the main from the other side. Nothing was changed.",
                            new JObject { ["kind"] = "ReslopeElbowPast90", ["elementId"] = mid, ["fittingId"] = fitting.Id.GetIdValue(), ["turnDegrees"] = Math.Round(turn, 2) });
                }
                refits.Add(refitPlan);
            }
            // Deletion happens only after every plan passed its checks.
            foreach (var refit in refits) refit.Delete(doc);

            // After the elbows are deleted and the document regenerated, m's end is found again by
            // position before moving it. The second regenerate settles the geometry before the
            // elbows are placed again.
            doc.Regenerate();
            EndNear(m, k.Domain, from).Origin = to;
            doc.Regenerate();

            JArray re;
            // A placement error keeps its code and data. Its wording is reframed as a failed
            // reslope.
            try { re = PlaceAll(doc, refits); }
            catch (McpException be) when (be.ErrorData is JObject bd)
            {
                // Reported as what this call did: the swing changed the angle at the elbow
                // on the run's other end.
                throw new McpException(be.Code,
                    $"reachBy 'reslope' swung {k.Noun} {mid} {McpUnits.Inv(Math.Round(swing, 2))}°, but Revit would not place the elbow at its other end again at the new angle: " +
                    be.Message.Replace("After the resize, ", "").Replace("Nothing was changed (rolled back). ", "") +
                    " Use reachBy 'leg', or pass fittingTypeId with a fitting that takes the angle. Nothing was changed.",
                    bd);
            }
            result["reslope"] = new JObject { ["elementId"] = mid, ["swingDegrees"] = Math.Round(swing, 2), ["refitted"] = re };
        }

        /// <summary>
        /// The largest sweep off square, in degrees, at which a branch still reaches the main at
        /// <paramref name="at"/>, found by trying. -1 when even square does not reach; null when the
        /// branch lies along the main or a try fails.
        /// </summary>
        static double? TeeAngleTolerance(Document doc, MepCurveKind k, MEPCurve main, MEPCurve branch, XYZ at, double offSquareDeg)
        {
            var m = CurveOf(main).Direction;
            var bp = (FarEnd(branch, at) - at).Normalize();
            // Removing the component along the main leaves the branch's sideways direction.
            var perp = bp - m * bp.DotProduct(m);
            if (perp.GetLength() < 1e-6) return null;   // along the main: it cannot leave the axis
            perp = perp.Normalize();
            int sign = Math.Sign(bp.DotProduct(m));

            bool Reaches(double deg)
            {
                // Each try makes a real connection and then undoes it, so tries never pile up in
                // the document.
                var r = MakeConnection(doc, k, main, branch, new { atX = at.X, atY = at.Y, atZ = at.Z, verticalOffsetDegrees = deg });
                bool ok = r.Kind == ConnectionKind.Taken;
                doc.Undo();
                return ok;
            }
            try
            {
                // The search assumes that if square does not reach, no steeper angle will.
                if (!Reaches(0)) return -1;             // square itself will not reach
                double lo = 0, hi = offSquareDeg;
                // This is a bisection with lo always known to reach. It runs at most 7 halvings:
                // from 45°, 45/128 ≈ 0.35° is the final width. It stops early below 0.05°.
                for (int i = 0; i < 7 && hi - lo > 0.05; i++)
                {
                    var mid = (lo + hi) / 2;
                    if (Reaches(mid)) lo = mid; else hi = mid;
                }
                return lo;
            }
            catch { return null; }
        }

        /// <summary>
        /// Says how a connector and the curve joined to it differ in size, for ducts and pipes.
        /// null when they match or the sizes can't be read.
        /// </summary>
        public static string SizeMismatch(MepCurveKind k, Connector target, MEPCurve curve)
        {
            if (k.Domain != Domain.DomainHvac && k.Domain != Domain.DomainPiping) return null;
            try
            {
                var spec = SizeSpec(k);
                string sym = SizeSymbol(spec);
                string tWith, kWith;
                if (target.Shape == ConnectorProfileType.Round)
                {
                    // Radius × 2 gives the diameter in feet.
                    double tf = target.Radius * 2;                   // feet
                    double? cf = null;
                    // A rectangular curve throws on Diameter. It is then described by width and
                    // height.
                    try { cf = curve.Diameter; } catch { }           // rectangular curve: no diameter
                    if (cf.HasValue && MepToolHelpers.FeetEq(tf, cf.Value)) return null;
                    tWith = SizeText(tf, spec) + " " + sym + " round";
                    kWith = cf.HasValue ? SizeText(cf.Value, spec) + " " + sym : SizeText(curve.Width, spec) + " x " + SizeText(curve.Height, spec) + " " + sym;
                }
                else
                {
                    double tw = target.Width, th = target.Height;
                    double cw, ch;
                    bool roundKnown = false;
                    try { cw = curve.Width; ch = curve.Height; }
                    catch { cw = ch = curve.Diameter; roundKnown = true; }   // round curve: the diameter
                    // Width and height are compared both ways round, so a 12×8 connector matches
                    // an 8×12 curve. A round curve on a rectangular connector is always reported.
                    if (!roundKnown && ((MepToolHelpers.FeetEq(tw, cw) && MepToolHelpers.FeetEq(th, ch)) || (MepToolHelpers.FeetEq(tw, ch) && MepToolHelpers.FeetEq(th, cw)))) return null;
                    tWith = SizeText(tw, spec) + " x " + SizeText(th, spec) + " " + sym;
                    kWith = roundKnown ? SizeText(cw, spec) + " " + sym + " round" : SizeText(cw, spec) + " x " + SizeText(ch, spec) + " " + sym;
                }
                return "The connector is " + tWith + " but the " + k.Noun + " is " + kWith + "; Revit connected them as-is, with no transition.";
            }
            catch { return null; }
        }

        /// <summary>
        /// The end connectors of other elements that this connector is joined to; empty when
        /// they can't be read.
        /// </summary>
        public static List<Connector> Partners(Connector c)
        {
            var partners = new List<Connector>();
            try
            {
                // Refs owned by the same element and non-End refs are skipped. If reading fails
                // partway, whatever was gathered so far is returned.
                foreach (Connector p in c.AllRefs)
                    if (p.Owner.Id != c.Owner.Id && p.ConnectorType == ConnectorType.End) partners.Add(p);
            }
            catch { }
            return partners;
        }
    }
}
