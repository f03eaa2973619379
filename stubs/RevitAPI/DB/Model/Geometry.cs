// Stand-in for Revit's element geometry (Options, GeometryElement, GeometryInstance, Solid, Face, PlanarFace,
// Edge, Mesh, BoundingBoxUV, Element.get_Geometry): an element's body is a prism made from its own shape (a
// wall's footprint raised to its height, a floor's boundary down to its thickness, a family instance's box);
// each face carries a stable reference to the element.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{

    public partial class Options : APIObject
    {
        public Options() { }
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public View View { get; set; }
    }

    public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        readonly List<GeometryObject> _objects;
        internal GeometryElement(IEnumerable<GeometryObject> objects) { _objects = objects.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Only solids carry over here and any other geometry object is dropped, whereas Revit's
        /// GetTransformed transforms every object of the element.
        /// </summary>
        public GeometryElement GetTransformed(Transform transform) => new GeometryElement(_objects.OfType<Solid>().Select(s => s.Transformed(transform)));
    }

    public partial class GeometryInstance : GeometryObject
    {
        readonly GeometryElement _symbolGeometry;
        readonly Transform _transform;
        internal GeometryInstance(GeometryElement symbolGeometry, Transform transform) { _symbolGeometry = symbolGeometry; _transform = transform; }
        public Transform Transform => new Transform(_transform);
        public GeometryElement GetInstanceGeometry() => _symbolGeometry.GetTransformed(_transform);
        public GeometryElement GetSymbolGeometry() => _symbolGeometry;
    }

    public partial class BoundingBoxUV : APIObject
    {
        public BoundingBoxUV() { }
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; set; }
        public UV Max { get; set; }
    }

    public partial class Mesh : GeometryObject
    {
        internal Mesh(IList<XYZ> vertices) { Vertices = vertices; }
        public IList<XYZ> Vertices { get; }
        public int NumTriangles => Math.Max(0, Vertices.Count - 2);
    }

    public partial class Edge : GeometryObject
    {
        readonly XYZ _a, _b;
        internal Edge(XYZ a, XYZ b) { _a = a; _b = b; }
        public double ApproximateLength => _a.DistanceTo(_b);
        public IList<XYZ> Tessellate() => new List<XYZ> { _a, _b };
        public Curve AsCurve() => Line.CreateBound(_a, _b);
    }

    public partial class EdgeArray : APIObject, IEnumerable<Edge>
    {
        readonly List<Edge> _edges;
        internal EdgeArray(IEnumerable<Edge> edges) { _edges = edges.ToList(); }
        public int Size => _edges.Count;
        public bool IsEmpty => _edges.Count == 0;
        public Edge get_Item(int index) => _edges[index];
        public IEnumerator<Edge> GetEnumerator() => _edges.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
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
        public Reference Reference { get; internal set; }
        public ElementId MaterialElementId { get; internal set; } = ElementId.InvalidElementId;
        public abstract double Area { get; }
        public abstract BoundingBoxUV GetBoundingBox();
        public abstract XYZ Evaluate(UV params0);
        public abstract XYZ ComputeNormal(UV point);
        public abstract IntersectionResult Project(XYZ point);
        public abstract Mesh Triangulate();
        /// <summary>
        /// The level of detail is ignored here, whereas Revit uses it to set how finely the face is
        /// triangulated.
        /// </summary>
        public Mesh Triangulate(double levelOfDetail) => Triangulate();
        public abstract EdgeArrayArray EdgeLoops { get; }
        public bool IsInside(UV point) => Project(Evaluate(point)) != null;
    }

    public partial class EdgeArrayArray : APIObject, IEnumerable<EdgeArray>
    {
        readonly List<EdgeArray> _loops;
        internal EdgeArrayArray(IEnumerable<EdgeArray> loops) { _loops = loops.ToList(); }
        public int Size => _loops.Count;
        public IEnumerator<EdgeArray> GetEnumerator() => _loops.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // A flat polygonal face; its UV are lengths along XVector and YVector from Origin.
    public partial class PlanarFace : Face
    {
        readonly List<XYZ> _corners;
        internal PlanarFace(IList<XYZ> corners, XYZ normal)
        {
            _corners = corners.ToList();
            FaceNormal = normal.Normalize();
            Origin = _corners[0];
            XVector = (_corners[1] - _corners[0]).Normalize();
            YVector = FaceNormal.CrossProduct(XVector).Normalize();
        }

        public XYZ FaceNormal { get; }
        public XYZ Origin { get; }
        public XYZ XVector { get; }
        public XYZ YVector { get; }
        internal IReadOnlyList<XYZ> Corners => _corners;

        UV ToUV(XYZ p) { XYZ d = p - Origin; return new UV(d.DotProduct(XVector), d.DotProduct(YVector)); }

        public override double Area
        {
            get
            {
                var uv = _corners.Select(ToUV).ToList();
                double a = 0;
                for (int i = 0; i < uv.Count; i++) { var p = uv[i]; var q = uv[(i + 1) % uv.Count]; a += p.U * q.V - q.U * p.V; }
                return Math.Abs(a / 2);
            }
        }

        public override BoundingBoxUV GetBoundingBox()
        {
            var uv = _corners.Select(ToUV).ToList();
            return new BoundingBoxUV(uv.Min(p => p.U), uv.Min(p => p.V), uv.Max(p => p.U), uv.Max(p => p.V));
        }

        public override XYZ Evaluate(UV params0) => Origin + XVector * params0.U + YVector * params0.V;
        public override XYZ ComputeNormal(UV point) => FaceNormal;
        public override Mesh Triangulate() => new Mesh(_corners.ToList());
        public override EdgeArrayArray EdgeLoops =>
            new EdgeArrayArray(new[] { new EdgeArray(_corners.Select((c, i) => new Edge(c, _corners[(i + 1) % _corners.Count]))) });

        // The foot of the perpendicular when it falls on the face, else null.
        public override IntersectionResult Project(XYZ point)
        {
            UV uv = ToUV(point);
            var poly = _corners.Select(ToUV).ToList();
            if (!Inside(poly, uv)) return null;
            XYZ foot = Evaluate(uv);
            return new IntersectionResult(foot, 0, foot.DistanceTo(point));
        }

        static bool Inside(List<UV> poly, UV p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                if (OnSegment(poly[i], poly[j], p)) return true;
                if ((poly[i].V > p.V) != (poly[j].V > p.V)
                    && p.U < (poly[j].U - poly[i].U) * (p.V - poly[i].V) / (poly[j].V - poly[i].V) + poly[i].U)
                    inside = !inside;
            }
            return inside;
        }

        static bool OnSegment(UV a, UV b, UV p)
        {
            double cross = (b.U - a.U) * (p.V - a.V) - (b.V - a.V) * (p.U - a.U);
            if (Math.Abs(cross) > 1e-9) return false;
            return p.U >= Math.Min(a.U, b.U) - 1e-9 && p.U <= Math.Max(a.U, b.U) + 1e-9 && p.V >= Math.Min(a.V, b.V) - 1e-9 && p.V <= Math.Max(a.V, b.V) + 1e-9;
        }

        internal PlanarFace Transformed(Transform t) =>
            new PlanarFace(_corners.Select(t.OfPoint).ToList(), t.OfVector(FaceNormal)) { Reference = Reference, MaterialElementId = MaterialElementId };
    }

    // A prism: a plan polygon between two heights; its faces are the top, the bottom and one per side.
    public partial class Solid : GeometryObject
    {
        readonly List<PlanarFace> _faces;
        internal Solid(List<PlanarFace> faces, double volume) { _faces = faces; Volume = volume; }

        public FaceArray Faces => new FaceArray(_faces);
        /// <summary>
        /// Each edge is listed once for every face it bounds, so a box gives 24 edges here, whereas
        /// Revit's Solid.Edges lists each of its 12 edges once.
        /// </summary>
        public EdgeArray Edges => new EdgeArray(_faces.SelectMany(f => f.EdgeLoops.SelectMany(l => l)));
        public double Volume { get; }
        public double SurfaceArea => _faces.Sum(f => f.Area);
        /// <summary>
        /// This is the mean of the faces' corners, counting a shared corner once per face, not the
        /// volume centroid Revit computes; the two differ for an uneven plan polygon.
        /// </summary>
        public XYZ ComputeCentroid() => _faces.SelectMany(f => f.Corners).Aggregate(XYZ.Zero, (a, b) => a + b) / Math.Max(1, _faces.Sum(f => f.Corners.Count));
        public BoundingBoxXYZ GetBoundingBox()
        {
            var pts = _faces.SelectMany(f => f.Corners).ToList();
            return new BoundingBoxXYZ { Min = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)), Max = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)) };
        }

        internal Solid Transformed(Transform t) => new Solid(_faces.Select(f => f.Transformed(t)).ToList(), Volume) { GraphicsStyleId = GraphicsStyleId };

        // A prism of the plan polygon (counter-clockwise or not) from z0 up to z1, its faces referencing the element.
        internal static Solid Prism(Element owner, IList<XYZ> plan, double z0, double z1)
        {
            var pts = plan.Select(p => new XYZ(p.X, p.Y, 0)).ToList();
            double signed = 0;
            for (int i = 0; i < pts.Count; i++) { var p = pts[i]; var q = pts[(i + 1) % pts.Count]; signed += p.X * q.Y - q.X * p.Y; }
            if (signed < 0) pts.Reverse();
            var faces = new List<PlanarFace>
            {
                new PlanarFace(pts.Select(p => new XYZ(p.X, p.Y, z1)).ToList(), XYZ.BasisZ),
                new PlanarFace(pts.Select(p => new XYZ(p.X, p.Y, z0)).Reverse().ToList(), XYZ.BasisZ.Negate()),
            };
            for (int i = 0; i < pts.Count; i++)
            {
                XYZ a = pts[i], b = pts[(i + 1) % pts.Count];
                XYZ n = new XYZ(b.Y - a.Y, a.X - b.X, 0).Normalize();
                faces.Add(new PlanarFace(new List<XYZ> { new XYZ(a.X, a.Y, z0), new XYZ(b.X, b.Y, z0), new XYZ(b.X, b.Y, z1), new XYZ(a.X, a.Y, z1) }, n));
            }
            for (int i = 0; i < faces.Count; i++)
                faces[i].Reference = new Reference(owner.Id, owner.UniqueId + ":" + (i + 1) + ":SURFACE");
            return new Solid(faces, Math.Abs(signed / 2) * (z1 - z0));
        }
    }

    public partial class Reference
    {
        // The reference as seen from the host document: through the link instance to the linked element.
        public Reference CreateLinkReference(RevitLinkInstance linkInstance)
        {
            if (linkInstance == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("linkInstance");
            return new Reference(linkInstance.Id, linkInstance.UniqueId + ":0:RVTLINK/" + (Stable ?? "")) { LinkedElementId = ElementId };
        }
    }

    public partial class Element
    {
        // The element's body as Revit gives it: null for an element without a body.
        public GeometryElement get_Geometry(Options options)
        {
            // The options are ignored in this stub. Faces carry references even when
            // ComputeReferences is false, whereas Revit gives face references only when it is set.
            // The view, the detail level and the non-visible setting change nothing here.
            var solids = Body();
            return solids == null ? null : new GeometryElement(solids);
        }

        internal virtual IEnumerable<GeometryObject> Body() => null;
    }

    public partial class Wall
    {
        // The wall's footprint (its location line widened to its width) raised from its base to its top.
        internal override IEnumerable<GeometryObject> Body()
        {
            var c = Location is LocationCurve lc ? lc.Curve : null;
            if (c == null) return null;
            XYZ a = c.GetEndPoint(0), b = c.GetEndPoint(1);
            XYZ n = new XYZ(a.Y - b.Y, b.X - a.X, 0).Normalize() * (Width / 2);
            double z0 = ((Document?.GetElement(LevelId) as Level)?.Elevation ?? 0) + (get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0);
            var plan = new List<XYZ> { a - n, b - n, b + n, a + n };
            return new GeometryObject[] { Solid.Prism(this, plan, z0, z0 + Height) };
        }
    }

    public partial class CeilingAndFloor
    {
        // The outer boundary from its top down through its thickness.
        internal override IEnumerable<GeometryObject> Body()
        {
            if (Boundary.Count == 0) return null;
            var plan = Boundary[0].Select(c => c.GetEndPoint(0)).ToList();
            double t = Math.Max(Thickness, 1.0 / 12);
            return new GeometryObject[] { Solid.Prism(this, plan, TopZ - t, TopZ) };
        }
    }

    public partial class FamilyInstance
    {
        // A one-foot box around the instance's point, turned with it.
        internal override IEnumerable<GeometryObject> Body()
        {
            var lp = Location as LocationPoint;
            if (lp == null) return null;
            var t = GetTotalTransform();
            // Every instance gets this one-foot cube whatever its family holds, as a bare solid.
            // Revit gives the family's own geometry instead, usually wrapped in a
            // GeometryInstance.
            var plan = new[] { new XYZ(-0.5, -0.5, 0), new XYZ(0.5, -0.5, 0), new XYZ(0.5, 0.5, 0), new XYZ(-0.5, 0.5, 0) }
                .Select(p => t.OfPoint(p)).ToList();
            return new GeometryObject[] { Solid.Prism(this, plan, lp.Point.Z - 0.5, lp.Point.Z + 0.5) };
        }
    }
}
