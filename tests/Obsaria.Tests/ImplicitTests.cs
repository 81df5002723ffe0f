/*
 * Runs the implicit-modelling components through Host.Solve with Rhino geometry or field inputs,
 * then checks the result they produce. The result is usually output 0 read as an implicit. The
 * checks cover signed values at hand-picked points, exact bounds, meshes, contours and recorded
 * display calls. The private helpers at the top shorten that chain: Geo reads the solved output,
 * At samples a field, Sphere and F build inputs without a component, and Corners flattens a box
 * for one exact comparison. Expected values are signed distances worked out by hand, negative
 * inside and positive outside. The last region calls the geometry library directly rather than
 * through components.
 */
using System.Reflection;
using System.Windows.Forms;
using Grasshopper.Kernel.Data;
using Rhino.Display;

namespace Obsaria.Tests;

/// <summary>
/// The jobs of the "2. Implicit" components, run as Grasshopper runs them, each result evaluated
/// at chosen points or meshed and measured; then the rules behind them.
/// </summary>
public class ImplicitTests
{
    /// <summary>
    /// The doubles are narrowed to float before sampling, so expected values are compared to a
    /// number of decimals rather than exactly.
    /// </summary>
    private static float At(IField field, double x, double y, double z) =>
        field.EvaluateAtPoint(new Vector3(x, y, z));

    /// <summary>
    /// Reads output 0 of a component that Host.Solve has already run, as an ImplicitGeometry.
    /// </summary>
    private static ImplicitGeometry Geo(GH_Component component) => Host.Output<ImplicitGeometry>(component);

    /// <summary>
    /// Builds a sphere straight from the library, for use as an input to the boolean, offset and
    /// meshing components.
    /// </summary>
    private static ImplicitGeometry Sphere(double x, double y, double z, double r) =>
        ImplicitGeometry.Sphere(new Vector3(x, y, z), (float)r);

    /// <summary>
    /// Wraps a constant as a field input, the form the fillet, offset, blend and content inputs
    /// take here; F(1) reads 1 at every point.
    /// </summary>
    private static FieldGoo F(double value) => new FieldGoo(Field.Constant((float)value));

    /// <summary>
    /// Flattens a bounding box to six doubles so one Assert.Equal checks every corner; the
    /// comparison has no tolerance, so bounds must come out as exactly representable numbers such
    /// as 2.5.
    /// </summary>
    private static (double, double, double, double, double, double) Corners(AABB b) =>
        (b.Min.X, b.Min.Y, b.Min.Z, b.Max.X, b.Max.Y, b.Max.Z);

    #region Primitives

    [Fact]
    public void BoxIsTheExactBoxBetweenItsCorners()
    {
        var box = Geo(Host.Solve(new Implicit_Box(), new Point3d(0, 0, 0), new Point3d(2, 4, 6)));
        // Centre (1, 2, 3) with half sizes (1, 2, 3): the centre is 1 inside the nearest faces,
        // (3, 2, 3) is 1 past the +X face, and (3, 5, 3) is 1 past both +X and +Y, so √2 from that
        // edge.
        Assert.Equal(-1f, At(box, 1, 2, 3), 4);
        Assert.Equal(1f, At(box, 3, 2, 3), 4);
        Assert.Equal(Math.Sqrt(2), At(box, 3, 5, 3), 4);
        Assert.Equal((0, 0, 0, 2, 4, 6), Corners(box.AABB));
    }

