using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

internal static partial class MepCurveShared
{
    /// <summary>The open end connectors of an element. When <paramref name="prefer"/> is given,
    /// those that accept it are returned (classified ones first). If none accepts it, all open
    /// ones are returned and <paramref name="mismatch"/> is set. <paramref name="except"/> is
    /// left out. Throws when no open connector is left.</summary>
    static List<Connector> OpenConnectors(Element e, MepCurveKind kind, string role, MEPSystemType? prefer, out bool mismatch, Connector except = null)
    {
        mismatch = false;
        // A connector whose IsConnected throws is treated as not open.
        var all = EndConnectors(e, kind.Domain).Where(c => { try { return !c.IsConnected; } catch { return false; } }).ToList();
        // RemoveAll runs only when except is given. This refusal fires only if removing it emptied
        // the list; an except that was not open falls through to the check below.
        if (except != null && all.RemoveAll(c => c.Id.Equals(except.Id)) > 0 && all.Count == 0)
            throw new McpException(McpErrorCodes.Refused, $"{role} {e.Id.GetIdValue()} ({AnnotationShared.Describe(e.Document, e.Id.GetIdValue())}): its only open {kind.Noun} connector, {ConnectorLabel(except)}, " +
                "is already the run's other end. A run cannot start and end on one connector.",
                new JObject { ["kind"] = "SameConnector", ["elementId"] = e.Id.GetIdValue(), ["connectorId"] = except.Id });
        if (all.Count == 0)
            throw new McpException(McpErrorCodes.Refused, $"{role} {e.Id.GetIdValue()} ({AnnotationShared.Describe(e.Document, e.Id.GetIdValue())}) has no OPEN {kind.Noun} connector " +
                "(none at all, or all already connected)." +
                (SurfaceConnectors(e, kind.Domain).Count > 0
                    ? $" Its {kind.Noun} connections are FACE connectors (connect anywhere on a face): end the run near the element, pointing at the face, and {kind.ConnectTool} it to {e.Id.GetIdValue()} to land it on the face."
                    : ""),
                new JObject { ["kind"] = "NoOpenConnector", ["elementId"] = e.Id.GetIdValue() });
        if (prefer == null) return all;
        // There are three tiers: classified connectors that accept the system type, then any that
        // accept it, then all open ones with mismatch set.
        var exact = all.Where(c => ConnectorClassification(c) != null && Accepts(c, prefer)).ToList();
        if (exact.Count > 0) return exact;
        var any = all.Where(c => Accepts(c, prefer)).ToList();
        if (any.Count > 0) return any;
        // The caller gets every open connector and decides what to do about the mismatch.
        mismatch = true;
        return all;
    }

    /// <summary>The end connector of <paramref name="m"/> closest to a point.</summary>
    public static Connector EndNear(MEPCurve m, Domain domain, XYZ pt) =>
        EndConnectors(m, domain).OrderBy(c => c.Origin.DistanceTo(pt)).First();

    /// <summary>The end of <paramref name="m"/> away from <paramref name="c"/>.</summary>
    public static Connector OtherEnd(MEPCurve m, Domain domain, Connector c) =>
        EndConnectors(m, domain).OrderByDescending(x => x.Origin.DistanceTo(c.Origin)).First();

    /// <summary>
    /// Throws InvalidCastException unless the element is located by a straight line.
    /// </summary>
    public static Line CurveOf(MEPCurve m) => (Line)((LocationCurve)m.Location).Curve;

