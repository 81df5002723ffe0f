// Stand-in for RhinoCommon (Rhino's SDK), written for this project's build and tests: only the members the plug-in uses.
// Geometry objects: the GeometryBase root, polyline and line curves, a plane surface and the SpaceMorph base.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    /// <summary>The root of curves, surfaces and meshes.</summary>
    public abstract class GeometryBase : IDisposable
    {
        public abstract bool IsValid { get; }

        /// <summary>The world-aligned bounds (the stand-in's boxes are always exact).</summary>
        public abstract BoundingBox GetBoundingBox(bool accurate);

        /// <summary>A deep copy.</summary>
        public abstract GeometryBase Duplicate();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { }
    }

    public abstract class Curve : GeometryBase
    {
        public abstract bool IsClosed { get; }

        /// <summary>True with the curve's vertices when it is made of straight segments only.</summary>
        public abstract bool TryGetPolyline(out Polyline polyline);
    }

    /// <summary>A curve through a list of points, joined by straight segments.</summary>
    public class PolylineCurve : Curve
    {
        private readonly Polyline _points;

        public PolylineCurve() { _points = new Polyline(); }
        public PolylineCurve(IEnumerable<Point3d> points) { _points = new Polyline(points); }

        public override bool IsValid => _points.IsValid;

        /// <summary>At least three segments and the last point on the first.</summary>
        public override bool IsClosed => _points.Count >= 4 && _points[0] == _points[_points.Count - 1];

        public override BoundingBox GetBoundingBox(bool accurate) => _points.BoundingBox;

        public override GeometryBase Duplicate() => new PolylineCurve(_points);

        /// <summary>A copy of the vertices.</summary>
        public Polyline ToPolyline() => new Polyline(_points);

        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = new Polyline(_points);
            return true;
        }
    }

    /// <summary>A curve that is one straight segment.</summary>
    public class LineCurve : Curve
    {
        public LineCurve(Line line) { Line = line; }

        public Line Line { get; set; }

        public override bool IsValid => Line.IsValid;
        public override bool IsClosed => false;
        public override BoundingBox GetBoundingBox(bool accurate) => Line.BoundingBox;
        public override GeometryBase Duplicate() => new LineCurve(Line);

        /// <summary>The two end points.</summary>
        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = new Polyline(new[] { Line.From, Line.To });
            return true;
        }
    }

    /// <summary>A parametric surface: PointAt(u, v) over Domain(0) × Domain(1).</summary>
    public abstract class Surface : GeometryBase
    {
        /// <summary>The parameter range in direction 0 (u) or 1 (v).</summary>
        public abstract Interval Domain(int direction);

        public abstract Point3d PointAt(double u, double v);

        /// <summary>The unit normal at (u, v).</summary>
        public abstract Vector3d NormalAt(double u, double v);
    }

    /// <summary>A flat rectangular surface: PointAt(u, v) = Plane.PointAt(u, v) over the two extents.</summary>
    public class PlaneSurface : Surface
    {
        private Plane _plane;
        private Interval _u;
        private Interval _v;

        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents)
        {
            _plane = plane;
            _u = xExtents;
            _v = yExtents;
        }

        public override bool IsValid => _plane.IsValid && _u.IsIncreasing && _v.IsIncreasing;

        public override Interval Domain(int direction) => direction == 0 ? _u : _v;

        public override Point3d PointAt(double u, double v) => _plane.PointAt(u, v);

        public override Vector3d NormalAt(double u, double v) => _plane.ZAxis;

        public override BoundingBox GetBoundingBox(bool accurate) =>
            new BoundingBox(new[] { PointAt(_u.T0, _v.T0), PointAt(_u.T1, _v.T0), PointAt(_u.T1, _v.T1), PointAt(_u.T0, _v.T1) });

        public override GeometryBase Duplicate() => new PlaneSurface(_plane, _u, _v);
    }

    /// <summary>A deformation of space, applied point by point.</summary>
    public abstract class SpaceMorph
    {
        public abstract Point3d MorphPoint(Point3d point);
    }
}
