/*
 * Grasshopper component that pairs a vector volume with a scalar Volume. It reads both and stops
 * with a warning if the vector volume is missing or invalid or the scalar volume is null.
 * Otherwise it outputs the vector volume's ApplyAmplitude result for that scalar volume in a new
 * VectorVolumeGoo.
 */
using Grasshopper.Kernel;
using System;

namespace Obsaria
{
    /// <summary>
    /// Normalises a vector volume's directions and re-applies magnitudes taken
    /// from a matching scalar volume.
    /// </summary>
    public class VectorVolume_Amplitude : ObsariaComponent
    {
        public VectorVolume_Amplitude()
            : base("Amplitude", "Amplitude",
                "Normalises a vector volume and sets each cell's magnitude from a scalar volume.",
                "Obsaria", "4. Vector Volume")
        { }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter(new VectorVolumeParam(), "Vector Volume", "V",
                "The vector volume to re-scale.", GH_ParamAccess.item);
            pManager.AddParameter(new VolumeParam(), "Amplitude", "A",
                "Scalar volume supplying each cell's magnitude.", GH_ParamAccess.item);
        }
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new VectorVolumeParam(), "Vector Volume", "V",
                "The re-scaled vector volume.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            VectorVolumeGoo goo = null;
            Volume amp = null;
            if (!DA.GetData(0, ref goo)) return;
            // The scalar input is read directly into a Volume, not through a goo wrapper.
            if (!DA.GetData(1, ref amp)) return;

            // Only the vector volume's IsValid is checked; the amplitude volume is only tested for
            // null. Unlike Add and Cross, no VoxelMatch comparison is made here.
            if (goo?.Value == null || !goo.Value.IsValid || amp == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Missing or invalid vector volume.");
                return;
            }

            DA.SetData(0, new VectorVolumeGoo(goo.Value.ApplyAmplitude(amp)));
        }

        public override Guid ComponentGuid => new Guid("7A5E1D20-1002-4C3B-9E6A-2F1B4D8C1002");
    }
}
