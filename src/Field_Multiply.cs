/*
 * Reduces the list of input fields to one with Field.BalancedReduce, using Field.Multiply as the
 * combining operation, and outputs the product field.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Obsaria
{
    public class Field_Multiply : FieldLISOComponent
    {
        public Field_Multiply()
          : base("Multiply", "Multiply", "Multiplies multiple fields together.", "1. Field") { }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // If TryReadFields fails, the component returns with no output.
            if (!TryReadFields(DA, out var fields)) return;
            var result = Field.BalancedReduce(fields, Field.Multiply);
            DA.SetData(0, new FieldGoo(result));
        }
        public override Guid ComponentGuid => new Guid("1B970917-C966-4AFE-B0EE-15F371D2580A");
    }
}
