/*
 * Builds an implicit box from two corner points and sets it on output 0. SolveInstance reads the
 * two corner inputs in order, narrows each coordinate to float, builds the box with
 * ImplicitGeometry.BoxMinMax and wraps the result with PreviewGoo.
 */
using System;

using Grasshopper.Kernel;
using Rhino.Geometry;

namespace Obsaria
{
    /// <summary>
    /// Implicit Box grasshopper component
    /// </summary>
    public class Implicit_Box : ImplicitPrimitiveComponent
    {
        public Implicit_Box()
          : base("Box", "Box",
              "Creates an Implicit box.",
              "2. Implicit")
        { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterExtraInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Read as input 0 in SolveInstance; with both defaults the box spans from the origin
            // to (10, 10, 10).
            pManager.AddPointParameter("Min corner", "M-", "The lower corner.", GH_ParamAccess.item, new Point3d(0, 0, 0));
            pManager.AddPointParameter("Max corner", "M+", "The upper corner.", GH_ParamAccess.item, new Point3d(10, 10, 10));
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Point3d min = new Point3d(0, 0, 0);
            Point3d max = new Point3d(10, 10, 10);

            // If either corner has no data, the method returns and output 0 is left unset.
            if (!DA.GetData(0, ref min))
                return;
            if (!DA.GetData(1, ref max))
                return;

            // Create the implicit box
            var box = ImplicitGeometry.BoxMinMax(
                new Vector3((float)min.X, (float)min.Y, (float)min.Z),
                new Vector3((float)max.X, (float)max.Y, (float)max.Z)
            );

            DA.SetData(0, PreviewGoo(box));
        }

        /// <summary>
        /// Grasshopper finds this component in saved definitions by this GUID, so it must stay
        /// unchanged.
        /// </summary>
        public override Guid ComponentGuid => new Guid("FAAFA137-CB47-453B-96AC-2E5D6C6E555C");
    }
}
