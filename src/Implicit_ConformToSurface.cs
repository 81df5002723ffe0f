/*
 * Wraps a continuous content Field around a single surface as a one-sided shell of a given
 * thickness and outputs it as one bounded implicit. SolveInstance checks its inputs in order: the
 * Field and its native handle, then the surface, then the thickness, and each failure ends the
 * solve. SurfaceWarp.OffsetFolds is consulted next purely to raise a warning. SurfaceWarp.Build
 * then produces the warped Field and its box with no second surface and uniform layers off, and
 * ImplicitGeometry.FromField builds the output. Exceptions on that path become Error messages.
 */
using System;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace Obsaria
{
    /// <summary>
    /// Conform To Surface (single surface) — wraps a continuous <see cref="FieldGoo"/>
    /// (TPMS / lattice) around one surface as a one-sided shell of the given thickness.
    /// Output is a bounded implicit.
    /// </summary>
    public class Implicit_ConformToSurface : ImplicitPrimitiveComponent
    {
        /// <summary>
        /// Shell thickness in model units when T is left at its default; it is also the local
        /// fallback in SolveInstance.
        /// </summary>
        private const double DefaultThickness = 5.0;
        private const int DefaultResolution = 50;

        public Implicit_ConformToSurface()
            : base(
                  "Conform To Surface",
                  "Conform",
                  "Wrap a continuous field (e.g. a TPMS expression) conformally around a surface. The warp is baked in real arc-length model units, so author the lattice frequency in the content expression (model units). Output is one bounded implicit.",
                  "2. Implicit")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override void RegisterExtraInputParams(GH_InputParamManager pManager)
        {
            // Field, Surface and Thickness are required; Res and Flip are optional. SolveInstance
            // reads them by index 0–4, so this order must match.
            pManager.AddParameter(new FieldParam(), "Field", "F", "The continuous content Field to wrap (frequency authored in model units, e.g. a gyroid expression).", GH_ParamAccess.item);
            pManager.AddSurfaceParameter("Surface", "S", "The surface to wrap (used with Thickness).", GH_ParamAccess.item);
            pManager.AddNumberParameter("Thickness", "T", "Shell thickness in model units — a one-sided band on the surface-normal side (toggle Flip Direction for the other side).", GH_ParamAccess.item, DefaultThickness);
            int resIdx = pManager.AddIntegerParameter("Resolution", "Res", "Warp fidelity: grid nodes across the SURFACE extent. The grid auto-extends outward to cover a thick shell at the same fidelity, so raise this only for finer surface detail, not for thicker lattices. Higher = finer warp, slower bake; not the final mesh.", GH_ParamAccess.item, DefaultResolution);
            pManager[resIdx].Optional = true;
            int flipIdx = pManager.AddBooleanParameter("Flip Direction", "Flip", "Put the one-sided shell on the OTHER side of the surface (the −normal side) instead of the default +normal side. Use this if the lattice lands inside when you want it outside (single surface only).", GH_ParamAccess.item, false);
            pManager[flipIdx].Optional = true;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            FieldGoo? fieldGoo = null;
            // A missing Field ends the solve silently, with no runtime message.
            if (!DA.GetData(0, ref fieldGoo) || fieldGoo == null || fieldGoo.Value == null)
                return;
            Field content = fieldGoo.Value;
            // Without a native registry handle there is no field to warp, so the solve warns and
            // stops.
            if (content.RegistryHandle == IntPtr.Zero)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Content Field has no native handle — cannot wrap.");
                return;
            }

            Surface? surface = null;
            // The surface must be present and pass IsValid before thickness is even considered.
            if (!DA.GetData(1, ref surface) || surface == null || !surface.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Wire one valid surface (+ Thickness).");
                return;
            }

            double thickness = DefaultThickness;
            // Thickness, resolution and flip are all read before any of them is validated. Ignored
            // GetData results leave the locals' defaults in place.
            DA.GetData(2, ref thickness);

            int resolution = DefaultResolution;
            DA.GetData(3, ref resolution);

            // False keeps the shell on the +normal side.
            bool flip = false;
            DA.GetData(4, ref flip);

            // The negated comparison also rejects NaN, because any comparison with NaN is false.
            // So 0, -2 and NaN all end the solve with an error; exactly 1e-9 also fails, while
            // 2e-9 passes.
            if (!(thickness > 1e-9))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Thickness must be positive.");
                return;
            }

            // One-sided warp is a closest-point offset; where the thickness exceeds a
            // curvature radius the offset self-intersects and the lattice distorts
            // there. Only warn; the user adjusts Thickness or Flip.
            if (SurfaceWarp.OffsetFolds(surface, thickness, flip))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Thickness is large enough that the one-sided shell folds past the surface's curvature radius: the closest-point offset self-intersects there and distorts the lattice. This is a limit of the single-surface offset — not your field or surface — and a finer Resolution will not fix it. Reduce Thickness, toggle Flip Direction to the convex side, or use the Conform Between Surfaces component to define the shell explicitly with two surfaces.");

            try
            {
                // The null second surface selects the single-surface path. uniformLayers is forced
                // off because there is no A-to-B gap to normalise.
                var (warped, box) = SurfaceWarp.Build(content, surface, null,
                    thickness: thickness, resolution: resolution, flip: flip, uniformLayers: false);

                // The box returned with the warped Field becomes the output implicit's bounds.
                var implicitGeometry = ImplicitGeometry.FromField(warped, box);
                DA.SetData(0, PreviewGoo(implicitGeometry));
            }
            catch (Exception ex)
            {
                // Build and conversion failures surface only as this error message, and the output
                // stays empty.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Conform To Surface failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Fixed identifier Grasshopper uses to match saved definitions to this component; changing
        /// it orphans existing instances.
        /// </summary>
        public override Guid ComponentGuid => new Guid("97AD26D8-9EBA-41E7-9ACD-7C8D9EAFB0C6");
    }
}
