/*
 * Offsets a 2D or 3D implicit by a Field-valued amount. The geometry and the offset are both
 * required inputs. A new geometry is built from the input and Offset is applied to it. The result
 * is then previewed on output 0.
 */
using Grasshopper.Kernel;
using System;

namespace Obsaria
{
    public class Implicit_Offset : ImplicitSISOComponent
    {
        public Implicit_Offset()
            : base("Offset", "Offset",
                   "Offsets an implicit.",
                   "2. Implicit")
        { }

        public override GH_Exposure Exposure => GH_Exposure.quarternary;

        /// <summary>
        /// This input lands at index 1, after the geometry input that SolveInstance reads at index
        /// 0.
        /// </summary>
        protected override void RegisterExtraInputParams(GH_InputParamManager pManager) =>
            pManager.AddParameter(new FieldParam(), "Offset", "O", "The offset value.", GH_ParamAccess.item);

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IImplicitGeometry geometry = null;
            FieldGoo offset = null;

            if (!DA.GetData(0, ref geometry)) return;
            if (!DA.GetData(1, ref offset)) return;

            // The type test picks the matching constructor; geometry of any other type produces no
            // output.
            if (geometry is ImplicitGeometry2D)
            {
                var modified = new ImplicitGeometry2D(geometry as ImplicitGeometry2D);
                modified.Offset(offset.Value);
                DA.SetData(0, PreviewGoo(modified));
            }
            else if (geometry is ImplicitGeometry)
            {
                var modified = new ImplicitGeometry(geometry as ImplicitGeometry);
                modified.Offset(offset.Value);
                DA.SetData(0, PreviewGoo(modified));
            }
        }

        public override Guid ComponentGuid => new Guid("6694F51D-7203-4D96-BCCF-E17F165A708C");
    }
}
