/*
 * Combines every field on the list input into one by handing the list to Field.BalancedReduce with
 * Field.Add as the combining operation, then outputs the sum.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Obsaria
{
    public class Field_Add : FieldLISOComponent
    {
        public Field_Add()
          : base("Add", "Add", "Adds two or more fields together.", "1. Field") { }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // TryReadFields supplies the list; if it fails, nothing is output.
            if (!TryReadFields(DA, out var fields)) return;
            var result = Field.BalancedReduce(fields, Field.Add);
            DA.SetData(0, new FieldGoo(result));
        }
        public override Guid ComponentGuid => new Guid("A30AF3A3-4E4C-4AB5-8216-DD1BAACB6286");
    }
}
