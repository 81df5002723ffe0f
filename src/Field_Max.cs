/*
 * Reduces the list of input fields to one with Field.BalancedReduce, using Field.Max as the
 * combining operation, and outputs that field.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Obsaria
{
    public class Field_Max : FieldLISOComponent
    {
        public Field_Max()
          : base("Max", "Max", "Returns the max from a list of fields.", "1. Field") { }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // If TryReadFields fails, the component returns with no output.
            if (!TryReadFields(DA, out var fields)) return;
            var result = Field.BalancedReduce(fields, Field.Max);
            DA.SetData(0, new FieldGoo(result));
        }
        public override Guid ComponentGuid => new Guid("15920B35-744A-45E8-9A06-18C218A8DB99");
    }
}
