/*
 * A component that moves a level-set volume through a velocity vector volume over a time interval
 * and outputs the result of Volume.AdvectLevelSet. The inputs are read in order: volume, velocity,
 * then time, which defaults to 1.0. Grids that do not match only produce a remark, so the solve
 * still runs.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;

namespace Obsaria
{
    public class ScalarVolume_Advect : ObsariaComponent
    {
        public ScalarVolume_Advect() : base("Advect", "Advect", "Advects a level-set volume (an SDF surface) through a vector velocity field.", "Obsaria", "3. Scalar Volume") { }

        public override GH_Exposure Exposure => GH_Exposure.quarternary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new VolumeParam(), "Scalar Volume", "S", "The level-set volume to advect.", GH_ParamAccess.item);
            pManager.AddParameter(new VectorVolumeParam(), "Velocity", "V", "The velocity vector volume.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Time", "T", "Advection time (the interval to advect over).", GH_ParamAccess.item, 1.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new VolumeParam(), "Scalar Volume", "S", "The advected level-set volume.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Volume s = null;
            VectorVolumeGoo v = null;
            double t = 1.0;

            // A missing volume or velocity returns with no message and no output.
            if (!DA.GetData(0, ref s) || s == null) return;
            if (!DA.GetData(1, ref v) || v?.Value == null) return;
            // The result of this read is ignored; when no time arrives, t keeps its initial 1.0.
            DA.GetData(2, ref t);

            // Advecting with a velocity from another volume yields garbage rather than failing, so say it.
            string mismatch = VoxelMatch.Mismatch(s, v.Value);
            // This is a remark rather than a warning or error, so the component does not stop and
            // the advection below still runs.
            if (mismatch != null) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, mismatch);

            // t is narrowed from double to float for the Volume call.
            DA.SetData(0, new VolumeGoo(Volume.AdvectLevelSet(s, v.Value, (float)t)));
        }

        public override Guid ComponentGuid => new Guid("7A5E1D20-1015-4C3B-9E6A-2F1B4D8C1015");
    }
}
