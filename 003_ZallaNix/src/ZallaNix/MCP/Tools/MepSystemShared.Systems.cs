using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools;

/// <summary>What the MEP system tools (list, describe, create, edit, move) share about a system: finding it, its
/// members, its summary and the quantities it reports.</summary>
internal static partial class MepSystemShared
{
    /// <summary>The piping or duct system with the given id, or an error that names list_mep_systems.</summary>
    public static MEPSystem RequireSystem(Document doc, long id)
    {
        // Only piping and mechanical systems pass. Other MEPSystem kinds, such as electrical
        // circuits, are refused with the same error.
        if (doc.GetElement(id.MakeElementId()) is MEPSystem s && (s is PipingSystem || s is MechanicalSystem)) return s;
        throw new McpException(-32002,
            $"systemId {id} is not a piping or duct system (got {AnnotationShared.Describe(doc, id)}). list_mep_systems lists them.",
            new JObject { ["kind"] = "NotAnMepSystem", ["elementId"] = id });
    }

    /// <summary>The piping or duct system type with the given id, or an error that names the tools that list them.</summary>
    public static MEPSystemType RequireSystemType(Document doc, long id)
    {
        if (doc.GetElement(id.MakeElementId()) is MEPSystemType t && (t is PipingSystemType || t is MechanicalSystemType)) return t;
        throw new McpException(-32002,
            $"systemTypeId {id} is not a piping or duct system type (got {AnnotationShared.Describe(doc, id)}). See {MepSettingsShared.SystemTypeLister}.",
            new JObject { ["kind"] = "NotASystemType", ["elementId"] = id });
    }

    /// <summary>
    /// Callers treat every system that is not mechanical as piping.
    /// </summary>
    public static bool IsDuct(MEPSystem system) => system is MechanicalSystem;

    /// <summary>
    /// Any system type that is not mechanical maps to the piping domain.
    /// </summary>
    static Domain DomainOf(MEPSystemType type) => type is MechanicalSystemType ? Domain.DomainHvac : Domain.DomainPiping;

    /// <summary>Everything in a system, each once: its members (fixtures, terminals, equipment) and its network of
    /// runs and fittings.</summary>
    public static List<Element> Members(MEPSystem system)
    {
        var list = new List<Element>();
        // If reading Elements throws, the list falls back to the network alone instead of failing.
        try { foreach (Element e in system.Elements) list.Add(e); } catch { }
        list.AddRange(Network(system));
        // Members and network can name the same element, so duplicates are dropped by id and the
        // first occurrence is kept.
        return list.GroupBy(e => e.Id).Select(g => g.First()).ToList();
    }

    /// <summary>The system classification of a system, from its type.</summary>
    public static string Classification(Document doc, MEPSystem system) =>
        (doc.GetElement(system.GetTypeId()) as MEPSystemType)?.SystemClassification.ToString();

    /// <summary>Is this connector in the system?</summary>
    public static bool InSystem(Connector c, MEPSystem system)
    {
        // The connector's MEPSystem getter can throw. A null connector or a throw counts as not in
        // the system.
        try { return c?.MEPSystem != null && c.MEPSystem.Id == system.Id; }
        catch { return false; }
    }

    /// <summary>Is the element joined by a connector to a run or fitting of the system's network?</summary>
    public static bool ConnectedToNetwork(Element e, MEPSystem system)
    {
        // The network is read again on every call. Callers that loop over many elements pay for it
        // each time.
        var network = new HashSet<ElementId>(Network(system).Select(n => n.Id));
        var cm = MepCurveShared.Manager(e);
        if (cm == null) return false;
        foreach (Connector c in cm.Connectors)
            foreach (Connector p in MepCurveShared.Partners(c))
                if (p.Owner.Id != e.Id && network.Contains(p.Owner.Id)) return true;
        return false;
    }

    /// <summary>"Family: Type" for a family instance, the element's name otherwise.</summary>
    public static string FamilyTypeName(Element e)
    {
        // A family instance without a symbol falls through to the plain name. A null element gives
        // null.
        if (e is FamilyInstance fi && fi.Symbol != null) return fi.Symbol.FamilyName + ": " + fi.Symbol.Name;
        return e == null ? null : RoomToolsShared.SafeName(e);
    }

    /// <summary>The connector of the element that can be the base equipment of a system of this type: one of the
    /// type's domain and classification, preferring the one already in the system, then one in no system.</summary>
    public static Connector BaseConnector(Document doc, long id, MEPSystemType type, MEPSystem system = null)
    {
        Element e = MepCurveShared.RequireElement(doc, id, "baseEquipmentId");
        // A run, or any element that is not a family instance, is refused before its connectors
        // are looked at.
        if (e is MEPCurve || !(e is FamilyInstance))
            throw new McpException(-32003,
                $"baseEquipmentId {id} ({AnnotationShared.Describe(doc, id)}) is not equipment: a system's base is the equipment it starts from (a pump, a water heater, an air handler).",
                new JObject { ["kind"] = "NotEquipment", ["elementId"] = id });
        var candidates = MepCurveShared.EndConnectors(e, DomainOf(type)).Where(c => MepCurveShared.Accepts(c, type)).ToList();
        if (candidates.Count == 0)
            throw new McpException(-32003,
                $"baseEquipmentId {id} ({AnnotationShared.Describe(doc, id)}) has no {(type is MechanicalSystemType ? "duct" : "piping")} connector of " +
                $"{type.SystemClassification}, the classification of system type '{type.Name}'. get_connectors lists its connectors.",
                new JObject { ["kind"] = "NoMatchingConnector", ["elementId"] = id });
        // Preference order: a connector already in this system, then one in no system, then the
        // first matching connector. If reading MEPSystem throws, that connector is not treated as
        // free.
        return candidates.FirstOrDefault(c => system != null && InSystem(c, system))
            ?? candidates.FirstOrDefault(c => { try { return c.MEPSystem == null; } catch { return false; } })
            ?? candidates[0];
    }

