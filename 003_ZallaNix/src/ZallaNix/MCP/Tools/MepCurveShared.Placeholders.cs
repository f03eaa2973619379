/*
 * Supplies the checks and wording that duct and pipe tools share when they join runs, and the
 * placeholder joins and conversion. Before a fitting goes in, RequireRoom measures each leg from
 * the joint and, only when the room looks tight, asks FittingReach to place a trial fitting on
 * long copies of the legs inside a rolled-back subtransaction. ReachNote turns the measured reach
 * into a message and JSON data, naming any fitting already at a leg's far end. Placeholder pieces
 * are joined only to other placeholders through the kind's own delegates, and
 * ConvertPlaceholdersAsync validates its arguments before running the conversion in one
 * transaction on the Revit dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>Everything the duct and pipe tools do identically: fitting room checks,
    /// fitting descriptions, and placeholder joins and conversion.</summary>
    internal static partial class MepCurveShared
    {
        // ============================ shared geometry ============================

        /// Fitting-miss messages report leg lengths in the output's own unit:
        /// "5 ft (60\")" in imperial, "5 m (5000 mm)" in metric.
        private static string FtIn(double ft)
        {
            // The unit choice comes from the current input settings, so the same leg length reads
            // in feet and inches for an imperial caller and metres and millimetres for a metric
            // one.
            var u = McpUnits.ForInput().Length;
            return u.Metric
                ? FormattableString.Invariant($"{u.ToReport(ft)} m ({Math.Round(ft * MmPerFoot)} mm)")
                : FormattableString.Invariant($"{Math.Round(ft, 2)} ft ({Math.Round(ft * InchesPerFoot, 1)}\")");
        }

        /// <summary>Least-squares intersection of two lines, returned as the point half-way
        /// between the closest points on the two axes. Parallel lines give the midpoint
        /// between the end of the first and the start of the second.</summary>
        public static XYZ Intersection(Line a, Line b)
        {
            // Solves for s and t that minimise the distance between p1 + s·d1 and p2 + t·d2.
            // Example: a from (0,0,0) along (1,0,0) and b from (5,-3,0) along (0,1,0) give A=1,
            // B=0, C=1, D=-5, E=3, den=1, so s=5 and t=3, and both closest points are (5,0,0).
            XYZ p1 = a.GetEndPoint(0), d1 = a.Direction;
            XYZ p2 = b.GetEndPoint(0), d2 = b.Direction;
            XYZ w = p1 - p2;
            double A = d1.DotProduct(d1), B = d1.DotProduct(d2), C = d2.DotProduct(d2);
            double D = d1.DotProduct(w), E = d2.DotProduct(w);
            double den = A * C - B * B;
            // A near-zero determinant means the directions are parallel, so s and t cannot be
            // solved; the gap between a's end and b's start stands in for the joint instead.
            if (Math.Abs(den) < 1e-12)
                return (a.GetEndPoint(1) + b.GetEndPoint(0)) / 2.0;
            double s = (B * E - C * D) / den, t = (A * E - B * D) / den;
            // For skew lines the two closest points differ, and the result is their midpoint.
            return (p1 + d1 * s + (p2 + d2 * t)) / 2.0;
        }

        /// <summary>The leg end away from the joint.</summary>
        private static XYZ FarEnd(MEPCurve m, XYZ at)
        {
            var c = CurveOf(m);
            // Whichever end lies farther from the joint is taken, so the result does not depend on
            // how the leg was drawn.
            return c.GetEndPoint(0).DistanceTo(at) > c.GetEndPoint(1).DistanceTo(at)
                ? c.GetEndPoint(0) : c.GetEndPoint(1);
        }

        /// <summary>Place the fitting on copies of the legs, each re-drawn 20 ft long along
        /// its direction into the joint, to learn how much of each leg the fitting takes;
        /// the whole test subtransaction is rolled back. An empty array with placed=false
        /// means Revit would not place the fitting even with long legs; null means the
        /// test could not be run.</summary>
        private static double[] FittingReach(Document doc, MepCurveKind k, string kind,
            XYZ at, IList<(MEPCurve curve, XYZ dir)> legs, out bool placed)
        {
            placed = false;
            // The subtransaction lets the trial copies and fitting be built inside the caller's
            // open transaction and then discarded.
            using (var sp = new SubTransaction(doc))
            {
                try
                {
                    sp.Start();
                    var copies = new List<MEPCurve>();
                    // Each dir must point from the joint outward and be unit length, so every copy
                    // runs exactly 20 ft and ends at the joint; ReachNote normalises the
                    // directions for this.
                    foreach (var (cv, d) in legs)
                    {
                        var copy = (MEPCurve)doc.GetElement(
                            ElementTransformUtils.CopyElement(doc, cv.Id, XYZ.Zero).First());
                        ((LocationCurve)copy.Location).Curve = Line.CreateBound(at + d * 20.0, at);
                        copies.Add(copy);
                    }
                    // Regeneration lets the moved copies' connectors sit at their new ends before
                    // EndNear looks for them.
                    doc.Regenerate();
                    // The connectors keep the legs' order, so the reach returned at index i
                    // belongs to legs[i].
                    var conns = copies.Select(c => EndNear(c, k.Domain, at)).ToList();
                    try
                    {
                        // A tee takes three connectors and the other kinds take two; any other
                        // kind string returns null, and the finally block still rolls the copies
                        // back.
                        if (kind == "elbow") doc.Create.NewElbowFitting(conns[0], conns[1]);
                        else if (kind == "transition") doc.Create.NewTransitionFitting(conns[0], conns[1]);
                        else if (kind == "tee") doc.Create.NewTeeFitting(conns[0], conns[1], conns[2]);
                        else return null;
                        doc.Regenerate();
                    }
                    catch
                    {
                        // A failure here is Revit refusing the fitting on long legs, which differs
                        // from a failure to build the test, so it returns an empty array rather
                        // than null.
                        return new double[0];
                    }
                    placed = true;
                    // Placing the fitting trims each copy, so the amount taken is 20 minus the new
                    // length: a copy left 18.5 ft long means the fitting needs 1.5 ft of that leg.
                    // Values are clamped at zero.
                    return copies.Select(c => Math.Max(0.0, 20.0 - CurveOf(c).Length)).ToArray();
                }
                catch
                {
                    return null;
                }
                finally
                {
                    // The rollback runs on every exit path, including the early returns, so no
                    // copy or trial fitting survives; errors from the rollback itself are ignored.
                    try { if (sp.HasStarted() && !sp.HasEnded()) sp.RollBack(); } catch { }
                }
            }
        }

        /// <summary>Throws a LegTooShort error when a leg lacks the room the fitting needs.
        /// Returns quietly when no two legs meet at a sharp angle and every leg is longer
        /// than six times the largest cross size, or when the legs are long enough.</summary>
        private static void RequireRoom(Document doc, MepCurveKind k, string kind,
            XYZ at, IList<(MEPCurve curve, string desc)> legs, string where)
        {
            // The largest cross size among the legs sets the quick-pass length, so one wide leg
            // raises the threshold for all of them.
            double size = legs.Max(l => CrossSize(l.curve));
            var dirs = legs.Select(l => (FarEnd(l.curve, at) - at)).ToList();
            // ReferenceEquals stops a direction from being compared with itself, so only pairs of
            // different legs are tested with Sharp.
            bool plentyOfRoom = !dirs.Any(a => dirs.Any(b => !ReferenceEquals(a, b) && Sharp(a, b)))
                && legs.All(l => FarEnd(l.curve, at).DistanceTo(at) > 6.0 * size);
            // The quick pass skips the trial placement, which copies elements and regenerates the
            // document.
            if (plentyOfRoom) return;
            var data = new JObject { ["kind"] = "FittingFailed", ["fittingKind"] = kind };
            // ReachNote may overwrite data["kind"]; the note text goes into the error message only
            // when it reports a short leg.
            string note = ReachNote(doc, k, kind, at, legs, data);
            // If the test could not run, Revit refused the fitting anyway, or every leg was long
            // enough, nothing is thrown and the caller carries on.
            if ((string)data["kind"] != "LegTooShort") return;
            throw new McpException(McpErrorCodes.Refused,
                $"The {kind} {where} will not fit.{note} Nothing was changed.", data);
        }

        /// <summary>Leg-room note shared by the fitting hints: each leg's available and
        /// needed run, and any fitting already at its other end. Sets data["kind"] to
        /// LegTooShort when a leg is too short.</summary>
        private static string ReachNote(Document doc, MepCurveKind k, string kind, XYZ at,
            IList<(MEPCurve curve, string desc)> legs, JObject data)
        {
            // Directions are normalised here so the copies in FittingReach come out exactly 20 ft
            // long.
            var test = legs.Select(l => (curve: l.curve, dir: (FarEnd(l.curve, at) - at).Normalize()))
                           .ToList();
            bool placed;
            double[] need = FittingReach(doc, k, kind, at, test, out placed);
            // When the test could not run, the note is empty and data is left unchanged, so
            // RequireRoom returns without an error.
            if (need == null) return "";
            if (!placed)
            {
                data["placedOnLongLegs"] = false;
                return $" Revit would not place this {kind} even with long legs at this size and" +
                       $" angle, so leg length is not the cause.";
            }
            var legArr = new JArray();
            var short_ = new List<string>();
            bool adjacent = false;
            // Walks the legs in the same order as need so each leg's available and needed lengths
            // line up.
            for (int i = 0; i < legs.Count; i++)
            {
                var far = FarEnd(legs[i].curve, at);
                double avail = far.DistanceTo(at);
                var lj = new JObject { ["elementId"] = legs[i].curve.Id.GetIdValue() };
                McpUnits.SetNamedLength(lj, "available", avail);
                McpUnits.SetNamedLength(lj, "needed", need[i]);
                // A fitting at the far end sets how far the joint has to move, which is why the
                // message below names it.
                var nearFit = FittingAt(legs[i].curve, k, far);
                if (nearFit != null) lj["fittingAtOtherEnd"] = FittingRef(nearFit);
                legArr.Add(lj);
                // PointTolFt works as a margin, so a leg exactly as long as the fitting needs
                // still counts as short. Example: available 1.2 ft against needed 1.5 ft gives
                // shortBy 0.3 ft.
                if (avail < need[i] + PointTolFt)
                {
                    McpUnits.SetNamedLength(lj, "shortBy", need[i] - avail);
                    if (nearFit != null)
                    {
                        // The flag picks which measuring note ends the message below.
                        adjacent = true;
                        short_.Add($"{legs[i].desc} runs {FtIn(avail)} from the joint to " +
                                   $"{FittingText(nearFit)} at its other end, but the {kind} needs " +
                                   $"{FtIn(need[i])} of it: the joint must be " +
                                   $"{FtIn(need[i] - avail)} farther from {FittingText(nearFit)}");
                    }
                    else short_.Add($"{legs[i].desc} has {FtIn(avail)} from the joint but the {kind} " +
                                    $"needs {FtIn(need[i])}");
                }
            }
            data["legs"] = legArr;
            // With no short leg, kind stays as the caller set it, and the note tells the user to
            // look beyond leg length.
            if (short_.Count == 0)
                return " Each leg is long enough for it (" + string.Join(", ",
                    legs.Select((l, i) => l.desc + " needs " + FtIn(need[i]))) +
                    "), so leg length is not the cause.";
            data["kind"] = "LegTooShort";
            return " A leg is too short for the fitting: " + string.Join("; ", short_) +
                   (adjacent ? " (each leg measured from the joint point to the fitting " +
                               "already at its other end). " : " (measured from the joint point " +
                               "to the leg's other end). ") +
                   "Give that leg the room: move the joint (for a branch, end it farther along " +
                   "the main from the fitting already there) or start / end the run farther from it.";
        }

        /// <summary>Existing fittings within 3 ft of the tee point, each named with its
        /// distance from the joint and the remedy.</summary>
        private static string NearbyFittingsNote(MepCurveKind k,
            IEnumerable<MEPCurve> pieces, XYZ at, JObject data)
        {
            var found = new List<(FamilyInstance fit, double distance)>();
            // Each end connector of each piece is checked for a docked fitting within 3 ft of the
            // joint point.
            foreach (var m in pieces)
                foreach (var c in EndConnectors(m, k.Domain))
                {
                    FamilyInstance f = null;
                    try { f = FittingAt(m, k, c.Origin); } catch { continue; }
                    double d = c.Origin.DistanceTo(at);
                    // A fitting shared by two pieces is listed once, with the distance from the
                    // first connector that found it.
                    if (f != null && d < 3.0 && !found.Any(x => x.fit.Id == f.Id))
                        found.Add((f, d));
                }
            if (found.Count == 0) return "";
            // Nearest fittings come first in both the message and the JSON array.
            found = found.OrderBy(x => x.distance).ToList();
            var arr = new JArray();
            foreach (var (fit, d) in found)
            {
                var j = FittingRef(fit);
                McpUnits.SetNamedLength(j, "distanceFromJoint", d);
                arr.Add(j);
            }
            data["nearbyFittings"] = arr;
            return " Fittings near the tee point: " + string.Join(", ", found.Select(x =>
                       FittingText(x.fit) + " " + FtIn(x.distance) + " away")) +
                   ". A tee needs straight " + k.Noun + " on each side clear of them; move " +
                   "the branch farther along the main.";
        }

        /// <summary>The fitting docked at an end of a piece, if any.</summary>
        private static FamilyInstance FittingAt(MEPCurve m, MepCurveKind k, XYZ end)
        {
            try
            {
                // The connector nearest the point is accepted only when it lies within PointTolFt
                // of it, so a point in mid-run finds no fitting.
                var c = EndNear(m, k.Domain, end);
                if (c.Origin.DistanceTo(end) > PointTolFt) return null;
                // The first partner owned by a family instance with a part type is returned;
                // partners without a part type are skipped.
                return Partners(c).Select(p => p.Owner).OfType<FamilyInstance>()
                                  .FirstOrDefault(f => PartTypeOf(f) != null);
            }
            catch { return null; }
        }

        /// <summary>
        /// Each field is read in its own try so that one failed read leaves the fields already set.
        /// When RefitKind has no name, kind falls back to the raw part-type name.
        /// </summary>
        private static JObject FittingRef(FamilyInstance f)
        {
            var o = new JObject { ["elementId"] = f.Id.GetIdValue() };
            try { o["kind"] = RefitKind(PartTypeOf(f)) ?? PartTypeOf(f)?.ToString(); }
            catch { }
            try { o["familyName"] = f.Symbol?.FamilyName; o["typeName"] = f.Symbol?.Name; } catch { }
            return o;
        }

        /// <summary>
        /// Builds the phrase used in messages, such as a kind, an id and a family name in brackets;
        /// it falls back to the word fitting when no kind can be read.
        /// </summary>
        private static string FittingText(FamilyInstance f)
        {
            string kind = null, family = null;
            try { kind = RefitKind(PartTypeOf(f)) ?? PartTypeOf(f)?.ToString().ToLowerInvariant(); } catch { }
            try { family = f.Symbol?.FamilyName; } catch { }
            return $"{kind ?? "fitting"} {f.Id.GetIdValue()}" + (family != null ? " (" + family + ")" : "");
        }

        // ============================ placeholders ========================================
        // A placeholder is an MEPCurve the kind's IsPlaceholder test accepts; it joins only
        // to other placeholders.

        public static bool IsPlaceholder(MepCurveKind k, MEPCurve m)
        {
            // A kind with no placeholder test never has placeholders, and an exception from the
            // test counts as not a placeholder.
            if (k.IsPlaceholder == null || m == null) return false;
            try { return k.IsPlaceholder(m); }
            catch { return false; }
        }

        /// <summary>A connector between a placeholder and a real piece is the one illegal
        /// thing: Revit cannot join the two at all, and the error it gives lacks the
        /// remedy. Name it.</summary>
        public static bool Placeholders(MepCurveKind k, MEPCurve a, MEPCurve b)
        {
            // Two placeholders return true and two real pieces return false, which tells the
            // caller which join path to take; only a mixed pair reaches the throw.
            bool pa = IsPlaceholder(k, a), pb = IsPlaceholder(k, b);
            if (pa == pb) return pa;
            var ph = pa ? a : b;
            var real = pa ? b : a;
            throw new McpException(McpErrorCodes.Refused,
                $"{k.Noun} {ph.Id.GetIdValue()} is a PLACEHOLDER and {k.Noun} " +
                $"{real.Id.GetIdValue()} is not; Revit cannot join the two. " +
                $"Convert the placeholders first (convert_{k.Id}_placeholders), then " +
                $"connect the real {k.Noun}s.",
                new JObject { ["kind"] = "PlaceholderMix", ["placeholderId"] = ph.Id.GetIdValue(),
                              [k.Id + "Id"] = real.Id.GetIdValue() });
        }

        /// <summary>
        /// Errors are gathered into err and thrown after the try, so the McpException is never
        /// caught by the catch block and the Revit message is carried inside it.
        /// </summary>
        private static void PlaceholderJoin(Document doc, MepCurveKind k, Connector a, Connector b,
            MEPCurve ma, MEPCurve mb, string kind)
        {
            string err = null;
            try
            {
                if (kind == "elbow")
                {
                    // Elbows go through the kind's placeholder elbow delegate, which reports
                    // success as a bool; every other kind is a direct connector link.
                    if (!k.PlaceholderElbow(doc, a, b))
                        err = "Revit reported the join failed";
                }
                else a.ConnectTo(b);   // void — success is no exception
            }
            catch (Exception e) { err = e.Message; }
            if (err != null)
                throw new McpException(McpErrorCodes.ErrRevitApi,
                    $"Revit could not join placeholder {k.Noun}s {ma.Id.GetIdValue()} and " +
                    $"{mb.Id.GetIdValue()} at an {kind}: {err}. " +
                    $"Placeholder ends must meet (or be coplanar so they can be extended to " +
                    $"meet) and share a system type.",
                    new JObject { ["kind"] = "PlaceholderJoinFailed", ["joinKind"] = kind });
        }

        /// <summary>Every MEPCurve id of the class that is currently a placeholder.</summary>
        private static HashSet<ElementId> PlaceholderIds(Document doc, MepCurveKind k, Type cls)
            => new HashSet<ElementId>(
                new FilteredElementCollector(doc).OfClass(cls).Cast<MEPCurve>()
                    .Where(m => IsPlaceholder(k, m)).Select(m => m.Id));

        /// <summary>Tees a placeholder branch into a placeholder main and records the
        /// result; a placeholder that appears only after the join is the split-off part
        /// of the main.</summary>
        public static void PlaceholderTee(Document doc, MepCurveKind k, MEPCurve main,
            MEPCurve branch, JObject result)
        {
            // The set of placeholder ids taken before the join is compared with the set taken
            // after it to find the piece the tee split off the main.
            var before = PlaceholderIds(doc, k, main.GetType());
            string err = null;
            try
            {
                // Like PlaceholderJoin, a false return and an exception are both collected into
                // err, and the throw happens outside the try.
                if (!k.PlaceholderTee(doc, main.Id, branch.Id))
                    err = "Revit reported the join failed";
            }
            catch (Exception e) { err = e.Message; }
            if (err != null)
                throw new McpException(McpErrorCodes.ErrRevitApi,
                    $"Revit could not tee placeholder {k.Noun} {branch.Id.GetIdValue()} into " +
                    $"placeholder {k.Noun} {main.Id.GetIdValue()}: {err}. The branch must end " +
                    $"on the main's centerline (it was moved there) and share its system type.",
                    new JObject { ["kind"] = "PlaceholderJoinFailed", ["joinKind"] = "tee" });
            // The document is regenerated before the second collection, so the model reflects the
            // join when the ids are gathered again.
            doc.Regenerate();
            result["kind"] = "tee";
            result["placeholder"] = true;
            // If more than one new placeholder appears, only the first is reported as splitNewId.
            var splits = PlaceholderIds(doc, k, main.GetType()).Where(id => !before.Contains(id)).ToList();
            if (splits.Count > 0) result["splitNewId"] = splits[0].GetIdValue();
        }

        /// <summary>Converts the given placeholders, or every placeholder of the kind with
        /// all=true, to real curves and reports which elements became real.</summary>
        public static Task<JToken> ConvertPlaceholdersAsync<T>(JObject args, MepCurveKind k,
            string editTool, Func<T, ElementId> systemTypeOf,
            Func<Document, ICollection<ElementId>, ICollection<ElementId>> convert)
            where T : MEPCurve
        {
            // Arguments are checked before dispatching to Revit, so a bad request never reaches
            // the document.
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            string idsKey = k.Id + "Ids";
            bool all = args.Value<bool?>("all") == true;
            // An explicit JSON null for the ids key counts as not given, the same as a missing
            // key.
            var ids = args[idsKey] != null && args[idsKey].Type != JTokenType.Null
                ? ArgParse.RequireElementIds(args, idsKey) : new List<long>();
            // Exactly one selector must be used: all=true with ids, or neither of them, is
            // rejected.
            if (all == (ids.Count > 0))
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"Pass {idsKey} (the placeholders to convert) OR all=true (every " +
                    $"{k.Noun} placeholder in the document), not both and not neither.");
            return RevitDispatcher.RunAsync<JToken>(app =>
            {
                // Every id is checked before the transaction opens, so a missing element, a
                // non-placeholder, or a clobber conflict throws with nothing converted.
                var doc = app.ActiveUIDocument.Document;
                var set = new List<ElementId>();
                if (all)
                    set = new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>()
                        .Where(m => IsPlaceholder(k, m))
                        .Select(m => m.Id).ToList();
                else
                    foreach (var id in ids)
                    {
                        var e = doc.GetElement(new ElementId(id));
                        if (e == null)
                            throw new McpException(-32004, $"No element with id {id}.");
                        if (!(e is T) || !IsPlaceholder(k, e as MEPCurve))
                            throw new McpException(McpErrorCodes.Refused,
                                $"Element {id} is not a {k.Noun} placeholder" +
                                (ids.Count == 1 ? "" : " (not converted; the others were)."));
                        var clobber = ClobberCheck(doc, e, editTool, isConvert: true);
                        if (clobber != null) throw ClobberError(doc, e, editTool, clobber);
                        set.Add(new ElementId(id));
                    }
                // When all=true finds no placeholders, an empty result comes back without opening
                // a transaction.
                if (set.Count == 0)
                    return new JObject { ["placeholders"] = 0, ["kind"] = k.Noun + "Placeholder",
                                         ["converted"] = new JArray() };
                using (var t = new Transaction(doc, "Convert " + k.Plural + " placeholders"))
                {
                t.Start();
                // Each placeholder is passed to convert on its own, and bySystem[i] holds the ids
                // that call returned for set[i].
                var bySystem = set.Select(id => convert(doc,
                    new List<ElementId> { id })).ToList();
                int n = 0;
                var converted = new JArray();
                for (int i = 0; i < set.Count; i++)
                {
                    int placeholders = 0;
                    // Only returned elements of type T that are no longer placeholders are counted
                    // and listed. Example: three ids that each come back as one real curve give
                    // placeholders=3 and three converted ids.
                    foreach (var cid in bySystem[i])
                    {
                        var e = doc.GetElement(cid);
                        if (e is T && !IsPlaceholder(k, e as MEPCurve)) { placeholders++; converted.Add(e.Id.GetIdValue()); }
                    }
                    n += placeholders;
                }
                // All conversions commit together as one undoable step.
                t.Commit();
                return new JObject { ["placeholders"] = n, ["kind"] = k.Noun + "Placeholder",
                                     ["converted"] = converted };
                }
            });
        }

        /// <summary>The result entry for a placed fitting: its id, kind, family and
        /// type names.</summary>
        public static JObject FittingJson(FamilyInstance f, string kind)
        {
            // Unlike FittingRef, the kind comes from the caller and the id key is fittingId.
            var o = new JObject { ["fittingId"] = f.Id.GetIdValue(), ["kind"] = kind };
            try { o["familyName"] = f.Symbol?.FamilyName; o["typeName"] = f.Symbol?.Name; }
            catch { }
            return o;
        }

        /// <summary>PartType → kind string: elbow, tee, cross, transition, tap or union;
        /// any other value passes through as the lower-cased enum name.</summary>
        private static string PartKind(FamilyInstance f)
        {
            // The cast -1 value is the default kept when the fitting has no mechanical model or
            // reading its part type throws; it then falls to the default case.
            PartType pt = unchecked((PartType)(-1));
            try { pt = (f.MEPModel as MechanicalFitting)?.PartType ?? unchecked((PartType)(-1)); }
            catch { }
            switch (pt)
            {
                case PartType.Elbow: return "elbow";
                case PartType.Tee: return "tee";
                case PartType.Cross: return "cross";
                case PartType.Transition: return "transition";
                // Adjustable and perpendicular taps and spuds all collapse to the single kind tap.
                case PartType.TapAdjustable: case PartType.TapPerpendicular:
                case PartType.SpudPerpendicular: case PartType.SpudAdjustable:
                    return "tap";
                case PartType.Union: return "union";
                default: return pt.ToString().ToLowerInvariant();
            }
        }
    }
}
