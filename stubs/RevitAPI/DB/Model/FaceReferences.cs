// Stand-in for resolving a face reference to its face (what Revit does when an instance is placed on a face through its
// Reference): the planar face of the element's body whose stable reference it is, through a link into the host's coordinates.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Reference
    {
        internal PlanarFace PlanarFaceIn(Document doc)
        {
            var e = doc.GetElement(ElementId);
            const string linkMark = ":RVTLINK/";
            if (e is RevitLinkInstance link && Stable != null && Stable.Contains(linkMark))
            {
                string inner = Stable.Substring(Stable.IndexOf(linkMark) + linkMark.Length);
                var linked = link.GetLinkDocument()?.GetElement(inner.Split(':')[0]);
                return FacesOf(linked).FirstOrDefault(f => f.Reference?.Stable == inner)?.Transformed(link.GetTotalTransform());
            }
            return Stable == null ? null : FacesOf(e).FirstOrDefault(f => f.Reference?.Stable == Stable);
        }

        static IEnumerable<PlanarFace> FacesOf(Element e) =>
            e?.get_Geometry(new Options { ComputeReferences = true })?.OfType<Solid>().SelectMany(s => s.Faces.OfType<PlanarFace>())
            ?? Enumerable.Empty<PlanarFace>();
    }
}
