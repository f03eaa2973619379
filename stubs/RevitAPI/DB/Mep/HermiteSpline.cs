// Stand-in for Autodesk.Revit.DB.HermiteSpline (Revit API), the curve of a flex pipe or flex duct: the curve
// through its points, measured along the polyline they make, with its end tangents.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class HermiteSpline : Curve
    {
        internal List<XYZ> Points;
        internal XYZ StartTangent, EndTangent;

        internal HermiteSpline(IList<XYZ> points, XYZ startTangent, XYZ endTangent)
        {
            if (points == null || points.Count < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("A spline needs at least two points.");
            Points = points.ToList();
            StartTangent = startTangent ?? (Points[1] - Points[0]).Normalize();
            EndTangent = endTangent ?? (Points[Points.Count - 1] - Points[Points.Count - 2]).Normalize();
            P0 = Points[0]; P1 = Points[Points.Count - 1];
        }

        /// <summary>
        /// The periodic argument is ignored here, unlike Revit, which makes a closed periodic
        /// spline when it is true.
        /// </summary>
        public static HermiteSpline Create(IList<XYZ> controlPoints, bool periodic) => new HermiteSpline(controlPoints, null, null);

        public IList<XYZ> ControlPoints => Points.ToList();
        /// <summary>
        /// Only the two end tangents are given here, whereas Revit gives one tangent for each
        /// control point.
        /// </summary>
        public IList<XYZ> Tangents => new List<XYZ> { StartTangent, EndTangent };

        public override double Length
        {
            // The length here adds up the straight segments between control points, whereas Revit
            // measures the smooth spline itself.
            get { double l = 0; for (int i = 1; i < Points.Count; i++) l += Points[i - 1].DistanceTo(Points[i]); return l; }
        }

        public override XYZ Evaluate(double parameter, bool normalized)
        {
            double at = normalized ? parameter * Length : parameter;
            for (int i = 1; i < Points.Count; i++)
            {
                double seg = Points[i - 1].DistanceTo(Points[i]);
                if (at <= seg || i == Points.Count - 1)
                    return seg < 1e-12 ? Points[i] : Points[i - 1] + (Points[i] - Points[i - 1]) * (Math.Min(at, seg) / seg);
                at -= seg;
            }
            return P1;
        }

        public override Curve CreateTransformed(Transform transformation) =>
            new HermiteSpline(Points.Select(transformation.OfPoint).ToList(), transformation.OfVector(StartTangent), transformation.OfVector(EndTangent));

        public override Curve Clone() => new HermiteSpline(Points, StartTangent, EndTangent);

        public override IntersectionResult Project(XYZ point)
        {
            IntersectionResult best = null;
            double along = 0;
            for (int i = 1; i < Points.Count; i++)
            {
                if (Points[i - 1].DistanceTo(Points[i]) < 1e-12) continue;
                var r = Line.CreateBound(Points[i - 1], Points[i]).Project(point);
                if (best == null || r.Distance < best.Distance) best = new IntersectionResult(r.XYZPoint, along + r.Parameter, r.Distance);
                along += Points[i - 1].DistanceTo(Points[i]);
            }
            return best ?? new IntersectionResult(P0, 0, P0.DistanceTo(point));
        }

        public override IList<XYZ> Tessellate() => Points.ToList();

        // The same curve with one end moved.
        internal HermiteSpline WithEnd(int index, XYZ to)
        {
            var pts = Points.ToList();
            pts[index == 0 ? 0 : pts.Count - 1] = to;
            return new HermiteSpline(pts, StartTangent, EndTangent);
        }
    }
}
