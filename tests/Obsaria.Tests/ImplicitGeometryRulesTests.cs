namespace Obsaria.Tests;

/// <summary>
/// Rules of ImplicitGeometry, SurfaceWarp and FieldBoundsEstimator that run without the native
/// engine: bounds bookkeeping, the warp's shell samples and the fold check.
/// </summary>
public class ImplicitGeometryRulesTests
{
    private static ImplicitGeometry Bounded(float x0, float y0, float z0, float x1, float y1, float z1) =>
        new ImplicitGeometry { BoundingBox = new Obsaria.Geometry.BoundingBox(new Vector3(x0, y0, z0), new Vector3(x1, y1, z1)) };

    private static (float, float, float, float, float, float) Corners(AABB b) =>
        (b.Min.X, b.Min.Y, b.Min.Z, b.Max.X, b.Max.Y, b.Max.Z);

    private sealed class Probe : ImplicitGeometry
    {
        public static AABB Fold(IImplicitGeometry[] trees, uint count, Action<AABB, AABB> fold) => FoldBounds(trees, count, fold);
    }

    [Fact]
    public void ListBoundsFoldIntoACopyOfTheFirstBoxAndFilletsGrowFlatBoxesInPlane()
    {
        var trees = new IImplicitGeometry[]
        {
            Bounded(0, 0, 0, 2, 2, 2),
            Bounded(1, -1, 1, 3, 1, 4),
            Bounded(-5, -5, -5, 5, 5, 5)
        };

        // Only the first count trees take part, and the first tree keeps its own box.
        Assert.Equal((0f, -1f, 0f, 3f, 2f, 4f), Corners(Probe.Fold(trees, 2, (acc, b) => acc.Union(b))));
        Assert.Equal((1f, 0f, 1f, 2f, 1f, 2f), Corners(Probe.Fold(trees, 3, (acc, b) => acc.Intersection(b))));
        Assert.Equal((0f, 0f, 0f, 2f, 2f, 2f), Corners(trees[0].AABB));
        Assert.True(float.IsNaN(Probe.Fold(trees, 0, (acc, b) => acc.Union(b)).Min.X));

        // A fillet or bulge grows a solid box on every side, a flat (2D) one in X and Y only.
        Assert.Equal((-1f, -1f, -1f, 3f, 3f, 3f), Corners(ImplicitGeometry.Grown(trees[0].AABB, 1f)));
        var flat = new AABB(new Vector3(0f, 0f, 4f), new Vector3(2f, 2f, 4f));
        Assert.Equal((-1f, -1f, 4f, 3f, 3f, 4f), Corners(ImplicitGeometry.Grown(flat, 1f)));
        Assert.Same(flat, ImplicitGeometry.Grown(flat, float.NaN));

        // The meshing region pads every side by a twentieth of the largest side.
        Region region = Bounded(0, 0, 0, 20, 10, 4).EnclosingRegion();
        Assert.Equal((-1f, -1f, -1f, 21f, 11f, 5f), (region.Min.X, region.Min.Y, region.Min.Z, region.Max.X, region.Max.Y, region.Max.Z));
    }

    /// <summary>A test surface given by its point and unit normal maps.</summary>
    private sealed class MappedSurface : Surface
    {
        private readonly Func<double, double, Point3d> _point;
        private readonly Func<double, double, Vector3d> _normal;
        private readonly Interval _u, _v;

        public MappedSurface(Interval u, Interval v, Func<double, double, Point3d> point, Func<double, double, Vector3d> normal)
        {
            _u = u; _v = v; _point = point; _normal = normal;
        }

        public override bool IsValid => true;
        public override Interval Domain(int direction) => direction == 0 ? _u : _v;
        public override Point3d PointAt(double u, double v) => _point(u, v);
        public override Vector3d NormalAt(double u, double v) => _normal(u, v);
        public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Empty;
        public override GeometryBase Duplicate() => this;
    }

    // Half a cylinder of radius 10 about Z, u the angle and v the height, normals outward.
    private static readonly Surface HalfCylinder = new MappedSurface(new Interval(0, Math.PI), new Interval(0, 20),
        (u, v) => new Point3d(10 * Math.Cos(u), 10 * Math.Sin(u), v),
        (u, v) => new Vector3d(Math.Cos(u), Math.Sin(u), 0));

    [Fact]
    public void OffsetFoldsOnlyWhereTheShellSideCurvesTighterThanTheThickness()
    {
        Assert.False(SurfaceWarp.OffsetFolds(HalfCylinder, 50, flip: false));
        Assert.False(SurfaceWarp.OffsetFolds(HalfCylinder, 5, flip: true));
        Assert.True(SurfaceWarp.OffsetFolds(HalfCylinder, 12, flip: true));
        Assert.False(SurfaceWarp.OffsetFolds(new PlaneSurface(Plane.WorldXY, new Interval(0, 10), new Interval(0, 4)), 100, flip: true));
    }

