/*
 * Grasshopper component that reads one vector volume. If the volume is missing or invalid, it
 * warns and stops; otherwise it outputs the vector volume returned by its Curl method in a new
 * VectorVolumeGoo.
 */
using Grasshopper.Kernel;
using System;

namespace Obsaria
{
    /// <summary>
    /// Curl of a vector field (per voxel).
    /// </summary>
    public class VectorVolume_Curl : ObsariaComponent
    {
        public VectorVolume_Curl()
            : base("Curl", "Curl",
                "Per-voxel curl (local rotation) of a vector field.",
                "Obsaria", "4. Vector Volume")
        { }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter(new VectorVolumeParam(), "Vector Volume", "V",
                "The input vector volume.", GH_ParamAccess.item);
        }
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new VectorVolumeParam(), "Vector Volume", "V",
                "The curl vector field.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            VectorVolumeGoo goo = null;
            if (!DA.GetData(0, ref goo)) return;

            // Checking Value for null before IsValid stops a null or empty goo from throwing; such
            // input gets a warning instead.
            if (goo?.Value == null || !goo.Value.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Missing or invalid vector volume.");
                return;
            }

            // Input and output both use VectorVolumeParam, so the result can feed any vector
            // volume input, including Curl or Divergence.
            DA.SetData(0, new VectorVolumeGoo(goo.Value.Curl()));
        }

        public override Guid ComponentGuid => new Guid("7A5E1D20-1017-4C3B-9E6A-2F1B4D8C1017");
    }
}
