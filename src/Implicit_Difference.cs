/*
 * Subtracts the second implicit from the first, either hard or with a rounded seam when a fillet
 * Field is wired. SolveInstance requires both implicits and uses the optional third input to
 * choose between Difference and RoundDifference. The chosen call is applied to a new geometry
 * built from the first input in its 2D or 3D form, which is then handed to PreviewGoo.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System;

namespace Obsaria
{
    public class Implicit_Difference : ImplicitTISOComponent
    {
        public Implicit_Difference()
          : base("Difference", "Difference",
              "Boolean difference of two Implicits.  Wire an optional Fillet Radius to round the subtracted seam (smooth difference).",
              "2. Implicit")
        {
        }


        public override GH_Exposure Exposure => GH_Exposure.tertiary;


        protected override void RegisterExtraInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter(new FieldParam(), "Fillet Radius", "FR", "Optional fillet radius of the subtracted seam (smooth difference).", GH_ParamAccess.item);
            // Index 2 is the fillet parameter just added; marking it optional lets SolveInstance
            // run without it and fall back to a hard difference.
            pManager[2].Optional = true;
        }


        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IImplicitGeometry tempGeom = null;
            IImplicitGeometry tempSet = null;
            FieldGoo tempFieldGoo = null;

            if (!DA.GetData(0, ref tempGeom))
            { return; }

            if (!DA.GetData(1, ref tempSet))
            { return; }

            // Optional third input — a fillet Field.
            bool rounded = DA.GetData(2, ref tempFieldGoo);

            // The 2D type is checked first; an input of neither type produces no output.
            if (tempGeom is ImplicitGeometry2D)
            {
                var tempGeometry = new ImplicitGeometry2D(tempGeom as ImplicitGeometry2D);

                if (!rounded)
                    tempGeometry.Difference(tempSet);
                else
                    tempGeometry.RoundDifference(tempSet, tempFieldGoo.Value);

                DA.SetData(0, PreviewGoo(tempGeometry));

                return;
            }
            else if (tempGeom is ImplicitGeometry)
            {
                var tempGeometry = new ImplicitGeometry(tempGeom as ImplicitGeometry);

                if (!rounded)
                    tempGeometry.Difference(tempSet);
                else
                    tempGeometry.RoundDifference(tempSet, tempFieldGoo.Value);

                DA.SetData(0, PreviewGoo(tempGeometry));
            }
        }


        public override Guid ComponentGuid =>
            new Guid("B3F9C1B7-E95C-4DBE-98E1-6F314217670B");
    }
}
