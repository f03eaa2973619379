// Stand-in for free-form and cut geometry (DirectShape, GeometryCreationUtilities.CreateExtrusionGeometry,
// Opening and Creation.Document.NewOpening, RoofBase, Solid.IntersectWithCurve and SolidCurveIntersection): a
// direct shape holds the solids it was given; an opening keeps its host and its boundary; a line meets a solid
// where it runs inside every face's plane.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum SolidCurveIntersectionMode { CurveSegmentsInside = 0, CurveSegmentsOutside = 1 }

    public partial class SolidCurveIntersectionOptions : IDisposable
    {
        public SolidCurveIntersectionOptions() { }
        public SolidCurveIntersectionMode ResultType { get; set; } = SolidCurveIntersectionMode.CurveSegmentsInside;
        public void Dispose() { }
    }

    public partial class SolidCurveIntersection : IDisposable
    {
        readonly List<Curve> _segments;
        internal SolidCurveIntersection(List<Curve> segments) { _segments = segments; }
        public int SegmentCount => _segments.Count;
        public Curve GetCurveSegment(int index) => _segments[index];
        public void Dispose() { }
    }

    public partial class Solid
    {
        // The part of a straight curve inside the solid (taken as convex: inside every face's plane), or outside it.
        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
        {
            // Only the curve's two end points are read, so an arc or spline is measured here as
            // the straight line between its ends. Revit intersects the curve itself and can return
            // curved pieces.
            XYZ a = curve.GetEndPoint(0), b = curve.GetEndPoint(1), d = b - a;
            double t0 = 0, t1 = 1;
            foreach (PlanarFace f in Faces)
            {
                double num = (f.Origin - a).DotProduct(f.FaceNormal), den = d.DotProduct(f.FaceNormal);
                if (Math.Abs(den) < 1e-12) { if (num < -1e-9) { t0 = 1; t1 = 0; } continue; }
                double t = num / den;
                if (den > 0) t1 = Math.Min(t1, t); else t0 = Math.Max(t0, t);
            }
            var inside = new List<Curve>();
            if (t1 - t0 > 1e-9 && (a + d * t0).DistanceTo(a + d * t1) > 0.00256) inside.Add(Line.CreateBound(a + d * t0, a + d * t1));
            if (options?.ResultType != SolidCurveIntersectionMode.CurveSegmentsOutside) return new SolidCurveIntersection(inside);
            var outside = new List<Curve>();
            if (inside.Count == 0) outside.Add(curve.Clone());
            else
            {
                if (t0 * d.GetLength() > 0.00256) outside.Add(Line.CreateBound(a, a + d * t0));
                if ((1 - t1) * d.GetLength() > 0.00256) outside.Add(Line.CreateBound(a + d * t1, b));
            }
            return new SolidCurveIntersection(outside);
        }

        // An extrusion of a closed loop along a direction, its faces referencing the element (or none).
        internal static Solid Extrusion(Element owner, IList<XYZ> loop, XYZ direction, double depth)
        {
            XYZ n = direction.Normalize(), up = n * depth;
            var pts = loop.ToList();
            XYZ centroid = pts.Aggregate(XYZ.Zero, (s, p) => s + p) / pts.Count;
            // Order the loop counter-clockwise looking against the extrusion direction.
            double turn = 0;
            for (int i = 0; i < pts.Count; i++) turn += (pts[i] - centroid).CrossProduct(pts[(i + 1) % pts.Count] - centroid).DotProduct(n);
            if (turn < 0) pts.Reverse();
            var faces = new List<PlanarFace>
            {
                new PlanarFace(pts.Select(p => p + up).ToList(), n),
                new PlanarFace(Enumerable.Reverse(pts).ToList(), n.Negate()),
            };
            for (int i = 0; i < pts.Count; i++)
            {
                XYZ p = pts[i], q = pts[(i + 1) % pts.Count];
                faces.Add(new PlanarFace(new List<XYZ> { p, q, q + up, p + up }, (q - p).CrossProduct(n).Normalize()));
            }
            double area = Math.Abs(turn) / 2;
            var solid = new Solid(faces, area * depth);
            if (owner != null) solid.Refer(owner);
            return solid;
        }

        internal void Refer(Element owner)
        {
            for (int i = 0; i < _faces.Count; i++)
                _faces[i].Reference = new Reference(owner.Id, owner.UniqueId + ":" + (i + 1) + ":SURFACE");
        }
    }

    public static partial class GeometryCreationUtilities
    {
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            if (profileLoops == null || profileLoops.Count == 0 || profileLoops[0].IsOpen())
                throw new Autodesk.Revit.Exceptions.ArgumentException("The profile must be a closed loop.");
            if (!(extrusionDist > 0)) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("extrusionDist must be positive.");
            // Only the first loop is used here, and each of its curves becomes a straight edge
            // from its start point. Revit also cuts any further loops as holes and keeps curved
            // edges curved.
            return Solid.Extrusion(null, profileLoops[0].Select(c => c.GetEndPoint(0)).ToList(), extrusionDir, extrusionDist);
        }
    }

    // An element whose body is the solids it is given.
    public partial class DirectShape : Element
    {
        BuiltInCategory _category;
        List<GeometryObject> _shape = new List<GeometryObject>();
        internal DirectShape() { }

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            if (!Category.IsBuiltInCategory(categoryId) || CategoryNames.TypeOf((BuiltInCategory)categoryId.Value) != CategoryType.Model)
                throw new Autodesk.Revit.Exceptions.ArgumentException("categoryId is not a model category a direct shape can have.");
            var ds = new DirectShape { _category = (BuiltInCategory)categoryId.Value };
            document.Add(ds);
            return ds;
        }

        internal override BuiltInCategory? BuiltInCategoryInternal => _category;
        public string ApplicationId { get; set; } = "";
        public string ApplicationDataId { get; set; } = "";

        public void SetShape(IList<GeometryObject> shape)
        {
            var old = _shape;
            Document.Changed(this, () => _shape = old);
            // The geometry is stored here without any check. Revit's SetShape rejects geometry
            // that fails its direct shape validation.
            _shape = shape.Select(g => g is Solid s ? s.Referred(this) : g).ToList();
        }

        internal override IEnumerable<GeometryObject> Body() => _shape.Count == 0 ? null : _shape;

        internal override void AddBuiltInParameters()
        {
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "Comments", StorageType.String, ""));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ALL_MODEL_MARK, "Mark", StorageType.String, ""));
            ProjectParameterBindings.Attach(this);
        }
    }

    public partial class Solid
    {
        internal Solid Referred(Element owner)
        {
            var copy = new Solid(_faces.Select(f => f.Transformed(Transform.Identity)).ToList(), Volume);
            copy.Refer(owner);
            return copy;
        }
    }

    public abstract partial class RoofBase : HostObject
    {
        protected RoofBase() { }
    }

    // A cut through a host: a rectangle in a wall, a profile through a floor, ceiling or roof, or a shaft between levels.
    public partial class Opening : Element
    {
        internal Opening() { }
        public Element Host { get; internal set; }
        public bool IsRectBoundary { get; internal set; }
        public IList<XYZ> BoundaryRect { get; internal set; } = new List<XYZ>();
        public CurveArray BoundaryCurves { get; internal set; } = new CurveArray();
        internal ElementId BaseLevel = ElementId.InvalidElementId, TopLevel = ElementId.InvalidElementId;
        double _baseOffset, _topOffset;

        /// <summary>
        /// Every hosted opening gets the wall-opening category here, including floor, ceiling and
        /// roof openings. Revit gives those openings their own floor, ceiling and roof opening
        /// categories.
        /// </summary>
        internal override BuiltInCategory? BuiltInCategoryInternal => Host == null ? BuiltInCategory.OST_ShaftOpening : BuiltInCategory.OST_SWallRectOpening;
        internal override bool DependsOn(Element other) => base.DependsOn(other) || other == Host;
        public override Location Location => null;

        internal override void AddBuiltInParameters()
        {
            if (Host != null) return;
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.WALL_BASE_OFFSET, "Base Offset", StorageType.Double, () => _baseOffset, v => _baseOffset = (double)v, SpecTypeId.Length));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.WALL_TOP_OFFSET, "Top Offset", StorageType.Double, () => _topOffset, v => _topOffset = (double)v, SpecTypeId.Length));
        }

        // The opening's extent: its rectangle, or its profile's points swept over its host or levels.
        internal override IEnumerable<GeometryObject> Body()
        {
            var pts = IsRectBoundary ? BoundaryRect.ToList() : BoundaryCurves.Select(c => c.GetEndPoint(0)).ToList();
            if (pts.Count < 2) return null;
            if (IsRectBoundary)
            {
                XYZ lo = pts[0], hi = pts[1];
                var plan = new List<XYZ> { new XYZ(lo.X, lo.Y, 0), new XYZ(hi.X, hi.Y, 0) };
                double w = (Host as Wall)?.Width ?? 0.1;
                XYZ along = (plan[1] - plan[0]).Normalize(), across = new XYZ(-along.Y, along.X, 0) * (w / 2 + 0.01);
                return new GeometryObject[] { Solid.Prism(this, new List<XYZ> { plan[0] - across, plan[1] - across, plan[1] + across, plan[0] + across }, lo.Z, hi.Z) };
            }
            double z0 = ((Document.GetElement(BaseLevel) as Level)?.Elevation ?? pts[0].Z) + _baseOffset;
            double z1 = (Document.GetElement(TopLevel) as Level) is Level top ? top.Elevation + _topOffset : pts[0].Z + 0.5;
            return new GeometryObject[] { Solid.Prism(this, pts, Math.Min(z0, z1), Math.Max(z0, z1)) };
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        // A rectangular opening in a wall between two corner points.
        public Opening NewOpening(Wall wall, XYZ pntStart, XYZ pntEnd)
        {
            Doc.RequireModifiable();
            if (wall == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("wall");
            if (Math.Abs(pntStart.Z - pntEnd.Z) < 1e-6 || new XYZ(pntStart.X - pntEnd.X, pntStart.Y - pntEnd.Y, 0).IsZeroLength())
                throw new Autodesk.Revit.Exceptions.ArgumentException("The opening's corners must differ in height and along the wall.");
            var o = new Opening { Host = wall, IsRectBoundary = true, BoundaryRect = new List<XYZ> { pntStart, pntEnd } };
            Doc.Add(o);
            return o;
        }

        // An opening through a floor, ceiling or roof: the profile cut vertically or square to the face.
        public Opening NewOpening(Element hostElement, CurveArray profile, bool bPerpendicularFace)
        {
            Doc.RequireModifiable();
            if (!(hostElement is CeilingAndFloor) && !(hostElement is RoofBase))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The host must be a floor, ceiling or roof.");
            if (profile == null || profile.Size < 1) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile is empty.");
            // bPerpendicularFace is not stored, so this stub makes the same opening either way.
            // Revit cuts square to the host's face when it is true and vertically when it is
            // false.
            var o = new Opening { Host = hostElement, BoundaryCurves = profile };
            Doc.Add(o);
            return o;
        }

        // A shaft opening between two levels.
        public Opening NewOpening(Level bottomLevel, Level topLevel, CurveArray profile)
        {
            Doc.RequireModifiable();
            if (bottomLevel == null || topLevel == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("level");
            if (profile == null || profile.Size < 3) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile must be a closed loop.");
            var o = new Opening { BoundaryCurves = profile, BaseLevel = bottomLevel.Id, TopLevel = topLevel.Id };
            Doc.Add(o);
            return o;
        }
    }
}
