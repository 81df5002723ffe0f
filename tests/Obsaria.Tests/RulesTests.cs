/*
 * These tests check the shared helpers the components are built on: box union and transform,
 * conversion between Rhino transforms and boxes and the engine's Mat4, Region and AABB, colour
 * mapping, box and path validation, and the licence gate that runs before a solve.
 */
using System.Drawing;
using Grasshopper.Kernel.Data;
using Obsaria.Licensing;

namespace Obsaria.Tests;

public class RulesTests
{
    [Fact]
    public void AabbUnionKeepsASolidBoxDepthAndTransformBoundsAllCorners()
    {
        var solid = new AABB(new Vector3(0f, 0f, 0f), new Vector3(1f, 1f, 1f));
        solid.Union(new AABB(new Vector3(-2f, 0f, 5f), new Vector3(0f, 3f, 5f)));
        // The second box is flat in z, at 5 to 5. The expected union widens x to −2 and y to 3 but
        // keeps z at 0 to 1.
        Assert.Equal((-2f, 0f, 0f, 1f, 3f, 1f), (solid.Min.X, solid.Min.Y, solid.Min.Z, solid.Max.X, solid.Max.Y, solid.Max.Z));

        // A quarter turn about Z moves the unit box to x in [-1, 0].
        var turned = AABB.Transform(new AABB(Vector3.Zero, new Vector3(1f, 1f, 1f)),
            Transform.Rotation(Math.PI / 2, Vector3d.ZAxis, Point3d.Origin).ToMat4());
        // A quarter turn sends (x, y) to (−y, x), so the corners with x, y in [0, 1] land at x in
        // [−1, 0] and y in [0, 1]; four digits allow for cos(π/2) not being exactly zero in
        // floating point.
        Assert.Equal(-1f, turned.Min.X, 4);
        Assert.Equal(0f, turned.Max.X, 4);
        Assert.Equal(1f, turned.Max.Y, 4);
    }

    [Fact]
    public void Mat4FromATransformMovesPointsAsTheHostDoes()
    {
        // The scale applies first and the translation second, so (1, 1, 1) goes to (2, 2, 2) and
        // then to (3, 4, 5); Rhino's own Point3d.Transform gives the reference.
        Transform xf = Transform.Translation(1, 2, 3) * Transform.Scale(Point3d.Origin, 2);
        Vector3 moved = Vector3.Transform(new Vector3(1f, 1f, 1f), xf.ToMat4());
        Point3d expected = new Point3d(1, 1, 1);
        expected.Transform(xf);
        Assert.Equal(((float)expected.X, (float)expected.Y, (float)expected.Z), (moved.X, moved.Y, moved.Z));
        var box = new BoundingBox(new Point3d(1, 2, 3), new Point3d(4, 5, 6));
        // Box to Region to AABB and back to BoundingBox must reproduce the box exactly.
        Obsaria.Geometry.Region region = box.ToRegion();
        Assert.Equal(box, new AABB(region.Min, region.Max).BoundingBox());
    }

    [Fact]
    public void ColourMapInterpolatesClampsAndBlacksOutNaN()
    {
        var map = new ColourMap(0f, 1f, new[] { Color.FromArgb(0, 0, 0), Color.FromArgb(200, 100, 0) });
        // Half-way between black and (200, 100, 0) is (100, 50, 0), fully opaque.
        Assert.Equal(Color.FromArgb(255, 100, 50, 0), map.GetColourAt(0.5f));
        // 7 lies above the range maximum of 1 and clamps to the last colour; ToArgb compares only
        // the packed value.
        Assert.Equal(Color.FromArgb(200, 100, 0).ToArgb(), map.GetColourAt(7f).ToArgb());
        Assert.Equal(Color.Black, map.GetColourAt(float.NaN));
        // A range whose minimum equals its maximum has no width to interpolate over and is
        // refused.
        Assert.Throws<ArgumentException>(() => new ColourMap(1f, 1f, new[] { Color.Red, Color.Blue }));
    }

    [Fact]
    public void BoxInputRefusesFlatBoxes()
    {
        Assert.True(BoxInput.IsUsable(new Box(new BoundingBox(0, 0, 0, 1, 2, 3))));
        // A box with no depth in z is refused, as is an unset box.
        Assert.False(BoxInput.IsUsable(new Box(new BoundingBox(0, 0, 0, 2, 3, 0))));
        Assert.False(BoxInput.IsUsable(Box.Unset));
    }

    [Theory]
    [InlineData("", "File Path is empty.")]
    [InlineData("part.vdb", "The file path part.vdb is not a full path.")]
    public void PathInputRefusesEmptyAndRelativePaths(string path, string error)
    {
        // StartsWith lets the message carry more text after the expected start.
        Assert.Null(PathInput.FullFilePath(path, out string message));
        Assert.StartsWith(error, message);
    }

    [Fact]
    public void PathInputTidiesAFullPath()
    {
        // The "a" then ".." pair should collapse, leaving the file directly in the temp folder.
        string full = Path.Combine(Path.GetTempPath(), "a", "..", "part.vdb");
        Assert.Equal(Path.Combine(Path.GetTempPath(), "part.vdb"), PathInput.FullFilePath(full, out string error));
        Assert.Null(error);
    }

    [Fact]
    public void TheLicenceGateClearsOutputsAndShowsTheBlockedMessage()
    {
        var component = new Field_Constant();
        // Output is placed in advance so that clearing it can be seen.
        component.Params.Output[0].AddVolatileData(new GH_Path(0), 0, new FieldGoo());

        component.ComputeData();

        // No licence is active in the tests, so the gate blocks the solve.
        Assert.False(LicenseManager.Current.IsUsable);
        Assert.Equal(0, component.Params.Output[0].VolatileData.DataCount);
        Assert.Equal(new[] { LicenseManager.Current.BlockedMessage }, Host.Messages(component, GH_RuntimeMessageLevel.Warning));
    }
}
