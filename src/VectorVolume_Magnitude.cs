/*
 * Converts a vector volume to a scalar volume holding each voxel's vector length, using the
 * input's Magnitude method. Missing or invalid input gives a warning and no output, and the
 * component has no other settings.
 */
using System;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino;
namespace Obsaria
{
    public class VectorVolume_Magnitude : Obsaria.ObsariaComponent
    {
        public override Grasshopper.Kernel.GH_Exposure Exposure => GH_Exposure.tertiary;

        public VectorVolume_Magnitude()
          : base("Magnitude", "Magnitude", "Per-voxel magnitude of a vector volume, as a scalar volume.", "Obsaria", "4. Vector Volume")
        {
        }

        protected override void RegisterInputParams(
          GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter((IGH_Param)new VectorVolumeParam(), "Vector Volume", "V", "The input vector volume.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(
          GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter((IGH_Param)new VolumeParam(), "Scalar Volume", "S", "Per-voxel magnitude.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            VectorVolumeGoo input = (VectorVolumeGoo)null;
            if (!DA.GetData<VectorVolumeGoo>(0, ref input))
                return;
            // The null test must come before IsValid in this chain; reversing the two would throw
            // on an empty wrapper.
            if ((input != null ? input.Value : (VectorVolume)null) == null || !input.Value.IsValid)
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Missing or invalid vector volume.");
            else
                DA.SetData(0, (object)new VolumeGoo(input.Value.Magnitude()));
        }

        public override Guid ComponentGuid => new Guid("7A5E1D20-1005-4C3B-9E6A-2F1B4D8C1005");
    }
}
