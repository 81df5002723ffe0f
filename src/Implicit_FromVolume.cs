/*
 * Wraps a scalar volume directly in an ImplicitGeometry and outputs it, previewed together with
 * the source volume. Unlike the primitive components, it registers its own single input and
 * output.
 */
using System;
using Grasshopper.Kernel;

namespace Obsaria
{
    public class Implicit_FromVolume : ImplicitComponent
    {
        public Implicit_FromVolume()
            : base(
                  "Implicit From Scalar Volume",
                  "ImplicitFromScalarVol",
                  "Creates a new Implicit Geometry from a volume.",
                  "2. Implicit")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new VolumeParam(), "Scalar Volume", "S", "The input scalar volume.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new ImplicitGeometryParam(), "Implicit", "I", "The output implicit.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            VolumeGoo? volumeGoo = null;
            // Without a volume, the solve returns silently.
            if (!DA.GetData(0, ref volumeGoo))
                return;

            ImplicitGeometry implicitGeometry = new ImplicitGeometry(volumeGoo.Value);
            // The source volume is passed along with the implicit, so the preview can draw both.
            DA.SetData(0, PreviewGoo(implicitGeometry, volumeGoo.Value));
        }

        /// <summary>
        /// Fixed identifier Grasshopper uses to match saved definitions to this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("56E254F0-07D8-427E-BAA1-69934A0BF648");
    }
}
