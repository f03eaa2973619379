// Stand-in for Revit's curve geometry (GeometryObject, Curve, Line): plain line maths in feet.
using System;

namespace Autodesk.Revit.DB
{
    public abstract partial class GeometryObject : APIObject
    {
        public ElementId GraphicsStyleId { get; internal set; } = ElementId.InvalidElementId;
        /// <summary>
        /// This stub always reports Visible, whereas Revit reports each geometry object's own
        /// visibility, which can be Invisible.
        /// </summary>
        public Visibility Visibility => Visibility.Visible;
    }

    public enum Visibility { Invisible = 0, Visible = 1 }

    public abstract partial class Curve : GeometryObject
    {
        internal XYZ P0, P1;
        internal bool Bound = true;
        public bool IsBound => Bound;
        public bool IsClosed => false;
        public abstract double Length { get; }
        public abstract XYZ Evaluate(double parameter, bool normalized);
        public XYZ GetEndPoint(int index) => index switch { 0 => P0, 1 => P1, _ => throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index must be 0 or 1.") };
        public double GetEndParameter(int index) => index == 0 ? 0 : Length;
        public abstract Curve CreateTransformed(Transform transformation);
        public abstract IntersectionResult Project(XYZ point);
        public double Distance(XYZ point) => Project(point).Distance;
        public abstract Curve Clone();
        public void MakeUnbound() => Bound = false;
        public void MakeBound(double startParameter, double endParameter)
        {
            XYZ a = Evaluate(startParameter, false), b = Evaluate(endParameter, false);
            P0 = a; P1 = b; Bound = true;
        }
        public Curve CreateReversed() { var c = Clone(); (c.P0, c.P1) = (P1, P0); return c; }
        public Reference Reference => null;
        public Reference GetEndPointReference(int index) => null;
        public virtual System.Collections.Generic.IList<XYZ> Tessellate() => new System.Collections.Generic.List<XYZ> { P0, P1 };
    }

    public partial class Line : Curve
    {
        Line(XYZ a, XYZ b) { P0 = a; P1 = b; }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1.DistanceTo(endpoint2) < 0.00256)
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance (as identified by Application.ShortCurveTolerance).");
            return new Line(endpoint1, endpoint2);
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction) => new Line(origin, origin + direction.Normalize()) { Bound = false };

        public XYZ Origin => P0;
        public XYZ Direction => (P1 - P0).Normalize();
        public override double Length => Bound ? P0.DistanceTo(P1) : double.PositiveInfinity;
        public override XYZ Evaluate(double parameter, bool normalized) =>
            P0 + (P1 - P0).Normalize() * (normalized ? parameter * P0.DistanceTo(P1) : parameter);
        public override Curve CreateTransformed(Transform transformation) => new Line(transformation.OfPoint(P0), transformation.OfPoint(P1)) { Bound = Bound };
        public override Curve Clone() => new Line(P0, P1) { Bound = Bound };
        public override IntersectionResult Project(XYZ point)
        {
            XYZ d = P1 - P0;
            double len = d.GetLength();
            double t = len < 1e-12 ? 0 : (point - P0).DotProduct(d) / len;
            if (Bound) t = Math.Max(0, Math.Min(len, t));
            XYZ on = P0 + d.Normalize() * t;
            return new IntersectionResult(on, t, on.DistanceTo(point));
        }
    }

    public partial class IntersectionResult : APIObject
    {
        internal IntersectionResult(XYZ point, double parameter, double distance) { XYZPoint = point; Parameter = parameter; Distance = distance; }
        public XYZ XYZPoint { get; }
        public double Parameter { get; }
        public double Distance { get; }
        public UV UVPoint => null;
    }

    public partial class UV
    {
        public UV() { }
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
        public static UV Zero { get; } = new UV(0, 0);
    }
}

namespace Autodesk.Revit.Exceptions
{
    public partial class ArgumentsInconsistentException : ArgumentException
    {
        public ArgumentsInconsistentException() { }
        public ArgumentsInconsistentException(string message) : base(message) { }
    }
}
