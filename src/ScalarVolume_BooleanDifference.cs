using System;
using Grasshopper.Kernel;

namespace Obsaria
{
    /// <summary>
    /// Takes the region of B away from A; the order of the inputs matters.
    /// </summary>
    public class ScalarVolume_BooleanDifference : VolumeTISOComponent
    {
        public ScalarVolume_BooleanDifference() : base("Difference", "Difference", "Boolean difference of two scalar volumes: volume B is removed from volume A.", "3. Scalar Volume", ComponentType.ScalarVolume) { }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Volume a = null;
            Volume b = null;
            // A failed read ends the solve silently, with no message.
            if (!DA.GetData(0, ref a)) return;
            if (!DA.GetData(1, ref b)) return;

            // Mismatched voxel sizes are not rejected — the boolean still runs, but the
            // result is a resampling of one volume rather than a true combination.
            // We note it and then let it through.
            string voxelMismatch = VoxelMatch.Mismatch(a, b);
            if (voxelMismatch != null)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, voxelMismatch);

            // The grids are only noted above and not checked further, so the operation always runs
            // if both inputs were read.
            Volume result = Volume.Difference(a, b);

            DA.SetData(0, new VolumeGoo(result));
        }

        public override Guid ComponentGuid => new Guid("44FC8D2C-30B6-4E82-B3B5-6ECBA96E8FD1");
    }
}
