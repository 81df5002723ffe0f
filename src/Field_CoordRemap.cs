/*
 * A Grasshopper component that takes a field and three more fields and passes those three to Remap
 * as X, Y and Z, in that order. Remap runs on a new Field built from the first input, and the
 * result goes out in a new FieldGoo. All four inputs are single items, and a missing one stops the
 * solve with no output.
 */
using Grasshopper.Kernel;

namespace Obsaria
{
    public class Field_CoordRemap : ObsariaComponent
    {
        public Field_CoordRemap()
            : base(
                "Remap Coordinates",
                "CoordRemap",
                "Remap a field's coordinates based on three other Fields.",
                "Obsaria",
                "1. Field"
            ) { }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // The order of these four registrations fixes the data indices 0 to 3 read in
            // SolveInstance, so reordering them would swap which field plays which role.
            pManager.AddParameter(
                new FieldParam(),
                "Field",
                "F",
                "The input field.",
                GH_ParamAccess.item
            );
            pManager.AddParameter(
                new FieldParam(),
                "X Remap",
                "X",
                "The field to remap the X coordinates.",
                GH_ParamAccess.item
            );
            pManager.AddParameter(
                new FieldParam(),
                "Y Remap",
                "Y",
                "The field to remap the Y coordinates.",
                GH_ParamAccess.item
            );
            pManager.AddParameter(
                new FieldParam(),
                "Z Remap",
                "Z",
                "The field to remap the Z coordinates.",
                GH_ParamAccess.item
            );
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(
                new FieldParam(),
                "Remapped Field",
                "F",
                "The output field.",
                GH_ParamAccess.item
            );
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            FieldGoo fieldGoo = null;
            FieldGoo xRemapGoo = null;
            FieldGoo yRemapGoo = null;
            FieldGoo zRemapGoo = null;

            // A false result from any of these reads ends the solve before Remap is reached, so
            // the output stays empty.
            if (!DA.GetData(0, ref fieldGoo))
                return;

            if (!DA.GetData(1, ref xRemapGoo))
                return;

            if (!DA.GetData(2, ref yRemapGoo))
                return;

            if (!DA.GetData(3, ref zRemapGoo))
                return;

            // Remap runs on a Field constructed from the input's value rather than on
            // fieldGoo.Value itself, and the result gets its own FieldGoo.
            var outputField = new Field(fieldGoo.Value);

            outputField.Remap(xRemapGoo.Value, yRemapGoo.Value, zRemapGoo.Value);

            DA.SetData(0, new FieldGoo(outputField));
        }

        /// <summary>
        /// Grasshopper uses this GUID to identify the component in saved documents, so it must stay
        /// fixed.
        /// </summary>
        public override System.Guid ComponentGuid =>
            new System.Guid("15EFD3E1-A748-4313-A506-DBC1EF9E32AA");
    }
}
