/*
 * Grasshopper component that reads one vector volume. If the volume is missing or invalid, it
 * warns and stops; otherwise it outputs the result of the volume's Absolute method wrapped in a
 * new VectorVolumeGoo.
 */
using Grasshopper.Kernel;
using System;

namespace Obsaria
{
    /// <summary>
    /// Absolute value of a vector volume (component-wise |v|).
    /// </summary>
    public class VectorVolume_Absolute : ObsariaComponent
    {
        public VectorVolume_Absolute()
            : base("Absolute", "Abs",
                "Component-wise absolute value of every vector.",
                "Obsaria", "4. Vector Volume")
        { }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter(new VectorVolumeParam(), "Vector Volume", "V",
                "The input vector volume.", GH_ParamAccess.item);
        }
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new VectorVolumeParam(), "Vector Volume", "V",
                "The component-wise absolute vector volume.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            VectorVolumeGoo goo = null;
            if (!DA.GetData(0, ref goo)) return;

            // The null-conditional check handles both a null goo and a goo with no Value before
            // IsValid is called, so neither case throws here.
            if (goo?.Value == null || !goo.Value.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Missing or invalid vector volume.");
                return;
            }

            // The output is always a new VectorVolumeGoo around the value that Absolute returns.
            DA.SetData(0, new VectorVolumeGoo(goo.Value.Absolute()));
        }

        public override Guid ComponentGuid => new Guid("7A5E1D20-100D-4C3B-9E6A-2F1B4D8C100D");
    }
}
