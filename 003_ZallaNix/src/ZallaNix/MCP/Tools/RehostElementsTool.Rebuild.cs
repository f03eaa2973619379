using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using static ZallaNix.MCP.McpJson;

namespace ZallaNix.MCP.Tools
{
    internal static partial class RehostElementsTool
    {
        // Copies every writable parameter whose value differs onto the matching
        // parameter of the new element, found by shared GUID, built-in id or
        // definition. Failures are returned by name, not thrown: a device that
        // will not take one value has still been worth rebuilding.
        private static int CopyParameters(Element from, Element to, bool keepHostOffset,
            List<string> failures)
        {
            int copied = 0;
            foreach (Parameter src in from.Parameters)
            {
                try
                {
                    // Read-only or unset values are skipped; they can neither be written nor
                    // compared.
                    if (src == null || src.IsReadOnly || !src.HasValue) continue;

                    BuiltInParameter bip = src.Definition is InternalDefinition inDef
                        ? inDef.BuiltInParameter : BuiltInParameter.INVALID;
                    if (bip != BuiltInParameter.INVALID && SkipParams.Contains(bip)) continue;
                    // An offset measured off the old host is wrong on a new one.
                    if (bip == BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM && !keepHostOffset) continue;

                    Parameter dst = null;
                    try
                    {
                        // Match order matters: shared GUID first, then built-in id, then
                        // definition. Each getter's failure is swallowed just below.
                        dst = src.IsShared ? to.get_Parameter(src.GUID)
                            : bip != BuiltInParameter.INVALID ? to.get_Parameter(bip)
                            : to.get_Parameter(src.Definition);
                    }
                    catch { /* no such parameter on the new element */ }
                    // The Set overload is picked by storage type, so a target with a different
                    // storage type is skipped rather than converted.
                    if (dst == null || dst.IsReadOnly || dst.StorageType != src.StorageType) continue;

                    bool ok = false;
                    bool different = false;
                    switch (src.StorageType)
                    {
                        case StorageType.Double:
                            // Compares the value, not the string: the same number in
                            // different project units must not count as a change.
                            different = Math.Abs(dst.AsDouble() - src.AsDouble()) > 1e-9;
                            if (different) ok = dst.Set(src.AsDouble());
                            break;
                        case StorageType.Integer:
                            different = dst.AsInteger() != src.AsInteger();
                            if (different) ok = dst.Set(src.AsInteger());
                            break;
                        case StorageType.String:
                            // Null and empty strings count as equal, so neither side's null shows
                            // up as a change.
                            different = (dst.AsString() ?? "") != (src.AsString() ?? "");
                            if (different) ok = dst.Set(src.AsString() ?? "");
                            break;
                        case StorageType.ElementId:
                            different = dst.AsElementId() != src.AsElementId();
                            if (different) ok = dst.Set(src.AsElementId());
                            break;
                    }
                    // Values that already match count neither as copied nor as failed.
                    if (!different) continue;
                    if (ok) copied++;
                    else failures.Add(src.Definition.Name + " (Revit refused the value)");
                }
                catch (Exception e)
                {
                    failures.Add((src?.Definition?.Name) + ": " + e.Message);
                }
            }
            return copied;
        }

        // Copies the element's extensible storage onto the new element. Schemas
        // this add-in may not read or write are reported in lost.
        // Returns the entity count copied.
        private static int CopyEntities(Element from, Element to, JArray lost, ReferenceIndex refs)
        {
            int copied = 0;
            refs?.Track(to.Id);
            foreach (Guid guid in from.GetEntitySchemaGuids())
            {
                Schema sc = Schema.Lookup(guid);
                // A schema not loaded in this session is skipped without an entry in lost.
                if (sc == null) continue;
                // Copying needs both read access on the source and write access on the target, so
                // both are checked.
                if (!sc.ReadAccessGranted() || !sc.WriteAccessGranted())
                {
                    lost.Add(new JObject
                    {
                        ["kind"] = "extensibleStorage", ["schema"] = sc.SchemaName,
                        ["vendor"] = sc.VendorId,
                        ["detail"] = "Another add-in's data on the element, which this add-in may not copy. " +
                            "That add-in has to re-create it.",
                    });
                    continue;
                }
                try
                {
                    Entity e = from.GetEntity(sc);
                    if (!e.IsValid()) continue;
                    to.SetEntity(e);
                    copied++;
                }
                catch (Exception e)
                {
                    lost.Add(new JObject
                    {
                        ["kind"] = "extensibleStorage", ["schema"] = sc.SchemaName,
                        ["detail"] = "Could not be copied: " + e.Message,
                    });
                }
            }
            return copied;
        }
        private static Connector ConnectorById(Element e, int connectorId)
        {
            ConnectorManager cm = null;
            try
            {
                // Curves are tried first, then family instances through their MEP model. Any other
                // element has no connector manager and yields null.
                cm = (e as MEPCurve)?.ConnectorManager
                    ?? (e as FamilyInstance)?.MEPModel?.ConnectorManager;
            }
            catch { /* no connectors on this element */ }
            if (cm == null) return null;
            foreach (Connector c in cm.Connectors)
                if (c.Id == connectorId) return c;
            return null;
        }