    /// <summary>Move one end connector of a run to a point. The run swings about its other
    /// end. If that swing exceeds one degree while the other end is joined to something, the
    /// move is refused and nothing is changed.</summary>
    public static void MoveEnd(MEPCurve m, Domain domain, Connector end, XYZ to)
    {
        // Distances are in Revit's internal feet. A move of 1e-9 or less returns before the swing
        // check.
        if (end.Origin.DistanceTo(to) <= 1e-9) return;                    // already exactly there
        var far = OtherEnd(m, domain, end);
        var d0 = (end.Origin - far.Origin).Normalize();
        var d1 = to - far.Origin;
        // Swing is the angle at the far end between the run's current direction and the direction
        // to the target. The dot product is clamped so rounding cannot push Acos to NaN. A target
        // on the far end itself counts as a full 180°. Example: far end at origin, end at (10,0,0)
        // and target (10,1,0) give acos(0.995) ≈ 5.7°, which is refused when the far end is
        // joined.
        var swing = d1.GetLength() < 1e-9 ? Math.PI : Math.Acos(Math.Max(-1, Math.Min(1, d0.DotProduct(d1.Normalize()))));
        var heldBy = Partners(far);
        // The limit is one degree (π/180). A far end with no partners lets the run swing any
        // amount.
        if (swing > Math.PI / 180.0 && heldBy.Count > 0)
        {
            // The lower-cased class name must read "pipe" or "duct" for the reachBy hint below to
            // be added.
            string what = m.GetType().Name == "CableTray" ? "cable tray" : m.GetType().Name.ToLowerInvariant();
            throw new McpException(McpErrorCodes.Refused, $"Reaching {Xyz(to)} would swing {what} {m.Id.GetIdValue()} {McpUnits.Inv(Math.Round(swing * 180.0 / Math.PI, 1))}° about its other end, " +
                $"which is joined to {string.Join(", ", heldBy.Select(p => $"{p.Owner.Category?.Name} {p.Owner.Id.GetIdValue()}"))}; Revit cannot keep that joint. " +
                $"Either draw the {what} so its end lies in line with the target, or leave it and run a connecting leg from its open end (the insert tool with startElementId = {m.Id.GetIdValue()} and the target as endElementId, or a short run then connect). " +
                (what == "pipe" || what == "duct" ? "connect_runs does either itself: reachBy 'leg' adds the connecting leg (square to the main, for a branch), reachBy 'reslope' swings the run and re-makes the elbow at its other end at the new angle. " : "") +
                "Nothing was changed.",
                new JObject { ["kind"] = "WouldSwingJoinedCurve", ["elementId"] = m.Id.GetIdValue(), ["swingDegrees"] = Math.Round(swing * 180.0 / Math.PI, 2), ["heldBy"] = McpJson.Ids(heldBy.Select(p => p.Owner.Id.GetIdValue()).ToList()) });
        }
        // The connector moves only after every check, so a refusal leaves the run untouched.
        end.Origin = to;
    }

    /// <summary>The angle <paramref name="m"/> swings about its other end if <paramref name="end"/>
    /// moves to <paramref name="to"/>. This is the same quantity that <see cref="MoveEnd"/> checks.</summary>
    static double SwingOf(MEPCurve m, Domain domain, Connector end, XYZ to)
    {
        var far = OtherEnd(m, domain, end);
        var d0 = (end.Origin - far.Origin).Normalize();
        var d1 = to - far.Origin;
        // This must stay the same formula as in MoveEnd, so ReachEnd's choice of path agrees with
        // the check MoveEnd will make.
        return d1.GetLength() < 1e-9 ? Math.PI : Math.Acos(Math.Max(-1, Math.Min(1, d0.DotProduct(d1.Normalize()))));
    }

