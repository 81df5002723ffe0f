/*
 * Reduces the list of input fields to one with Field.BalancedReduce, using Field.Min as the
 * combining operation, and outputs that field.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Obsaria
{
    public class Field_Min : FieldLISOComponent
    {
        public Field_Min()
          : base("Min", "Min", "Returns the min from a list of fields.", "1. Field") { }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // If TryReadFields fails, the component returns with no output.
            if (!TryReadFields(DA, out var fields)) return;
            var result = Field.BalancedReduce(fields, Field.Min);
            DA.SetData(0, new FieldGoo(result));
        }
        public override Guid ComponentGuid => new Guid("7C50AF58-8A47-48F1-AE9B-AEA8195E6142");
    }
}
