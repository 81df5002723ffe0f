/*
 * Grasshopper component that adds two vector volumes. It reads A and B and stops with a warning if
 * either is missing or invalid. It reports any grid mismatch from VoxelMatch.Mismatch as a Remark,
 * then outputs A's Add of B in a new VectorVolumeGoo.
 */
using Grasshopper.Kernel;
using System;

namespace Obsaria
{
    /// <summary>
    /// Per-voxel vector addition.
    /// </summary>
    public class VectorVolume_Add : ObsariaComponent
    {
        public VectorVolume_Add()
            : base("Add", "Add",
                "Adds two vector volumes (per voxel).",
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
                "A + B.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            VectorVolumeGoo a = null;
            VectorVolumeGoo b = null;
            if (!DA.GetData(0, ref a)) return;
            // If either input cannot be read, the solve returns before any check, leaving the
            // output unset with no message.
            if (!DA.GetData(1, ref b)) return;

            // One warning covers all four failure cases, so it does not say which input caused it.
            if (a?.Value == null || !a.Value.IsValid || b?.Value == null || !b.Value.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Missing or invalid vector volume.");
                return;
            }

            // A grid mismatch is only noted with a Remark and does not stop the addition;
            // how it is resolved depends on Add.
            string mismatch = VoxelMatch.Mismatch(a.Value, b.Value);
            if (mismatch != null) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, mismatch);

            // Add is called on A with B as the argument, so A's Add method decides how the two
            // grids combine.
            DA.SetData(0, new VectorVolumeGoo(a.Value.Add(b.Value)));
        }

        public override Guid ComponentGuid => new Guid("7A5E1D20-1003-4C3B-9E6A-2F1B4D8C1003");
    }
}
