/*
 * Grasshopper component that builds an implicit rounded box from two corner points and a corner
 * radius. It reads the three inputs and sorts the corners per axis into a true min and max. It
 * then casts everything to float, hands the values to ImplicitGeometry.RoundedBox, and sends the
 * result through PreviewGoo to output 0.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;
using System;

namespace Obsaria
{
    public class Implicit_RoundedBox : ImplicitPrimitiveComponent
    {
        public Implicit_RoundedBox()
            : base(
                "Rounded Box",
                "RoundedBox",
                "Creates an implicit rounded box.",
                "2. Implicit")
        { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterExtraInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddPointParameter(
                "Min", "M-",
                "The min corner point of the box.",
                GH_ParamAccess.item,
                new Point3d(0, 0, 0));
            pManager.AddPointParameter(
                "Max", "M+",
                "The max corner point of the box.",
                GH_ParamAccess.item,
                new Point3d(10, 10, 10));
            pManager.AddNumberParameter(
                "Corner Radius", "R",
                "The corner radius, in model units.",
                GH_ParamAccess.item,
                0.25);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Point3d min = new Point3d(0, 0, 0);
            Point3d max = new Point3d(10, 10, 10);
            double radius = 0.25;

            // If any input cannot be read, the solve ends with output 0 unset. The local defaults
            // above match the registered defaults.
            if (!DA.GetData(0, ref min)) return;
            if (!DA.GetData(1, ref max)) return;
            if (!DA.GetData(2, ref radius)) return;

            // Order the corners so Min <= Max on each axis regardless of input order.
            Vector3 min3 = new Vector3(
                (float)Math.Min(min.X, max.X),
                (float)Math.Min(min.Y, max.Y),
                (float)Math.Min(min.Z, max.Z));
            // Example: Min (10, 0, 5) and Max (0, 10, 2) become min3 (0, 0, 2) and max3 (10, 10,
            // 5), so swapped or mixed corners describe the same box.
            Vector3 max3 = new Vector3(
                (float)Math.Max(min.X, max.X),
                (float)Math.Max(min.Y, max.Y),
                (float)Math.Max(min.Z, max.Z));

            // The radius is passed on with only a float cast.
            ImplicitGeometry geo = ImplicitGeometry.RoundedBox(min3, max3, (float)radius);
            DA.SetData(0, PreviewGoo(geo));
        }

        public override Guid ComponentGuid => new Guid("1577A3A7-1CF3-46BF-B11A-704E346AE0DA");
    }
}
