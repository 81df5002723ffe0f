/*
 * Divides the field on input 0 by the field on input 1 with Field.Divide and outputs the quotient
 * as a new field.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Obsaria
{
    public class Field_Divide : FieldTISOComponent
    {
        public Field_Divide()
          : base("Divide", "Divide", "Divides one field by another.", "1. Field") { }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            FieldGoo fieldGooA = null;
            FieldGoo fieldGooB = null;
            if (!DA.GetData(0, ref fieldGooA)) return;
            // Both fields are required; if either read fails, the output stays empty.
            if (!DA.GetData(1, ref fieldGooB)) return;
            // Order matters here: A is the dividend and B the divisor.
            var result = Field.Divide(fieldGooA.Value, fieldGooB.Value);
            DA.SetData(0, new FieldGoo(result));
        }
        public override Guid ComponentGuid => new Guid("FDBC6EB9-F0E8-43AB-BBE1-94D9C2803F1F");
    }
}