    /// <summary>Bring one end of a run to a point. When the move would swing the run more than
    /// a degree, reachBy 'leg' adds a connecting leg (not for placeholders), and reachBy 'reslope'
    /// re-slopes the run about its joined far end. Otherwise the end is moved. Returns the end
    /// connector nearest the point. <paramref name="src"/> becomes the leg when one is added.</summary>
    static Connector ReachEnd(Document doc, MepCurveKind k, ref MEPCurve src, Connector end, XYZ to, string reachBy, JObject result)
    {
        XYZ was = end.Origin;
        if (was.DistanceTo(to) <= 1e-9) return end;                         // already exactly there
        // Measured on the run before anything changes, against the same one-degree limit MoveEnd
        // uses.
        bool swings = SwingOf(src, k.Domain, end, to) > Math.PI / 180.0;
        // Placeholders never get a leg; they fall through to a re-slope or a plain move.
        if (swings && reachBy == "leg" && !IsPlaceholder(k, src))
        {
            // The original run stays; a copy of it runs from its end to the target and is joined to it.
            var leg = CopyLeg(doc, src, was, to);
            // The original end still sits at was and the leg starts there, so both ends are found
            // by that point.
            var (method, fitting) = Join(doc, k, EndNear(src, k.Domain, was), EndNear(leg, k.Domain, was));
            var j = new JObject { ["elementId"] = leg.Id.GetIdValue(), ["joint"] = method };
            if (fitting != null) j["fitting"] = FittingJson(fitting, method);
            McpUnits.SetNamedLength(j, "length", was.DistanceTo(to));
            result["leg"] = j;
            // Through ref, the caller carries on with the leg, whose end is returned.
            src = leg;
            doc.Regenerate();
            return EndNear(leg, k.Domain, to);
        }
        // Re-slope needs a joined far end. Otherwise, or for any other reachBy, MoveEnd runs and
        // refuses a swing over a degree when the far end is joined.
        if (swings && reachBy == "reslope" && Partners(OtherEnd(src, k.Domain, end)).Count > 0)
            Reslope(doc, k, src, end, to, result);
        else
            MoveEnd(src, k.Domain, end, to);
        // Recorded for both the re-slope and the plain move.
        result["movedEnd"] = new JObject { ["from"] = McpGeom.Point(was), ["to"] = McpGeom.Point(to) };
        doc.Regenerate();
        return EndNear(src, k.Domain, to);
    }


    /// <summary>A copy of <paramref name="like"/> drawn from <paramref name="a"/> to
    /// <paramref name="b"/>. A leg shorter than the point tolerance is refused.</summary>
    static MEPCurve CopyLeg(Document doc, MEPCurve like, XYZ a, XYZ b)
    {
        if (a.DistanceTo(b) < PointTolFt)
            throw new McpException(McpErrorCodes.Refused, $"The connecting leg would be {FtIn(a.DistanceTo(b))} long, too short to draw.",
                new JObject { ["kind"] = "LegTooShort" });
        // A zero-offset copy keeps the run's type and parameters; its line is then replaced.
        var leg = (MEPCurve)doc.GetElement(ElementTransformUtils.CopyElement(doc, like.Id, XYZ.Zero).First());
        ((LocationCurve)leg.Location).Curve = Line.CreateBound(a, b);
        doc.Regenerate();
        return leg;
    }

