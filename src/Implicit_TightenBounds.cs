using Grasshopper.Kernel;
using Rhino.Geometry;

namespace Obsaria
{
    /// <summary>
    /// Recomputes an implicit's bounding box from its actual surface rather than the
    /// loose composition of its build-up ops.  The new box may come out smaller or
    /// larger.  The geometry itself is unchanged; only the AABB it is sampled against
    /// is replaced, by interval subdivision against the surface (see
    /// <see cref="FieldBoundsEstimator"/>).  3D only — a 2D implicit is infinite in Z
    /// and has no finite extent to fit.
    /// </summary>
    public class Implicit_TightenBounds : ImplicitSISOComponent
    {
        public Implicit_TightenBounds()
            : base("Tighten Bounds", "Tighten",
                   "Recalculates an implicit's bounding box from its actual surface, replacing the loose box composed from the operations that built it — the new box may come out smaller or larger. Refines against the surface (interval subdivision). The geometry is unchanged; only the bounds.",
                   "2. Implicit")
        { }

        public override GH_Exposure Exposure => GH_Exposure.quarternary;

        protected override void RegisterExtraOutputParams(GH_OutputParamManager pManager) =>
            pManager.AddBoxParameter("Bounds", "B",
                "The fitted box — the implicit's real extent. Wire it into a Base Bounding Box input to reuse the true unit cell.",
                GH_ParamAccess.item);

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IImplicitGeometry geometry = null;

            // A null item is treated like missing data, and both outputs are left unset.
            if (!DA.GetData(0, ref geometry) || geometry == null) return;

            if (geometry is ImplicitGeometry2D)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Tighten Bounds applies to 3D implicits — a 2D implicit is infinite in Z, so there is no finite extent to fit. Passing it through unchanged.");
                // A 2D input is passed through with a warning, so downstream wiring still receives
                // geometry. The Bounds output stays empty.
                DA.SetData(0, PreviewGoo(geometry as ImplicitGeometry2D));
                return;
            }

            if (!(geometry is ImplicitGeometry)) return;

            // The copy takes the new AABB, so the input's own box is never changed.
            var implicitGeometry = new ImplicitGeometry(geometry as ImplicitGeometry);

            // The composed AABB is the loose box the fitted one replaces.
            var loose = implicitGeometry.AABB.BoundingBox();
            // Without a valid loose box there is nothing to refine against. The implicit passes
            // through and Bounds stays empty.
            if (!loose.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "This implicit has no valid bounds to fit — passing it through unchanged.");
                DA.SetData(0, PreviewGoo(implicitGeometry));
                return;
            }

            var fitted = FieldBoundsEstimator.EnclosingTightBounds(implicitGeometry, loose);

            // Commit the fitted box through the implicit's own path.
            implicitGeometry.SetAABB(fitted);

            DA.SetData(0, PreviewGoo(implicitGeometry));
            // Bounds is set only on this path, and it holds the same box committed to the
            // implicit.
            DA.SetData(1, new Box(fitted));
        }

        public override System.Guid ComponentGuid => new System.Guid("56233192-B990-4E5A-A036-570EDE577DB3");
    }
}
