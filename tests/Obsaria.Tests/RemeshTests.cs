/*
 * Two meshes serve as inputs: a UV sphere built here and a unit box mesh from Host.BoxMesh. Each
 * is run through Mesh_RemeshSharp or Mesh_RemeshSmooth with its inputs in slot order. The result
 * is judged by geometry alone: every topology edge length, where the vertices lie, and the Euler
 * count of a closed triangle mesh.
 */
namespace Obsaria.Tests;

/// <summary>
/// The "5. Remesh" components, run as Grasshopper runs them: the output mesh is measured (edge lengths,
/// ridges, vertex count), then the input checks.
/// </summary>
public class RemeshTests
{
    // A unit UV sphere: poles plus rings of quads, triangles at the poles.
    private static Rhino.Geometry.Mesh Sphere(int rings = 12, int segments = 24)
    {
        // Vertex 0 is the south pole, then rings−1 rings of segments vertices each, then the north
        // pole. With the defaults that is 1 + 11·24 + 1 = 266 vertices and 24·(1 + 10 + 1) = 288
        // faces.
        var mesh = new Rhino.Geometry.Mesh();
        mesh.Vertices.Add(new Point3d(0, 0, -1));
        for (int i = 1; i < rings; i++)
        {
            // Ring i = 0 and i = rings would be the poles, which are added on their own. With 12
            // rings, i = 6 gives phi = 0, the equator.
            double phi = Math.PI * i / rings - Math.PI / 2;
            for (int j = 0; j < segments; j++)
            {
                double theta = 2 * Math.PI * j / segments;
                mesh.Vertices.Add(new Point3d(Math.Cos(phi) * Math.Cos(theta), Math.Cos(phi) * Math.Sin(theta), Math.Sin(phi)));
            }
        }
        mesh.Vertices.Add(new Point3d(0, 0, 1));
        int top = mesh.Vertices.Count - 1;
        // The j % segments wraps the last column onto the first and so closes the seam; with 24
        // segments, V(1, 24) = 1, the same vertex as V(1, 0).
        int V(int ring, int j) => 1 + (ring - 1) * segments + (j % segments);
        for (int j = 0; j < segments; j++)
        {
            // Each bottom triangle walks the shared ring edge opposite to the neighbouring quad,
            // and so do the top triangles, so the sphere's faces are consistently oriented.
            mesh.Faces.AddFace(0, V(1, j + 1), V(1, j));
            for (int i = 1; i < rings - 1; i++)
                mesh.Faces.AddFace(V(i, j), V(i, j + 1), V(i + 1, j + 1), V(i + 1, j));
            mesh.Faces.AddFace(V(rings - 1, j), V(rings - 1, j + 1), top);
        }
        return mesh;
    }

    /// <summary>
    /// Topology edges count each shared edge once, so every edge is measured exactly once.
    /// </summary>
    private static IEnumerable<double> EdgeLengths(Rhino.Geometry.Mesh mesh) =>
        Enumerable.Range(0, mesh.TopologyEdges.Count).Select(i => mesh.TopologyEdges.EdgeLine(i).Length);

    [Fact]
    public void RemeshSharpKeepsTheCubesRidgesWithEdgesWithinMinAndMax()
    {
        // The 0.05 and 0.3 here are the bounds the edge lengths are then checked against.
        var component = Host.Solve(new Mesh_RemeshSharp(), Host.BoxMesh(new Point3d(0, 0, 0), new Point3d(1, 1, 1)), 0.0, 0.05, 0.3, 1.3, 45.0, true, false);
        var mesh = Host.Output<Rhino.Geometry.Mesh>(component);

        Assert.Empty(Host.Messages(component, GH_RuntimeMessageLevel.Error));
        Assert.True(mesh.Faces.Count > 200);
        Assert.All(EdgeLengths(mesh), l => Assert.InRange(l, 0.05, 0.3));
        // Every vertex stays on the cube; the eight corners survive and the ridges carry vertices.
        var points = mesh.Vertices.Select(p => new Point3d(p.X, p.Y, p.Z)).ToList();
        // The largest offset on any axis from the centre (0.5, 0.5, 0.5) being 0.5 means the point
        // lies on the cube's surface.
        Assert.All(points, p => Assert.Equal(0.5, Math.Max(Math.Abs(p.X - 0.5), Math.Max(Math.Abs(p.Y - 0.5), Math.Abs(p.Z - 0.5))), 4));
        Assert.Equal(8, points.Count(p => new[] { p.X, p.Y, p.Z }.All(c => Math.Abs(c) < 1e-5 || Math.Abs(c - 1) < 1e-5)));
        // Exactly two coordinates at 0 or 1 puts a point on a ridge but not at a corner; 36 asks
        // for at least three such vertices on each of the 12 ridges.
        Assert.True(points.Count(p => new[] { p.X, p.Y, p.Z }.Count(c => Math.Abs(c) < 1e-5 || Math.Abs(c - 1) < 1e-5) == 2) >= 12 * 3);
    }

    [Fact]
    public void RemeshSmoothReachesAboutTheTargetVertexCount()
    {
        var component = Host.Solve(new Mesh_RemeshSmooth(), Sphere(), 400, 5, 30, 0.0, 10);
        var mesh = Host.Output<Rhino.Geometry.Mesh>(component);

        Assert.Empty(Host.Messages(component, GH_RuntimeMessageLevel.Error));
        // This is the 400-vertex target within ten percent either way.
        Assert.InRange(mesh.Vertices.Count, 360, 440);
        // A closed genus-0 triangle mesh has V − E + F = 2 and 3F = 2E, so F = 2V − 4; for
        // example, 400 vertices need 796 triangles.
        Assert.Equal(2 * mesh.Vertices.Count - 4, mesh.Faces.TriangleCount); // still a closed sphere
        Assert.All(mesh.Vertices, p => Assert.Equal(1, Math.Sqrt(p.X * p.X + p.Y * p.Y + p.Z * p.Z), 1));
    }

    [Theory]
    [InlineData(true, false, "Input mesh is null or invalid.")]
    [InlineData(true, true, "Min Edge Length must be <= Max Edge Length.")]
    [InlineData(false, false, "Input mesh is null or invalid.")]
    [InlineData(false, true, "Target Vertices must be at least 3.")]
    public void BadInputsShowTheirError(bool sharp, bool cube, string error)
    {
        // An empty Mesh stands for the null-or-invalid case.
        var mesh = cube ? Host.BoxMesh(new Point3d(0, 0, 0), new Point3d(1, 1, 1)) : new Rhino.Geometry.Mesh();
        // Sharp gets a minimum of 0.5 above a maximum of 0.1; Smooth gets a target of 2, below the
        // minimum of 3.
        GH_Component component = sharp
            ? Host.Solve(new Mesh_RemeshSharp(), mesh, 0.0, 0.5, 0.1)
            : Host.Solve(new Mesh_RemeshSmooth(), mesh, 2);
        Assert.Empty(Host.Outputs(component));
        Assert.Equal(new[] { error }, Host.Messages(component, GH_RuntimeMessageLevel.Error));
    }
}
