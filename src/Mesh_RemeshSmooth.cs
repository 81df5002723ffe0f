/*
 * Remeshes a Rhino mesh toward a target vertex count through the project's Mesh wrapper and its
 * RemeshGeogram call, with Lloyd and Newton iteration counts, an anisotropy factor and
 * normal-smoothing passes. SolveInstance validates every input and triangulates a copy. If any
 * edge is shared by more than two faces, it removes those faces, then welds, culls and compacts
 * the copy. The wrapper built from that copy is disposed in a finally block on every path. A null
 * or invalid result becomes a runtime error; otherwise the result is cleaned and reoriented to the
 * copy before it is output.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;

namespace Obsaria
{
    /// <summary>
    /// Smooth / uniform surface remeshing (Geogram wrapper, no ridge protection).
    /// </summary>
    public class Mesh_RemeshSmooth : ObsariaComponent
    {
        public Mesh_RemeshSmooth()
          : base(
              name: "Remesh Smooth",
              nickname: "RemeshSmooth",
              description: "Smooth, uniform remeshing — uniform triangle sizing via Lloyd / Newton relaxation.",
              category: "Obsaria",
              subCategory: "5. Remesh")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "M", "Input mesh to remesh.", GH_ParamAccess.item);
            // Registered without a default, so the value must be supplied; SolveInstance stops
            // silently if it cannot be read.
            pManager.AddIntegerParameter("Target Vertices", "TV",
                "Target number of vertices in the output mesh.",
                GH_ParamAccess.item);
            pManager.AddIntegerParameter("Lloyd Iterations", "LI",
                "Number of Lloyd smoothing passes.",
                GH_ParamAccess.item, 5);
            pManager.AddIntegerParameter("Newton Iterations", "NI",
                "Number of Newton convergence iterations.",
                GH_ParamAccess.item, 30);
            pManager.AddNumberParameter("Anisotropy", "A",
                "Anisotropy factor. 0 = isotropic.",
                GH_ParamAccess.item, 0.0);
            pManager.AddIntegerParameter("Normal Smoothing Iterations", "NS",
                "Number of normal-smoothing passes used when Anisotropy > 0.",
                GH_ParamAccess.item, 10);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "M", "The remeshed output mesh.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Rhino.Geometry.Mesh meshGoo = null;
            int targetVertices = 0;
            int lloydIterations = 5;
            int newtonIterations = 30;
            double anisotropy = 0.0;
            int normalSmoothingIterations = 10;

            if (!DA.GetData(0, ref meshGoo)) return;
            if (!DA.GetData(1, ref targetVertices)) return;

            DA.GetData(2, ref lloydIterations);
            DA.GetData(3, ref newtonIterations);
            DA.GetData(4, ref anisotropy);
            DA.GetData(5, ref normalSmoothingIterations);

            if (meshGoo == null || !meshGoo.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input mesh is null or invalid.");
                return;
            }

            // Fewer than 3 is rejected; larger values go to the remesher unchanged.
            if (targetVertices < 3)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Target Vertices must be at least 3.");
                return;
            }
            // Zero passes is allowed for both iteration counts; only negatives are rejected.
            if (lloydIterations < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Lloyd Iterations must be >= 0.");
                return;
            }
            if (newtonIterations < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Newton Iterations must be >= 0.");
                return;
            }
            if (double.IsNaN(anisotropy) || double.IsInfinity(anisotropy) || anisotropy < 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Anisotropy must be finite and >= 0.");
                return;
            }
            // Checked even when Anisotropy is 0, where the help text says these passes are not
            // used.
            if (normalSmoothingIterations < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Normal Smoothing Iterations must be >= 0.");
                return;
            }

            // Quads are split before the non-manifold check, and welding runs only after that
            // check and any repair.
            var cleanedInput = meshGoo.DuplicateMesh();
            cleanedInput.Faces.ConvertQuadsToTriangles();

            if (HasNonManifoldEdges(cleanedInput))
            {
                // The call takes the faces at non-manifold edges out of cleanedInput itself; its
                // returned mesh is only tested for null, and the recheck below runs on
                // cleanedInput.
                var repaired = cleanedInput.ExtractNonManifoldEdges(false);
                if (repaired == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        "Input mesh has non-manifold edges and Rhino ExtractNonManifoldEdges failed.");
                    return;
                }

                // If faces still meet more than two to an edge, the solve stops rather than
                // passing that topology on.
                if (HasNonManifoldEdges(cleanedInput))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        "Input mesh still has non-manifold edges after ExtractNonManifoldEdges.");
                    return;
                }
            }
            cleanedInput.Vertices.CombineIdentical(true, true);
            cleanedInput.Vertices.CullUnused();
            cleanedInput.Compact();

            // Declared outside the try so the finally block can dispose it; it stays null if
            // construction throws.
            Mesh inputNativeMesh = null;
            try
            {
                inputNativeMesh = new Mesh(cleanedInput);
                var remeshedNativeMesh = inputNativeMesh.RemeshGeogram(
                    targetVertices,
                    lloydIterations,
                    newtonIterations,
                    anisotropy,
                    normalSmoothingIterations);

                // A null result is explained by Mesh.GetLastRemeshError, with a generic message
                // when that text is blank.
                if (remeshedNativeMesh == null)
                {
                    string nativeError = Mesh.GetLastRemeshError();
                    string message = string.IsNullOrWhiteSpace(nativeError)
                        ? "Remeshing failed and native runtime did not return an error message."
                        : $"Remeshing failed: {nativeError}";
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, message);
                    return;
                }
                if (!remeshedNativeMesh.IsValid)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Remeshing produced an invalid mesh.");
                    return;
                }

                // Cleanup runs before orientation matching, which compares against the cleaned
                // copy rather than the raw input.
                Utilities.CleanMesh(remeshedNativeMesh);

                // Restore the orientation of the input mesh.
                Utilities.MatchOrientation(remeshedNativeMesh, cleanedInput);

                DA.SetData(0, remeshedNativeMesh);
            }
            finally
            {
                // Only the input wrapper is disposed; the remeshed result goes to the output.
                inputNativeMesh?.Dispose();
            }
        }

        /// <summary>
        /// Counts the faces on each topology edge and returns true at the first edge with more than
        /// two; boundary edges with one face and interior edges with two pass. A null mesh counts
        /// as having none.
        /// </summary>
        private static bool HasNonManifoldEdges(Rhino.Geometry.Mesh mesh)
        {
            if (mesh == null)
                return false;

            var topologyEdges = mesh.TopologyEdges;
            for (int i = 0; i < topologyEdges.Count; i++)
            {
                var connectedFaces = topologyEdges.GetConnectedFaces(i);
                if (connectedFaces != null && connectedFaces.Length > 2)
                    return true;
            }

            return false;
        }

        public override Guid ComponentGuid =>
            new Guid("3F7A1B2C-4D5E-6F78-9A0B-CDE1F2345678");
    }
}
