/*
 * Remeshes a Rhino mesh through the project's Mesh wrapper and its RemeshMMGS call, steered by a
 * Hausdorff distance, edge-length bounds, gradation and ridge settings. SolveInstance reads the
 * eight inputs by index and works on a triangulated, welded copy of the mesh. It rejects empty
 * meshes and out-of-range numbers, turns a zero Hausdorff distance into a size-relative one, and
 * packs everything into OBSARIA_MMGS_OPTIONS. A null result or a thrown exception becomes a
 * runtime error and leaves the output unset. On success the result is cleaned and reoriented to
 * the welded copy before it is output.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Diagnostics;
using Grasshopper.Kernel.Parameters;

namespace Obsaria
{
    /// <summary>
    /// Ridge-aware Adaptive Surface Remesher (MMGS) component.
    /// Preserves sharp features and grades triangle size by local curvature.
    /// </summary>
    public class Mesh_RemeshSharp : ObsariaComponent
    {
        private const int SilentVerbosity = -1;
        // Fraction of the largest bounding box side used as the Hausdorff
        // target when Hausdorff Distance is left at its 0 default.
        private const double DefaultHausdorffFraction = 0.001;
        public Mesh_RemeshSharp()
          : base(
              name: "Remesh Sharp",
              nickname: "RemeshSharp",
              description: "Ridge-aware adaptive surface remeshing — preserves sharp features and grades triangle size by curvature.",
              category: "Obsaria",
              subCategory: "5. Remesh")
        { }

        /// <summary>
        /// Input order is fixed: SolveInstance reads indices 0 to 7 in this order, so inserting or
        /// reordering a parameter here shifts every value it receives.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "M", "Input mesh to remesh.", GH_ParamAccess.item);
            // A value of 0 is resolved in SolveInstance, not here; negative, NaN or infinite
            // values are rejected there.
            pManager.AddNumberParameter("Hausdorff Distance", "HD",
                "Target Hausdorff distance in model units. Smaller = finer, sharper. 0 (the default) = a thousandth of the largest side of the mesh's bounding box, so a shape remeshes alike at any size.",
                GH_ParamAccess.item, 0.0);
            // SolveInstance passes 0 through unchanged as hmin, and Max Edge Length's 0 likewise
            // as hmax, so any automatic choice is made by the remesher, not by this component.
            pManager.AddNumberParameter("Min Edge Length", "EMIN",
                "Minimum allowed edge length. 0 (the default) lets the remesher choose it: a thousandth of Max Edge Length or of the largest side of the mesh's bounding box, whichever is smaller. Hausdorff Distance then sets how fine curved parts become.",
                GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Max Edge Length", "EMAX",
                "Maximum allowed edge length. 0 (the default) lets the remesher choose it: twice the largest side of the mesh's bounding box, or a thousand times Min Edge Length if that is larger.",
                GH_ParamAccess.item, 0.0);
            // Values below 1.0 are rejected in SolveInstance; 1.0 itself is accepted.
            pManager.AddNumberParameter("Gradation", "G",
                "Edge length gradation (smoothness of size variation). Default 1.3.",
                GH_ParamAccess.item, 1.3);
            pManager.AddNumberParameter("Ridge Angle", "RA",
                "Ridge detection dihedral angle in degrees. Default 45.",
                GH_ParamAccess.item, 45.0);
            pManager.AddBooleanParameter("Detect Ridges", "DR",
                "Enable ridge / feature-edge detection and protection.",
                GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("No Insert", "NoI",
                "Forbid the remesher from inserting or removing vertices (only shape-preserving moves).",
                GH_ParamAccess.item, false);
            // All parameters after the mesh itself are optional: a caller who
            // only wires the mesh gets the documented defaults.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;
            pManager[6].Optional = true;
            pManager[7].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "M", "The remeshed output mesh.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Rhino.Geometry.Mesh meshGoo = null;
            double hausd = 0.0;
            double hmin = 0.0;
            double hmax = 0.0;
            double hgrad = 1.3;
            double ridgeAngle = 45.0;
            bool detectRidges = true;
            bool noInsert = false;

            // Without a readable mesh the solve stops before any validation and the output stays
            // empty.
            if (!DA.GetData(0, ref meshGoo)) return;

            // Optional parameters retain their declared defaults when the caller
            // leaves them unwired.
            DA.GetData(1, ref hausd);
            DA.GetData(2, ref hmin);
            DA.GetData(3, ref hmax);
            DA.GetData(4, ref hgrad);
            DA.GetData(5, ref ridgeAngle);
            DA.GetData(6, ref detectRidges);
            DA.GetData(7, ref noInsert);

            if (meshGoo == null || !meshGoo.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input mesh is null or invalid.");
                return;
            }

            // Works on a copy so the caller's mesh is left untouched. Quads are split first so the
            // triangle count below covers every face. Vertices at the same position are then
            // merged regardless of normals and other per-vertex data, unreferenced vertices are
            // dropped and the mesh is compacted.
            var cleanedInput = meshGoo.DuplicateMesh();
            cleanedInput.Faces.ConvertQuadsToTriangles();
            cleanedInput.Vertices.CombineIdentical(true, true);
            cleanedInput.Vertices.CullUnused();
            cleanedInput.Compact();
            // An empty mesh is reported as a warning rather than an error, and nothing is output.
            if (cleanedInput.Faces.TriangleCount < 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Mesh has 0 triangles after conversion. Remesh Sharp requires a non-empty triangle mesh.");
                return;
            }

            // Guard against non-finite or negative scaling inputs.
            if (double.IsNaN(hausd) || double.IsInfinity(hausd) || hausd < 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Hausdorff Distance must be finite and >= 0.");
                return;
            }
            // Example: a bounding box of 200 by 50 by 10 gives 0.001 times 200, a Hausdorff
            // distance of 0.2. The box comes from the welded copy, so it covers the same geometry
            // the remesher receives.
            if (hausd == 0.0)
            {
                // 0 is the component's "automatic" default for Hausdorff
                // Distance: derive the distance from the largest side of the
                // mesh's bounding box times DefaultHausdorffFraction.
                var diagonal = cleanedInput.GetBoundingBox(true).Diagonal;
                hausd = DefaultHausdorffFraction *
                    Math.Max(diagonal.X, Math.Max(diagonal.Y, diagonal.Z));
            }

            // Zero is valid for both edge bounds; only negatives and non-finite values stop the
            // solve.
            if (double.IsNaN(hmin) || double.IsInfinity(hmin) || hmin < 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Min Edge Length must be finite and >= 0.");
                return;
            }
            if (double.IsNaN(hmax) || double.IsInfinity(hmax) || hmax < 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Max Edge Length must be finite and >= 0.");
                return;
            }
            // The order check runs only when both bounds are set; with hmin 2 and hmax 0 it is
            // skipped and both values go to the remesher.
            if (hmin > 0.0 && hmax > 0.0 && hmin > hmax)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Min Edge Length must be <= Max Edge Length.");
                return;
            }
            if (double.IsNaN(hgrad) || double.IsInfinity(hgrad) || hgrad < 1.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Gradation must be finite and >= 1.0.");
                return;
            }
            // Both ends are excluded, so 0 and 180 are errors.
            if (double.IsNaN(ridgeAngle) || double.IsInfinity(ridgeAngle) || ridgeAngle <= 0.0 || ridgeAngle >= 180.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Ridge Angle must be in (0, 180) degrees.");
                return;
            }

            // Declared outside the using block so the result can be checked and output after the
            // input wrapper is disposed.
            Rhino.Geometry.Mesh resultMesh;
            // The wrapper is disposed when the block ends, on success and on the catch path's
            // early return alike.
            using (var inMesh = new Mesh(cleanedInput))
            {
                // hausd here is either the user's value or the derived one; hmin and hmax may
                // still be 0.
                var options = new OBSARIA_MMGS_OPTIONS
                {
                    hausd = hausd,
                    hmin = hmin,
                    hmax = hmax,
                    hgrad = hgrad,
                    ridge_angle = ridgeAngle,
                    detect_ridges = detectRidges,
                    no_insert = noInsert,
                    // Silence the remesher's console output.
                    verbosity = SilentVerbosity
                };
                // Exceptions from the remesh call are turned into an error message carrying their
                // text instead of escaping the solve.
                try
                {
                    resultMesh = inMesh.RemeshMMGS(options);
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"Native exception during Remesh Sharp: {ex.Message}");
                    return;
                }
            }

            // A null result without an exception is explained by Mesh.GetLastRemeshError; blank or
            // whitespace text falls back to a generic message.
            if (resultMesh == null)
            {
                string nativeError = Mesh.GetLastRemeshError();
                string message = string.IsNullOrWhiteSpace(nativeError)
                    ? "Remesh Sharp failed and native runtime did not return an error message."
                    : $"Remesh Sharp failed: {nativeError}";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, message);
                return;
            }

            // Cleanup runs before orientation matching, and orientation is matched against the
            // welded copy rather than the raw input.
            Utilities.CleanMesh(resultMesh);

            // Restore the orientation of the input mesh.
            Utilities.MatchOrientation(resultMesh, cleanedInput);

            // The output is set only here, so every failure path above leaves it empty.
            DA.SetData(0, resultMesh);
        }

        /// <summary>
        /// Grasshopper identifies this component in saved documents by this GUID, so changing it
        /// breaks the link to existing instances.
        /// </summary>
        public override Guid ComponentGuid =>
            new Guid("8A4C9F2D-7B3E-4E61-9A5D-1F2C8D5B4A73");

        /// <summary>
        /// Calls to this method, including evaluation of their arguments, are removed from builds
        /// where DEBUG is not defined.
        /// </summary>
        [Conditional("DEBUG")]
        private static void LogAdaptiveRemeshDiagnostics(Mesh nativeMesh, OBSARIA_MMGS_OPTIONS options, string stage)
        {
            // Writes one line with the stage label, the vertex, triangle and quad counts of the
            // mesh, and every field of the options.
            Debug.WriteLine(
                $"[Obsaria][AdaptiveRemesh] {stage} | " +
                $"verts={nativeMesh.VertexCount}, tris={nativeMesh.TriangleCount}, quads={nativeMesh.QuadCount} | " +
                $"hausd={options.hausd}, hmin={options.hmin}, hmax={options.hmax}, " +
                $"hgrad={options.hgrad}, ridge_angle={options.ridge_angle}, " +
                $"detect_ridges={options.detect_ridges}, no_insert={options.no_insert}, " +
                $"verbosity={options.verbosity}");
        }
    }
}
