/*
 * A component that rasterises a field into a scalar volume over the world-aligned bounds of a box,
 * at a given voxel size and narrow-band half-width. The inputs are read in order: field, voxel
 * size, box and band. A missing field, voxel size or band returns silently. The box is the only
 * input that is checked for shape, and a bad box reports an error.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;

namespace Obsaria
{
    public class ScalarVolume_CreateFromField : ObsariaComponent
    {
        public ScalarVolume_CreateFromField() : base("Scalar Volume From Field", "ScalarVolFromField", "Rasterises a field to a volume.", "Obsaria", "3. Scalar Volume") { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new FieldParam(), "Field", "F", "The input field.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Voxel Size", "VS", "The voxel size.", GH_ParamAccess.item, 1.0);
            pManager.AddBoxParameter("Bounding Box", "B", "The bounding box.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Bandwidth", "BW", "Narrow-band half-width in voxels: how thick a shell of distance values wraps the surface. Raise it for large offsets, dilation, or heavy smoothing, which need band to grow into. Default 3.", GH_ParamAccess.item, 3.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new VolumeParam(), "Scalar Volume", "S", "The output volume.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            FieldGoo fieldGoo = null;
            double voxelSize = 1.0;
            Rhino.Geometry.Box box = Rhino.Geometry.Box.Unset;
            double band = 3.0;

            // A null FieldGoo or a goo with no value returns before anything else is read.
            if (!DA.GetData(0, ref fieldGoo) || fieldGoo?.Value == null) return;
            if (!DA.GetData(1, ref voxelSize)) return;

            // A degenerate box yields a zero-volume region (min == max), which meshes
            // to nothing downstream. Reject it here; a linear/planar box is not valid input.
            if (!DA.GetData(2, ref box) || !BoxInput.IsUsable(box))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Bounding Box is null, invalid, or degenerate (a linear/planar box with zero extent in some direction) — connect a box with volume.");
                return;
            }

            if (!DA.GetData(3, ref band)) return;

            // Taking the axis-aligned bounding box means a rotated box yields a larger region: a
            // unit cube turned 45° about Z spans about 1.414 in X and Y.
            var bb = box.BoundingBox;
            // The region is built from the min and max corners, converted from Rhino points to
            // Vector3.
            var region = new Region(
                new Vector3(bb.Min.X, bb.Min.Y, bb.Min.Z),
                new Vector3(bb.Max.X, bb.Max.Y, bb.Max.Z));

            // Both voxel size and band are narrowed from double to float for the Volume
            // constructor.
            var result = new Volume(fieldGoo.Value, (float)voxelSize, region, (float)band);

            DA.SetData(0, new VolumeGoo(result));
        }

        public override Guid ComponentGuid => new Guid("7BA8ED2E-99B2-437E-9A85-9A809A0A60BA");
    }
}
