/*
 * Builds a 2D implicit circle from a centre and a radius and sets it on output 0 through
 * PreviewGoo. The constructor passes ComponentType.Implicit_2D and IsImplicit2D returns true,
 * which marks this component as one of the 2D primitives for the base class. The centre's Z is
 * passed through along with X and Y, all narrowed to float.
 */
using System;

using Grasshopper.Kernel;
using Rhino.Geometry;

namespace Obsaria
{
    /// <summary>
    /// Implicit Circle grasshopper component
    /// </summary>
    public class Implicit_Circle : ImplicitPrimitiveComponent
    {
        public Implicit_Circle()
          : base("Circle", "Circle",
              "Creates an Implicit circle.",
              "2. Implicit",
              ComponentType.Implicit_2D)
        { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override bool IsImplicit2D => true;

        protected override void RegisterExtraInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Centre", "C", "The centre.", GH_ParamAccess.item, new Point3d(0, 0, 0));
            pManager.AddNumberParameter("Radius", "R", "The radius.", GH_ParamAccess.item, 1.0);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Point3d center = new Point3d(0, 0, 0);
            // These are only starting values; GetData replaces them with the input, or with its
            // default of the origin and radius 1.
            double radius = 1.0;

            if (!DA.GetData(0, ref center))
                return;
            if (!DA.GetData(1, ref radius)){
                return;
            }

            // Create the implicit circle
            var circle = ImplicitGeometry2D.Circle(
                new Vector3((float)center.X, (float)center.Y, (float)center.Z),
                (float)radius
            );

            DA.SetData(0, PreviewGoo(circle));
        }

        public override Guid ComponentGuid => new Guid("1D94A31F-E323-42E8-B33C-3F295C8C57AB");
    }
}
