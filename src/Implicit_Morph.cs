/*
 * Interpolates linearly between two implicits using one scalar factor. SolveInstance reads I1, I2
 * and the factor, then wraps the factor in a constant Field. It builds a new geometry from I1 and
 * applies Morph with I2 to it. I1's runtime type chooses between the 2D and the 3D path.
 */
using Grasshopper.Kernel;
using System;

namespace Obsaria
{
    public class Implicit_Morph : ImplicitTISOComponent
    {
        public Implicit_Morph()
            : base("Morph", "Morph",
                   "Linear morph between two volumes — `(1 − t) · A + t · B` with a scalar morph factor.  For Field-valued (spatially-varying) interpolation or a bulge term, use Blend instead.",
                   "2. Implicit")
        { }

        public override GH_Exposure Exposure => GH_Exposure.quarternary;

        protected override void RegisterExtraInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Morph Factor", "T",
                "Scalar morph factor in [0, 1].  0 = fully I1, 1 = fully I2, 0.5 = halfway.",
                GH_ParamAccess.item, 0.5);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IImplicitGeometry I1 = null;
            IImplicitGeometry I2 = null;
            double morphT = 0.5;

            if (!DA.GetData(0, ref I1)) return;
            if (!DA.GetData(1, ref I2)) return;
            // The factor is not clamped; with t = 0.25 the intended result is 0.75 · I1 + 0.25 ·
            // I2.
            if (!DA.GetData(2, ref morphT)) return;

            // The morph path is Field-based; lift the scalar into a constant.
            IField t = Field.Constant((float)morphT);

            // If I1 is neither a 2D nor a 3D geometry, nothing is written to the output.
            if (I1 is ImplicitGeometry2D)
            {
                var morphed = new ImplicitGeometry2D(I1 as ImplicitGeometry2D);
                morphed.Morph(I2, t);
                DA.SetData(0, PreviewGoo(morphed));
            }
            else if (I1 is ImplicitGeometry)
            {
                var morphed = new ImplicitGeometry(I1 as ImplicitGeometry);
                morphed.Morph(I2, t);
                DA.SetData(0, PreviewGoo(morphed));
            }
        }

        public override Guid ComponentGuid => new Guid("6327B244-92A0-4656-83F6-3168FF71F484");
    }
}
