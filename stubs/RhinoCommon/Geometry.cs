// Stand-in for RhinoCommon (Rhino's SDK), written for this project's build and tests: only the members the plug-in uses.
// Points, vectors, intervals, planes and transforms; all of them compute for real.
using System;

namespace Rhino
{
    /// <summary>Numeric constants and checks shared by the geometry types.</summary>
    public static class RhinoMath
    {
        /// <summary>The value every "Unset" member is built from.</summary>
        public const double UnsetValue = -1.23432101234321e+308;
        public const float UnsetSingle = -1.234321e+38f;

        /// <summary>True when <paramref name="x"/> is neither unset nor NaN.</summary>
        public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x);
    }
}

namespace Rhino.Geometry
{
    public struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        /// <summary>
        /// An infinite coordinate passes here, because RhinoMath.IsValidDouble in this stub tests
        /// only for unset and NaN. RhinoCommon's IsValidDouble also rejects infinity, so there such
        /// a point is invalid. Vector3d.IsValid and Interval.IsValid use the same test.
        /// </summary>
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

        public double this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return X;
                    case 1: return Y;
                    case 2: return Z;
                    default: throw new IndexOutOfRangeException();
                }
            }
            set
            {
                switch (index)
                {
                    case 0: X = value; break;
                    case 1: Y = value; break;
                    case 2: Z = value; break;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// This measures unset or NaN points too. An unset point against the origin gives infinity,
        /// because each squared difference overflows, and a NaN coordinate gives NaN. RhinoCommon's
        /// Point3d.DistanceTo returns 0 when either point is invalid.
        /// </summary>
        public double DistanceTo(Point3d other)
        {
            double dx = other.X - X, dy = other.Y - Y, dz = other.Z - Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>Applies the transform, with the homogeneous divide.</summary>
        public void Transform(Transform xform)
        {
            // When w is 0, this stub divides by 1 and keeps the affine result. RhinoCommon's
            // Point3d.Transform skips the reciprocal and multiplies by the zero w, which gives the
            // origin. For example, with M30..M33 all 0 and an identity upper block, the point
            // 2,3,4 stays 2,3,4 here but becomes 0,0,0 in RhinoCommon.
            double x = X, y = Y, z = Z;
            double w = xform.M30 * x + xform.M31 * y + xform.M32 * z + xform.M33;
            if (w == 0) w = 1;
            X = (xform.M00 * x + xform.M01 * y + xform.M02 * z + xform.M03) / w;
            Y = (xform.M10 * x + xform.M11 * y + xform.M12 * z + xform.M13) / w;
            Z = (xform.M20 * x + xform.M21 * y + xform.M22 * z + xform.M23) / w;
        }

        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator -(Point3d p) => new Point3d(-p.X, -p.Y, -p.Z);
        public static Point3d operator *(Point3d p, double t) => new Point3d(p.X * t, p.Y * t, p.Z * t);
        public static Point3d operator *(double t, Point3d p) => new Point3d(p.X * t, p.Y * t, p.Z * t);
        public static Point3d operator /(Point3d p, double t) => new Point3d(p.X / t, p.Y / t, p.Z / t);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);

        public static implicit operator Point3d(Point3f p) => new Point3d(p.X, p.Y, p.Z);
        public static explicit operator Vector3d(Point3d p) => new Vector3d(p.X, p.Y, p.Z);

        public bool Equals(Point3d other) => this == other;
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        // +0 turns -0 into 0, so values that compare equal hash alike.
        public override int GetHashCode() => (X + 0).GetHashCode() ^ ((Y + 0).GetHashCode() * 397) ^ ((Z + 0).GetHashCode() * 7919);
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    public struct Point3f : IEquatable<Point3f>
    {
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }

        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }

        public bool IsValid => X != RhinoMath.UnsetSingle && Y != RhinoMath.UnsetSingle && Z != RhinoMath.UnsetSingle
                               && !float.IsNaN(X) && !float.IsNaN(Y) && !float.IsNaN(Z);

        public static bool operator ==(Point3f a, Point3f b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3f a, Point3f b) => !(a == b);

        public bool Equals(Point3f other) => this == other;
        public override bool Equals(object obj) => obj is Point3f p && this == p;
        // +0 turns -0 into 0, so values that compare equal hash alike.
        public override int GetHashCode() => (X + 0).GetHashCode() ^ ((Y + 0).GetHashCode() * 397) ^ ((Z + 0).GetHashCode() * 7919);
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }

        public double X { get; set; }
        public double Y { get; set; }

        public override string ToString() => FormattableString.Invariant($"{X},{Y}");
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        /// <summary>
        /// The components are squared directly, so a vector with a component near 1e200 overflows
        /// to infinity. RhinoCommon scales by the largest component while computing the length, and
        /// gives about 1e200 for the same vector.
        /// </summary>
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>True when every component is at most 1e-12 in size.</summary>
        public bool IsTiny() => IsTiny(1e-12);
        public bool IsTiny(double tolerance) => Math.Abs(X) <= tolerance && Math.Abs(Y) <= tolerance && Math.Abs(Z) <= tolerance;

        /// <summary>Scales the vector to length 1; false (and unchanged) for a zero or invalid vector.</summary>
        public bool Unitize()
        {
            double len = Length;
            if (!IsValid || len <= 0 || double.IsNaN(len) || double.IsInfinity(len)) return false;
            X /= len; Y /= len; Z /= len;
            return true;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
        public static Vector3d operator *(Vector3d v, double t) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
        public static Vector3d operator *(double t, Vector3d v) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
        public static Vector3d operator /(Vector3d v, double t) => new Vector3d(v.X / t, v.Y / t, v.Z / t);
        /// <summary>Dot product.</summary>
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);

        public static implicit operator Vector3d(Vector3f v) => new Vector3d(v.X, v.Y, v.Z);

        public bool Equals(Vector3d other) => this == other;
        public override bool Equals(object obj) => obj is Vector3d v && this == v;
        // +0 turns -0 into 0, so values that compare equal hash alike.
        public override int GetHashCode() => (X + 0).GetHashCode() ^ ((Y + 0).GetHashCode() * 397) ^ ((Z + 0).GetHashCode() * 7919);
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    public struct Vector3f : IEquatable<Vector3f>
    {
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }

        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }

        public static Vector3f operator -(Vector3f v) => new Vector3f(-v.X, -v.Y, -v.Z);
        public static bool operator ==(Vector3f a, Vector3f b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3f a, Vector3f b) => !(a == b);

        public bool Equals(Vector3f other) => this == other;
        public override bool Equals(object obj) => obj is Vector3f v && this == v;
        // +0 turns -0 into 0, so values that compare equal hash alike.
        public override int GetHashCode() => (X + 0).GetHashCode() ^ ((Y + 0).GetHashCode() * 397) ^ ((Z + 0).GetHashCode() * 7919);
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    /// <summary>A pair of numbers T0, T1; T0 may be larger than T1 (a decreasing interval).</summary>
    public struct Interval : IEquatable<Interval>
    {
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }

        public double T0 { get; set; }
        public double T1 { get; set; }

        public static Interval Unset => new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        /// <summary>T1 - T0, negative for a decreasing interval.</summary>
        public double Length => T1 - T0;
        public bool IsValid => RhinoMath.IsValidDouble(T0) && RhinoMath.IsValidDouble(T1);
        public bool IsIncreasing => IsValid && T0 < T1;

        /// <summary>T0 + t·(T1 - T0).</summary>
        public double ParameterAt(double normalizedParameter) => T0 + normalizedParameter * (T1 - T0);

        public static bool operator ==(Interval a, Interval b) => a.T0 == b.T0 && a.T1 == b.T1;
        public static bool operator !=(Interval a, Interval b) => !(a == b);

        public bool Equals(Interval other) => this == other;
        public override bool Equals(object obj) => obj is Interval i && this == i;
        public override int GetHashCode() => T0.GetHashCode() ^ (T1.GetHashCode() * 397);
        public override string ToString() => FormattableString.Invariant($"{T0},{T1}");
    }

    /// <summary>An origin and three unit axes that are orthogonal, with Z = X × Y.</summary>
    public struct Plane : IEquatable<Plane>
    {
        /// <summary>X is <paramref name="xDirection"/> made unit, Z is X × yDirection made unit, Y is Z × X.</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            Vector3d x = xDirection;
            Vector3d z = Vector3d.CrossProduct(xDirection, yDirection);
            if (x.Unitize() && z.Unitize())
            {
                XAxis = x;
                ZAxis = z;
                YAxis = Vector3d.CrossProduct(z, x);
            }
            else
            {
                XAxis = Vector3d.Unset; YAxis = Vector3d.Unset; ZAxis = Vector3d.Unset;
            }
        }

        /// <summary>Z is the unit normal, X a unit vector perpendicular to it (X axis for a +Z normal), Y = Z × X.</summary>
        public Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin;
            Vector3d z = normal;
            if (!z.Unitize())
            {
                XAxis = Vector3d.Unset; YAxis = Vector3d.Unset; ZAxis = Vector3d.Unset;
                return;
            }
            // Any perpendicular works; this one keeps world X for normals near ±Z.
            Vector3d x = Math.Abs(z.Z) >= Math.Abs(z.X) && Math.Abs(z.Z) >= Math.Abs(z.Y)
                ? new Vector3d(z.Z, 0, -z.X)
                : new Vector3d(-z.Y, z.X, 0);
            x.Unitize();
            ZAxis = z;
            XAxis = x;
            YAxis = Vector3d.CrossProduct(z, x);
        }

        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }
        public Vector3d Normal => ZAxis;

        public static Plane WorldXY => new Plane { Origin = Point3d.Origin, XAxis = Vector3d.XAxis, YAxis = Vector3d.YAxis, ZAxis = Vector3d.ZAxis };
        public static Plane Unset => new Plane { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };

        /// <summary>Valid origin, unit axes, mutually orthogonal and right-handed.</summary>
        public bool IsValid
        {
            get
            {
                if (!Origin.IsValid || !XAxis.IsValid || !YAxis.IsValid || !ZAxis.IsValid) return false;
                const double tol = 1e-8;
                if (Math.Abs(XAxis.Length - 1) > tol || Math.Abs(YAxis.Length - 1) > tol || Math.Abs(ZAxis.Length - 1) > tol) return false;
                if (Math.Abs(XAxis * YAxis) > tol || Math.Abs(YAxis * ZAxis) > tol || Math.Abs(ZAxis * XAxis) > tol) return false;
                return Vector3d.CrossProduct(XAxis, YAxis) * ZAxis > 0;
            }
        }

        /// <summary>Origin + u·X + v·Y.</summary>
        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;

        /// <summary>Origin + u·X + v·Y + w·Z.</summary>
        public Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;

        public static bool operator ==(Plane a, Plane b) =>
            a.Origin == b.Origin && a.XAxis == b.XAxis && a.YAxis == b.YAxis && a.ZAxis == b.ZAxis;
        public static bool operator !=(Plane a, Plane b) => !(a == b);

        public bool Equals(Plane other) => this == other;
        public override bool Equals(object obj) => obj is Plane p && this == p;
        public override int GetHashCode() => Origin.GetHashCode() ^ (XAxis.GetHashCode() * 397) ^ (YAxis.GetHashCode() * 7919);
        public override string ToString() => $"Origin={Origin} XAxis={XAxis}, YAxis={YAxis}, ZAxis={ZAxis}";
    }

    /// <summary>
    /// A 4×4 matrix acting on column vectors: p' = M·p, row-major members M00..M33 (row, column),
    /// so translation sits in M03, M13, M23.
    /// </summary>
    public struct Transform : IEquatable<Transform>
    {
        /// <summary>A matrix with <paramref name="diagonalValue"/> on the diagonal and zeros elsewhere.</summary>
        public Transform(double diagonalValue) : this()
        {
            M00 = M11 = M22 = M33 = diagonalValue;
        }

        public double M00 { get; set; }
        public double M01 { get; set; }
        public double M02 { get; set; }
        public double M03 { get; set; }
        public double M10 { get; set; }
        public double M11 { get; set; }
        public double M12 { get; set; }
        public double M13 { get; set; }
        public double M20 { get; set; }
        public double M21 { get; set; }
        public double M22 { get; set; }
        public double M23 { get; set; }
        public double M30 { get; set; }
        public double M31 { get; set; }
        public double M32 { get; set; }
        public double M33 { get; set; }

        public double this[int row, int column]
        {
            get
            {
                // Only row*4+column is checked here. An out-of-range pair that lands in 0..15
                // therefore reads a real entry: [0, 5] reads M11, and [1, -1] reads M03.
                // RhinoCommon's indexer throws for any row or column outside 0..3. The setter
                // below checks both.
                switch (row * 4 + column)
                {
                    case 0: return M00; case 1: return M01; case 2: return M02; case 3: return M03;
                    case 4: return M10; case 5: return M11; case 6: return M12; case 7: return M13;
                    case 8: return M20; case 9: return M21; case 10: return M22; case 11: return M23;
                    case 12: return M30; case 13: return M31; case 14: return M32; case 15: return M33;
                    default: throw new IndexOutOfRangeException();
                }
            }
            set
            {
                if (row < 0 || row > 3 || column < 0 || column > 3) throw new IndexOutOfRangeException();
                switch (row * 4 + column)
                {
                    case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
                    case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
                    case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
                    case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; case 15: M33 = value; break;
                }
            }
        }

        public static Transform Identity => new Transform(1.0);
        public static Transform ZeroTransformation => new Transform(0.0);
        public static Transform Unset
        {
            get
            {
                var t = new Transform();
                for (int i = 0; i < 16; i++) t[i / 4, i % 4] = RhinoMath.UnsetValue;
                return t;
            }
        }

        /// <summary>Every entry is a number (not unset, not NaN, not infinite).</summary>
        public bool IsValid
        {
            get
            {
                for (int i = 0; i < 16; i++)
                {
                    double v = this[i / 4, i % 4];
                    if (!RhinoMath.IsValidDouble(v) || double.IsInfinity(v)) return false;
                }
                return true;
            }
        }

        /// <summary>Exactly the identity matrix.</summary>
        public bool IsIdentity
        {
            get
            {
                for (int i = 0; i < 16; i++)
                    if (this[i / 4, i % 4] != (i / 4 == i % 4 ? 1.0 : 0.0)) return false;
                return true;
            }
        }

        public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);

        public static Transform Translation(double dx, double dy, double dz)
        {
            var t = Identity;
            t.M03 = dx; t.M13 = dy; t.M23 = dz;
            return t;
        }

        /// <summary>Uniform scale about <paramref name="anchor"/>.</summary>
        public static Transform Scale(Point3d anchor, double scaleFactor)
        {
            var t = Identity;
            t.M00 = t.M11 = t.M22 = scaleFactor;
            t.M03 = anchor.X * (1 - scaleFactor);
            t.M13 = anchor.Y * (1 - scaleFactor);
            t.M23 = anchor.Z * (1 - scaleFactor);
            return t;
        }

        /// <summary>Scales by x, y and z along the plane's axes, keeping the plane's origin fixed.</summary>
        public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor)
        {
            var toWorld = PlaneToPlane(Plane.WorldXY, plane);
            var toLocal = PlaneToPlane(plane, Plane.WorldXY);
            var s = Identity;
            s.M00 = xScaleFactor; s.M11 = yScaleFactor; s.M22 = zScaleFactor;
            return toWorld * s * toLocal;
        }

        /// <summary>Right-handed rotation by <paramref name="angleRadians"/> about the axis through <paramref name="rotationCenter"/>.</summary>
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            Vector3d a = rotationAxis;
            if (!a.Unitize()) return Unset;
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), k = 1 - c;
            double x = a.X, y = a.Y, z = a.Z;
            var r = Identity;
            r.M00 = c + x * x * k; r.M01 = x * y * k - z * s; r.M02 = x * z * k + y * s;
            r.M10 = y * x * k + z * s; r.M11 = c + y * y * k; r.M12 = y * z * k - x * s;
            r.M20 = z * x * k - y * s; r.M21 = z * y * k + x * s; r.M22 = c + z * z * k;
            // p' = R(p - c) + c
            r.M03 = rotationCenter.X - (r.M00 * rotationCenter.X + r.M01 * rotationCenter.Y + r.M02 * rotationCenter.Z);
            r.M13 = rotationCenter.Y - (r.M10 * rotationCenter.X + r.M11 * rotationCenter.Y + r.M12 * rotationCenter.Z);
            r.M23 = rotationCenter.Z - (r.M20 * rotationCenter.X + r.M21 * rotationCenter.Y + r.M22 * rotationCenter.Z);
            return r;
        }

        /// <summary>
        /// Maps <paramref name="plane0"/> onto <paramref name="plane1"/>: a point at (u, v, w) in plane0's
        /// frame goes to (u, v, w) in plane1's frame.
        /// </summary>
        public static Transform PlaneToPlane(Plane plane0, Plane plane1)
        {
            // toLocal: world -> plane0 coordinates (rows are plane0's axes).
            var toLocal = Identity;
            toLocal.M00 = plane0.XAxis.X; toLocal.M01 = plane0.XAxis.Y; toLocal.M02 = plane0.XAxis.Z;
            toLocal.M10 = plane0.YAxis.X; toLocal.M11 = plane0.YAxis.Y; toLocal.M12 = plane0.YAxis.Z;
            toLocal.M20 = plane0.ZAxis.X; toLocal.M21 = plane0.ZAxis.Y; toLocal.M22 = plane0.ZAxis.Z;
            Vector3d o0 = (Vector3d)plane0.Origin;
            toLocal.M03 = -(plane0.XAxis * o0);
            toLocal.M13 = -(plane0.YAxis * o0);
            toLocal.M23 = -(plane0.ZAxis * o0);

            // toWorld: plane1 coordinates -> world (columns are plane1's axes).
            var toWorld = Identity;
            toWorld.M00 = plane1.XAxis.X; toWorld.M01 = plane1.YAxis.X; toWorld.M02 = plane1.ZAxis.X; toWorld.M03 = plane1.Origin.X;
            toWorld.M10 = plane1.XAxis.Y; toWorld.M11 = plane1.YAxis.Y; toWorld.M12 = plane1.ZAxis.Y; toWorld.M13 = plane1.Origin.Y;
            toWorld.M20 = plane1.XAxis.Z; toWorld.M21 = plane1.YAxis.Z; toWorld.M22 = plane1.ZAxis.Z; toWorld.M23 = plane1.Origin.Z;

            return toWorld * toLocal;
        }

        /// <summary>The full 4×4 inverse by Gauss-Jordan elimination with partial pivoting; false when singular.</summary>
        public bool TryGetInverse(out Transform inverseTransform)
        {
            var a = new double[4, 8];
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++) a[r, c] = this[r, c];
                a[r, 4 + r] = 1.0;
            }

            double scale = 0;
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++) scale = Math.Max(scale, Math.Abs(a[r, c]));
            if (!IsValid || scale == 0)
            {
                inverseTransform = ZeroTransformation;
                return false;
            }

            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 4; r++)
                    if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
                if (Math.Abs(a[pivot, col]) <= 1e-14 * scale)
                {
                    inverseTransform = ZeroTransformation;
                    return false;
                }
                if (pivot != col)
                    for (int c = 0; c < 8; c++) { double t = a[col, c]; a[col, c] = a[pivot, c]; a[pivot, c] = t; }
                double d = a[col, col];
                for (int c = 0; c < 8; c++) a[col, c] /= d;
                for (int r = 0; r < 4; r++)
                {
                    if (r == col) continue;
                    double f = a[r, col];
                    if (f == 0) continue;
                    for (int c = 0; c < 8; c++) a[r, c] -= f * a[col, c];
                }
            }

            var inv = new Transform();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++) inv[r, c] = a[r, 4 + c];
            inverseTransform = inv;
            return true;
        }

        /// <summary>The product a·b: applied to a point, b acts first, then a.</summary>
        public static Transform operator *(Transform a, Transform b)
        {
            var m = new Transform();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
            return m;
        }

        public static bool operator ==(Transform a, Transform b)
        {
            for (int i = 0; i < 16; i++)
                if (a[i / 4, i % 4] != b[i / 4, i % 4]) return false;
            return true;
        }

        public static bool operator !=(Transform a, Transform b) => !(a == b);

        public bool Equals(Transform other) => this == other;
        public override bool Equals(object obj) => obj is Transform t && this == t;
        public override int GetHashCode()
        {
            int h = 17;
            for (int i = 0; i < 16; i++) h = h * 31 + this[i / 4, i % 4].GetHashCode();
            return h;
        }

        public override string ToString() =>
            FormattableString.Invariant($"R0=({M00},{M01},{M02},{M03}), R1=({M10},{M11},{M12},{M13}), R2=({M20},{M21},{M22},{M23}), R3=({M30},{M31},{M32},{M33})");
    }
}
