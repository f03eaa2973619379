/*
 * Gives tool code one way to reach an element that lives either in the host project or in a loaded
 * Revit link. LinkScope.Open turns an optional linkInstanceId into a scope holding the document
 * and the link's total transform, and AllLoaded builds one scope per loaded link. Callers convert
 * points with PointToHost and PointFromHost and mark linked answers with Stamp. TransformJson
 * describes a transform as origin, rotation and basis vectors. Failures are raised as McpException
 * with a "kind".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    // Linked models are reached through their transform: points go through
    // RevitLinkInstance.GetTotalTransform, whose inverse carries host coordinates back to
    // the link.
    internal sealed class LinkScope
    {
        public Document Host;                // the open project, always
        public Document Doc;                 // where the element actually lives
        public RevitLinkInstance Instance;   // null when the element is the host's own
        public Transform ToHost = Transform.Identity;   // identity when not a link

        public bool IsLink => Instance != null;
        public long? InstanceIdValue => Instance?.Id.GetIdValue();

        public XYZ PointToHost(XYZ p) => IsLink ? ToHost.OfPoint(p) : p;
        /// <summary>
        /// Inverse is computed again on each call; for a host element both conversions return the
        /// point unchanged.
        /// </summary>
        public XYZ PointFromHost(XYZ p) => IsLink ? ToHost.Inverse.OfPoint(p) : p;

        /// <summary>
        /// A null id returns a host scope with the identity transform; otherwise it checks in turn
        /// for a family document, a link instance and a loaded link document.
        /// </summary>
        public static LinkScope Open(Document host, long? linkInstanceId)
        {
            var s = new LinkScope { Host = host, Doc = host };
            if (linkInstanceId == null) return s;
            if (host.IsFamilyDocument)
                throw new McpException(-32602, "linkInstanceId does not apply to a family document — a family cannot host Revit links.",
                    new JObject { ["kind"] = "NotSupportedInFamily" });
            // The type pattern sends a missing id and a non-link element to the same
            // NotALinkInstance error.
            if (!(host.GetElement(linkInstanceId.Value.MakeElementId()) is RevitLinkInstance link))
                throw new McpException(-32002, $"linkInstanceId {linkInstanceId.Value} is not a RevitLinkInstance (list_links lists them).",
                    new JObject { ["kind"] = "NotALinkInstance" });
            if (link.GetLinkDocument() is not Document linked)
                throw new McpException(-32003, $"Linked document for link instance {linkInstanceId.Value} is not loaded; load it first (manage_links op reload).",
                    new JObject { ["kind"] = "LinkNotLoaded" });
            s.Doc = linked; s.Instance = link;
            s.ToHost = TotalTransform(link);
            return s;
        }

        // Every loaded link, so element listings can say which link they came from.
        public static List<LinkScope> AllLoaded(Document host)
        {
            var list = new List<LinkScope>();
            // Links are ordered by id so listings come out in a stable order; unlike Open, a link
            // whose document is unloaded or throws is skipped silently.
            foreach (var link in new FilteredElementCollector(host).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().OrderBy(l => l.Id.GetIdValue()))
            {
                Document linked = null;
                try { linked = link.GetLinkDocument(); } catch { }
                if (linked == null) continue;
                list.Add(new LinkScope { Host = host, Doc = linked, Instance = link, ToHost = TotalTransform(link) });
            }
            return list;
        }

        private static Transform TotalTransform(RevitLinkInstance link)
        {
            // A null transform is turned into an exception, so both a null and a thrown error end
            // in the same LinkTransformUnavailable McpException.
            try { return link.GetTotalTransform() ?? throw new InvalidOperationException("Revit returned no transform."); }
            catch (Exception e)
            {
                throw new McpException(-32000, $"Could not read the transform of link instance {link.Id.GetIdValue()} ('{link.Name}'), so its geometry cannot be given in host coordinates: {e.Message}",
                    new JObject { ["kind"] = "LinkTransformUnavailable", ["linkInstanceId"] = link.Id.GetIdValue() });
            }
        }

        // Additive and only on linked elements: host-element answers stay byte-identical.
        public void Stamp(JObject result)
        {
            if (!IsLink) return;
            result["linkInstanceId"] = Instance.Id.GetIdValue();
            result["linkedDocumentTitle"] = Doc.Title ?? "";
            result["coordinates"] = "host";
        }

        public static JObject TransformJson(Transform t)
        {
            // A null transform gives null, not an empty object.
            if (t == null) return null;
            // Plan rotation comes from BasisX as atan2(y, x): BasisX (0, 1, 0) gives 90 degrees,
            // rounded to 4 places.
            var o = new JObject
            {
                ["origin"] = McpGeom.Point(t.Origin),
                ["rotationDegrees"] = Math.Round(ArgParse.Degrees(Math.Atan2(t.BasisX.Y, t.BasisX.X)), 4),
                ["basisX"] = McpGeom.Direction(t.BasisX),
                ["basisY"] = McpGeom.Direction(t.BasisY),
            };
            // basisZ is reported only when it differs from world Z, such as for a tilted
            // transform.
            if (!t.BasisZ.IsAlmostEqualTo(XYZ.BasisZ)) o["basisZ"] = McpGeom.Direction(t.BasisZ);
            // HasReflection is read inside a try; "mirrored" appears only when it is true.
            try { if (t.HasReflection) o["mirrored"] = true; } catch { }
            return o;
        }
    }
}
