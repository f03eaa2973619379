// Stand-in for Revit's element geometry (Element.get_Geometry, Options, GeometryElement, GeometryInstance, Solid,
// Face, PlanarFace, FaceArray, IntersectionResultArray): an element's geometry is the box around it, a solid of six
// planar faces; a line meets a face where it crosses the face's plane within its rectangle.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{

    public enum SetComparisonResult { LeftEmpty = 2, RightEmpty = 4, Disjoint = 8, Overlap = 16, Subset = 32, Superset = 64, Equal = 128 }

    public partial class Options : APIObject
    {
        public Options() { }
        public bool ComputeReferences { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public bool IncludeNonVisibleObjects { get; set; }
        public View View { get; set; }
    }

    public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        readonly List<GeometryObject> _objects;
        internal GeometryElement(IEnumerable<GeometryObject> objects) { _objects = objects.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class GeometryInstance : GeometryObject
    {
        readonly GeometryElement _geometry;
        internal GeometryInstance(GeometryElement geometry, Transform transform) { _geometry = geometry; Transform = transform; }
        public Transform Transform { get; }
        public GeometryElement GetInstanceGeometry() => _geometry;
        public GeometryElement GetSymbolGeometry() => _geometry;
    }

    public partial class Solid : GeometryObject
    {
        readonly List<Face> _faces;
        internal Solid(BoundingBoxXYZ box)
        {
            XYZ a = box.Min, b = box.Max;
            _faces = new List<Face>
            {
                new PlanarFace(new XYZ(a.X, a.Y, a.Z), XYZ.BasisX.Negate(), XYZ.BasisY, b.Y - a.Y, XYZ.BasisZ, b.Z - a.Z),
                new PlanarFace(new XYZ(b.X, a.Y, a.Z), XYZ.BasisX, XYZ.BasisY, b.Y - a.Y, XYZ.BasisZ, b.Z - a.Z),
                new PlanarFace(new XYZ(a.X, a.Y, a.Z), XYZ.BasisY.Negate(), XYZ.BasisX, b.X - a.X, XYZ.BasisZ, b.Z - a.Z),
                new PlanarFace(new XYZ(a.X, b.Y, a.Z), XYZ.BasisY, XYZ.BasisX, b.X - a.X, XYZ.BasisZ, b.Z - a.Z),
                new PlanarFace(new XYZ(a.X, a.Y, a.Z), XYZ.BasisZ.Negate(), XYZ.BasisX, b.X - a.X, XYZ.BasisY, b.Y - a.Y),
                new PlanarFace(new XYZ(a.X, a.Y, b.Z), XYZ.BasisZ, XYZ.BasisX, b.X - a.X, XYZ.BasisY, b.Y - a.Y),
            };
            Volume = (b.X - a.X) * (b.Y - a.Y) * (b.Z - a.Z);
        }
        public FaceArray Faces => new FaceArray(_faces);
        public double Volume { get; }
        public double SurfaceArea => _faces.Sum(f => f.Area);
    }

    public partial class FaceArray : APIObject, IEnumerable<Face>
    {
        readonly List<Face> _faces;
        internal FaceArray(IEnumerable<Face> faces) { _faces = faces.ToList(); }
        public int Size => _faces.Count;
        public bool IsEmpty => _faces.Count == 0;
        public Face get_Item(int index) => _faces[index];
        public IEnumerator<Face> GetEnumerator() => _faces.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class Face : GeometryObject
    {
        public abstract double Area { get; }
        public abstract SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results);
    }

    // A rectangle: a corner, the normal, and two sides along their directions.
    public partial class PlanarFace : Face
    {
        readonly XYZ _corner, _u, _v;
        readonly double _lu, _lv;
        internal PlanarFace(XYZ corner, XYZ normal, XYZ u, double lu, XYZ v, double lv)
        {
            _corner = corner; FaceNormal = normal; _u = u; _lu = lu; _v = v; _lv = lv;
        }
        public XYZ FaceNormal { get; }
        public XYZ Origin => _corner;
        public XYZ XVector => _u;
        public XYZ YVector => _v;
        public override double Area => _lu * _lv;

        public override SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results)
        {
            results = null;
            XYZ a = curve.GetEndPoint(0), b = curve.GetEndPoint(1), d = b - a;
            double den = d.DotProduct(FaceNormal);
            if (Math.Abs(den) < 1e-12) return SetComparisonResult.Disjoint;
            double t = (_corner - a).DotProduct(FaceNormal) / den;
            if (t < -1e-9 || t > 1 + 1e-9) return SetComparisonResult.Disjoint;
            XYZ p = a + d * t, rel = p - _corner;
            double s = rel.DotProduct(_u), r = rel.DotProduct(_v);
            if (s < -1e-9 || s > _lu + 1e-9 || r < -1e-9 || r > _lv + 1e-9) return SetComparisonResult.Disjoint;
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

    public partial class Element
    {
        // The element's geometry: the solid box around it; null for an element with no place in the model.
        public GeometryElement get_Geometry(Options options)
        {
            var box = get_BoundingBox(options?.View);
            return box == null ? null : new GeometryElement(new GeometryObject[] { new Solid(box) });
        }
    }
}
