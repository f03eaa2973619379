/*
 * Detects runs that change system type as a side effect of retyping others. Snapshot runs before
 * the change and records, for every other curve reachable through the requested curves' piping or
 * duct systems, its current type id. Report runs afterwards, compares those ids with the current
 * ones, and returns a JSON summary of the differences, or null if there are none.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools;

internal static class SystemTypeReach
{
    // Before the change: the set already spoken for (perfectly fine), and the systems the whole run sits on now, with their type.
    public static System.Collections.Generic.Dictionary<ElementId, ElementId> Snapshot(System.Collections.Generic.IEnumerable<MEPCurve> requested)
    {
        var inRequested = new System.Collections.Generic.HashSet<ElementId>(requested.Select(m => m.Id));
        var beforeType = new System.Collections.Generic.Dictionary<ElementId, ElementId>();
        var systems = new System.Collections.Generic.HashSet<ElementId>();
        foreach (MEPCurve m in requested)
        {
            MEPSystem? sys = null;
            // A curve whose system getter throws is treated as having no system.
            try { sys = m.MEPSystem; } catch { }
            if (sys is null || !systems.Add(sys.Id)) continue;  // this is what bounds the walk: itself, then never twice
            if (sys is not PipingSystem and not MechanicalSystem) continue;
            foreach (Element e in MepSystemShared.Network(sys))
            {
                // Requested curves are excluded so only bystanders are reported. A neighbour
                // reached through two systems keeps the type recorded first.
                if (e is not MEPCurve neighbour || inRequested.Contains(neighbour.Id) || beforeType.ContainsKey(neighbour.Id)) continue;
                // InvalidElementId stands for no type, so a run that gains or loses a type still
                // compares as changed.
                beforeType[neighbour.Id] = MepCurveShared.SystemTypeOf(neighbour)?.Id ?? ElementId.InvalidElementId;
            }
        }
        return beforeType;
    }

    public static JObject? Report(Document doc, System.Collections.Generic.Dictionary<ElementId, ElementId> snap)
    {
        var changed = new System.Collections.Generic.List<MEPCurve>();
        foreach (var kv in snap)
        {
            if (doc.GetElement(kv.Key) is not MEPCurve m) continue;  // gone entirely: there is nothing to tell
            ElementId after = MepCurveShared.SystemTypeOf(m)?.Id ?? ElementId.InvalidElementId;
            // For example, a neighbour snapped with type T1 that now has T2 is listed; one still
            // on T1 is dropped.
            if (after != kv.Value) changed.Add(m);
        }
        if (changed.Count == 0) return null;

        var bySystem = new JArray();
        // Curves whose system cannot be read are not grouped, so the group counts may add up to
        // less than the total.
        foreach (var g in changed.GroupBy(c => { try { return c.MEPSystem?.Id; } catch { return null; } })
                                 .Where(g => g.Key is not null))
        {
            var sys = doc.GetElement(g.Key!) as MEPSystem;
            bySystem.Add(new JObject
            {
                ["systemId"] = g.Key!.GetIdValue(),
                ["name"]     = sys?.Name,
                ["count"]    = g.Count(),
            });
        }
        return new JObject
        {
            ["count"]      = changed.Count,
            ["elementIds"] = McpJson.Ids(changed.Take(50).Select(c => c.Id.GetIdValue())),
            ["systems"]    = bySystem,
            ["note"]       = $"{changed.Count} other run(s) changed system type too: Revit keeps the type on the system, so it reaches every run of it, " +
                             "including pieces not physically joined to the ones named. To change only some runs, undo this and use move_to_mep_system, which cuts them out of the system first.",
        };
    }
}
