/*
 * Rehosts family instances by rebuilding them. Capture turns each requested element into a Plan
 * tree: one node per element, with the instances hosted on it as child nodes, each holding what
 * the element carries. It writes anything that blocks the rehost into a shared problems array.
 * RehostOne then works through one tree in two transactions. The first places the replacement and
 * fixes its flips. Between the two, it recurses into the children so they stand on the replacement
 * before their old host goes. The second carries data over, deletes the old element and rebuilds
 * what the deletion removed. The plan's lost list, the pending set, the ReferenceIndex and
 * newHosts are shared across these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// The core of rehost: Capture records what an element carries before anything changes (its placement, tags, wires,
    /// connections, circuits, system base, view graphics, panel, and the elements hosted on it); RehostOne places a new
    /// instance of its type on the new host, carries everything over onto it, deletes the old element and rebuilds what
    /// the deletion took.
    /// </summary>
    internal static partial class RehostElementsTool
    {
        /// <summary>
        /// Fills ConductorCounts with the hot, neutral and ground wire adjustment parameters, in
        /// that order.
        /// </summary>
        static RehostElementsTool()
        {
            ConductorCounts = new[]
            {
                BuiltInParameter.RBS_ELEC_WIRE_HOT_ADJUSTMENT, BuiltInParameter.RBS_ELEC_WIRE_NEUTRAL_ADJUSTMENT,
                BuiltInParameter.RBS_ELEC_WIRE_GROUND_ADJUSTMENT
            };
        }

        /// <summary>
        /// The plan for one element: what it is, where and how it stands, and what it carries. Problems that stop the
        /// rehost go into <paramref name="problems"/> and give null. <paramref name="probed"/> is what deleting it takes
        /// down; elements hosted on it are captured as its children (unless requested themselves: those are roots).
        /// </summary>
        private static Plan Capture(Document doc, ElementId id, HashSet<ElementId> probed, JArray problems,
            HashSet<ElementId> requested, int depth)
        {
            // GetElement gives null for an id that is not in the document; the family-instance
            // test below refuses that case and names the element "gone".
            Element e = doc.GetElement(id);
            // The numeric id that every problem entry and message below is keyed by.
            long old = id.GetIdValue();
            // Stop records the problem through Block and returns null, so the caller skips this
            // element without throwing; at depth 0, Refuse throws instead.
            Plan Stop(string kind, string message)
            {
                Block(kind, message, problems, old);
                return null;
            }
            // A requested element that cannot take a host at all is a wrong request, refused at once.
            Plan Refuse(string kind, string message) => depth > 0 ? Stop(kind, message)
                : throw new McpException(McpErrorCodes.InvalidParams, "Element " + old + ": " + message, new JObject { ["kind"] = kind, ["elementId"] = old });
            // Both a null element and a non-instance fail this test; the message falls back from
            // category name to runtime type name to "gone".
            if (!(e is FamilyInstance fi))
                return Refuse("NotAFamilyInstance", "it is " + (e?.Category?.Name ?? e?.GetType().Name ?? "gone") +
                    ", not a family instance; rehost moves hosted family instances (devices, fixtures, doors ...) between hosts.");
            // A missing symbol or family yields Invalid, which the next test refuses.
            var placement = fi.Symbol?.Family?.FamilyPlacementType ?? FamilyPlacementType.Invalid;
            string label = fi.Symbol?.FamilyName + ": " + fi.Symbol?.Name;
            // Only these two placement types go on: OneLevelBasedHosted takes the
            // wall/floor/ceiling branch of Place, and WorkPlaneBased takes the face branch
            // (FaceBased below).
            if (placement != FamilyPlacementType.OneLevelBasedHosted && placement != FamilyPlacementType.WorkPlaneBased)
                return Refuse("NotHostable", "'" + label + "' is a " + placement + " family, which takes no host; move it with " +
                    "transform_elements op move instead.");
            // depth is 0 for a requested root and grows by one for each hosted level, because the
            // child loop below recurses with depth + 1.
            if (depth > MaxHostDepth)
                return Stop("HostChainTooDeep", "it is hosted more than " + MaxHostDepth + " levels below the element being rehosted.");
            // A null GroupId and InvalidElementId both mean the element is not in a group.
            if (fi.GroupId != null && fi.GroupId != ElementId.InvalidElementId)
                return Stop("InGroup", "it is in group " + fi.GroupId.GetIdValue() + "; ungroup it first.");
            // The checkout status is read only in workshared documents; an element owned by
            // someone else cannot be deleted and replaced.
            if (doc.IsWorkshared && WorksharingUtils.GetCheckoutStatus(doc, id, out string owner) == CheckoutStatus.OwnedByOtherUser)
                return Stop("WorksharedElement", "it is borrowed by " + owner + "; ask them to relinquish it, or reload latest.");
            // probed is the delete probe's result for this id; when the element itself is missing
            // from it, the probe did not remove it, so rehost stops here.
            if (!probed.Contains(id))
                return Stop("RemoveRefused", "Revit refuses to delete it, so it cannot be rebuilt on another host.");

            // lp is null for an instance without a point location; Point is then null, and the
            // place mapping in RehostOne leaves tag and wire points unchanged.
            var lp = fi.Location as LocationPoint;
            // Snapshot of the old instance. WorksetId is read only in workshared documents. Angle
            // and OldOut later turn the new instance and the points that follow it.
            var p = new Plan
            {
                OldId = id, Old = old, UniqueId = fi.UniqueId, OldTransform = fi.GetTotalTransform(),
                HostedOn = fi.Host?.Id.GetIdValue(), SymbolId = fi.GetTypeId(), SymbolLabel = label, Point = lp?.Point,
                LevelId = fi.LevelId, Mark = fi.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString(), Pinned = fi.Pinned,
                WorksetId = doc.IsWorkshared ? fi.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM)?.AsInteger() : null,
                CanFlipHand = fi.CanFlipHand, HandFlipped = fi.HandFlipped, CanFlipFacing = fi.CanFlipFacing,
                FacingFlipped = fi.FacingFlipped, Mirrored = fi.Mirrored,
                FaceBased = placement == FamilyPlacementType.WorkPlaneBased,
                Angle = InPlaneAngle(fi), OldOut = OutOf(fi),
            };
            // The old placement as JSON, returned as oldPlacement in RehostOne's record.
            p.OldPlacement = Describe(fi);
            // Subtree is everything the delete probe takes down besides the element itself: tags,
            // wires, hosted instances and anything else that goes with it.
            p.Subtree.UnionWith(probed.Where(x => x != id));
            // First read of what is attached; RehostOne reads it again just before the rehost.
            CaptureAttached(doc, fi, p);
            // Only electrical equipment gets its panel data (feeds, branch circuits, schedules)
            // captured.
            if (fi.Category?.BuiltInCategory == BuiltInCategory.OST_ElectricalEquipment) CapturePanel(doc, fi, p);

            // Elements hosted on it are rebuilt on its replacement; what else its deletion takes must be something this
            // call rebuilds.
            var covered = new HashSet<ElementId>();
            // Children are instances whose Host is this element and that were not requested
            // themselves; a requested one is a root of its own and is rehosted separately.
            foreach (var cid in p.Subtree)
            {
                if (!(doc.GetElement(cid) is FamilyInstance hosted) || hosted.Host?.Id != id || requested.Contains(cid)) continue;
                // Each child gets its own delete probe, since its own tags and hosted elements go
                // with it.
                var childProbe = ProbeDelete(doc, cid);
                // The child and all it takes down count as covered, even when its capture fails
                // below. Its problem is then reported once, under the child, not again as an
                // unrebuildable dependent of the parent.
                covered.Add(cid);
                covered.UnionWith(childProbe);
                // Recursion; a null child has already put its reason into problems.
                var child = Capture(doc, cid, childProbe, problems, requested, depth + 1);
                if (child == null) continue;
                // A child keeps its offset from its host; CopyParameters receives this flag when
                // it is rehosted.
                child.KeepHostOffset = true;
                p.Children.Add(child);
            }
            // What remains in the subtree is not hosted by a child. The kinds skipped next are
            // rebuilt elsewhere in rehost (tags, dimensions, wires, circuits, panel schedules) or
            // are instances handled as roots or children.
            foreach (var sid in p.Subtree.Where(x => !covered.Contains(x)))
            {
                // An element that is gone by now is skipped.
                Element se = doc.GetElement(sid);
                if (se == null || se is IndependentTag || se is Dimension || se is Wire || se is ElectricalSystem
                    || se is PanelScheduleView || se is PanelScheduleSheetInstance || se is FamilyInstance) continue;
                // A view in the subtree and any other leftover element are both recorded with
                // Block. The plan is still returned; the problems entries are what report them.
                if (se is View v)
                    Block("RehostSubtreeIsView", "deleting it would delete view '" + v.Name + "' (" + sid.GetIdValue() +
                        "), which rehost cannot rebuild.", problems, old);
                else
                    Block("HostingRefExists", "element " + sid.GetIdValue() + " (" + (se.Category?.Name ?? se.GetType().Name) +
                        ") is built on it and would be deleted with it; rehost cannot rebuild it.", problems, old);
            }
            // The plan is returned even when the leftover check above wrote problems for it.
            return p;
        }

        /// <summary>
        /// What is attached to the element now: its tags, wires, connections, circuits, system base and view graphics.
        /// Read again right before its rehost, since an earlier rehost in the same call may have redrawn some of it.
        /// </summary>
        private static void CaptureAttached(Document doc, FamilyInstance fi, Plan p)
        {
            // Tags are found by scanning every IndependentTag in the document (see TagsOf).
            p.Tags = TagsOf(doc, fi.Id);
            // The lists are cleared because this runs twice for the same plan; without it, the
            // second read would append duplicates of the first.
            p.Wires.Clear(); p.Conns.Clear(); p.Circuits.Clear(); p.BaseConns.Clear();
            p.OverrideViews.Clear(); p.HiddenViews.Clear();

            // A wire may show up through more than one connector reference. seenWires keeps one
            // capture per wire, made with the first of the element's connectors that meets it.
            var seenWires = new HashSet<ElementId>();
            foreach (Connector c in ConnectorsOf(fi))
                foreach (Connector r in c.AllRefs)
                {
                    Element partner = r.Owner;
                    // References back to the element itself and to MEP systems are skipped;
                    // circuits and system bases are captured separately below.
                    if (partner == null || partner.Id == fi.Id || partner is MEPSystem) continue;
                    // A wire is captured with its shape and far end and is not counted as a
                    // connection.
                    if (partner is Wire wire)
                    {
                        if (seenWires.Add(wire.Id)) p.Wires.Add(CaptureWire(doc, wire, c));
                        continue;
                    }
                    // Only End, Curve or Physical references count as joins; a reference with none
                    // of these bits set, such as a logical one, is skipped.
                    if ((r.ConnectorType & (ConnectorType.End | ConnectorType.Curve | ConnectorType.Physical)) == 0) continue;
                    // A connection is kept as connector ids plus the partner's id, so
                    // RebuildConnection can find both again after the old element is gone.
                    p.Conns.Add(new ConnCap
                    {
                        ConnectorId = c.Id, PartnerId = partner.Id.GetIdValue(), PartnerConnectorId = r.Id, Domain = c.Domain
                    });
                }

            // Systems the instance is assigned to as panel are set aside, so Circuits keeps only
            // the circuits it is a load on. For a panel with branches 1 and 2 that is fed by
            // feeder F, only F goes into Circuits.
            var fed = fi.MEPModel?.GetAssignedElectricalSystems()?.Select(s => s.Id).ToHashSet() ?? new HashSet<ElementId>();
            foreach (ElectricalSystem es in fi.MEPModel?.GetElectricalSystems() ?? new HashSet<ElectricalSystem>())
                if (!fed.Contains(es.Id)) p.Circuits.Add(es.Id);

            // Every MEPSystem in the document is scanned for one whose base equipment connector
            // belongs to this element. Reading the base inside try treats a throwing read as no
            // base.
            foreach (MEPSystem s in new FilteredElementCollector(doc).OfClass(typeof(MEPSystem)))
            {
                Connector bc = null;
                try { bc = s is PipingSystem ps ? ps.BaseEquipmentConnector : (s as MechanicalSystem)?.BaseEquipmentConnector; }
                catch { /* no base */ }
                if (bc != null && bc.Owner?.Id == fi.Id) p.BaseConns.Add((s.Id.GetIdValue(), bc.Id));
            }

            foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)))
            {
                // View templates are skipped; they show no elements.
                if (v.IsTemplate) continue;
                try
                {
                    // Hidden wins over overrides: a view where the element is hidden is not
                    // checked for overrides, and it still goes to CopyViewGraphics through
                    // HiddenViews.
                    if (fi.IsHidden(v)) p.HiddenViews.Add(v.Id);
                    else if (v.AreGraphicsOverridesAllowed() && !IsDefault(v.GetElementOverrides(fi.Id))) p.OverrideViews.Add(v.Id);
                }
                catch { /* a view that draws no model elements */ }
            }
        }

        /// <summary>
        /// An instance without an MEP model, without a connector manager, or whose connector read
        /// throws gives an empty sequence, so callers need no null checks.
        /// </summary>
        private static IEnumerable<Connector> ConnectorsOf(FamilyInstance fi)
        {
            ConnectorSet set = null;
            try { set = fi.MEPModel?.ConnectorManager?.Connectors; }
            catch { /* no connectors */ }
            return set == null ? Enumerable.Empty<Connector>() : set.Cast<Connector>();
        }

        /// <summary>A wire joined to the element's connector <paramref name="mine"/>: its shape, ends, tags and mark.</summary>
        private static WireCap CaptureWire(Document doc, Wire wire, Connector mine)
        {
            // The vertex list keeps the wire's full path in order, so it can be redrawn with the
            // same shape.
            var w = new WireCap
            {
                Id = wire.Id.GetIdValue(), TypeId = wire.GetTypeId(), ViewId = wire.OwnerViewId, WiringType = wire.WiringType,
                Vertices = Enumerable.Range(0, wire.NumberOfVertices).Select(wire.GetVertex).ToList(),
                OldConnectorId = mine.Id, Tags = TagsOf(doc, wire.Id),
                Mark = wire.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString(),
            };
            // OldAtStart says whether the first vertex touches the element's connector; the far
            // end is then the last vertex, and otherwise the first.
            w.OldAtStart = Touch(w.Vertices[0], mine.Origin);
            XYZ farEnd = w.OldAtStart ? w.Vertices[w.Vertices.Count - 1] : w.Vertices[0];
            // Only wire connectors at the far end are searched. When several non-system owners are
            // found there, the last one read is kept.
            foreach (Connector end in wire.ConnectorManager.Connectors)
            {
                if (!Touch(end.Origin, farEnd)) continue;
                foreach (Connector r in end.AllRefs)
                    if (r.Owner != null && r.Owner.Id != wire.Id && !(r.Owner is MEPSystem))
                    {
                        w.OtherOwnerId = r.Owner.Id.GetIdValue();
                        w.OtherConnectorId = r.Id;
                    }
            }
            return w;
        }

        /// <summary>Every tag of the element: where its head and leader stand, and whether it is a keynote.</summary>
        private static List<TagCap> TagsOf(Document doc, ElementId id)
        {
            // Every IndependentTag in the document is scanned once per call, whatever the view.
            var caps = new List<TagCap>();
            foreach (IndependentTag tag in new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)))
            {
                // Only locally tagged ids are checked; a tag that points only at linked elements
                // never matches.
                var tagged = tag.GetTaggedLocalElementIds();
                if (!tagged.Contains(id)) continue;
                // The reference to this element is needed for the leader elbow and end reads,
                // which are taken per reference; r can be null, and those reads are then skipped.
                Reference r = tag.GetTaggedReferences().FirstOrDefault(x => x.ElementId == id);
                // MultiReference marks a tag that tags more than one local element; RehostOne
                // repoints such a tag instead of rebuilding it.
                var t = new TagCap
                {
                    Id = tag.Id.GetIdValue(), ViewId = tag.OwnerViewId, ViewName = (doc.GetElement(tag.OwnerViewId) as View)?.Name,
                    TypeId = tag.GetTypeId(), Head = tag.TagHeadPosition, Orientation = tag.TagOrientation, HasLeader = tag.HasLeader,
                    EndCondition = tag.LeaderEndCondition, MultiReference = tagged.Count > 1,
                    Keynote = tag.Category?.BuiltInCategory == BuiltInCategory.OST_KeynoteTags,
                };
                // A keynote's text is kept only so the lost entry can name the key; SafeStr guards
                // the read.
                if (t.Keynote) t.KeyValue = FieldEngine.SafeStr(() => tag.TagText);
                if (t.HasLeader && r != null)
                {
                    // Each leader read has its own try, so a failing elbow read does not lose the
                    // free end; what fails stays null.
                    try { if (tag.HasLeaderElbow(r)) t.Elbow = tag.GetLeaderElbow(r); } catch { }
                    try { if (t.EndCondition == LeaderEndCondition.Free) t.End = tag.GetLeaderEnd(r); } catch { }
                }
                caps.Add(t);
            }
            return caps;
        }

        /// <summary>Where an instance stands: its host, level, point and facing.</summary>
        private static JObject Describe(FamilyInstance fi)
        {
            // A missing host or an invalid level is written as JSON null rather than left out, so
            // old and new placements have the same keys.
            var o = new JObject
            {
                ["hostId"] = fi.Host != null ? (JToken)fi.Host.Id.GetIdValue() : JValue.CreateNull(),
                ["hostCategory"] = fi.Host?.Category?.Name,
                ["levelId"] = fi.LevelId != ElementId.InvalidElementId ? (JToken)fi.LevelId.GetIdValue() : JValue.CreateNull(),
            };
            if (fi.Location is LocationPoint lp) o["location"] = McpGeom.Point(lp.Point);
            // The facing is left out when reading it throws.
            try { o["facing"] = McpGeom.Direction(fi.FacingOrientation); } catch { }
            return o;
        }

        /// <summary>
        /// Rehosts one planned element: a new instance of its type on the new host (for a hosted child: on its host's
        /// replacement, <paramref name="createdByUs"/>), the elements hosted on it rehosted onto the new one, its
        /// parameters, stored data, references, view graphics, tags, wires, circuits and panel carried over, the old
        /// element deleted, then its connections, dimensions, circuit paths and system base rebuilt. Returns its
        /// record: old and new ids, placements, what was restored and what was lost.
        /// </summary>
        private static JObject RehostOne(UIDocument uidoc, McpWriteScope scope, Plan p, JObject args, JObject location,
            long? levelId, long? hostElementId, long? hostLinkInstanceId, string hostFaceId, bool createdByUs,
            Dictionary<long, JObject> newHosts, ReferenceIndex index, HashSet<long> pending)
        {
            // The old element can already be gone when an earlier rehost in this call deleted it
            // with its own subtree. The error then refuses with nothing changed for this element.
            Document doc = uidoc.Document;
            var old = doc.GetElement(p.OldId) as FamilyInstance
                ?? throw new McpException(McpErrorCodes.Refused, "Element " + p.Old + " was deleted earlier in this call, with another " +
                    "element being rehosted; nothing was changed. Rehost it on its own.",
                    new JObject { ["kind"] = "RehostedWithAnother", ["elementId"] = p.Old });
            // pending holds the elements still waiting for their rehost in this call. Removing
            // this one first means wires and dimensions that reach it are no longer treated as
            // waiting.
            pending.Remove(p.Old);
            // lost belongs to this plan; every step below appends to it, and it is returned as the
            // record's lost array.
            JArray lost = p.Lost;

            // What is attached now, and the dimensions its deletion takes (a probe, outside any transaction).
            CaptureAttached(doc, old, p);
            var dims = CaptureDimensions(doc, p, lost);
            // Circuits whose path cannot be captured (null) are dropped here.
            var paths = p.Circuits.Select(c => CapturePath(doc, c)).Where(c => c != null).ToList();
            // The old electrical connectors' origins by connector id; RestorePath still needs them
            // after the old element is deleted.
            var oldConnectors = ConnectorsOf(old).Where(c => c.Domain == Domain.DomainElectrical).ToDictionary(c => c.Id, c => c.Origin);

            FamilyInstance fresh;
            var flipped = new JArray();
            // The first transaction only places and flips, and it is committed before anything
            // else, so fresh exists as a host for the children.
            using (var t = new Transaction(doc, "Rehost element " + p.Old))
            {
                t.Start();
                fresh = Place(doc, p, location, levelId, hostElementId, hostLinkInstanceId, hostFaceId);
                // Regenerate so the new instance's flip state and geometry are current before they
                // are compared.
                doc.Regenerate();
                // A flip happens only when both old and new can flip and the states differ;
                // flipped lists just the flips that returned true.
                if (p.CanFlipHand && fresh.CanFlipHand && fresh.HandFlipped != p.HandFlipped && fresh.flipHand()) flipped.Add("hand");
                if (p.CanFlipFacing && fresh.CanFlipFacing && WantFacingFlip(p, fresh) && fresh.flipFacing()) flipped.Add("facing");
                scope.Commit(t, "Rehost element " + p.Old);
            }
            // The new id joins the reference index, so later repoints in this call can see it.
            index.Track(fresh.Id);
            // The record that is returned; newPlacement, restored, lost and the rest are added
            // below.
            var res = new JObject
            {
                ["oldElementId"] = p.Old, ["newElementId"] = fresh.Id.GetIdValue(), ["type"] = p.SymbolLabel,
                ["category"] = fresh.Category?.Name, ["oldPlacement"] = p.OldPlacement,
            };
            // A hosted child: the element it stood on, on whose replacement it now stands.
            if (createdByUs) res["hostedOn"] = p.HostedOn;

            // What stands on it goes onto the new element before the old one (its host) is deleted.
            var children = new JArray();
            // Children go onto fresh before the old host is deleted, because deleting it would
            // take them down. Each child call runs its own two transactions, with the host's
            // replacement as host, no location, level, link or face, and createdByUs true.
            foreach (var child in p.Children)
                children.Add(RehostOne(uidoc, scope, child, args, null, null, fresh.Id.GetIdValue(), null, null, true,
                    newHosts, index, pending));

            // When the new instance has no point location, the old point is used, so points are
            // then only turned, not moved.
            XYZ newPoint = (fresh.Location as LocationPoint)?.Point ?? p.Point;
            XYZ newOut = OutOf(fresh);
            // Maps an old point to its new place: its offset from the old point, turned from
            // OldOut to newOut, added to the new point. For a tag head 2 ft right of the old point
            // with the facing unchanged, the head lands 2 ft right of the new point.
            Func<XYZ, XYZ> place = pt => p.Point == null ? pt : newPoint + Reorient(pt - p.Point, p.OldOut, newOut);
            var restored = new JObject();
            // The second transaction holds every carry-over step, the delete and all rebuilds, and
            // is committed once at the end.
            using (var t = new Transaction(doc, "Rehost element " + p.Old + ": carry over"))
            {
                t.Start();
                var failures = new List<string>();
                // Only the first ten failed parameter names are listed in the lost entry.
                int parameters = CopyParameters(old, fresh, p.KeepHostOffset, failures);
                if (parameters > 0) restored["parameters"] = parameters;
                if (failures.Count > 0) lost.Add(new JObject
                {
                    ["kind"] = "parameters", ["id"] = p.Old,
                    ["detail"] = "Some parameters could not be copied to the new element: " + string.Join("; ", failures.Take(10)) +
                        ". Set them with set_parameter.",
                });
                // The workset is written only when it differs and the parameter is writable; a
                // failure is a warning, not a lost item.
                if (p.WorksetId.HasValue)
                {
                    Parameter ws = fresh.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                    try { if (ws != null && !ws.IsReadOnly && ws.AsInteger() != p.WorksetId.Value) ws.Set(p.WorksetId.Value); }
                    catch { p.Warnings.Add("The new element could not be put on workset " + p.WorksetId.Value + "."); }
                }
                // Stored data is copied; the count goes into restored when above zero.
                int entities = CopyEntities(old, fresh, lost, index);
                if (entities > 0) restored["extensibleStorage"] = entities;
                var graphics = new JArray();
                // Distinct keeps any view from being copied twice.
                foreach (var vid in p.OverrideViews.Concat(p.HiddenViews).Distinct())
                {
                    // A view can be counted as copied and still report why some graphics did not
                    // carry over; the two outcomes are recorded separately.
                    if (CopyViewGraphics(doc, old.Id, fresh, vid, out string why)) graphics.Add(vid.GetIdValue());
                    if (why != null) lost.Add(new JObject
                    {
                        ["kind"] = "viewGraphics", ["id"] = p.Old, ["viewId"] = vid.GetIdValue(),
                        ["detail"] = "The element's graphics in this view were not all carried over (" + why +
                            "); set them in Revit (right-click > Override Graphics in View).",
                    });
                }
                if (graphics.Count > 0) restored["viewGraphics"] = graphics;
                // References to the old id are pointed at the new one; the result goes into
                // restored only when some element or selection set changed.
                var rp = index.Repoint(old.Id, fresh.Id, lost);
                if (rp.Value<int>("elements") > 0 || rp.Value<int>("selectionSets") > 0) restored["referencesRepointed"] = rp;

                // Tags and wires are redrawn while the old ones still stand: their settings are read off them.
                var tags = new JArray();
                foreach (var tag in p.Tags)
                {
                    // A keynote tag always goes to lost; a multi-element tag is repointed so the
                    // other elements keep it; any other tag is redrawn at its mapped position.
                    if (tag.Keynote) lost.Add(KeynoteLost(KeynoteJson(p, tag)));
                    else if (tag.MultiReference) RepointMultiTag(doc, fresh, old.Id, tag, place, tags, lost);
                    else RebuildTag(doc, fresh, tag, place, tags, lost);
                }
                if (tags.Count > 0) restored["tags"] = tags;
                var wires = new JArray();
                var posts = new List<WirePost>();
                foreach (var w in p.Wires)
                {
                    foreach (var k in w.Tags.Where(x => x.Keynote)) lost.Add(KeynoteLost(WireKeynoteJson(p, w, k)));
                    // When the wire's far end is an element still waiting for its rehost,
                    // RebuildWire is told so through farEndPending.
                    bool farEndPending = w.OtherOwnerId.HasValue && pending.Contains(w.OtherOwnerId.Value);
                    // Wire-count work is collected into posts and runs only at the end of this
                    // transaction.
                    RebuildWire(doc, fresh, w, p.OldOut, newOut, farEndPending, wires, lost, newHosts, index, posts);
                }
                if (wires.Count > 0) restored["wires"] = wires;

                // The new element joins its circuits before the old one leaves them.
                var circuits = new JArray();
                // Circuits are joined while the old element is still in them; a circuit that no
                // longer exists is skipped without a lost entry.
                foreach (var cid in p.Circuits)
                {
                    if (!(doc.GetElement(cid) is ElectricalSystem es)) continue;
                    try
                    {
                        var set = new ElementSet();
                        set.Insert(fresh);
                        es.AddToCircuit(set);
                        circuits.Add(new JObject { ["circuitId"] = cid.GetIdValue(), ["circuitNumber"] = es.CircuitNumber });
                    }
                    catch (Exception ex)
                    {
                        // The circuit number is read through SafeStr, since the circuit that just
                        // failed may not give it.
                        lost.Add(new JObject
                        {
                            ["kind"] = "circuit", ["id"] = cid.GetIdValue(), ["circuitNumber"] = FieldEngine.SafeStr(() => es.CircuitNumber),
                            ["detail"] = "The new element could not join the circuit (" + ex.Message + "); add it with edit_circuits.",
                        });
                    }
                }
                if (circuits.Count > 0) restored["circuits"] = circuits;

                // A panel: schedules of the new panel, and the circuits, spares and spaces it fed moved onto it.
                var schedules = new List<(ScheduleCap cap, PanelScheduleView view)>();
                // Panel work runs only when the captured panel feeds something and there are
                // branches or schedules to bring over.
                if (p.Feeds && (p.Branches.Count > 0 || p.Schedules.Count > 0))
                {
                    foreach (var sc in p.Schedules)
                    {
                        // A schedule without a template is made with InvalidElementId as its
                        // template; each failure is reported on its own and the rest go on.
                        try { schedules.Add((sc, PanelScheduleView.CreateInstanceView(doc, sc.TemplateId ?? ElementId.InvalidElementId, fresh.Id))); }
                        catch (Exception ex)
                        {
                            lost.Add(new JObject
                            {
                                ["kind"] = "panelSchedule", ["id"] = sc.Id.GetIdValue(), ["name"] = sc.Name,
                                ["detail"] = "The panel schedule could not be made for the new panel (" + ex.Message + "); create it in Revit.",
                            });
                        }
                    }
                    if (p.Branches.Count > 0)
                    {
                        // MoveBranches needs a schedule view of the new panel. The first one made
                        // is reused; when none exists, a scratch view is made and deleted after
                        // the move.
                        PanelScheduleView slots = schedules.Select(s => s.view).FirstOrDefault();
                        bool scratch = slots == null;
                        if (scratch) slots = PanelScheduleView.CreateInstanceView(doc, fresh.Id);
                        var panel = MoveBranches(doc, fresh, p, slots, lost, p.Warnings, index);
                        int restamped = 0;
                        // Members of each moved branch circuit, other than the old and new panel,
                        // get their panel id restamped from old to new; the count goes into the
                        // panel record.
                        foreach (var b in p.Branches)
                            if (doc.GetElement(b.Id) is ElectricalSystem fedSystem)
                                foreach (Element member in fedSystem.Elements)
                                    if (member.Id != fresh.Id && member.Id != old.Id && RestampPanelId(member, old.Id, fresh.Id)) restamped++;
                        if (restamped > 0) panel["panelIdsRestamped"] = restamped;
                        if (scratch) doc.Delete(slots.Id);
                        restored["panel"] = panel;
                    }
                }

                // The old element goes, with everything Revit takes with it.
                doc.Delete(old.Id);
                // Regenerate so the rebuild steps below see the model without the old element.
                doc.Regenerate();
                if (p.Pinned) fresh.Pinned = true;

                // Schedules are named only now: the old panel's schedule views were left in its
                // subtree and went with the delete above, so their names are free. A name that is
                // still taken stays the one Revit gave.
                if (schedules.Count > 0)
                {
                    var made = new JArray();
                    foreach (var (sc, view) in schedules)
                    {
                        try { view.Name = sc.Name; } catch { /* the name stays Revit's */ }
                        int placed = 0;
                        // Each old sheet placement is placed again at its origin; tagFrom is the
                        // id a failed placement is reported under.
                        foreach (var (sheetId, origin, tagFrom) in sc.Placements)
                        {
                            try
                            {
                                var si = PanelScheduleSheetInstance.Create(doc, view.Id, doc.GetElement(sheetId) as View);
                                si.Origin = origin;
                                placed++;
                            }
                            catch (Exception ex)
                            {
                                lost.Add(new JObject
                                {
                                    ["kind"] = "panelSchedulePlacement", ["id"] = tagFrom, ["sheetId"] = sheetId.GetIdValue(),
                                    ["detail"] = "The schedule could not be placed on its sheet again (" + ex.Message + "); drag it onto the sheet in Revit.",
                                });
                            }
                        }
                        made.Add(new JObject
                        {
                            ["oldScheduleId"] = sc.Id.GetIdValue(), ["newScheduleId"] = view.Id.GetIdValue(), ["name"] = view.Name,
                            ["sheetPlacements"] = placed,
                        });
                    }
                    restored["panelSchedules"] = made;
                }

                var connections = new JArray();
                // Connections are rebuilt after the delete, when the partners' connectors no
                // longer join the old element.
                foreach (var c in p.Conns) RebuildConnection(doc, fresh, c, connections, lost);
                if (connections.Count > 0) restored["connections"] = connections;
                var dimensions = new JArray();
                // Dimensions get the old and new points and the new facing, and use pending and
                // newHosts for references to elements rehosted in this call.
                foreach (var d in dims)
                    RebuildDimension(doc, p, fresh, d, p.Point, newPoint, newOut, pending, dimensions, lost, newHosts);
                if (dimensions.Count > 0) restored["dimensions"] = dimensions;
                var circuitPaths = new JArray();
                // Circuit paths use the old connectors' origins captured before the delete.
                foreach (var pc in paths) RestorePath(doc, fresh, pc, oldConnectors, circuitPaths, lost);
                if (circuitPaths.Count > 0) restored["circuitPaths"] = circuitPaths;
                var bases = new JArray();
                foreach (var (systemId, connectorId) in p.BaseConns)
                {
                    var system = doc.GetElement(systemId.MakeElementId()) as MEPSystem;
                    // && binds tighter than ||: a base counts as kept when the system still exists
                    // and ConnectorExists holds; only otherwise is TrySetBase tried, and its why
                    // is reported when that fails too.
                    if (system != null && ConnectorExists(system, fresh, connectorId) || TrySetBase(doc, systemId, fresh, connectorId, out string why))
                        bases.Add(new JObject { ["systemId"] = systemId, ["connectorId"] = connectorId });
                    else lost.Add(new JObject
                    {
                        ["kind"] = "systemBase", ["id"] = systemId, ["connectorId"] = connectorId,
                        ["detail"] = "The new element is not the system's base equipment (" + why + "); set it with edit_mep_system.",
                    });
                }
                if (bases.Count > 0) restored["systemBase"] = bases;
                // Wire counts are set and then checked last, after the connections and circuits
                // they depend on are back.
                foreach (var post in posts)
                {
                    SetWireCounts(doc, post);
                    CheckWireCounts(doc, post, lost);
                }
                scope.Commit(t, "Rehost element " + p.Old + ": carry over");
            }

            // The new placement is described after the commit, so it shows the final host, level
            // and point.
            res["newPlacement"] = Describe(fresh);
            if (flipped.Count > 0) res["flipped"] = flipped;
            if (p.Mirrored) res["mirrored"] = true;
            res["restored"] = restored;
            if (children.Count > 0) res["hostedChildren"] = children;
            res["lost"] = lost;
            // Warnings is a list of strings, turned into a JArray only when it has entries.
            if (p.Warnings.Count > 0) res["warnings"] = new JArray(p.Warnings.Cast<object>().ToArray());
            return res;
        }

        /// <summary>
        /// A new instance of the plan's type on the new host. A wall-, floor- or ceiling-hosted family goes onto a host
        /// element of this document at its old point (or <paramref name="location"/>); a face- or work-plane-based one
        /// onto the named face, the reference plane, or the face of the host element nearest its point, projected onto
        /// it and turned in that plane as it was turned on the old one.
        /// </summary>
        private static FamilyInstance Place(Document doc, Plan p, JObject location, long? levelId, long? hostElementId,
            long? hostLinkInstanceId, string hostFaceId)
        {
            // A type deleted since capture refuses the rehost for this element.
            var symbol = doc.GetElement(p.SymbolId) as FamilySymbol
                ?? throw new McpException(McpErrorCodes.Refused, "The type of element " + p.Old + " is gone.", new JObject { ["kind"] = "NotAFamilySymbol" });
            // An inactive type must be activated before an instance of it can be placed.
            if (!symbol.IsActive) symbol.Activate();
            // A given location with no Z takes the old point's Z, or 0 when the old element had no
            // point.
            XYZ point = location != null ? ArgParse.ReadPoint(location, "location", defaultZ: p.Point?.Z ?? 0) : p.Point;
            // level is set only from levelId in the face branch; the host branch falls back
            // through the host's and old level below.
            Level level = null;
            if (levelId.HasValue)
                level = doc.GetElement(levelId.Value.MakeElementId()) as Level
                    ?? throw new McpException(McpErrorCodes.InvalidParams, "levelId " + levelId.Value + " is not a level (list_levels).", new JObject { ["kind"] = "NotALevel" });

            // A hosted (non-face) family takes only a host element of this document; a face id or
            // link is refused before anything is created.
            if (!p.FaceBased)
            {
                if (hostFaceId != null || hostLinkInstanceId != null)
                    throw new McpException(McpErrorCodes.InvalidParams, "'" + p.SymbolLabel + "' is hosted by a wall, floor or ceiling of this document: " +
                        "name it with hostElementId alone (not a face, nor an element of a link).", new JObject { ["kind"] = "HostKindMismatch" });
                Element host = HostInDocument(doc, hostElementId.Value);
                // The accepted hosts are walls, floors and ceilings (CeilingAndFloor) and roofs.
                if (!(host is Wall || host is CeilingAndFloor || host is RoofBase))
                    throw new McpException(McpErrorCodes.InvalidParams, "hostElementId " + hostElementId.Value + " is " + (host.Category?.Name ?? host.GetType().Name) +
                        ": '" + p.SymbolLabel + "' hosts on a wall, floor, ceiling or roof.", new JObject { ["kind"] = "HostKindMismatch" });
                // The level comes from levelId first, then the host's level, then the old
                // element's level.
                level = level ?? doc.GetElement(host.LevelId) as Level ?? doc.GetElement(p.LevelId) as Level;
                return doc.Create.NewFamilyInstance(point, symbol, host, level, StructuralType.NonStructural);
            }

            // A face-based family gets a reference, a plane origin and a normal from one of three
            // sources: a faceId, a linked element, or an element or reference plane of this
            // document.
            Reference hostRef;
            XYZ origin, normal;
            if (hostFaceId != null)
            {
                // A string that does not parse as a stable representation is reported as a bad
                // faceId.
                try { hostRef = Reference.ParseFromStableRepresentation(doc, hostFaceId); }
                catch
                {
                    throw new McpException(McpErrorCodes.InvalidParams, "hostFaceId is not a faceId of '" + doc.Title + "' (get_face_references gives them).",
                        new JObject { ["kind"] = "BadFaceId" });
                }
                // FaceOf also gives the plane in this document's coordinates, through the link's
                // transform when the face is linked.
                if (!FaceOf(doc, hostRef, hostFaceId, out origin, out normal))
                    throw new McpException(McpErrorCodes.InvalidParams, "hostFaceId names no planar face: a device hosts on a flat face.", new JObject { ["kind"] = "NotAPlanarFace" });
            }
            else if (hostLinkInstanceId.HasValue)
            {
                var link = doc.GetElement(hostLinkInstanceId.Value.MakeElementId()) as RevitLinkInstance
                    ?? throw new McpException(McpErrorCodes.InvalidParams, "hostLinkInstanceId " + hostLinkInstanceId.Value + " is not a RevitLinkInstance.", new JObject { ["kind"] = "NotALinkInstance" });
                Document linked = link.GetLinkDocument()
                    ?? throw new McpException(McpErrorCodes.Refused, "The link " + hostLinkInstanceId.Value + " is not loaded; reload it first.", new JObject { ["kind"] = "LinkNotLoaded" });
                Element inLink = linked.GetElement(hostElementId.Value.MakeElementId())
                    ?? throw new McpException(McpErrorCodes.InvalidParams, "hostElementId " + hostElementId.Value + " is not an element of link '" + linked.Title + "'.", new JObject { ["kind"] = "HostNotFound" });
                Transform toHost = link.GetTotalTransform();
                // The point is moved into the link's coordinates to find the nearest face there;
                // the face reference is then wrapped as a link reference.
                PlanarFace face = NearestFace(inLink, toHost.Inverse.OfPoint(point))
                    ?? throw new McpException(McpErrorCodes.InvalidParams, "Element " + hostElementId.Value + " of the link has no planar face to host on.", new JObject { ["kind"] = "NoFace" });
                hostRef = face.Reference.CreateLinkReference(link);
                // Origin and normal are brought back into this document's coordinates, and the
                // normal is normalized after the transform.
                origin = toHost.OfPoint(face.Origin); normal = toHost.OfVector(face.FaceNormal).Normalize();
            }
            else
            {
                Element host = HostInDocument(doc, hostElementId.Value);
                // A reference plane hosts directly; its bubble end serves as the plane's origin.
                if (host is ReferencePlane plane)
                {
                    hostRef = plane.GetReference(); origin = plane.BubbleEnd; normal = plane.Normal;
                }
                else
                {
                    // The host's planar face picked for the point by NearestFace.
                    PlanarFace face = NearestFace(host, point)
                        ?? throw new McpException(McpErrorCodes.InvalidParams, "Element " + hostElementId.Value + " has no planar face to host on.", new JObject { ["kind"] = "NoFace" });
                    hostRef = face.Reference; origin = face.Origin; normal = face.FaceNormal;
                }
            }

            // Projects the point onto the host plane with a unit normal. With origin (0,0,0),
            // normal (0,0,1) and point (3,4,2), the dot product is 2 and the point lands at
            // (3,4,0).
            XYZ onPlane = point - normal * (point - origin).DotProduct(normal);
            // The reference direction is the old in-plane angle laid into the new plane; without
            // an angle it is the plane's 0 direction.
            var fi = doc.Create.NewFamilyInstance(hostRef, onPlane, InPlaneDirection(normal, p.Angle ?? 0), symbol);
            // For a face-based instance, level is set only when levelId was given, so the warning
            // can name levelId.
            if (level != null)
            {
                Parameter lp = fi.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM);
                if (lp != null && !lp.IsReadOnly) lp.Set(level.Id);
                else p.Warnings.Add("levelId " + levelId.Value + " was not applied: the instance takes its level from its host.");
            }
            return fi;
        }

        /// <summary>
        /// Looks up a host id in this document and throws HostNotFound when it is absent.
        /// </summary>
        private static Element HostInDocument(Document doc, long hostElementId) =>
            doc.GetElement(hostElementId.MakeElementId())
            ?? throw new McpException(McpErrorCodes.InvalidParams, "hostElementId " + hostElementId + " is not an element of '" + doc.Title + "'.",
                new JObject { ["kind"] = "HostNotFound" });

        /// <summary>The direction at <paramref name="angle"/> in the plane of <paramref name="normal"/>, measured as InPlaneAngle measures it.</summary>
        private static XYZ InPlaneDirection(XYZ normal, double angle)
        {
            // A reference axis in the plane: for a normal not nearly vertical (|Z| < 0.9), Z × n;
            // otherwise X with its normal component removed. The result is rotated by angle toward
            // n × ref0.
            XYZ n = normal.Normalize();
            // For n = (1,0,0), ref0 is Z × X = (0,1,0); at 90° the direction is n × ref0 =
            // (0,0,1). For n = (0,0,1), ref0 is X and 90° gives Y.
            XYZ ref0 = Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(n).Normalize() : (XYZ.BasisX - n * n.X).Normalize();
            return ref0 * Math.Cos(angle) + n.CrossProduct(ref0) * Math.Sin(angle);
        }

        private static IEnumerable<PlanarFace> PlanarFaces(Element e)
        {
            // References must be computed, since only faces with a reference can host an instance.
            var geom = e?.get_Geometry(new Options { ComputeReferences = true });
            if (geom == null) yield break;
            foreach (GeometryObject go in geom)
            {
                // Instance geometry is unwrapped one level; any other geometry object is taken as
                // a solid when it is one, and dropped as null otherwise.
                var solids = go is GeometryInstance gi ? gi.GetInstanceGeometry().OfType<Solid>() : new[] { go as Solid };
                foreach (Solid s in solids.Where(x => x != null))
                    foreach (Face f in s.Faces)
                        if (f is PlanarFace pf && pf.Reference != null) yield return pf;
            }
        }

        /// <summary>The face a point stands over, on the side it faces, nearest first.</summary>
        private static PlanarFace NearestFace(Element host, XYZ point) =>
            PlanarFaces(host)
                .OrderBy(f => f.Project(point) == null ? 1 : 0)
                .ThenBy(f => Aligned((point - f.Origin).DotProduct(f.FaceNormal)) ? 0 : 1)
                .ThenBy(f => Math.Abs((point - f.Origin).DotProduct(f.FaceNormal)))
                .FirstOrDefault();

        /// <summary>The plane of the planar face a faceId names, in this document's coordinates (through its link for a
        /// linked face); false when it names none.</summary>
        private static bool FaceOf(Document doc, Reference faceRef, string faceId, out XYZ origin, out XYZ normal)
        {
            // Both outs are null when no face matches.
            origin = normal = null;
            Element e = doc.GetElement(faceRef.ElementId);
            var link = e as RevitLinkInstance;
            Document linked = link?.GetLinkDocument();
            // For a linked face, every non-type element of the linked document is searched;
            // otherwise only the referenced element is.
            IEnumerable<Element> candidates = linked != null
                ? new FilteredElementCollector(linked).WhereElementIsNotElementType().ToElements()
                : new List<Element> { e };
            foreach (Element c in candidates)
                foreach (PlanarFace f in PlanarFaces(c))
                {
                    string id;
                    // Each face's own stable representation, made a link reference for a linked
                    // face, is compared with the given id; a face that cannot be converted is
                    // skipped.
                    try { id = (link != null ? f.Reference.CreateLinkReference(link) : f.Reference).ConvertToStableRepresentation(doc); }
                    catch { continue; }
                    if (id != faceId) continue;
                    // A local face needs no transform; Identity keeps one code path for both
                    // cases.
                    Transform toHost = link?.GetTotalTransform() ?? Transform.Identity;
                    origin = toHost.OfPoint(f.Origin);
                    normal = toHost.OfVector(f.FaceNormal).Normalize();
                    return true;
                }
            return false;
        }

        /// <summary>
        /// The base lost entry for a keynote tag: element, tag, view and key.
        /// </summary>
        private static JObject KeynoteJson(Plan pl, TagCap k) => new JObject
        {
            ["elementId"] = pl.Old, ["tagId"] = k.Id, ["viewId"] = k.ViewId.GetIdValue(), ["viewName"] = k.ViewName, ["key"] = k.KeyValue,
        };

        /// <summary>
        /// The same entry for a keynote on a wire, with the wire's id added.
        /// </summary>
        private static JObject WireKeynoteJson(Plan pl, WireCap w, TagCap k)
        {
            var j = KeynoteJson(pl, k);
            j["wireId"] = w.Id;
            return j;
        }

        /// <summary>A keynote tag dropped by keynoteTags='drop', as lost[] reports it.</summary>
        private static JObject KeynoteLost(JObject keynote)
        {
            // Fills in the given object and returns it as is; the key is added to the detail only
            // when it is present and not empty.
            keynote["kind"] = "keynoteTag";
            keynote["detail"] = "Revit's API cannot place keynote tags: re-place it with Annotate > Keynote in this view" +
                (keynote["key"] != null && keynote.Value<string>("key") != "" ? " (key " + keynote.Value<string>("key") + ")." : ".");
            return keynote;
        }

        /// <summary>
        /// The lost entry for a wire that could not be redrawn; it names the far-end element when
        /// one was captured, otherwise the free end.
        /// </summary>
        private static JObject WireLost(WireCap w, string why) => new JObject
        {
            ["kind"] = "wire", ["id"] = w.Id, ["viewId"] = w.ViewId.GetIdValue(),
            ["detail"] = "The wire could not be redrawn (" + why + "); draw it again between the element and " +
                (w.OtherOwnerId.HasValue ? "element " + w.OtherOwnerId.Value : "its free end") + " in its view.",
        };

        /// <summary>The element id a stable reference names: the last eight hex digits of its element's UniqueId.</summary>
        private static long GetElementId(this string stableRepresentation)
        {
            // Only the part before the first ':' is read; a null input becomes empty.
            string uid = (stableRepresentation ?? "").Split(':')[0];
            // Everything after the last '-' is parsed as hex. For "a-1F" the id is 31; no dash, or
            // text that is not hex, gives -1.
            int dash = uid.LastIndexOf('-');
            return dash >= 0 && long.TryParse(uid.Substring(dash + 1), System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out long id) ? id : -1;
        }
    }
}
