/*
 * Smooths a vector volume with either a mean or a Gaussian filter, chosen from the right-click
 * menu that ModalComponent builds from the Modes array. Width and iterations are clamped to at
 * least 1. They are then passed, with the re-unitise flag, to the chosen filter on the input
 * volume.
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
    public class VectorVolume_Smooth : Obsaria.ModalComponent
    {
        /// <summary>
        /// These entries must match the Mean and Gaussian constants in spelling, because the solve
        /// compares ModeName against them as strings.
        /// </summary>
        private static readonly string[] Modes = new string[2]
        {
      "Mean",
      "Gaussian"
        };
        private const string Mean = "Mean";
        private const string Gaussian = "Gaussian";

        public override Grasshopper.Kernel.GH_Exposure Exposure => GH_Exposure.tertiary;

        public VectorVolume_Smooth()
          : base("Smooth", "Smooth", "Smooths a vector volume. Choose Mean or Gaussian from the right-click menu.", "Obsaria", "4. Vector Volume", VectorVolume_Smooth.Modes)
        {
        }

        protected override void RegisterInputParams(
          GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter((IGH_Param)new VectorVolumeParam(), "Vector Volume", "V", "The vector volume to smooth.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Width", "W", "Filter width in voxels.", GH_ParamAccess.item, 1);
            pManager.AddIntegerParameter("Iterations", "I", "Number of smoothing passes.", GH_ParamAccess.item, 1);
            pManager.AddBooleanParameter("Re-unitise", "U", "Re-normalise vectors to unit length after smoothing.", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(
          GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter((IGH_Param)new VectorVolumeParam(), "Vector Volume", "V", "The smoothed vector volume.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            VectorVolumeGoo input = (VectorVolumeGoo)null;
            int width = 1;
            int iterations = 1;
            bool renorm = false;
            
            // Only the volume input is required; width, iterations and the flag keep their
            // defaults of 1, 1 and false if their reads yield nothing.
            if (!DA.GetData<VectorVolumeGoo>(0, ref input))
                return;
            DA.GetData<int>(1, ref width);
            DA.GetData<int>(2, ref iterations);
            DA.GetData<bool>(3, ref renorm);
            if ((input != null ? input.Value : (VectorVolume)null) == null || !input.Value.IsValid)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Missing or invalid vector volume.");
            }
            else
            {
                // Zero or negative values become 1, so a width of 0 with 3 iterations still runs
                // three passes at width 1.
                width = Math.Max(1, width);
                iterations = Math.Max(1, iterations);
                // Any mode name other than Gaussian, including an unrecognised one, falls through
                // to the mean filter.
                VectorVolume vectorVolume = ModeName == Gaussian ? input.Value.GaussianFilter(width, iterations, renorm) : input.Value.MeanFilter(width, iterations, renorm);
                DA.SetData(0, (object)new VectorVolumeGoo(vectorVolume));
            }
        }

        public override Guid ComponentGuid => new Guid("7A5E1D20-1006-4C3B-9E6A-2F1B4D8C1006");
    }
}
