/*
 * Carries state from a deleted element over to its rebuilt replacement: wire conductor counts,
 * per-view graphic overrides and hidden state, electrical circuit paths, the base equipment
 * connector of piping and mechanical systems, multi-reference tags and linear dimensions. The
 * capture methods (CapturePath, CaptureDimensions) read from the doc while the old circuit or
 * element still resolves, and the matching restore methods (RestorePath, RebuildDimension) work
 * against the new element afterwards. Each restore that edits the model runs in its own
 * SubTransaction, so a failure undoes only that step. Results go into caller-supplied JArrays:
 * output for what was restored and lost for what was not, where every lost entry has a kind, an id
 * and a detail text.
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

namespace ZallaNix.MCP.Tools
{
    internal static partial class RehostElementsTool
    {
        /// <summary>Re-apply the original wire's conductor counts, keyed by built-in parameter, to the redrawn wire.</summary>
        private static void SetWireCounts(Document doc, WirePost wp)
        {
            // If the new wire id no longer resolves, nothing is set.
            Element wire = doc.GetElement(wp.WireId);
            if (wire == null) return;
            // Each count is tried on its own, so one count that fails does not stop the others
            // from being applied.
            foreach (var kv in wp.Counts)
            {
                try
                {
                    Parameter np = wire.get_Parameter(kv.Key);
                    // A count is written only when the parameter exists, is writable and differs
                    // from the captured value. For example, a captured 2 against a current 3 calls
                    // Set(2), while a current 2 is left alone.
                    if (np != null && !np.IsReadOnly && np.AsInteger() != kv.Value) np.Set(kv.Value);
                }
                catch { /* count not settable with this value – left as Revit computed it */ }
            }
        }

        /// <summary>Check that a redrawn wire's conductor counts match the original's. A count that doesn't match is
        /// reported so the caller can re-set it with set_parameter.</summary>
        private static void CheckWireCounts(Document doc, WirePost wp, JArray lost)
        {
            Element wire = doc.GetElement(wp.WireId);
            // A missing wire or an empty capture produces no report at all.
            if (wire == null || wp.Counts.Count == 0) return;
            var probs = new List<string>();
            foreach (var kv in wp.Counts)
            {
                int? now = null;
                // now stays null when the parameter is missing or the read throws, and null never
                // equals the captured value, so such a count is reported with "?".
                try { now = wire.get_Parameter(kv.Key)?.AsInteger(); } catch { }
                // The label uses the parameter's definition name and falls back to the enum name.
                // A count read as 3 where 2 was captured becomes that name followed by "3 (was
                // 2)". The number is formatted with the invariant culture.
                if (now != kv.Value) probs.Add($"{FieldEngine.SafeStr(() => wire.get_Parameter(kv.Key)?.Definition?.Name) ?? kv.Key.ToString()} {now?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?"} (was {kv.Value})");
            }
            // All mismatches on one wire go into a single lost entry, keyed by the old wire id and
            // carrying the new id alongside.
            if (probs.Count > 0) lost.Add(new JObject
            {
                ["kind"] = "wireConductors", ["id"] = wp.OldWireId, ["newWireId"] = wp.WireId.GetIdValue(),
                ["detail"] = "The redrawn wire's conductor counts did not all come back: " + string.Join(", ", probs) + ". Set them with set_parameter (Hot / Neutral / Ground Conductors)."
            });
        }

        /// <summary>Reproduce per-view graphic overrides and per-view hidden state on the new element. Returns whether
        /// anything was copied; why collects what could not be.</summary>
        private static bool CopyViewGraphics(Document doc, ElementId oldId, Element to, ElementId viewId, out string why)
        {
            why = null;
            // A null or invalid view id, or an id that is not a View, means there is nothing to
            // copy: the method returns false and why stays null.
            View v = viewId != null && viewId != ElementId.InvalidElementId ? doc.GetElement(viewId) as View : null;
            if (v == null) return false;
            bool ok = false;
            var notes = new List<string>();
            // Graphic overrides (colour, halftone, visibility…) are per-view API settings, not parameters.
            try
            {
                // Overrides are copied only when the view accepts them and IsDefault rejects the
                // old element's settings, so an element with no override gets no
                // SetElementOverrides call.
                if (v.AreGraphicsOverridesAllowed())
                {
                    OverrideGraphicSettings os = v.GetElementOverrides(oldId);
                    if (!IsDefault(os)) { v.SetElementOverrides(to.Id, os); ok = true; }
                }
            }
            catch (Exception ex) { notes.Add("overrides (" + ex.Message + ")"); }
            // Hidden state is per view as well (Element.IsHidden(view) / View.HideElements), independent of the
            // element's Visible parameter.
            try
            {
                // If the old element no longer resolves, the hidden-state step is skipped without
                // any note.
                var old = doc.GetElement(oldId);
                if (old != null && old.IsHidden(v))
                {
                    // CanBeHidden is checked first. When it fails, a note is added instead of a
                    // call that would throw.
                    if (to.CanBeHidden(v)) { v.HideElements(new List<ElementId> { to.Id }); ok = true; }
                    else notes.Add("hidden in view (the new one cannot be hidden there)");
                }
            }
            catch (Exception ex) { notes.Add("hidden state (" + ex.Message + ")"); }
            // Notes are gathered even when ok is true, so a partial copy returns true together
            // with a non-null why.
            if (notes.Count > 0) why = string.Join("; ", notes);
            return ok;
        }

        /// <summary>
        /// Takes a snapshot of the circuit's path mode and offset, and of the path points only for
        /// Custom mode. It returns null when the id is not an ElectricalSystem or any read throws,
        /// so the caller never gets a partial capture.
        /// </summary>
        private static PathCap CapturePath(Document doc, ElementId circuitId)
        {
            var es = doc.GetElement(circuitId) as ElectricalSystem;
            if (es == null) return null;
            try
            {
                var pc = new PathCap { CircuitId = circuitId, Mode = es.CircuitPathMode, Offset = es.PathOffset };
                if (pc.Mode == ElectricalCircuitPathMode.Custom) pc.Path = es.GetCircuitPath()?.ToList();
                return pc;
            }
            catch { return null; }
        }

        /// <summary>Re-apply a captured circuit path mode, custom path (moved with the device's connectors) and
        /// offset; only what differs from the current circuit is set.</summary>
        private static void RestorePath(Document doc, FamilyInstance fresh, PathCap pc,
            Dictionary<int, XYZ> oldConnectors, JArray output, JArray lost)
        {
            var es = doc.GetElement(pc.CircuitId) as ElectricalSystem;
            // A circuit that is gone or invalidated is skipped silently, with no lost entry.
            if (es == null || !es.IsValidObject) return;
            // The circuit name is read before anything changes. It labels both the output entry
            // and the loss entries.
            string number = FieldEngine.SafeStr(() => es.Name);
            using (var sub = new SubTransaction(doc))
            {
                sub.Start();
                try
                {
                    bool changed = false;
                    // A custom path with fewer than two points is not re-applied. In that case
                    // only the mode and offset branches below run.
                    if (pc.Mode == ElectricalCircuitPathMode.Custom && pc.Path != null && pc.Path.Count >= 2)
                    {
                        var newConnectors = new Dictionary<int, XYZ>();
                        try
                        {
                            // Maps each electrical connector id of the new instance to its origin.
                            // A missing MEPModel or ConnectorManager gives an empty map, and then
                            // no path point is moved.
                            foreach (Connector c in fresh.MEPModel?.ConnectorManager?.Connectors ?? new ConnectorSet())
                                if (c.Domain == Domain.DomainElectrical) newConnectors[c.Id] = c.Origin;
                        }
                        catch { }
                        // A path point within 1e-6 of an old connector's origin is swapped for the
                        // origin of the new connector with the same id. For example, a point at
                        // old connector 1's (10,0,0) becomes (12,0,0) when new connector 1 sits
                        // there. Points that match no connector, or whose connector id is missing
                        // on the new element, stay as they are.
                        var shifted = pc.Path.Select(p =>
                        {
                            foreach (var kv in oldConnectors) if (kv.Value != null && p.DistanceTo(kv.Value) < 1e-6) return newConnectors.TryGetValue(kv.Key, out XYZ n) ? n : p;
                            return p;
                        }).ToList();
                        List<XYZ> cur = null;
                        // The current path is read only when the circuit is already Custom.
                        // Otherwise cur stays null and the shifted path is always applied.
                        try { if (es.CircuitPathMode == ElectricalCircuitPathMode.Custom) cur = es.GetCircuitPath()?.ToList(); } catch { }
                        // The paths count as the same only if they have the same number of points
                        // and each pair is within 1e-6.
                        bool same = cur != null && cur.Count == shifted.Count && cur.Zip(shifted, (a, b) => a.DistanceTo(b) < 1e-6).All(x => x);
                        if (!same)
                        {
                            // When the shifted path is invalid, the whole sub is rolled back and
                            // the method returns early, so the offset is not restored either.
                            if (!es.IsCircuitPathValid(shifted))
                            {
                                sub.RollBack();
                                lost.Add(Loss("the custom path no longer fits the new position"));
                                return;
                            }
                            es.SetCircuitPath(shifted);
                            changed = true;
                        }
                    }
                    else if (es.CircuitPathMode != pc.Mode) { es.CircuitPathMode = pc.Mode; changed = true; }
                    // The offset is compared with a 1e-9 tolerance to avoid rewriting a value that
                    // only differs by rounding.
                    if (Math.Abs(es.PathOffset - pc.Offset) > 1e-9) { es.PathOffset = pc.Offset; changed = true; }
                    sub.Commit();
                    // An output entry is added only when a setting was actually changed. A circuit
                    // that already matched reports nothing.
                    if (changed) output.Add(new JObject
                    {
                        ["circuitId"] = pc.CircuitId.GetIdValue(), ["circuitNumber"] = number, ["mode"] = pc.Mode.ToString()
                    });
                }
                catch (Exception ex)
                {
                    // The rollback is guarded so that a failing rollback does not hide the
                    // original exception message recorded in lost.
                    try { sub.RollBack(); } catch { }
                    lost.Add(Loss(ex.Message));
                }
            }

            // The local function captures pc and number, so every loss entry names the same
            // circuit.
            JObject Loss(string why) => new JObject
            {
                ["kind"] = "circuitPath", ["id"] = pc.CircuitId.GetIdValue(), ["circuitNumber"] = number,
                ["detail"] = why + " - set the circuit path through set_circuit_path."
            };
        }

        /// <summary>Make a connector of the new element the base equipment connector of a piping or mechanical
        /// system; the connector's other connections are restored afterwards. Returns false with the reason when
        /// it doesn't hold.</summary>
        private static bool TrySetBase(Document doc, long systemId, FamilyInstance owner, int connectorId, out string why)
        {
            why = null;
            // The long id is turned back into an ElementId. A deleted system, or one that is not
            // an MEPSystem, fails here.
            var s = doc.GetElement(systemId.MakeElementId()) as MEPSystem;
            if (s == null || !s.IsValidObject) { why = "the system is gone"; return false; }
            PipingSystem ps = s as PipingSystem;
            MechanicalSystem ms = s as MechanicalSystem;
            // Only PipingSystem and MechanicalSystem expose BaseEquipmentConnector here. Any other
            // system type returns false with its type name.
            if (ps == null && ms == null) { why = "a " + s.GetType().Name + " has no settable base equipment"; return false; }
            Connector conn = ConnectorById(owner, connectorId);
            if (conn == null) { why = $"the new element has no connector {connectorId}"; return false; }
            // If the connector is already the base, the method returns true without opening a sub.
            if (Stuck()) return true;

            using (var sub = new SubTransaction(doc))
            {
                sub.Start();
                try
                {
                    // isBase here means the connector already belongs to this system without being
                    // its base, because Stuck failed above.
                    bool isBase = false; try { isBase = conn.MEPSystem != null && conn.MEPSystem.Id == s.Id; } catch { }
                    // Everything else the connector is connected to, remembered so it can be reconnected after the
                    // base assignment.
                    var others = new List<Connector>();
                    if (isBase)
                    {
                        // Collects the connector's real connections: not to its own owner, not to
                        // system connectors, and only End, Curve or Physical connector types.
                        // These are disconnected now and reconnected once the base is set.
                        foreach (Connector o in conn.AllRefs)
                            if (o.Owner != null && o.Owner.Id != owner.Id && !(o.Owner is MEPSystem)
                                && (o.ConnectorType & (ConnectorType.End | ConnectorType.Curve | ConnectorType.Physical)) != 0)
                                others.Add(o);
                        foreach (Connector o in others) conn.DisconnectFrom(o);
                        doc.Regenerate();
                        // The connector is fetched again after each Regenerate, so later checks
                        // read its state as it is after that regenerate.
                        conn = ConnectorById(owner, connectorId);
                        // Still in the system after disconnecting: take the element out of it before setting the base.
                        bool stillBase = false;
                        try { stillBase = conn.MEPSystem != null && conn.MEPSystem.Id == s.Id; } catch { }
                        // If disconnecting did not take the element out of the system, it is
                        // removed explicitly before the base is assigned.
                        if (stillBase) s.Remove(new List<ElementId> { owner.Id });
                        doc.Regenerate();
                        conn = ConnectorById(owner, connectorId);
                    }
                    // Exactly one of ps and ms is non-null here, because of the check above.
                    if (ps != null) ps.BaseEquipmentConnector = conn; else ms.BaseEquipmentConnector = conn;
                    doc.Regenerate();
                    conn = ConnectorById(owner, connectorId);
                    // Reconnects each remembered connection that the base assignment did not
                    // already restore.
                    foreach (Connector o in others) if (!conn.IsConnectedTo(o)) conn.ConnectTo(o);
                    doc.Regenerate();
                    // The sub is committed only when Stuck confirms the assignment held after
                    // regeneration.
                    if (Stuck()) { sub.Commit(); return true; }
                    why = "Revit did not keep it";
                }
                catch (Exception ex) { why = ex.Message; }
                // This is reached both when Revit drops the assignment and after an exception. The
                // rollback also undoes the disconnections and the removal from the system.
                try { sub.RollBack(); } catch { }
                return false;
            }

            // Whether the connector is the system's base after the last regenerate.
            bool Stuck() => conn != null && (conn.Owner as FamilyInstance)?.Id == owner.Id && (ps != null
                ? (conn.PipeSystemType == ps.SystemType
                    && (ps.BaseEquipment?.Id == owner.Id || ps.BaseEquipmentConnector?.Id == conn.Id))
                : (conn.DuctSystemType == ms.SystemType
                    && (ms.BaseEquipment?.Id == owner.Id || ms.BaseEquipmentConnector?.Id == conn.Id)));
        }

        /// <summary>Move a multi-reference tag from the old element to the new one, keeping the tag head in place and
        /// moving the leader elbow and free end with the element.</summary>
        private static void RepointMultiTag(Document doc, Element fresh, ElementId oldId, TagCap t,
            Func<XYZ, XYZ> place, JArray output, JArray lost)
        {
            // A tag that no longer resolves is reported as lost before any sub is opened.
            var tag = doc.GetElement(t.Id.MakeElementId()) as IndependentTag;
            if (tag == null) { lost.Add(Loss("the tag is gone")); return; }
            using (var sub = new SubTransaction(doc))
            {
                sub.Start();
                try
                {
                    // If the tag does not reference the old element, the sub is rolled back and
                    // the method returns with neither an output nor a lost entry.
                    var matching = tag.GetTaggedReferences().Where(r => r.ElementId == oldId).ToList();
                    if (matching.Count == 0) { sub.RollBack(); return; }
                    // Head, elbow and free leader end are read from the first matching reference
                    // before the references change. Each read is guarded, so a missing value
                    // simply leaves that point unrestored.
                    XYZ head = null, elbow = null, end = null;
                    try { head = tag.TagHeadPosition; } catch { }
                    if (tag.HasLeader)
                    {
                        try { if (tag.HasLeaderElbow(matching[0])) elbow = tag.GetLeaderElbow(matching[0]); } catch { }
                        try { if (tag.LeaderEndCondition == LeaderEndCondition.Free) end = tag.GetLeaderEnd(matching[0]); } catch { }
                    }
                    // Adding the new reference before removing the old ones keeps at least one
                    // reference on the tag throughout.
                    tag.AddReferences(new List<Reference> { new Reference(fresh) });
                    tag.RemoveReferences(matching);
                    doc.Regenerate();
                    Reference added = tag.GetTaggedReferences().FirstOrDefault(r => r.ElementId == fresh.Id);
                    // Throwing here sends control to the catch, which rolls back the add and
                    // remove and reports the tag as lost.
                    if (added == null) throw new InvalidOperationException("Revit did not keep the new element on the tag");
                    if (tag.HasLeader)
                    {
                        // The elbow and free end are passed through place so they follow the
                        // element. The head is not moved.
                        try { if (elbow != null) tag.SetLeaderElbow(added, place(elbow)); } catch { }
                        try { if (end != null) tag.SetLeaderEnd(added, place(end)); } catch { }
                    }
                    // The head is set back last, after the leader points, to its position from
                    // before the change.
                    try { if (head != null) tag.TagHeadPosition = head; } catch { }
                    sub.Commit();
                    // The tag keeps its id, so oldTagId and newTagId are the same value.
                    output.Add(new JObject
                    {
                        ["oldTagId"] = t.Id, ["newTagId"] = t.Id, ["viewId"] = t.ViewId.GetIdValue(),
                        ["how"] = "multi-reference tag kept; new element added, old removed"
                    });
                }
                catch (Exception ex) { try { sub.RollBack(); } catch { } lost.Add(Loss(ex.Message)); }
            }

            JObject Loss(string why) => new JObject
            {
                ["kind"] = "tag", ["id"] = t.Id, ["viewId"] = t.ViewId.GetIdValue(), ["detail"] = why
            };
        }

        /// <summary>Capture the dimensions that would be deleted with the old element, found by a probe delete.
        /// Linear dimensions are captured in full for redrawing; the rest are reported as lost.</summary>
        private static List<DimCap> CaptureDimensions(Document doc, Plan p, JArray lost)
        {
            var caps = new List<DimCap>();
            // ProbeDelete lists what deleting the old element would take down, without changing
            // the model. Only the Dimension elements among those ids are used.
            foreach (ElementId did in ProbeDelete(doc, p.OldId))
            {
                Element de = doc.GetElement(did);
                if (!(de is Dimension d)) continue;
                JObject DimLoss(string why) => new JObject
                {
                    ["kind"] = "dimension", ["id"] = did.GetIdValue(), ["viewId"] = d.OwnerViewId.GetIdValue(), ["detail"] = why
                };
                try
                {
                    // Spot dimensions are never captured; each one becomes a lost entry.
                    if (d is SpotDimension) { lost.Add(DimLoss("a spot dimension")); continue; }
                    // Only dimensions of Linear shape whose curve is a bound Line are captured,
                    // since origin and direction are all the rebuild stores of the line.
                    if (d.DimensionShape != DimensionShape.Linear || !(d.Curve is Line dl))
                    { lost.Add(DimLoss($"a {d.DimensionShape} dimension; only linear ones are redrawn")); continue; }
                    var cap = new DimCap
                    {
                        Id = did.GetIdValue(), ViewId = d.OwnerViewId, ViewName = FieldEngine.SafeStr(() => d.View?.Name),
                        TypeId = d.GetTypeId(), Origin = dl.Origin, Direction = dl.Direction
                    };
                    // References are stored as stable-representation strings. RebuildDimension
                    // later swaps the old UniqueId inside them for the new one.
                    foreach (Reference r in d.References) cap.Refs.Add(r.ConvertToStableRepresentation(doc));
                    // Equal is read only for multi-segment dimensions; for a single segment it
                    // stays unset.
                    try { if (d.NumberOfSegments > 1) cap.Equal = d.AreSegmentsEqual; } catch { }
                    // Override/prefix/suffix/above/below for the single dimension or each segment, in order.
                    if (d.NumberOfSegments > 1)
                        foreach (DimensionSegment s in d.Segments) cap.Texts.Add((s.ValueOverride, s.Prefix, s.Suffix, s.Above, s.Below));
                    else cap.Texts.Add((d.ValueOverride, d.Prefix, d.Suffix, d.Above, d.Below));
                    // Texts holds one tuple for a single dimension, or one per segment in segment
                    // order. RebuildDimension relies on that count.
                    caps.Add(cap);
                }
                catch (Exception ex) { lost.Add(DimLoss(ex.Message)); }
            }
            return caps;
        }

        /// <summary>Redraw a captured dimension in its original view against the new element's references. The line
        /// moves with the element unless one of its references belongs to an element still pending a rehost in
        /// this call, in which case it stays on the original line. Text overrides and segment equality are set
        /// again once the new dimension exists.</summary>
        private static void RebuildDimension(Document doc, Plan p, FamilyInstance fresh, DimCap d,
            XYZ oldPoint, XYZ newPoint, XYZ newOut, HashSet<long> pending, JArray output, JArray lost,
            Dictionary<long, JObject> drawn)
        {
            using (var sub = new SubTransaction(doc))
            {
                sub.Start();
                try
                {
                    var refs = new ReferenceArray();
                    foreach (string sr in d.Refs)
                    {
                        // Replacing the UniqueId redirects the references of the old element. If
                        // parsing fails on a string the replace left unchanged, the reference
                        // belonged to some other element, which is then reported as gone.
                        string fr = sr.Replace(p.UniqueId, fresh.UniqueId);
                        Reference r;
                        try { r = Reference.ParseFromStableRepresentation(doc, fr); }
                        catch { throw new InvalidOperationException(fr == sr ? "an element it measures to is gone" : "the matching reference on the new element could not be found"); }
                        refs.Append(r);
                    }
                    // The line stays put when any referenced element id is in pending, that is,
                    // still waiting for its own rehost in this call.
                    bool rehosting = pending != null && d.Refs.Any(sr => pending.Contains(sr.GetElementId()));
                    XYZ anchor = d.Origin;
                    if (!rehosting)
                    {
                        XYZ u = d.Direction.Normalize();
                        // rel keeps only the part of the offset from oldPoint to the dimension
                        // line that is perpendicular to the dimension. For example, origin
                        // (3,2,0), oldPoint (0,0,0) and direction (1,0,0) give (3,2,0) − 3·(1,0,0)
                        // = (0,2,0). That offset is re-oriented from the old facing to the new one
                        // and added to newPoint.
                        XYZ rel = d.Origin - oldPoint; rel -= u * rel.DotProduct(u);
                        anchor = newPoint + Reorient(rel, p.OldOut, newOut);
                    }
                    // The new line is 10 units long, centred on the anchor along the captured
                    // direction. The references determine the witness points.
                    Line line = Line.CreateBound(anchor - d.Direction * 5.0, anchor + d.Direction * 5.0);
                    var view = (View)doc.GetElement(d.ViewId);
                    var ftype = doc.GetElement(d.TypeId) as DimensionType;
                    // When the captured dimension type is gone, the overload without a type is
                    // used.
                    Dimension nd = ftype != null ? doc.Create.NewDimension(view, line, refs, ftype)
                                                 : doc.Create.NewDimension(view, line, refs);
                    if (nd == null) throw new InvalidOperationException("Revit made nothing");
                    doc.Regenerate();
                    // The new dimension is kept only when Aligned holds for every value and at
                    // least one value is above 1e-9. A dimension whose values are all zero throws
                    // below, and the sub is rolled back.
                    bool live = nd.NumberOfSegments > 1
                        ? nd.Segments.Cast<DimensionSegment>().All(s => Aligned(s.Value))
                            && nd.Segments.Cast<DimensionSegment>().Any(s => s.Value is double v && v > 1e-9)
                        : Aligned(nd.Value) && nd.Value is double v0 && v0 > 1e-9;
                    if (!live) throw new InvalidOperationException("its references no longer run across the dimension line, most likely because the element now faces another way");
                    // Text overrides: per segment when the original was split, per dimension otherwise (blank
                    // entries keep the automatic value).
                    if (nd.NumberOfSegments <= 1 && d.Texts.Count == 1)
                    {
                        // A single dimension takes the single captured tuple. Empty strings are
                        // skipped, and each property is set in its own try.
                        var (ov, pre, suf, ab, be) = d.Texts[0];
                        try { if (!string.IsNullOrEmpty(ov)) nd.ValueOverride = ov; } catch { }
                        try { if (!string.IsNullOrEmpty(pre)) nd.Prefix = pre; } catch { }
                        try { if (!string.IsNullOrEmpty(suf)) nd.Suffix = suf; } catch { }
                        try { if (!string.IsNullOrEmpty(ab)) nd.Above = ab; } catch { }
                        try { if (!string.IsNullOrEmpty(be)) nd.Below = be; } catch { }
                    }
                    else if (nd.NumberOfSegments == d.Texts.Count)
                    {
                        // si walks Texts in step with the segments. This branch only runs when
                        // both counts are equal, so the index stays in range.
                        int si = 0;
                        foreach (DimensionSegment s in nd.Segments)
                        {
                            var (ov, pre, suf, ab, be) = d.Texts[si++];
                            try { if (!string.IsNullOrEmpty(ov)) s.ValueOverride = ov; } catch { }
                            try { if (!string.IsNullOrEmpty(pre)) s.Prefix = pre; } catch { }
                            try { if (!string.IsNullOrEmpty(suf)) s.Suffix = suf; } catch { }
                            try { if (!string.IsNullOrEmpty(ab)) s.Above = ab; } catch { }
                            try { if (!string.IsNullOrEmpty(be)) s.Below = be; } catch { }
                        }
                    }
                    // When the segment count matches neither branch above, no text is re-applied,
                    // but equality is still set if it was captured as true.
                    if (d.Equal == true) { try { nd.AreSegmentsEqual = true; } catch { } }
                    sub.Commit();
                    // d.Id is the id the capture found. On a second rehost in the same call, this
                    // is the dimension drawn by the earlier rehost.
                    var entry = new JObject { ["oldDimensionId"] = d.Id, ["newDimensionId"] = nd.Id.GetIdValue(), ["viewId"] = d.ViewId.GetIdValue() };
                    if (drawn != null && drawn.TryGetValue(d.Id, out JObject earlier))
                    {
                        // A rehost earlier in this call already drew this dimension; point that entry at the
                        // final dimension as well.
                        earlier["newDimensionId"] = nd.Id.GetIdValue();
                        earlier["note"] = "Redrawn once more when another element it measures to was rehosted later in the same call; newDimensionId is the final dimension.";
                        entry["note"] = "oldDimensionId is the dimension an earlier element's rehost in this call drew, not the original.";
                    }
                    // The entry is keyed by the new dimension's id, so a later redraw that
                    // captures that dimension can find and update this entry.
                    if (drawn != null) drawn[nd.Id.GetIdValue()] = entry;
                    output.Add(entry);
                }
                catch (Exception ex)
                {
                    try { sub.RollBack(); } catch { }
                    lost.Add(DimLoss(ex.Message));
                }
            }

            JObject DimLoss(string why) => new JObject
            {
                ["kind"] = "dimension", ["id"] = d.Id, ["viewId"] = d.ViewId.GetIdValue(), ["detail"] = why
            };
        }

        /// <summary>The in-plane rotation of an instance, read from its transform axes; null when it can't be read.</summary>
        internal static double? InPlaneAngle(FamilyInstance fi)
        {
            // Any exception while reading the transform gives null instead of an angle.
            try { Transform t = fi.GetTotalTransform(); return InPlaneAngle(t.BasisX, t.BasisZ); }
            catch { return null; }
        }
    }
}
