/*
 * Replaces one MEP fitting after the curves joined to it have been resized, in three steps that
 * share the instance's state: Delete removes the old fitting (or, when it is resized in place,
 * cuts its joins) along with any absorbed elements; Prepare works out the meeting point and moves
 * every curve end onto it; Place creates a new tee, cross, elbow, transition or union there. In
 * the in-place case, Prepare resizes the fitting through its size parameters and Place hands off
 * to Rejoin instead. Any Revit failure in these steps is rethrown as an McpException that carries
 * a FittingFailed payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static partial class MepCurveShared
    {
        private sealed partial class Refit
        {
            /// <summary>
            /// Elements that Delete removes along with the fitting; an id that no longer resolves
            /// in the document is skipped rather than deleted twice.
            /// </summary>
            public List<ElementId> Absorbed = new List<ElementId>();

            /// <summary>
            /// Cable trays get the fixed name set_cable_trays; any other kind takes its noun plus
            /// "s", so a noun of duct gives set_ducts.
            /// </summary>
            private static string SetTool(MepCurveKind k)
            {
                return "set_" + (k.Key == "cableTray" ? "cable_trays" : k.Noun + "s");
            }

            /// <summary>The collinear pair that forms a tee's run, or null. preferMembers asks
            /// for the two that were named.</summary>
            private static List<int> MainPair(MepCurveKind k,
                List<(MEPCurve M, XYZ End, bool IsMember)> ends, bool preferMembers)
            {
                // Each unordered pair is tested once (i < j), so pairs come out ordered by i and
                // then j.
                var pairs = new List<List<int>>();
                for (int i = 0; i < ends.Count; i++)
                    for (int j = i + 1; j < ends.Count; j++)
                        if (Collinear(CurveOf(ends[i].M), CurveOf(ends[j].M)))
                            pairs.Add(new List<int> { i, j });

                // With no collinear pair there is no run, so the caller gets null.
                if (pairs.Count == 0) return null;
                // With ends 0, 1 and 2 where 0–1 and 1–2 are both collinear but only 1 and 2 are
                // members, this returns [1, 2]; without the preference, or with no all-member
                // pair, it returns the first pair found, here [0, 1].
                if (preferMembers)
                    foreach (var p in pairs)
                        if (p.All(i => ends[i].IsMember)) return p;
                return pairs[0];
            }

            public void Delete(Document doc)
            {
                if (InPlace)
                {
                    // The fitting is resized in place — there is nothing to delete; its joins
                    // are cut first, and Rejoin puts them back.
                    foreach (Connector c in EndConnectors(_fitting, K.Domain))
                        foreach (Connector o in Partners(c))
                            c.DisconnectFrom(o);
                }
                else doc.Delete(OldId);
                // Runs in both modes, after the fitting itself has been dealt with.
                foreach (ElementId id in Absorbed)
                    if (doc.GetElement(id) != null) doc.Delete(id);
            }

            /// <summary>After the removal — from where the grown ends are.</summary>
            public void Prepare()
            {
                // In place, the fitting keeps its position, and the ends are moved later by
                // Rejoin, so none of the meeting-point work below applies.
                if (InPlace)
                {
                    // The radius is the widest run end.
                    double r = _mains.Max(i => EndNear(Ends[i].M, K.Domain, Ends[i].End).Radius);
                    if (!SetFittingRadius(_fitting, K, r))
                        throw new McpException(McpErrorCodes.ErrRevitApi,
                            $"Revit can't place tee {OldId.GetIdValue()} again, because its branch " +
                            "is not square to the run (NewTeeFitting makes only square tees), " +
                            "and its family has no size parameter to resize it in place. " +
                            "Nothing was changed (rolled back). Resize the pipes on either side of " +
                            "it separately, or replace the tee by hand.",
                            new JObject
                            {
                                ["kind"] = "FittingFailed",
                                ["fittingKind"] = "tee",
                                ["fittingId"] = OldId.GetIdValue()
                            });
                    // Returning here leaves the curve ends where they are until Place calls
                    // Rejoin.
                    return;
                }

                // A union is not what it was asked for everywhere — a different size at either end
                // is a transition (NewTransitionFitting requires a size difference).
                if (Kind == "union" || Kind == "transition")
                    PlacedKind = SameLegSize(K, Ends[0], Ends[1]) ? "union" : "transition";
                // A non-null _mains marks a tee or cross, where the fitting sits on the run line
                // rather than at a midpoint or intersection.
                if (_mains != null)
                {
                    // The branch end projected onto the run's line.
                    Line m = CurveOf(Ends[_mains[0]].M);
                    // The first end outside the run pair; for a cross, only this first branch
                    // decides the point.
                    int other = Enumerable.Range(0, Ends.Count).First(i => !_mains.Contains(i));
                    // The run line is unbounded so that the projection still lands on it when the
                    // branch meets beyond the run curve's own ends.
                    _meet = Line.CreateUnbound(m.GetEndPoint(0), m.Direction)
                        .Project(Ends[other].End).XYZPoint;
                }
                // An elbow sits where the two pipes' lines meet. Midpoint for a transition and a
                // union.
                else if (PlacedKind == "elbow") _meet =
                    Intersection(CurveOf(Ends[0].M), CurveOf(Ends[1].M));
                else _meet = (Ends[0].End + Ends[1].End) / 2;

                // Every end is moved onto the exact point.
                foreach (var (m, end, _) in Ends)
                {
                    // The connector nearest the recorded end is taken, so the correct end of each
                    // curve is moved.
                    Connector c = EndNear(m, K.Domain, end);
                    // Ends already within 1e-6 of the point are left untouched, which avoids
                    // setting an origin that would not change.
                    if (c.Origin.DistanceTo(_meet) > 1e-6)
                        c.Origin = _meet;
                }
            }

            public FamilyInstance Place(Document doc)
            {
                if (InPlace) return Rejoin(doc);
                try
                {
                    // One connector per end, in the same order as Ends, so the _mains indices
                    // address run connectors directly.
                    var c = Ends.Select(e => EndNear(e.M, K.Domain, _meet)).ToList();
                    FamilyInstance fi;
                    if (PlacedKind == "tee" || PlacedKind == "cross")
                    {
                        // the run connectors first, then the branches.
                        var others = Enumerable.Range(0, Ends.Count)
                            .Where(i => !_mains.Contains(i)).ToList();
                        // The new fitting receives the two run connectors first and the branches
                        // after them.
                        fi = PlacedKind == "tee"
                            ? doc.Create.NewTeeFitting(c[_mains[0]], c[_mains[1]], c[others[0]])
                            : doc.Create.NewCrossFitting(c[_mains[0]], c[_mains[1]], c[others[0]],
                                c[others[1]]);
                    }
                    else if (PlacedKind == "elbow") fi = doc.Create.NewElbowFitting(c[0], c[1]);
                    else if (PlacedKind == "transition")
                        fi = doc.Create.NewTransitionFitting(c[0], c[1]);
                    else fi = doc.Create.NewUnionFitting(c[0], c[1]);

                    // A family without a Bend Radius parameter is skipped without error, and the
                    // result of Set is not checked.
                    if (BendRadius.HasValue)
                        fi.LookupParameter("Bend Radius")?.Set(BendRadius.Value);
                    // Errors of its own pass through unchanged; any other Revit exception is
                    // rewrapped below.
                    return fi;
                }
                catch (McpException) { throw; }
                catch (Exception e)
                {
                    // side sizes a tee cannot be squared from, no such fitting in the family, a
                    // radius the family's tolerance refuses — Revit says which.
                    throw new McpException(McpErrorCodes.ErrRevitApi,
                        $"After the resize, Revit could not place the {PlacedKind} again " +
                        $"(replacing fitting {OldId.GetIdValue()}): {e.Message} " +
                        $"Nothing was changed (rolled back). " +
                        $"The fitting comes from the {K.Noun} type — {K.ListTool} shows its fittings; " +
                        "it may have none at the new size.",
                        new JObject { ["kind"] = "FittingFailed", ["fittingKind"] = PlacedKind,
                            ["fittingId"] = OldId.GetIdValue() });
                }
            }

            /// <summary>
            /// Moves the pipe ends onto the resized fitting's connectors and joins them again,
            /// with a transition where the sizes differ.
            /// </summary>
            private FamilyInstance Rejoin(Document doc)
            {
                try
                {
                    // Fitting connectors are keyed by Id, so _portIds[i] picks the port that
                    // belongs to Ends[i]; a missing id throws, and that is reported through the
                    // catch below.
                    var byId = EndConnectors(_fitting, K.Domain).ToDictionary(c => c.Id);
                    for (int i = 0; i < Ends.Count; i++)
                    {
                        Connector c = EndNear(Ends[i].M, K.Domain, Ends[i].End);
                        Connector p = byId[_portIds[i]];
                        // Each curve end moves onto its port's origin, and only when it is more
                        // than 1e-6 away.
                        if (c.Origin.DistanceTo(p.Origin) > 1e-6) c.Origin = p.Origin;
                    }
                    // Without regeneration, the connectors read next could still hold their
                    // positions from before the move.
                    doc.Regenerate();

                    // The map is built again because the connector objects read before
                    // regeneration may be out of date.
                    byId = EndConnectors(_fitting, K.Domain).ToDictionary(c => c.Id);
                    for (int i = 0; i < Ends.Count; i++)
                    {
                        Connector p = byId[_portIds[i]];
                        // The end is looked up near the port's origin, which is where the first
                        // loop placed it.
                        Connector end = EndNear(Ends[i].M, K.Domain, p.Origin);
                        // Matching sizes are joined directly; otherwise a transition bridges the
                        // two sizes between end and port.
                        if (SameConnectorSize(p, end)) end.ConnectTo(p);
                        else doc.Create.NewTransitionFitting(end, p);
                    }
                    return _fitting;
                }
                catch (McpException) { throw; }
                catch (Exception e)
                {
                    throw new McpException(McpErrorCodes.ErrRevitApi,
                        $"After the resize, Revit could not join the pipes to tee " +
                        $"{OldId.GetIdValue()} again (resized in place, its branch not being " +
                        $"square to the run): {e.Message} Nothing was changed (rolled back).",
                        new JObject
                        {
                            ["kind"] = "FittingFailed",
                            ["fittingKind"] = "tee",
                            ["fittingId"] = OldId.GetIdValue()
                        });
                }
            }

            /// <summary>
            /// Returns true at the first size write that succeeds and false only when every route
            /// fails.
            /// </summary>
            private static bool SetFittingRadius(FamilyInstance f, MepCurveKind k, double radius)
            {
                // Nominal Radius is tried first and Nominal Diameter second, so a radius of 0.25
                // writes 0.25, or else a diameter of 0.5.
                foreach (var (name, value) in new[] { ("Nominal Radius", radius), ("Nominal Diameter", 2 * radius) })
                {
                    var p = f.LookupParameter(name);
                    // Read-only, missing or non-numeric parameters are passed over rather than
                    // treated as failures.
                    if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) continue;
                    // A false return from Set or a thrown exception both move on to the next
                    // parameter.
                    try { if (p.Set(value)) return true; }
                    // one rung down, not stopped
                    catch { }
                }
                // a fitting whose family has no size parameter to resize
                try
                {
                    // As a last resort the first end connector's radius is set directly; a fitting
                    // with no end connector makes First throw, which gives false.
                    EndConnectors(f, k.Domain).First().Radius = radius;
                    return true;
                }
                catch { return false; }
            }
        }
    }
}
