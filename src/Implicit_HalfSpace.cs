/*
 * Grasshopper component that turns a Rhino plane into a half-space implicit. It reads the plane
 * and stops with an error if the plane is invalid. It then converts the plane's origin and normal
 * from doubles to float vectors, passes them to ImplicitGeometry.Plane, and writes the result
 * through PreviewGoo to output 0.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;
using System;

namespace Obsaria
{
    public class Implicit_HalfSpace : ImplicitPrimitiveComponent
    {
        public Implicit_HalfSpace()
            : base(
                "Half Space",
                "HalfSpace",
                "Creates a half space (3D) implicit from a cutting plane.",
                "2. Implicit")
        { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterExtraInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddPlaneParameter(
                "Plane", "P",
                "The cutting plane. The normal points to the OUTSIDE (positive side); "
                + "the half space is the solid on the other side.",
                GH_ParamAccess.item,
                Plane.WorldXY);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Plane plane = Plane.WorldXY;
            // If no plane can be read, the solve stops without setting output 0 and without a
            // message.
            if (!DA.GetData(0, ref plane)) return;

            if (!plane.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "The plane is invalid (its normal is degenerate).");
                return;
            }

            Point3d o = plane.Origin;
            Vector3d n = plane.Normal;
            // Rhino works in doubles, so these float casts can lose precision for coordinates far
            // from the origin.
            Vector3 origin = new Vector3((float)o.X, (float)o.Y, (float)o.Z);
            Vector3 normal = new Vector3((float)n.X, (float)n.Y, (float)n.Z);

            ImplicitGeometry geo = ImplicitGeometry.Plane(origin, normal);
            DA.SetData(0, PreviewGoo(geo));
        }

        public override Guid ComponentGuid => new Guid("FF213285-8E58-45C5-A39B-CAF5664B958F");
    }
}
