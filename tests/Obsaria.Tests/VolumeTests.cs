/*
 * Tests for the Volume type and the Grasshopper components built on it. They cover creation from
 * fields, meshes, points and VDB files, arithmetic, booleans, filters, meshing and preview. Most
 * tests run a component through Host.Solve with positional inputs, take its output, and probe
 * values along the x axis with At, where sphere surfaces sit at known distances. Other checks
 * count runtime messages, compare voxel sizes or inspect bounding boxes. The only outside state is
 * a fresh temp folder per file test and, in the watch test, a GH_Document that owns the component.
 */
using System.IO;
using Grasshopper.Kernel.Data;
using System.Windows.Forms;
using Rhino.Display;

namespace Obsaria.Tests;

public class VolumeTests
{
    /// <summary>
    /// Default voxel size for Sphere. Many expected values are tied to it: a radius-2 sphere has
    /// voxel centres at x = 1.9 (-0.1) and 1.8 (-0.2).
    /// </summary>
    private const float Vs = 0.2f;

    // A narrow-band sphere rasterised from the implicit sphere (bandwidth 3 voxels).
    private static Volume Sphere(double x = 0, float r = 2f, float vs = Vs) =>
        new Volume(ImplicitGeometry.Sphere(new Vector3(x, 0, 0), r), vs,
            new Region(new Vector3(x - 3, -3, -3), new Vector3(x + 3, 3, 3)));

    /// <summary>
    /// Samples a single point and returns its value, discarding the second out result. Because y
    /// and z default to 0, most calls probe along the x axis through the sphere centres.
    /// </summary>
    private static float At(Volume v, double x, double y = 0, double z = 0)
    {
        v.SampleAtPoints(new[] { new Vector3(x, y, z) }, out float[] values, out _);
        return values[0];
    }

    /// <summary>
    /// Casts output i of an already solved component to a Volume.
    /// </summary>
    private static Volume Out(GH_Component c, int i = 0) => Host.Output<Volume>(c, i);

    private static VolumeGoo Goo(Volume v) => new VolumeGoo(v);

    /// <summary>
    /// The GUID in "N" form makes each folder unique, so tests never read one another's files. The
    /// folder is not deleted afterwards.
    /// </summary>
    private static string TempFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "obsaria-vol-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    #region Creation

    [Fact]
    public void FromFieldSamplesASignedNarrowBand()
    {
        var box = new Box(new BoundingBox(-3, -3, -3, 3, 3, 3));
        // Inputs are the field, voxel size 0.2, the sampling box and a bandwidth of 3 voxels.
        var c = Host.Solve(new ScalarVolume_CreateFromField(), new FieldGoo(ImplicitGeometry.Sphere(new Vector3(0, 0, 0), 2f)), 0.2, box, 3.0);
        Volume v = Out(c);
        Assert.True(v.ActiveVoxelCount > 1000);
        Assert.Equal(0.2f, v.VoxelSize, 4);
        // At x = 1.9 the point is 0.1 inside the radius-2 surface, so the value is -0.1.
        Assert.Equal(-0.1f, At(v, 1.9), 2);
        Assert.Equal(-0.6f, At(v, 0), 3);  // deep inside: minus the band half-width
        // 0.9 outside is beyond the band, so the value is clamped to +3 × 0.2 = 0.6.
        Assert.Equal(0.6f, At(v, 2.9), 3);

        // A wide band still keeps to the box: nothing active two voxels or more past its faces.
        c = Host.Solve(new ScalarVolume_CreateFromField(), new FieldGoo(ImplicitGeometry.Sphere(new Vector3(0, 0, 0), 1f)), 0.25,
            new Box(new BoundingBox(-1, -1, -1, 1, 1, 1)), 50.0);
        v = Out(c);
        // With voxel size 0.25 and box faces at ±1, two voxels past a face is 1.5. Every active
        // coordinate must stay below that, however wide the band.
        Assert.True(v.ActiveVoxelCoordinates.All(x => Math.Abs(x) < 1.5f));
        // Here the band is 50 × 0.25 = 12.5, so the centre keeps its true distance of -1 instead
        // of being clamped.
        Assert.Equal(-1f, At(v, 0), 3);

        // A box with zero thickness in z must produce an error and no output.
        var flat = new Box(new BoundingBox(-3, -3, 0, 3, 3, 0));
        c = Host.Solve(new ScalarVolume_CreateFromField(), new FieldGoo(ImplicitGeometry.Sphere(new Vector3(0, 0, 0), 2f)), 0.2, flat, 3.0);
        Assert.Empty(Host.Outputs(c));
        Assert.Single(Host.Messages(c, GH_RuntimeMessageLevel.Error));
    }

