/*
 * Builds a 2D rounded rectangle implicit from min and max corners plus a corner radius, and sets
 * it on output 0 through PreviewGoo. SolveInstance reads the three inputs in order and returns if
 * any is missing. It then narrows them to float and passes them to
 * ImplicitGeometry2D.RoundedRectangle. ComponentType.Implicit_2D and IsImplicit2D mark it as a 2D
 * primitive.
 */
using System;

using Grasshopper.Kernel;
using Rhino.Geometry;

namespace Obsaria
{
    /// <summary>
    /// Implicit Rounded Rectangle grasshopper component
    /// </summary>
    public class Implicit_RoundedRectangle : ImplicitPrimitiveComponent
    {
        public Implicit_RoundedRectangle()
          : base("Rounded Rectangle", "RoundedRectangle",
              "Creates a rounded rectangle Implicit.",
              "2. Implicit",
              ComponentType.Implicit_2D)
        { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override bool IsImplicit2D => true;

        protected override void RegisterExtraInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Min", "M-", "The min corner point.", GH_ParamAccess.item, new Point3d(0, 0, 0));
            pManager.AddPointParameter("Max", "M+", "The max corner point.", GH_ParamAccess.item, new Point3d(1, 1, 1));
            // With the defaults, the corners span from the origin to (1, 1, 1) and each corner is
            // rounded by 0.1.
            pManager.AddNumberParameter("Corner Radius", "R", "The corner radius.", GH_ParamAccess.item, 0.1);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Point3d min = new Point3d(0, 0, 0);
            Point3d max = new Point3d(1, 1, 1);
            double r = 0.1;

            if (!DA.GetData(0, ref min))
                return;
            if (!DA.GetData(1, ref max))
                return;
            if (!DA.GetData(2, ref r))
                return;

            // Create the implicit rounded rectangle
            var rrect = ImplicitGeometry2D.RoundedRectangle(
                new Vector3((float)min.X, (float)min.Y, (float)min.Z),
                new Vector3((float)max.X, (float)max.Y, (float)max.Z),
                (float)r
            );

            DA.SetData(0, PreviewGoo(rrect));
        }

        /// <summary>
        /// This GUID must stay fixed so that saved definitions can find this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("1C5E3B19-0A7E-48C9-A711-EEB6AE05DCB6");
    }
}
