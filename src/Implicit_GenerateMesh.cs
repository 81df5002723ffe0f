/*
 * Meshes an implicit by rasterising it to a voxel grid and running marching cubes. The voxel size
 * must be positive or the solve errors. Adaptivity is clamped to [0, 1] and smoothing to at least
 * 0, each with a warning. The meshing region is the world-aligned bounds of an optional usable
 * box, otherwise the implicit's own bounds. The result is passed through Utilities.CleanMesh
 * before output.
 */
using System;
using Grasshopper.Kernel;
using Rhino.Geometry;
using static Obsaria.Extensions;

namespace Obsaria
{
    public class Implicit_GenerateMesh : ObsariaComponent
    {
        public Implicit_GenerateMesh()
            :base("Mesh From Implicit", "MeshFromImplicit","Generates a mesh from an implicit.", "Obsaria", "2. Implicit")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.quarternary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new ImplicitGeometryParam(), "Implicit", "I", "The input implicit.", GH_ParamAccess.item);
            pManager.AddNumberParameter("MinFeatureSize", "MF", "Minimum feature size — the voxel size of the grid the implicit is rasterised to before meshing. Smaller resolves finer detail at higher cost.", GH_ParamAccess.item, 1.0);
            pManager.AddBoxParameter("BoundingBox", "B", "Optional bounding box that defines the meshing region. If omitted, the implicit geometry's own bounding box is used.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Adaptivity", "AD", "Triangle density trade-off [0, 1]: 0 = uniform, higher = simpler in flat regions. Values above ~0.3 produce a mix of triangles and quads.", GH_ParamAccess.item, 0.0);
            pManager.AddIntegerParameter("Smoothing", "S", "Number of mean-curvature smoothing passes applied to the surface before meshing (0 = none). Higher values round the surface and soften sharp creases, with slight shrinkage; strength per pass scales with MinFeatureSize.", GH_ParamAccess.item, 0);
            // Inputs 2–4 (box, adaptivity, smoothing) are optional; the implicit and
            // MinFeatureSize are required.
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "M", "The output mesh.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            ImplicitGeometryGoo? implicitGoo = null;
            double minFeatureSize = 1.0;
            if (!DA.GetData(0, ref implicitGoo)) return;
            // Zero or negative voxel sizes are rejected outright rather than clamped.
            if (!DA.GetData(1, ref minFeatureSize)) return;
            if (minFeatureSize <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Min feature size must be > 0.");
                return;
            }
            var geometry = implicitGoo!.Value;

            double adaptivity = 0.0;
            DA.GetData(3, ref adaptivity);
            // Out-of-range values are clamped, not rejected: 1.4 becomes 1.0 and -0.2 becomes 0.0.
            if (adaptivity < 0.0 || adaptivity > 1.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Adaptivity must be in [0, 1]; clamping {adaptivity:F2}.");
                adaptivity = Math.Max(0.0, Math.Min(1.0, adaptivity));
            }

            int smoothing = 0;
            DA.GetData(4, ref smoothing);
            // Negative pass counts are clamped to 0, which means no smoothing.
            if (smoothing < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Smoothing passes must be >= 0; clamping {smoothing} to 0.");
                smoothing = 0;
            }

            Rhino.Geometry.Mesh result;
            var box = Box.Unset;
            // A box counts only if data arrived and BoxInput.IsUsable accepts it.
            bool hasBox = DA.GetData(2, ref box) && BoxInput.IsUsable(box);
            // Warns only when something is wired but unusable; an unwired box falls back to the
            // implicit's own bounds silently.
            if (!hasBox && Params.Input[2].SourceCount > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Bounding Box input is null, invalid, or degenerate (linear/planar) — meshing the implicit's own bounds instead.");
            if (hasBox)
            {
                // Uses the box's world-aligned bounding box, so a rotated box contributes its
                // enclosing axis-aligned extent rather than its own orientation.
                var region = box.BoundingBox.ToRegion();
                // Voxel size and adaptivity are narrowed to float for the meshing call.
                result = geometry.GenerateMesh(in region, (float)minFeatureSize, MeshAlgorithm.MarchingCubes, (float)adaptivity, smoothing);
            }
            else
            {
                result = geometry.GenerateMesh((float)minFeatureSize, MeshAlgorithm.MarchingCubes, (float)adaptivity, smoothing);
            }
            // Cleaning is applied to the generated mesh in both branches before it is output.
            Utilities.CleanMesh(result);

            DA.SetData(0, result);
        }

        public override Guid ComponentGuid => new Guid("9495EE26-5A4D-43EC-B6F2-1907C5CD10CA");
    }
}
