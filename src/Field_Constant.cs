/*
 * Grasshopper component that reads one number and outputs the field that Field.Constant builds
 * from it, wrapped as FieldGoo; solving passes through the licensing gate inherited from
 * ObsariaComponent.
 */
using System;

using Rhino.Geometry;

using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

namespace Obsaria
{
    public class Field_Constant : ObsariaComponent
    {
        public Field_Constant()
            : base(
                "Constant",
                "Constant",
                "Creates a field with a constant value.",
                "Obsaria",
                "1. Field")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // The 0.0 default lets the component solve with nothing wired.
            pManager.AddNumberParameter("Value", "V", "The constant value for the field.", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new FieldParam(), "Field", "F", "The constant field.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double value = 0.0;
            // When no value can be read, the output stays empty.
            if (!DA.GetData(0, ref value))
            {
                return;
            }

            // The double is narrowed to float, so values like 0.1 become the nearest float.
            var field = Field.Constant((float)value);

            DA.SetData(0, new FieldGoo(field));
        }

        /// <summary>
        /// Saved definitions identify the component by this GUID, so changing it breaks loading
        /// them.
        /// </summary>
        public override Guid ComponentGuid => new Guid("BB4FCF77-881C-43A5-A003-654449061A8A");
    }
}
