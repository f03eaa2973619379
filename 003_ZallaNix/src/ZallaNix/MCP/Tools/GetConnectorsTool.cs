/*
 * Answers a read-only request for the MEP connectors of Revit elements, picked either by explicit
 * element ids or by a scope of categories, a system and a level. ExecuteAsync checks and parses
 * the arguments before dispatching into Revit. There, ScopedElementIds turns a scope into a sorted
 * id list, and GetConnectorManager finds each element's connectors. DescribeConnector then turns
 * each connector into JSON, with resolved piping loads attached from ResolvedLoads. Everything
 * runs inside a transaction group that is always rolled back, so any side effects of reading are
 * discarded. Per-property failures are swallowed by small Add* helpers, so one unreadable value
 * does not lose the rest of an entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using ZallaNix.PipeSizing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Read pipe / duct / electrical elements and the ConnectorManager of each. Every
    /// connector reports size, domain, type, flow direction, position and what it is
    /// joined to, plus circuit data for electrical connectors.
    /// </summary>
    internal static class GetConnectorsTool
    {
        /// <summary>
        /// Validates arguments synchronously, so bad input throws before any Revit work is queued,
        /// then builds { results, notFoundElementIds } and adds totalElementCount and truncated in
        /// scoped mode.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");

            // Either a non-empty elementIds list or a non-empty scope must be given, never both.
            // The three checks below enforce that, and a level on its own is rejected as too
            // broad.
            var ids = ArgParse.ReadIdList(args["elementIds"]);
            var categoryNames = new List<string>();
            // Non-string entries are dropped silently; string entries are trimmed and validated
            // later by ParseCategory.
            if (args["categories"] is JArray cats)
                foreach (var t in cats)
                    if (t != null && t.Type == JTokenType.String) categoryNames.Add(((string)t).Trim());
            var systemId = args.Value<long?>("systemId");
            var levelId  = args.Value<long?>("levelId");
            bool scoped = categoryNames.Count > 0 || systemId.HasValue || levelId.HasValue;

            if (ids.Count > 0 && scoped)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Pass elementIds OR a scope (categories / systemId / levelId), not both.");
            if (ids.Count == 0 && !scoped)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Pass elementIds, or a scope: categories (e.g. [\"OST_PipeFitting\"]), systemId and/or levelId.");
            if (levelId.HasValue && categoryNames.Count == 0 && !systemId.HasValue)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "levelId narrows categories or systemId; pass one of them too.");

            // openOnly works at two levels. In scoped mode it drops elements with no open
            // connector, and in both modes it drops closed connectors from each entry.
            bool openOnly = args.Value<bool?>("openOnly") ?? false;
            // maxResults is applied only to the scoped id list below; an explicit elementIds list
            // is processed in full.
            int maxResults = ArgParse.ReadMaxResults(args, 100);

            // Optional per-connector narrowing within the resolved elements, for callers
            // that only want some of an element's connectors.
            HashSet<int> connectorIdFilter = null;
            // An absent or empty connectorIds array means no filtering. Any null or non-integer
            // entry fails the whole request rather than being skipped, e.g. ["1", 2] is accepted
            // but ["a"] throws InvalidParams.
            if (args["connectorIds"] is JArray connectorIdsJson && connectorIdsJson.Count > 0)
            {
                connectorIdFilter = new HashSet<int>();
                foreach (var tok in connectorIdsJson)
                {
                    if (tok == null || tok.Type == JTokenType.Null
                        || !int.TryParse(tok.ToString(), out int cidVal))
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"connectorIds entry {(tok == null || tok.Type == JTokenType.Null ? "null" : $"'{tok}'")} is not a connector id (integer).");
                    connectorIdFilter.Add(cidVal);
                }
            }

            // Everything touching the document runs inside this callback; the args were already
            // validated above.
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                // Warnings and dialogs are suppressed so that reading connectors cannot block on
                // UI. The transaction group gives a single scope that is rolled back at the end.
                using (new SuppressRevitWarnings(doc.Application, true))
                using (new SuppressRevitDialogs(uiapp, (int)TaskDialogResult.Ok))
                using (var group = new TransactionGroup(doc, "Get connectors (MCP, read-only)"))
                {
                    group.Start();

                    var results = new JArray();
                    var notFound = new JArray();
                    // -1 marks "not counted"; it is only reported in scoped mode, where it is
                    // overwritten with the real count before truncation.
                    int totalElementCount = -1;
                    ConnectorLoadsReader loads = new ConnectorLoadsReader();

                    var idsToProcess = ids;
                    if (scoped)
                    {
                        var scopedIds = ScopedElementIds(doc, categoryNames, systemId, levelId, openOnly);
                        totalElementCount = scopedIds.Count;
                        // ScopedElementIds returns ids in ascending order, so truncation keeps the
                        // lowest ids. With 250 matches and maxResults 100, ids 1–100 of the sorted
                        // list are described, totalElementCount is 250, and truncated is set.
                        idsToProcess = scopedIds.Take(maxResults).ToList();
                    }

                    foreach (var elementId in idsToProcess)
                    {
                        var element = doc.GetElement(elementId.MakeElementId());
                        // Ids that no longer resolve are listed separately instead of failing the
                        // request.
                        if (element == null) { notFound.Add(elementId); continue; }

                        var entry = new JObject
                        {
                            ["elementId"] = elementId,
                            ["name"] = SafeStr(() => element.Name),
                            ["category"] = SafeStr(() => element.Category?.Name),
                        };

                        var cm = GetConnectorManager(element);
                        // Elements without connectors still get an entry with count 0, so callers
                        // can tell "no connectors" apart from "not found".
                        if (cm == null)
                        {
                            entry["connectorCount"] = 0;
                            entry["connectors"] = new JArray();
                            entry["note"] = "Element has no MEP connectors (no ConnectorManager).";
                            results.Add(entry);
                            continue;
                        }

                        var connectors = new JArray();
                        try
                        {
                            // Resolved load values for the element's piping connectors, when it has any.
                            var resolved = ResolvedLoads(element, cm, loads);
                            foreach (Connector c in cm.Connectors)
                            {
                                if (connectorIdFilter != null)
                                {
                                    int cid;
                                    // A connector whose id cannot be read can never match the
                                    // filter, so it is skipped.
                                    try { cid = c.Id; } catch { continue; }
                                    if (!connectorIdFilter.Contains(cid)) continue;
                                }
                                if (openOnly && !IsOpenJoint(c)) continue;
                                var cEntry = DescribeConnector(c, element);
                                if (resolved != null && resolved.TryGetValue(c.Id, out var r))
                                    cEntry["resolvedLoads"] = ResolvedLoadsJson(r);
                                connectors.Add(cEntry);
                            }
                        }
                        catch (Exception ex) { entry["note"] = "Failed to enumerate connectors: " + ex.Message; }

                        entry["connectorCount"] = connectors.Count;
                        entry["connectors"] = connectors;
                        results.Add(entry);
                    }

                    var data = new JObject { ["results"] = results, ["notFoundElementIds"] = notFound };
                    if (scoped)
                    {
                        data["totalElementCount"] = totalElementCount;
                        // truncated is only added when something was cut off; it is never written
                        // as false.
                        if (totalElementCount > idsToProcess.Count) data["truncated"] = true;
                    }

                    // Rolled back rather than committed, so the document is left as it was found.
                    group.RollBack();
                    return (JToken)data;
                }
            });
        }

        // The resolved load values for cm's piping connectors — null for anything that is
        // not a family instance, for pipe fittings and accessories, and for elements
        // without piping connectors.
        private static Dictionary<int, ResolvedConnector> ResolvedLoads(Element e, ConnectorManager cm, ConnectorLoadsReader loads)
        {
            // Pipes, ducts and other non-family elements get no load data; neither do pipe
            // fittings and accessories.
            if (!(e is FamilyInstance) || e.Category == null) return null;
            long cat = e.Category.Id.GetIdValue();
            if (cat == (long)BuiltInCategory.OST_PipeFitting || cat == (long)BuiltInCategory.OST_PipeAccessory) return null;

            var connectors = new List<Connector>();
            try
            {
                // Reference connectors and non-piping connectors are excluded. The index order of
                // this list is what ties each connector to its resolved result below.
                foreach (Connector c in cm.Connectors)
                    if (c.Domain == Domain.DomainPiping && c.ConnectorType != ConnectorType.Reference)
                        connectors.Add(c);
            }
            catch { return null; }
            if (connectors.Count == 0) return null;

            ResolvedFixture resolved;
            // Only InvalidOperationException is treated as "no load data"; any other exception
            // propagates to the caller's enumeration catch.
            try { resolved = loads.Resolve(e, connectors); }
            catch (InvalidOperationException) { return null; }

            var map = new Dictionary<int, ResolvedConnector>();
            // resolved.Connectors is read by position, so entry i belongs to connectors[i]. The
            // map is keyed by connector id so that DescribeConnector results can look it up.
            for (int i = 0; i < connectors.Count; i++) map[connectors[i].Id] = resolved.Connectors[i];
            return map;
        }

        /// <summary>
        /// Emits one object per named value, keyed by its name; a later value with the same name
        /// replaces an earlier one.
        /// </summary>
        private static JObject ResolvedLoadsJson(ResolvedConnector r)
        {
            var values = new JObject();
            foreach (var v in r.Values)
            {
                var o = new JObject
                {
                    ["value"] = Math.Round(v.Value, 4),
                    ["source"] = v.Source.ToString().ToLowerInvariant(),
                };
                // fromParameter appears only when a parameter backs the value; it is never written
                // as false.
                if (v.Parameter != null) o["fromParameter"] = true;
                values[v.Name] = o;
            }
            var result = new JObject { ["values"] = values };
            // withoutValues is reported only when true.
            if (r.WithoutValues) result["withoutValues"] = true;
            return result;
        }

        // An open joint: still wanting its partner. Electrical connectors and connectors
        // without a domain are left out.
        private static bool IsOpenJoint(Connector c)
        {
            // Any exception while reading domain or open state counts as "not open", so openOnly
            // filtering drops unreadable connectors instead of failing.
            try { return c.Domain != Domain.DomainElectrical && (int)c.Domain != 0 && MepConnectivity.IsOpen(c); }
            catch { return false; }
        }

        // Resolves a scope into element ids. systemId wins over categories (a system
        // already IS a connected group); openOnly keeps the elements with a not-yet-joined
        // connector. Deterministic order (raw id).
        private static List<long> ScopedElementIds(Document doc, List<string> categoryNames,
            long? systemId, long? levelId, bool openOnly)
        {
            // With a systemId, candidates are the system's members plus its piping or duct
            // network, optionally narrowed by category. Without one, candidates are all non-type
            // elements in the listed categories.
            System.Collections.Generic.IEnumerable<Element> candidates;
            if (systemId.HasValue)
            {
                // An id that exists but is not an MEPSystem is rejected with code -32002 and kind
                // NotASystem, and the message describes what the id actually is.
                if (!(doc.GetElement(systemId.Value.MakeElementId()) is MEPSystem system))
                    throw new McpException(-32002,
                        $"systemId {systemId.Value} is not an MEP system (got {AnnotationShared.Describe(doc, systemId.Value)}).",
                        new JObject { ["kind"] = "NotASystem" });
                var members = new List<Element>();
                // Enumeration failures are swallowed and leave a partial list. Members that also
                // appear in the network are added twice; the SortedSet below removes the
                // duplicates.
                try { foreach (Element m in system.Elements) members.Add(m); } catch { }
                // Also collect the elements of the piping / duct network.
                try
                {
                    var network = (system as PipingSystem)?.PipingNetwork ?? (system as MechanicalSystem)?.DuctNetwork;
                    if (network != null) foreach (Element m in network) members.Add(m);
                }
                catch { }
                candidates = members;
                if (categoryNames.Count > 0)
                {
                    // Built eagerly, so an unknown category name throws here before any candidate
                    // is examined.
                    var cats = new HashSet<long>(categoryNames.Select(n => (long)ParseCategory(n)));
                    candidates = candidates.Where(e => e.Category != null && cats.Contains(e.Category.Id.GetIdValue()));
                }
            }
            else
            {
                // Distinct avoids passing the same category twice when names differ only in prefix
                // or case, e.g. "PipeFitting" and "ost_pipefitting".
                var cats = categoryNames.Select(ParseCategory).Distinct().ToList();
                candidates = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .WherePasses(new ElementMulticategoryFilter(cats))
                    .ToElements();
            }

            // LevelId narrowing: an element belongs to a level through its ReferenceLevel
            // (pipe/duct), otherwise through plain LevelId (fittings, fixtures). levelId
            // must verify as a Level first.
            var levelElementId = levelId.HasValue ? levelId.Value.MakeElementId() : null;
            // The level is checked only after candidates are gathered, so a bad category or system
            // id is reported ahead of a bad level id.
            if (levelElementId != null && !(doc.GetElement(levelElementId) is Level))
                throw new McpException(-32002,
                    $"levelId {levelId.Value} is not a Level (got {AnnotationShared.Describe(doc, levelId.Value)}).",
                    new JObject { ["kind"] = "NotALevel" });

            // A SortedSet both removes duplicate ids and gives the ascending order that makes
            // maxResults truncation repeatable.
            var ids = new SortedSet<long>();
            foreach (var e in candidates)
            {
                // System elements themselves and category-less elements are never reported, even
                // when they appear among a system's members.
                if (e == null || e is MEPSystem || e.Category == null) continue;
                var cm = GetConnectorManager(e);
                if (cm == null) continue;                    // no connectors
                if (levelElementId != null)
                {
                    var levelOf = e is MEPCurve mc ? mc.ReferenceLevel?.Id : e.LevelId;
                    // Family instances with no usable level fall back to ArgParse.ResolveLevel;
                    // MEP curves without a ReferenceLevel get no fallback and are dropped.
                    if ((levelOf == null || levelOf == ElementId.InvalidElementId) && e is FamilyInstance)
                    {
                        levelOf = ArgParse.ResolveLevel(doc, e)?.Id;
                    }
                    if (levelOf != levelElementId) continue;
                }
                if (openOnly)
                {
                    bool open = false;
                    // One open connector is enough to keep the element. An enumeration failure
                    // leaves open false, which drops the element.
                    try { foreach (Connector c in cm.Connectors) if (IsOpenJoint(c)) { open = true; break; } }
                    catch { }
                    if (!open) continue;
                }
                ids.Add(e.Id.GetIdValue());
            }
            return ids.ToList();
        }

        private static BuiltInCategory ParseCategory(string name)
        {
            // The OST_ prefix is optional and matching ignores case, so " pipefitting " becomes
            // "OST_pipefitting" and parses as OST_PipeFitting. Parsed values equal to -1 are
            // rejected like unknown names.
            var n = (name ?? "").Trim();
            if (!n.StartsWith("OST_", StringComparison.OrdinalIgnoreCase)) n = "OST_" + n;
            if (Enum.TryParse(n, true, out BuiltInCategory bic) && (long)bic != -1L) return bic;
            throw new McpException(McpErrorCodes.InvalidParams,
                $"categories entry '{name}' is not a Revit category name. Use the BuiltInCategory name, e.g. OST_PipeFitting, OST_PipeCurves, OST_DuctTerminal, OST_PlumbingFixtures, OST_MechanicalEquipment, OST_ElectricalFixtures.",
                new JObject { ["kind"] = "UnknownCategory" });
        }

        // FamilyInstance (fittings, accessories, terminals, equipment) via its MEP model;
        // MEPCurve (pipes, ducts, conduits) directly. Null when the element carries no MEP
        // connectors at all.
        internal static ConnectorManager GetConnectorManager(Element e)
        {
            // Any exception is reported as null, so callers treat unreadable elements the same as
            // elements without connectors.
            try
            {
                switch (e)
                {
                    // A family instance without an MEP model yields null through the ?. chain.
                    case FamilyInstance fi: return fi.MEPModel?.ConnectorManager;
                    case MEPCurve mc: return mc.ConnectorManager;
                    default: return null;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds one connector's JSON. Keys whose values cannot be read are omitted instead of
        /// being set to null, except the panel fields, which are always present for circuited
        /// connectors.
        /// </summary>
        private static JObject DescribeConnector(Connector c, Element owner)
        {
            var o = new JObject();
            AddInt(o, "connectorId", () => c.Id);

            // If the domain cannot be read it stays Undefined, and every domain-specific block
            // below is skipped.
            Domain domain = Domain.DomainUndefined;
            try
            {
                domain = c.Domain;
                var s = domain.ToString();
                // Strips the enum prefix, e.g. DomainPiping becomes "Piping".
                o["domain"] = s.StartsWith("Domain") ? s.Substring(6) : s;
            }
            catch { }

            AddStr(o, "connectorType", () => c.ConnectorType.ToString());
            AddBool(o, "isConnected", () => c.IsConnected);
            AddStr(o, "description", () => c.Description);

            switch (domain)
            {
                case Domain.DomainElectrical:
                    AddStr(o, "systemType", () => c.ElectricalSystemType.ToString());
                    break;
                case Domain.DomainHvac:
                    AddStr(o, "systemType", () => c.DuctSystemType.ToString());
                    try { o["flow"] = MepConnectivity.Flow(c.Flow, true); } catch { }
                    break;
                case Domain.DomainPiping:
                    AddStr(o, "systemType", () => c.PipeSystemType.ToString());
                    try { o["flow"] = MepConnectivity.Flow(c.Flow, false); } catch { }
                    break;
            }

            // Cable tray / conduit connectors get shape and size but no systemType, flow or
            // system.
            if (domain == Domain.DomainPiping || domain == Domain.DomainHvac
                || domain == Domain.DomainCableTrayConduit)
            {
                AddStr(o, "shape", () => c.Shape.ToString());
                MepConnectivity.AddSize(o, c);
            }

            // Piping/HVAC connectors report the MEP system they belong to.
            if (domain == Domain.DomainPiping || domain == Domain.DomainHvac)
            {
                try
                {
                    var sys = c.MEPSystem;
                    if (sys != null)
                    {
                        o["systemId"] = sys.Id.GetIdValue();
                        o["systemName"] = sys.Name;
                    }
                }
                catch { }
            }

            // Electrical connectors are reached through the circuit.
            if (domain == Domain.DomainElectrical)
            {
                try
                {
                    var es = FindConnectedElectricalSystem(c);
                    // A circuit object that is no longer valid is reported as not circuited.
                    bool circuited = es != null && es.IsValidObject;
                    o["isCircuited"] = circuited;
                    if (circuited)
                    {
                        o["circuitId"] = es.Id.GetIdValue();
                        AddStr(o, "circuitNumber", () => es.CircuitNumber);

                        // BaseEquipment is the panel the circuit draws from -- null when
                        // the circuit was never assigned to a panel.
                        Element panel = null;
                        try { panel = es.BaseEquipment; } catch { }
                        bool connected = panel != null;
                        o["connectedToPanel"] = connected;
                        // panelId and panelName are written as explicit nulls, so the keys exist
                        // whether or not a panel feeds the circuit.
                        o["panelId"] = connected ? panel.Id.GetIdValue() : (JToken)JValue.CreateNull();
                        o["panelName"] = connected ? SafeStr(() => es.PanelName) : (JToken)JValue.CreateNull();
                        if (!connected)
                            o["circuitNote"] = "This circuit is not fed by any panel — the device is wired but the circuit was never assigned. Assign it to a panel in Revit (Electrical Circuits > Select Panel).";

                        // Internal units are converted to volts, VA and amps. Non-finite results
                        // are dropped by AddNum.
                        AddNum(o, "circuitVoltageVolts", () => UnitUtils.ConvertFromInternalUnits(es.Voltage, UnitTypeId.Volts));
                        AddNum(o, "circuitApparentLoadVA", () => UnitUtils.ConvertFromInternalUnits(es.ApparentLoad, UnitTypeId.VoltAmperes));
                        AddNum(o, "circuitApparentCurrentAmps", () => UnitUtils.ConvertFromInternalUnits(es.ApparentCurrent, UnitTypeId.Amperes));
                    }
                }
                catch { }
            }

            // Where it is and which way it points.
            try
            {
                var org = c.Origin;
                if (org != null) o["origin"] = McpGeom.Point(org);
            }
            catch { }
            try
            {
                // BasisZ of the connector's coordinate system is reported as the direction it
                // faces.
                var bz = c.CoordinateSystem?.BasisZ;
                if (bz != null) o["direction"] = McpGeom.Direction(bz);
            }
            catch { }

            // This is the connector's Direction enum, distinct from the "direction" vector above.
            AddStr(o, "flowDirection", () => c.Direction.ToString());

            // Adjacency — the elements at the end of the joins; a connector can be joined
            // to several things. Excluded: systems, insulation / lining, and the element
            // itself.
            var connectedTo = new JArray();
            var seenIds = new HashSet<long>();
            try
            {
                // Each ref is read in its own try, so one bad ref does not hide the remaining
                // joins.
                foreach (Connector r in c.AllRefs)
                {
                    try
                    {
                        var ro = r.Owner;
                        if (ro == null || !ro.IsValidObject) continue;
                        if (ro is MEPSystem || ro is InsulationLiningBase) continue;  // host/infrastructure, not a join
                        long id = ro.Id.GetIdValue();
                        if (id == owner.Id.GetIdValue()) continue;
                        // When several refs lead to one element, only the first ref's connectorId
                        // is kept for it.
                        if (!seenIds.Add(id)) continue;    // dedupe: several connectors, same element
                        var jo = new JObject { ["elementId"] = id };
                        AddInt(jo, "connectorId", () => r.Id);
                        AddStr(jo, "category", () => ro.Category?.Name);
                        connectedTo.Add(jo);
                    }
                    catch { }
                }
            }
            catch { }
            // Always present, possibly empty, even when AllRefs could not be enumerated.
            o["connectedTo"] = connectedTo;
            return o;
        }

        // Walks a connector's AllRefs for the first member that is an electrical
        // circuit element.
        internal static ElectricalSystem FindConnectedElectricalSystem(Connector c)
        {
            // Returns the first ElectricalSystem owner among the refs, or null when none is found
            // or enumeration fails.
            try
            {
                foreach (Connector r in c.AllRefs)
                {
                    try { if (r.Owner is ElectricalSystem es) return es; }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        // Best-effort property setters: anything that throws (wrong domain, non-finite
        // value, unsupported API surface) is silently skipped so the rest of the entry
        // still reports. Helpers instead of duplicating the try/catch at every site.
        private static void AddInt(JObject o, string key, Func<long> f) { try { o[key] = f(); } catch { } }
        /// <summary>
        /// AddBool always writes the value when it can be read, including false.
        /// </summary>
        private static void AddBool(JObject o, string key, Func<bool> f) { try { o[key] = f(); } catch { } }
        private static void AddNum(JObject o, string key, Func<double> f)
        {
            // NaN and ±Infinity are not valid JSON numbers, so they are skipped rather than
            // written.
            try { double v = f(); if (!double.IsNaN(v) && !double.IsInfinity(v)) o[key] = v; } catch { }
        }
        private static void AddStr(JObject o, string key, Func<string> f)
        {
            // Empty strings are treated like missing values and the key is omitted.
            try { var v = f(); if (!string.IsNullOrEmpty(v)) o[key] = v; } catch { }
        }
        private static JToken SafeStr(Func<string> f)
        {
            // Unlike AddStr, this always yields a value, "" on null or exception, so fields such
            // as name and category are always present.
            try { return f() ?? ""; } catch { return ""; }
        }
    }
}