    [Fact]
    public void FromMeshBuildsTheBoxAndWarnsWhenOpen()
    {
        // Inputs are the mesh, voxel size 0.1 and a bandwidth of 3.
        var c = Host.Solve(new ScalarVolume_CreateFromMesh(), Host.BoxMesh(new Point3d(-1, -1, -1), new Point3d(1, 1, 1)), 0.1, 3.0);
        Volume v = Out(c);
        Assert.True(v.ActiveVoxelCount > 1000);
        // (1, 0.3, 0.2) lies on the +x face of the box, so the value is zero.
        Assert.Equal(0f, At(v, 1, 0.3, 0.2), 2);
        Assert.True(At(v, 0.7) < 0 && At(v, 1.2) > 0);
        Assert.Empty(Host.Messages(c, GH_RuntimeMessageLevel.Warning));

        // The same box with closed: false must raise exactly one warning while still being
        // handled.
        c = Host.Solve(new ScalarVolume_CreateFromMesh(), Host.BoxMesh(new Point3d(-1, -1, -1), new Point3d(1, 1, 1), closed: false), 0.1, 3.0);
        Assert.Single(Host.Messages(c, GH_RuntimeMessageLevel.Warning));
    }

    [Fact]
    public void FromPointsTakesOneRadiusOrOnePerPoint()
    {
        var points = new[] { new Point3d(0, 0, 0), new Point3d(3, 0, 0) };
        // A single radius applies to both points, so the surfaces cross the x axis at 1 and at 3 +
        // 1 = 4.
        Volume v = Out(Host.Solve(new ScalarVolume_RasteriseFromPoints(), points, new[] { 1.0 }, 0.1, 3.0));
        Assert.Equal(0f, At(v, 1), 1);
        Assert.Equal(0f, At(v, 4), 1);

        // One radius per point: the second sphere has radius 0.5, so its surface is at 3.5 and x =
        // 3.8 lies 0.3 outside.
        v = Out(Host.Solve(new ScalarVolume_RasteriseFromPoints(), points, new[] { 1.0, 0.5 }, 0.1, 3.0));
        Assert.Equal(0f, At(v, 3.5), 1);
        Assert.True(At(v, 3.8) > 0.2f);

        // Three radii for two points is an error.
        var c = Host.Solve(new ScalarVolume_RasteriseFromPoints(), points, new[] { 1.0, 0.5, 2.0 }, 0.1, 3.0);
        Assert.Single(Host.Messages(c, GH_RuntimeMessageLevel.Error));
    }

    #endregion

    #region Files

