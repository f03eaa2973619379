using System; using System.Collections.Generic; using System.Linq; using System.Text;
using System.Threading.Tasks; using Autodesk.Revit.DB; using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI; using ZallaNix.PipeSizing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
namespace ZallaNix.MCP.Tools
{
    // Keeps the sizing stand-ins in this model tied to the architect's fixtures in linked models. Each stand-in
    // is stamped (FixtureInfo) with the link and the linked fixture's UniqueId it stands for.
    //  - op place makes a stand-in, of the family and type the fixture mapping tables name, for every linked
    //    fixture that has none yet;
    //  - op adopt links stand-ins that were already placed, by id, without moving them;
    //  - op follow moves (and, when the mapping names another type, retypes) linked stand-ins to their fixture;
    //  - op accept restamps stand-ins against their fixture where they are now;
    //  - op unlink removes the stamp.
    internal static class EditLinkedFixturesTool
    {
        /// <summary>
        /// Resolves the target document, borrows what the op would touch, then routes to the op. An
        /// unknown op is only rejected inside the write scope, after borrowing.
        /// </summary>
        public static Task<JToken> ExecuteAsync(string op, JObject args)
        {
            // Refused before reaching the dispatcher, since every op and Borrow read from args.
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                var locked = Borrow(doc, op, args);
                if ((op == "adopt" || op == "unlink") && locked.Count > 0)
                    throw PipeSizingBorrow.ToolRefusal("Edit linked fixtures op " + op, locked.Values.ToList());
                if (op == "follow") return Follow(uiapp, doc, args, locked);
                return McpWriteScope.Write(uiapp, doc, "Edit linked fixtures", () =>
                {
                    switch (op)
                    {
                        case "place": return Place(doc, args);
                        case "adopt": return Adopt(doc, args);
                        case "accept": return Accept(doc, args, locked);
                        case "unlink": return Unlink(doc, args);
                        default: throw new McpException(McpErrorCodes.InvalidParams, "Unknown op '" + op + "'.");
                    }
                });
            });
        }

        /// <summary>The elements the op would touch that cannot be modified now, keyed by element id: the named
        /// stand-ins (for follow and accept only those that are linked), for follow also the elements joined to
        /// them and their insulation. A held insulation also holds the element it wraps.</summary>
        private static Dictionary<long, PipeSizingBorrow.Locked> Borrow(Document doc, string op, JObject args)
        {
            var ids = new List<long>();
            // Argument errors are swallowed here because each op reads and validates the same args
            // again and reports them properly. Borrow only needs whatever ids it can read.
            try
            {
                // For adopt, non-object entries are dropped by OfType and pairs without a
                // standInId are dropped by the HasValue filter.
                if (op == "adopt" && args["pairs"] is JArray given) ids.AddRange(given.OfType<JObject>().Select(o => o.Value<long?>("standInId")).Where(id => id.HasValue).Select(id => id.Value));
                else if (op == "follow" || op == "accept" || op == "unlink") ids.AddRange(ArgParse.ReadIdList(args["standInIds"]));
            }
            catch (McpException) { }
            // Duplicate ids collapse to one before any element is looked up.
            var elementIds = ids.Distinct().Select(DmExtensions.MakeElementId).ToList();
            if (op == "follow" || op == "accept")
                elementIds = elementIds.Where(id => doc.GetElement(id) is FamilyInstance fi && Linked(fi)).ToList();
            // A follow moves the stand-in's pipes along with it, so they and their insulation count too.
            if (op == "follow")
                foreach (var id in elementIds.ToList())
                    if (doc.GetElement(id) is FamilyInstance fi)
                        foreach (var ownerId in LinkedFixtureShared.Connections(fi).Select(c => c.Item2.Id).Distinct())
                        {
                            elementIds.Add(ownerId);
                            try { elementIds.AddRange(Autodesk.Revit.DB.InsulationLiningBase.GetInsulationIds(doc, ownerId)); } catch { }
                        }
            // Keyed by the numeric id value so later lookups can use the long ids from args and
            // from connections.
            var locked = PipeSizingBorrow.Borrow(doc, elementIds).ToDictionary(l => l.Key.GetIdValue(), l => l.Value);
            // Iterates over a copy because entries are added inside the loop. A held insulation
            // also marks its host as held with the same Locked entry, unless the host is already
            // held on its own, so moving the host is refused too.
            foreach (var held in locked.Values.ToList())
                if (doc.GetElement(DmExtensions.MakeElementId(held.ElementId)) is Autodesk.Revit.DB.InsulationLiningBase insulation
                    && !locked.ContainsKey(insulation.HostElementId.GetIdValue()))
                    locked[insulation.HostElementId.GetIdValue()] = held;
            return locked;
        }

        private static bool Linked(FamilyInstance fi) { try { return LinkedFixtureShared.Read(fi) != null; } catch (McpException) { return true; } }

        /// <summary>
        /// Builds a NotModifiable skip entry that combines the hold's reason with what to do; owner
        /// is added only when it is known.
        /// </summary>
        private static void SkipLocked(JArray skipped, long id, PipeSizingBorrow.Locked locked)
        {
            var entry = new JObject { ["standInId"] = id, ["kind"] = "NotModifiable",
                ["reason"] = "It " + locked.Reason + ". " + PipeSizingBorrow.WhatToDo(new[] { locked }) };
            if (locked.Owner != null) entry["owner"] = locked.Owner;
            skipped.Add(entry);
        }

        private static FamilyInstance RequireStandIn(Document doc, long id)
        {
            if (!(doc.GetElement(DmExtensions.MakeElementId(id)) is FamilyInstance fi) || !(fi.Location is LocationPoint))
                throw new McpException(-32002,
                    $"{id} is not a fixture placed at a point (got {AnnotationShared.Describe(doc, id)}).", new JObject { ["kind"] = "NotAFixture", ["elementId"] = id });
            return fi;
        }

        /// <summary>
        /// An empty list throws. Duplicates are dropped in first-seen order, so [5, 7, 5] becomes
        /// [5, 7].
        /// </summary>
        private static List<long> RequireIds(JObject args, string name)
        {
            var ids = ArgParse.ReadIdList(args[name]);
            if (ids.Count == 0) throw new McpException(McpErrorCodes.InvalidParams, name + " is required: the stand-ins (check_linked_fixtures standIns[].standInId).");
            return ids.Distinct().ToList();
        }

        /// <summary>(link, linked fixture) of every stamped stand-in -> stand-in id: 'already stands for it'.</summary>
        private static Dictionary<(string link, string fixture), long> Claimed(Document doc)
        {
            // Keys use the link instance's UniqueId and the linked fixture's UniqueId, not element
            // ids.
            var claimed = new Dictionary<(string, string), long>();
            foreach (var si in FixtureInfo.LinkedStandIns(doc))
            {
                var d = LinkedFixtureShared.Read(si);
                if (d?.Link?.UniqueId != null && d.LinkedUniqueId != null) claimed[(d.Link.UniqueId, d.LinkedUniqueId)] = si.Id.GetIdValue();
            }
            return claimed;
        }

        private static JObject Place(Document doc, JObject args)
        {
            // The sizing project's fixture mappings decide which stand-in a fixture gets.
            var project = PipeSizingShared.Read(doc);
            // The category filter is used only for the full scan, when no linkedElementIds are
            // given.
            var categories = LinkedFixtureShared.ReadCategories(args);
            var linkInstanceId = args.Value<long?>("linkInstanceId");
            var linkedIds = ArgParse.ReadIdList(args["linkedElementIds"]);
            // Linked element ids only mean something within one link document, so naming fixtures
            // also requires naming their link.
            if (linkedIds.Count > 0 && !linkInstanceId.HasValue)
                throw new McpException(McpErrorCodes.InvalidParams, "linkedElementIds needs linkInstanceId: the link they are in (check_linked_fixtures unmatched[].linkInstanceId).");
            // Without linkInstanceId, every loaded link is scanned.
            var scopes = linkInstanceId.HasValue ? new List<LinkScope> { LinkScope.Open(doc, linkInstanceId) } : LinkScope.AllLoaded(doc);
            var claimed = Claimed(doc);
            // Unstamped stand-ins already in the model; only looked at when no fixtures are named.
            var localFixtures = linkedIds.Count == 0 ? LinkedFixtureShared.UnlinkedInstances(doc) : new List<FamilyInstance>();
            var placed = new JArray();
            var skipped = new JArray();
            foreach (var scope in scopes)
            {
                List<FamilyInstance> pool;
                if (linkedIds.Count > 0)
                {
                    pool = new List<FamilyInstance>();
                    // Each named id that is not a point-placed family instance in this link is
                    // reported as NotALinkedFixture and left out of the pool.
                    foreach (var id in linkedIds)
                        if (scope.Doc.GetElement(DmExtensions.MakeElementId(id)) is FamilyInstance f && f.Location is LocationPoint)
                            pool.Add(f);
                        else SkipLinkedFixture(skipped, id, $"Not a fixture in link {scope.InstanceIdValue}.", "NotALinkedFixture");
                }
                else pool = LinkedFixtureShared.Fixtures(scope.Doc, categories);
                var transform = LinkedFixtureShared.LinkPlacementOf(scope);
                // Ordered by element id so the placed and skipped lists come out in the same order
                // on every run.
                foreach (var linked in pool.OrderBy(f => f.Id.GetIdValue()))
                {
                    var linkedId = linked.Id.GetIdValue();
                    // In a full scan, claimed fixtures are passed over silently, so rerunning
                    // place reports only new work.
                    if (claimed.TryGetValue((scope.Instance.UniqueId, linked.UniqueId), out var has))
                    {
                        // A fixture you named already has one: say so (so you can reach that stand-in) instead of vanishing from the result.
                        if (linkedIds.Count > 0) SkipLinkedFixture(skipped, linkedId, $"Stand-in {has} already stands for it.", "AlreadyHasStandIn");
                        continue;
                    }
                    var fixture = LinkedFixtureShared.Placement(linked);
                    var mapping = LinkedFixtureCheck.MappingFor(project.FixtureMappings, fixture.Family, fixture.Type);
                    if (mapping?.StandIn == null)
                    {
                        if (mapping?.Ignore == true)
                        {
                            if (linkedIds.Count > 0) SkipLinkedFixture(skipped, linkedId, "Its mapping row says ignore.", "Ignored");
                        }
                        else SkipLinkedFixture(skipped, linkedId, $"No mapping row for '{fixture.Family}: {fixture.Type}' (edit_pipe_sizing_tables op set_fixture_mappings).", "Unmapped");
                        continue;
                    }
                    var type = LinkedFixtureShared.FindSymbol(doc, mapping.StandIn.Family, mapping.StandIn.Type);
                    if (type == null) { SkipLinkedFixture(skipped, linkedId, $"Stand-in type '{mapping.StandIn.Family}: {mapping.StandIn.Type}' is not loaded in this project (manage_families op load_file).", "StandInNotLoaded"); continue; }
                    var target = LinkedFixtureCheck.StandInFor(fixture, transform, mapping);
                    // An unstamped stand-in of the mapped family close to the spot was probably placed by hand
                    // for this fixture: placing another one would double it, so adopt is suggested instead.
                    var existing = localFixtures.Where(f => LinkedFixtureCheck.SameName(f.Symbol?.FamilyName, mapping.StandIn.Family))
                        .Select(f => (f, d: ((LocationPoint)f.Location).Point)).Where(x => Math.Abs(x.d.Z - target.Point.Z) <= 4.0)
                        .Select(x => (x.f, dist: Math.Sqrt((x.d.X - target.Point.X) * (x.d.X - target.Point.X) + (x.d.Y - target.Point.Y) * (x.d.Y - target.Point.Y))))
                        .Where(x => x.dist <= 2.0).OrderBy(x => x.dist).FirstOrDefault();
                    if (existing.f != null) { SkipLinkedFixture(skipped, linkedId, $"Stand-in {existing.f.Id.GetIdValue()} ({existing.f.Symbol?.FamilyName}: {existing.f.Symbol?.Name}) has no link and is {Math.Round(existing.dist, 2)} ft from where this one goes: probably placed for it, so op adopt it. To place a second one anyway, name the fixture in linkedElementIds.", "StandInNearby"); continue; }
                    var standIn = LinkedFixtureShared.Place(doc, type, target);
                    FixtureInfo.WriteLinkedFixture(standIn, LinkedFixtureShared.Snapshot(scope, linked, standIn));
                    // Claimed at once, so a later pool entry for the same fixture is caught as
                    // AlreadyHasStandIn.
                    claimed[(scope.Instance.UniqueId, linked.UniqueId)] = standIn.Id.GetIdValue();
                    placed.Add(new JObject
                    {
                        ["standInId"] = standIn.Id.GetIdValue(), ["linkInstanceId"] = scope.InstanceIdValue, ["linkedElementId"] = linkedId,
                        ["linked"] = new JObject { ["family"] = fixture.Family, ["type"] = fixture.Type },
                        ["standIn"] = LinkedFixtureShared.FixtureJson(standIn), ["level"] = ArgParse.ResolveLevelName(doc, standIn),
                        ["point"] = McpGeom.Point(((LocationPoint)standIn.Location).Point)
                    });
                }
            }
            var r = new JObject { ["placedCount"] = placed.Count, ["placed"] = placed };
            if (skipped.Count > 0) r["skipped"] = skipped;
            // Nothing placed and nothing skipped happens when a full scan finds every fixture
            // claimed or ignored, because those cases add no skip entry.
            if (placed.Count == 0 && skipped.Count == 0) r["note"] = "Every architect's fixture already has a stand-in or is ignored (check_linked_fixtures).";
            return r;
        }

        private static JObject Adopt(Document doc, JObject args)
        {
            var pairs = args["pairs"] as JArray;
            if (pairs == null || pairs.Count == 0) throw new McpException(McpErrorCodes.InvalidParams, "pairs is required: [{standInId, linkInstanceId, linkedElementId}] (check_linked_fixtures unmatched[].adoptCandidate).");
            var claimed = Claimed(doc);
            var adopted = new JArray();
            var seen = new HashSet<long>();
            for (int i = 0; i < pairs.Count; i++)
            {
                if (!(pairs[i] is JObject p)) throw new McpException(McpErrorCodes.InvalidParams, $"pairs[{i}] must be an object.");
                var standInId = p.Value<long?>("standInId") ?? throw new McpException(McpErrorCodes.InvalidParams, $"pairs[{i}] needs standInId.");
                var linkInstanceId = p.Value<long?>("linkInstanceId") ?? throw new McpException(McpErrorCodes.InvalidParams, $"pairs[{i}] needs linkInstanceId.");
                var linkedElementId = p.Value<long?>("linkedElementId") ?? throw new McpException(McpErrorCodes.InvalidParams, $"pairs[{i}] needs linkedElementId.");
                if (!seen.Add(standInId)) throw new McpException(McpErrorCodes.InvalidParams, $"Stand-in {standInId} is in pairs twice.");
                var standIn = RequireStandIn(doc, standInId);
                var scope = LinkScope.Open(doc, linkInstanceId);
                if (!(scope.Doc.GetElement(DmExtensions.MakeElementId(linkedElementId)) is FamilyInstance linked) || !(linked.Location is LocationPoint))
                    throw new McpException(-32002, $"pairs[{i}]: {linkedElementId} is not a fixture in link {linkInstanceId}.", new JObject { ["kind"] = "NotALinkedFixture" });
                if (claimed.TryGetValue((scope.Instance.UniqueId, linked.UniqueId), out var other) && other != standInId)
                    throw new McpException(-32003, $"pairs[{i}]: stand-in {other} already stands for linked fixture {linkedElementId}. Unlink it first (op unlink).", new JObject { ["kind"] = "AlreadyHasStandIn", ["standInId"] = other });
                // The previous stamp is read before it is overwritten, so its claim can be dropped
                // below.
                var before = LinkedFixtureShared.Read(standIn);
                FixtureInfo.WriteLinkedFixture(standIn, LinkedFixtureShared.Snapshot(scope, linked, standIn));
                // Relinking leaves the old (link, fixture) key behind, and its stale standInId would claim
                // the fixture forever after: the next adopt would refuse and the next place would place a
                // second stand-in.
                if (before != null) claimed.Remove((before.Link?.UniqueId, before.LinkedUniqueId));
                claimed[(scope.Instance.UniqueId, linked.UniqueId)] = standInId;
                var json = new JObject
                {
                    ["standInId"] = standInId, ["standIn"] = LinkedFixtureShared.FixtureJson(standIn),
                    ["linkInstanceId"] = scope.InstanceIdValue, ["linkedElementId"] = linkedElementId, ["linked"] = LinkedFixtureShared.FixtureJson(linked)
                };
                if (before != null) json["relinked"] = true;
                adopted.Add(json);
            }
            return new JObject
            {
                ["adoptedCount"] = adopted.Count, ["adopted"] = adopted,
                ["note"] = "Linked as they are, without moving: the next check_linked_fixtures compares against the fixture as it is now. op follow then keeps each stand-in where it is relative to its fixture (or where the mapping puts it, when the fixture's type has a mapping row)."
            };
        }

        /// <summary>Moves each stand-in to its fixture, each in its own transaction inside one group: first still
        /// connected to its pipes, and when Revit refuses that, disconnected from them.</summary>
        private static JObject Follow(UIApplication uiapp, Document doc, JObject args, Dictionary<long, PipeSizingBorrow.Locked> locked)
        {
            // An empty standInIds throws here, before any transaction starts.
            var standInIds = RequireIds(args, "standInIds");
            var project = PipeSizingShared.Read(doc);
            var links = LinkedFixtureShared.LoadedLinks(doc);
            var done = new JArray();
            var skipped = new JArray();
            JObject r;
            // Warnings are attached after this scope is disposed, once the group has been
            // assimilated or rolled back.
            var writeScope = new McpWriteScope(uiapp, 1);
            using (writeScope)
            {
            using (var group = new TransactionGroup(doc, "Follow linked fixtures"))
            {
                group.Start();
                try
                {
                    foreach (var id in standInIds)
                    {
                        var standIn = RequireStandIn(doc, id);
                        if (locked.TryGetValue(id, out var blocked)) { SkipLocked(skipped, id, blocked); continue; }
                        // An element joined to the stand-in that cannot be modified would be moved with it.
                        var joined = LinkedFixtureShared.Connections(standIn).Select(c => c.Item2.Id.GetIdValue()).Where(locked.ContainsKey).Distinct().ToList();
                        // The entry names only the first held joined element, but WhatToDo is
                        // given all of them.
                        if (joined.Count > 0)
                        {
                            var first = locked[joined[0]];
                            var entry = new JObject { ["standInId"] = id, ["kind"] = "NotModifiable", ["elementId"] = first.ElementId,
                                ["reason"] = $"{first.Name}, joined to it, {first.Reason}, and moving the stand-in would move it. {PipeSizingBorrow.WhatToDo(joined.Select(j => locked[j]))}" };
                            if (first.Owner != null) entry["owner"] = first.Owner;
                            skipped.Add(entry);
                            continue;
                        }
                        var link = LinkedFixtureShared.Read(standIn);
                        // The skip checks run in order: not linked, link not loaded, linked
                        // fixture gone. The first that applies decides the kind.
                        if (link == null) { SkipStandIn(skipped, id, "Not linked to an architect's fixture (op adopt).", "NotLinked"); continue; }
                        var scope = LinkedFixtureShared.LinkOf(doc, link, links);
                        if (scope == null) { SkipStandIn(skipped, id, $"Its link ({link.Link?.Name}) is gone or not loaded.", "LinkMissing"); continue; }
                        var linked = scope.Doc.GetElement(link.LinkedUniqueId ?? "") as FamilyInstance;
                        if (linked == null || !(linked.Location is LocationPoint)) { SkipStandIn(skipped, id, "The architect's fixture is gone: delete_elements the stand-in, op unlink to keep it, or op adopt to link it to a replacement.", "LinkedFixtureDeleted"); continue; }

                        var fixture = LinkedFixtureShared.Placement(linked);
                        var transform = LinkedFixtureShared.LinkPlacementOf(scope);
                        var mapping = LinkedFixtureCheck.MappingFor(project.FixtureMappings, fixture.Family, fixture.Type);
                        if (mapping?.Ignore == true) { SkipStandIn(skipped, id, $"'{fixture.Family}: {fixture.Type}' is mapped to ignore: delete_elements the stand-in or op unlink.", "Ignored"); continue; }
                        var mapped = mapping?.StandIn != null;
                        FamilySymbol newType = null;
                        if (mapped && (!LinkedFixtureCheck.SameName(mapping.StandIn.Family, standIn.Symbol?.FamilyName)
                            || !LinkedFixtureCheck.SameName(mapping.StandIn.Type, standIn.Symbol?.Name)))
                        {
                            newType = LinkedFixtureShared.FindSymbol(doc, mapping.StandIn.Family, mapping.StandIn.Type);
                            if (newType == null) { SkipStandIn(skipped, id, $"Stand-in type '{mapping.StandIn.Family}: {mapping.StandIn.Type}' is not loaded in this project.", "StandInNotLoaded"); continue; }
                        }
                        var target = LinkedFixtureCheck.StandInFor(fixture, transform, mapped ? mapping : LinkedFixtureCheck.RelativeMapping(link));

                        JObject report = null;
                        // Two attempts, each in a fresh transaction: first with pipes still
                        // connected, then with them disconnected. Because RollBackOnError turns
                        // any error into a rollback, the second attempt starts from the unchanged
                        // model.
                        foreach (var disconnect in new[] { false, true })
                        using (var tx = new Transaction(doc, "Follow linked fixtures"))
                        {
                            var hf = tx.GetFailureHandlingOptions();
                            hf.SetFailuresPreprocessor(new RollBackOnError());
                            hf.SetClearAfterRollback(true);
                            tx.SetFailureHandlingOptions(hf);
                            tx.Start();
                            report = FollowOne(doc, standIn, scope, linked, target, newType, disconnect);
                            report["placedBy"] = mapped ? "mapping" : "relative";
                            // Only a committed transaction keeps the report; after a rollback the
                            // report is cleared and the next attempt runs.
                            if (tx.Commit() == TransactionStatus.Committed) break;
                            report = null;
                        }
                        // report is still null only when both attempts were rolled back.
                        if (report == null) { SkipStandIn(skipped, id, "Revit refused to move it, even disconnected from its pipes.", "RevitRefused"); continue; }
                        done.Add(report);
                    }
                    group.Assimilate();
                }
                catch (McpException) { try { group.RollBack(); } catch { } throw; }
                catch (Exception ex)
                {
                    try { group.RollBack(); } catch { }
                    throw new McpException(-32000, "Follow linked fixtures failed; nothing was changed (rolled back): " + ex.Message, new JObject { ["kind"] = "RevitApiFailed" });
                }
                r = new JObject { ["followedCount"] = done.Count, ["followed"] = done };
                if (skipped.Count > 0) r["skipped"] = skipped;
                if (done.Any(f => f["connectionsBroken"] != null)) r["note"] = "connectionsBroken: pipes that were joined to a stand-in before it moved and are not now (Revit can't drag pipe ends that far). Re-route and reconnect them (connect_runs), then size the run again.";
            }
            }
            writeScope.AttachWarnings(r);
            return r;
        }

        /// <summary>Moves one stand-in to its fixture (or its mapped position), returning what it carried.</summary>
        private static JObject FollowOne(Document doc, FamilyInstance standIn, LinkScope link, FamilyInstance linked, FixturePlacement target, FamilySymbol newType, bool disconnect)
        {
            var report = new JObject { ["standInId"] = standIn.Id.GetIdValue() };
            var fromHere = LinkedFixtureShared.Placement(standIn);
            var fromConnections = LinkedFixtureShared.Connections(standIn);
            if (newType != null)
            {
                // The type is activated if needed before the instance is switched to it.
                if (!newType.IsActive) newType.Activate();
                report["typeBefore"] = LinkedFixtureShared.FixtureJson(standIn);
                standIn.ChangeTypeId(newType.Id);
                doc.Regenerate();   // the new type's connectors are in place before anything moves
            }
            if (disconnect)
            {
                // Only references that belong to the element each connection was recorded against
                // are dropped. A failure to disconnect one of them is ignored.
                foreach (var (connector, other) in fromConnections)
                    foreach (var reference in connector.AllRefs.Cast<Connector>().Where(c => c.Owner?.Id == other.Id).ToList())
                        try { connector.DisconnectFrom(reference); } catch { }
                doc.Regenerate();   // let the disconnect go before the stand-in moves
            }

            var from = ((LocationPoint)standIn.Location).Point;
            var delta = LinkedFixtureShared.X(target.Point) - from;
            if (delta.GetLength() > 1e-9) ElementTransformUtils.MoveElement(doc, standIn.Id, delta);
            // Regenerated before turning, so the rotation works from the moved location.
            doc.Regenerate();
            LinkedFixtureShared.Turn(doc, standIn, target.Rotation);
            var moved = LinkedFixtureShared.Placement(standIn);
            McpUnits.SetNamedLength(report, "movedDistance", fromHere.Point.DistanceTo(moved.Point));
            report["rotationChange"] = Math.Round(LinkedFixtureCheck.AngleDifference(fromHere.Rotation, moved.Rotation), 2);
            // Ending more than 1/12 ft (one inch) from the target gives a warning, not a failure;
            // the transaction still commits.
            if (moved.Point.DistanceTo(target.Point) > 1.0 / 12)
                report["warning"] = "Revit did not put the stand-in all the way to its place (a work-plane-based family can't move off its plane): check it.";
            // Connections are compared as (connector id, other element id). For example, connector
            // 2 joined to element 501 before the move and not after gives {connectorId: 2,
            // wasConnectedTo: 501}.
            var connectionsAfter = new HashSet<(int, long)>(LinkedFixtureShared.Connections(standIn).Select(c => (c.Item1.Id, c.Item2.Id.GetIdValue())));
            var broken = fromConnections.Where(c => !connectionsAfter.Contains((c.Item1.Id, c.Item2.Id.GetIdValue()))).ToList();
            if (broken.Count > 0) report["connectionsBroken"] = new JArray(broken.Select(c =>
            {
                // The connector's Description may throw or be empty; in either case the connector
                // field is left out.
                string desc = null; try { desc = c.Item1.Description; } catch { }
                var e = new JObject { ["connectorId"] = c.Item1.Id, ["wasConnectedTo"] = c.Item2.Id.GetIdValue() };
                if (!string.IsNullOrEmpty(desc)) e["connector"] = desc;
                return e;
            }).ToArray());
            var followed = LinkedFixtureShared.ConnectedIds(standIn);
            if (followed.Count > 0) report["connectedElementIds"] = followed;
            // Restamped after the move, so the stamp matches the new position.
            FixtureInfo.WriteLinkedFixture(standIn, LinkedFixtureShared.Snapshot(link, linked, standIn));
            return report;
        }

        /// <summary>op accept: restamps each named stand-in against its fixture as they are now. Writes the
        /// stamp only: nothing is moved.</summary>
        private static JObject Accept(Document doc, JObject args, Dictionary<long, PipeSizingBorrow.Locked> locked)
        {
            var links = LinkedFixtureShared.LoadedLinks(doc);
            var accepted = new JArray();
            var skipped = new JArray();
            // A non-fixture id throws and ends the request; every other problem is recorded as a
            // skip and the loop goes on.
            foreach (var id in RequireIds(args, "standInIds"))
            {
                var standIn = RequireStandIn(doc, id);
                if (locked.TryGetValue(id, out var blocked)) { SkipLocked(skipped, id, blocked); continue; }
                var link = LinkedFixtureShared.Read(standIn);
                if (link == null) { SkipStandIn(skipped, id, "Not linked to an architect's fixture (op adopt).", "NotLinked"); continue; }
                var scope = LinkedFixtureShared.LinkOf(doc, link, links);
                if (scope == null) { SkipStandIn(skipped, id, $"Its link ({link.Link?.Name}) is gone or not loaded.", "LinkMissing"); continue; }
                var linked = scope.Doc.GetElement(link.LinkedUniqueId ?? "") as FamilyInstance;
                if (linked == null || !(linked.Location is LocationPoint)) { SkipStandIn(skipped, id, "The architect's fixture is gone, so there is nothing to accept: delete_elements the stand-in, or op unlink to keep it.", "LinkedFixtureDeleted"); continue; }
                FixtureInfo.WriteLinkedFixture(standIn, LinkedFixtureShared.Snapshot(scope, linked, standIn));
                accepted.Add(new JObject { ["standInId"] = id, ["linkedElementId"] = linked.Id.GetIdValue() });
            }
            var r = new JObject { ["acceptedCount"] = accepted.Count, ["accepted"] = accepted };
            if (skipped.Count > 0) r["skipped"] = skipped;
            return r;
        }

        private static JObject Unlink(Document doc, JObject args)
        {
            var unlinked = new JArray();
            var notLinked = new JArray();
            foreach (var id in RequireIds(args, "standInIds"))
            {
                var standIn = RequireStandIn(doc, id);
                if (LinkedFixtureShared.Read(standIn) == null) { notLinked.Add(id); continue; }
                FixtureInfo.WriteLinkedFixture(standIn, null);
                unlinked.Add(id);
            }
            var r = new JObject { ["unlinkedCount"] = unlinked.Count, ["unlinked"] = unlinked };
            if (notLinked.Count > 0) r["notLinked"] = notLinked;
            return r;
        }

        /// <summary>
        /// Place uses this entry, keyed by the linked fixture's id.
        /// </summary>
        private static void SkipLinkedFixture(JArray skipped, long id, string reason, string kind)
            => skipped.Add(new JObject { ["linkedElementId"] = id, ["kind"] = kind, ["reason"] = reason });
        private static void SkipStandIn(JArray skipped, long id, string reason, string kind)
            => skipped.Add(new JObject { ["standInId"] = id, ["kind"] = kind, ["reason"] = reason });

        /// <summary>Deletes warnings and rolls the transaction back on any error, so the caller can try again.</summary>
        private sealed class RollBackOnError : IFailuresPreprocessor
        {
            /// <summary>
            /// Warnings are deleted so they don't block the commit. The first message that is not a
            /// warning rolls the whole transaction back, so Commit returns something other than
            /// Committed and Follow tries again or skips.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failures)
            {
                foreach (var f in failures.GetFailureMessages())
                {
                    if (f.GetSeverity() == FailureSeverity.Warning) { failures.DeleteWarning(f); continue; }
                    return FailureProcessingResult.ProceedWithRollBack;
                }
                // Reached when there were only warnings, or no failure messages at all.
                return FailureProcessingResult.Continue;
            }
        }
    }
}
