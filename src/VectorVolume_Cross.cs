/*
 * Grasshopper component for the per-voxel cross product. It reads A and B and stops with a warning
 * if either is missing or invalid. It posts any VoxelMatch.Mismatch text as a Remark, then outputs
 * A's Cross of B in a new VectorVolumeGoo.
 */
using Grasshopper.Kernel;
using System;

namespace Obsaria
{
    /// <summary>
    /// Per-voxel cross product of two vector volumes.
    /// </summary>
    public class VectorVolume_Cross : ObsariaComponent
    {
        public VectorVolume_Cross()
            : base("Cross", "Cross",
                "Per-voxel cross product of two vector volumes (A x B).",
                "Obsaria", "4. Vector Volume")
        { }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter(new VectorVolumeParam(), "Vector Volume A", "A",
                "The first vector volume.", GH_ParamAccess.item);
            pManager.AddParameter(new VectorVolumeParam(), "Vector Volume B", "B",
                "The second vector volume.", GH_ParamAccess.item);
        }
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new VectorVolumeParam(), "Vector Volume", "V",
                "A x B.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            VectorVolumeGoo a = null;
            VectorVolumeGoo b = null;
            if (!DA.GetData(0, ref a)) return;
            // If either input cannot be read, the solve returns silently with the output unset.
            if (!DA.GetData(1, ref b)) return;

            // One warning covers a null goo, a null Value or an invalid volume on either side.
            if (a?.Value == null || !a.Value.IsValid || b?.Value == null || !b.Value.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Missing or invalid vector volume.");
                return;
            }

            // A mismatch is only noted with a Remark and does not stop the cross product.
            string mismatch = VoxelMatch.Mismatch(a.Value, b.Value);
            if (mismatch != null) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, mismatch);

            // Order matters: if Cross computes A x B as described, swapping the A and B wires
            // negates every output vector.
            DA.SetData(0, new VectorVolumeGoo(a.Value.Cross(b.Value)));
        }

        public override Guid ComponentGuid => new Guid("7A5E1D20-100B-4C3B-9E6A-2F1B4D8C100B");
    }
}
