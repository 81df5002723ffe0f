/*
 * Wraps a native scalar voxel volume, held as an nint handle, in a managed class that calls a
 * runtime library through P/Invoke to build volumes, extract meshes, combine, filter, do
 * arithmetic, sample and read or write VDB files. The public constructors fill registry_handle and
 * the cached aabb directly. Each static operation passes its input handles to a native function
 * and wraps the returned handle in a new Volume through the protected constructor, which derives
 * the bounds from active voxels and leaves the inputs untouched. UnionInPlace is the one operation
 * that changes this instance's grid, and it recomputes the cached bounds afterwards. Each Volume
 * owns its handle until Dispose or the finalizer destroys it once and sets it to zero.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino.Geometry;

namespace Obsaria
{
    /// <summary>
    /// Represents a volume.
    /// </summary>
    public class Volume : BaseVolume, IDisposable
    {
        /// <summary>
        /// Shared default bandwidth for callers. The field constructor's optional bandwidth repeats
        /// 3.0 as a literal, so changing this constant does not change that default.
        /// </summary>
        public const float DefaultBandwidth = 3f;

        #region Native Methods
        /// <summary>
        /// Every entry point uses the Cdecl convention and passes native objects as opaque nint
        /// handles. A returned handle of zero signals failure, which the public constructors check
        /// and turn into an exception.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_Create();

        /// <summary>
        /// Called only from DisposeNative, which skips a zero handle and clears the field
        /// afterwards, so the same handle is never destroyed twice.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ScalarVolume_Destroy(nint volume);

        /// <summary>
        /// Used by the copy constructor to get a second handle, so the copy and its source are each
        /// disposed on their own.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_Copy(nint volume);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_CreateFromMesh(nint mesh,
                                                               float voxelSize,
                                                               float bandwidth);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_CreateFromField(nint field,
                                                                float voxelSize,
                                                                in Region region,
                                                                float bandwidth);

        /// <summary>
        /// The blittable arrays marked In are pinned only for the duration of the call, so pointers
        /// to data, bboxMin and bboxMax are valid only inside the native function. The array length
        /// is not passed, so nx, ny and nz alone describe the size of data.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_CreateFromRawGrid([In]  float[] data,
                                                                  int nx,
                                                                  int ny,
                                                                  int nz,
                                                                  [In] double[] bboxMin,
                                                                  [In] double[] bboxMax,
                                                                  float background);

        /// <summary>
        /// The count is passed apart from the arrays, so radii must hold at least as many entries
        /// as points. The wrapper passes points.Length.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_RasteriseFromPoints([In] Vector3[] points,
                                                                      [In] float[] radii,
                                                                      uint count,
                                                                      float voxelSize,
                                                                      float bandwidth);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_RebuildLevelSet(nint volume, float bandwidth);

        /// <summary>
        /// The bool is marshaled as one byte (I1) instead of the default four-byte Win32 BOOL, to
        /// match a one-byte native flag.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_GenerateMesh(nint volume,
                                                             float isovalue,
                                                             float adaptivity,
                                                             [MarshalAs(UnmanagedType.I1)] bool
                                                                 relaxDisorientatedTriangles);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_Transform(nint volume, in Mat4 transform);

        /// <summary>
        /// Fills two caller-allocated float[3] arrays with the minimum and maximum corners and
        /// reports through its return value whether bounds exist. IsValid and
        /// ComputeAabbFromActiveVoxels both branch on that value.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool ScalarVolume_GetActiveBounds(nint volume,
                                                                [Out] float[] outMin,
                                                                [Out] float[] outMax);

        /// <summary>
        /// Returns a uint, and IsValid treats uint.MaxValue as a failure value rather than as a
        /// real voxel count.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint ScalarVolume_GetActiveVoxelCount(nint volume);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ScalarVolume_GetActiveVoxelCoords(nint volume,
                                                                     [Out] float[] buffer);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern float ScalarVolume_GetVoxelSize(nint volume);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_Union(nint volumeA, nint volumeB);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_Difference(nint volumeA, nint volumeB);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_Intersection(nint volumeA, nint volumeB);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ScalarVolume_UnionInPlace(nint volumeA, nint volumeB);

        /// <summary>
        /// The masked entry points accept a zero mask handle, which the wrappers send when no mask
        /// Volume is given. invertMask is passed as the int 0 or 1 rather than as a marshaled bool.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_Offset(nint volume,
                                                       float offset,
                                                       nint mask,
                                                       float maskMin,
                                                       float maskMax,
                                                       int invertMask);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_MeanFilter(nint volume,
                                                           float radius,
                                                           nint mask,
                                                           float maskMin,
                                                           float maskMax,
                                                           int invertMask);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_GaussianFilter(nint volume,
                                                               float radius,
                                                               nint mask,
                                                               float maskMin,
                                                               float maskMax,
                                                               int invertMask);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_MedianFilter(nint volume,
                                                             float radius,
                                                             nint mask,
                                                             float maskMin,
                                                             float maskMax,
                                                             int invertMask);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_Dilate(nint volume, uint iterations);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_Erode(nint volume, uint iterations);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_Laplacian(nint volume,
                                                          uint iterations,
                                                          nint mask,
                                                          float maskMin,
                                                          float maskMax,
                                                          int invertMask);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_MeanCurvature(nint volume,
                                                              uint iterations,
                                                              nint mask,
                                                              float maskMin,
                                                              float maskMax,
                                                              int invertMask);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_Fillet(nint volume,
                                                       uint iterations,
                                                       nint mask,
                                                       float maskMin,
                                                       float maskMax,
                                                       int invertMask);

        /// <summary>
        /// Unlike the masked entry points, isSDF and dense are marshaled as one-byte bools.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_SolveEikonalEquation(
            nint volume,
            float isovalue,
            uint iterations,
            [MarshalAs(UnmanagedType.I1)] bool isSDF,
            [MarshalAs(UnmanagedType.I1)] bool dense);

        // Scalar-Volume Arithmetic
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_Add(nint a, nint b);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_Multiply(nint a, nint b);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_Subtract(nint a, nint b, int reverse);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_Divide(nint a, nint b, int reverse);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_AddConstant(nint volume, float value);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_MultiplyConstant(nint volume, float value);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_SubtractConstant(nint volume, float value, int reverse);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_DivideConstant(nint volume, float value, int reverse);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_Negate(nint volume);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_Abs(nint volume);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_Resample(nint volume, float voxelSize);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ScalarVolume_SampleAtPointsMasked(nint volume,
                                                                     [In] Vector3[] points,
                                                                     uint count,
                                                                     [Out] float[] outValues,
                                                                     [Out] int[] outActive);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_MeanCurvatureField(nint volume);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_AdvectLevelSet(nint volume, nint velocity, float time);

        /// <summary>
        /// names is an array of pointers to UTF-8 strings that TryWriteVdbFile allocates and frees.
        /// path is converted to a temporary UTF-8 buffer by the LPUTF8Str attribute.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool ScalarVolume_WriteVdbFile([In] nint[] volumes,
                                                             [In] nint[] names,
                                                             uint count,
                                                             [MarshalAs(UnmanagedType.LPUTF8Str)]
                                                             string path,
                                                             float scale);

        /// <summary>
        /// Returns a pointer to a UTF-8 message. TryWriteVdbFile reads it only after a failed write
        /// and copies the text into a managed string without freeing the pointer.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_GetLastWriteError();

        /// <summary>
        /// Returns a handle to a collection of grids rather than a single volume, or zero on
        /// failure. After a failure, ScalarVolume_GetLastReadError supplies the message.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_ReadVdbFile([MarshalAs(UnmanagedType.LPUTF8Str)]
                                                            string path,
                                                            float scale);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint ScalarVolume_GetLastReadError();

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint VdbFileGrids_GetCount(nint grids);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint VdbFileGrids_GetName(nint grids, uint index);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint VdbFileGrids_GetReason(nint grids, uint index);

        /// <summary>
        /// TryReadVdbFile wraps each non-zero result in a new Volume that then destroys it on
        /// Dispose. A zero result marks a grid without a volume, whose text comes from
        /// VdbFileGrids_GetReason.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint VdbFileGrids_TakeVolume(nint grids, uint index);

        /// <summary>
        /// Called from a finally block, so the collection handle is released even when building the
        /// managed list throws.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void VdbFileGrids_Destroy(nint grids);
        #endregion // Native Methods

        #region Public Properties
        /// <inheritdoc/>
        public override uint ActiveVoxelCount => GetActiveVoxelCount();

        /// <inheritdoc/>
        public override float VoxelSize => GetVoxelSize();

        /// <summary>
        /// Checks if the volume is "valid". If true, some arithmetic like addition or subtraction
        /// is possible.
        /// </summary>
        public override bool IsValid
        {
            get
            {
                // The checks run from cheapest to costliest. A zero handle fails at once, a count
                // of uint.MaxValue fails, any positive count succeeds, and only an empty grid
                // falls through to the native bounds query.
                if (registry_handle == nint.Zero)
                {
                    return false;
                }

                // Reading ActiveVoxelCount makes a fresh native call each time, because the count
                // is not cached.
                uint voxelCount = ActiveVoxelCount;
                if (voxelCount == uint.MaxValue)
                {
                    return false;
                }
                if (voxelCount >= 1)
                {
                    return true;
                }

                // Accepts volumes that while internally are "empty" (deactivated) but still have
                // valid background.
                return ScalarVolume_GetActiveBounds(registry_handle, new float[3], new float[3]);
            }
        }

        /// <inheritdoc/>
        public override float[] ActiveVoxelCoordinates
        {
            get
            {
                // Returns null, not an empty array, both for an invalid volume and, through
                // GetActiveVoxelCoords, for a valid volume with no active voxels.
                if (IsValid)
                {
                    return GetActiveVoxelCoords();
                }

                return null;
            }
        }
        #endregion // Public Properties

        #region Constructor
        /// <inheritdoc/>
        protected Volume(nint registryHandle) : base(registryHandle)
        {
            // Handles returned by native operations come with no managed bounds, so the AABB is
            // derived from the active voxels when the handle is wrapped. A zero handle from a
            // failed operation yields AABB.Invalid() instead of an exception.
            aabb = ComputeAabbFromActiveVoxels();
        }

        // Calculates the AABB from the active voxels of the volume.
        private AABB ComputeAabbFromActiveVoxels()
        {
            // Failed native operations hand the protected constructor a zero handle, so the bounds
            // query is skipped for it.
            if (registry_handle == nint.Zero)
            {
                return AABB.Invalid();
            }

            float[] minBuffer = new float[3];
            float[] maxBuffer = new float[3];
            // The buffers are read only when the call returns true. A false result gives
            // AABB.Invalid() without looking at them.
            if (ScalarVolume_GetActiveBounds(registry_handle, minBuffer, maxBuffer))
            {
                return new AABB(new Vector3(minBuffer[0], minBuffer[1], minBuffer[2]),
                                new Vector3(maxBuffer[0], maxBuffer[1], maxBuffer[2]));
            }

            return AABB.Invalid();
        }

        /// <summary>
        /// Default constructor for Volume. Creates an empty volume.
        /// </summary>
        public Volume()
        {
            // Only the handle is set here. aabb is not assigned in this constructor, unlike in the
            // other public constructors.
            registry_handle = ScalarVolume_Create();
            if (registry_handle == nint.Zero)
            {
                throw new Exception("Failed to create Volume instance.");
            }
        }

        /// <summary>
        /// Constructor that creates a deep copy of another Volume instance.
        /// </summary>
        /// <param name="other">Volume to copy from.</param>
        /// <exception cref="Exception">Thrown when the deep copy fails.</exception>
        public Volume(Volume other)
        {
            // Reading other.registry_handle throws NullReferenceException when other is null,
            // before any native call is made.
            registry_handle = ScalarVolume_Copy(other.registry_handle);
            if (registry_handle == nint.Zero)
            {
                throw new Exception("Failed to create deep copy of Volume instance.");
            }

            // The bounds are copied from the source rather than queried again from the new native
            // copy.
            aabb = other.aabb;
        }

        /// <summary>
        /// Constructor that creates a volume from a Rhino mesh.
        /// </summary>
        /// <param name="rhinoMesh">Mesh to create the volume from.</param>
        /// <param name="voxelSize">Size of voxels in world units.</param>
        /// <param name="bandwidth">Bandwidth of the level set. Affects the parameters of some operations. 3.0 is safe.</param>
        /// <exception cref="Exception">Thrown when the construction from mesh fails.</exception>
        public Volume(Rhino.Geometry.Mesh rhinoMesh, float voxelSize, float bandwidth)
        {
            using Mesh mesh = new Mesh(rhinoMesh);
            // The temporary Mesh wrapper lives only until the constructor ends. The using
            // declaration disposes it after the native call, including when the exception below is
            // thrown.
            registry_handle = ScalarVolume_CreateFromMesh(mesh.registry_handle, voxelSize, bandwidth);
            if (registry_handle == nint.Zero)
            {
                throw new Exception("Failed to create Volume instance from Rhino mesh.");
            }

            // The bounds come from the Rhino mesh's bounding box (GetBoundingBox(true)), not from
            // active voxels. They can therefore differ from what ComputeAabbFromActiveVoxels would
            // return for the same volume.
            BoundingBox rhinoBBox = rhinoMesh.GetBoundingBox(true);
            Vector3 min = new Vector3(rhinoBBox.Min.X, rhinoBBox.Min.Y, rhinoBBox.Min.Z);
            Vector3 max = new Vector3(rhinoBBox.Max.X, rhinoBBox.Max.Y, rhinoBBox.Max.Z);
            aabb = new AABB(min, max);
        }

        /// <summary>
        /// Constructor that creates a volume from a field.
        /// </summary>
        /// <param name="field">Field to create the volume from.</param>
        /// <param name="voxelSize">Size of voxels in world units.</param>
        /// <param name="region">Region in world space the volume will occupy.</param>
        /// <param name="bandwidth">Bandwidth of the level set. Affects the parameters of some operations. 3.0 is safe.</param>
        /// <exception cref="Exception">Thrown when the construction from field fails.</exception>
        public Volume(Field field, float voxelSize, Region region, float bandwidth = 3.0f)
        {
            // Reading field.RegistryHandle throws NullReferenceException when field is null,
            // before any native call is made. region is passed by read-only reference.
            registry_handle = ScalarVolume_CreateFromField(field.RegistryHandle, voxelSize, region, bandwidth);
            if (registry_handle == nint.Zero)
            {
                throw new Exception("Failed to create Volume instance from field.");
            }

            // The cached bounds equal the requested region exactly, wherever the field actually
            // produces active voxels.
            Vector3 min = new Vector3(region.Min.X, region.Min.Y, region.Min.Z);
            Vector3 max = new Vector3(region.Max.X, region.Max.Y, region.Max.Z);
            aabb = new AABB(min, max);
        }

        /// <summary>
        /// Construct from a raw grid.
        /// </summary>
        /// <param name="data">Raw grid data in z-major order</param>
        /// <param name="nx">Grid size in x</param>
        /// <param name="ny">Grid size in y</param>
        /// <param name="nz">Grid size in z</param>
        /// <param name="min">Minimum AABB grid coordinate</param>
        /// <param name="max">Maximum AABB grid coordinate</param>
        /// <param name="background">Background value used for voxels outside the grid</param>
        /// <exception cref="Exception">Thrown on failure</exception>
        public Volume(float[] data, int nx, int ny, int nz, Vector3 min, Vector3 max, float background)
        {
            // The corners are copied into three-element double arrays to match the native
            // signature, while min and max become the cached AABB unchanged. The caller must
            // supply nx*ny*nz values, for example 4*4*4 = 64 floats.
            double[] bboxMin = new double[] { min.X, min.Y, min.Z };
            double[] bboxMax = new double[] { max.X, max.Y, max.Z };
            registry_handle = ScalarVolume_CreateFromRawGrid(data, nx, ny, nz, bboxMin, bboxMax, background);
            if (registry_handle == nint.Zero)
            {
                throw new Exception("Failed to create Volume instance from raw grid.");
            }

            aabb = new AABB(min, max);
        }

        /// <summary>
        /// Construct from points with individual radii. Best used for small fixed data sets.
        /// </summary>
        /// <param name="points">Point coordinates.</param>
        /// <param name="radii">Point radii.</param>
        /// <param name="voxelSize">Voxel size.</param>
        /// <param name="bandwidth">Level set bandwidth.</param>
        public Volume(Vector3[] points, float[] radii, float voxelSize, float bandwidth)
        {
            // Unlike the other public constructors, a zero handle from rasterisation is not turned
            // into an exception here, so IsValid is the way to detect a failure. A null points
            // array throws NullReferenceException at points.Length.
            registry_handle = ScalarVolume_RasteriseFromPoints(points, radii, (uint)points.Length, voxelSize, bandwidth);

            // The bounds start at the first point so that Include grows the box from a real
            // position. With no points, the default AABB is used instead.
            AABB bounds = points.Length > 0 ? AABB.FromVector3(points[0]) : new AABB();
            foreach (Vector3 point in points)
            {
                bounds.Include(point);
            }

            // The largest radius goes to ExpandUniform, so one value covers every point's sphere.
            // radii.Max() throws InvalidOperationException when radii is empty.
            bounds.ExpandUniform(radii.Max());
            aabb = bounds;
        }
        #endregion // Constructor

        /// <summary>
        /// Generates a mesh from the volume using marching cubes.
        /// </summary>
        /// <param name="isovalue">Isovalue to extract the mesh from.</param>
        /// <param name="adaptivity">Mesh adaptivity (0 to 1).</param>
        /// <param name="relaxDisorientatedTriangles">Whether to relax disorientated triangles.</param>
        /// <returns>Internal Mesh instance.</returns>
        private Mesh GenerateInternalMesh(float isovalue,
                                  float adaptivity,
                                  bool relaxDisorientatedTriangles)
        {
            // The native mesh handle is wrapped directly in an internal Mesh without a zero check.
            // isovalue selects the level of the surface, and GenerateMesh defaults it to 0.
            nint meshPointer = ScalarVolume_GenerateMesh(registry_handle,
                                                         isovalue,
                                                         adaptivity,
                                                         relaxDisorientatedTriangles);
            return new Mesh(meshPointer);
        }

        /// <summary>
        /// Returns the volume as a Rhino mesh.
        /// </summary>
        public Rhino.Geometry.Mesh GenerateMesh(float isovalue = 0,
                                                float adaptivity = 0,
                                                bool relaxDisorientatedTriangles = false)
        {
            using Mesh mesh = GenerateInternalMesh(isovalue,
                                                   adaptivity,
                                                   relaxDisorientatedTriangles);
            // The using declaration disposes the internal Mesh when this method returns, after
            // GetRhinoMesh has built the returned Rhino mesh.
            return mesh.GetRhinoMesh();
        }

        /// <summary>
        /// Returns a transformed copy of the volume.
        /// </summary>
        /// <param name="volume">Volume to transform.</param>
        /// <param name="transform">Transform to apply.</param>
        /// <returns>Copy of the volume with the transformation applied.</returns>
        public static Volume Transform(Volume volume, Mat4 transform)
        {
            // The result's AABB is recomputed from its active voxels by the protected constructor
            // rather than derived by transforming the input's box. transform is passed by
            // read-only reference.
            return new Volume(ScalarVolume_Transform(volume.registry_handle, transform));
        }

        /// <summary>
        /// Rebuilds the level set so that it has a uniform bandwidth.
        /// </summary>
        /// <param name="volume">Volume to rebuild the level set for.</param>
        /// <param name="bandwidth">Level set bandwidth.</param>
        /// <returns>Copy of the volume with the rebuilt level set.</returns>
        public static Volume RebuildLevelSet(Volume volume, float bandwidth)
        {
            // The object initializer runs after the protected constructor, so the AABB computed
            // from active voxels is replaced by the input's cached AABB.
            return new Volume(ScalarVolume_RebuildLevelSet(volume.registry_handle,
                                                           bandwidth))
            { aabb = volume.aabb };
        }

        /// <summary>
        /// Performs a union with another volume.
        /// </summary>
        public static Volume Union(Volume volume, Volume other)
        {
            // Neither input is changed or disposed, so the caller still owns both. The result's
            // bounds come from its own active voxels.
            nint resultPointer = ScalarVolume_Union(volume.registry_handle, other.registry_handle);
            return new Volume(resultPointer);
        }

        /// <summary>
        /// Performs a union with another volume in place.
        /// </summary>
        /// <param name="other">Volume to perform a union with.</param>
        public void UnionInPlace(Volume other)
        {
            // Changes this volume's grid, so the cached AABB is taken again from the active voxels.
            ScalarVolume_UnionInPlace(registry_handle, other.registry_handle);
            // Recomputing after the native call keeps the cached box in step with the grid, since
            // the union can enlarge the active region.
            aabb = ComputeAabbFromActiveVoxels();
        }

        /// <summary>
        /// Performs a difference operation with another volume.
        /// </summary>
        public static Volume Difference(Volume volume, Volume other)
        {
            nint resultPointer = ScalarVolume_Difference(volume.registry_handle, other.registry_handle);
            return new Volume(resultPointer);
        }

        /// <summary>
        /// Performs an intersection with another volume.
        /// </summary>
        public static Volume Intersection(Volume volume, Volume other)
        {
            nint resultPointer = ScalarVolume_Intersection(volume.registry_handle, other.registry_handle);
            return new Volume(resultPointer);
        }

        /// <summary>
        /// Returns a level-set copy of the volume with an offset applied.
        /// </summary>
        public static Volume Offset(Volume volume, float offset, Volume mask = null,
            float maskMin = 0.0f, float maskMax = 1.0f, bool invertMask = false)
        {
            // A null mask is sent as a zero handle, and maskMin, maskMax and invertMask are passed
            // regardless, with defaults 0, 1 and false sent as 0.
            nint maskHandle = mask != null ? mask.registry_handle : nint.Zero;
            nint resultPointer = ScalarVolume_Offset(volume.registry_handle,
                                                   offset,
                                                   maskHandle,
                                                   maskMin,
                                                   maskMax,
                                                   invertMask ? 1 : 0);
            return new Volume(resultPointer);
        }

        /// <summary>
        /// Returns a copy of the volume with mean filter opening applied.
        /// </summary>
        public static Volume MeanFilter(Volume volume, float radius, Volume mask = null,
            float maskMin = 0.0f, float maskMax = 1.0f, bool invertMask = false)
        {
            // Uses the same mask handling as Offset. radius is forwarded to the native filter
            // unchanged.
            nint maskHandle = mask != null ? mask.registry_handle : nint.Zero;
            nint resultPointer = ScalarVolume_MeanFilter(volume.registry_handle,
                                                       radius,
                                                       maskHandle,
                                                       maskMin,
                                                       maskMax,
                                                       invertMask ? 1 : 0);
            return new Volume(resultPointer);
        }

        /// <summary>
        /// Returns a copy of the volume with Gaussian opening applied.
        /// </summary>
        public static Volume GaussianFilter(Volume volume, float radius, Volume mask = null,
            float maskMin = 0.0f, float maskMax = 1.0f, bool invertMask = false)
        {
            // Follows the same pattern as MeanFilter, calling the Gaussian entry point.
            nint maskHandle = mask != null ? mask.registry_handle : nint.Zero;
            nint resultPointer = ScalarVolume_GaussianFilter(volume.registry_handle,
                                                           radius,
                                                           maskHandle,
                                                           maskMin,
                                                           maskMax,
                                                           invertMask ? 1 : 0);
            return new Volume(resultPointer);
        }

        /// <summary>
        /// Returns a copy of the volume with median filter opening applied.
        /// </summary>
        public static Volume MedianFilter(Volume volume, float radius, Volume mask = null,
            float maskMin = 0.0f, float maskMax = 1.0f, bool invertMask = false)
        {
            // Follows the same pattern as MeanFilter, calling the median entry point.
            nint maskHandle = mask != null ? mask.registry_handle : nint.Zero;
            nint resultPointer = ScalarVolume_MedianFilter(volume.registry_handle,
                                                         radius,
                                                         maskHandle,
                                                         maskMin,
                                                         maskMax,
                                                         invertMask ? 1 : 0);
            return new Volume(resultPointer);
        }

        /// <summary>
        /// Returns a copy of the volume with n dilation iterations applied.
        /// </summary>
        public static Volume Dilate(Volume volume, uint iterations)
        {
            // iterations is a uint, so negative counts cannot be expressed, and zero is forwarded
            // as is.
            nint resultPointer = ScalarVolume_Dilate(volume.registry_handle, iterations);
            return new Volume(resultPointer);
        }

        /// <summary>
        /// Returns a copy of the volume with n erosion iterations applied.
        /// </summary>
        public static Volume Erode(Volume volume, uint iterations)
        {
            // Mirrors Dilate: the iteration count goes straight to the native call, and a zero
            // result handle yields an invalid Volume.
            nint resultPointer = ScalarVolume_Erode(volume.registry_handle, iterations);
            return new Volume(resultPointer);
        }

        /// <summary>
        /// Returns a copy of the volume with n Laplacian iterations applied.
        /// </summary>
        public static Volume Laplacian(Volume volume, uint iterations, Volume mask = null,
            float maskMin = 0.0f, float maskMax = 1.0f, bool invertMask = false)
        {
            // Iteration-based smoothing that uses the same optional mask parameters as the
            // radius-based filters.
            nint maskHandle = mask != null ? mask.registry_handle : nint.Zero;
            nint resultPointer = ScalarVolume_Laplacian(volume.registry_handle,
                                                      iterations,
                                                      maskHandle,
                                                      maskMin,
                                                      maskMax,
                                                      invertMask ? 1 : 0);
            return new Volume(resultPointer);
        }

        /// <summary>
        /// Returns a copy of the volume smoothed using mean curvature flow.
        /// </summary>
        public static Volume MeanCurvature(Volume volume, uint iterations, Volume mask = null,
            float maskMin = 0.0f, float maskMax = 1.0f, bool invertMask = false)
        {
            // Same shape as Laplacian, calling the mean-curvature entry point.
            nint maskHandle = mask != null ? mask.registry_handle : nint.Zero;
            nint resultPointer = ScalarVolume_MeanCurvature(volume.registry_handle,
                                                          iterations,
                                                          maskHandle,
                                                          maskMin,
                                                          maskMax,
                                                          invertMask ? 1 : 0);
            return new Volume(resultPointer);
        }

        /// <summary>
        /// Returns a copy of the volume smoothed using 1st order fillet (SDF trilinear filter).
        /// </summary>
        public static Volume Fillet(Volume volume, uint iterations, Volume mask = null,
            float maskMin = 0.0f, float maskMax = 1.0f, bool invertMask = false)
        {
            // Same shape as Laplacian, calling the fillet entry point.
            nint maskHandle = mask != null ? mask.registry_handle : nint.Zero;
            nint resultPointer = ScalarVolume_Fillet(volume.registry_handle,
                                                   iterations,
                                                   maskHandle,
                                                   maskMin,
                                                   maskMax,
                                                   invertMask ? 1 : 0);
            return new Volume(resultPointer);
        }

        /// <summary>
        /// Forwards isovalue, the iteration count and the two flags, with dense defaulting to
        /// false. The result is wrapped like every other operation, so a failure shows up only as
        /// IsValid being false.
        /// </summary>
        public static Volume SolveEikonalEquation(Volume volume, float isovalue, uint iterations, bool isSDF, bool dense = false)
        {
            nint resultPointer = ScalarVolume_SolveEikonalEquation(volume.registry_handle, isovalue, iterations, isSDF, dense);
            return new Volume(resultPointer);
        }


        // Scalar - volume arithmetic
        public static Volume Add(Volume a, Volume b)
        {
            // The two-volume arithmetic functions return a new volume and change neither operand.
            // A zero result handle gives an invalid Volume rather than an exception.
            nint resultPointer = ScalarVolume_Add(a.registry_handle, b.registry_handle);
            return new Volume(resultPointer);
        }

        public static Volume Multiply(Volume a, Volume b)
        {
            nint resultPointer = ScalarVolume_Multiply(a.registry_handle, b.registry_handle);
            return new Volume(resultPointer);
        }

        /// <summary>
        /// reverse is converted to the int 1 or 0 that the native signature expects, and false is
        /// the default.
        /// </summary>
        public static Volume Subtract(Volume a, Volume b, bool reverse = false)
        {
            nint resultPointer = ScalarVolume_Subtract(a.registry_handle, b.registry_handle, reverse ? 1 : 0);
            return new Volume(resultPointer);
        }

        /// <summary>
        /// Same pattern as Subtract, with the reverse flag forwarded as 1 or 0.
        /// </summary>
        public static Volume Divide(Volume a, Volume b, bool reverse = false)
        {
            nint resultPointer = ScalarVolume_Divide(a.registry_handle, b.registry_handle, reverse ? 1 : 0);
            return new Volume(resultPointer);
        }

        /// <summary>
        /// The constant variants pass one float in place of a second volume handle.
        /// </summary>
        public static Volume AddConstant(Volume a, float value)
        {
            nint resultPointer = ScalarVolume_AddConstant(a.registry_handle, value);
            return new Volume(resultPointer);
        }

        public static Volume MultiplyConstant(Volume a, float value)
        {
            nint resultPointer = ScalarVolume_MultiplyConstant(a.registry_handle, value);
            return new Volume(resultPointer);
        }

        public static Volume SubtractConstant(Volume a, float value, bool reverse = false)
        {
            nint resultPointer = ScalarVolume_SubtractConstant(a.registry_handle, value, reverse ? 1 : 0);
            return new Volume(resultPointer);
        }

        /// <summary>
        /// value is forwarded without a check, so a zero divisor reaches the native side unchanged.
        /// </summary>
        public static Volume DivideConstant(Volume a, float value, bool reverse = false)
        {
            nint resultPointer = ScalarVolume_DivideConstant(a.registry_handle, value, reverse ? 1 : 0);
            return new Volume(resultPointer);
        }

        /// <summary>
        /// Returns a new volume, leaving the input as it was.
        /// </summary>
        public static Volume Negate(Volume a)
        {
            nint resultPointer = ScalarVolume_Negate(a.registry_handle);
            return new Volume(resultPointer);
        }

        public static Volume Abs(Volume a)
        {
            nint resultPointer = ScalarVolume_Abs(a.registry_handle);
            return new Volume(resultPointer);
        }

        /// <summary>
        /// The result's VoxelSize is read from its native handle. voxelSize here is only the
        /// requested value passed along.
        /// </summary>
        public static Volume Resample(Volume a, float voxelSize)
        {
            nint resultPointer = ScalarVolume_Resample(a.registry_handle, voxelSize);
            return new Volume(resultPointer);
        }

        /// <summary>
        /// Produces a new scalar volume from the input's handle. The input is unchanged and the
        /// result's bounds come from its own active voxels.
        /// </summary>
        public static Volume MeanCurvatureField(Volume a)
        {
            nint resultPointer = ScalarVolume_MeanCurvatureField(a.registry_handle);
            return new Volume(resultPointer);
        }

        /// <summary>
        /// Samples the volume at the provided world points, reporting which voxels are active
        /// (defined) versus background/undefined. Values for inactive voxels are unspecified and
        /// should be ignored. Volume is read-only.
        /// </summary>
        public void SampleAtPoints(Vector3[] points,
                                   out float[] values,
                                   out bool[] active)
        {
            // A null points array counts as empty, so both out arrays come back empty and no
            // native call is made.
            int count = points != null ? points.Length : 0;
            values = new float[count];
            active = new bool[count];
            if (count == 0)
            {
                return;
            }

            // The native side writes one int per point, and the loop below converts these to
            // bools, for example {1, 0, 1} becomes {true, false, true}.
            int[] activeBytes = new int[count];
            // values is filled directly by the native call as an Out array already sized to count.
            ScalarVolume_SampleAtPointsMasked(registry_handle,
                                              points,
                                              (uint)count,
                                              values,
                                              activeBytes);
            for (int i = 0; i < count; i++)
            {
                active[i] = activeBytes[i] != 0;
            }
        }

        public static Volume AdvectLevelSet(Volume volume, VectorVolume velocity, float time)
        {
            // velocity's handle is read through the VectorVolume's public RegistryHandle property,
            // and time is forwarded unchanged.
            nint resultPointer = ScalarVolume_AdvectLevelSet(volume.registry_handle,
                                                           velocity.RegistryHandle,
                                                           time);
            return new Volume(resultPointer);
        }

        /// <summary>
        /// Writes scalar volumes to an OpenVDB file in the order supplied.
        /// </summary>
        public static bool TryWriteVdbFile(IReadOnlyList<Volume> volumes,
                                   IReadOnlyList<string> names,
                                   string path,
                                   float scale,
                                   out string error)
        {
            // Mismatched counts throw before any unmanaged memory is allocated, for example two
            // volumes with three names.
            if (names.Count != volumes.Count)
            {
                throw new ArgumentException("Every volume needs one name.", nameof(names));
            }

            // Only the handles are copied. The Volume objects stay reachable through volumes,
            // which GC.KeepAlive below holds until the write has returned.
            nint[] volumeHandles = volumes.Select(volume => volume.registry_handle).ToArray();
            // The entries start at zero, so if an allocation throws part-way, the finally block
            // frees the entries already filled and passes zero for the rest, which FreeCoTaskMem
            // ignores.
            nint[] nameHandles = new nint[names.Count];
            bool result;
            try
            {
                for (int index = 0; index < names.Count; index++)
                {
                    // Each name is copied into unmanaged UTF-8 memory because the native signature
                    // takes raw pointers rather than marshaled strings.
                    nameHandles[index] = Marshal.StringToCoTaskMemUTF8(names[index]);
                }
                result = ScalarVolume_WriteVdbFile(volumeHandles,
                                       nameHandles,
                                       (uint)volumeHandles.Length,
                                       path,
                                       scale);
            }
            finally
            {
                // Frees every name buffer whether the write succeeded, returned false or threw.
                foreach (nint handle in nameHandles) Marshal.FreeCoTaskMem(handle);
            }
            // Keeps the list, and through it each Volume, reachable until the native write has
            // finished, so no finalizer can destroy a handle while it is still in use.
            GC.KeepAlive(volumes);
            // The error text is fetched and copied only when the write fails. On success, error is
            // null.
            error = result ? null : Marshal.PtrToStringUTF8(ScalarVolume_GetLastWriteError());
            return result;
        }

        /// <summary>
        /// Reads float scalar grids from an OpenVDB file.
        /// </summary>
        /// <param name="path">VDB file path.</param>
        /// <param name="scale">Length multiplier applied to grid transforms.</param>
        /// <param name="grids">Read grids, including named unsupported grid failures.</param>
        /// <param name="error">Failure message when the file cannot be read.</param>
        public static bool TryReadVdbFile(string path, float scale,
                                          out List<VdbFileGrid> grids, out string error)
        {
            nint fileGrids = ScalarVolume_ReadVdbFile(path, scale);
            // A zero handle means no collection was produced. grids is set to null and the read
            // error is copied into error.
            if (fileGrids == nint.Zero)
            {
                grids = null;
                error = Marshal.PtrToStringUTF8(ScalarVolume_GetLastReadError());
                return false;
            }

            try
            {
                uint count = VdbFileGrids_GetCount(fileGrids);
                // The uint count is cast to int only to size the list's initial capacity.
                grids = new List<VdbFileGrid>((int)count);
                for (uint index = 0; index < count; index++)
                {
                    // Each non-zero handle taken here is wrapped below in a Volume, which from
                    // then on is responsible for destroying it.
                    nint volume = VdbFileGrids_TakeVolume(fileGrids, index);
                    // PtrToStringUTF8 copies the name into a managed string, so it stays valid
                    // after VdbFileGrids_Destroy runs in the finally block.
                    string gridName = Marshal.PtrToStringUTF8(
                        VdbFileGrids_GetName(fileGrids, index));
                    // The reason text is fetched only for a grid with no volume. A wrapped volume
                    // gets a null Reason, and a grid with a reason gets a null Volume.
                    grids.Add(volume == nint.Zero
                        ? new VdbFileGrid(gridName, null,
                            Marshal.PtrToStringUTF8(
                                VdbFileGrids_GetReason(fileGrids, index)))
                        : new VdbFileGrid(gridName, new Volume(volume), null));
                }
            }
            finally
            {
                // Runs even when an exception stops the loop early. Volumes already wrapped are
                // released through their own Dispose or finalizer.
                VdbFileGrids_Destroy(fileGrids);
            }
            // The overall read succeeds even when some grids have no volume; those failures appear
            // only in each grid's Reason.
            error = null;
            return true;
        }

        /// <summary>
        /// Read-only scalar grid returned from an OpenVDB file.
        /// </summary>
        public sealed class VdbFileGrid
        {
            /// <summary>
            /// Immutable record of one grid read from a file: its name plus either a wrapped Volume
            /// or a reason string.
            /// </summary>
            public VdbFileGrid(string name, Volume volume, string reason)
            {
                Name = name;
                Volume = volume;
                Reason = reason;
            }

            public string Name { get; }
            /// <summary>
            /// Null when the grid carries a reason instead of a volume. The caller owns a non-null
            /// Volume and disposes it.
            /// </summary>
            public Volume Volume { get; }
            public string Reason { get; }
        }

        /// <summary>
        /// Lets other classes in the assembly wrap an existing native handle. The new Volume
        /// destroys the handle on Dispose or finalization, so nothing else may destroy it.
        /// </summary>
        internal static Volume FromHandle(nint handle) => new Volume(handle);
        #region Private Methods
        private uint GetActiveVoxelCount()
        {
            // Called on every read of ActiveVoxelCount, so each access is a separate native query.
            return ScalarVolume_GetActiveVoxelCount(registry_handle);
        }

        private float GetVoxelSize()
        {
            return ScalarVolume_GetVoxelSize(registry_handle);
        }

        private float[] GetActiveVoxelCoords()
        {
            // Queries the count twice, once here and once for the buffer size. For example, 10
            // active voxels give a 30-float buffer, three floats per voxel, while a zero count
            // returns null.
            if (ActiveVoxelCount > 0)
            {
                float[] buffer = new float[ActiveVoxelCount * 3];
                ScalarVolume_GetActiveVoxelCoords(registry_handle, buffer);
                return buffer;
            }
            return null;
        }

        public void Dispose()
        {
            // Releasing the native handle first lets SuppressFinalize stop the finalizer from
            // running DisposeNative a second time.
            DisposeNative();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the native handle when a Volume is collected without Dispose having been
        /// called.
        /// </summary>
        ~Volume() => DisposeNative();

        private void DisposeNative()
        {
            // The zero check makes a second Dispose harmless. It also covers volumes that wrap a
            // zero result from a failed native operation.
            if (registry_handle != nint.Zero)
            {
                ScalarVolume_Destroy(registry_handle);
                // Clearing the field after destruction keeps any later Dispose or finalizer from
                // passing the freed handle back to the native side.
                registry_handle = nint.Zero;
            }
        }
        #endregion // Private Methods
    }
}