    /// <summary>Puts into <paramref name="set"/> the connectors by which each element joins a system of this type:
    /// a run's or fitting's connectors of the type's domain, a fixture's or equipment's of the type's classification.
    /// Elements already in <paramref name="system"/> are listed in <paramref name="alreadyMembers"/> instead.
    /// An element that does not exist, or has no such connector, is refused before anything is written.</summary>
    public static void AddMembers(Document doc, IEnumerable<long> ids, MEPSystemType type, ConnectorSet set,
        MEPSystem system = null, List<long> alreadyMembers = null)
    {
        // Members include the network, so runs and fittings already in the system are also
        // reported as already members.
        var inSystem = system == null ? new HashSet<long>() : new HashSet<long>(Members(system).Select(e => e.Id.GetIdValue()));
        Domain domain = DomainOf(type);
        foreach (long id in ids)
        {
            Element e = MepCurveShared.RequireElement(doc, id, "elementIds entry");
            // The element is resolved before the membership check, so an unknown id fails even
            // when it is listed twice.
            if (inSystem.Contains(id)) { alreadyMembers?.Add(id); continue; }
            var ports = MepCurveShared.EndConnectors(e, domain);
            if (ports.Count == 0)
                throw new McpException(-32003,
                    $"Element {id} ({AnnotationShared.Describe(doc, id)}) has no {(domain == Domain.DomainHvac ? "duct" : "piping")} connector, so it cannot join a system of type '{type.Name}'.",
                    new JObject { ["kind"] = "NoConnector", ["elementId"] = id });
            // Runs and mechanical fittings join by domain alone. Only fixtures and equipment are
            // matched by classification.
            bool network = e is MEPCurve || e is FamilyInstance fi && fi.MEPModel is MechanicalFitting;
            var fit = network ? ports : ports.Where(c => MepCurveShared.Accepts(c, type)).ToList();
            if (fit.Count == 0)
                throw new McpException(-32003,
                    $"Element {id} ({AnnotationShared.Describe(doc, id)}) has no connector of {type.SystemClassification}, the classification of system type '{type.Name}' " +
                    $"(its connectors are {string.Join(", ", ports.Select(c => MepCurveShared.ConnectorClassification(c) ?? "unclassified").Distinct())}).",
                    new JObject { ["kind"] = "ClassificationMismatch", ["elementId"] = id });
            // Every accepted connector goes into the set, so an element with two matching
            // connectors contributes both.
            foreach (var c in fit) set.Insert(c);
        }
    }

    /// <summary>One system in brief: id, name, type and classification, base equipment, how many members and network
    /// elements it has, and its flow.</summary>
    public static JObject Summary(Document doc, MEPSystem system)
    {
        bool duct = IsDuct(system);
        var type = doc.GetElement(system.GetTypeId()) as MEPSystemType;
        // Stays JSON null when there is no base equipment or when reading it throws.
        JToken baseEq = JValue.CreateNull();
        try
        {
            var b = system.BaseEquipment;
            if (b != null) baseEq = new JObject { ["elementId"] = b.Id.GetIdValue(), ["name"] = FamilyTypeName(b) };
        }
        catch { }
        var network = Network(system);
        var o = new JObject
        {
            ["systemId"] = system.Id.GetIdValue(),
            ["name"] = system.Name,
            ["domain"] = duct ? "duct" : "piping",
            ["systemTypeId"] = type?.Id.GetIdValue(),
            ["systemTypeName"] = type?.Name,
            ["classification"] = type?.SystemClassification.ToString(),
            ["baseEquipment"] = baseEq,
            ["memberCount"] = Members(system).Count(e => !network.Any(n => n.Id == e.Id)),
            ["networkElementCount"] = network.Count,
        };
        // If GetFlow throws, the flow key is left out rather than failing the summary.
        try { o["flow"] = Flow(duct ? ((MechanicalSystem)system).GetFlow() : ((PipingSystem)system).GetFlow(), duct); } catch { }
        return o;
    }

    /// <summary>How many systems of each classification, over the whole list.</summary>
    public static JObject RollUp(Document doc, IEnumerable<MEPSystem> systems)
    {
        var o = new JObject();
        // Systems with no type classification are grouped as "Undefined". The ordinal sort keeps
        // the key order the same from run to run.
        foreach (var g in systems.GroupBy(s => Classification(doc, s) ?? "Undefined").OrderBy(g => g.Key, StringComparer.Ordinal))
            o[g.Key] = g.Count();
        return o;
    }

    /// <summary>
    /// Duct values use the HVAC specs and piping values use the piping specs; the same pattern
    /// holds for the three helpers below.
    /// </summary>
    public static JObject Flow(double v, bool duct) => McpUnits.Q(duct ? SpecTypeId.AirFlow : SpecTypeId.Flow, v);

    public static JObject Velocity(double v, bool duct) => McpUnits.Q(duct ? SpecTypeId.HvacVelocity : SpecTypeId.PipingVelocity, v);

    public static JObject Friction(double v, bool duct) => McpUnits.Q(duct ? SpecTypeId.HvacFriction : SpecTypeId.PipingFriction, v);

    public static JObject Pressure(double v, bool duct) => McpUnits.Q(duct ? SpecTypeId.HvacPressure : SpecTypeId.PipingPressure, v);
}
