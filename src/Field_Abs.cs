/*
 * Wraps Field.Abs as a one-in, one-out component: the input FieldGoo is unwrapped, its field is
 * passed to Field.Abs, and the result is rewrapped as the output.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Obsaria
{
    public class Field_Abs : FieldSISOComponent
    {
        public Field_Abs()
          : base("Abs", "Abs", "Computes the absolute value of a field.", "1. Field") { }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            FieldGoo fieldGoo = null;
            // A missing input ends the solve and leaves the output empty.
            if (!DA.GetData(0, ref fieldGoo)) return;
            var result = Field.Abs(fieldGoo.Value);
            DA.SetData(0, new FieldGoo(result));
        }
        public override Guid ComponentGuid => new Guid("6962ED59-3B93-451C-8FA4-160CA3559EF0");
    }
}
