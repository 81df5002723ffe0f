/*
 * A two-input field component that reads A at index 0 and B at index 1. It stops with no output if
 * either is missing, and otherwise outputs Field.Subtract of the two in a new FieldGoo.
 */
using Grasshopper.Kernel;

namespace Obsaria
{
    public class Field_Subtract : FieldTISOComponent
    {
        public Field_Subtract()
            : base(
                "Subtract",
                "Subtract",
                "Subtracts one field from another.",
                "1. Field"
            ) { }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            FieldGoo a = null;
            FieldGoo b = null;

            if (!DA.GetData(0, ref a))
                return;

            if (!DA.GetData(1, ref b))
                return;

            // Argument order matters here: the result is A minus B.
            var result = Field.Subtract(a.Value, b.Value);

            DA.SetData(0, new FieldGoo(result));
        }

        public override System.Guid ComponentGuid =>
            new System.Guid("CCA7165D-CFED-4E71-B823-97B76E285053");
    }
}