    [Fact]
    public void ExportVdbThenFromFileRoundTripsNamesAndScale()
    {
        string folder = TempFolder();
        // The scale 2.0 is written into the file. The name "spheres" has no extension, and the
        // read below finds it as spheres.vdb.
        var export = Host.Solve(new ScalarVolume_ExportVdb(), null, new[] { Goo(Sphere()), Goo(Sphere(1, 1f)) },
            new[] { "big", "small" }, 1.0, null, 0, 3.0, 2.0, folder, "spheres", true);
        Assert.Equal(new object[] { "big", "small" }, Host.Outputs(export).ToArray());

        // A read scale of 0.5 cancels the write scale of 2, so the voxel size and distances come
        // back as written.
        var read = Host.Solve(new ScalarVolume_CreateFromFile(), Path.Combine(folder, "spheres.vdb"), 0.5, false);
        Assert.Equal(new object[] { "big", "small" }, Host.Outputs(read, 1).ToArray());
        var volumes = Host.Outputs(read).Cast<Volume>().ToList();
        Assert.Equal(Vs, volumes[0].VoxelSize, 4);
        Assert.Equal(-0.1f, At(volumes[0], 1.9), 2);
        // The second volume is a radius-1 sphere centred at x = 1, so its surface is at x = 2.
        Assert.Equal(0f, At(volumes[1], 2), 1);

        // No names: numbered defaults; written at scale 2 the file holds doubled lengths.
        export = Host.Solve(new ScalarVolume_ExportVdb(), null, new[] { Goo(Sphere()), Goo(Sphere()) },
            null, 1.0, null, 0, 3.0, 2.0, folder, "twice.vdb", true);
        Assert.Equal(new object[] { "volume_0", "volume_1" }, Host.Outputs(export).ToArray());
        read = Host.Solve(new ScalarVolume_CreateFromFile(), Path.Combine(folder, "twice.vdb"), 1.0, false);
        Volume doubled = (Volume)Host.Outputs(read)[0];
        Assert.Equal(2 * Vs, doubled.VoxelSize, 4);
        // Read at scale 1, lengths stay doubled. The surface moves to x = 4, and x = 3.8 is 0.2
        // inside.
        Assert.Equal(-0.2f, At(doubled, 3.8), 2);
    }

    [Fact]
    public void WriteAndReadFailuresShowTheEngineReason()
    {
        string folder = TempFolder();
        // A directory named taken.vdb occupies the target path, so the engine's write must fail.
        Directory.CreateDirectory(Path.Combine(folder, "taken.vdb"));
        var export = Host.Solve(new ScalarVolume_ExportVdb(), null, new[] { Goo(Sphere()) }, null, 1.0, null, 0, 3.0, 1.0,
            folder, "taken", true);
        Assert.Empty(Host.Outputs(export));
        // The message must start with "Writing", name the taken.vdb path and give a reason. The
        // reason must not start with a period and must end with exactly one.
        Assert.Matches(@"^Writing .*taken\.vdb failed: [^.].*[^.]\.$", Host.Messages(export, GH_RuntimeMessageLevel.Error).Single());

        string text = Path.Combine(folder, "notes.vdb");
        File.WriteAllText(text, "not a volume");
        var read = Host.Solve(new ScalarVolume_CreateFromFile(), text, 1.0, false);
        Assert.Equal($"Reading {text} failed: not a VDB file.", Host.Messages(read, GH_RuntimeMessageLevel.Error).Single());

        read = Host.Solve(new ScalarVolume_CreateFromFile(), Path.Combine(folder, "none.vdb"), 1.0, false);
        Assert.StartsWith("There is no file at", Host.Messages(read, GH_RuntimeMessageLevel.Error).Single());
    }