        private static void RebuildWire(Document doc, FamilyInstance fresh, WireCap w,
            XYZ oldOut, XYZ newOut, bool farEndPending, JArray output, JArray lost,
            Dictionary<long, JObject> drawn, ReferenceIndex refs, List<WirePost> posts)
        {
            Connector near = ConnectorById(fresh, w.OldConnectorId);
            if (near == null) { lost.Add(WireLost(w, $"the new element has no connector {w.OldConnectorId}")); return; }

            Connector far = null;
            // Only a wire that had a far owner needs one now. A missing far owner loses the whole
            // wire, not just its far end.
            if (w.OtherOwnerId.HasValue)
            {
                far = ConnectorById(doc.GetElement(w.OtherOwnerId.Value.MakeElementId()), w.OtherConnectorId);
                if (far == null) { lost.Add(WireLost(w, $"its far end, element {w.OtherOwnerId.Value}, is gone")); return; }
            }

            // The run keeps its shape: its ends go to the connectors they belong
            // to now. A plain arc between the ends is the fallback below.
            var path = new List<XYZ>(w.Vertices);
            // OldAtStart says which end of the captured vertex list touched the old element. near_
            // and far_ are indices into that list.
            int near_ = w.OldAtStart ? 0 : path.Count - 1;
            int far_ = w.OldAtStart ? path.Count - 1 : 0;
            XYZ oldPin = path[near_], oldFar = path[far_];
            path[near_] = near.Origin;
            if (far != null) path[far_] = far.Origin;

            // The interior vertices move in plan by the average of what the two
            // ends moved.
            XYZ d = (path[near_] - oldPin) + (path[far_] - oldFar);
            XYZ move = new XYZ(d.X * 0.5, d.Y * 0.5, 0);
            for (int i = 1; i < path.Count - 1; i++) path[i] += move;

            // A three-point arc is bent again toward the side the element now
            // faces, unless its far end is still to be rehosted in this call.
            if (!farEndPending && w.WiringType == WiringType.Arc
                && path.Count == 3 && oldOut != null && newOut != null)
            {
                // The bulge keeps its height, and its side relative to the
                // element's facing where the old wire showed one.
                XYZ bulgeV = Flat(w.Vertices[1] - (oldPin + oldFar) * 0.5);
                XYZ chordV = Flat(path[2] - path[0]);
                XYZ baseV = Flat(oldFar - oldPin);
                XYZ legV = Flat(oldOut), newLegV = Flat(newOut);
                // The arc is bent again only when the new chord runs across the new facing.
                // Otherwise the shifted middle point is kept.
                if (bulgeV.GetLength() > 1e-6 && Across(chordV, newLegV))
                {
                    double proj = legV.GetLength() > 1e-6 ? bulgeV.DotProduct(legV.Normalize()) : 0;
                    // The side is trusted only when the old chord crossed the old facing and the
                    // bulge had a part along it. Otherwise the side defaults to +1 and the height
                    // scales with chord length: bulge 2 on an old chord of 10 and a new chord of
                    // 15 gives 3.
                    bool hasSign = Across(baseV, legV) && Math.Abs(proj) > 1e-6;
                    int sign = hasSign ? Math.Sign(proj) : 1;
                    double height = hasSign ? bulgeV.GetLength()
                        : bulgeV.GetLength() * chordV.GetLength() / Math.Max(baseV.GetLength(), 1e-6);
                    // Left-hand perpendicular of the chord, turned over when needed so its side of
                    // the new facing matches sign.
                    XYZ bendDir = new XYZ(-chordV.Y, chordV.X, 0).Normalize();
                    if (Math.Sign(bendDir.DotProduct(newLegV.Normalize())) != sign) bendDir = -bendDir;
                    XYZ mid = (path[0] + path[2]) * 0.5;
                    // The middle vertex keeps its own Z; only X and Y are bent.
                    path[1] = new XYZ(mid.X, mid.Y, path[1].Z) + bendDir * height;
                }
            }

            var pts = new List<XYZ> { path[0] };
            // Interior points that coincide in plan with the last kept point or with the end point
            // are dropped. Both ends are always kept.
            for (int i = 1; i < path.Count - 1; i++)
                if (!SamePlan(path[i], pts[pts.Count - 1]) && !SamePlan(path[i], path[path.Count - 1]))
                    pts.Add(path[i]);
            pts.Add(path[path.Count - 1]);

            // The connectors are passed in path order: cn belongs to pts[0] and cf to the last
            // point.
            Connector cn = w.OldAtStart ? near : far, cf = w.OldAtStart ? far : near;
            bool drewDirect = true; // Wire.Create vs. a new arc between the ends
            Wire nw = null;
            string createFailure = null;
            // The first failure message is kept so it can be reported if the fallback also fails.
            try { nw = Wire.Create(doc, w.TypeId, w.ViewId, w.WiringType, pts, cn, cf); }
            catch (Exception e) { createFailure = e.Message; }
            if (nw == null)
            {
                // Revit refused the kept shape: draw a plain arc between the ends.
                XYZ a = pts[0], b = pts[pts.Count - 1];
                XYZ cv = new XYZ(b.X - a.X, b.Y - a.Y, 0);
                var fallback = new List<XYZ> { a };
                // The fallback bulges 15% of the chord length to the left of a→b. A zero-length
                // chord gets just the two ends.
                if (cv.GetLength() > 1e-6)
                {
                    XYZ perp = cv.Normalize();
                    fallback.Add((a + b) * 0.5 + new XYZ(-perp.Y, perp.X, 0) * (cv.GetLength() * 0.15));
                }
                fallback.Add(b);
                try { nw = Wire.Create(doc, w.TypeId, w.ViewId, w.WiringType, fallback, cn, cf); drewDirect = nw == null; }
                catch (Exception e) { lost.Add(WireLost(w, (createFailure ?? e.Message))); return; }
            }

            var ok = new JObject
            {
                ["oldWireId"] = w.Id,
                ["newWireId"] = nw.Id.GetIdValue(),
                ["viewId"] = w.ViewId.GetIdValue(),
            };
            if (!drewDirect)
                ok["note"] = "The original path no longer fit, so the wire was redrawn as a plain arc between its ends.";

            // The new wire takes over the old wire's parameters, storage,
            // references and graphics in its view.
            var old = doc.GetElement(w.Id.MakeElementId());
            if (old != null)
            {
                var wn = new List<string>();
                // The host offset is never carried to a wire.
                int wp = CopyParameters(old, nw, false, wn);
                if (wp > 0) ok["parameters"] = wp;
                if (wn.Count > 0) lost.Add(new JObject
                {
                    ["kind"] = "wireParameters", ["id"] = w.Id, ["newWireId"] = nw.Id.GetIdValue(),
                    ["detail"] = "Some of the wire's parameters could not be copied to the new wire: " +
                        string.Join("; ", wn.Take(10)) + ". Set them with set_parameter.",
                });
                int we = CopyEntities(old, nw, lost, refs);
                if (we > 0) ok["extensibleStorage"] = we;

                // Anything that referred to the old wire is pointed at the new one.
                var rp = refs.Repoint(old.Id, nw.Id, lost);
                if (rp.Value<int>("elements") > 0 || rp.Value<int>("selectionSets") > 0)
                    ok["referencesRepointed"] = rp;

                if (CopyViewGraphics(doc, old.Id, nw, w.ViewId, out string wb))
                    ok["viewGraphics"] = true;

                // wb can be set even when some graphics were copied, so the partial loss is
                // reported on its own.
                if (wb != null) lost.Add(new JObject
                {
                    ["kind"] = "wireGraphics", ["id"] = w.Id,
                    ["viewId"] = w.ViewId.GetIdValue(),
                    ["detail"] = "The wire's graphics in its view were not all carried over (" + wb +
                        "); set them in Revit (right-click > Override Graphics in View).",
                });
            }

            // The old wire's conductor counts go along with the new wire.
            var post = new WirePost { WireId = nw.Id, OldWireId = w.Id, Mark = w.Mark };
            if (old != null)
            {
                // Only integer-stored counts are recorded. A count the old wire lacks is skipped.
                foreach (BuiltInParameter bip in ConductorCounts)
                {
                    try
                    {
                        Parameter cp = old.get_Parameter(bip);
                        if (cp != null && cp.StorageType == StorageType.Integer) post.Counts[bip] = cp.AsInteger();
                    }
                    catch { /* not on this wire */ }
                }
            }
            posts.Add(post);

            // The wire's tags are re-made at the same place relative to the wire.
            XYZ oldAnchor = Average(w.Vertices), newAnchor = Average(pts);
            // While the far end is still to be rehosted, tags shift by the same plan move as the
            // interior points. Otherwise their offset from the old vertex average is reoriented
            // from the old facing to the new one and laid off from the new average.
            Func<XYZ, XYZ> place = farEndPending
                ? (Func<XYZ, XYZ>)(p => p + move)
                : p => newAnchor + Reorient(p - oldAnchor, oldOut, newOut);

            var tagged = new JArray();
            // Keynote tags are not re-made here.
            foreach (TagCap t in w.Tags.Where(x => !x.Keynote))
            {
                if (t.MultiReference) RepointMultiTag(doc, nw, w.Id.MakeElementId(), t, place, tagged, lost);
                else RebuildTag(doc, nw, t, place, tagged, lost);
            }
            if (tagged.Count > 0) ok["tags"] = tagged;

            // An earlier element's rehost in this call already drew this wire:
            // its record now points at the final wire and tags.
            if (drawn != null && drawn.TryGetValue(w.Id, out JObject first))
            {
                first["newWireId"] = nw.Id.GetIdValue();
                first["note"] = "Redrawn once more when the element at its far end was rehosted later in " +
                    "the same call; newWireId is the final wire.";
                foreach (JObject t in (first["tags"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    JObject newer = tagged.OfType<JObject>().FirstOrDefault(
                        nt => nt.Value<long?>("oldTagId") == t.Value<long?>("newTagId"));
                    if (newer != null) t["newTagId"] = newer["newTagId"];
                }
                ok["note"] = (ok["note"] == null ? "" : ok.Value<string>("note") + " ") +
                    "oldWireId is the wire an earlier element's rehost in this call drew, not the original.";
            }
            // Stored under the new id so a later redraw of this same wire finds this record.
            if (drawn != null) drawn[nw.Id.GetIdValue()] = ok;

            output.Add(ok);
        }

        private static void RebuildConnection(Document doc, FamilyInstance fresh, ConnCap c,
            JArray output, JArray lost)
        {
            Connector mine = ConnectorById(fresh, c.ConnectorId);
            var partner = doc.GetElement(c.PartnerId.MakeElementId());
            Connector theirs = partner == null ? null : ConnectorById(partner, c.PartnerConnectorId);
            // The new element's connector is checked first, so its absence is what gets reported
            // when both are missing.
            if (mine == null) { lost.Add(Lost(c, $"the new element has no connector {c.ConnectorId}")); return; }
            if (theirs == null) { lost.Add(Lost(c, "its connector is gone")); return; }
            try
            {
                // Already connected (the partner was rehosted first): nothing to do.
                foreach (Connector r in mine.AllRefs)
                    if (r.Owner.Id.GetIdValue() == c.PartnerId)
                    {
                        output.Add(new JObject { ["partnerId"] = c.PartnerId, ["connectorId"] = c.ConnectorId, ["how"] = "already connected" });
                        return;
                    }

                string how = "connected";
                // Connectors within 1e-4 internal length units are treated as coincident and
                // connected directly.
                if (theirs.Origin.DistanceTo(mine.Origin) > 1e-4)
                {
                    // Only a run other than a wire can have its end moved to the
                    // new connector.
                    if (!(partner is MEPCurve cur) || partner is Wire)
                    {
                        lost.Add(Lost(c, $"it is a {partner.Category?.Name ?? partner.GetType().Name}, " +
                            $"which cannot be stretched the " +
                            $"{McpUnits.Inv(McpGeom.Len(theirs.Origin.DistanceTo(mine.Origin)))} {McpUnits.LengthSymbol} " +
                            $"to the new position"));
                        return;
                    }
                    MepCurveShared.MoveEnd(cur, c.Domain, theirs, mine.Origin);
                    // The move takes effect only after regeneration. Both connectors are looked up
                    // again because the earlier objects describe the old geometry.
                    doc.Regenerate();
                    theirs = ConnectorById(cur, c.PartnerConnectorId);
                    mine = ConnectorById(fresh, c.ConnectorId); // refetched after the regeneration
                    how = "end moved and connected";
                }

                theirs.ConnectTo(mine);
                output.Add(new JObject { ["partnerId"] = c.PartnerId, ["connectorId"] = c.ConnectorId, ["how"] = how });
            }
            catch (Exception e)
            {
                // Revit's trailing " Nothing was changed." and final periods are dropped so the
                // message fits inside Lost's parentheses.
                lost.Add(Lost(c, e.Message.Replace(" Nothing was changed.", "").TrimEnd('.')));
            }
        }

        // Tags keep their place relative to where the element was, on the new
        // element.
        private static void RebuildTag(Document doc, Element fresh, TagCap t,
            Func<XYZ, XYZ> place, JArray output, JArray lost)
        {
            try
            {
                // Fallback head position: the point location, or the midpoint of a location curve.
                // It is used only when no head was captured.
                XYZ a = (fresh.Location as LocationPoint)?.Point
                    ?? (fresh.Location as LocationCurve)?.Curve?.Evaluate(0.5, true);
                XYZ head = t.Head != null ? place(t.Head) : a;
                IndependentTag nt = IndependentTag.Create(doc, t.TypeId, t.ViewId,
                    new Reference(fresh), t.HasLeader, t.Orientation, head);
                if (t.HasLeader)
                {
                    try { nt.LeaderEndCondition = t.EndCondition; } catch { }
                    // The leader's points are set on the reference the new tag holds.
                    Reference r = nt.GetTaggedReferences().FirstOrDefault();
                    if (r != null)
                    {
                        try { if (t.Elbow != null) nt.SetLeaderElbow(r, place(t.Elbow)); } catch { }
                        // The leader end is placed only for a free end condition. An attached end
                        // follows the element.
                        try { if (t.End != null && t.EndCondition == LeaderEndCondition.Free) nt.SetLeaderEnd(r, place(t.End)); } catch { }
                    }
                }
                // Orientation and head are set once more after creation.
                try { if (nt.TagOrientation != t.Orientation) nt.TagOrientation = t.Orientation; } catch { }
                // The head is written after the leader points so the captured position is the one
                // that stays.
                try { nt.TagHeadPosition = head; } catch { }
                var ok = new JObject { ["oldTagId"] = t.Id, ["newTagId"] = nt.Id.GetIdValue(), ["viewId"] = t.ViewId.GetIdValue() };
                var old = doc.GetElement(t.Id.MakeElementId());
                if (old != null)
                {
                    var tn = new List<string>();
                    int tp = CopyParameters(old, nt, false, tn);
                    if (tp > 0) ok["parameters"] = tp;
                    bool graphicsCopied = CopyViewGraphics(doc, old.Id, nt, t.ViewId, out string tb);
                    if (graphicsCopied) ok["viewGraphics"] = true;

                    // A pinned tag stays pinned.
                    try { if (old.Pinned) nt.Pinned = true; }
                    catch { }

                    // One entry carries up to ten parameter failures plus any graphics shortfall.
                    if (tn.Count > 0 || tb != null) lost.Add(new JObject
                    {
                        ["kind"] = "tagSettings", ["id"] = t.Id, ["newTagId"] = nt.Id.GetIdValue(),
                        ["viewId"] = t.ViewId.GetIdValue(), ["viewName"] = t.ViewName,
                        ["detail"] = "The tag was re-made, but not everything set on the old tag came across: " +
                            string.Join("; ", tn.Take(10).Concat(tb == null ? Enumerable.Empty<string>() : new[] { tb })) +
                            ". Check the tag in this view.",
                    });
                }
                output.Add(ok);
            }
            catch (Exception e)
            {
                lost.Add(new JObject { ["kind"] = "tag", ["id"] = t.Id, ["viewId"] = t.ViewId.GetIdValue(),
                    ["viewName"] = t.ViewName,
                    ["detail"] = $"The tag could not be re-placed ({e.Message}); the new element may not be visible in this view. Tag it with annotate op tag." });
            }
        }

        // Whether the new element has to be flipped to face the way the old one
        // did. Where the element is not face-based, the direction it faces is
        // compared with the old facing; otherwise, or when that cannot be told,
        // the facing-flipped flags are compared.
        private static bool WantFacingFlip(Plan p, FamilyInstance fresh)
        {
            // The direction test is used only for elements that are not face-based and have a
            // captured facing.
            if (!p.FaceBased && p.OldOut != null)
            {
                try
                {
                    XYZ actual = fresh.FacingOrientation;
                    XYZ loc = (fresh.Location as LocationPoint)?.Point;
                    if (actual != null && loc != null)
                    {
                        XYZ target = loc + new XYZ(p.OldOut.X, p.OldOut.Y, 0).Normalize();
                        XYZ toTarget = new XYZ(target.X - loc.X, target.Y - loc.Y, 0);
                        // This is the dot product of the flat old facing and the flat new facing.
                        // A negative value means the new element faces the other way. Near zero,
                        // with the facings perpendicular, the flags decide instead.
                        double align = toTarget.DotProduct(new XYZ(actual.X, actual.Y, 0));
                        if (Math.Abs(align) > 1e-3) return align < 0;
                    }
                }
                catch { /* fall through to the bit comparison */ }
            }
            // Flip only when the new facing-flipped flag differs from the captured one.
            return fresh.FacingFlipped != p.FacingFlipped;
        }

        // Which way an element faces: the normal of its work plane for a
        // work-plane-based family, otherwise its facing orientation.
        private static XYZ OutOf(FamilyInstance fi)
        {
            try
            {
                // For work-plane-based families the transform's Z axis is the work-plane normal.
                return fi.Symbol.Family.FamilyPlacementType == FamilyPlacementType.WorkPlaneBased
                    ? fi.GetTotalTransform().BasisZ
                    : fi.FacingOrientation;
            }
            catch { return null; }
        }

        // Reflects an offset in plan about the bisector of oldOut and newOut, so
        // that what pointed along oldOut points along newOut. Z is kept; at
        // oldOut == newOut, or with a missing direction, the offset is returned
        // unchanged.
        private static XYZ Reorient(XYZ offset, XYZ oldOut, XYZ newOut)
        {
            if (offset == null || oldOut == null || newOut == null) return offset;
            var a = new XYZ(oldOut.X, oldOut.Y, 0);
            var b = new XYZ(newOut.X, newOut.Y, 0);
            if (a.GetLength() < 1e-6 || b.GetLength() < 1e-6) return offset;
            a = a.Normalize(); b = b.Normalize();
            if (a.DistanceTo(b) < 1e-9) return offset;
            // n is the unit bisector. Opposite directions sum to about zero, so the perpendicular
            // of a is used, which still maps a onto -a, that is onto b.
            XYZ normal = a + b;
            XYZ n = normal.GetLength() > 1e-6 ? normal.Normalize() : new XYZ(-a.Y, a.X, 0);
            var v = new XYZ(offset.X, offset.Y, 0);
            // Reflection about n: r = 2(v·n)n − v. For example, a = (1,0) and b = (0,1) give n ≈
            // (0.707,0.707), and v = (1,0) becomes (0,1).
            XYZ r = n * (2 * v.DotProduct(n)) - v;
            return new XYZ(r.X, r.Y, offset.Z);
        }
    }
}
