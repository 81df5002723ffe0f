/*
 * Grasshopper component that makes an implicit sphere. It reads a centre point and a radius and
 * casts them from Rhino doubles to a float Vector3 and a float radius. It passes them to
 * ImplicitGeometry.Sphere and writes the result through PreviewGoo to output 0.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;
using System;

namespace Obsaria
{
    public class Implicit_Sphere : ImplicitPrimitiveComponent
    {
        public Implicit_Sphere()
            : base(
                "Sphere",
                "Sphere",
                "Creates an Implicit sphere.",
                "2. Implicit")
        { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterExtraInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddPointParameter(
                "Centre", "C",
                "The centre point", GH_ParamAccess.item,
                new Point3d(0, 0, 0));
            pManager.AddNumberParameter(
                "Radius", "R",
                "The radius.", GH_ParamAccess.item,
                5.0);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Point3d centre = new Point3d(0, 0, 0);
            double radius = 5.0;

            // If either read fails, the solve returns early with output 0 unset. The local
            // defaults mirror the registered defaults of the origin and 5.0.
            if (!DA.GetData(0, ref centre))   return;
            if (!DA.GetData(1, ref radius))   return;

            ImplicitGeometry geo;
            Vector3 center = new Vector3((float)centre.X, (float)centre.Y, (float)centre.Z);
            geo = ImplicitGeometry.Sphere(center, (float)radius);

            DA.SetData(0, PreviewGoo(geo));
        }

        public override Guid ComponentGuid => new Guid("54AF8410-E1A7-428D-B933-2CD2208F61D9");
    }
}