    /// <summary>Swing a run about its far end so that <paramref name="end"/> reaches
    /// <paramref name="to"/>, and re-make the elbows joined at that far end at the new angle.
    /// Refused, with nothing changed, when:
    ///   - the swing exceeds MaxReslopeDegrees;
    ///   - the far end is held by anything other than an elbow;
    ///   - a re-made elbow would have to turn more than 90°.</summary>
    static void Reslope(Document doc, MepCurveKind k, MEPCurve m, Connector end, XYZ to, JObject result)
    {
        double swingDeg = SwingOf(m, k.Domain, end, to) * 180.0 / Math.PI;
        long mainId = m.Id.GetIdValue();
        // Checked before any element is touched.
        if (swingDeg > MaxReslopeDegrees)
            throw new McpException(McpErrorCodes.Refused,
                $"reachBy 'reslope' would swing {k.Noun} {mainId} {McpUnits.Inv(Math.Round(swingDeg, 1))}° about its other end; it re-slopes up to {MaxReslopeDegrees}°. " +
                $"Use reachBy 'leg', or draw the run again. Nothing was changed.",
                new JObject { ["kind"] = "ReslopeTooFar", ["elementId"] = mainId, ["swingDegrees"] = Math.Round(swingDeg, 2) });
        // Kept so the moving end can be found again after the elbows are deleted and the document
        // regenerated, instead of reusing end.
        XYZ from = end.Origin;
        var far = OtherEnd(m, k.Domain, end);
        var refits = new List<Refit>();
        // Every partner at the far end is checked and planned before anything is deleted, so each
        // refusal here leaves the model unchanged.
        foreach (var p in Partners(far))
        {
            if (!(p.Owner is FamilyInstance fi) || RefitKind(PartTypeOf(fi)) != "elbow")
            {
                throw new McpException(McpErrorCodes.Refused, $"reachBy 'reslope' re-makes an elbow at the other end of {k.Noun} {mainId}, but it is joined there to {p.Owner.Category?.Name} {p.Owner.Id.GetIdValue()}" + (p.Owner is FamilyInstance o ? " (" + FittingText(o) + ")" : "") + ", which can't follow the new angle. Use reachBy 'leg'. Nothing was changed.",
                    new JObject { ["kind"] = "ReslopeNeedsElbow", ["elementId"] = mainId, ["heldBy"] = p.Owner.Id.GetIdValue() });
            }
            // These are the ids of everything joined to the elbow's ends, this run included,
            // handed to the plan.
            var partner = new HashSet<ElementId>(EndConnectors(fi, k.Domain).SelectMany(Partners).Select(q => q.Owner.Id));
            var refit = Refit.Plan(fi, k, partner, out string why);
            if (refit == null)
                throw new McpException(McpErrorCodes.Refused, $"reachBy 'reslope' can't re-make {FittingText(fi)}: {why} Use reachBy 'leg'. Nothing was changed.",
                    new JObject { ["kind"] = "ReslopeNeedsElbow", ["elementId"] = mainId, ["heldBy"] = fi.Id.GetIdValue() });
            // The elbow's turn onto each of its other runs, with this run pointing at the new point.
            var pivot = far.Origin;
            // This is the run's new direction out of the elbow.
            var dir = (to - pivot).Normalize();
            foreach (var m2 in refit.Ends.Select(x => x.Item1).Where(c => c.Id != m.Id))
            {
                var cl = CurveOf(m2);
                var runFar = FarEnd(m2, pivot);
                // runNear is the end of the other run at the elbow, so along points away from the
                // elbow.
                var runNear = cl.GetEndPoint(0).IsAlmostEqualTo(runFar) ? cl.GetEndPoint(1) : cl.GetEndPoint(0);
                var along = (runFar - runNear).Normalize();
                // The turn is 180° minus the angle between the two runs as they leave the elbow.
                // Straight through (opposite directions) turns 0°, square turns 90°, and runs 60°
                // apart turn 120°, which is refused.
                double turnDeg = 180.0 - Math.Acos(Math.Max(-1.0, Math.Min(1.0, along.DotProduct(dir)))) * 180.0 / Math.PI;
                // The extra 0.01° lets a turn that is square up to rounding pass.
                if (turnDeg > 90.01)
                    throw new McpException(McpErrorCodes.Refused, $"reachBy 'reslope' would leave {FittingText(fi)} at the other end of {k.Noun} {mainId} turning {McpUnits.Inv(Math.Round(turnDeg, 2))}°, and Revit's elbows turn at most 90°: " +
                        $"the swing tilts the {k.Noun} back over {k.Noun} {m2.Id.GetIdValue()}. It can't be squared from this side by re-sloping. " +
                        "Pass fittingTypeId with a fitting that takes the angle (a wye, or a sanitary tee whose branch allows slope adjustments), or re-route the run so it meets the main from the other side. Nothing was changed.",
                        new JObject { ["kind"] = "ReslopeElbowPast90", ["elementId"] = mainId, ["fittingId"] = fi.Id.GetIdValue(), ["turnDegrees"] = Math.Round(turnDeg, 2) });
            }
            refits.Add(refit);
        }
        // The elbows go before the run moves and are placed again once it has.
        foreach (var r in refits) r.Delete(doc);
        doc.Regenerate();
        EndNear(m, k.Domain, from).Origin = to;
        doc.Regenerate();
        JArray placed;
        try
        {
            placed = PlaceAll(doc, refits);
        }
        catch (McpException ex) when (ex.ErrorData is JObject jd)
        {
            throw new McpException(ex.Code,
                $"reachBy 'reslope' swung {k.Noun} {mainId} {McpUnits.Inv(Math.Round(swingDeg, 2))}°, but Revit would not place the elbow at its other end again at the new angle: "
                + ex.Message.Replace("After the resize, ", "").Replace("Nothing was changed (rolled back). ", "")
                + " Use reachBy 'leg', or pass fittingTypeId with a fitting that takes the angle. Nothing was changed.", jd);
        }
        result["reslope"] = new JObject { ["elementId"] = mainId, ["swingDegrees"] = Math.Round(swingDeg, 2), ["refitted"] = placed };
    }

