/*
 * Refits MEP fittings, recognises which run kind a curve or fitting belongs to, breaks and splits
 * runs, and handles the tool request that joins a run to another element. RefitFittings plans a
 * Refit for every requested fitting before it changes anything. It then deletes all the old
 * fittings and regenerates. After that, PlaceAll prepares every plan, regenerates once, and places
 * each one. ConnectRunAsync checks the JSON arguments first, then looks up elements through
 * RevitDispatcher and makes every edit inside a single McpWriteScope. Only pipes and ducts are
 * recognised as run kinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

internal static partial class MepCurveShared
{
    /// <summary>
    /// The accepted reachBy values, checked by ConnectRunAsync after trimming and lower-casing; a
    /// missing value becomes "move".
    /// </summary>
    public static readonly string[] ReachByValues =
        { "move", "leg", "reslope" };

    // -------------------------------------------------------------- refit

    public static JObject RefitFittings(Document doc, List<Element> elements)
    {
        // Gathers one reason object per element that gets no refit, and is returned unchanged
        // under "skipped".
        var skipped = new JArray();
        var planned = new List<(FamilyInstance Fitting, MepCurveKind Kind)>();
        // Keys fittings by id, so a fitting that touches two selected runs, or is also selected
        // itself, is planned only once.
        var requested = new HashSet<ElementId>();
        void Ask(FamilyInstance f, MepCurveKind k)
        {
            if (requested.Add(f.Id)) planned.Add((f, k));
        }

        foreach (var e in elements)
        {
            if (e is MEPCurve m)
            {
                // A null kind means the curve is neither a pipe nor a duct, so the element goes to
                // skipped instead of being searched.
                var k = KindOfCurve(m);
                if (k == null)
                {
                    skipped.Add(new JObject
                    {
                        ["elementId"] = e.Id.GetIdValue(),
                        ["reason"] = $"{e.Category?.Name} is not a kind of run this product draws."
                    });
                    continue;
                }
                // FittingsAround also returns the fitting that lies beyond a transition on this
                // run's ends.
                foreach (var f in FittingsAround(new List<MEPCurve> { m }, k)) Ask(f, k);
            }
            else if (e is FamilyInstance f0 && PartTypeOf(f0) != null)
            {
                var k = KindOfFitting(f0);
                if (k == null)
                {
                    skipped.Add(new JObject
                    {
                        ["elementId"] = e.Id.GetIdValue(),
                        ["reason"] = "it is not joined to a pipe, duct, conduit or cable tray this product draws."
                    });
                    continue;
                }
                // Uses the same id check as Ask, so a fitting that was already reached through a
                // selected run is not added twice.
                if (requested.Add(f0.Id)) planned.Add((f0, k));
            }
            else
            {
                skipped.Add(new JObject
                {
                    ["elementId"] = e.Id.GetIdValue(),
                    ["reason"] = "not a fitting or a run (" + e.Category?.Name + ")."
                });
            }
        }

        var prep = new List<Refit>();
        var failed = new List<(FamilyInstance Fitting, string Reason)>();
        foreach (var (f, k) in planned)
        {
            // On failure Plan returns null and passes its reason out through why, which is kept
            // for the skipped report.
            var r = Refit.Plan(f, k, null, out var why);
            if (r != null) prep.Add(r);
            else failed.Add((f, why));
        }

        // A chain fitting a neighbour's plan will remove does not get a plan
        // of its own.
        var absorbed = new HashSet<ElementId>(prep.SelectMany(r => r.Absorbed));
        var plan = WithoutAbsorbed(prep);

        foreach (var (f, why) in failed)
        {
            // A fitting whose own plan failed is not reported as skipped when another plan absorbs
            // it, because that plan removes it anyway.
            if (!absorbed.Contains(f.Id)) skipped.Add(new JObject
            {
                ["elementId"] = f.Id.GetIdValue(),
                ["familyName"] = f.Symbol?.FamilyName,
                ["reason"] = why
            });
        }

        // Every old fitting is deleted before any new one is placed, and the regenerate lets later
        // steps see the model without them.
        foreach (var r in plan) r.Delete(doc);
        doc.Regenerate();

        var refitted = PlaceAll(doc, plan);
        return new JObject { ["refittedCount"] = refitted.Count, ["refitted"] = refitted, ["skipped"] = skipped };
    }

    // ------------------------------------------------------------ recognise

    public static MepCurveKind KindOfCurve(MEPCurve m)
    {
        return m switch
        {
            Autodesk.Revit.DB.Plumbing.Pipe => PipeShared.Kind,
            Autodesk.Revit.DB.Mechanical.Duct => DuctShared.Kind,
            _ => null,
        };
    }

    /// <summary>
    /// Walks each connector's partners and returns the kind of the first pipe or duct found. When a
    /// partner is a transition part, it looks one step further through that part's connectors.
    /// Returns null when the fitting has no connector manager or touches no recognised run.
    /// </summary>
    public static MepCurveKind KindOfFitting(FamilyInstance f)
    {
        var mgr = Manager(f);
        if (mgr == null) return null;
        foreach (Connector c in mgr.Connectors)
        {
            foreach (var p in Partners(c))
            {
                if (p.Owner is MEPCurve m && KindOfCurve(m) is { } k) return k;
                if (p.Owner is FamilyInstance g && IsTransitionPart(PartTypeOf(g)))
                    foreach (Connector c2 in Manager(g)?.Connectors ?? new ConnectorSet())
                        foreach (var p2 in Partners(c2))
                            if (p2.Owner is MEPCurve m2 && KindOfCurve(m2) is { } k2) return k2;
            }
        }
        return null;
    }

    /// <summary>
    /// Looks only at end connectors in the kind's domain. The seen set keeps each fitting once, in
    /// the order it was found, even when two runs share it.
    /// </summary>
    internal static List<FamilyInstance> FittingsAround(List<MEPCurve> curves, MepCurveKind k)
    {
        var result = new List<FamilyInstance>();
        var seen = new HashSet<ElementId>();
        foreach (var m in curves)
        {
            foreach (Connector c in EndConnectors(m, k.Domain))
            {
                foreach (var p in Partners(c))
                {
                    if (p.Owner is not FamilyInstance f || !seen.Add(f.Id)) continue;
                    result.Add(f);
                    if (!IsTransitionPart(PartTypeOf(f))) continue;
                    // A chain: reducer + coupling, say. The fitting past a
                    // transition comes along too.
                    foreach (Connector c2 in EndConnectors(f, k.Domain))
                        foreach (var p2 in Partners(c2))
                            if (p2.Owner is FamilyInstance f2 && seen.Add(f2.Id)) result.Add(f2);
                }
            }
        }
        return result;
    }

    // Fittings a neighbour's plan removes do not get a plan of their own.
    private static List<Refit> WithoutAbsorbed(List<Refit> refits)
    {
        // For example, if one plan absorbs fitting 5 and another plan's OldId is 5, the second
        // plan is dropped.
        var absorbed = new HashSet<ElementId>(refits.SelectMany(r => r.Absorbed));
        return refits.Where(r => !absorbed.Contains(r.OldId)).ToList();
    }

    private static JArray PlaceAll(Document doc, List<Refit> refits)
    {
        // All plans are prepared first and regenerated once, so each Place call works on a model
        // that already reflects every preparation.
        foreach (var r in refits) r.Prepare();
        doc.Regenerate();

        var refitted = new JArray();
        foreach (var r in refits)
        {
            // Advances the progress count once per fitting placed.
            CalcProgress.Step();
            var ni = r.Place(doc);
            var entry = new JObject
            {
                ["oldFittingId"] = r.OldId.GetIdValue(),
                ["newFittingId"] = ni.Id.GetIdValue(),
                ["kind"] = r.PlacedKind
            };
            // wasKind is written only when the placed kind differs from the planned kind.
            if (r.PlacedKind != r.Kind) entry["wasKind"] = r.Kind;
            if (r.InPlace) entry["resizedInPlace"] = true;
            if (r.Absorbed.Count > 0)
                entry["removedTransitionIds"] = new JArray(r.Absorbed.Select(x => (object)x.GetIdValue()).ToArray());
            // A failure while reading the symbol only leaves out the name fields; the entry is
            // still added.
            try
            {
                entry["familyName"] = ni.Symbol?.FamilyName;
                entry["typeName"] = ni.Symbol?.Name;
            }
            catch { /* informational */ }
            refitted.Add(entry);
        }

        doc.Regenerate();
        return refitted;
    }

    /// <summary>
    /// True for PartType.Transition and for two numbered part types, which the code also treats as
    /// transitions.
    /// </summary>
    private static bool IsTransitionPart(PartType? p) =>
        p is PartType.Transition or (PartType)47 || p == (PartType)39;

    /// <summary>
    /// Groups part types into five refit kinds; any other part type, including null, gives null.
    /// </summary>
    private static string RefitKind(PartType? part) => part switch
    {
        PartType.Elbow or (PartType)34 or (PartType)35 or (PartType)36
            or (PartType)43 or (PartType)44 => "elbow",
        PartType.Union or (PartType)40 or (PartType)48 or (PartType)60 => "union",
        PartType.Tee or (PartType)30 or (PartType)38 or (PartType)46 => "tee",
        PartType.Cross or (PartType)31 or (PartType)37 or (PartType)45 => "cross",
        PartType.Transition or (PartType)39 or (PartType)47 => "transition",
        _ => null,
    };

    // --------------------------------------------------------------- joins

    private static bool SameConnectorSize(Connector a, Connector b)
    {
        try
        {
            if (a.Shape != b.Shape) return false;
            // Allows a hundredth of InchesPerFoot, in feet, the Revit internal length unit.
            const double tol = 0.01 / InchesPerFoot;
            // Round connectors are compared by radius, and every other shape by both width and
            // height; any exception counts as a size mismatch.
            if (a.Shape == ConnectorProfileType.Round)
                return Math.Abs(a.Radius - b.Radius) < tol;
            return Math.Abs(a.Width - b.Width) < tol && Math.Abs(a.Height - b.Height) < tol;
        }
        catch { return false; }
    }

    /// <summary>
    /// Compares the connectors that lie nearest to the end point recorded for each leg.
    /// </summary>
    private static bool SameLegSize(
        MepCurveKind k,
        (MEPCurve Curve, XYZ End, bool FromStart) a,
        (MEPCurve Curve, XYZ End, bool FromStart) b)
        => SameConnectorSize(EndNear(a.Curve, k.Domain, a.End), EndNear(b.Curve, k.Domain, b.End));

    /// <summary>
    /// True when the directions are parallel or opposite, with |dot| within 1e-4 of 1; the position
    /// of the lines is not compared.
    /// </summary>
    private static bool Collinear(Line a, Line b)
        => Math.Abs(Math.Abs(a.Direction.DotProduct(b.Direction)) - 1.0) < 1e-4;

    // Break a run by drawing it anew: unhook the far end, pull it back to the
    // point, draw a new run from there to the old end and hook the old
    // partners onto that.
    public static MEPCurve BreakByRedraw(
        Document doc, MepCurveKind k, MEPCurve m, XYZ at,
        Func<XYZ, XYZ, ElementId, MEPCurve> create)
    {
        var line = CurveOf(m);
        var old = line.GetEndPoint(1);
        // The partners at end 1 are captured before they are disconnected, so they can be
        // reattached to the new run.
        var atEnd = EndNear(m, k.Domain, old);
        var partners = Partners(atEnd);
        foreach (var p in partners) atEnd.DisconnectFrom(p);
        MoveEnd(m, k.Domain, atEnd, at);

        // Uses the run's own reference level, otherwise a level resolved at the split point's
        // elevation.
        var elId = m.ReferenceLevel?.Id ?? ResolveLevel(doc, null, null, at.Z).Id;
        var made = create(at, old, elId);
        // The new run's connectors are looked up only after regenerating.
        doc.Regenerate();

        var newEnd = EndNear(made, k.Domain, old);
        foreach (var p in partners) newEnd.ConnectTo(p);
        return made;
    }

    // -------------------------------------------------------------- splits

    public static XYZ SplitPoint(MEPCurve m, MepCurveKind k, XYZ point, double? dist,
                                 string atEndReason = "nothing to split")
    {
        var line = CurveOf(m);
        XYZ at;
        // With a distance, for example d = 4 on a run of length 10, the point is evaluated at
        // normalized parameter 0.4. Without one, the given point is projected onto the run.
        if (dist is { } d)
        {
            if (d <= 0 || d >= line.Length)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"distanceFromStart must be between 0 and the {k.Noun}'s length ({LenText(line.Length)}).");
            at = line.Evaluate(d / line.Length, normalized: true);
        }
        else at = line.Project(point).XYZPoint;

        var from0 = at.DistanceTo(line.GetEndPoint(0));
        // Rejects points within 0.1 of either end; for example, on a run of length 10, a point
        // 9.95 from the start is 0.05 from the end and throws SplitAtEnd.
        if (from0 < 0.1 || line.Length - from0 < 0.1)
            throw new McpException(McpErrorCodes.InvalidParams, $"The point is at (or within {LenText(0.1)} of) an end of the {k.Noun}; {atEndReason}.",
                new JObject { ["kind"] = "SplitAtEnd" });
        return at;
    }

    // ------------------------------------------------------------------ connect

    /// <summary>
    /// Join an end of the run named by elementId to the element named by targetId.
    /// <paramref name="finish"/> adds the product's own fields.
    /// </summary>
    public static Task<JToken> ConnectRunAsync<T>(JObject args, MepCurveKind k,
                                                  Action<Document, MEPCurve, JObject> finish = null)
        where T : MEPCurve
    {
        // All arguments are validated before dispatch, so a bad request fails without touching the
        // document.
        if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
        var runId = args.Value<long?>("elementId")
            ?? throw new McpException(McpErrorCodes.InvalidParams, "elementId is required.");
        var targetId = args.Value<long?>("targetId")
            ?? throw new McpException(McpErrorCodes.InvalidParams, "targetId is required.");
        if (runId == targetId) throw new McpException(McpErrorCodes.InvalidParams, "elementId and targetId are the same element.");
        var fittingTypeId = args.Value<long?>("fittingTypeId");
        var targetConnectorId = args.Value<int?>("targetConnectorId");
        // joinAs ignores case and surrounding whitespace and defaults to "auto".
        var joinAs = (args.Value<string?>("joinAs") ?? "auto").Trim().ToLowerInvariant();
        if (joinAs is not ("auto" or "end" or "branch"))
            throw new McpException(McpErrorCodes.InvalidParams, "joinAs must be 'auto' (default), 'end' or 'branch'.");
        var reachBy = (args.Value<string?>("reachBy") ?? "move").Trim().ToLowerInvariant();
        if (!ReachByValues.Contains(reachBy))
            throw new McpException(McpErrorCodes.InvalidParams, "reachBy must be 'move' (default), 'leg' or 'reslope'.");

        return RevitDispatcher.RunAsync<JToken>(uiapp =>
        {
            // Elements and the fitting type are resolved before the write scope opens, so a
            // missing id throws before any edit.
            var doc = DocumentTarget.Resolve(uiapp, args).Document;
            var run = RequireCurve<T>(doc, runId, "elementId", k);
            var target = RequireElement(doc, targetId, "targetId");
            FamilySymbol fitting = fittingTypeId is { } ftid ? RequireFittingType(doc, k, ftid) : null;

            return McpWriteScope.Write(uiapp, doc, $"Connect {k.Noun}s", () =>
            {
                var result = new JObject { ["elementId"] = runId, ["targetId"] = targetId };
                if (fitting == null)
                    Connect(doc, k, run, target, result, null, joinAs, targetConnectorId, reachBy);
                else
                {
                    // The target is handed to WithFittingFirst as well, but only when it is itself
                    // a run.
                    var around = new List<MEPCurve> { run };
                    if (target is MEPCurve tm) around.Add(tm);
                    WithFittingFirst(doc, fitting, around, () => Connect(doc, k, run, target, result, fitting, joinAs, targetConnectorId, reachBy));
                    // Reads the placed fitting's id from the result that Connect wrote. A note is
                    // added when that fitting's type differs from the requested one, or when no
                    // fitting was placed at all.
                    var placed = result["fitting"]?.Value<long?>("fittingId");
                    if (placed is { } fid
                        && (doc.GetElement(fid.MakeElementId()) as FamilyInstance)?.Symbol?.Id != fitting.Id)
                        AddNote(result, $"fittingTypeId {fittingTypeId} ('{fitting.FamilyName}: {fitting.Name}') "
                                        + "did not fit this joint, so Revit placed the type's next choice instead.");
                    else if (placed is null)
                        AddNote(result, $"No fitting was placed (a {result.Value<string>("kind")} joint), so fittingTypeId was not used.");
                }
                // Regenerates so that the run's JSON reflects the finished geometry.
                doc.Regenerate();

                result["run"] = k.Json(run);
                // Both pieces of a split target are reported only when the split produced a new
                // run and the original target is still valid.
                if (result["splitNewId"] != null && target is MEPCurve tc && tc.IsValidObject
                    && doc.GetElement(result.Value<long>("splitNewId").MakeElementId()) is MEPCurve tn)
                {
                    result["targetRun"] = k.Json(tc);
                    result["splitNewRun"] = k.Json(tn);
                }
                // finish runs last, so it sees the complete result and the regenerated document.
                finish?.Invoke(doc, run, result);
                return result;
            });
        });
    }

    private static void AddNote(JObject result, string note)
    {
        // Creates the notes array with the first note and appends to it after that.
        var notes = result["notes"] as JArray ?? new JArray();
        notes.Add(note);
        result["notes"] = notes;
    }

    private static JArray PiecesInOrder(MEPCurve a, MEPCurve b, XYZ originalStart)
    {
        // The piece nearer originalStart is labelled "start", and a tie goes to a; for example,
        // distances 0 and 6 put the piece at distance 0 first.
        bool aFirst = DistanceFromStart(a, originalStart) <= DistanceFromStart(b, originalStart);
        var first = aFirst ? a : b;
        var second = aFirst ? b : a;
        return new JArray(
            new JObject { ["elementId"] = first.Id.GetIdValue(), ["side"] = "start" },
            new JObject { ["elementId"] = second.Id.GetIdValue(), ["side"] = "end" });
    }
}