    [Fact]
    public void FromFileWithWatchOnSolvesAgainWhenTheFileIsRewritten()
    {
        string folder = TempFolder();
        string path = Path.Combine(folder, "watched.vdb");
        // Writes the first version of the watched file at scale 1.
        Assert.True(Volume.TryWriteVdbFile(new[] { Sphere() }, new[] { "s" }, path, 1f, out _));
        var doc = new GH_Document();
        var component = new ScalarVolume_CreateFromFile();
        // The component joins a document so that a change to the file can trigger a new solution.
        doc.AddObject(component, false);
        // The last input switches watching on.
        Host.Solve(component, path, 1.0, true);
        Assert.Single(Host.Outputs(component));
        Assert.Empty(Host.Messages(component, GH_RuntimeMessageLevel.Warning));

        // Rewriting the file with a shifted sphere should cause a new solution. That is detected
        // below as a warning appearing.
        Assert.True(Volume.TryWriteVdbFile(new[] { Sphere(1) }, new[] { "s" }, path, 1f, out _));
        // The document solves the component again (behind the licence gate here, which warns).
        var until = DateTime.UtcNow.AddSeconds(15);
        while (Host.Messages(component, GH_RuntimeMessageLevel.Warning).Count == 0 && DateTime.UtcNow < until)
            Thread.Sleep(100);
        Assert.NotEmpty(Host.Messages(component, GH_RuntimeMessageLevel.Warning));
        // The component leaves the document at the end of the test.
        component.RemovedFromDocument(doc);
    }

    #endregion

    #region Arithmetic

    [Theory]
    [InlineData(typeof(ScalarVolume_Absolute), 0.1f)]
    [InlineData(typeof(ScalarVolume_Negate), 0.1f)]
    public void UnaryMathMapsEachVoxel(Type type, float expected)
    {
        // At x = 1.9 the sphere holds -0.1. Both Absolute and Negate turn that into 0.1.
        var c = Host.Solve((GH_Component)Activator.CreateInstance(type), Goo(Sphere()));
        Assert.Equal(expected, At(Out(c), 1.9), 2);
        // A solve with no inputs must warn about missing input.
        Assert.Contains("Missing or invalid input.", Host.Messages(Host.Solve((GH_Component)Activator.CreateInstance(type)), GH_RuntimeMessageLevel.Warning));
    }

    // Sampled at the voxel centre x = 1.8, where the sphere holds -0.2.
    [Theory]
    [InlineData(typeof(ScalarVolume_Add), false, 1.8f)]
    [InlineData(typeof(ScalarVolume_Subtract), false, -2.2f)]
    [InlineData(typeof(ScalarVolume_Multiply), false, -0.4f)]
    [InlineData(typeof(ScalarVolume_Divide), false, -0.1f)]
    [InlineData(typeof(ScalarVolume_Add), true, -0.4f)]      // A with an equal B
    [InlineData(typeof(ScalarVolume_Subtract), true, 0f)]
    [InlineData(typeof(ScalarVolume_Multiply), true, 0.04f)]
    [InlineData(typeof(ScalarVolume_Divide), true, 1f)]
    public void BinaryMathTakesAVolumeOrAConstant(Type type, bool withVolume, float expected)
    {
        Volume a = Sphere();
        // B is an equal sphere or null. With null, the constant 2.0 is used, e.g. Subtract gives
        // -0.2 - 2 = -2.2 and Divide gives -0.2 / 2 = -0.1.
        var c = Host.Solve((GH_Component)Activator.CreateInstance(type), Goo(a), withVolume ? Goo(Sphere()) : null, 2.0);
        Assert.Equal(expected, At(Out(c), 1.8), 3);
    }

    [Fact]
    public void ReverseFlagsSwapTheOperandsAndZeroDivisorsGiveZero()
    {
        // Adding 1 to the sphere gives b = 0.8 where a = -0.2.
        Volume a = Sphere(), b = Volume.AddConstant(Sphere(), 1f);  // -0.2 and 0.8 at x = 1.8
        // -0.2 - 0.8 = -1. With the reverse flag, 0.8 - (-0.2) = 1.
        Assert.Equal(-1f, At(Volume.Subtract(a, b), 1.8), 3);
        Assert.Equal(1f, At(Volume.Subtract(a, b, true), 1.8), 3);
        // -0.2 / 0.8 = -0.25. With the reverse flag, 0.8 / -0.2 = -4.
        Assert.Equal(-0.25f, At(Volume.Divide(a, b), 1.8), 3);
        Assert.Equal(-4f, At(Volume.Divide(a, b, true), 1.8), 3);
        // Reversed constant operations: 2 - (-0.2) = 2.2 and 2 / -0.2 = -10.
        Assert.Equal(2.2f, At(Volume.SubtractConstant(a, 2f, true), 1.8), 3);
        Assert.Equal(-10f, At(Volume.DivideConstant(a, 2f, true), 1.8), 2);
        // Dividing by a zero constant gives 0 instead of an infinity.
        Assert.Equal(0f, At(Volume.DivideConstant(a, 0f), 1.8));
    }

