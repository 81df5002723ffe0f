/*
 * Raises the input field to an integer exponent with Field.Pow, reading the exponent from the
 * extra input added in RegisterExtraInputParams.
 */
using System;
using Grasshopper.Kernel;

namespace Obsaria
{
    public class Field_Pow : FieldSISOComponent
    {
        public Field_Pow()
          : base("Power", "Power", "Raises a field to a power.", "1. Field") { }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterExtraInputParams(GH_InputParamManager pManager)
        {
            // Integer access means fractional exponents can't be entered; the default 2 squares
            // the field.
            pManager.AddIntegerParameter("Power", "Pow", "The exponent.", GH_ParamAccess.item, 2);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Obsaria.FieldGoo fieldGoo = null;
            int power = 2;
            if (!DA.GetData(0, ref fieldGoo)) return;
            // Both values must be read, or nothing is output.
            if (!DA.GetData(1, ref power)) return;
            var result = Field.Pow(fieldGoo.Value, power);
            DA.SetData(0, new Obsaria.FieldGoo(result));
        }
        public override Guid ComponentGuid => new Guid("F21E7699-1833-4C84-A42F-4CCE8869FC78");
    }
}
