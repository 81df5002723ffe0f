/*
 * Every vector volume built here comes from Vector Volume From Point-Vectors, either sampled on a
 * regular lattice or from a few scattered points, or from a field or level-set gradient. Each one
 * is then passed through a component and read back at chosen points. The two reference fields are
 * the rotation (−y, x, 0), whose curl is (0, 0, 2) and divergence 0, and the radial field (x, y,
 * z), whose curl is 0 and divergence 3. The same helpers serve the voxel-size mismatch,
 * empty-input, preview, parameter and advection checks.
 */
using System.Windows.Forms;
using Grasshopper.Kernel.Data;
using Rhino.Display;

namespace Obsaria.Tests;

/// <summary>
/// The jobs of the "4. Vector Volume" components (and Scalar Volume Advect), run as Grasshopper runs
/// them; vectors are read back at chosen points. Fields sampled on a lattice of the voxel size land
/// exactly on the voxels, so linear fields come back exact and central differences are exact too.
/// </summary>
public class VectorVolumeTests
{
    /// <summary>
    /// At (1, 0, 0) this gives (0, 1, 0); at (1, 1, 0) it gives (−1, 1, 0).
    /// </summary>
    private static Vector3d Rotation(Point3d p) => new Vector3d(-p.Y, p.X, 0);
    private static Vector3d Radial(Point3d p) => new Vector3d(p.X, p.Y, p.Z);

    // Points i·vs for i in -n..n on each axis, with f at each, through Vector Volume From Point-Vectors.
    private static VectorVolume Lattice(Func<Point3d, Vector3d> f, double vs = 0.5, int n = 4)
    {
        // The lattice has (2n+1)³ points; with the defaults that is 9³ = 729 points spanning [−2,
        // 2] on each axis.
        var points = new List<Point3d>();
        for (int i = -n; i <= n; i++)
            for (int j = -n; j <= n; j++)
                for (int k = -n; k <= n; k++)
                    points.Add(new Point3d(i * vs, j * vs, k * vs));
        // No box is given, and the trailing false keeps the raw lengths instead of unitising them.
        var component = Host.Solve(new VectorVolume_FromPoints(), points, points.Select(f).ToList(), vs, null, false);
        return Host.Output<VectorVolume>(component);
    }

    private static VectorVolumeGoo Goo(VectorVolume v) => new VectorVolumeGoo(v);

    private static Vector3 At(VectorVolume v, double x, double y, double z) =>
        v.SampleAtPoints(new[] { new Vector3(x, y, z) })[0];

    private static float At(Volume v, double x, double y, double z)
    {
        // The second out value is not needed here and is discarded.
        v.SampleAtPoints(new[] { new Vector3(x, y, z) }, out float[] values, out _);
        return values[0];
    }

    private static void AssertVector(double x, double y, double z, Vector3 actual, int digits = 4)
    {
        Assert.Equal(x, actual.X, digits);
        Assert.Equal(y, actual.Y, digits);
        Assert.Equal(z, actual.Z, digits);
    }