    [Fact]
    public void MismatchedVoxelSizesAreResampledWithARemark()
    {
        // B has voxel size 0.4. The sum must keep A's 0.2 and add a single remark naming both
        // sizes.
        var c = Host.Solve(new ScalarVolume_Add(), Goo(Sphere()), Goo(Sphere(vs: 0.4f)), 0.0);
        Assert.Contains("different voxel sizes (0.2 vs 0.4)", Host.Messages(c, GH_RuntimeMessageLevel.Remark).Single());
        Volume sum = Out(c);
        Assert.Equal(Vs, sum.VoxelSize, 4);
        // Each sphere holds about -0.1 at x = 1.9, hence a sum near -0.2 at one-decimal tolerance.
        Assert.Equal(-0.2f, At(sum, 1.9), 1);

        // Equal voxel sizes must not produce a remark.
        c = Host.Solve(new ScalarVolume_Add(), Goo(Sphere()), Goo(Sphere()), 0.0);
        Assert.Empty(Host.Messages(c, GH_RuntimeMessageLevel.Remark));
    }

    #endregion

    #region Booleans

    [Fact]
    public void UnionResultBoundsCoverEveryInput()
    {
        // The spheres span x from -2 to 2, 0 to 4 and -4 to -2. The union must be inside at each
        // probe and have bounds reaching past ±3.9.
        var c = Host.Solve(new ScalarVolume_BooleanUnion(), new List<VolumeGoo> { Goo(Sphere()), Goo(Sphere(2)), Goo(Sphere(-3, 1f)) });
        Volume u = Out(c);
        Assert.True(At(u, 3.5) < 0 && At(u, -3.5) < 0 && At(u, 1) < 0);
        BoundingBox box = u.RhinoBoundingBox;
        Assert.True(box.Min.X < -3.9 && box.Max.X > 3.9, box.ToString());
    }

    [Fact]
    public void IntersectionAndDifferenceKeepTheirParts()
    {
        // The overlap of spheres centred at 0 and 2 spans x from 0 to 2. So x = 1 is inside, -1
        // and 3 are outside, and the bounds stay within (-1, 3).
        Volume both = Out(Host.Solve(new ScalarVolume_BooleanIntersection(), new List<VolumeGoo> { Goo(Sphere()), Goo(Sphere(2)) }));
        Assert.True(At(both, 1) < 0 && At(both, -1) > 0 && At(both, 3) > 0, $"{At(both, 1)} {At(both, -1)} {At(both, 3)}");
        Assert.True(both.RhinoBoundingBox.Min.X > -1 && both.RhinoBoundingBox.Max.X < 3, both.RhinoBoundingBox.ToString());

        // A minus B keeps the part of the first sphere left of x = 0. So -1 is inside and both 1
        // and 3 are outside.
        Volume cut = Out(Host.Solve(new ScalarVolume_BooleanDifference(), Goo(Sphere()), Goo(Sphere(2))));
        Assert.True(At(cut, -1) < 0 && At(cut, 1) > 0 && At(cut, 3) > 0, $"{At(cut, -1)} {At(cut, 1)} {At(cut, 3)}");
    }

    #endregion

    #region Filters

