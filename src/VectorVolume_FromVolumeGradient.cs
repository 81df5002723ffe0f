/*
 * Turns a scalar volume into a vector volume holding its gradient, via
 * VectorVolume.FromScalarGradient, with no settings beyond the volume itself.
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
    public class VectorVolume_FromVolumeGradient : Obsaria.ObsariaComponent
    {
        public override Grasshopper.Kernel.GH_Exposure Exposure => GH_Exposure.primary;

        public VectorVolume_FromVolumeGradient()
          : base("Vector Volume From Volume Gradient", "VectorVolFromVolGrad", "Builds a vector volume from the gradient of a scalar volume.", "Obsaria", "4. Vector Volume")
        {
        }

        protected override void RegisterInputParams(
          GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter((IGH_Param)new VolumeParam(), "Scalar Volume", "S", "The scalar volume whose gradient is taken.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(
          GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter((IGH_Param)new VectorVolumeParam(), "Vector Volume", "V", "The gradient vector volume.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Volume volume = (Volume)null;
            // The input is read straight as a Volume rather than through its goo wrapper, and a
            // missing or null value ends the solve silently.
            if (!DA.GetData<Volume>(0, ref volume) || volume == null)
                return;
            DA.SetData(0, (object)new VectorVolumeGoo(VectorVolume.FromScalarGradient(volume)));
        }

        /// <summary>
        /// Keep this GUID fixed; saved definitions find the component by it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("7A5E1D20-1019-4C3B-9E6A-2F1B4D8C1019");
    }
}
