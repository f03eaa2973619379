/*
 * Entry point of the rehost tool. It checks the arguments, then on Revit's side resolves the
 * document and does the following: probes what deleting each element would take with it, captures
 * a plan per element, and merges plans whose roots lie in each other's probed subtrees. The call
 * is refused on collected problems, on a host that would itself be deleted, or on keynote tags
 * unless the policy is 'drop'. RehostOne then runs for each plan inside one TransactionGroup,
 * which is assimilated into a single undo entry, or rolled back on a dry run or any error. The
 * result carries every element's result, an old-to-new idMap, a lost total and the scope's
 * warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZallaNix.Utilities.Extensions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static partial class RehostElementsTool
    {
        /// <summary>
        /// Element parameters a REHOST must not carry across: the type, and the identity and lifecycle
        /// of the OLD element (workset, design option, phases).
        /// </summary>
        private static readonly HashSet<BuiltInParameter> SkipParams = new HashSet<BuiltInParameter>
        {
            BuiltInParameter.ELEM_TYPE_PARAM, BuiltInParameter.ELEM_FAMILY_PARAM, BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM,
            BuiltInParameter.ELEM_PARTITION_PARAM,
            BuiltInParameter.DESIGN_OPTION_ID,
            BuiltInParameter.PHASE_CREATED, BuiltInParameter.PHASE_DEMOLISHED
        };

        /// <summary>
        /// Problem kinds for which re-hosting by hand is not offered as the way on.
        /// </summary>
        private static readonly HashSet<string> NotRehostableKinds = new HashSet<string>
        {
            "RehostSubtreeIsView", "WorksharedElement", "HostingRefExists", "RemoveRefused"
        };

        /// <summary>
        /// Put in every result as reviewRequired, so the agent passes it on to the user.
        /// </summary>
        private const string ExperimentalReview =
            "EXPERIMENTAL: rehost is new, and Revit has no API for it, so it deletes each element and " +
            "rebuilds it and everything attached to it. Tell the user it is experimental and ask them to " +
            "review each rehosted element in Revit before going on: its position and orientation on the new " +
            "host, its tags and dimensions in each view, its wires and their tags, its circuit (number, " +
            "panel, path), its connections, and for a panel its schedule and slots. Everything in one call is " +
            "one undo entry, so if anything looks wrong the user can undo it (or you can, with the undo tool) " +
            "and re-host by hand with Pick New Work Plane.";

        /// <summary>The way to keep the element itself: re-hosting it by hand in Revit.</summary>
        private const string ByHandRoute =
            "To keep the element itself (same id, with its circuiting, tags and keynotes), have the user " +
            "re-host it by hand in Revit: select it, then Modify > Pick New Work Plane (a wall-, ceiling- or " +
            "floor-based family: Pick New Host).";

        private const int MaxHostDepth = 4;

        private static readonly BuiltInParameter[] ConductorCounts;

        /// <summary>
        /// Argument errors are thrown synchronously, before RevitDispatcher is reached, since this
        /// method is not async.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(-32602, "request is required.");

            // Duplicate ids are removed here, so requestedCount counts distinct ids.
            var requestedIds = ArgParse.RequireElementIds(args, "elementIds").Distinct().ToList();
            long? hostElementId = args.Value<long?>("hostElementId");
            // A link the host element is in (hostElementId is then its id inside the link); hostFaceId
            // names a face instead.
            long? hostLinkInstanceId = args.Value<long?>("hostLinkInstanceId");
            string hostFaceId = args.Value<string>("hostFaceId");
            // A blank face id counts as no face id.
            if (string.IsNullOrWhiteSpace(hostFaceId)) hostFaceId = null;
            if (hostElementId == null && hostFaceId == null)
                throw new McpException(-32602,
                    "Name the new host: hostElementId (a wall, ceiling, floor ... in this document; with " +
                    "hostLinkInstanceId, the element's id inside that link) or hostFaceId (a faceId from " +
                    "get_face_references).",
                    new JObject { ["kind"] = "HostRequired" });

            // The policy is trimmed and lower-cased, so " Drop " becomes "drop". A missing value
            // means refuse.
            string keynotePolicy = (args.Value<string>("keynoteTags") ?? "refuse").Trim().ToLowerInvariant();
            if (keynotePolicy != "refuse" && keynotePolicy != "drop")
                throw new McpException(-32602, "keynoteTags must be 'refuse' (default) or 'drop'.",
                    new JObject { ["kind"] = "BadValue" });

            // Only an explicit true starts a dry run; null or false runs for real.
            bool dryRun = args.Value<bool?>("dryRun") == true;

            var location = args["location"] as JObject;
            // location is allowed only with exactly one distinct element id.
            if (location != null && requestedIds.Count != 1)
                throw new McpException(-32602, "location applies to ONE element: with several, each keeps " +
                                               "its own point (projected onto the new host). Rehost them one " +
                                               "call each to give each a location.",
                    new JObject { ["kind"] = "ArgumentConflict" });
            // The parsed point is discarded; the call is made only so that a malformed location
            // fails before any Revit work.
            if (location != null) ArgParse.ReadPoint(location, "location"); // shape checked before dispatching to Revit
            long? levelId = args.Value<long?>("levelId");

            // Everything from here on runs inside the dispatcher's callback with the
            // UIApplication.
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                Document doc = uidoc.Document;
                if (doc.IsFamilyDocument)
                    throw new McpException(-32602, "rehost works in a project; a family document has no hosts to move between.",
                        new JObject { ["kind"] = "NotAProject" });

                // Ids that do not resolve are reported in notFoundElementIds rather than failing
                // the call, unless none resolves at all.
                TransformHelpers.SplitFoundNotFound(doc, requestedIds, out var ids, out var notFound);
                if (ids.Count == 0)
                    throw new McpException(-32602, "None of the requested elementIds resolved in the target document; nothing to rehost.",
                        new JObject { ["kind"] = "NotFound", ["notFoundElementIds"] = TransformHelpers.ToArray(notFound) });

                bool createdByUs = false;
                var created = new JArray();
                var idMap = new JObject();
                JObject referenceIndex = null;
                McpWriteScope scope = null;
                // scope is also assigned outside the using, so warnings gathered during the call
                // can be attached to the result after the group has ended.
                using (var scope2 = scope = new McpWriteScope(uiapp))
                using (var group = new TransactionGroup(doc, "Rehost elements"))
                {
                    group.Start();
                    try
                    {
                        // --- Probe: what Revit's own deletion of each element takes down (ProbeDelete),
                        // then capture a plan for it.
                        var plans = new List<Plan>();
                        var problems = new JArray();
                        var requested = new HashSet<ElementId>(ids);
                        foreach (var id in ids)
                        {
                            // Each probe is its own rolled-back transaction inside the group, so
                            // probing one element does not affect the next probe.
                            var probed = ProbeDelete(doc, id);
                            // Plans start at depth 0. A null plan is dropped, and the loop goes on
                            // capturing the rest.
                            var plan = Capture(doc, id, probed, problems, requested, 0);
                            if (plan != null) plans.Add(plan);
                        }

                        // --- Subtree closure: a ROOT swept into ANOTHER root's probed subtree is owned by
                        // that root: rehosting the outer one re-hosts it as a hosted child. Runs to a
                        // fixpoint over mutually referencing roots.
                        bool unionedAny = true;
                        // Repeats until a pass unions nothing. For example, if A's subtree holds B
                        // and B's holds C, the first pass adds C to A's subtree.
                        while (unionedAny)
                        {
                            unionedAny = false;
                            foreach (var owner in plans)
                                foreach (var other in plans)
                                    if (other != owner && owner.Subtree.Contains(other.OldId)
                                        && !other.Subtree.IsSubsetOf(owner.Subtree))
                                    {
                                        owner.Subtree.UnionWith(other.Subtree);
                                        unionedAny = true;
                                    }
                        }
                        // Plans are ordered by how many other plans' subtrees contain them,
                        // highest first. If A's subtree contains B, B (count 1) runs before A
                        // (count 0).
                        plans = plans.OrderByDescending(pl => plans.Count(
                            o => !ReferenceEquals(o, pl) && o.Subtree.Contains(pl.OldId))).ToList();

                        // All problems are reported together in one error, and the group's
                        // rollback means nothing was kept.
                        if (problems.Count > 0)
                        {
                            // The first problem's kind becomes the error's own kind; where a problem is not
                            // a not-rehostable one, the message names the way on.
                            throw new McpException(-32003,
                                "" + problems.Count + " problem(s) stop the rehost, so nothing was changed: "
                                + string.Join(" ", problems.Select(b =>
                                    "Element " + b.Value<long>("elementId") + ": " + b.Value<string>("message")))
                                + (problems.Any(b =>
                                       !NotRehostableKinds.Contains(b.Value<string>("kind")))
                                    ? " " + ByHandRoute : ""),
                                new JObject { ["kind"] = problems[0].Value<string>("kind"), ["elements"] = problems });
                        }

                        // The host is deleted during the call when it is one of the elements (or in one's
                        // subtree): hosting onto IT must refuse, BEFORE the first delete -- otherwise the
                        // host is already gone when it is resolved.
                        if (hostElementId != null && hostLinkInstanceId == null)
                        {
                            // The check applies only to a host in this document; a linked host's
                            // id is not an id of this document.
                            var hid = DmExtensions.MakeElementId(hostElementId.Value);
                            // The host counts as doomed if it is a root being rehosted or lies in
                            // any plan's merged subtree.
                            var doomed = plans.FirstOrDefault(pl => pl.OldId == hid || pl.Subtree.Contains(hid));
                            if (doomed != null)
                                throw new McpException(-32602,
                                    "hostElementId " + hostElementId.Value + " is " + (doomed.OldId == hid
                                        ? "one of the elements being rehosted"
                                        : "hosted on element " + doomed.Old + ", which is being rehosted") + ": " +
                                    "it is deleted during the call, so nothing can be put on it. Rehost it " +
                                    "first (or leave it out), then rehost the others onto its replacement.",
                                    new JObject { ["kind"] = "HostIsRehosted", ["hostElementId"] = hostElementId.Value,
                                        ["elementId"] = doomed.Old });
                        }

                        // Keynote tags are refused (the Revit API cannot place a keynote tag: one made
                        // through it has no key source and draws '?'), unless the caller accepts losing them.
                        var keynoteTags = new JArray();
                        // Flatten includes nested child plans, so keynote tags on hosted children
                        // and on their wires are counted too.
                        foreach (var pl in plans.SelectMany(Flatten))
                        {
                            foreach (var k in pl.Tags.Where(t => t.Keynote))
                                keynoteTags.Add(KeynoteJson(pl, k));
                            foreach (var w in pl.Wires)
                                foreach (var k in w.Tags.Where(t => t.Keynote))
                                    keynoteTags.Add(WireKeynoteJson(pl, w, k));
                        }
                        if (keynoteTags.Count > 0 && keynotePolicy == "refuse")
                            throw new McpException(-32003,
                                "" + keynoteTags.Count + " keynote tag(s) are on the element(s), and " +
                                "Revit's API cannot place keynote tags (a keynote tag made through the API " +
                                "has no key source and draws '?'). Nothing was changed. Two routes: " +
                                "(1) " + ByHandRoute + " " +
                                "(2) Re-send with keynoteTags='drop': the rehost goes ahead and each " +
                                "keynote is reported in lost[] with its view and key, for the user to " +
                                "re-place with Annotate > Keynote. Tell the user which one you chose.",
                                new JObject { ["kind"] = "KeynoteTagsOnElement", ["keynoteTags"] = keynoteTags });

                        // newHosts is shared across every RehostOne call in this loop.
                        var newHosts = new Dictionary<long, JObject>();
                        // The reference index is built once, before any rehost, and its counts go
                        // into the result as they stand then.
                        var index = new ReferenceIndex(doc);
                        referenceIndex = new JObject
                        {
                            ["elementsSwept"] = index.ElementsSwept,
                            ["referencedIds"] = index.ReferencedIds
                        };
                        // pending holds the old ids of every plan and nested child. It is passed
                        // to each RehostOne, and dimensions measuring to any of these stay on
                        // their original line.
                        var pending = new HashSet<long>(plans.SelectMany(Flatten).Select(x => x.Old));
                        foreach (var p in plans)
                        {
                            var res = RehostOne(uidoc, scope, p, args, location, levelId,
                                hostElementId, hostLinkInstanceId, hostFaceId, createdByUs, newHosts, index, pending);
                            created.Add(res);
                            // Harvest adds this element's old-to-new ids to idMap.
                            Harvest(res, idMap);
                        }
                        // A dry run does all the work and then rolls it back, so the ids in the
                        // result will differ from a real run.
                        if (dryRun) group.RollBack(); else group.Assimilate();
                    }
                    catch (McpException) { try { group.RollBack(); } catch { } throw; }
                    catch (Exception ex)
                    {
                        // A Revit API exception becomes an error with the short exception type and the
                        // top stack frames.
                        try { group.RollBack(); } catch { }
                        // Keeps the first three non-empty, trimmed lines of the stack trace.
                        var frames = (ex.StackTrace ?? "").Split('\n').Select(l => l.Trim())
                            .Where(l => l.Length > 0).Take(3).ToArray();
                        throw new McpException(-32000,
                            "Rehost failed; nothing was changed (rolled back): " + ex.Message,
                            new JObject { ["kind"] = "RevitApiFailed", ["exception"] = ex.GetType().Name,
                                          ["at"] = new JArray(frames.Cast<object>().ToArray()) });
                    }
                }
                // lostCount sums Count over every element result.
                var lost = created.OfType<JObject>().Sum(Count);
                // hostedChildrenCount is idMap.Count − created.Count. For example, 5 idMap entries
                // and 2 element results give 3.
                var result = new JObject
                {
                    ["experimental"] = true,
                    ["reviewRequired"] = ExperimentalReview,
                    ["requestedCount"] = requestedIds.Count,
                    ["rehostedCount"] = dryRun ? 0 : created.Count,
                    ["dryRun"] = dryRun,
                    ["idMap"] = idMap,
                    ["hostedChildrenCount"] = idMap.Count - created.Count,
                    ["elements"] = created,
                    ["lostCount"] = lost,
                    ["notFoundElementIds"] = TransformHelpers.ToArray(notFound),
                    ["referenceIndex"] = referenceIndex,
                    ["note"] = dryRun
                        ? "DRY RUN: the rehost was carried out and rolled back, so nothing changed. idMap and newElementId " +
                          "show what the ids would have been (Revit will issue different ones on the real run); restored and " +
                          "lost show what the real run will do. Rehost is EXPERIMENTAL (reviewRequired): before the real run, " +
                          "tell the user so, and that they should review the result in Revit."
                        : "EXPERIMENTAL — see reviewRequired, and pass it on to the user. Each element was deleted and " +
                          "re-inserted on the new host, so its ELEMENT ID CHANGED (idMap: old -> new); use the new ids from " +
                          "here on. Its parameters, DorleRa data, circuits, wires, connections, tags, dimensions, system " +
                          "base equipment and view overrides were carried over (restored); a panel's circuits, spares and " +
                          "spaces were moved to the new panel in their own slots and its schedule views rebuilt. " +
                          (idMap.Count > created.Count
                              ? "Elements hosted on it were rehosted onto the new element too (hostedChildren; their ids " +
                                "changed as well and are in idMap). "
                              : "") +
                          (lost > 0
                              ? "Some things could not be rebuilt through Revit's API and are listed in each element's lost[]: " +
                                "tell the user what they are and how to restore them by hand. "
                              : "") +
                          "One undo entry."
                };
                // AttachWarnings may add a "warnings" array, which the block below filters.
                scope.AttachWarnings(result);
                // A warning about identical instances in the same place that names an element this call
                // rebuilt is withdrawn.
                if (result["warnings"] is JArray warnings)
                {
                    var rebuiltIds = new HashSet<string>(idMap.Properties().Select(pr => pr.Name));
                    // Iterates over a copy, because t.Remove() changes the array.
                    foreach (var t in warnings.ToList().Where(x => x.Type == JTokenType.String))
                    {
                        string w = (string)t;
                        if (w.IndexOf("identical instances in the same place", StringComparison.OrdinalIgnoreCase) < 0) continue; // unrelated note
                        // Pulls the ids out of "(element 123)" or "(elements 123, 456)". If any of
                        // them is an idMap key, the warning is removed.
                        var m = System.Text.RegularExpressions.Regex.Match(w, @"\(elements? ([0-9, ]+)\)");
                        if (m.Success && m.Groups[1].Value.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                                .Any(rebuiltIds.Contains)) t.Remove();
                    }
                    // An emptied warnings array is removed rather than returned empty.
                    if (warnings.Count == 0) result.Remove("warnings");
                }
                return (JToken)result;
            });
        }

        /// <summary>
        /// Deletes the element inside a transaction that is then rolled back, so the model comes back
        /// untouched, and returns every element id the deletion took with it.
        /// </summary>
        private static HashSet<ElementId> ProbeDelete(Document doc, ElementId id)
        {
            var dependents = new HashSet<ElementId>();
            using (var t = new Transaction(doc, "Rehost probe"))
            {
                t.Start();
                try
                {
                    // Exceptions from Delete are swallowed, so an element Revit refuses to delete
                    // gives an empty set.
                    var d = doc.Delete(id);
                    if (d != null) foreach (var dep in d) dependents.Add(dep);
                }
                catch { }
                // The transaction is always rolled back, whether or not the delete succeeded.
                t.RollBack();
            }
            return dependents;
        }

        /// <summary>
        /// Walks depth-first, with each plan before its children.
        /// </summary>
        private static IEnumerable<Plan> Flatten(Plan p) => new[] { p }.Concat(p.Children.SelectMany(Flatten));
    }
}
