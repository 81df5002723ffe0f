/*
 * A source component with no inputs: it outputs Field.X() wrapped in a FieldGoo, the field its
 * description calls the X coordinate.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

namespace Obsaria
{
    public class Field_X : ObsariaComponent
    {
        public Field_X()
          : base("X", "X", "Creates a field representing the X coordinate.", "Obsaria", "1. Field") { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Registers no inputs, so the output never depends on upstream data.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager) { }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new FieldParam(), "Field", "F", "The X coordinate field.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var field = Field.X();
            DA.SetData(0, new FieldGoo(field));
        }
        /// <summary>
        /// The GUID identifies this component in saved definitions, so it must stay unchanged.
        /// </summary>
        public override Guid ComponentGuid => new Guid("BD626B65-1907-4825-A8F0-FF88E524A24F");
    }
}