    [Fact]
    public void CapsuleIsTheDistanceToItsSegmentLessTheRadius()
    {
        // (5, 3, 0) is 3 from the segment, giving 3 − 1; (−2, 0, 0) is 2 beyond the end point, so
        // the ends are round; the bounds are the segment's box grown by the radius on every side.
        var capsule = Geo(Host.Solve(new Implicit_Capsule(), new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)), 1.0));
        Assert.Equal(2f, At(capsule, 5, 3, 0), 4);
        Assert.Equal(1f, At(capsule, -2, 0, 0), 4);
        Assert.Equal(-1f, At(capsule, 7, 0, 0), 4);
        Assert.Equal((-1, -1, -1, 11, 1, 1), Corners(capsule.AABB));
    }

    [Fact]
    public void SphereIsTheDistanceToItsCentreLessTheRadius()
    {
        var sphere = Geo(Host.Solve(new Implicit_Sphere(), new Point3d(1, 2, 3), 2.0));
        // At the centre the value is minus the radius; (4, 2, 3) is 3 from the centre, so 3 − 2 =
        // 1; the bounds are the centre ± 2.
        Assert.Equal(-2f, At(sphere, 1, 2, 3), 4);
        Assert.Equal(1f, At(sphere, 4, 2, 3), 4);
        Assert.Equal((-1, 0, 1, 3, 4, 5), Corners(sphere.AABB));
    }

    [Fact]
    public void RoundedBoxRoundsItsCornersInsideTheBox()
    {
        // The corners arrive as max then min and the bounds still run from 0 to 10, so their order
        // does not matter. Rounding 1 replaces the corner (10, 10, 10) by a ball around (9, 9, 9),
        // which the corner point misses by √3 − 1, while a face centre such as (5, 5, 10) stays on
        // the surface.
        var box = Geo(Host.Solve(new Implicit_RoundedBox(), new Point3d(10, 10, 10), new Point3d(0, 0, 0), 1.0));
        Assert.Equal(0f, At(box, 5, 5, 10), 4);
        Assert.Equal(Math.Sqrt(3) - 1, At(box, 10, 10, 10), 3);
        Assert.Equal(-5f, At(box, 5, 5, 5), 4);
        Assert.Equal((0, 0, 0, 10, 10, 10), Corners(box.AABB));
    }

    [Fact]
    public void HalfSpaceIsSolidBelowThePlaneAlongItsNormal()
    {
        // The normal has length 2, yet (7, −3, 3) reads 2, its height above the plane at z = 1, so
        // the value is a true distance and is not scaled by the normal's length.
        var plane = new Plane(new Point3d(0, 0, 1), new Vector3d(0, 0, 2));
        var half = Geo(Host.Solve(new Implicit_HalfSpace(), plane));
        Assert.Equal(2f, At(half, 7, -3, 3), 4);
        Assert.Equal(-1f, At(half, 0, 0, 0), 4);
    }

    #endregion

    #region 2D shapes

    /// <summary>
    /// The Circle centre sits at z = 3 and the Rectangle at z = 5, yet the points below are sampled
    /// at other heights and still match. The first Circle row is worked like this: (4, 2) lies 3
    /// from (1, 2), and 3 − 2 gives 1.
    /// </summary>
    public static IEnumerable<object[]> Shapes2D()
    {
        // component, inputs, a point (x, y) and the value expected there at any z.
        yield return new object[] { new Implicit_Circle(), new object[] { new Point3d(1, 2, 3), 2.0 }, 4.0, 2.0, 1f };
        yield return new object[] { new Implicit_Circle(), new object[] { new Point3d(1, 2, 3), 2.0 }, 1.0, 2.0, -2f };
        // The band runs from radius 1 to 3: (2, 0) is mid-band, 1 from either edge, and the origin
        // is in the hole, 1 short of the inner edge.
        yield return new object[] { new Implicit_Ring(), new object[] { new Point3d(0, 0, 0), 1.0, 3.0 }, 2.0, 0.0, -1f };
        yield return new object[] { new Implicit_Ring(), new object[] { new Point3d(0, 0, 0), 1.0, 3.0 }, 0.0, 0.0, 1f };
        // A square of circumradius 2 with a vertex on +X: its centre lies √2 inside, (1, 1) on an edge.
        yield return new object[] { new Implicit_RegularPolygon(), new object[] { new Point3d(0, 0, 0), 4, 2.0 }, 0.0, 0.0, -(float)Math.Sqrt(2) };
        yield return new object[] { new Implicit_RegularPolygon(), new object[] { new Point3d(0, 0, 0), 4, 2.0 }, 1.0, 1.0, 0f };
        // The 4 × 2 rectangle's centre (2, 1) is 1 from the long edges; (6, 1) is 2 past the edge
        // at x = 4.
        yield return new object[] { new Implicit_Rectangle(), new object[] { new Point3d(0, 0, 5), new Point3d(4, 2, 5) }, 2.0, 1.0, -1f };
        yield return new object[] { new Implicit_Rectangle(), new object[] { new Point3d(0, 0, 5), new Point3d(4, 2, 5) }, 6.0, 1.0, 2f };
        // At the corner (0, 0) a rounding of 0.5 centres an arc at (0.5, 0.5), which the corner
        // misses by √0.5 − 0.5.
        yield return new object[] { new Implicit_RoundedRectangle(), new object[] { new Point3d(0, 0, 0), new Point3d(4, 2, 0), 0.5 }, 0.0, 0.0, (float)(Math.Sqrt(0.5) - 0.5) };
        // A closed L: concave, the notch is outside.
        var l = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(2, 0, 0), new Point3d(2, 1, 0), new Point3d(1, 1, 0),
            new Point3d(1, 2, 0), new Point3d(0, 2, 0), new Point3d(0, 0, 0) });
        // (0.5, 0.5) is 0.5 from the nearest edges of the lower-left leg; (1.5, 1.5) lies in the
        // notch, 0.5 from the inner edges at x = 1 and y = 1, so the notch is not filled in.
        yield return new object[] { new Implicit_PolygonFromPolyline(), new object[] { l }, 0.5, 0.5, -0.5f };
        yield return new object[] { new Implicit_PolygonFromPolyline(), new object[] { l }, 1.5, 1.5, 0.5f };
    }

    [Theory]
    [MemberData(nameof(Shapes2D))]
    public void ShapesIn2DReadXAndYOnly(GH_Component component, object[] inputs, double x, double y, float expected)
    {
        // The output is read as ImplicitGeometry2D and sampled at three heights; the same value at
        // each shows that z plays no part.
        var shape = Host.Output<ImplicitGeometry2D>(Host.Solve(component, inputs));
        Assert.Equal(expected, At(shape, x, y, 0), 4);
        Assert.Equal(expected, At(shape, x, y, -40), 4);
        Assert.Equal(expected, At(shape, x, y, 75), 4);
    }

    [Fact]
    public void RegularPolygonNeedsThreeSides()
    {
        var component = new Implicit_RegularPolygon();
        // A count of two and a negative count must both stop the solve; ThrowsAny accepts any
        // exception type.
        Assert.ThrowsAny<Exception>(() => Host.Solve(component, new Point3d(0, 0, 0), 2, 1.0));
        Assert.ThrowsAny<Exception>(() => Host.Solve(component, new Point3d(0, 0, 0), -3, 1.0));
    }

    [Fact]
    public void PolygonFromPolylineOffTheXYPlaneKeepsItsShapeAndPreviewsAtItsHeight()
    {
        var square = new PolylineCurve(new[] { new Point3d(0, 0, 5), new Point3d(4, 0, 5), new Point3d(4, 4, 5), new Point3d(0, 4, 5), new Point3d(0, 0, 5) });
        var component = Host.Solve(new Implicit_PolygonFromPolyline(), square);
        // Reads the goo rather than its value so the preview contours it carries can be checked as
        // well.
        var goo = (ImplicitGeometry2DGoo)component.Params.Output[0].VolatileData.AllData(true).Single();

        // Sampled at z = 0, five below the drawn square, the centre still lies 2 inside, while the
        // bounds stay flat at z = 5.
        Assert.Equal(-2f, At(goo.Value, 2, 2, 0), 4);
        Assert.Equal((0, 0, 5, 4, 4, 5), Corners(goo.Value.AABB));
        // The preview contour traces the square where it was drawn.
        Polyline contour = Assert.Single(goo.PreviewContours);
        Assert.All(contour, p => Assert.Equal(5, p.Z, 4));
        // Every contour point lies within 0.1 of one of the four edges, taken as the least of its
        // distances to x = 0, x = 4, y = 0 and y = 4.
        Assert.All(contour, p => Assert.True(Math.Min(Math.Min(p.X, 4 - p.X), Math.Min(p.Y, 4 - p.Y)) < 0.1));
    }

    #endregion

    #region From fields, meshes and volumes

    [Fact]
    public void ImplicitFromFieldClipsToABoxInAnyOrientation()
    {
        // A solid everywhere, clipped to a box turned 45° about Z.
        var plane = new Plane(Point3d.Origin, new Vector3d(1, 1, 0), new Vector3d(-1, 1, 0));
        var box = new Box(plane, new Interval(-2, 2), new Interval(-1, 1), new Interval(0, 1));
        // F(−1) is solid everywhere, so only the box clip shapes the result and nothing reads
        // deeper than −1. (1, 1, 0.5) lies on the box's long axis, √2 along it, and 0.5 from both
        // the top and bottom faces, giving −0.5.
        var clipped = Geo(Host.Solve(new Implicit_FromField(), F(-1), box));

        Assert.Equal(-0.5f, At(clipped, 1, 1, 0.5), 4);
        Assert.True(At(clipped, 1, -1, 0.5) > 0);   // inside the world box, outside the turned one
        Assert.Equal(1f, At(clipped, 0, 0, 2), 4);
        // The lowest world X comes from the corner at local (−2, 1): −2 along (1, 1)/√2 plus 1
        // along (−1, 1)/√2 give −2√0.5 − √0.5.
        Assert.Equal(-2 * Math.Sqrt(0.5) - Math.Sqrt(0.5), clipped.AABB.Min.X, 3);
    }

    [Fact]
    public void ImplicitFromMeshIsSignedWhenClosedAndUnsignedWhenOpen()
    {
        var component = Host.Solve(new Implicit_FromMesh(), new List<Rhino.Geometry.Mesh> { Host.BoxMesh(new Point3d(0, 0, 0), new Point3d(1, 1, 1)) });
        var closed = Geo(component);
        // Inside the closed cube values are negative: the centre is 0.5 from every face, and (0.5,
        // 0.5, 0.9) is 0.1 below the top.
        Assert.Equal(-0.5f, At(closed, 0.5, 0.5, 0.5), 4);
        Assert.Equal(-0.1f, At(closed, 0.5, 0.5, 0.9), 4);
        Assert.Equal(1f, At(closed, 0.5, 0.5, 2), 4);
        Assert.Equal((0, 0, 0, 1, 1, 1), Corners(closed.AABB));

        // Solving the same component again replaces its output; the open mesh gives an unsigned
        // distance, so the centre reads +0.5, the same as the point 0.5 outside.
        Host.Solve(component, new List<Rhino.Geometry.Mesh> { Host.BoxMesh(new Point3d(0, 0, 0), new Point3d(1, 1, 1), closed: false) });
        var open = Geo(component);
        Assert.Contains("Input mesh is not closed; the resulting implicit's inside/outside (signed distance) may be unreliable or degenerate.",
            Host.Messages(component, GH_RuntimeMessageLevel.Warning));
        Assert.Equal(0.5f, At(open, 0.5, 0.5, 0.5), 4);
        Assert.Equal(0.5f, At(open, -0.5, 0.5, 0.5), 4);
    }

    [Fact]
    public void ImplicitFromMeshUnionsAListOfMeshes()
    {
        // Both cubes come out of one solve; x = 2 is midway in the gap, 1 from each cube, and the
        // bounds span both.
        var both = Geo(Host.Solve(new Implicit_FromMesh(), new List<Rhino.Geometry.Mesh> { Host.BoxMesh(new Point3d(0, 0, 0), new Point3d(1, 1, 1)), Host.BoxMesh(new Point3d(3, 0, 0), new Point3d(4, 1, 1)) }));
        Assert.Equal(-0.5f, At(both, 0.5, 0.5, 0.5), 4);
        Assert.Equal(-0.5f, At(both, 3.5, 0.5, 0.5), 4);
        Assert.Equal(1f, At(both, 2, 0.5, 0.5), 4);
        Assert.Equal((0, 0, 0, 4, 1, 1), Corners(both.AABB));
    }

    [Fact]
    public void ImplicitFromScalarVolumeSamplesTheLevelSet()
    {
        var region = new Region(new Vector3(-3, -3, -3), new Vector3(3, 3, 3));
        // The sphere is sampled into a volume over a cube 6 wide and then read back through the
        // component, so the values are checked to one decimal only.
        using var volume = Sphere(0, 0, 0, 2).ToVolume(region, 0.1f, 0, 3f);
        var fromVolume = Geo(Host.Solve(new Implicit_FromVolume(), new VolumeGoo(volume)));

        Assert.Equal(0f, At(fromVolume, 2, 0, 0), 1);
        Assert.Equal(-0.1f, At(fromVolume, 0, 1.9, 0), 1);
        Assert.True(At(fromVolume, 0, 0, 0) < 0);   // deep inside: minus the band's width
        Assert.True(At(fromVolume, 0, 0, 2.5) > 0);
    }

    #endregion

    #region Lattices

    [Fact]
    public void InstanceStampsTheClippedBaseAtEachTransform()
    {
        // The radius-1 base sphere is clipped to the cell (−1..1) and then copied by each
        // transform.
        var baseField = new FieldGoo(Sphere(0, 0, 0, 1));
        // Rhino applies the right-hand factor first, so the second copy moves to (0, −5, 0) and is
        // then scaled about the origin into a ball of radius 2 at (0, −10, 0).
        var transforms = new[] { Transform.Translation(5, 0, 0), Transform.Scale(Point3d.Origin, 2) * Transform.Translation(0, -5, 0) };
        var cell = new Box(new BoundingBox(-1, -1, -1, 1, 1, 1));
        var instanced = Geo(Host.Solve(new Implicit_Instance(), baseField, transforms, cell));

        Assert.Equal(-1f, At(instanced, 5, 0, 0), 4);
        Assert.Equal(-2f, At(instanced, 0, -10, 0), 4);   // scaled copy: distances scale too
        Assert.Equal(1f, At(instanced, 0, -10, 3), 4);
        // The first cell lands at x 4..6; the second, scaled, spans x −2..2, y −12..−8 and z
        // −2..2; the union of the two gives these corners.
        Assert.Equal((-2, -12, -2, 6, 1, 2), Corners(instanced.AABB));
    }

    [Fact]
    public void SpheresUnionEveryPointWithARoundFilletWhenAsked()
    {
        var points = new[] { new Point3d(0, 0, 0), new Point3d(3, 0, 0) };
        // One radius in the list serves both points, as the −1 at the second centre shows.
        var component = Host.Solve(new Implicit_Spheres(), points, new[] { 1.0 });
        var hard = Geo(component);
        Assert.Equal(-1f, At(hard, 3, 0, 0), 4);
        // (1.5, 0.5, 0) is √(1.5² + 0.5²) from either centre, and the hard union takes the minimum
        // of the two equal values.
        Assert.Equal(Math.Sqrt(1.5 * 1.5 + 0.5 * 0.5) - 1, At(hard, 1.5, 0.5, 0), 4);
        Assert.Equal((-1, -1, -1, 4, 1, 1), Corners(hard.AABB));

        // A fillet of 2 bridges the gap of 1 between the two balls: U_2(0.5, 0.5) = 2 − 1.5·√2.
        var round = Geo(Host.Solve(component, points, new[] { 1.0 }, 2.0));
        // The same component is solved again with a fillet input. Each ball reads 0.5 here, and
        // U_r(a, b) = r − √((r − a)² + (r − b)²) with r = 2 gives a negative value, so the gap is
        // bridged; at (3, 0, 0), away from the seam, the ball keeps −1.
        Assert.Equal(2 - 1.5 * Math.Sqrt(2), At(round, 1.5, 0, 0), 4);
        Assert.Equal(-1f, At(round, 3, 0, 0), 4);
    }

    [Theory]
    [InlineData(null, 0.1f)]   // hard union: 0.6 from each axis less the radius 0.5
    [InlineData(1.0, -0.2728f)] // U_r(0.1, 0.1) with r = 1: 1 − 0.9·√2
    public void StrutsMeetWithAFilletOfTheGivenRadius(double? fillet, float expected)
    {
        var struts = new Curve[] { new LineCurve(new Line(Point3d.Origin, new Point3d(10, 0, 0))), new LineCurve(new Line(Point3d.Origin, new Point3d(0, 10, 0))) };
        // Inputs are one radius, null for the end radius, and the fillet, where null means a hard
        // union.
        var strut = Geo(Host.Solve(new Implicit_Struts(), struts, new[] { 0.5 }, null, fillet));

        Assert.Equal(expected, At(strut, 0.6, 0.6, 0), 3);
        // Halfway along the x strut, the axis point is 0.5 inside and (5, 1, 0) is 0.5 outside;
        // the fillet has no effect this far from the joint.
        Assert.Equal(-0.5f, At(strut, 5, 0, 0), 4);
        Assert.Equal(0.5f, At(strut, 5, 1, 0), 4);
    }

    [Fact]
    public void StrutsTaperAlongAPolyline()
    {
        var path = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(4, 0, 0) });
        // The strut starts at radius 1 and ends at radius 3 along a path of total length 4.
        var strut = Geo(Host.Solve(new Implicit_Struts(), new Curve[] { path }, new[] { 1.0 }, new[] { 3.0 }));
        // Arc-length taper 1 → 3: radius 1.5 at x = 1, 3 at x = 4, where the hull meets the end ball.
        Assert.Equal(0f, At(strut, 4, 3, 0), 4);
        // The start keeps radius 1, so the first vertex is 1 deep.
        Assert.Equal(-1f, At(strut, 0, 0, 0), 4);
        // The hull of the balls (1, 1.5) and (4, 3) crosses x = 1 at y = √3.
        Assert.True(At(strut, 1, 1.65, 0) < 0 && At(strut, 1, 1.8, 0) > 0);
    }

    [Fact]
    public void FillBoxesMapsTheReferenceCellIntoEachBox()
    {
        var ball = new FieldGoo(Sphere(0.5, 0.5, 0.5, 0.25));
        var boxes = new object[] { new Box(new BoundingBox(0, 0, 0, 2, 2, 2)), new Box(new BoundingBox(2, 0, 0, 4, 2, 2)) };
        var reference = new Box(new BoundingBox(0, 0, 0, 1, 1, 1));
        // The reference cell is 1 wide and each box 2, so the ball maps to radius 0.5 around each
        // box centre, (1, 1, 1) and (3, 1, 1). The shared face point (2, 1, 1) is 1 from either
        // centre, hence 0.5 outside. Checks use three decimals.
        var filled = Geo(Host.Solve(new Implicit_FillBoxes(), ball, boxes, reference));

        Assert.Equal(-0.5f, At(filled, 1, 1, 1), 3);
        Assert.Equal(-0.5f, At(filled, 3, 1, 1), 3);
        Assert.Equal(0.5f, At(filled, 2, 1, 1), 3);
        Assert.Equal((0, 0, 0, 4, 2, 2), Corners(filled.AABB));
    }

    #endregion

    #region Conform

    [Fact]
    public void ConformToSurfaceFillsABandOnTheNormalSide()
    {
        // Content solid below depth 1, in a band 2 thick over a 10 × 10 square.
        var content = new FieldGoo(Field.Z() - Field.Constant(1));
        var surface = new PlaneSurface(Plane.WorldXY, new Interval(0, 10), new Interval(0, 10));
        // The points probe the band: 0.5 above the surface is within the content's solid depth,
        // 1.5 is past it, −1 is on the back side, and x = 15 lies off the 10 × 10 patch.
        var shell = Geo(Host.Solve(new Implicit_ConformToSurface(), content, surface, 2.0, 20));

        Assert.True(At(shell, 5, 5, 0.5) < 0);
        Assert.True(At(shell, 5, 5, 1.5) > 0);
        Assert.True(At(shell, 5, 5, -1) > 0);
        Assert.True(At(shell, 15, 5, 0.5) > 0);
    }

    [Fact]
    public void ConformBetweenSurfacesFillsTheGap()
    {
        var content = new FieldGoo(Field.Z() - Field.Constant(2));
        var a = new PlaneSurface(Plane.WorldXY, new Interval(0, 10), new Interval(0, 10));
        var b = new PlaneSurface(new Plane(new Point3d(0, 0, 4), Vector3d.XAxis, Vector3d.YAxis), new Interval(0, 10), new Interval(0, 10));
        // Surface b lies 4 above a, and the content is solid below z = 2: z = 1 reads inside, z =
        // 3 outside, and z = 5, above b, lies outside the gap.
        var gap = Geo(Host.Solve(new Implicit_ConformBetweenSrf(), content, a, b, 20));

        Assert.True(At(gap, 5, 5, 1) < 0);
        Assert.True(At(gap, 5, 5, 3) > 0);
        Assert.True(At(gap, 5, 5, 5) > 0);
    }

    #endregion

    #region Booleans and blends

    [Theory]
    [InlineData(1)]
    [InlineData(3)]
    public void UnionOfOneOrManyIsTheirMinimum(int count)
    {
        // Spheres of radius 1 are spaced 3 apart along X; a count of 1 runs the union with a
        // single member.
        var spheres = Enumerable.Range(0, count).Select(i => Sphere(3 * i, 0, 0, 1)).ToList();
        var union = Geo(Host.Solve(new Implicit_Union(), spheres, null));
        for (int i = 0; i < count; i++)
            Assert.Equal(-1f, At(union, 3 * i, 0, 0), 4);
        // x = 1.5 is 0.5 outside the first sphere and, with more members, also 0.5 outside the
        // second, so the minimum is 0.5; the bounds end at 3(count − 1) + 1.
        Assert.Equal(0.5f, At(union, 1.5, 0, 0), 4);
        Assert.Equal((-1, -1, -1, 3 * count - 2, 1, 1), Corners(union.AABB));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void UnionOfAFlatAndASolidShapeBoundsTheSolidInEitherOrder(bool flatFirst)
    {
        var circle = ImplicitGeometry2D.Circle(new Vector3(10, 0, 0), 1);
        var sphere = Sphere(0, 0, 10, 2);
        var members = flatFirst ? new List<object> { circle, sphere } : new List<object> { sphere, circle };
        // Flat and solid members share one list of objects passed to the same input.
        var union = Geo(Host.Solve(new Implicit_Union(), members, null));

        Assert.Equal(-2f, At(union, 0, 0, 10), 4);
        // The circle has no height, so (10, 0, 10), level with the sphere, is still 1 inside it.
        Assert.Equal(-1f, At(union, 10, 0, 10), 4);
        // X and Y bounds come from both members, −2 from the sphere and 11 from the circle, but Z
        // runs only from 8 to 12, the sphere's, whichever member comes first.
        Assert.Equal((-2, -2, 8, 11, 2, 12), Corners(union.AABB));
    }

    [Fact]
    public void RoundUnionFillsWhereMembersMeet()
    {
        var spheres = new[] { Sphere(0, 0, 0, 1), Sphere(2.5, 0, 0, 1) };
        var hard = Geo(Host.Solve(new Implicit_Union(), spheres, null));
        // F(1) sets the fillet radius; null gives the hard union.
        var round = Geo(Host.Solve(new Implicit_Union(), spheres, F(1)));

        // Midway between the balls, each sphere reads 0.25.
        Assert.Equal(0.25f, At(hard, 1.25, 0, 0), 4);
        // U_r(0.25, 0.25) with r = 1: 1 − 0.75·√2.
        Assert.Equal(1 - 0.75 * Math.Sqrt(2), At(round, 1.25, 0, 0), 4);
        // At (−3, 0, 0) only the first sphere is near, so the fillet changes nothing there.
        Assert.Equal(At(hard, -3, 0, 0), At(round, -3, 0, 0), 4);
        // The second sphere reaches x = 3.5, so the rounded union's bounds must still cover it.
        Assert.True(round.AABB.Max.X >= 3.5f);
    }

    [Fact]
    public void IntersectionKeepsWhatAllShare()
    {
        var spheres = new[] { Sphere(0, 0, 0, 2), Sphere(2, 0, 0, 2) };
        var both = Geo(Host.Solve(new Implicit_Intersection(), spheres, null));
        // (1, 0, 0) is 1 inside both spheres; (−1, 0, 0) is 3 from the second centre, 1 outside
        // it, so it is rejected. The bounds keep only the overlap, x from 0 to 2.
        Assert.Equal(-1f, At(both, 1, 0, 0), 4);
        Assert.True(At(both, -1, 0, 0) > 0);
        Assert.Equal((0, -2, -2, 2, 2, 2), Corners(both.AABB));

        var round = Geo(Host.Solve(new Implicit_Intersection(), spheres, F(0.5)));
        Assert.True(At(round, 1, 1.7, 0) > At(both, 1, 1.7, 0));   // the rim is rounded off
    }

    [Fact]
    public void DifferenceCutsTheSecondFromTheFirst()
    {
        var a = Sphere(0, 0, 0, 2);
        var b = Sphere(2, 0, 0, 1.5);
        var cut = Geo(Host.Solve(new Implicit_Difference(), a, b, null));
        // At x = 1.5, a reads −0.5 and b reads −1, and max(−0.5, 1) gives 1, so the point is cut
        // away. At x = −1, b reads 1.5, and its negation −1.5 loses to a's −1. The cut leaves a's
        // bounds unchanged.
        Assert.Equal(1f, At(cut, 1.5, 0, 0), 4);
        Assert.Equal(-1f, At(cut, -1, 0, 0), 4);
        Assert.Equal((-2, -2, -2, 2, 2, 2), Corners(cut.AABB));

        var round = Geo(Host.Solve(new Implicit_Difference(), a, b, F(0.5)));
        Assert.True(At(round, 1.3, 1.25, 0) > At(cut, 1.3, 1.25, 0));   // the seam is rounded
    }

    [Fact]
    public void BlendMixesTheTwoWithABulge()
    {
        var a = Sphere(0, 0, 0, 1);
        var b = Sphere(0, 0, 0, 3);
        // The balls are concentric with radii 1 and 3, mixed by a factor of 0.5 with no bulge. At
        // x = 2, a reads 1 and b reads −1, so the even mix is 0 and the surface sits midway.
        var half = Geo(Host.Solve(new Implicit_Blend(), a, b, F(0.5), F(0)));
        Assert.Equal(0f, At(half, 2, 0, 0), 4);

        var bulged = Geo(Host.Solve(new Implicit_Blend(), a, b, F(0.5), F(1)));
        // With bulge 1 the surface moves out to x = 3, where the plain mix would still be 1 (a
        // reads 2, b 0), and the bounds grow to match.
        Assert.Equal(0f, At(bulged, 3, 0, 0), 4);
        Assert.True(bulged.AABB.Max.X >= 3f);

        // A factor of 4 still reads 0 at x = 3, b's own surface, where a linear mix at 4 would
        // give (1 − 4)·2 + 4·0 = −6.
        var clamped = Geo(Host.Solve(new Implicit_Blend(), a, b, F(4), F(1)));
        Assert.Equal(0f, At(clamped, 3, 0, 0), 4);
    }

    [Fact]
    public void MorphInterpolatesWithoutClamping()
    {
        var a = Sphere(0, 0, 0, 1);
        var b = Sphere(0, 0, 0, 3);
        // At t = 0.25, x = 1.5 gives 0.75·0.5 + 0.25·(−1.5) = 0. At t = 1.5, past b, x = 4 gives
        // −0.5·3 + 1.5·1 = 0, so the factor is not clamped.
        Assert.Equal(0f, At(Geo(Host.Solve(new Implicit_Morph(), a, b, 0.25)), 1.5, 0, 0), 4);
        Assert.Equal(0f, At(Geo(Host.Solve(new Implicit_Morph(), a, b, 1.5)), 4, 0, 0), 4);
    }

    [Fact]
    public void OffsetGrowsAndShellHollowsIn3DAnd2D()
    {
        var sphere = Sphere(0, 0, 0, 2);
        // An offset of 0.5 moves the surface from 2 to 2.5 and grows the bounds by the same
        // amount.
        var grown = Geo(Host.Solve(new Implicit_Offset(), sphere, F(0.5)));
        Assert.Equal(0f, At(grown, 2.5, 0, 0), 4);
        Assert.Equal((-2.5, -2.5, -2.5, 2.5, 2.5, 2.5), Corners(grown.AABB));

        // A shell of 0.5 keeps a wall inside the original surface: 1.8 lies in the wall, the
        // centre is hollow, and the inner face sits at 1.5.
        var shell = Geo(Host.Solve(new Implicit_Shell(), sphere, F(0.5)));
        Assert.True(At(shell, 1.8, 0, 0) < 0);
        Assert.True(At(shell, 0, 0, 0) > 0);
        Assert.Equal(0f, At(shell, 1.5, 0, 0), 4);

        var circle = ImplicitGeometry2D.Circle(new Vector3(0, 0, 0), 2);
        var grown2D = Host.Output<ImplicitGeometry2D>(Host.Solve(new Implicit_Offset(), circle, F(0.5)));
        // The 2D offset reads the same at z = 9, and its bounds stay flat at z = 0.
        Assert.Equal(0f, At(grown2D, 0, 2.5, 9), 4);
        Assert.Equal((-2.5, -2.5, 0, 2.5, 2.5, 0), Corners(grown2D.AABB));
        var ring = Host.Output<ImplicitGeometry2D>(Host.Solve(new Implicit_Shell(), circle, F(0.5)));
        // The ring stays 2D: 1.8 is in the band even at z = −9, and radius 1 is in the hollow.
        Assert.True(At(ring, 1.8, 0, -9) < 0 && At(ring, 1, 0, 0) > 0);
    }

    [Theory]
    [InlineData(0.0, 2.0)]
    [InlineData(2.0, 0.0)]   // A above B
    public void LoftRunsFromAAtItsHeightToBAtItsHeight(double heightA, double heightB)
    {
        var a = ImplicitGeometry2D.Circle(new Vector3(0, 0, 0), 1);
        var b = ImplicitGeometry2D.Circle(new Vector3(0, 0, 0), 2);
        // Circle a has radius 1 and sits at height A; circle b has radius 2 and sits at height B;
        // both lie over the world XY plane.
        var loft = Geo(Host.Solve(new Implicit_Loft(), a, b, heightA, heightB, Plane.WorldXY));

        Assert.Equal(0f, At(loft, 1, 0, heightA), 4);
        Assert.Equal(0f, At(loft, 0, 2, heightB), 4);
        // At z = 1 the profile radius is 1.5, halfway between the two. Points on the axis above 2
        // and below 0 read outside. The bounds span 0 to 2 whichever end is higher.
        Assert.Equal(0f, At(loft, 1.5, 0, 1), 4);
        Assert.True(At(loft, 0, 0, 2.5) > 0 && At(loft, 0, 0, -0.5) > 0);
        Assert.Equal((-2, -2, 0, 2, 2, 2), Corners(loft.AABB));
    }

    [Fact]
    public void LoftBulgesMidwayAndSitsOnTheBasePlane()
    {
        var a = ImplicitGeometry2D.Circle(new Vector3(0, 0, 0), 1);
        var b = ImplicitGeometry2D.Circle(new Vector3(0, 0, 0), 1);
        // The plane's X axis is world X and its Y axis is world Z, so profiles lie in (X, Z) and
        // height runs along X × Z = −Y.
        var plane = new Plane(new Point3d(10, 0, 0), Vector3d.XAxis, Vector3d.ZAxis);   // normal −Y
        var loft = Geo(Host.Solve(new Implicit_Loft(), a, b, 0.0, 2.0, plane, F(0.5)));

        // Profile (x, y) lies on (X, Z) around (10, 0, 0); height runs along −Y; the belly is 1.5 wide.
        Assert.Equal(0f, At(loft, 11, 0, 0), 4);
        // With bulge 0.5 the two equal circles of radius 1 widen to 1.5 at height 1, which lies at
        // y = −1.
        Assert.Equal(0f, At(loft, 11.5, -1, 0), 4);
        // Height 2 lies at y = −2, so the bounds must reach it.
        Assert.True(loft.AABB.Max.X >= 11.5f && loft.AABB.Min.Y <= -2f);
    }

    #endregion

    #region Bounds, meshing, contouring and evaluation

    [Fact]
    public void TightenBoundsFitsTheRealExtent()
    {
        var ball = new FieldGoo(Field.Point(new Vector3(0, 0, 0)) - Field.Constant(1));
        // A unit ball declared inside a box 10 wide, so the declared bounds are far larger than
        // the shape.
        var loose = Geo(Host.Solve(new Implicit_FromField(), ball, new Box(new BoundingBox(-5, -5, -5, 5, 5, 5))));
        var component = Host.Solve(new Implicit_TightenBounds(), loose);
        var tight = Geo(component);
        // Output 1 carries the fitted box as a Rhino Box, and it must agree with the tightened
        // implicit's own bounds.
        var box = Host.Output<Box>(component, 1).BoundingBox;

        // The fit is approximate: the extent of 1 may be overshot outward by up to 0.3 or fall
        // short by 0.05.
        Assert.InRange(box.Min.X, -1.3, -0.95);
        Assert.InRange(box.Max.Z, 0.95, 1.3);
        Assert.Equal(box.Max.Y, tight.AABB.Max.Y, 4);
        Assert.Equal((-5, -5, -5, 5, 5, 5), Corners(loose.AABB));   // the input keeps its box
    }

    [Fact]
    public void MeshFromImplicitLiesOnTheSurface()
    {
        // A sphere of radius 2 meshed at 0.1 must give every vertex within 0.05 of the radius,
        // with enough faces to be a real surface.
        var mesh = Host.Output<Rhino.Geometry.Mesh>(Host.Solve(new Implicit_GenerateMesh(), Sphere(0, 0, 0, 2), 0.1));
        Assert.True(mesh.Faces.Count > 100);
        Assert.All(mesh.Vertices, v => Assert.InRange(Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z), 1.95, 2.05));
        var box = mesh.GetBoundingBox(true);
        Assert.InRange(box.Max.X, 1.95, 2.05);

        // A box that cuts the sphere at x = 1 keeps the part inside, capped on the box face.
        var cut = Host.Output<Rhino.Geometry.Mesh>(Host.Solve(new Implicit_GenerateMesh(), Sphere(0, 0, 0, 2), 0.1,
            new Box(new BoundingBox(-5, -5, -5, 1, 5, 5))));
        static double R(Point3f v) => Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
        // A vertex passes if it lies on the sphere or on the flat cap at x = 1, and cap vertices
        // must lie inside the sphere.
        Assert.All(cut.Vertices, v => Assert.True(Math.Abs(R(v) - 2) < 0.05 || Math.Abs(v.X - 1) < 0.1 && R(v) < 2.05));
        Assert.InRange(cut.GetBoundingBox(true).Max.X, 0.95, 1.05);
        // The cap is a disc of radius √3 about (1, 0, 0); a vertex closer to the axis than 1.5
        // shows the disc is filled and not just its rim.
        Assert.Contains(cut.Vertices, v => Math.Abs(v.X - 1) < 0.1 && R(v) < 1.5);
    }

    [Fact]
    public void ContourTracesTheSectionThroughTheMiddle()
    {
        // Radius 3 at 0.05 puts grid samples exactly on the surface.
        var curves = Host.Outputs(Host.Solve(new Implicit_Contour(), Sphere(0, 0, 0, 3), null, 0.05, 0.5));
        // The section through the sphere must come out as exactly one curve.
        object curve = Assert.Single(curves);
        // The output may be a PolylineCurve or a bare Polyline; either is read as a Polyline.
        var contour = curve is PolylineCurve polylineCurve ? polylineCurve.ToPolyline() : (Polyline)curve;
        Assert.True(contour.Count > 20);
        // Closed means the last point repeats the first.
        Assert.Equal(contour[0], contour[contour.Count - 1]);
        Assert.All(contour, p => Assert.Equal(0, p.Z, 3));
        Assert.All(contour, p => Assert.InRange(Math.Sqrt(p.X * p.X + p.Y * p.Y), 2.97, 3.03));
    }

    [Fact]
    public void EvaluateGivesTheValueAndGradient()
    {
        var component = Host.Solve(new Implicit_EvaluateAtPoint(), Sphere(0, 0, 0, 2), new Point3d(0, 3, 0));
        // (0, 3, 0) is 1 outside the radius-2 sphere; output 1 is the gradient, which points
        // straight out along +Y with length 1.
        Assert.Equal(1.0, Host.Output<double>(component, 0), 4);
        var gradient = Host.Output<Vector3d>(component, 1);
        Assert.Equal(0, gradient.X, 3);
        Assert.Equal(1, gradient.Y, 3);
    }

    [Fact]
    public void PreviewField2DSendsTheSectionAndColourBarToTheDisplay()
    {
        var component = Host.Solve(new Field_PreviewField2D(), new ImplicitGeometryGoo(Sphere(0, 0, 0, 2)));
        // This DisplayPipeline records each draw call with its name and arguments, so the preview
        // is checked by what it sends.
        var display = new DisplayPipeline();
        component.DrawViewportMeshes(Host.PreviewArgs(display));

        // Exactly one false-colour mesh must be drawn: the section at z = 0, with one colour per
        // vertex. The rectangle and text calls carry the colour bar.
        var section = (Rhino.Geometry.Mesh)display.Calls.Single(c => c.Name == "DrawMeshFalseColors").Arguments[0];
        Assert.True(section.Vertices.Count > 100);
        Assert.Equal(section.Vertices.Count, section.VertexColors.Count);
        Assert.All(section.Vertices, v => Assert.Equal(0, v.Z, 4));
        Assert.Contains(display.Calls, c => c.Name == "Draw2dRectangle");
        Assert.Contains(display.Calls, c => c.Name == "Draw2dText");
        Assert.Contains(display.Calls, c => c.Name == "DrawPolyline");
    }

    [Fact]
    public void PreviewFeatureSizeMenuBoxSetsThePreviewMeshStep()
    {
        var component = new Implicit_Sphere();
        Host.Solve(component, new Point3d(0, 0, 0), 2.0);
        var before = (ImplicitGeometryGoo)component.Params.Output[0].VolatileData.AllData(true).Single();
        // The sphere's box is 4 on each side, so its diagonal is √48 ≈ 6.93, and a fiftieth of
        // that is about 0.139.
        Assert.Equal(Math.Sqrt(48) / 50, before.MinFeatureSize, 6);   // automatic: a fiftieth of the diagonal

        var menu = new ToolStripDropDown();
        component.AppendAdditionalMenuItems(menu);
        var box = menu.Items.OfType<ToolStripTextBox>().Single();
        Assert.Equal("Automatic", box.Text);
        box.Text = "0.25";
        // The text box's key handler is not public, so reflection raises Return on it as a
        // keypress would, which commits the typed step.
        typeof(ToolStripTextBox).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(box, new object[] { new KeyEventArgs(Keys.Return) });

        // The new step takes effect only on the next solve.
        Host.Solve(component, new Point3d(0, 0, 0), 2.0);
        var after = (ImplicitGeometryGoo)component.Params.Output[0].VolatileData.AllData(true).Single();
        Assert.Equal(0.25, after.MinFeatureSize, 6);
    }

    #endregion

    #region Parameters

    [Fact]
    public void ImplicitParameterPreviewsItsMeshAndMovesWithATransform()
    {
        var param = new ImplicitGeometryParam();
        // The goo carries the sphere and a preview step of 0.2.
        param.AddVolatileData(new GH_Path(0), 0, new ImplicitGeometryGoo(Sphere(0, 0, 0, 2), 0.2));
        var display = new DisplayPipeline();
        param.DrawViewportMeshes(Host.PreviewArgs(display));
        var mesh = (Rhino.Geometry.Mesh)display.Calls.Single(c => c.Name == "DrawMeshShaded").Arguments[0];
        // The shaded preview mesh must lie within 0.1 of the radius.
        Assert.All(mesh.Vertices, v => Assert.InRange(Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z), 1.9, 2.1));

        var goo = (ImplicitGeometryGoo)param.VolatileData.AllData(true).Single();
        // Transform returns a new goo: the moved copy is centred at x = 5 while the original still
        // reads 0 at (2, 0, 0), and the moved box starts at 5 − 2.
        var moved = (ImplicitGeometryGoo)goo.Transform(Transform.Translation(5, 0, 0));
        Assert.Equal(-2f, At(moved.Value, 5, 0, 0), 4);
        Assert.Equal(0f, At(goo.Value, 2, 0, 0), 4);
        Assert.Equal(3, moved.Boundingbox.Min.X, 4);
    }

    [Fact]
    public void Implicit2DParameterPreviewsItsContoursAndMovesWithATransform()
    {
        var param = new ImplicitGeometry2DParam();
        param.AddVolatileData(new GH_Path(0), 0, new ImplicitGeometry2DGoo(ImplicitGeometry2D.Circle(new Vector3(0, 0, 0), 2), 0.05));
        var display = new DisplayPipeline();
        param.DrawViewportWires(Host.PreviewArgs(display));
        // The wire preview sends the circle as a point array, each point within 0.03 of radius 2
        // at a step of 0.05.
        var contour = (Point3d[])display.Calls.Single(c => c.Name == "DrawPolyline").Arguments[0];
        Assert.All(contour, p => Assert.InRange(Math.Sqrt(p.X * p.X + p.Y * p.Y), 1.97, 2.03));

        var goo = (ImplicitGeometry2DGoo)param.VolatileData.AllData(true).Single();
        var moved = (ImplicitGeometry2DGoo)goo.Transform(Transform.Translation(5, 0, 0));
        Assert.Equal(-2f, At(moved.Value, 5, 0, 0), 4);
        Assert.Equal(3, moved.Boundingbox.Min.X, 4);
    }

    #endregion

    #region Rules

    [Fact]
    public void EmptyGeometryIsOutsideEverywhere()
    {
        using var empty = new ImplicitGeometry2D();
        // An empty shape has no surface, so every point reads the same large positive value, even
        // a million units up.
        Assert.Equal(1e30f, At(empty, 0, 0, 0));
        Assert.Equal(1e30f, At(empty, -7, 3, 1e6));
    }

    [Fact]
    public void ListOperationsFoldAllMembers()
    {
        var members = new IImplicitGeometry[] { Sphere(0, 0, 0, 2), Sphere(1, 0, 0, 2), Sphere(0, 1, 0, 2) };
        // The first 3 members are folded. (0.5, 0.5, 0) is within 2 of all three centres; (−1.5,
        // 0, 0) is 0.5 inside the first but 2.5 from the second centre.
        var inAll = ImplicitGeometry.ListIntersection(members, 3);
        Assert.True(At(inAll, 0.5, 0.5, 0) < 0);
        Assert.True(At(inAll, -1.5, 0, 0) > 0);   // inside the first only

        var firstTwo = ImplicitGeometry.ListUnion(members, 2);
        // (0, 2.5, 0) is 0.5 outside the first sphere and about 0.69 outside the second, but 1.5
        // from the third, so inside it; a positive reading shows the third is left out.
        Assert.True(At(firstTwo, 0, 2.5, 0) > 0);  // only the first count members take part
        // A count of zero must throw exactly System.Exception, because Assert.Throws rejects
        // derived types.
        Assert.Throws<Exception>(() => ImplicitGeometry.ListUnion(members, 0));
    }

    #endregion
}
