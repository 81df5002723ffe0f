/*
 * Wraps a native mesh of triangles and quads held behind a handle, and converts it to and from
 * Rhino meshes. A Rhino mesh is read into managed vertex, triangle and quad lists, which are
 * pushed to native code with the vertices first so faces follow the vertices they index. Remeshing
 * runs in native code and returns a new handle. That handle is wrapped in a temporary Mesh only
 * long enough to copy it out as a Rhino mesh and destroy it. Reading back asks native code for
 * counts, allocates managed buffers of matching size and has native code fill them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Obsaria
{
    public class Mesh : IDisposable
    {
        #region Native External Calls
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr Mesh_Create(); // 0 Args
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern void Mesh_Destroy(IntPtr mesh); // 1 Arg

        /// <summary>
        /// The Add methods pass the array's own Length as count, and native code reads that many
        /// elements.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern void Mesh_AddVertices(IntPtr mesh, [In] Vector3[] vertices, UInt32 count); // 3 Args
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern void Mesh_AddTriFaces(IntPtr mesh,
            [In] Triangle[] triangles, UInt32 count); // 3 Args
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void Mesh_AddQuadFaces(IntPtr mesh,
            [In] Quad[] quads, UInt32 count); // 3 Args

        /// <summary>
        /// Each buffer fill returns a one-byte bool; the caller sizes the array from the matching
        /// count first, with 3 floats per vertex and 3 or 4 indices per face.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool Mesh_GetVerticesBuffer(IntPtr mesh, [Out] float[] vertices); // 2 Args
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool Mesh_GetTriFacesBuffer(IntPtr mesh, [Out] UInt32[] triFaces); // 2 Args
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool Mesh_GetQuadFacesBuffer(IntPtr mesh, [Out] UInt32[] quadFaces); // 2 Args

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]  static extern UInt32 Mesh_GetVertexCount(IntPtr mesh);
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]  static extern UInt32 Mesh_GetTriFaceCount(IntPtr mesh);
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]  static extern UInt32 Mesh_GetQuadFaceCount(IntPtr mesh);

        /// <summary>
        /// Returns a pointer to a C string or zero; GetLastRemeshError copies it into a managed
        /// string.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]  static extern IntPtr Mesh_GetLastRemeshError();

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr Mesh_RemeshGeogram(IntPtr mesh, UInt32 pointCount,
            Int32 lloydIterations, Int32 newtonIterations, Double anisotropy, Int32 lpcvtIterations);

        /// <summary>
        /// options is passed by ref, so native code receives a pointer to the struct.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr Mesh_RemeshMMGS(IntPtr mesh, ref OBSARIA_MMGS_OPTIONS options);
        #endregion

        /// <summary>
        /// Each property calls native code on every access; GetRhinoMesh treats UInt32.MaxValue
        /// from these counts as failure.
        /// </summary>
        public UInt32 VertexCount => Mesh_GetVertexCount(this.registry_handle);
        public UInt32 TriangleCount => Mesh_GetTriFaceCount(this.registry_handle);
        public UInt32 QuadCount => Mesh_GetQuadFaceCount(this.registry_handle);
        /// <summary>
        /// Set only by the Rhino conversion constructor; the other constructors leave it false.
        /// </summary>
        public bool IsClosed { get; private set; }
        /// <summary>
        /// Zero means no native mesh, either before creation or after disposal.
        /// </summary>
        internal IntPtr registry_handle = IntPtr.Zero;

        public Mesh()
        { this.InitialiseNewMesh(); }

        /// <summary>
        /// Adopts the handle as is; disposing this object destroys it, so the caller must not
        /// destroy it too.
        /// </summary>
        public Mesh(IntPtr native_handle)
        { this.registry_handle = native_handle; }

        /// <summary>
        /// mesh must not be null, since IsClosed and the vertices are read without a check.
        /// </summary>
        public Mesh(Rhino.Geometry.Mesh mesh)
        {
            this.InitialiseNewMesh();
            this.IsClosed = mesh.IsClosed;

            List<Vector3> meshVertices = new List<Vector3>();
            List<Triangle> meshTriangles = new List<Triangle>();
            List<Quad> meshQuads = new List<Quad>();


            // Retrieves mesh Vertices
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                // Coordinates narrow from double to float, so precision beyond float is lost.
                Vector3 meshVertex = new Vector3((float)mesh.Vertices[i].X, (float)mesh.Vertices[i].Y, (float)mesh.Vertices[i].Z);
                meshVertices.Add(meshVertex);
            }

            // Retrieves Mesh Faces
            foreach(Rhino.Geometry.MeshFace meshFace in mesh.Faces)
            {
                // Faces that are neither triangles nor quads are skipped without notice.
                switch(meshFace.IsTriangle)
                {
                    case true:
                        {
                            Triangle triangleFace = new Triangle(meshFace.A, meshFace.B, meshFace.C);
                            meshTriangles.Add(triangleFace);
                            break;
                        }
                    default:
                        {
                            if(meshFace.IsQuad)
                            {
                                Quad quadFace = new Quad(meshFace.A, meshFace.B, meshFace.C, meshFace.D);
                                meshQuads.Add(quadFace);
                            }
                            break;
                        }
                }
            }

            // Appends retrieved vertices and faces to Obsaria Mesh

            AddVertices(meshVertices.ToArray());
            // Vertices are added first and keep Rhino's order, so face indices still point at the
            // same vertices once added.
            AddTriFaces(meshTriangles.ToArray());
            AddQuadFaces(meshQuads.ToArray());
        }

        public void AddVertices(Vector3[] vertices)
        { Mesh_AddVertices(registry_handle, vertices, (uint)vertices.Length); return; }

        public void AddTriFaces(Triangle[] triangles)
        { Mesh_AddTriFaces(registry_handle, triangles, (uint)triangles.Length); return; }

        public void AddQuadFaces(Quad[] quads)
        { Mesh_AddQuadFaces(registry_handle, quads, (uint)quads.Length); return; }

        // Returns null on failure; the error message is retrievable via GetLastRemeshError().
        public Rhino.Geometry.Mesh RemeshGeogram(int nbPoints, int lloydIter = 5, int newtonIter = 30,
            double anisotropy = 0.0, int lpcvtIter = 10)
        {
            IntPtr retvalHandle = Mesh_RemeshGeogram(this.registry_handle, (uint)nbPoints,
                lloydIter, newtonIter, anisotropy, lpcvtIter);
            // A zero handle means native remeshing failed; the reason is then kept for
            // GetLastRemeshError.
            if (retvalHandle == IntPtr.Zero) { return null; }

            // The using block destroys the temporary native mesh after its data is copied into a
            // Rhino mesh, so only the managed copy survives.
            using (Mesh retval = new Mesh(retvalHandle)) { return retval.GetRhinoMesh(); }
        }

        public Rhino.Geometry.Mesh RemeshMMGS(OBSARIA_MMGS_OPTIONS options)
        {
            IntPtr retvalHandle = Mesh_RemeshMMGS(this.registry_handle, ref options);
            if (retvalHandle == IntPtr.Zero) { return null; }

            using (Mesh retval = new Mesh(retvalHandle)) { return retval.GetRhinoMesh(); }
        }

        public static string GetLastRemeshError()
        {
            IntPtr cstr = Mesh_GetLastRemeshError();
            if (cstr == IntPtr.Zero) { return null; }
            return Marshal.PtrToStringAnsi(cstr);
        }

        public Rhino.Geometry.Mesh GetRhinoMesh()
        {
            Rhino.Geometry.Mesh retvalMesh = new Rhino.Geometry.Mesh();

            UInt32 vertexCount = Mesh_GetVertexCount(this.registry_handle);
            UInt32 triFaceCount = Mesh_GetTriFaceCount(this.registry_handle);
            UInt32 quadFaceCount = Mesh_GetQuadFaceCount(this.registry_handle);

            // MaxValue in any count is read as a native failure, and zero vertices leaves nothing
            // to build; both cases return an empty mesh instead of throwing.
            if (vertexCount == UInt32.MaxValue || triFaceCount == UInt32.MaxValue || quadFaceCount == UInt32.MaxValue || vertexCount < 1)
            {
                return new Rhino.Geometry.Mesh();
            }
            
            // Capacities are reserved up front; for example, 100 triangles and 20 quads reserve
            // 120 faces.
            retvalMesh.Vertices.Capacity = (int)vertexCount;
            retvalMesh.Faces.Capacity = (int)(triFaceCount + quadFaceCount);

            // Vertices: managed float[] of 3 × count.
            float[] vertices = new float[(int)vertexCount * 3];
            // Example: 4 vertices need 12 floats, read as (x,y,z) triples starting at j = 0, 3, 6
            // and 9.
            if (!Mesh_GetVerticesBuffer(this.registry_handle, vertices))
            { throw new Exception("Failed to read the mesh's vertices."); }

            for (int i = 0; i < vertexCount; i++)
            {
                int j = i * 3;
                retvalMesh.Vertices.Add(new Rhino.Geometry.Point3f(vertices[j], vertices[j + 1], vertices[j + 2]));
            }

            // Tri faces: managed UInt32[] of 3 × count.
            if (triFaceCount > 0)
            {
                // Triangles are added before quads, so the Rhino mesh lists every triangle first
                // and every quad after.
                UInt32[] triFaces = new UInt32[(int)triFaceCount * 3];
                if (!Mesh_GetTriFacesBuffer(this.registry_handle, triFaces))
                { throw new Exception("Failed to read the mesh's triangles."); }

                for (int i = 0; i < triFaceCount; i++)
                {
                    int j = i * 3;
                    retvalMesh.Faces.AddFace(new Rhino.Geometry.MeshFace((int)triFaces[j], (int)triFaces[j + 1], (int)triFaces[j + 2]));
                }
            }

            // Quad faces: managed UInt32[] of 4 × count.
            if (quadFaceCount > 0)
            {
                // Each quad takes four consecutive indices, so face i starts at j = 4i.
                UInt32[] quadFaces = new UInt32[(int)quadFaceCount * 4];
                if (!Mesh_GetQuadFacesBuffer(this.registry_handle, quadFaces))
                { throw new Exception("Failed to read the mesh's quads."); }

                for (int i = 0; i < quadFaceCount; i++)
                {
                    int j = i * 4;
                    retvalMesh.Faces.AddFace(new Rhino.Geometry.MeshFace((int)quadFaces[j], (int)quadFaces[j + 1], (int)quadFaces[j + 2], (int)quadFaces[j + 3]));
                }
            }

            return retvalMesh;
        }

        /// <summary>
        /// Shared by both constructors that start from an empty native mesh; it throws rather than
        /// leave a zero handle.
        /// </summary>
        void InitialiseNewMesh()
        {
            this.registry_handle = Mesh_Create();

            if (registry_handle == IntPtr.Zero)
            { throw new Exception("Failed to create Mesh instance."); }
        }

        #region IDisposable Members
        public void Dispose()
        { this.DisposeNative(); GC.SuppressFinalize(this); return; }
        /// <summary>
        /// Frees the native mesh if Dispose was never called.
        /// </summary>
        ~Mesh()
        { this.DisposeNative(); return; }
        void DisposeNative()
        {
            // Resetting to zero after destroying makes Dispose followed by finalization, or
            // repeated Dispose calls, release the handle only once.
            if (this.registry_handle != IntPtr.Zero)
            {
                Mesh_Destroy(this.registry_handle);
                this.registry_handle = IntPtr.Zero;
            }

            return;
        }
        #endregion  
    }
}