    [Fact]
    public void MeanCurvatureOfASphereIsOneOverItsRadius()
    {
        Volume k = Out(Host.Solve(new ScalarVolume_MeanCurvature(), Goo(Sphere())));
        // Sampled on the surface at x = 2, where 1 / 2 = 0.5.
        Assert.Equal(0.5f, At(k, 2), 1);
    }

    [Fact]
    public void ResampleChangesTheVoxelSizeButNotTheSurface()
    {
        // Doubling the voxel size must leave the surface at x = 2 and need far fewer active
        // voxels.
        Volume r = Out(Host.Solve(new ScalarVolume_Resample(), Goo(Sphere()), 0.4));
        Assert.Equal(0.4f, r.VoxelSize, 4);
        Assert.Equal(0f, At(r, 2), 1);
        Assert.True(r.ActiveVoxelCount < Sphere().ActiveVoxelCount / 3);
    }

    [Fact]
    public void OffsetGrowsAndAnEmptyMaskRangeIsIgnored()
    {
        var c = Host.Solve(new ScalarVolume_Offset(), Goo(Sphere()), 0.4);
        // Growing by 0.4 moves the surface to x = 2.4, so x = 2 reads -0.4. Shrinking by 0.4 moves
        // it to x = 1.6.
        Assert.Equal(-0.4f, At(Out(c), 2), 1);
        Assert.Equal(0f, At(Out(Host.Solve(new ScalarVolume_Offset(), Goo(Sphere()), -0.4)), 1.6), 1);

        // The mask range 0.5..0.5 is empty. The component warns once and applies the offset
        // everywhere.
        c = Host.Solve(new ScalarVolume_Offset(), Goo(Sphere()), 0.4, Goo(Sphere(2)), new Interval(0.5, 0.5), false);
        Assert.Single(Host.Messages(c, GH_RuntimeMessageLevel.Warning));
        Assert.Equal(-0.4f, At(Out(c), 2), 1);
    }

    [Theory]
    [InlineData("Gaussian")]
    [InlineData("Mean")]
    [InlineData("Median")]
    public void SmoothRoundsTheCornersOnlyWhereTheMaskLets(string mode)
    {
        // A sharp-cornered box built straight from a mesh, with voxel size 0.1 and bandwidth 3.
        Volume box = new Volume(Host.BoxMesh(new Point3d(-1, -1, -1), new Point3d(1, 1, 1)), 0.1f, 3f);
        var c = new ScalarVolume_Smooth();
        // Gaussian is the default mode, so only the other modes are selected by name.
        if (mode != "Gaussian") Host.Click(c, mode);
        Volume all = Out(Host.Solve(c, Goo(box), 1.0));
        // Rounding a corner pulls the surface in, so the value at the corner rises.
        Assert.True(At(all, 1, 1, 1) > At(box, 1, 1, 1) + 0.01f);
        Assert.True(At(all, -1, -1, -1) > At(box, -1, -1, -1) + 0.01f);

        // Inverted range -0.3..0.3 on a sphere at one corner: full strength inside it, none outside.
        Volume corner = new Volume(ImplicitGeometry.Sphere(new Vector3(1, 1, 1), 0.5f), 0.1f,
            new Region(new Vector3(0, 0, 0), new Vector3(2, 2, 2)));
        // The mask sphere sits around (1, 1, 1) only. The opposite corner (-1, -1, -1) lies
        // outside its region and must keep its original value.
        Volume masked = Out(Host.Solve(c, Goo(box), 1.0, Goo(corner), new Interval(-0.3, 0.3), true));
        Assert.True(At(masked, 1, 1, 1) > At(box, 1, 1, 1) + 0.01f);
        Assert.Equal(At(box, -1, -1, -1), At(masked, -1, -1, -1), 4);
    }

