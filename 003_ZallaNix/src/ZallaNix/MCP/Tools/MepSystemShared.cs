using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace ZallaNix.MCP.Tools;

/// <summary>What the MEP system tools share about a system.</summary>
internal static partial class MepSystemShared
{
    /// <summary>The runs and fittings of a system's physical network: its piping or duct network; empty for
    /// another kind of system.</summary>
    public static List<Element> Network(MEPSystem system)
    {
        var list = new List<Element>();
        ElementSet network = null;
        // A system that is neither piping nor mechanical, or a getter that throws, leaves network
        // null and the list empty.
        try { network = (system as PipingSystem)?.PipingNetwork ?? (system as MechanicalSystem)?.DuctNetwork; }
        catch { }
        if (network != null)
            foreach (Element e in network) list.Add(e);
        return list;
    }
}