    private static double Length(Vector3 v) => Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);

    /// <summary>
    /// This is the unit sphere's level set on a grid spanning [−2, 2]³.
    /// </summary>
    private static Volume Sphere(double voxelSize) =>
        new Volume(ImplicitGeometry.Sphere(new Vector3(0, 0, 0), 1f), (float)voxelSize,
            new Region(new Vector3(-2, -2, -2), new Vector3(2, 2, 2)));

    [Fact]
    public void FromPointVectorsFillsTheGridAndReportsTheAmplitude()
    {
        var points = new List<Point3d> { new Point3d(0, 0, 0), new Point3d(2, 0, 0) };
        var vectors = new List<Vector3d> { new Vector3d(0, 3, 0), new Vector3d(0, 0, 1) };
        // The trailing true asks for unitised vectors plus a second output holding the original
        // lengths.
        var component = Host.Solve(new VectorVolume_FromPoints(), points, vectors, 0.5, null, true);

        var v = Host.Output<VectorVolume>(component, 0);
        var amplitude = Host.Output<Volume>(component, 1);
        AssertVector(0, 1, 0, At(v, 0, 0, 0));          // unitised, on a sample
        Assert.Equal(3f, At(amplitude, 0, 0, 0), 4);     // the length before Unitise
        // At (2, 0, 0) the vector (0, 0, 1) already has length 1.
        Assert.Equal(1f, At(amplitude, 2, 0, 0), 4);
        // Half-way, both samples weigh alike: (0, 1.5, 0.5).
        Assert.Equal(Math.Sqrt(2.5), At(amplitude, 1, 0, 0), 4);
        // The grid spans the points' bounds padded by two voxels on each side, or else the given box.
        Assert.Equal(9 * 5 * 5, (int)v.ActiveVoxelCount);
        // The earlier count traces as follows: the points span x 0 to 2 and y, z 0, and padding by
        // 2·0.5 gives x −1 to 3 (9 samples) and y, z −1 to 1 (5 each). A 0 to 1 box at 0.5 spacing
        // gives 3 samples per axis, and with Unitise off (0, 3, 0) comes back whole.
        Host.Solve(component, points, vectors, 0.5, new Box(new BoundingBox(0, 0, 0, 1, 1, 1)), false);
        Assert.Equal(3 * 3 * 3, (int)Host.Output<VectorVolume>(component, 0).ActiveVoxelCount);
        AssertVector(0, 3, 0, At(Host.Output<VectorVolume>(component, 0), 0, 0, 0));
    }

    [Fact]
    public void FromPointVectorsNeedsPairedLists()
    {
        // Two points are paired with one vector.
        var component = Host.Solve(new VectorVolume_FromPoints(),
            new List<Point3d> { new Point3d(0, 0, 0), new Point3d(1, 0, 0) }, new List<Vector3d> { new Vector3d(1, 0, 0) }, 1.0, null, false);
        Assert.Empty(Host.Outputs(component));
        Assert.Equal(new[] { "Points and Vectors lists must be the same length." },
            Host.Messages(component, GH_RuntimeMessageLevel.Error));
    }

    [Fact]
    public void FromFieldGradientOfASpherePointsOutwardWithUnitLength()
    {
        // The grid covers [−2, 2]³ at a voxel size of 0.25.
        var box = new Box(new BoundingBox(-2, -2, -2, 2, 2, 2));
        var component = Host.Solve(new VectorVolume_FromFieldGradient(),
            new FieldGoo(ImplicitGeometry.Sphere(new Vector3(0, 0, 0), 1f)), 0.25, box);

        var v = Host.Output<VectorVolume>(component);
        // Outside the sphere the field grows away from it, so its unit gradient at (1.5, 0, 0) is
        // +x.
        AssertVector(1, 0, 0, At(v, 1.5, 0, 0), 3);
        AssertVector(0, 0, -1, At(v, 0, 0, -1.25), 3);
        var diagonal = At(v, 1, 1, 1);
        Assert.Equal(1, Length(diagonal), 2);
        // By symmetry about the diagonal, x and z must match.
        Assert.Equal(diagonal.X, diagonal.Z, 3);

        // This box has no depth in z, which gives one error and no output.
        Host.Solve(component, new FieldGoo(Field.X()), 0.25, new Box(new BoundingBox(0, 0, 0, 1, 1, 0)));
        Assert.Empty(Host.Outputs(component));
        Assert.Single(Host.Messages(component, GH_RuntimeMessageLevel.Error));
    }

    [Fact]
    public void FromVolumeGradientOfASphereLevelSetPointsOutward()
    {
        var v = Host.Output<VectorVolume>(Host.Solve(new VectorVolume_FromVolumeGradient(), new VolumeGoo(Sphere(0.1))));
        var up = At(v, 0, 1, 0);
        AssertVector(0, 1, 0, up, 2);
        // (−0.6, 0.8, 0) lies on the unit sphere, where the outward normal equals the point
        // itself.
        var side = At(v, -0.6, 0.8, 0);
        Assert.Equal(-0.6, side.X, 2);
        Assert.Equal(0.8, side.Y, 2);
    }

    [Theory]
    [InlineData(typeof(VectorVolume_Absolute), 1, 2, 3)]
    [InlineData(typeof(VectorVolume_Flip), 1, -2, 3)]
    public void OneVolumeOpsActPerVoxel(Type type, double x, double y, double z)
    {
        // With n = 1 the lattice covers [−0.5, 0.5]³, and (0.5, 0, 0) is one of its samples.
        // Flip's expected row (1, −2, 3) is the input (−1, 2, −3) negated.
        var v = Lattice(_ => new Vector3d(-1, 2, -3), n: 1);
        var component = Host.Solve((GH_Component)Activator.CreateInstance(type), Goo(v));
        AssertVector(x, y, z, At(Host.Output<VectorVolume>(component), 0.5, 0, 0));
    }

    // At (1, 0, 0) the rotation is (0, 1, 0) and the radial field (1, 0, 0).
    [Theory]
    [InlineData(typeof(VectorVolume_Add), 1, 1, 0)]
    [InlineData(typeof(VectorVolume_Subtract), -1, 1, 0)]
    [InlineData(typeof(VectorVolume_Cross), 0, 0, -1)]
    public void TwoVolumeOpsCombineAWithB(Type type, double x, double y, double z)
    {
        // A = (0, 1, 0) and B = (1, 0, 0), so A − B = (−1, 1, 0) and A × B = (0, 0, −1). Equal
        // voxel sizes leave no Remark.
        var component = Host.Solve((GH_Component)Activator.CreateInstance(type), Goo(Lattice(Rotation)), Goo(Lattice(Radial)));
        AssertVector(x, y, z, At(Host.Output<VectorVolume>(component), 1, 0, 0));
        Assert.Empty(Host.Messages(component, GH_RuntimeMessageLevel.Remark));
    }

    [Fact]
    public void DotGivesAScalarVolume()
    {
        var radial = Goo(Lattice(Radial));
        var component = Host.Solve(new VectorVolume_Dot(), radial, radial);
        // The radial field dotted with itself gives |p|², and at (1, 0.5, 0) that is 1.25.
        Assert.Equal(1.25f, At(Host.Output<Volume>(component), 1, 0.5, 0), 4);
    }

    // A mismatch is said where it is seen (a Remark), and B is resampled onto A's grid.
    [Theory]
    [InlineData(typeof(VectorVolume_Add))]
    [InlineData(typeof(VectorVolume_Subtract))]
    [InlineData(typeof(VectorVolume_Cross))]
    [InlineData(typeof(VectorVolume_Dot))]
    public void VoxelSizeMismatchIsRemarkedAndBIsResampled(Type type)
    {
        // B has half A's voxel size and twice the n, so both span [−2, 2].
        var component = Host.Solve((GH_Component)Activator.CreateInstance(type),
            Goo(Lattice(Radial, 0.5)), Goo(Lattice(Radial, 0.25, 8)));
        Assert.Equal(GH_RuntimeMessageLevel.Remark, component.RuntimeMessageLevel);
        Assert.StartsWith("Inputs have different voxel sizes (0.5 vs 0.25)", Host.Messages(component, GH_RuntimeMessageLevel.Remark).Single());
        object result = Host.Outputs(component).Single();
        Assert.Equal(0.5f, ((BaseVolume)result).VoxelSize);
        // At (1, 0, 0) both inputs are (1, 0, 0): Add gives x = 2, Dot gives 1, and Subtract and
        // Cross give 0.
        float expected = type == typeof(VectorVolume_Add) ? 2 : type == typeof(VectorVolume_Dot) ? 1 : 0;
        float actual = result is Volume s ? At(s, 1, 0, 0) : At((VectorVolume)result, 1, 0, 0).X;
        Assert.Equal(expected, actual, 4);
    }

    [Theory]
    [InlineData(typeof(VectorVolume_Absolute))]
    [InlineData(typeof(VectorVolume_Flip))]
    [InlineData(typeof(VectorVolume_Curl))]
    [InlineData(typeof(VectorVolume_Divergence))]
    [InlineData(typeof(VectorVolume_Magnitude))]
    [InlineData(typeof(VectorVolume_Smooth))]
    [InlineData(typeof(VectorVolume_AtPoints))]
    [InlineData(typeof(VectorVolume_Add))]
    [InlineData(typeof(VectorVolume_Cross))]
    public void AnEmptyVectorVolumeIsWarnedAbout(Type type)
    {
        var component = (GH_Component)Activator.CreateInstance(type);
        // Every vector volume input gets an empty goo, a "Points" input gets one point, and any
        // other input is left null.
        var inputs = component.Params.Input.Select(p => p is VectorVolumeParam ? (object)new VectorVolumeGoo()
            : p.Name == "Points" ? new List<Point3d> { new Point3d(0, 0, 0) } : null).ToArray();
        Host.Solve(component, inputs);
        Assert.Empty(Host.Outputs(component));
        Assert.Equal(new[] { "Missing or invalid vector volume." }, Host.Messages(component, GH_RuntimeMessageLevel.Warning));
    }

    [Fact]
    public void AmplitudeKeepsDirectionsAndTakesLengthsFromTheScalarVolume()
    {
        // The magnitude of the constant (0, 0, 3) is 3 everywhere.
        var amplitude = Host.Output<Volume>(Host.Solve(new VectorVolume_Magnitude(), Goo(Lattice(_ => new Vector3d(0, 0, 3)))));
        var component = Host.Solve(new VectorVolume_Amplitude(), Goo(Lattice(Rotation)), new VolumeGoo(amplitude));
        var v = Host.Output<VectorVolume>(component);
        AssertVector(0, 3, 0, At(v, 1, 0, 0));
        // The rotation's direction at (1, 1, 0) is (−1, 1, 0)/√2, and it is scaled to length 3.
        AssertVector(-3 / Math.Sqrt(2), 3 / Math.Sqrt(2), 0, At(v, 1, 1, 0));
    }

    [Fact]
    public void EvaluateInterpolatesBetweenVoxelsAndIsZeroOutside()
    {
        // (0.25, 0.5, 0) falls between samples, and a linear field interpolates exactly to (−0.5,
        // 0.25, 0); (10, 0, 0) lies outside the grid.
        var points = new List<Point3d> { new Point3d(0.25, 0.5, 0), new Point3d(10, 0, 0) };
        var component = Host.Solve(new VectorVolume_AtPoints(), Goo(Lattice(Rotation)), points);
        var vectors = Host.Outputs(component).Cast<Vector3d>().Select(v => new Vector3(v.X, v.Y, v.Z)).ToList();
        AssertVector(-0.5, 0.25, 0, vectors[0]);
        AssertVector(0, 0, 0, vectors[1]);
    }

    [Fact]
    public void CurlOfARotationIsTwiceItsAxis()
    {
        var curl = Host.Output<VectorVolume>(Host.Solve(new VectorVolume_Curl(), Goo(Lattice(Rotation))));
        // (0.5, −1, 0.5) is a sample with neighbours on every side, so the central differences are
        // exact.
        AssertVector(0, 0, 2, At(curl, 0.5, -1, 0.5));
        AssertVector(0, 0, 0, At(Host.Output<VectorVolume>(Host.Solve(new VectorVolume_Curl(), Goo(Lattice(Radial)))), 0.5, -1, 0.5));
    }

    [Fact]
    public void DivergenceOfARadialFieldIsThree()
    {
        var div = Host.Output<Volume>(Host.Solve(new VectorVolume_Divergence(), Goo(Lattice(Radial))));
        // For the radial field each of ∂x/∂x, ∂y/∂y and ∂z/∂z is 1.
        Assert.Equal(3f, At(div, 0.5, -1, 0.5), 4);
        Assert.Equal(0f, At(Host.Output<Volume>(Host.Solve(new VectorVolume_Divergence(), Goo(Lattice(Rotation)))), 0.5, -1, 0.5), 4);
    }

    [Fact]
    public void MagnitudeIsTheLengthAtEachVoxel()
    {
        var magnitude = Host.Output<Volume>(Host.Solve(new VectorVolume_Magnitude(), Goo(Lattice(Radial))));
        // |(1, 0.5, 0)| = √1.25.
        Assert.Equal(Math.Sqrt(1.25), At(magnitude, 1, 0.5, 0), 4);
    }

    // Either filter keeps a linear field where its reach stays inside the samples; Re-unitise gives unit vectors.
    [Theory]
    [InlineData("Mean", false)]
    [InlineData("Gaussian", true)]
    public void SmoothFiltersTheVectors(string mode, bool reunitise)
    {
        var component = new VectorVolume_Smooth();
        // The mode is picked from the component's menu before solving.
        Host.Click(component, mode);
        // n = 8 at 0.5 spacing spans [−4, 4], which keeps the filter's reach around (1, 0.5, 0)
        // inside the samples.
        Host.Solve(component, Goo(Lattice(Rotation, 0.5, 8)), 1, 1, reunitise);
        var inside = At(Host.Output<VectorVolume>(component), 1, 0.5, 0);
        // The rotation at (1, 0.5, 0) is (−0.5, 1, 0), with length √1.25.
        if (reunitise) AssertVector(-0.5 / Math.Sqrt(1.25), 1 / Math.Sqrt(1.25), 0, inside);
        else AssertVector(-0.5, 1, 0, inside);
    }

    [Fact]
    public void PreviewSendsOneArrowPerSampleToTheDisplay()
    {
        var section = new Rectangle3d(Plane.WorldXY, new Interval(-2, 2), new Interval(-2, 2));
        var component = Host.Solve(new VectorVolume_Preview(), Goo(Lattice(Rotation)), section, 4, 0.5);
        // The display records each call by name and arguments, so the arrows are read back from
        // the DrawArrow calls.
        var display = new DisplayPipeline();
        component.DrawViewportWires(Host.PreviewArgs(display));

        var arrows = display.Calls.Where(c => c.Name == "DrawArrow").Select(c => (Line)c.Arguments[0]).ToList();
        // 16 arrows are a 4 by 4 set of samples over the section.
        Assert.Equal(16, arrows.Count);
        foreach (var arrow in arrows)
        {
            // Each arrow must run from its sample to the sample plus the rotation scaled by the
            // 0.5 input.
            var expected = Rotation(arrow.From) * 0.5;
            Assert.Equal(0, (arrow.To - arrow.From - expected).Length, 3);
        }
        // Arrow tips have to fit the clipping box, or the viewport could cut them off.
        var box = component.ClippingBox;
        Assert.All(arrows, a => Assert.InRange(a.To.X, box.Min.X, box.Max.X));
    }

    [Fact]
    public void VectorVolumeParameterCarriesTheVolume()
    {
        var v = Lattice(Radial, n: 1);
        var param = new VectorVolumeParam();
        param.AddVolatileData(new GH_Path(0), 0, v);
        var goo = (VectorVolumeGoo)param.VolatileData.AllData(true).Single();
        Assert.Same(v, goo.Value);
        Assert.Equal($"VectorVolume ({v.ActiveVoxelCount} active voxels)", goo.ToString());
        // The duplicate gets its own registry handle but holds equal vectors.
        var copy = (VectorVolumeGoo)goo.Duplicate();
        Assert.NotEqual(v.RegistryHandle, copy.Value.RegistryHandle);
        Assert.Equal(v.Vectors(), copy.Value.Vectors());
    }

    [Fact]
    public void AdvectMovesALevelSetAlongTheVelocity()
    {
        // A uniform velocity (1, 0, 0) on a 0.1 grid over [-2, 2]³, from its eight corners.
        var corners = new List<Point3d>();
        // Bits 0, 1 and 2 of j choose −2 or 2 on x, y and z; for example, j = 5 gives (2, −2, 2).
        for (int j = 0; j < 8; j++)
            corners.Add(new Point3d((j & 1) * 4 - 2, ((j >> 1) & 1) * 4 - 2, ((j >> 2) & 1) * 4 - 2));
        var velocity = Host.Output<VectorVolume>(Host.Solve(new VectorVolume_FromPoints(),
            corners, corners.Select(_ => new Vector3d(1, 0, 0)).ToList(), 0.1, null, false));

        // The assertions expect the sphere to move 0.5 along +x, so its surface sits at x = 1.5
        // and x = −0.5, with 0.06 of tolerance.
        var component = Host.Solve(new ScalarVolume_Advect(), new VolumeGoo(Sphere(0.1)), Goo(velocity), 0.5);
        var moved = Host.Output<Volume>(component);
        Assert.Equal(0, At(moved, 1.5, 0, 0), 0.06);
        Assert.Equal(0, At(moved, -0.5, 0, 0), 0.06);
        // Negative values lie inside the moved sphere and positive values outside it.
        Assert.True(At(moved, 0.5, 0, 0) < 0);
        Assert.True(At(moved, -1, 0, 0) > 0);
        // The sphere and the velocity share the 0.1 voxel size, so no Remark is raised.
        Assert.Empty(Host.Messages(component, GH_RuntimeMessageLevel.Remark));

        // A 0.5-voxel velocity against the 0.1 sphere raises one mismatch Remark.
        Host.Solve(component, new VolumeGoo(Sphere(0.1)), Goo(Lattice(_ => new Vector3d(1, 0, 0), 0.5, 4)), 0.5);
        Assert.Single(Host.Messages(component, GH_RuntimeMessageLevel.Remark));
    }
}