    [Theory]
    [InlineData("Laplacian")]
    [InlineData("Mean Curvature")]
    public void RelaxShrinksASphere(string mode)
    {
        var c = new ScalarVolume_Relax();
        if (mode != "Laplacian") Host.Click(c, mode);
        // After 5 iterations the shrunken sphere leaves x = 2 outside, giving a positive value.
        Volume r = Out(Host.Solve(c, Goo(Sphere()), 5));
        Assert.True(At(r, 2) > 0.01f);
        // Negative iterations leave the volume unchanged.
        Assert.Equal(At(Sphere(), 2), At(Out(Host.Solve(c, Goo(Sphere()), -3)), 2), 4);
    }

    [Theory]
    [InlineData(null, -0.4f)]
    [InlineData("Erode", 0.4f)]
    public void GrowShrinkMovesTheSurfaceAVoxelPerIteration(string mode, float expected)
    {
        var c = new ScalarVolume_GrowShrink();
        if (mode != null) Host.Click(c, mode);
        // Two iterations move the surface by 2 × 0.2 = 0.4. Dilation therefore gives -0.4 at x =
        // 2, and Erode gives +0.4.
        Assert.Equal(expected, At(Out(Host.Solve(c, Goo(Sphere()), 2)), 2), 1);
    }

    [Fact]
    public void FilletFillsTheCreaseBetweenTwoSpheres()
    {
        // Radius-2 spheres at 0 and 2 meet in a crease at x = 1, y = √3 ≈ 1.73. So (1, 1.85) lies
        // just outside, in the groove.
        Volume u = Volume.Union(Sphere(), Sphere(2));
        float before = At(u, 1, 1.85);
        float after = At(Out(Host.Solve(new ScalarVolume_Fillet(), Goo(u), 20)), 1, 1.85);
        Assert.True(after < before - 0.03f, $"{before} -> {after}");
        // Far from the crease, at x = 3.9 on the convex side, the fillet must leave the value
        // unchanged.
        Assert.Equal(At(u, 3.9), At(Out(Host.Solve(new ScalarVolume_Fillet(), Goo(u), 20)), 3.9), 1);  // convex side kept
        Assert.Equal(before, At(Out(Host.Solve(new ScalarVolume_Fillet(), Goo(u), -5)), 1, 1.85), 4);
    }

    [Fact]
    public void NormaliseRebuildsDistancesAndNegativeIterationsRunNone()
    {
        Volume s = Sphere();
        // With the last flag set, distances are rebuilt through the interior. The voxel count more
        // than doubles, and the centre reads the true distance, -2.
        Volume dense = Out(Host.Solve(new ScalarVolume_Normalise(), Goo(s), 0.0, 2, true, true));
        Assert.True(dense.ActiveVoxelCount > 2 * s.ActiveVoxelCount);
        Assert.Equal(-2f, At(dense, 0), 0);
        // With the last flag cleared, the band keeps the same active voxel count and the surface
        // values.
        Volume band = Out(Host.Solve(new ScalarVolume_Normalise(), Goo(s), 0.0, 2, true, false));
        Assert.Equal(s.ActiveVoxelCount, band.ActiveVoxelCount);
        Assert.Equal(-0.1f, At(band, 1.9), 1);
        // -1 iterations runs no pass, so the voxel count is unchanged.
        Volume none = Out(Host.Solve(new ScalarVolume_Normalise(), Goo(s), 0.0, -1, true, false));
        Assert.Equal(s.ActiveVoxelCount, none.ActiveVoxelCount);
    }

    [Fact]
    public void LevelSetRebuildNarrowsTheBand()
    {
        Volume s = Sphere();
        // The rebuilt band must hold under two thirds of the original voxels while keeping -0.1 at
        // x = 1.9.
        Volume r = Out(Host.Solve(new ScalarVolume_LevelSetRebuild(), Goo(s), 1.0));
        Assert.True(r.ActiveVoxelCount < s.ActiveVoxelCount * 2 / 3);
        Assert.Equal(-0.1f, At(r, 1.9), 1);
    }

    #endregion

    #region Meshing and preview