    [Fact]
    public void WarpSamplesCarryArcLengthCoordinatesAndAClipNegativeOnlyInsideTheShell()
    {
        var plane = new PlaneSurface(Plane.WorldXY, new Interval(0, 10), new Interval(0, 4));
        var samples = SurfaceWarp.Sample(plane, null, thickness: 1, resolution: 11, flip: false, uniformLayers: false);

        // Spacing 1 along u and v, layers at half that through the 1-thick shell, and one more
        // node beyond every face.
        Assert.Equal(13 * 7 * 5, samples.Points.Length);
        Assert.Equal(new[] { -1, -1, -0.5, 11, 5, 1.5 }, new[] { samples.Box.Min.X, samples.Box.Min.Y, samples.Box.Min.Z,
            samples.Box.Max.X, samples.Box.Max.Y, samples.Box.Max.Z }.Select(c => Math.Round(c, 6)));
        for (int i = 0; i < samples.Points.Length; i++)
        {
            Vector3 p = samples.Points[i];
            Assert.Equal(p.X, samples.U[i], 4);
            Assert.Equal(p.Y, samples.V[i], 4);
            Assert.Equal(p.Z, samples.W[i], 4);
            bool inside = p.X > 0 && p.X < 10 && p.Y > 0 && p.Y < 4 && p.Z > 0 && p.Z < 1;
            Assert.Equal(inside, samples.Clip[i] < 0);
        }

        // Flipped, the shell runs down the other side of the normal.
        var flipped = SurfaceWarp.Sample(plane, null, thickness: 1, resolution: 11, flip: true, uniformLayers: false);
        Assert.Equal(-1.5, flipped.Box.Min.Z, 6);
        Assert.All(Enumerable.Range(0, flipped.Points.Length), i => Assert.Equal(-flipped.Points[i].Z, flipped.W[i]));

        // Around a curve the coordinate is the arc length: half the circumference at the far edge.
        var curved = SurfaceWarp.Sample(HalfCylinder, null, thickness: 2, resolution: 41, flip: false, uniformLayers: false);
        Assert.Equal(Math.PI * 10, curved.U.Where((u, i) => curved.Clip[i] <= 0).Max(), 0.02);

        // Between surfaces the depth runs over the local gap, or over the average gap (1.5 here)
        // when the layers are uniform.
        var floor = new PlaneSurface(Plane.WorldXY, new Interval(0, 4), new Interval(0, 4));
        var ramp = new MappedSurface(new Interval(0, 4), new Interval(0, 4),
            (u, v) => new Point3d(u, v, 1 + u / 4), (u, v) => new Vector3d(0, 0, 1));
        foreach (bool uniform in new[] { false, true })
        {
            var gap = SurfaceWarp.Sample(floor, ramp, thickness: 0, resolution: 9, flip: false, uniformLayers: uniform);
            Assert.Equal(uniform ? 1.5f : 1f, gap.W[Nearest(gap, 0, 2, 1)], 4);
            Assert.Equal(uniform ? 1.5f : 2f, gap.W[Nearest(gap, 4, 2, 2)], 4);
        }
    }

    private static int Nearest(SurfaceWarp.Samples samples, float x, float y, float z)
    {
        int best = 0;
        float bestDistance = float.MaxValue;
        for (int i = 0; i < samples.Points.Length; i++)
        {
            Vector3 p = samples.Points[i];
            float d = (p.X - x) * (p.X - x) + (p.Y - y) * (p.Y - y) + (p.Z - z) * (p.Z - z);
            if (d < bestDistance) { bestDistance = d; best = i; }
        }
        return best;
    }

    [Fact]
    public void TightBoundsGrowTheSearchWhenTheyReachAFaceAndFallBackToTheSeed()
    {
        var seed = new BoundingBox(0, 0, 0, 128, 128, 128);
        // Depth 7 gives leaf cells of 1 here: within half a cell of a face counts as touching it.
        Assert.False(FieldBoundsEstimator.TouchesFace(new BoundingBox(1, 1, 1, 127, 127, 127), seed, 7));
        Assert.True(FieldBoundsEstimator.TouchesFace(new BoundingBox(1, 1, 1, 127, 127.6, 127), seed, 7));
        Assert.Equal(new BoundingBox(-64, -64, -64, 192, 192, 192), FieldBoundsEstimator.Doubled(seed));

        // A field that cannot be evaluated gives the seed back.
        Assert.Equal(seed, FieldBoundsEstimator.EnclosingTightBounds(new Field(), seed));
    }
}
