/*
 * Builds a regular polygon implicit from a centre, a vertex count and a radius, and sets it on
 * output 0 through PreviewGoo. The inputs are read in registration order, and any missing one ends
 * the solve. They are then passed to ImplicitGeometry2D.Polygon, with the coordinates and radius
 * narrowed to float. ComponentType.Implicit_2D and IsImplicit2D mark it as a 2D primitive.
 */
using System;

using Grasshopper.Kernel;
using Rhino.Geometry;

namespace Obsaria
{
    /// <summary>
    /// Implicit Polygon grasshopper component
    /// </summary>
    public class Implicit_RegularPolygon : ImplicitPrimitiveComponent
    {
        public Implicit_RegularPolygon()
          : base("Regular Polygon", "RegPolygon",
              "Creates a polygon implicit with the provided number of vertices and radius.",
              "2. Implicit",
              ComponentType.Implicit_2D)
        { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override bool IsImplicit2D => true;

        protected override void RegisterExtraInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Centre", "C", "The centre.", GH_ParamAccess.item, new Point3d(0, 0, 0));
            // With the defaults, the shape is a five-sided polygon of radius 1 centred at the
            // origin.
            pManager.AddIntegerParameter("Vertices", "V", "The number of vertices.", GH_ParamAccess.item, 5);
            pManager.AddNumberParameter("Radius", "R", "The radius.", GH_ParamAccess.item, 1.0);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Point3d center = new Point3d(0, 0, 0);
            int num_vertices = 5;
            double radius = 1.0;

            if (!DA.GetData(0, ref center))
                return;
            if (!DA.GetData(1, ref num_vertices))
                return;
            if (!DA.GetData(2, ref radius))
                return;

            // Create the implicit polygon
            var poly = ImplicitGeometry2D.Polygon(
                new Vector3((float)center.X, (float)center.Y, (float)center.Z),
                num_vertices,
                (float)radius
            );

            DA.SetData(0, PreviewGoo(poly));
        }

        public override Guid ComponentGuid => new Guid("33024AF4-6E06-4B2D-B0C1-FAA82E35F771");
    }
}
