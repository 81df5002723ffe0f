/*
 * Builds a 2D ring implicit from a centre plus an inner and an outer radius, and sets it on output
 * 0 through PreviewGoo. The three inputs are read in order, and any missing one ends the solve;
 * they are then cast to float and handed to ImplicitGeometry2D.Ring. ComponentType.Implicit_2D and
 * IsImplicit2D mark it as a 2D primitive.
 */
using System;

using Grasshopper.Kernel;
using Rhino.Geometry;

namespace Obsaria
{
    /// <summary>
    /// Implicit Ring grasshopper component
    /// </summary>
    public class Implicit_Ring : ImplicitPrimitiveComponent
    {
        public Implicit_Ring()
          : base("Ring", "Ring",
              "Creates a 2D ring Implicit.",
              "2. Implicit",
              ComponentType.Implicit_2D)
        { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override bool IsImplicit2D => true;

        protected override void RegisterExtraInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Centre", "C", "The centre point.", GH_ParamAccess.item, new Point3d(0, 0, 0));
            pManager.AddNumberParameter("Inner Radius", "R-", "The inner radius.", GH_ParamAccess.item, 0.5);
            // The defaults make a band around the origin from radius 0.5 to radius 1, so it is 0.5
            // wide.
            pManager.AddNumberParameter("Outer Radius", "R+", "The outer radius.", GH_ParamAccess.item, 1.0);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Point3d center = new Point3d(0, 0, 0);
            double r_i = 0.5;
            double r_o = 1.0;

            if (!DA.GetData(0, ref center))
                return;
            if (!DA.GetData(1, ref r_i))
                return;
            if (!DA.GetData(2, ref r_o))
                return;

            // Create the implicit ring
            var ring = ImplicitGeometry2D.Ring(
                new Vector3((float)center.X, (float)center.Y, (float)center.Z),
                (float)r_i,
                (float)r_o
            );

            DA.SetData(0, PreviewGoo(ring));
        }

        public override Guid ComponentGuid => new Guid("678A054E-3800-407F-960F-F70282A8E644");
    }
}
