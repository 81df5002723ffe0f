/*
 * Blends the first implicit toward the second, with a blend factor and a bulge that each arrive as
 * Field inputs. SolveInstance reads all four inputs and stops without output if any is missing. It
 * then picks the 2D or 3D geometry type of the first input and builds a new geometry of that type
 * from it. Blend is applied to that new geometry with the second implicit and the two Field
 * values, and the result goes through PreviewGoo to output 0.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System;

namespace Obsaria
{
    public class Implicit_Blend : ImplicitTISOComponent
    {
        public Implicit_Blend()
          : base("Blend", "Blend",
              "Pairwise blend between two implicit geometries — linear morph with a sine-modulated bulge term.  Both the blend factor T and the bulge can vary in space (Field-valued).",
              "2. Implicit")
        {
        }


        public override GH_Exposure Exposure => GH_Exposure.quarternary;


        protected override void RegisterExtraInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // These two are read at indices 2 and 3 in SolveInstance, after the two implicits at 0
            // and 1.
            pManager.AddParameter(new FieldParam(), "Blend Factor", "T", "Linear-interpolation factor.  0 = fully I1, 1 = fully I2, 0.5 = halfway.  Clamped to [0, 1] internally.  Can be Field-valued (spatially-varying).", GH_ParamAccess.item);
            pManager.AddParameter(new FieldParam(), "Bulge", "Bg", "Outward bulge amount at the midpoint (T = 0.5).  Positive = belly, negative = waist, 0 = plain linear morph.  Can be Field-valued.", GH_ParamAccess.item);
        }


        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IImplicitGeometry tempGeom = null;
            IImplicitGeometry tempSet = null;

            FieldGoo tempFieldGoo1 = null;
            FieldGoo tempFieldGoo2 = null;

            if (!DA.GetData(0, ref tempGeom))
            { return; }

            if (!DA.GetData(1, ref tempSet))
            { return; }

            if (!DA.GetData(2, ref tempFieldGoo1))
            { return; }

            if (!DA.GetData(3, ref tempFieldGoo2))
            { return; }

            // The 2D type is tested before the general type; an input that matches neither leaves
            // the output unset.
            if (tempGeom is ImplicitGeometry2D)
            {
                var tempGeometry = new ImplicitGeometry2D(tempGeom as ImplicitGeometry2D);

                tempGeometry.Blend(tempSet, tempFieldGoo1.Value, tempFieldGoo2.Value);

                DA.SetData(0, PreviewGoo(tempGeometry));

                return;
            }
            else if (tempGeom is ImplicitGeometry)
            {
                var tempGeometry = new ImplicitGeometry(tempGeom as ImplicitGeometry);

                tempGeometry.Blend(tempSet, tempFieldGoo1.Value, tempFieldGoo2.Value);

                DA.SetData(0, PreviewGoo(tempGeometry));
            }
        }


        public override Guid ComponentGuid =>
            new Guid("4B9F1D73-9E44-4748-A1BF-82374C234687");
    }
}
