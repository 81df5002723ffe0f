/*
 * A source component with no inputs: it outputs Field.Y() wrapped in a FieldGoo, the field its
 * description calls the Y coordinate.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

namespace Obsaria
{
    public class Field_Y : ObsariaComponent
    {
        public Field_Y()
          : base("Y", "Y", "Creates a field representing the Y coordinate.", "Obsaria", "1. Field") { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Registers no inputs, so the output never depends on upstream data.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager) { }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new FieldParam(), "Field", "F", "The Y coordinate field.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var field = Field.Y();
            DA.SetData(0, new FieldGoo(field));
        }
        /// <summary>
        /// The GUID identifies this component in saved definitions, so it must stay unchanged.
        /// </summary>
        public override Guid ComponentGuid => new Guid("0FF0B2C7-9C6D-48EC-8DED-5F68C0C9A9C8");
    }
}
