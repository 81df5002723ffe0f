/*
 * Builds a 2D implicit rectangle from min and max corner points and sets it on output 0 through
 * PreviewGoo. ComponentType.Implicit_2D and IsImplicit2D mark it as a 2D primitive. Both corners
 * keep their Z values, which are cast to float along with X and Y.
 */
using System;

using Grasshopper.Kernel;
using Rhino.Geometry;

namespace Obsaria
{
    /// <summary>
    /// Implicit Rect grasshopper component
    /// </summary>
    public class Implicit_Rectangle : ImplicitPrimitiveComponent
    {
        public Implicit_Rectangle()
          : base("Rectangle", "Rectangle",
              "Creates a rectangle implicit.",
              "2. Implicit",
              ComponentType.Implicit_2D)
        { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override bool IsImplicit2D => true;

        protected override void RegisterExtraInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Min", "M-", "The min corner point.", GH_ParamAccess.item, new Point3d(0, 0, 0));
            // The defaults give a unit square from the origin to (1, 1), and the Z of 1 is carried
            // into the max corner.
            pManager.AddPointParameter("Max", "M+", "The max corner point.", GH_ParamAccess.item, new Point3d(1, 1, 1));
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Point3d min = new Point3d(0, 0, 0);
            Point3d max = new Point3d(1, 1, 1);

            // If either input is missing, the solve ends with no output set.
            if (!DA.GetData(0, ref min))
                return;
            if (!DA.GetData(1, ref max))
                return;

            // Create the implicit rectangle
            var rectangle = ImplicitGeometry2D.Rectangle(
                new Vector3((float)min.X, (float)min.Y, (float)min.Z),
                new Vector3((float)max.X, (float)max.Y, (float)max.Z)
            );

            DA.SetData(0, PreviewGoo(rectangle));
        }

        public override Guid ComponentGuid => new Guid("E92446BB-1EDD-403B-979B-3A2F8FAFF8ED");
    }
}
