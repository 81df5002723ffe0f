/*
 * Converts one or more meshes into a single implicit. Each mesh is validated, copied,
 * triangulated, screened for edges shorter than the document tolerance, and cleaned. It is then
 * wrapped in the plugin's own Mesh type and turned into a Field bounded by its native bounds. One
 * mesh is output directly, while several are merged by ImplicitGeometry.ListUnion. The first mesh
 * that fails any check aborts the whole solve with an error and no output; an open mesh only
 * warns.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace Obsaria
{
    public class Implicit_FromMesh : ImplicitPrimitiveComponent
    {
        public Implicit_FromMesh()
            : base(
                "Implicit From Mesh",
                "ImplicitFromMesh",
                "Creates an implicit from a mesh. A list of meshes is converted separately and boolean unioned into one implicit.",
                "2. Implicit")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterExtraInputParams(GH_InputParamManager pManager)
        {
            // Meshes are taken as a list so several can be unioned in one solve.
            pManager.AddMeshParameter("Mesh", "M", "The input mesh. A list of meshes is converted one mesh at a time and the results are boolean unioned into a single implicit.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var meshes = new List<Rhino.Geometry.Mesh>();
            // An unwired or empty input makes GetDataList fail, and the solve returns silently.
            if (!DA.GetDataList(0, meshes))
                return;

            if (meshes.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No meshes provided.");
                return;
            }

            var geos = new List<IImplicitGeometry>(meshes.Count);
            for (int i = 0; i < meshes.Count; i++)
            {
                // Indexes messages only when there are several meshes; for example, a failure on
                // the second of three meshes reads " (mesh at index 1)".
                string indexLabel = meshes.Count > 1 ? $" (mesh at index {i})" : string.Empty;
                // Returns on the first failure, so geometries already built for earlier meshes are
                // discarded.
                if (!TryBuildGeometry(meshes[i], indexLabel, out var geo))
                    return;
                geos.Add(geo);
            }

            // A single geometry skips the union. With two or more, all are passed to ListUnion
            // together with their count.
            var geometry = geos.Count == 1
                ? (ImplicitGeometry)geos[0]
                : ImplicitGeometry.ListUnion(geos.ToArray(), (uint)geos.Count);

            DA.SetData(0, PreviewGoo(geometry));
        }

        private bool TryBuildGeometry(Rhino.Geometry.Mesh mesh, string messageSuffix, out ImplicitGeometry geometry)
        {
            geometry = null;

            if (mesh == null || !mesh.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Invalid mesh provided{messageSuffix}.");
                return false;
            }
            if (!mesh.IsClosed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Input mesh{messageSuffix} is not closed; the resulting implicit's inside/outside (signed distance) may be unreliable or degenerate.");
            }

            // Triangulation and cleaning run on a copy, leaving the wired input mesh untouched.
            var duplicate = mesh.DuplicateMesh();
            if (!duplicate.Faces.ConvertQuadsToTriangles())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Failed to triangulate input mesh{messageSuffix}.");
                return false;
            }

            // Every topology edge is checked against the document tolerance, stopping at the first
            // short one. For example, with tolerance 0.001, a 0.0005 edge rejects the mesh.
            double tolerance = DocumentTolerance();
            var edges = duplicate.TopologyEdges;
            for (int i = 0; i < edges.Count; i++)
            {
                if (edges.EdgeLine(i).Length < tolerance)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"Input mesh{messageSuffix} has at least 1 extremely short edge (less than {tolerance}). Remesh and try again, please!");
                    return false;
                }
            }

            Utilities.CleanMesh(duplicate);
            Field field;
            // Unqualified Mesh resolves to the Obsaria type rather than Rhino.Geometry.Mesh. That
            // wrapper is disposed as soon as the Field has been constructed from it.
            using (var meshSource = new Mesh(duplicate))
            {
                field = new Field(meshSource);
            }

            // Bounds come from the field itself; failure to obtain them rejects the mesh.
            if (!ImplicitGeometry.TryFromFieldNativeBounds(field, out geometry))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Could not determine the mesh field's bounding box{messageSuffix}.");
                return false;
            }
            return true;
        }

        public override Guid ComponentGuid => new Guid("F1A7C0D2-3E54-4B81-9A6F-1C2D3E4F5A60");
    }
}