    /// <summary>The largest off-square angle, up to <paramref name="offSquareDeg"/>, at which the
    /// tee test still passes (found by bisection). Returns -1 when the test fails even at square.
    /// Returns null when the branch runs along the main or the test throws.</summary>
    private static double? TeeAngleTolerance(Document doc, MepCurveKind k, MEPCurve main, MEPCurve branch, XYZ at, double offSquareDeg)
    {
        var m = CurveOf(main).Direction;
        var bd = (FarEnd(branch, at) - at).Normalize();
        var bp = bd - m * bd.DotProduct(m);
        if (bp.GetLength() < 1e-6) return null;            // the branch runs along the main: no tee plane
        bp = bp.Normalize();
        // This records which way along the main the branch leans: -1, 0 or +1.
        int sign = Math.Sign(bd.DotProduct(m));
        try
        {
            // Failing even at square returns -1, which keeps it apart from null.
            if (!TeePlacesAt(0.0, doc, k, main, branch, at, m, bp, sign)) return -1.0;
            double lo = 0.0, hi = offSquareDeg;
            // Bisection stops after at most seven halvings or once the interval is 0.05° wide.
            // With offSquareDeg 45, the seven halvings end first, at about 0.35°. lo only ever
            // holds an angle that passed, so every angle below a passing one is taken to pass.
            for (int i = 0; i < 7 && hi - lo > 0.05; i++)
            {
                double mid = (lo + hi) / 2;
                if (TeePlacesAt(mid, doc, k, main, branch, at, m, bp, sign)) lo = mid; else hi = mid;
            }
            return lo;
        }
        catch { return null; }
    }

    /// <summary>A note for when a connector's size differs from the size of the curve joined to it.
    /// Applies to pipes and ducts only. Returns null when the sizes match or cannot be read.</summary>
    public static string SizeMismatch(MepCurveKind k, Connector target, MEPCurve curve)
    {
        if (k.Domain != Domain.DomainPiping && k.Domain != Domain.DomainHvac) return null;
        try
        {
            var spec = SizeSpec(k);
            string sym = SizeSymbol(spec);
            string want, have;
            if (target.Shape == ConnectorProfileType.Round)
            {
                double n = target.Radius * 2;
                double? curveDiameter = null;
                // Diameter throws for a non-round curve, which is then reported by width and
                // height.
                try { curveDiameter = curve.Diameter; } catch { }
                if (curveDiameter.HasValue && Same(n, curveDiameter.Value)) return null;
                want = Inch(n, spec) + " " + sym + " round";
                have = curveDiameter == null
                    ? $"{Inch(curve.Width, spec)} x {Inch(curve.Height, spec)} {sym}"
                    : $"{Inch(curveDiameter.Value, spec)} {sym}";
            }
            else
            {
                double w = target.Width, h = target.Height;
                double hw, hh;
                bool round;
                try { hw = curve.Width; hh = curve.Height; round = false; }
                catch { hw = hh = curve.Diameter; round = true; }
                // A rectangle matches in either orientation, so a 12 x 8 connector against an 8 x
                // 12 duct gives no note. A round curve on a rectangular connector always gives
                // one.
                if (!round && ((Same(w, hw) && Same(h, hh)) || (Same(w, hh) && Same(h, hw)))) return null;
                want = $"{Inch(w, spec)} x {Inch(h, spec)} {sym}";
                have = round ? Inch(hw, spec) + " " + sym + " round" : $"{Inch(hw, spec)} x {Inch(hh, spec)} {sym}";
            }
            return $"The connector is {want} but the {k.Noun} is {have}; Revit connected them as-is, with no transition.";
        }
        catch
        {
            // Any failure reading sizes gives no note rather than an error.
            return null;
        }
    }

