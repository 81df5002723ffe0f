/*
 * A source component with no inputs: it outputs Field.Z() wrapped in a FieldGoo, the field its
 * description calls the Z coordinate.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

namespace Obsaria
{
    public class Field_Z : ObsariaComponent
    {
        public Field_Z()
          : base("Z", "Z", "Creates a field representing the Z coordinate.", "Obsaria", "1. Field") { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Registers no inputs, so the output never depends on upstream data.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager) { }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new FieldParam(), "Field", "F", "The Z coordinate field.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var field = Field.Z();
            DA.SetData(0, new FieldGoo(field));
        }
        /// <summary>
        /// The GUID identifies this component in saved definitions, so it must stay unchanged.
        /// </summary>
        public override Guid ComponentGuid => new Guid("FF952C72-6F5E-4C3B-9BC0-C41237D44FCC");
    }
}
