/*
 * Fills the gap between two surfaces with a continuous content Field and outputs it as one bounded
 * implicit. SolveInstance reads the Field, both surfaces, a resolution and a uniform-layers flag.
 * A missing Field, a Field without a native registry handle, or a missing or invalid surface ends
 * the solve before any warp is built. A UV-domain mismatch between A and B only warns, and the
 * build still runs. SurfaceWarp.Build returns a warped Field plus its box,
 * ImplicitGeometry.FromField turns that pair into the preview output, and any exception on that
 * path becomes an Error message with no output.
 */
using System;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace Obsaria
{
    /// <summary>
    /// Conform Between Surfaces — the two-surface counterpart of Conform To Surface.
    /// Warps a continuous <see cref="FieldGoo"/> (TPMS) into the gap between two
    /// surfaces sharing one UV domain, baked in real arc-length model units.
    /// The output is a single, bounded implicit.
    /// </summary>
    public class Implicit_ConformBetweenSrf : ImplicitPrimitiveComponent
    {
        /// <summary>
        /// Grid-node count used when Res is left at its default; it is also registered as that
        /// input's default value.
        /// </summary>
        private const int DefaultResolution = 50;
        /// <summary>
        /// Uniform Layers starts ON, both as the registered default and as the local fallback in
        /// SolveInstance.
        /// </summary>
        private const bool DefaultUniformLayers = true;

        public Implicit_ConformBetweenSrf()
            : base(
                  "Conform Between Surfaces",
                  "ConformBetweenSrf",
                  "Fill a continuous field (e.g. a TPMS expression) into the gap between two surfaces that share a UV domain. The warp is baked in real arc-length model units, so author the lattice frequency in the content expression (model units). Output is one bounded implicit.",
                  "2. Implicit")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override void RegisterExtraInputParams(GH_InputParamManager pManager)
        {
            // Field, Surface A and Surface B are required; Res and Uniform Layers are optional.
            // SolveInstance reads these by index 0–4, so the registration order must stay in step
            // with those GetData indices.
            pManager.AddParameter(new FieldParam(), "Field", "F", "The continuous content Field to fill the gap with (frequency authored in model units, e.g. a gyroid expression).", GH_ParamAccess.item);
            pManager.AddSurfaceParameter("Surface A", "A", "The first boundary surface.", GH_ParamAccess.item);
            pManager.AddSurfaceParameter("Surface B", "B", "The second boundary surface (same UV domain as A).", GH_ParamAccess.item);
            int resIdx = pManager.AddIntegerParameter("Resolution", "Res", "Warp fidelity: grid nodes across the surface extent. The grid auto-extends to cover the gap at the same fidelity. Higher = finer warp, slower bake; not the final mesh.", GH_ParamAccess.item, DefaultResolution);
            pManager[resIdx].Optional = true;
            int uniformIdx = pManager.AddBooleanParameter("Uniform Layers", "U", "ON (default): normalise the gap to its average for a FIXED number of layers from A to B everywhere, so the cells stretch where the gap is wide and squeeze where it is narrow. OFF: the content tiles in real model units across the gap, so the number of cells through the thickness varies where the gap is wider/narrower. Layer count = average gap / your content period either way.", GH_ParamAccess.item, DefaultUniformLayers);
            pManager[uniformIdx].Optional = true;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            FieldGoo? fieldGoo = null;
            // A missing Field ends the solve silently, with no runtime message, unlike the surface
            // checks below.
            if (!DA.GetData(0, ref fieldGoo) || fieldGoo == null || fieldGoo.Value == null)
                return;
            Field content = fieldGoo.Value;
            // A zero registry handle means there is no native field to warp, so the solve stops
            // here with a warning.
            if (content.RegistryHandle == IntPtr.Zero)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Content Field has no native handle — cannot fill the gap.");
                return;
            }

            Surface? a = null, b = null;
            // Each surface must be present and pass IsValid. The first failure warns and returns,
            // so B is never checked when A has already failed.
            if (!DA.GetData(1, ref a) || a == null || !a.IsValid)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Wire a valid Surface A."); return; }
            if (!DA.GetData(2, ref b) || b == null || !b.IsValid)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Wire a valid Surface B."); return; }

            int resolution = DefaultResolution;
            // The GetData result is ignored; if no value arrives, the local default of 50 stands.
            DA.GetData(3, ref resolution);
            bool uniformLayers = DefaultUniformLayers;
            DA.GetData(4, ref uniformLayers);

            // A mismatch only warns. For example, if A spans U [0,1] and B spans U [0,10], the
            // warning appears but the warp is still built.
            if (!DomainsMatch(a, b))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Surface A and B have different UV domains — the gap morph may be skewed. Reparametrize them to a shared domain for a clean result.");

            try
            {
                // Passes B as the second surface with thickness 0 and flip false. Conform To
                // Surface instead passes null for B with a positive thickness and uniformLayers
                // forced off.
                var (warped, box) = SurfaceWarp.Build(content, a, b,
                    thickness: 0.0, resolution: resolution, flip: false,
                    uniformLayers: uniformLayers);

                // The warped Field and the box from Build are paired here, and the box bounds the
                // output implicit.
                var implicitGeometry = ImplicitGeometry.FromField(warped, box);
                DA.SetData(0, PreviewGoo(implicitGeometry));
            }
            catch (Exception ex)
            {
                // Exceptions from either the build or the conversion are reported as errors, and
                // nothing is written to the output.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Conform Between Surfaces failed: " + ex.Message);
            }
        }

        /// <summary>True when A and B share the same U and V domains (within a small tolerance).</summary>
        private static bool DomainsMatch(Surface a, Surface b)
        {
            // Domain(0) is the U domain and Domain(1) the V domain. All four ends must agree
            // within an absolute 1e-6. For example, A U=[0,1] against B U=[0,1.0000005] matches,
            // but B U=[0,1.01] does not.
            Interval a0 = a.Domain(0), a1 = a.Domain(1);
            Interval b0 = b.Domain(0), b1 = b.Domain(1);
            return Math.Abs(a0.Min - b0.Min) < 1e-6 && Math.Abs(a0.Max - b0.Max) < 1e-6
                && Math.Abs(a1.Min - b1.Min) < 1e-6 && Math.Abs(a1.Max - b1.Max) < 1e-6;
        }

        /// <summary>
        /// Fixed identifier Grasshopper uses to match saved definitions to this component; changing
        /// it orphans existing instances.
        /// </summary>
        public override Guid ComponentGuid => new Guid("D3C9E2B4-5A76-4DA3-9C8F-3E4F5A6B7C82");
    }
}
