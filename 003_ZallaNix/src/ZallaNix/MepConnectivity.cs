using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using ZallaNix.MCP;
using ZallaNix.MCP.Tools;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    /// <summary>
    /// An element's MEP connectors and what they are joined to, as the connector tools read them.
    /// </summary>
    internal static class MepConnectivity
    {
        /// <summary>The element's connectors of a domain: a run's, or a family instance's through its MEP model.</summary>
        public static IEnumerable<Connector> Connectors(Element e, Domain domain)
        {
            ConnectorManager cm = null;
            try { cm = (e as FamilyInstance)?.MEPModel?.ConnectorManager ?? (e as MEPCurve)?.ConnectorManager; }
            catch { }
            if (cm == null) yield break;
            foreach (Connector c in cm.Connectors)
            {
                bool take;
                try { take = c.Domain == domain; }
                catch { take = false; }
                if (take) yield return c;
            }
        }

        /// <summary>An end still wanting its partner: an end connector joined to nothing.</summary>
        public static bool IsOpen(Connector c)
        {
            try { return c.ConnectorType == ConnectorType.End && !c.IsConnected; }
            catch { return false; }
        }

        /// <summary>The connectors of other elements joined to this one; systems are not joins.</summary>
        public static IEnumerable<Connector> Joined(Connector c)
        {
            var joined = new List<Connector>();
            try
            {
                foreach (Connector r in c.AllRefs)
                    if (r.Owner != null && r.Owner.Id != c.Owner.Id && !(r.Owner is MEPSystem)) joined.Add(r);
            }
            catch { }
            return joined;
        }

        /// <summary>The size spec of a connector's domain: duct size, conduit size, else pipe size.</summary>
        public static ForgeTypeId SizeSpec(Connector c)
        {
            Domain d = Domain.DomainPiping;
            try { d = c.Domain; } catch { }
            return MepCurveShared.SizeSpec(d);
        }

        /// <summary>Adds the connector's size: its diameter, or its width and height, in the document's size unit.</summary>
        public static void AddSize(JObject o, Connector c)
        {
            ForgeTypeId spec = SizeSpec(c);
            try
            {
                if (c.Shape == ConnectorProfileType.Round)
                    o["diameter"] = McpUnits.Size(spec, c.Radius * 2);
                else
                {
                    o["width"] = McpUnits.Size(spec, c.Width);
                    o["height"] = McpUnits.Size(spec, c.Height);
                }
            }
            catch { }
        }

        /// <summary>A connector's flow (internal ft³/s) as {value, unit}: CFM or L/s for air, GPM or L/s for water.</summary>
        public static JToken Flow(double flow, bool duct)
        {
            bool metric = McpUnits.Current.Length.Metric;
            double value = metric ? flow * 28.316846592 : duct ? flow * 60.0 : flow * 448.8311688;
            return new JObject
            {
                ["value"] = Math.Round(value, 3),
                ["unit"] = metric ? "L/s" : duct ? "CFM" : "GPM",
            };
        }
    }

    /// <summary>
    /// The elements a connector tool works on: those named, and the members of the systems named.
    /// </summary>
    internal static class MepDiscovery
    {
        /// <summary>The named elements and every member of the named MEP systems, each once, in the order met.
        /// An id that is no element, or a system id that is no MEP system, is refused.</summary>
        public static List<Element> FromElementsAndSystems(Document doc, List<long> elementIds, List<long> systemIds)
        {
            var result = new List<Element>();
            var seen = new HashSet<long>();
            foreach (long id in elementIds ?? new List<long>())
            {
                Element e = doc.GetElement(id.MakeElementId())
                    ?? throw new McpException(-32002, $"elementIds entry {id} does not exist.", new JObject { ["kind"] = "NotFound", ["elementId"] = id });
                if (seen.Add(id)) result.Add(e);
            }
            foreach (long id in systemIds ?? new List<long>())
            {
                if (!(doc.GetElement(id.MakeElementId()) is MEPSystem sys))
                    throw new McpException(-32002, $"systemIds entry {id} is not an MEP system (got {AnnotationShared.Describe(doc, id)}).",
                        new JObject { ["kind"] = "NotASystem", ["elementId"] = id });
                foreach (Element e in sys.Elements)
                    if (seen.Add(e.Id.GetIdValue())) result.Add(e);
            }
            return result;
        }
    }
}
