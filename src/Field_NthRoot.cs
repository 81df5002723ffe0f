/*
 * Computes Field.NthRoot of the input field for an integer root read from the extra input, and
 * outputs the result.
 */
using System;
using Grasshopper.Kernel;

namespace Obsaria
{
    public class Field_NthRoot : FieldSISOComponent
    {
        public Field_NthRoot()
          : base("Nth Root", "NthRoot", "Computes the nth root of a field.", "1. Field") { }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterExtraInputParams(GH_InputParamManager pManager)
        {
            // Integer access means only whole roots can be entered; the default 2 gives the square
            // root.
            pManager.AddIntegerParameter("Root", "N", "The root to compute.", GH_ParamAccess.item, 2);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Obsaria.FieldGoo fieldGoo = null;
            int root = 2;
            if (!DA.GetData(0, ref fieldGoo)) return;
            // If either read fails, the solve ends with no output.
            if (!DA.GetData(1, ref root)) return;
            var result = Field.NthRoot(fieldGoo.Value, root);
            DA.SetData(0, new Obsaria.FieldGoo(result));
        }
        public override Guid ComponentGuid => new Guid("F2C87DFE-EF40-44AD-A25D-8169FFEC6849");
    }
}
