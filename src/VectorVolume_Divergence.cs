/*
 * Grasshopper component that reads one vector volume. If the volume is present and valid, it
 * outputs the scalar Volume returned by its Divergence method wrapped in a VolumeGoo; otherwise it
 * warns and stops.
 */
using Grasshopper.Kernel;
using System;

namespace Obsaria
{
    /// <summary>
    /// Divergence of a vector field → scalar Volume.
    /// </summary>
    public class VectorVolume_Divergence : ObsariaComponent
    {
        public VectorVolume_Divergence()
            : base("Divergence", "Divergence",
                "Per-voxel divergence of a vector field, as a scalar volume (source / sink).",
                "Obsaria", "4. Vector Volume")
        { }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter(new VectorVolumeParam(), "Vector Volume", "V",
                "The input vector volume.", GH_ParamAccess.item);
        }
        /// <summary>
        /// Unlike the other vector volume components here, the output is a scalar VolumeParam, so
        /// it connects to scalar volume inputs, not vector ones.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new VolumeParam(), "Scalar Volume", "S",
                "Per-voxel divergence.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            VectorVolumeGoo goo = null;
            if (!DA.GetData(0, ref goo)) return;

            if (goo?.Value == null || !goo.Value.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Missing or invalid vector volume.");
                return;
            }

            // The result is wrapped in VolumeGoo, not VectorVolumeGoo, to match the VolumeParam
            // output registered above.
            DA.SetData(0, new VolumeGoo(goo.Value.Divergence()));
        }

        public override Guid ComponentGuid => new Guid("7A5E1D20-1016-4C3B-9E6A-2F1B4D8C1016");
    }
}
