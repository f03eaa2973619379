// Stand-in for Autodesk.Revit.DB.XYZ and Transform (Revit API): plain 3D vector maths, in feet.
using System;

namespace Autodesk.Revit.DB
{
    public partial class XYZ
    {
        const double Tolerance = 1e-9;

        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double this[int idx] => idx switch { 0 => X, 1 => Y, 2 => Z, _ => throw new ArgumentOutOfRangeException(nameof(idx)) };

        public static XYZ Zero { get; } = new XYZ(0, 0, 0);
        public static XYZ BasisX { get; } = new XYZ(1, 0, 0);
        public static XYZ BasisY { get; } = new XYZ(0, 1, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);

        public XYZ Add(XYZ source) => new XYZ(X + source.X, Y + source.Y, Z + source.Z);
        public XYZ Subtract(XYZ source) => new XYZ(X - source.X, Y - source.Y, Z - source.Z);
        public XYZ Multiply(double value) => new XYZ(X * value, Y * value, Z * value);
        public XYZ Divide(double value) => new XYZ(X / value, Y / value, Z / value);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;
        public XYZ CrossProduct(XYZ source) =>
            new XYZ(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);
        public double TripleProduct(XYZ middle, XYZ right) => DotProduct(middle.CrossProduct(right));
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ source) => Subtract(source).GetLength();
        public XYZ Normalize() { double l = GetLength(); return l < Tolerance ? Zero : Divide(l); }
        public bool IsZeroLength() => GetLength() < Tolerance;
        public bool IsUnitLength() => Math.Abs(GetLength() - 1) < 1e-9;
        public bool IsAlmostEqualTo(XYZ source) => IsAlmostEqualTo(source, 1e-9);
        public bool IsAlmostEqualTo(XYZ source, double tolerance) => DistanceTo(source) <= tolerance;
        public double AngleTo(XYZ source)
        {
            double d = Normalize().DotProduct(source.Normalize());
            return Math.Acos(Math.Max(-1, Math.Min(1, d)));
        }
        public double AngleOnPlaneTo(XYZ right, XYZ normal)
        {
            XYZ n = normal.Normalize();
            XYZ a = Subtract(n.Multiply(DotProduct(n))), b = right.Subtract(n.Multiply(right.DotProduct(n)));
            double angle = Math.Atan2(n.DotProduct(a.CrossProduct(b)), a.DotProduct(b));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double v) => a.Multiply(v);
        public static XYZ operator *(double v, XYZ a) => a.Multiply(v);
        public static XYZ operator /(XYZ a, double v) => a.Divide(v);

        public override string ToString() => FormattableString.Invariant($"({X:0.000000000}, {Y:0.000000000}, {Z:0.000000000})");
    }

    public partial class Transform : IDisposable
    {
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }
        Transform(XYZ origin, XYZ bx, XYZ by, XYZ bz) { Origin = origin; BasisX = bx; BasisY = by; BasisZ = bz; }

        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public bool IsIdentity => Origin.IsZeroLength() && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public bool IsTranslation => BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public bool HasReflection => BasisX.CrossProduct(BasisY).DotProduct(BasisZ) < 0;
        public double Determinant => BasisX.CrossProduct(BasisY).DotProduct(BasisZ);

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

        public Transform Multiply(Transform right) =>
            new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));
        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

        public Transform Inverse
        {
            get
            {
                double det = Determinant;
                XYZ r0 = BasisY.CrossProduct(BasisZ) / det, r1 = BasisZ.CrossProduct(BasisX) / det, r2 = BasisX.CrossProduct(BasisY) / det;
                // Rows of the inverse matrix are r0..r2; its columns are the new bases.
                var inv = new Transform(XYZ.Zero, new XYZ(r0.X, r1.X, r2.X), new XYZ(r0.Y, r1.Y, r2.Y), new XYZ(r0.Z, r1.Z, r2.Z));
                inv.Origin = inv.OfVector(Origin).Negate();
                return inv;
            }
        }

        public static Transform CreateTranslation(XYZ vector) => new Transform(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            XYZ k = axis.Normalize();
            XYZ Rot(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            var t = new Transform(XYZ.Zero, Rot(XYZ.BasisX), Rot(XYZ.BasisY), Rot(XYZ.BasisZ));
            t.Origin = origin - t.OfVector(origin);
            return t;
        }

        public static Transform CreateReflection(Plane plane)
        {
            XYZ n = plane.Normal.Normalize();
            XYZ Ref(XYZ v) => v - n * (2 * v.DotProduct(n));
            var t = new Transform(XYZ.Zero, Ref(XYZ.BasisX), Ref(XYZ.BasisY), Ref(XYZ.BasisZ));
            t.Origin = n * (2 * plane.Origin.DotProduct(n));
            return t;
        }

        public bool AlmostEqual(Transform right) =>
            Origin.IsAlmostEqualTo(right.Origin) && BasisX.IsAlmostEqualTo(right.BasisX) && BasisY.IsAlmostEqualTo(right.BasisY) && BasisZ.IsAlmostEqualTo(right.BasisZ);

        public void Dispose() { }
    }

    public partial class Plane
    {
        Plane(XYZ normal, XYZ origin, XYZ xVec)
        {
            Normal = normal.Normalize(); Origin = origin;
            XVec = xVec.Normalize(); YVec = Normal.CrossProduct(XVec);
        }

        public XYZ Normal { get; }
        public XYZ Origin { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            // A zero-length normal gives the zero vector here, and the plane is still built
            // without any error; Revit rejects a plane whose normal has zero length.
            XYZ n = normal.Normalize();
            XYZ x = Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(n) : n.CrossProduct(XYZ.BasisX).CrossProduct(n);
            return new Plane(n, origin, x);
        }

        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY) =>
            new Plane(basisX.CrossProduct(basisY), origin, basisX);

        /// <summary>
        /// Collinear or coincident points give a zero normal and a zero YVec here, with no check;
        /// Revit throws an exception when the three points do not define a plane.
        /// </summary>
        public static Plane CreateByThreePoints(XYZ point1, XYZ point2, XYZ point3) =>
            new Plane((point2 - point1).CrossProduct(point3 - point1), point1, point2 - point1);
    }
}
