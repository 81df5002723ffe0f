/*
 * Shells a 2D or 3D implicit to a Field-valued thickness. The geometry and the thickness are both
 * required inputs. A new geometry is built from the input and Shell is applied to it. The result
 * is then previewed on output 0.
 */
using Grasshopper.Kernel;
using System;

namespace Obsaria
{
    public class Implicit_Shell : ImplicitSISOComponent
    {
        public Implicit_Shell()
            : base("Shell", "Shell",
                   "Shells the Implicit to the given thickness.",
                   "2. Implicit")
        { }

        public override GH_Exposure Exposure => GH_Exposure.quarternary;

        /// <summary>
        /// This input lands at index 1, after the geometry input that SolveInstance reads at index
        /// 0.
        /// </summary>
        protected override void RegisterExtraInputParams(GH_InputParamManager pManager) =>
            pManager.AddParameter(new FieldParam(), "Thickness", "T", "The shell thickness.", GH_ParamAccess.item);

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IImplicitGeometry geometry = null;
            FieldGoo thickness = null;

            if (!DA.GetData(0, ref geometry)) return;
            if (!DA.GetData(1, ref thickness)) return;

            // The type test picks the matching constructor; geometry of any other type produces no
            // output.
            if (geometry is ImplicitGeometry2D)
            {
                var modified = new ImplicitGeometry2D(geometry as ImplicitGeometry2D);
                modified.Shell(thickness.Value);
                DA.SetData(0, PreviewGoo(modified));
            }
            else if (geometry is ImplicitGeometry)
            {
                var modified = new ImplicitGeometry(geometry as ImplicitGeometry);
                modified.Shell(thickness.Value);
                DA.SetData(0, PreviewGoo(modified));
            }
        }

        public override Guid ComponentGuid => new Guid("C68CB7C3-4F18-4E10-A216-46D82E937E90");
    }
}
