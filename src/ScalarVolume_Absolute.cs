/*
 * A component that takes one scalar volume and outputs Volume.Abs of it, wrapped in a new
 * VolumeGoo. A missing or null input gives a warning and leaves the output unset.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;

namespace Obsaria
{
    public class ScalarVolume_Absolute : ObsariaComponent
    {
        public ScalarVolume_Absolute() : base("Absolute", "Absolute", "Per-voxel absolute value of a scalar volume.", "Obsaria", "3. Scalar Volume") { }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new VolumeParam(), "Scalar Volume", "S", "The scalar volume to operate on.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new VolumeParam(), "Scalar Volume", "S", "The result scalar volume.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Volume s = null;

            // Both a failed read and a null volume end up here; the output slot then gets no data
            // for this iteration.
            if (!DA.GetData(0, ref s) || s == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Missing or invalid input.");
                return;
            }

            DA.SetData(0, new VolumeGoo(Volume.Abs(s)));
        }

        public override Guid ComponentGuid => new Guid("7A5E1D20-1010-4C3B-9E6A-2F1B4D8C1010");
    }
}
