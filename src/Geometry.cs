using System.Runtime.InteropServices;

namespace Obsaria.Geometry
{
    /// <summary>
    /// A point or direction in single precision, laid out as three floats so arrays of it cross to
    /// the engine as they are.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Vector3(double x, double y, double z)
            : this((float)x, (float)y, (float)z)
        {
        }

        public static Vector3 Zero => new Vector3(0f, 0f, 0f);

        /// <summary>
        /// Applies the matrix to the point as a column vector, dividing by w when the last row is
        /// not (0, 0, 0, 1).
        /// </summary>
        public static Vector3 Transform(Vector3 p, Mat4 m)
        {
            float x = m.M00 * p.X + m.M01 * p.Y + m.M02 * p.Z + m.M03;
            float y = m.M10 * p.X + m.M11 * p.Y + m.M12 * p.Z + m.M13;
            float z = m.M20 * p.X + m.M21 * p.Y + m.M22 * p.Z + m.M23;
            float w = m.M30 * p.X + m.M31 * p.Y + m.M32 * p.Z + m.M33;
            return w == 1f || w == 0f ? new Vector3(x, y, z) : new Vector3(x / w, y / w, z / w);
        }

        public static implicit operator Rhino.Geometry.Point3d(Vector3 v) => new Rhino.Geometry.Point3d(v.X, v.Y, v.Z);
    }

    /// <summary>
    /// A 4x4 matrix in row-major order, acting on column vectors as the host's transforms do.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Mat4
    {
        public float M00, M01, M02, M03;
        public float M10, M11, M12, M13;
        public float M20, M21, M22, M23;
        public float M30, M31, M32, M33;

        public Mat4(float m00, float m01, float m02, float m03,
                    float m10, float m11, float m12, float m13,
                    float m20, float m21, float m22, float m23,
                    float m30, float m31, float m32, float m33)
        {
            M00 = m00; M01 = m01; M02 = m02; M03 = m03;
            M10 = m10; M11 = m11; M12 = m12; M13 = m13;
            M20 = m20; M21 = m21; M22 = m22; M23 = m23;
            M30 = m30; M31 = m31; M32 = m32; M33 = m33;
        }
    }

    /// <summary>
    /// An axis-aligned region of space handed to the engine for sampling and contouring.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Region
    {
        public Vector3 Min;
        public Vector3 Max;

        public Region(Vector3 min, Vector3 max)
        {
            Min = min;
            Max = max;
        }

        /// <summary>
        /// Grows the region by the amount on X and Y; Z is kept, as contours are cut in a plane.
        /// </summary>
        public static Region Offset(Region region, float amount)
        {
            return new Region(
                new Vector3(region.Min.X - amount, region.Min.Y - amount, region.Min.Z),
                new Vector3(region.Max.X + amount, region.Max.Y + amount, region.Max.Z));
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LineSegment
    {
        public Vector3 Start;
        public Vector3 End;

        public LineSegment(Vector3 start, Vector3 end)
        {
            Start = start;
            End = end;
        }
    }

    /// <summary>
    /// A mesh face by 0-based vertex indices.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Triangle
    {
        public int A, B, C;

        public Triangle(int a, int b, int c)
        {
            A = a; B = b; C = c;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Quad
    {
        public int A, B, C, D;

        public Quad(int a, int b, int c, int d)
        {
            A = a; B = b; C = c; D = d;
        }
    }

    /// <summary>
    /// The engine's own box: a min and a max corner in single precision.
    /// </summary>
    public struct BoundingBox
    {
        public Vector3 Min;
        public Vector3 Max;

        public BoundingBox(Vector3 min, Vector3 max)
        {
            Min = min;
            Max = max;
        }

        public static implicit operator BoundingBox(Rhino.Geometry.BoundingBox box) =>
            new BoundingBox(new Vector3(box.Min.X, box.Min.Y, box.Min.Z), new Vector3(box.Max.X, box.Max.Y, box.Max.Z));
    }
}
