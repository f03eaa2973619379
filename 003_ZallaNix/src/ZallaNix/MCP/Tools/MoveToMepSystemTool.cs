/*
 * Moves a connected part of a piping or duct system in a Revit document onto another system type,
 * driven by a JSON argument object. ExecuteAsync checks the arguments, then, inside the lambda
 * handed to RevitDispatcher.RunAsync, works out the part and the joints between it and what stays.
 * The part comes either from a breadth-first walk out from a start element that stops at a
 * boundary element, or from an explicit set grown by a fixed-point loop. Both build on
 * SystemJoints, Ports and Joined, and the plan is checked before a dry-run summary is returned or
 * three transactions inside one group cut, divide and re-type. The local functions share the
 * lambda's captured state, including ids and names saved before writing, and any failure rolls the
 * whole group back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Moves part of a piping or duct system onto another system type.
    ///
    /// The part is given either as startElementId + boundaryElementId (the first element that
    /// moves and the element it is joined to, which stays; the part is everything reachable from
    /// the start without crossing the boundary) or as elementIds (an explicit set, to which joined
    /// fixtures / equipment and fittings wholly inside the set are added).
    ///
    /// The part's joints to the rest of the source system are cut, the source system is divided
    /// where Revit allows it, and the part's runs are set to the target system type:
    ///   systemTypeId  the part becomes a system of its own of that type; name, if given, names it.
    ///   systemId      the part takes that system's type; it stays a separate system until it is
    ///                 piped to that system's network.
    /// The rest of the source keeps its old name when dividing replaced the source system.
    /// dryRun (the default) only reports what would move and which joints would be cut.
    /// </summary>
    internal static class MoveToMepSystemTool
    {
        /// <summary>
        /// Caps the boundary walk only: the check runs after each addition, so the 5001st element
        /// reached throws TooManyElements, while an explicit elementIds set is not limited by it.
        /// </summary>
        private const int MaxElements = 5000;

        /// <summary>
        /// InvalidParams is JSON-RPC's standard invalid-params code, used for bad or conflicting
        /// arguments. RevitError is used for model states that block the move, and ApiFailed wraps
        /// unexpected exceptions raised during the write.
        /// </summary>
        private const int InvalidParams = -32602;
        private const int RevitError = -32003;
        private const int ApiFailed = -32000;

        /// <summary>
        /// Category ids are kept as long so KindOf can test them against Category.Id.GetIdValue();
        /// any family instance outside these two sets counts as a member.
        /// </summary>
        private static readonly HashSet<long> FittingCats = new HashSet<long>(new[]
        {
            BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_DuctFitting
        }.Select(c => (long)c));

        private static readonly HashSet<long> AccessoryCats = new HashSet<long>(new[]
        {
            BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_DuctAccessory
        }.Select(c => (long)c));

        /// <summary>
        /// This method is not async, so every argument check before RunAsync throws straight to the
        /// caller rather than faulting the returned task.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(InvalidParams, "request is required.");
            long? startId = args.Value<long?>("startElementId");
            long? boundaryId = args.Value<long?>("boundaryElementId");
            var listed = ArgParse.ReadIdList(args["elementIds"]);
            long? sourceId = args.Value<long?>("sourceSystemId");
            long? targetSystemId = args.Value<long?>("systemId");
            long? targetTypeId = args.Value<long?>("systemTypeId");
            string name = args.Value<string>("name");
            // A missing or null dryRun counts as true, so the model changes only when the caller
            // passes dryRun:false explicitly.
            bool dryRun = args.Value<bool?>("dryRun") ?? true;

            // Either boundary id alone selects boundary mode, so the check below can report the
            // missing partner instead of falling through to the elementIds check.
            bool byBoundary = startId.HasValue || boundaryId.HasValue;
            if (byBoundary && listed.Count > 0)
                throw new McpException(InvalidParams,
                    "Pass startElementId + boundaryElementId (everything beyond a joint) OR elementIds (an explicit set), not both.");
            // Boundary mode needs both ids; for example, startElementId given without
            // boundaryElementId throws here.
            if (byBoundary && (!startId.HasValue || !boundaryId.HasValue))
                throw new McpException(InvalidParams,
                    "startElementId and boundaryElementId go together: startElementId is the first element of the part " +
                    "that moves, boundaryElementId the element it is joined to that stays (the tee on the main, say).");
            // With neither mode given there is nothing to move.
            if (!byBoundary && listed.Count == 0)
                throw new McpException(InvalidParams,
                    "Say what moves: startElementId + boundaryElementId (the part beyond that joint), " +
                    "or elementIds (these pipes / fittings / fixtures).");
            // Both flags equal means both targets were given or neither was; for example, systemId
            // plus systemTypeId gives true == true and throws.
            if (targetSystemId.HasValue == targetTypeId.HasValue)
                throw new McpException(InvalidParams,
                    "Pass exactly one target: systemTypeId (the part becomes a system of its own of that type; name optional) " +
                    "or systemId (an existing system: the part takes its type and joins it).");
            // A whitespace-only name is treated as absent, so it passes alongside systemId.
            if (targetSystemId.HasValue && !String.IsNullOrWhiteSpace(name))
                throw new McpException(InvalidParams,
                    "name is for a new system (with systemTypeId); with systemId the part joins that system and keeps its name.");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;

                // With systemId, the target type is read from the existing system's type id; with
                // systemTypeId, no target system is held and target stays null for the rest of the
                // run.
                MEPSystem target = targetSystemId.HasValue ? MepSystemShared.RequireSystem(doc, targetSystemId.Value) : null;
                MEPSystemType targetType = target != null
                    ? (MEPSystemType)doc.GetElement(target.GetTypeId())
                    : MepSystemShared.RequireSystemType(doc, targetTypeId.Value);

                // When sourceSystemId is absent, each mode below infers the source: boundary mode
                // from the joint, set mode by majority.
                MEPSystem source = sourceId.HasValue ? MepSystemShared.RequireSystem(doc, sourceId.Value) : null;

                // ---- work out the whole part and the joints to be cut ----

                Domain domain;
                // moved is keyed by id, so each element counts once and membership tests are
                // quick. cuts pairs a moving connector with the staying one it is joined to, and
                // autoIncluded lists elements the set mode added beyond those passed in.
                Dictionary<ElementId, Element> moved = new Dictionary<ElementId, Element>();
                List<Joint> cuts = new List<Joint>();
                List<long> autoIncluded = new List<long>();
                // Set only after validation, because PlanSummary reads it both for the dry run and
                // for the real run.
                int networksBefore;

                if (byBoundary)
                {
                    Element start = MepCurveShared.RequireElement(doc, startId.Value, "startElementId");
                    Element boundary = MepCurveShared.RequireElement(doc, boundaryId.Value, "boundaryElementId");

                    // The start's joints to the boundary element, all in one system: the named
                    // source system, otherwise the system of the first such joint found.
                    var boundaryJoints = new List<Joint>();
                    // Both domains are scanned because the domain is not known until the joint's
                    // system is found.
                    foreach (Domain d in new[] { Domain.DomainPiping, Domain.DomainHvac })
                        foreach (Connector c in Ports(start, d))
                            foreach (Connector j in Joined(c))
                            {
                                if (j.Owner.Id != boundary.Id) continue;
                                MEPSystem jSys = null;
                                // Reading a connector's MEPSystem can throw; that connector is
                                // then treated as having no system and skipped.
                                try { jSys = c.MEPSystem; } catch { }
                                // A named source filters joints to that system; without one, the
                                // first qualifying joint fixes the source, and joints found later
                                // in other systems are skipped.
                                if (jSys == null || !MepSystemShared.InSystem(j, jSys)) continue;
                                if (source != null && jSys.Id != source.Id) continue;
                                if (source == null) source = jSys;
                                if (jSys.Id == source.Id)
                                    boundaryJoints.Add(new Joint { Moving = c, Staying = j });
                            }

                    // No qualifying joint means start and boundary are not directly joined in one
                    // piping or duct system, reported as NotJoined.
                    if (boundaryJoints.Count == 0)
                        throw new McpException(RevitError, $"startElementId {startId} ({AnnotationShared.Describe(doc, startId.Value)}) " +
                            $"is not joined to boundaryElementId {boundaryId} ({AnnotationShared.Describe(doc, boundaryId.Value)})" +
                            (sourceId.HasValue ? $" in system {sourceId}" : " by a connector in a piping or duct system") +
                            ". The boundary is the element that STAYS, joined directly to the first element that moves " +
                            "(get_connectors shows what each is joined to).",
                            new JObject { ["kind"] = "NotJoined" });
                    // A named sourceSystemId may be any MEPSystem, so only piping and mechanical
                    // systems are let through here.
                    if (!(source is PipingSystem) && !(source is MechanicalSystem))
                        throw new McpException(RevitError,
                            $"The joint is in system {source.Id.GetIdValue()} ('{source.Name}'), which is not a piping or duct system.",
                            new JObject { ["kind"] = "NotAnMepSystem" });
                    // From here every connector walk uses this one domain, so joints of the other
                    // domain on mixed elements are ignored.
                    domain = MepSystemShared.IsDuct(source) ? Domain.DomainHvac : Domain.DomainPiping;

                    // The part: everything reachable from the start through the source system's
                    // joints without crossing the boundary element. Members (fixtures / equipment)
                    // other than the start are taken but not walked through.
                    cuts = new List<Joint>(boundaryJoints);
                    moved = new Dictionary<ElementId, Element> { [start.Id] = start };
                    var visit = new Queue<Element>();
                    visit.Enqueue(start);
                    // Breadth-first walk: an element is enqueued only at the moment it first
                    // enters moved, so each is visited at most once, even when loops exist.
                    while (visit.Count > 0)
                    {
                        Element e = visit.Dequeue();
                        // Members other than the start join the part but are not walked through,
                        // so the walk does not run on through a fixture or equipment into whatever
                        // else it connects.
                        if (e.Id != start.Id && KindOf(e) == "member") continue;
                        foreach (var (mine, their) in SystemJoints(e, source, domain))
                        {
                            Element next = their.Owner;
                            // Skipping the boundary from every side keeps it out of the part; any
                            // other joint from the part back into the rest is caught by the loop
                            // check later.
                            if (next.Id == boundary.Id || moved.ContainsKey(next.Id)) continue;
                            moved[next.Id] = next;
                            // The count is checked after adding, so the limit is exceeded on the
                            // 5001st element.
                            if (moved.Count > MaxElements)
                                throw new McpException(RevitError,
                                    $"The part beyond that joint has more than {MaxElements} elements; that is most of a system, not a branch. " +
                                    $"Check the boundary (describe_mep_system / trace_mep_network), or use systemTypeId on the whole system with elementIds.",
                                    new JObject { ["kind"] = "TooManyElements" });
                            visit.Enqueue(next);
                        }
                    }
                }
                else
                {
                    // Duplicate ids are removed before each id is resolved through RequireElement.
                    var listedEls = listed.Distinct().Select(id => MepCurveShared.RequireElement(doc, id, "elementIds entry")).ToList();

                    // The source is the system holding the most of the listed elements' piping or
                    // duct connectors; for example, four connectors in system A and one in B
                    // selects A.
                    if (source == null)
                    {
                        // The system most of the listed elements' connectors are in.
                        var count = new Dictionary<ElementId, (MEPSystem sys, int n)>();
                        foreach (var e in listedEls)
                            foreach (Domain d in new[] { Domain.DomainPiping, Domain.DomainHvac })
                                foreach (var c in Ports(e, d))
                                {
                                    MEPSystem s = null;
                                    try { s = c.MEPSystem; } catch { }
                                    if (s == null || (!(s is PipingSystem) && !(s is MechanicalSystem))) continue;
                                    // Each connector adds one to its system's tally, starting at 1
                                    // the first time that system is seen.
                                    count[s.Id] = count.TryGetValue(s.Id, out var v) ? (s, v.n + 1) : (s, 1);
                                }
                        if (count.Count == 0)
                            throw new McpException(RevitError, "None of elementIds has a connector in a piping or duct system. " +
                                "list_mep_systems / get_connectors show which system each is in.",
                                new JObject { ["kind"] = "NoSourceSystem" });
                        // The entry with the highest connector count becomes the source.
                        source = count.Values.OrderByDescending(v => v.n).First().sys;
                    }

                    domain = MepSystemShared.IsDuct(source) ? Domain.DomainHvac : Domain.DomainPiping;

                    // Every listed element has to be in the source system.
                    var alien = listedEls.Where(e => !Ports(e, domain).Any(c => MepSystemShared.InSystem(c, source))).Select(e => e.Id.GetIdValue()).ToList();
                    if (alien.Count > 0)
                        throw new McpException(RevitError,
                            $"elementIds [{String.Join(",", alien)}] have no connector in system {source.Id.GetIdValue()} ('{source.Name}'), " +
                            $"where the rest are. Move one system's elements per call" +
                            (sourceId.HasValue ? "." : " (sourceSystemId names it)."),
                            new JObject { ["kind"] = "NotInSourceSystem", ["elementIds"] = McpJson.Ids(alien), ["sourceSystemId"] = source.Id.GetIdValue() });

                    moved = new Dictionary<ElementId, Element>();
                    // The listed elements seed the part; growth below only adds to it.
                    foreach (var e in listedEls) moved[e.Id] = e;

                    // Pull in what hangs off the set: a member (fixture / equipment) joined to it,
                    // other than the system's base equipment, and a fitting or accessory whose
                    // joints in this system all lead to elements that move.
                    ElementId baseEq = null;
                    // If the base equipment cannot be read, baseEq stays null and no member is
                    // excluded on that ground.
                    try { baseEq = source.BaseEquipment?.Id; } catch { }
                    bool changed;
                    // Repeats until a pass adds nothing, because taking one fitting can make its
                    // neighbour eligible. Example: two listed pipes joined by an elbow pull the
                    // elbow in, while a tee with one branch to an unlisted pipe stays out.
                    do
                    {
                        changed = false;
                        // Candidates are the not-yet-moved neighbours, deduplicated by id. ToList
                        // takes a snapshot, so moved can be changed inside the loop without
                        // breaking the enumeration.
                        foreach (var o in moved.Values
                            .SelectMany(e => SystemJoints(e, source, domain).Select(j => j.their.Owner))
                            .Where(o => !moved.ContainsKey(o.Id))
                            .GroupBy(o => o.Id).Select(g => g.First())
                            .ToList())
                        {
                            string kind = KindOf(o);
                            // Members are taken unless they are the base equipment, and runs are
                            // never added automatically. Fittings and accessories are taken only
                            // when every joint they have in this system leads to an element
                            // already moved at that moment.
                            bool take = kind == "member"
                                ? o.Id != baseEq
                                : kind != "curve" && SystemJoints(o, source, domain).All(j => moved.ContainsKey(j.their.Owner.Id));
                            if (!take) continue;
                            moved[o.Id] = o;
                            autoIncluded.Add(o.Id.GetIdValue());
                            changed = true;
                        }
                    } while (changed);
                    // The cuts are the source system's joints of every moved element to what stays.
                    foreach (var o in moved.Values)
                        foreach (var (mine, their) in SystemJoints(o, source, domain))
                            if (!moved.ContainsKey(their.Owner.Id))
                                cuts.Add(new Joint { Moving = mine, Staying = their });
                }

                // ---- validate ----

                if (target != null && target.Id == source.Id)
                    throw new McpException(InvalidParams, $"systemId {target.Id.GetIdValue()} is the system the part is already in.",
                        new JObject { ["kind"] = "SameSystem" });

                // The part's domain must match the target type. For example, a duct part with a
                // piping system type gives false != true and throws DomainMismatch.
                bool srcDuct = MepSystemShared.IsDuct(source);
                if ((targetType is MechanicalSystemType) != srcDuct)
                    throw new McpException(InvalidParams,
                        $"The part is {(srcDuct ? "duct" : "piping")} (system '{source.Name}') and the target type '{targetType.Name}' is " +
                        $"{(targetType is MechanicalSystemType ? "a duct" : "a piping")} system type.",
                        new JObject { ["kind"] = "DomainMismatch" });

                // The part must not join the rest of the source system anywhere but at the
                // boundary joints, or cutting there would not separate it.
                if (byBoundary)
                {
                    // Lists the part's joints to staying elements that are not boundary cuts;
                    // joints are matched by owner ids and moving connector id, because Joint
                    // instances compare by reference.
                    var loop = moved.Values
                        .SelectMany(e => SystemJoints(e, source, domain).Select(j => new Joint { Moving = j.mine, Staying = j.their }))
                        .Where(j => !moved.ContainsKey(j.Staying.Owner.Id)
                            && !cuts.Any(c => c.Moving.Owner.Id == j.Moving.Owner.Id && c.Moving.Id == j.Moving.Id && c.Staying.Owner.Id == j.Staying.Owner.Id))
                        .ToList();
                    // The message shows the first 5 joints and the data carries up to 20.
                    if (loop.Count > 0)
                        throw new McpException(RevitError,
                            $"The part beyond that joint also joins the rest of system '{source.Name}' at {loop.Count} other joint(s), so cutting at the " +
                            $"boundary alone would not separate it: " +
                            String.Join("; ", loop.Take(5).Select(j => AnnotationShared.Describe(doc, j.Moving.Owner.Id.GetIdValue()) + " to " + AnnotationShared.Describe(doc, j.Staying.Owner.Id.GetIdValue()))) +
                            ". Pass the part as elementIds instead (every joint to the rest is then cut), or pick a boundary closer to the fixtures.",
                            new JObject { ["kind"] = "LoopsBack", ["otherJoints"] = new JArray(loop.Take(20).Select(j => JointJson(doc, j)).ToArray()) });
                }

                // The base equipment stays with the source system.
                ElementId beId = null;
                // Boundary mode can walk into the base equipment, and set mode can list it
                // explicitly; either way the move is refused.
                try { beId = source.BaseEquipment?.Id; } catch { }
                if (beId != null && moved.ContainsKey(beId))
                    throw new McpException(RevitError,
                        $"The part includes {AnnotationShared.Describe(doc, beId.GetIdValue())}, the base equipment of system '{source.Name}'. " +
                        $"Move the branches away from the equipment, not the equipment's side: pick the boundary the other way round.",
                        new JObject { ["kind"] = "MovesBaseEquipment", ["elementId"] = beId.GetIdValue() });

                // Only runs carry the system type parameter that gets changed, so a part of just
                // fittings and fixtures is refused.
                var curves = moved.Values.OfType<MEPCurve>().ToList();
                if (curves.Count == 0)
                    throw new McpException(RevitError,
                        "The part has no pipe or duct in it, only fittings / fixtures; a system's type comes from its runs, so there is nothing to re-type. Include the runs.",
                        new JObject { ["kind"] = "NoRuns" });

                // Members are kept for the classification check and the summary.
                var members = moved.Values.Where(e => KindOf(e) == "member").ToList();

                // Fixture and equipment connectors in the source system must be accepted by the target type.
                var mismatch = new JArray();
                // Only member connectors that are in the source system are tested against the
                // target type through Accepts; each failure is recorded with its connector id and
                // classification.
                foreach (var m in members)
                    foreach (var c in MepCurveShared.EndConnectors(m, domain))
                        if (MepSystemShared.InSystem(c, source) && !MepCurveShared.Accepts(c, targetType))
                            mismatch.Add(new JObject { ["elementId"] = m.Id.GetIdValue(), ["connectorId"] = c.Id, ["classification"] = MepCurveShared.ConnectorClassification(c) });
                if (mismatch.Count > 0)
                    throw new McpException(RevitError,
                        $"{mismatch.Count} fixture / equipment connector(s) in the part are not {targetType.SystemClassification}, " +
                        $"the target type's classification, so they could not belong to it. " +
                        $"A system type of the same classification is what this is for (Sanitary to Grease Waste, building hot water to a kitchen heater's).",
                        new JObject { ["kind"] = "ClassificationMismatch", ["connectors"] = mismatch });

                // If the count cannot be read it stays 0, which also suppresses the multi-network
                // note in PlanSummary.
                networksBefore = 0;
                try { networksBefore = source.GetPhysicalNetworksNumber(); } catch { }

                // Runs of the source that stay, with their current system types, to check
                // afterwards that re-typing the part did not reach them.
                var remainder = MepSystemShared.Network(source).OfType<MEPCurve>().Where(c => !moved.ContainsKey(c.Id)).ToList();
                var remainderTypes = remainder.ToDictionary(c => c.Id, c => MepCurveShared.SystemTypeOf(c)?.Id ?? ElementId.InvalidElementId);

                // Only runs count here: with no staying run the divide step is skipped and the
                // whole system changes type.
                bool wholeSystem = remainder.Count == 0;

                // The dry run returns before any transaction is opened.
                if (dryRun)
                {
                    var r = PlanSummary();
                    r["message"] = "Dry run: nothing was changed. Check moved and cuts, then call again with dryRun:false.";
                    return r;
                }

                // Ids and names are kept, not elements: the divide may replace the systems.
                var curveIds = curves.Select(c => c.Id).ToList();
                var memberIds = members.Select(m => m.Id).ToList();
                ElementId sourceEid = source.Id;
                string sourceName = source.Name;
                ElementId targetEid = target?.Id;
                // The staying element id and connector id of each cut are kept so that, after
                // cutting and dividing, the systems the rest ended up in can be found again.
                var stayingEnds = cuts.Select(j => (stayEid: j.Staying.Owner.Id, stayConn: j.Staying.Id)).ToList();

                JObject result = null;
                // The group wraps the cut, divide and re-type transactions, so they can be merged
                // into one undo step or rolled back together.
                using (var scope = new McpWriteScope(uiapp, 1))
                using (var group = new TransactionGroup(doc, "Move to MEP system"))
                {
                    // The group has to be started before any inner transaction is opened.
                    group.Start();
                    try
                    {
                        // Built before any change, so its counts describe the plan; the steps
                        // below add to it.
                        result = PlanSummary();

                        // 1. Cut the joints, so the part is no longer joined to the rest.
                        if (cuts.Count > 0)
                        {
                            using (var tx = new Transaction(doc, "Move to MEP system: cut"))
                            {
                                tx.Start();
                                // Each moving connector is disconnected from its staying partner,
                                // then Regenerate lets the divide step see the new connectivity.
                                foreach (var j in cuts) j.Moving.DisconnectFrom(j.Staying);
                                doc.Regenerate();
                                scope.Commit(tx, "Move to MEP system: cut");
                            }
                        }

                        // created collects the ids DivideSystem returns; divide gathers
                        // diagnostics that are returned in the result and attached to later
                        // errors.
                        var created = new List<ElementId>();
                        var divide = new JObject();

                        // 2. Unless the part is the whole system, divide the source system where Revit allows it.
                        if (!wholeSystem)
                        {
                            using (var tx = new Transaction(doc, "Move to MEP system: divide"))
                            {
                                tx.Start();
                                // Steps 1 and 2 are committed as separate transactions but stay
                                // inside the group, so a later failure still undoes them.
                                DividePart(created, divide);
                                doc.Regenerate();
                                scope.Commit(tx, "Move to MEP system: divide");
                            }
                        }

                        // 3. Check the part is separate, set its runs' system type, name the systems and report.
                        using (var tx = new Transaction(doc, "Move to MEP system"))
                        {
                            tx.Start();
                            // If this throws after the cut and divide have committed, the catch
                            // below rolls the group back, undoing those steps as well.
                            AssignAndSeparate(result, created, divide);
                            doc.Regenerate();
                            scope.Commit(tx, "Move to MEP system");
                        }

                        // Assimilate merges the committed transactions into a single undo step.
                        group.Assimilate();
                        scope.AttachWarnings(result);
                        return (JToken)result;
                    }
                    catch (McpException) { try { group.RollBack(); } catch { } throw; }
                    catch (Exception ex)
                    {
                        // Other exceptions are wrapped as ApiFailed after rollback; a rollback
                        // that itself fails is ignored so the original error is the one reported.
                        try { group.RollBack(); } catch { }
                        throw new McpException(ApiFailed, "Move to MEP system failed; nothing was changed (rolled back): " + ex.Message,
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }

                // ---------------- local helpers ----------------

                JObject PlanSummary()
                {
                    // Reads only captured state, so the same summary serves the dry run and opens
                    // the real result.
                    var r = new JObject
                    {
                        ["dryRun"] = dryRun,
                        ["sourceSystem"] = new JObject { ["systemId"] = source.Id.GetIdValue(), ["name"] = source.Name,
                            ["systemTypeName"] = (doc.GetElement(source.GetTypeId())?.Name), ["physicalNetworks"] = networksBefore },
                        ["target"] = target == null
                            ? new JObject { ["systemTypeId"] = targetType.Id.GetIdValue(), ["systemTypeName"] = targetType.Name,
                                ["name"] = String.IsNullOrWhiteSpace(name) ? null : name.Trim() }
                            : new JObject { ["systemId"] = target.Id.GetIdValue(), ["name"] = target.Name,
                                ["systemTypeId"] = targetType.Id.GetIdValue(), ["systemTypeName"] = targetType.Name }
                    };
                    // Lists are capped at 100 members, 500 ids and 50 cuts; elementIdsTruncated
                    // marks the id cap, while the counts stay exact.
                    r["moved"] = new JObject
                    {
                        ["elementCount"] = moved.Count,
                        ["curveCount"] = curves.Count,
                        ["fittingCount"] = moved.Values.Count(e => KindOf(e) == "fitting"),
                        ["accessoryCount"] = moved.Values.Count(e => KindOf(e) == "accessory"),
                        ["memberCount"] = members.Count,
                        ["members"] = new JArray(members.Take(100).Select(m => (JToken)new JObject
                        {
                            ["elementId"] = m.Id.GetIdValue(), ["category"] = m.Category?.Name, ["name"] = MepSystemShared.FamilyTypeName(m)
                        }).ToArray()),
                        ["elementIds"] = McpJson.Ids(moved.Keys.Take(500).Select(i => i.GetIdValue()))
                    };
                    r["cutCount"] = cuts.Count;
                    r["cuts"] = new JArray(cuts.Take(50).Select(j => (JToken)JointJson(doc, j)).ToArray());
                    if (autoIncluded.Count > 0) r["autoIncluded"] = McpJson.Ids(autoIncluded);
                    if (moved.Count > 500) r["moved"]["elementIdsTruncated"] = true;
                    var nb = new JArray();
                    // With no cut, either the part is the whole system or it already formed its
                    // own network.
                    if (cuts.Count == 0) nb.Add(wholeSystem
                        ? (JToken)$"No joint to cut: the part is all of system '{source.Name}', so the whole system changes type and keeps its id."
                        : (JToken)($"No joint to cut: the part is not joined to the rest of system '{source.Name}' (already a separate network), " +
                          $"so dividing the system separates it."));
                    // With more than one network before the move, dividing also splits off the
                    // unrelated networks, which are reported later in otherNetworksSplit.
                    if (networksBefore > 1)
                        nb.Add((JToken)$"System '{source.Name}' is already {networksBefore} separate networks. Dividing it to separate the part makes a system of each of them too (listed in otherNetworksSplit after the move).");
                    if (nb.Count > 0) r["notes"] = nb;
                    return r;
                }

                // Looks the source up by id again because the cut may have changed it; if it is
                // gone, sourceGone is recorded and nothing is divided.
                void DividePart(List<ElementId> created, JObject divide)
                {
                    var src = doc.GetElement(sourceEid) as MEPSystem;
                    if (src == null) { divide["sourceGone"] = true; return; }
                    // A value of -1 in networksAfterCut means the count could not be read.
                    int before = -1;
                    try { before = src.GetPhysicalNetworksNumber(); } catch { }
                    divide["networksAfterCut"] = before;
                    if (wholeSystem) return;

                    bool split = false;
                    // If the system is not dividable, or the query throws, no divide happens; the
                    // part may then still share a system with staying runs, which
                    // AssignAndSeparate detects.
                    try { split = src.IsSystemDividable(); } catch { }
                    divide["dividable"] = split;
                    if (split)
                    {
                        // DivideSystem returns the ids of the systems it made; Regenerate
                        // refreshes connectivity before they are read.
                        created.AddRange(src.DivideSystem(doc));
                        doc.Regenerate();
                    }
                    divide["createdSystemIds"] = McpJson.Ids(created.Select(i => i.GetIdValue()));
                }

                void AssignAndSeparate(JObject result_, List<ElementId> created, JObject divide)
                {
                    // Elements are re-resolved by id; any that no longer resolve drop out of the
                    // lists.
                    var partCurves = curveIds.Select(id => doc.GetElement(id)).OfType<MEPCurve>().ToList();
                    var memberEls = memberIds.Select(id => doc.GetElement(id)).Where(e => e != null).ToList();
                    MEPSystem wanted = targetEid == null ? null : doc.GetElement(targetEid) as MEPSystem;

                    // The part's systems must hold no run that stays, or re-typing would reach it.
                    var stuck = partCurves.Select(c => SystemOf(c)).Where(s => s != null)
                        .GroupBy(s => s.Id).Select(g => g.First()).ToList();
                    // For each system a part run is now in, any run in that system's network that
                    // is not in the part means the part was not separated, reported as
                    // NotSeparated with the divide diagnostics.
                    foreach (var s in stuck)
                    {
                        var wrong = MepSystemShared.Network(s).OfType<MEPCurve>().Where(c => !moved.ContainsKey(c.Id)).Select(c => c.Id.GetIdValue()).Take(10).ToList();
                        if (wrong.Count > 0)
                            throw new McpException(RevitError,
                                "After the cut Revit still has the part in one system with elements that stay (" + String.Join(", ", wrong) +
                                "...), so re-typing it would re-type them too. Nothing was changed. The part is probably still joined to the rest " +
                                "somewhere: check cuts, or pass the part as elementIds.",
                                new JObject { ["kind"] = "NotSeparated", ["systemId"] = s.Id.GetIdValue(), ["strayElementIds"] = McpJson.Ids(wrong), ["divide"] = divide });
                    }
                    // A run whose parameter cannot be set aborts the move, and the group rollback
                    // undoes everything.
                    foreach (var c in partCurves)
                        if (!SetSystemType(c, targetType.Id))
                            throw new McpException(RevitError, $"Revit would not set the system type on {AnnotationShared.Describe(doc, c.Id.GetIdValue())}. Nothing was changed.",
                                new JObject { ["kind"] = "ParameterNotSet", ["elementId"] = c.Id.GetIdValue() });
                    doc.Regenerate();

                    // Compares each staying run's system type with the recorded one; deleted runs
                    // are skipped. Any change is reported as RetypeLeaked.
                    var leaked = remainderTypes.Where(kv => { var e = doc.GetElement(kv.Key) as MEPCurve; return e != null && (MepCurveShared.SystemTypeOf(e)?.Id ?? ElementId.InvalidElementId) != kv.Value; })
                        .Select(kv => kv.Key.GetIdValue()).Take(10).ToList();
                    if (leaked.Count > 0)
                        throw new McpException(RevitError,
                            "Re-typing the part also re-typed runs that stay (" + String.Join(", ", leaked) + "...), so it was rolled back. Nothing was changed.",
                            new JObject { ["kind"] = "RetypeLeaked", ["elementIds"] = McpJson.Ids(leaked), ["divide"] = divide,
                                ["partSystemIds"] = McpJson.Ids(partCurves.Select(c => SystemOf(c)).Where(s => s != null).Select(s => s.Id.GetIdValue()).Distinct()),
                                ["leakedSystemIds"] = McpJson.Ids(leaked.Select(i => SystemOf(doc.GetElement(i.MakeElementId()))).Where(s => s != null).Select(s => s.Id.GetIdValue()).Distinct()) });

                    // The part's distinct systems after re-typing, used to decide whether name can
                    // be applied.
                    var partSystems = partCurves.Select(c => SystemOf(c)).Where(s => s != null)
                        .GroupBy(s => s.Id).Select(g => g.First()).ToList();

                    var notes = result_["notes"] as JArray ?? new JArray();
                    // With systemId, the part only takes the type; the note explains that Revit
                    // merges it with the target once their networks are piped together.
                    if (wanted != null)
                    {
                        notes.Add((JToken)$"The part now has system '{wanted.Name}''s type ('{targetType.Name}') but is a separate system (resultingSystems): Revit " +
                                  "joins two systems only when " +
                                  "their networks are piped together. Pipe it to the target's network (connect_runs / insert_pipes) and Revit merges them.");
                    }
                    else if (!String.IsNullOrWhiteSpace(name))
                    {
                        // A name applies only when the part forms exactly one system; a refused
                        // rename becomes a note instead of an error.
                        if (partSystems.Count == 1)
                        {
                            try { partSystems[0].Name = name.Trim(); }
                            catch (Exception ex) { notes.Add((JToken)$"Revit would not name the new system '{name.Trim()}' ({ex.Message}); it kept '{partSystems[0].Name}'."); }
                        }
                        else notes.Add((JToken)$"The part is {partSystems.Count} separate networks, so {partSystems.Count} systems; name was not applied. " +
                            $"Rename them with edit_mep_system.");
                    }
                    doc.Regenerate();

                    // Recomputed after renaming and regeneration so the reported summaries match
                    // the current model.
                    partSystems = partCurves.Select(c => SystemOf(c)).Where(s => s != null)
                        .GroupBy(s => s.Id).Select(g => g.First()).ToList();

                    // The rest of the source: the systems the staying ends of the cuts are in.
                    var remaining = stayingEnds.Select(se =>
                        {
                            Element owner = doc.GetElement(se.stayEid);
                            // The staying connector is found again by id among the owner's joint
                            // connectors; a missing owner, connector or system yields null, which
                            // is dropped.
                            Connector end = owner == null ? null : Ports(owner, domain).FirstOrDefault(c => c.Id == se.stayConn);
                            try { return end?.MEPSystem; }
                            catch { return null; }
                        })
                        .Where(s => s != null)
                        .GroupBy(s => s.Id).Select(g => g.First()).ToList();
                    // If the old source id no longer resolves to a system, dividing replaced it.
                    // The remaining system with the largest network takes the old name; for
                    // example, remainders of 40 and 3 elements give the name to the 40.
                    if (!(doc.GetElement(sourceEid) is MEPSystem) && remaining.Count > 0)
                    {
                        // Dividing replaced the source system: the largest of the rest gets its old name back.
                        var first = remaining.OrderByDescending(s => MepSystemShared.Network(s).Count).First();
                        if (first.Name != sourceName)
                        {
                            try { first.Name = sourceName; doc.Regenerate(); }
                            catch (Exception ex) { notes.Add((JToken)$"Revit would not give the rest of the system its old name '{sourceName}' back ({ex.Message}); it is '{first.Name}'."); }
                        }
                        notes.Add((JToken)$"Dividing replaced system {sourceEid.GetIdValue()}: the rest of '{sourceName}' is now systemId {first.Id.GetIdValue()} (remainingSystems).");
                    }

                    // resultingSystems holds the part's systems and remainingSystems those at the
                    // staying ends of the cuts.
                    result_["resultingSystems"] = new JArray(partSystems.Select(s => (JToken)MepSystemShared.Summary(doc, s)).ToArray());
                    result_["remainingSystems"] = new JArray(remaining.Select(s => (JToken)MepSystemShared.Summary(doc, s)).ToArray());
                    // Systems the divide made that are neither the part's nor the rest's.
                    var accounted = new HashSet<ElementId>(partSystems.Select(s => s.Id).Concat(remaining.Select(s => s.Id)));
                    // Adding the original source id lets a surviving source that is neither part
                    // nor rest be reported too; ids that no longer resolve to a system are left
                    // out.
                    var other = created.Concat(new[] { sourceEid }).Distinct()
                        .Where(id => !accounted.Contains(id) && doc.GetElement(id) is MEPSystem).ToList();
                    if (other.Count > 0)
                        result_["otherNetworksSplit"] = new JArray(other.Select(id => (JToken)MepSystemShared.Summary(doc, doc.GetElement(id) as MEPSystem)).ToArray());

                    // Each cut leaves an open connector on the staying side, and the advice
                    // depends on the domain.
                    if (cuts.Count > 0)
                        notes.Add((JToken)$"{cuts.Count} joint(s) were cut; the connector left open on each staying element (cuts[].fromElementId / fromConnectorId) is an open end: " +
                            (domain == Domain.DomainHvac ? "duct it on, or delete the takeoff / fitting there." : "cap it with cap_open_ends, or pipe it on."));
                    if (notes.Count > 0) result_["notes"] = notes;
                    // Divide diagnostics are always returned, even when the divide step was
                    // skipped.
                    result_["divide"] = divide;
                }
            });
        }

        /// <summary>
        /// Each connector of this element in the system, paired with each connector in the
        /// same system that it is joined to.
        /// </summary>
        private static IEnumerable<(Connector mine, Connector their)> SystemJoints(Element e, MEPSystem system, Domain domain)
        {
            // Lazily yields pairs, so each enumeration reads the model's current connections; both
            // sides must be in the given system, and only joint connectors of the domain are
            // considered.
            foreach (var c in Ports(e, domain))
            {
                if (!MepSystemShared.InSystem(c, system)) continue;
                foreach (var o in Joined(c))
                    if (MepSystemShared.InSystem(o, system))
                        yield return (c, o);
            }
        }

        /// <summary>
        /// Runs are curves, pipe and duct fittings and accessories are found by category, and
        /// everything else, including instances without a category, is a member.
        /// </summary>
        private static string KindOf(Element e)
        {
            if (e is MEPCurve) return "curve";
            if (e is FamilyInstance f && f.Category != null)
            {
                long cat = f.Category.Id.GetIdValue();
                if (FittingCats.Contains(cat)) return "fitting";
                if (AccessoryCats.Contains(cat)) return "accessory";
            }
            return "member";
        }

        /// <summary>
        /// An end or curve connector: one that can be joined to another element.
        /// </summary>
        private static bool IsJoint(Connector c)
        {
            // Reading ConnectorType can throw; such a connector is treated as not a joint.
            try { return c.ConnectorType == ConnectorType.End || c.ConnectorType == ConnectorType.Curve; }
            catch { return false; }
        }

        /// <summary>
        /// Returns an empty list when the element has no connector manager; a connector whose
        /// domain cannot be read is skipped.
        /// </summary>
        private static List<Connector> Ports(Element e, Domain domain)
        {
            var ports = new List<Connector>();
            var m = MepCurveShared.Manager(e);
            if (m == null) return ports;
            foreach (Connector c in m.Connectors)
            {
                try { if (c.Domain == domain && IsJoint(c)) ports.Add(c); } catch { }
            }
            return ports;
        }

        /// <summary>
        /// AllRefs can include the system itself, insulation or lining hosts and the element's own
        /// connectors; only joint connectors on other elements are kept. If enumeration throws, the
        /// connectors gathered so far are returned.
        /// </summary>
        private static List<Connector> Joined(Connector c)
        {
            var joined = new List<Connector>();
            try
            {
                foreach (Connector other in c.AllRefs)
                {
                    Element owner = other.Owner;
                    if (owner == null || owner.Id == c.Owner.Id || owner is MEPSystem) continue;
                    if (owner is InsulationLiningBase) continue;
                    if (!IsJoint(other)) continue;
                    joined.Add(other);
                }
            }
            catch { }
            return joined;
        }

        /// <summary>
        /// The element and connector fields describe the moving side, the from fields the staying
        /// side, and the point is taken from the moving connector's origin.
        /// </summary>
        private static JObject JointJson(Document doc, Joint j) => new JObject
        {
            ["elementId"] = j.Moving.Owner.Id.GetIdValue(), ["connectorId"] = j.Moving.Id, ["category"] = j.Moving.Owner.Category?.Name,
            ["fromElementId"] = j.Staying.Owner.Id.GetIdValue(), ["fromConnectorId"] = j.Staying.Id,
            ["fromCategory"] = j.Staying.Owner.Category?.Name, ["fromName"] = MepSystemShared.FamilyTypeName(j.Staying.Owner),
            ["point"] = McpGeom.Point(j.Moving.Origin)
        };

        /// <summary>
        /// Only runs report a system here; other elements, or a read that throws, give null.
        /// </summary>
        private static MEPSystem SystemOf(Element e)
        {
            try { if (e is MEPCurve m) return m.MEPSystem; } catch { }
            return null;
        }

        /// <summary>
        /// Sets the run's system type through the first writable duct / piping system type parameter it has.
        /// </summary>
        private static bool SetSystemType(MEPCurve m, ElementId typeId)
        {
            // The duct parameter is tried first; a parameter the run lacks comes back null and is
            // skipped. The first writable one decides the result, and a value that already matches
            // returns true without being set.
            var typeParams = new[] { BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM };
            foreach (var b in typeParams)
            {
                var p = m.get_Parameter(b);
                if (p == null || p.IsReadOnly) continue;
                // Already that type.
                if (p.AsElementId() == typeId) return true;
                return p.Set(typeId);
            }
            return false;
        }

        /// <summary>
        /// Plain holder compared by reference, which is why the loop check matches joints by owner
        /// and connector ids instead.
        /// </summary>
        private sealed class Joint
        {
            public Connector Moving;   // on the part
            public Connector Staying;  // on what stays, where it was joined
        }
    }
}
