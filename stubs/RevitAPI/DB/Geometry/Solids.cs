// Stand-in for Revit's face-curve intersection (Face.Intersect, IntersectionResultArray, SetComparisonResult) and
// for the body of an MEP curve (the box around its run, as its geometry).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum SetComparisonResult { LeftEmpty = 2, RightEmpty = 4, Disjoint = 8, Overlap = 16, Subset = 32, Superset = 64, Equal = 128 }

    public abstract partial class Face
    {
        // Where a curve's line crosses a planar face: Overlap with the point, else Disjoint.
        public SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results)
        {
            results = null;
            if (!(this is PlanarFace pf)) return SetComparisonResult.Disjoint;
            XYZ a = curve.GetEndPoint(0), b = curve.GetEndPoint(1), d = b - a;
            double den = d.DotProduct(pf.FaceNormal);
            if (Math.Abs(den) < 1e-12) return SetComparisonResult.Disjoint;
            double t = (pf.Origin - a).DotProduct(pf.FaceNormal) / den;
            if (t < -1e-9 || t > 1 + 1e-9) return SetComparisonResult.Disjoint;
            XYZ p = a + d * t;
            if (pf.Project(p) == null) return SetComparisonResult.Disjoint;
            results = new IntersectionResultArray(new[] { new IntersectionResult(p, t * d.GetLength(), 0) });
            return SetComparisonResult.Overlap;
        }
    }

    public partial class IntersectionResultArray : APIObject, IEnumerable<IntersectionResult>
    {
        readonly List<IntersectionResult> _list;
        internal IntersectionResultArray(IEnumerable<IntersectionResult> list) { _list = list.ToList(); }
        public int Size => _list.Count;
        public IntersectionResult get_Item(int index) => _list[index];
        public IEnumerator<IntersectionResult> GetEnumerator() => _list.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class MEPCurve
    {
        // The box around the run, its faces referencing the curve.
        internal override IEnumerable<GeometryObject> Body()
        {
            var box = get_BoundingBox(null);
            if (box == null) return null;
            XYZ a = box.Min, b = box.Max;
            var plan = new List<XYZ> { new XYZ(a.X, a.Y, 0), new XYZ(b.X, a.Y, 0), new XYZ(b.X, b.Y, 0), new XYZ(a.X, b.Y, 0) };
            return new GeometryObject[] { Solid.Prism(this, plan, a.Z, b.Z) };
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class MEPCurve
    {
        // A moved or turned run keeps its cross-section turned with it.
        internal override void TransformBy(Transform t)
        {
            XYZ old = WidthAxisInternal, turned = t.OfVector(WidthAxis());
            Document?.Changed(this, () => WidthAxisInternal = old);
            WidthAxisInternal = turned;
            base.TransformBy(t);
        }
    }
}
