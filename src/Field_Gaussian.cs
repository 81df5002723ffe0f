/*
 * Applies Field.Gaussian to the input field, with amplitude, peak position and width read from
 * three number inputs that RegisterExtraInputParams registers after the field, at indices 1 to 3.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

namespace Obsaria
{
    public class Field_Gaussian : FieldSISOComponent
    {
        public Field_Gaussian()
          : base("Gaussian", "Gaussian", "Applies a Gaussian function to the field.", "1. Field") { }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterExtraInputParams(GH_InputParamManager pManager)
        {
            // Registration order fixes the indices SolveInstance reads: Amplitude at 1, Position
            // at 2, Width at 3.
            pManager.AddNumberParameter("Amplitude", "A", "The amplitude of the Gaussian function.", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Position", "Pos", "The position of the Gaussian peak.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Width", "W", "The width of the Gaussian function.", GH_ParamAccess.item, 1.0);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            FieldGoo fieldGoo = null;
            double amplitude = 1.0;
            double position = 0.0;
            double width = 1.0;

            if (!DA.GetData(0, ref fieldGoo)) return;
            if (!DA.GetData(1, ref amplitude)) return;
            if (!DA.GetData(2, ref position)) return;
            // Any failed read stops the solve, so all four values must be present.
            if (!DA.GetData(3, ref width)) return;

            // The doubles are narrowed to float before reaching Field.Gaussian.
            var result = Field.Gaussian(fieldGoo.Value, (float)amplitude, (float)position, (float)width);
            DA.SetData(0, new FieldGoo(result));
        }
        public override Guid ComponentGuid => new Guid("642879CF-D6BE-492D-9D52-9B4C4320B7F1");
    }
}
