/*
 * Builds a 3D implicit by lofting between two 2D implicit cross-sections placed at two heights
 * over a base plane, with an optional bulge Field. SolveInstance reads the two profiles and both
 * heights as required inputs. The plane and the bulge fall back to world XY and a shared zero
 * Field. All of these go to ImplicitGeometry2D.Loft, and the result is previewed.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;

namespace Obsaria
{
    public class Implicit_Loft : ImplicitComponent
    {
        public Implicit_Loft()
            : base("Loft", "Loft",
                   "Lofts between two 2D implicits across a base plane, with an optional bulge.",
                   "2. Implicit",
                   ComponentType.Implicit)
        { }
        public override GH_Exposure Exposure => GH_Exposure.quarternary;

        // Shared zero Field for the optional Bulge input's default — a zero bulge
        // is exactly a plain linear loft, so defaulting to it costs nothing and
        // avoids a Field.Constant allocation on every solve.
        private static Field ZeroBulge => _zeroBulge.Value;
        /// <summary>
        /// Lazy&lt;T&gt; initialises thread-safely by default, so the constant Field is created
        /// once, on first use, and is then shared by every instance of this component.
        /// </summary>
        private static readonly Lazy<Field> _zeroBulge = new Lazy<Field>(() => Field.Constant(0f));

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new ImplicitGeometry2DParam(), "Implicit A", "A", "The first 2D implicit cross-section.", GH_ParamAccess.item);
            pManager.AddParameter(new ImplicitGeometry2DParam(), "Implicit B", "B", "The second 2D implicit cross-section.", GH_ParamAccess.item);
            pManager.AddNumberParameter("A Height", "AH", "Offset of cross-section A along the base plane's normal.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("B Height", "BH", "Offset of cross-section B along the base plane's normal.", GH_ParamAccess.item, 1.0);
            pManager.AddPlaneParameter("Base Plane", "P",
                "The plane the loft is built on. Each profile sits on a plane parallel to this one, offset by its height along the normal, with its (x, y) measured from the plane origin along the plane axes. Defaults to world XY.",
                GH_ParamAccess.item, Plane.WorldXY);
            // The index returned here is used to mark Bulge as optional, so the flag follows the
            // input even if earlier inputs are reordered.
            int bulgeIdx = pManager.AddParameter(new FieldParam(), "Bulge", "Bg",
                "Outward swell at mid-loft: positive = belly, negative = waist, 0 = plain linear loft. A number or a spatially-varying Field.",
                GH_ParamAccess.item);
            pManager[bulgeIdx].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new ImplicitGeometryParam(), "Implicit", "I", "The lofted 3D implicit.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            ImplicitGeometry2DGoo implicitA = null;
            ImplicitGeometry2DGoo implicitB = null;
            double heightA = 0.0;
            double heightB = 1.0;
            Plane basePlane = Plane.WorldXY;
            FieldGoo bulge = null;

            if (!DA.GetData(0, ref implicitA)) return;
            if (!DA.GetData(1, ref implicitB)) return;
            // Both heights have registered defaults (0 and 1), so these reads normally succeed
            // even when the inputs are left unwired.
            if (!DA.GetData(2, ref heightA)) return;
            if (!DA.GetData(3, ref heightB)) return;
            // The result is ignored on purpose: if the read fails, basePlane keeps its world XY
            // value.
            DA.GetData(4, ref basePlane);
            DA.GetData(5, ref bulge);

            // An unwired Bulge leaves bulge null, so the loft receives the shared zero Field and
            // becomes a plain linear loft.
            var bulgeField = bulge?.Value ?? ZeroBulge;

            // Heights are narrowed to float here; for example, 0.1 becomes the nearest float,
            // about 0.100000001.
            var loft = ImplicitGeometry2D.Loft(implicitA.Value, implicitB.Value,
                (float)heightA, (float)heightB, bulgeField, basePlane);
            DA.SetData(0, PreviewGoo(loft));
        }

        public override System.Guid ComponentGuid => new System.Guid("F197D878-BD8E-4B41-86E7-5F35535895ED");
    }
}
