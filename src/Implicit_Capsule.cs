/*
 * Builds an implicit capsule around a line segment. SolveInstance reads the line and the radius,
 * casts both endpoints and the radius to float, passes them to ImplicitGeometry.Capsule, and sets
 * the PreviewGoo-wrapped result on output 0.
 */
using System;

using Grasshopper.Kernel;
using Rhino.Geometry;

namespace Obsaria
{
    /// <summary>
    /// Implicit Capsule grasshopper component
    /// </summary>
    public class Implicit_Capsule : ImplicitPrimitiveComponent
    {
        public Implicit_Capsule()
          : base("Capsule", "Capsule",
              "Creates an implicit Capsule (line segment).",
              "2. Implicit")
        { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterExtraInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // The default segment runs from the origin to (10, 10, 10), and the radius defaults to
            // 1.
            pManager.AddLineParameter("Line", "L", "The line segment.", GH_ParamAccess.item, new Line(Point3d.Origin, new Point3d(10, 10, 10)));
            pManager.AddNumberParameter("Radius", "R", "The radius.", GH_ParamAccess.item, 1.0);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Line line = new Line();
            // This is only the local's starting value; GetData below replaces it, or the method
            // returns first.
            double radius = 0;

            // Missing data on either input ends the solve without setting an output.
            if (!DA.GetData(0, ref line))
                return;
            if (!DA.GetData(1, ref radius))
                return;

            // Create the implicit capsule
            ImplicitGeometry capsule = ImplicitGeometry.Capsule(
                new Vector3((float)line.FromX, (float)line.FromY, (float)line.FromZ),
                new Vector3((float)line.ToX, (float)line.ToY, (float)line.ToZ),
                (float)radius
            );

            var previewGoo = PreviewGoo(capsule);
            DA.SetData(0, previewGoo);

        }

        public override Guid ComponentGuid => new Guid("3BEA69C9-B8BA-4B77-BD7F-303E58C45B19");
    }
}