    [Fact]
    public void MeshFromScalarVolumeLiesOnTheSurfaceFacingOut()
    {
        // The second input is the iso value. At 0 the mesh follows the surface, reaching x = 2 and
        // z = -2.
        var c = Host.Solve(new ScalarVolume_GenerateMesh(), Goo(Sphere()), 0.0, 0.0, false);
        var mesh = Host.Output<Rhino.Geometry.Mesh>(c);
        BoundingBox box = mesh.GetBoundingBox(true);
        Assert.Equal(2.0, box.Max.X, 1);
        Assert.Equal(-2.0, box.Min.Z, 1);
        Assert.True(mesh.IsClosed);
        mesh.FaceNormals.ComputeFaceNormals();
        // The face with the highest centre sits at the top of the sphere, so its normal must point
        // up, i.e. outward.
        int top = Enumerable.Range(0, mesh.Faces.Count).OrderByDescending(i => mesh.Faces.GetFaceCenter(i).Z).First();
        Assert.True(mesh.FaceNormals[top].Z > 0.9f);

        // An iso value of 0.5 meshes the shell 0.5 outside, at x = 2.5.
        mesh = Host.Output<Rhino.Geometry.Mesh>(Host.Solve(new ScalarVolume_GenerateMesh(), Goo(Sphere()), 0.5, 0.0, false));
        Assert.Equal(2.5, mesh.GetBoundingBox(true).Max.X, 1);
    }

    [Fact]
    public void PreviewDrawsTheSectionAndContoursAndClearsThemWithoutAVolume()
    {
        var c = Host.Solve(new ScalarVolume_Preview(), Goo(Sphere()), null, 20, 1.0, 0.5, 0.2);
        var display = new DisplayPipeline();
        c.DrawViewportMeshes(Host.PreviewArgs(display));
        // DisplayPipeline records each draw call by name. Exactly one false-colour section mesh
        // must be drawn, with a face count in a plausible range.
        var section = (Rhino.Geometry.Mesh)display.Calls.Single(d => d.Name == "DrawMeshFalseColors").Arguments[0];
        Assert.InRange(section.Faces.Count, 20, 400);
        Assert.Contains(display.Calls, d => d.Name == "DrawPolyline");

        // Solving again with a null volume must clear the preview. Afterwards there are no
        // contours, and any section mesh drawn has no faces.
        Host.Solve(c, new object[] { null });
        display = new DisplayPipeline();
        c.DrawViewportMeshes(Host.PreviewArgs(display));
        Assert.DoesNotContain(display.Calls, d => d.Name == "DrawPolyline");
        Assert.All(display.Calls.Where(d => d.Name == "DrawMeshFalseColors"),
            d => Assert.Equal(0, ((Rhino.Geometry.Mesh)d.Arguments[0]).Faces.Count));
    }

    [Fact]
    public void ParameterPreviewsTheSurfaceAndTransformsTheVolume()
    {
        var param = new VolumeParam();
        // One volume item on path {0} is enough for the parameter to draw its surface.
        param.AddVolatileData(new GH_Path(0), 0, Goo(Sphere()));
        var display = new DisplayPipeline();
        param.DrawViewportMeshes(Host.PreviewArgs(display));
        var mesh = (Rhino.Geometry.Mesh)display.Calls.Single(d => d.Name == "DrawMeshShaded").Arguments[0];
        Assert.Equal(2.0, mesh.GetBoundingBox(true).Max.Y, 1);

        // Translating by 5 in x moves the surface point x = 2 to 7 and the bounding box centre to
        // x = 5.
        var moved = (VolumeGoo)Goo(Sphere()).Transform(Rhino.Geometry.Transform.Translation(5, 0, 0));
        Assert.Equal(0f, At(moved.Value, 7), 1);
        Assert.Equal(5.0, (moved.Boundingbox.Min.X + moved.Boundingbox.Max.X) / 2, 1);
    }

    #endregion
}