    /// <summary>The end connectors of other elements joined to <paramref name="c"/>.</summary>
    public static List<Connector> Partners(Connector c)
    {
        var p = new List<Connector>();
        // Connectors on the same element and refs that are not End are skipped. A throw partway
        // through returns those already gathered.
        try { foreach (Connector r in c.AllRefs) if (r.Owner.Id != c.Owner.Id && r.ConnectorType == ConnectorType.End) p.Add(r); } catch { }
        return p;
    }

    /// <summary>Join two connectors. When both belong to curves of the same type, the join uses
    /// an elbow, a transition or a union; otherwise the connectors are joined directly. Returns
    /// which method was used and the fitting placed, if any.</summary>
    public static (string method, FamilyInstance fitting) Join(Document doc, MepCurveKind k, Connector a, Connector b)
    {
        var ca = a.Owner as MEPCurve;
        var cb = b.Owner as MEPCurve;
        // A non-curve owner, or two curves of different classes, are connected with no fitting.
        if (ca == null || cb == null || ca.GetType() != cb.GetType())
        {
            a.ConnectTo(b);
            return ("direct", null);
        }
        var ca1 = CurveOf(ca).Direction;
        var cb1 = CurveOf(cb).Direction;
        // Runs whose directions are within 1e-4 of parallel or anti-parallel in |cos| (about
        // 0.81°) count as in line. They get a union when the sizes match and a transition
        // otherwise; any larger angle gets an elbow.
        string method = Math.Abs(Math.Abs(ca1.DotProduct(cb1)) - 1) >= 1e-4 ? "elbow" : (k.SameSize(ca, cb) ? "union" : "transition");
        // Placeholders are joined their own way, with no fitting to return.
        if (Placeholders(k, ca, cb))
        {
            PlaceholderJoin(doc, k, a, b, ca, cb, method);
            return (method, null);
        }
        // Room for an elbow or transition is made first; the ends are read again after it.
        if (method != "union")
        {
            XYZ was0 = a.Origin, was1 = b.Origin;
            // This may throw LegTooShort before any fitting is tried. The elbow is measured at the
            // meeting point of the two axes, the transition half-way between the ends.
            RequireRoom(doc, k, method, method == "elbow" ? Intersection(CurveOf(ca), CurveOf(cb)) : (was0 + was1) / 2,
                new List<(MEPCurve, string)> { (ca, $"{k.Noun} {ca.Id.GetIdValue()}"), (cb, $"{k.Noun} {cb.Id.GetIdValue()}") },
                $"between {k.Noun}s {ca.Id.GetIdValue()} and {cb.Id.GetIdValue()}");
            a = EndNear(ca, k.Domain, was0);
            b = EndNear(cb, k.Domain, was1);
        }
        try
        {
            // A failure here lands in the catch below and is reported as ErrRevitApi.
            var fi = method == "elbow" ? doc.Create.NewElbowFitting(a, b)
                   : method == "transition" ? doc.Create.NewTransitionFitting(a, b)
                   : doc.Create.NewUnionFitting(a, b);
            return (method, fi);
        }
        catch (Exception ex)
        {
            string type = null;
            try { type = doc.GetElement(ca.GetTypeId())?.Name; } catch { }
            var d = new JObject { ["kind"] = "FittingFailed", ["fittingKind"] = method };
            XYZ at = method == "elbow" ? Intersection(CurveOf(ca), CurveOf(cb)) : (a.Origin + b.Origin) / 2;
            // Elbows and transitions get a leg-room note, and ReachNote may change d["kind"] to
            // LegTooShort.
            string hint = method == "union" ? "" : ReachNote(doc, k, method, at, new List<(MEPCurve, string)>{ (ca, $"{k.Noun} {ca.Id.GetIdValue()}"), (cb, $"{k.Noun} {cb.Id.GetIdValue()}") }, d);
            throw new McpException(McpErrorCodes.ErrRevitApi,
                $"Revit could not place the {method} between {k.Noun}s {ca.Id.GetIdValue()} and {cb.Id.GetIdValue()}: {ex.Message}{hint} " +
                $"The fitting comes from {k.Noun} type '{type}' — {k.ListTool} shows which fittings it has.", d);
        }
    }
}
