// Stand-in for RhinoCommon (Rhino's SDK), written for this project's build and tests: only the members the plug-in uses.
// Bounding boxes, boxes, lines, polylines and rectangles; all of them compute for real.
using System;
using System.Collections;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Rhino.Geometry
{
    /// <summary>A world-aligned box given by its Min and Max corners, stored as given (not sorted).</summary>
    public struct BoundingBox : IEquatable<BoundingBox>
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        {
            Min = new Point3d(minX, minY, minZ);
            Max = new Point3d(maxX, maxY, maxZ);
        }

        /// <summary>The tight box around the valid points; <see cref="Empty"/> when there are none.</summary>
        public BoundingBox(IEnumerable<Point3d> points)
        {
            Min = new Point3d(1, 0, 0);
            Max = new Point3d(-1, 0, 0);
            bool any = false;
            if (points == null) return;
            foreach (var p in points)
            {
                if (!p.IsValid) continue;
                if (!any)
                {
                    Min = p; Max = p; any = true;
                    continue;
                }
                Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
                Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
            }
        }

        public Point3d Min { get; set; }
        public Point3d Max { get; set; }

        /// <summary>Min (1,0,0) and Max (-1,0,0): an invalid box that unions as nothing.</summary>
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));

        /// <summary>Valid corners and Min ≤ Max on every axis.</summary>
        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

        public Vector3d Diagonal => Max - Min;

        /// <summary>The eight corners: bottom face (z = Min.Z) in loop order from Min, then the top face the same way.</summary>
        private Point3d[] GetCorners()
        {
            double x0 = Min.X, y0 = Min.Y, z0 = Min.Z, x1 = Max.X, y1 = Max.Y, z1 = Max.Z;
            return new[]
            {
                new Point3d(x0, y0, z0), new Point3d(x1, y0, z0), new Point3d(x1, y1, z0), new Point3d(x0, y1, z0),
                new Point3d(x0, y0, z1), new Point3d(x1, y0, z1), new Point3d(x1, y1, z1), new Point3d(x0, y1, z1),
            };
        }

        /// <summary>Transforms the eight corners and replaces this box by their bounds; false for an invalid box.</summary>
        public bool Transform(Transform xform)
        {
            if (!IsValid) return false;
            var corners = GetCorners();
            for (int i = 0; i < corners.Length; i++) corners[i].Transform(xform);
            var b = new BoundingBox(corners);
            Min = b.Min;
            Max = b.Max;
            return IsValid;
        }

        /// <summary>Grows this box to hold <paramref name="other"/>; an invalid side is ignored.</summary>
        public void Union(BoundingBox other)
        {
            this = Union(this, other);
        }

        /// <summary>The box holding both; an invalid box counts as nothing.</summary>
        public static BoundingBox Union(BoundingBox a, BoundingBox b)
        {
            if (!a.IsValid) return b.IsValid ? b : Empty;
            if (!b.IsValid) return a;
            return new BoundingBox(
                Math.Min(a.Min.X, b.Min.X), Math.Min(a.Min.Y, b.Min.Y), Math.Min(a.Min.Z, b.Min.Z),
                Math.Max(a.Max.X, b.Max.X), Math.Max(a.Max.Y, b.Max.Y), Math.Max(a.Max.Z, b.Max.Z));
        }

        public static bool operator ==(BoundingBox a, BoundingBox b) => a.Min == b.Min && a.Max == b.Max;
        public static bool operator !=(BoundingBox a, BoundingBox b) => !(a == b);

        public bool Equals(BoundingBox other) => this == other;
        public override bool Equals(object obj) => obj is BoundingBox b && this == b;
        public override int GetHashCode() => Min.GetHashCode() ^ (Max.GetHashCode() * 397);
        public override string ToString() => $"{Min} - {Max}";
    }

    /// <summary>A box in a plane's frame: the points Plane.PointAt(x, y, z) with x in X, y in Y and z in Z.</summary>
    public struct Box : IEquatable<Box>
    {
        public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize)
        {
            Plane = basePlane;
            X = xSize;
            Y = ySize;
            Z = zSize;
        }

        /// <summary>The world-aligned box on World XY.</summary>
        public Box(BoundingBox bbox)
        {
            Plane = Plane.WorldXY;
            X = new Interval(bbox.Min.X, bbox.Max.X);
            Y = new Interval(bbox.Min.Y, bbox.Max.Y);
            Z = new Interval(bbox.Min.Z, bbox.Max.Z);
        }

        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public Interval Z { get; set; }

        public static Box Unset => new Box(Plane.Unset, Interval.Unset, Interval.Unset, Interval.Unset);

        /// <summary>A valid plane and three valid, non-decreasing intervals (flat boxes pass).</summary>
        public bool IsValid =>
            Plane.IsValid && X.IsValid && Y.IsValid && Z.IsValid && X.T0 <= X.T1 && Y.T0 <= Y.T1 && Z.T0 <= Z.T1;

        /// <summary>
        /// The eight corners: the bottom face (Z.T0) as x0y0, x1y0, x1y1, x0y1, then the top face (Z.T1) in
        /// the same order.
        /// </summary>
        public Point3d[] GetCorners()
        {
            double x0 = X.T0, x1 = X.T1, y0 = Y.T0, y1 = Y.T1, z0 = Z.T0, z1 = Z.T1;
            var p = Plane;
            return new[]
            {
                p.PointAt(x0, y0, z0), p.PointAt(x1, y0, z0), p.PointAt(x1, y1, z0), p.PointAt(x0, y1, z0),
                p.PointAt(x0, y0, z1), p.PointAt(x1, y0, z1), p.PointAt(x1, y1, z1), p.PointAt(x0, y1, z1),
            };
        }

        /// <summary>The world-aligned bounds of the eight corners.</summary>
        public BoundingBox BoundingBox => IsValid ? new BoundingBox(GetCorners()) : BoundingBox.Empty;

        public static bool operator ==(Box a, Box b) => a.Plane == b.Plane && a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Box a, Box b) => !(a == b);

        public bool Equals(Box other) => this == other;
        public override bool Equals(object obj) => obj is Box b && this == b;
        public override int GetHashCode() => Plane.GetHashCode() ^ (X.GetHashCode() * 397) ^ (Y.GetHashCode() * 7919) ^ Z.GetHashCode();
        public override string ToString() => $"Box {X} x {Y} x {Z} on {Plane}";
    }

    public struct Line : IEquatable<Line>
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }

        public Point3d From { get; set; }
        public Point3d To { get; set; }

        public double FromX { get => From.X; set => From = new Point3d(value, From.Y, From.Z); }
        public double FromY { get => From.Y; set => From = new Point3d(From.X, value, From.Z); }
        public double FromZ { get => From.Z; set => From = new Point3d(From.X, From.Y, value); }
        public double ToX { get => To.X; set => To = new Point3d(value, To.Y, To.Z); }
        public double ToY { get => To.Y; set => To = new Point3d(To.X, value, To.Z); }
        public double ToZ { get => To.Z; set => To = new Point3d(To.X, To.Y, value); }

        /// <summary>Both ends valid and apart.</summary>
        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public double Length => From.DistanceTo(To);
        public BoundingBox BoundingBox => new BoundingBox(new[] { From, To });

        public static bool operator ==(Line a, Line b) => a.From == b.From && a.To == b.To;
        public static bool operator !=(Line a, Line b) => !(a == b);

        public bool Equals(Line other) => this == other;
        public override bool Equals(object obj) => obj is Line l && this == l;
        public override int GetHashCode() => From.GetHashCode() ^ (To.GetHashCode() * 397);
        public override string ToString() => $"{From} -> {To}";
    }

    /// <summary>An ordered list of points joined by straight segments.</summary>
    public class Polyline : Rhino.Collections.Point3dList
    {
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> collection) : base(collection) { }

        /// <summary>At least two valid points, and no segment of zero length.</summary>
        public bool IsValid
        {
            get
            {
                if (Count < 2) return false;
                for (int i = 0; i < Count; i++)
                    if (!this[i].IsValid) return false;
                for (int i = 1; i < Count; i++)
                    if (this[i - 1] == this[i]) return false;
                return true;
            }
        }

        /// <summary>The sum of the segment lengths.</summary>
        public double Length
        {
            get
            {
                double length = 0;
                for (int i = 1; i < Count; i++) length += this[i - 1].DistanceTo(this[i]);
                return length;
            }
        }
    }

    /// <summary>A rectangle on a plane: the points Plane.PointAt(x, y) with x in X and y in Y.</summary>
    public struct Rectangle3d : IEquatable<Rectangle3d>
    {
        public Rectangle3d(Plane plane, Interval xSize, Interval ySize)
        {
            Plane = plane;
            X = xSize;
            Y = ySize;
        }

        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }

        public static Rectangle3d Unset => new Rectangle3d(Plane.Unset, Interval.Unset, Interval.Unset);

        /// <summary>A valid plane and two valid intervals.</summary>
        public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid;

        /// <summary>0 = (X.T0, Y.T0), 1 = (X.T1, Y.T0), 2 = (X.T1, Y.T1), 3 = (X.T0, Y.T1).</summary>
        public Point3d Corner(int index)
        {
            switch (index)
            {
                case 0: return Plane.PointAt(X.T0, Y.T0);
                case 1: return Plane.PointAt(X.T1, Y.T0);
                case 2: return Plane.PointAt(X.T1, Y.T1);
                case 3: return Plane.PointAt(X.T0, Y.T1);
                default: return Point3d.Unset;
            }
        }

        public static bool operator ==(Rectangle3d a, Rectangle3d b) => a.Plane == b.Plane && a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Rectangle3d a, Rectangle3d b) => !(a == b);

        public bool Equals(Rectangle3d other) => this == other;
        public override bool Equals(object obj) => obj is Rectangle3d r && this == r;
        public override int GetHashCode() => Plane.GetHashCode() ^ (X.GetHashCode() * 397) ^ (Y.GetHashCode() * 7919);
        public override string ToString() => $"Rectangle {X} x {Y} on {Plane}";
    }
}

namespace Rhino.Collections
{
    /// <summary>A growable list of points (the base of Polyline).</summary>
    public class Point3dList : IEnumerable<Point3d>
    {
        private readonly List<Point3d> _items;

        public Point3dList() { _items = new List<Point3d>(); }
        public Point3dList(IEnumerable<Point3d> collection) { _items = new List<Point3d>(collection ?? Array.Empty<Point3d>()); }

        public int Count => _items.Count;

        public Point3d this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public void Add(Point3d item) => _items.Add(item);

        /// <summary>The tight world-aligned bounds of the points.</summary>
        public BoundingBox BoundingBox => new BoundingBox(_items);

        /// <summary>Transforms every point in place.</summary>
        public void Transform(Transform xform)
        {
            for (int i = 0; i < _items.Count; i++)
            {
                var p = _items[i];
                p.Transform(xform);
                _items[i] = p;
            }
        }

        public IEnumerator<Point3d> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
