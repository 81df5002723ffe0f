using System.Runtime.InteropServices;
using System.Text;
using Rhino.Geometry;

namespace Obsaria
{
    /// <summary>
    /// Owns one native field handle, destroyed once on Dispose or finalization. Combining
    /// operations return new Fields with their own handles. Remap and Transform swap this
    /// instance's handle instead.
    /// </summary>
    public class Field : IField, IDisposable
    {
        #region DllImporta definition
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_Copy(IntPtr field);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Field_Destroy(IntPtr field);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern float Field_EvaluateAtPoint(IntPtr field, in Vector3 point);

        /// <summary>
        /// The native side returns a one-byte bool. I1 stops the marshaller from reading a
        /// four-byte Win32 BOOL.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool Field_EvaluateGradient(
            IntPtr field,
            in Vector3 point,
            out Vector3 gradient);

        /// <summary>
        /// Returns a native array of count floats that the caller releases with FreeFloatArray.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_EvaluateAtPoints(IntPtr field, [In] Vector3[] points, uint count);

        /// <summary>
        /// [Out] copies the native writes back into the managed outBuffer.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool Field_EvaluateGradientAtPointsInto(
            IntPtr field,
            [In] Vector3[] points,
            uint count,
            [Out] float[] outBuffer);

        /// <summary>
        /// The returned struct refers to native buffers. Release them with FreeContourData once the
        /// data has been copied.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern ContourData Field_GenerateContour(IntPtr field, in Region region, float minFeatureSize);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FreeContourData(in ContourData data);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FreeFloatArray(IntPtr data);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_Remap(IntPtr field, IntPtr fieldX, IntPtr fieldY, IntPtr fieldZ);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_Transform(IntPtr field, in Mat4 transform);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_Constant(float value);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_X();

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_Y();

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_Z();

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_Point(in Vector3 point);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_LineSegment(in LineSegment lineSegment);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_Polyline([In] Vector3[] points, uint count);

        /// <summary>
        /// The managed name differs from the exported symbol, so EntryPoint names the export.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", EntryPoint = "ImplicitGeometry_Capsules", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_Capsules(
            [In] LineSegment[] capsules,
            [In] float[] radiiStart,
            [In] float[] radiiEnd,
            uint count,
            [In] uint[] groups,
            IntPtr filletRadius);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_Spheres(
            [In] Vector3[] centers,
            [In] float[] radii,
            uint count,
            IntPtr filletRadius);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_Instances(
            IntPtr baseField, Vector3 baseMin, Vector3 baseMax,
            [In] Mat4[] transforms, uint count, IntPtr filletRadius);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_MorphCells(
            IntPtr baseField, Vector3 baseMin, Vector3 baseMax,
            [In] float[] cages, uint count, IntPtr filletRadius);

        /// <summary>
        /// Returns an int flag rather than a bool. TryGetAabb treats any non-zero value as success.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Field_GetAabb(IntPtr field, out Vector3 min, out Vector3 max);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool Field_TightBounds(
            IntPtr field, Vector3 seedMin, Vector3 seedMax, uint maxDepth,
            out Vector3 outMin, out Vector3 outMax);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_FromSamplePoints(
            [In] Vector3[] points,
            [In] float[] values,
            uint count,
            uint nearestPoints,
            float extrapolationThreshold,
            float constantFillValue);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_FromSamplePoints2D(
            [In] Vector3[] points,
            [In] float[] values,
            uint count,
            uint nearestPoints,
            float extrapolationThreshold,
            float constantFillValue);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_FromMesh(IntPtr mesh, [MarshalAs(UnmanagedType.I1)] bool isMeshClosed);

        /// <summary>
        /// Names arrive as a pointer to an array of ANSI string pointers. Fields arrive as a
        /// parallel array of handles. Both arrays must stay at fixed addresses during the call.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_FromExpression(
            [MarshalAs(UnmanagedType.LPStr)] string equation,
            IntPtr variableNames,
            [In] float[] numericValues,
            IntPtr fieldHandles,
            nuint variableCount,
            [Out] byte[] errorMsgOut,
            nuint errorMsgCapacity);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_Add(IntPtr fieldA, IntPtr fieldB);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_Subtract(IntPtr fieldA, IntPtr fieldB);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_Multiply(IntPtr fieldA, IntPtr fieldB);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_Divide(IntPtr fieldA, IntPtr fieldB);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_Pow(IntPtr fieldA, int power);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_NthRoot(IntPtr fieldA, int n);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_Min(IntPtr fieldA, IntPtr fieldB);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_Max(IntPtr fieldA, IntPtr fieldB);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_Atan2(IntPtr fieldA, IntPtr fieldB);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_Sqrt(IntPtr field);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_Abs(IntPtr field);

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Field_GaussianWithParams(IntPtr field, float a, float b, float c);
        #endregion

        protected IntPtr registry_handle = IntPtr.Zero;

        /// <summary>
        /// The handle stays zero. DisposeNative skips it and TryTightBounds returns false.
        /// </summary>
        public Field()
        {
            // Initialize the field handle to zero
            this.registry_handle = IntPtr.Zero;
        }

        /// <summary>
        /// Takes ownership of handle, which is destroyed when this Field is disposed. The same
        /// handle must not be wrapped by two Fields.
        /// </summary>
        public Field(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
            {
                throw new ArgumentException("Handle cannot be zero.", nameof(handle));
            }

            this.registry_handle = handle;
        }

        public Field(Field other)
        {
            // Field_Copy yields a separate handle, so this Field and other can be disposed
            // independently.
            this.registry_handle = Field_Copy(other.registry_handle);

            if (this.registry_handle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Failed to create a new Field from the provided handle.");
            }
        }

        /// <summary>
        /// Creates a 2D or 3D interpolant field from sampled point-value pairs.
        /// </summary>
        /// <param name="samplePoints">The sampled positions.</param>
        /// <param name="sampleValues">The sampled values. Must match <paramref name="samplePoints"/> length.</param>
        /// <param name="nearestPoints">Number of nearest samples used by the interpolation.</param>
        /// <param name="extrapolationThreshold">How far past the sample data the field extends.</param>
        /// <param name="constantFillValue">Value returned beyond the extrapolation distance.</param>
        /// <param name="dim">2 for XY-plane interpolation, 3 for 3D. </param>
        public Field(Vector3[] samplePoints, float[] sampleValues, uint nearestPoints, float extrapolationThreshold, float constantFillValue, int dim)
        {
            if (samplePoints == null) throw new ArgumentNullException(nameof(samplePoints));
            if (sampleValues == null) throw new ArgumentNullException(nameof(sampleValues));

            if (samplePoints.Length != sampleValues.Length)
                throw new ArgumentException("Sample points and values must have the same length.");

            if (dim != 2 && dim != 3)
                throw new ArgumentOutOfRangeException(nameof(dim), dim, "Interpolator dimension must be 2 (XY) or 3 (XYZ).");

            // Exactly one branch below runs, because dim was already checked to be 2 or 3.
            IntPtr handle = IntPtr.Zero;
            if (dim == 3)
            {
                handle = Field_FromSamplePoints(
                samplePoints,
                sampleValues,
                (uint)samplePoints.Length,
                nearestPoints,
                extrapolationThreshold,
                constantFillValue);
            }

            if (dim == 2)
            {
                // The 2D variant interpolates over the XY plane.
                handle = Field_FromSamplePoints2D(
                samplePoints,
                sampleValues,
                (uint)samplePoints.Length,
                nearestPoints,
                extrapolationThreshold,
                constantFillValue);
            }

            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("Failed to create a field from samples.");

            registry_handle = handle;
        }

        /// <summary>
        /// Creates a polyline field from an array of vertices.
        /// </summary>
        /// <param name="vertices">The array of 3D vertices.</param>
        public Field(Vector3[] vertices)
        {
            if (vertices == null || vertices.Length == 0)
                throw new ArgumentException("Vertices cannot be null or empty.", nameof(vertices));

            IntPtr handle = Field_Polyline(vertices, (uint)vertices.Length);

            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("Failed to create a field from vertices.");

            this.registry_handle = handle;
        }

        /// <summary>
        /// Creates a capsule field from an array of line segments, using the same radius at both endpoints.
        /// </summary>
        public Field(LineSegment[] segments, float[] radii, Field? filletRadius = null) : this(segments, radii, radii, filletRadius, null) { }

        /// <summary>
        /// Creates a capsule field from an array of line segments, with a tapered radius per endpoint.
        /// </summary>
        /// <param name="segments">The array of line segments.</param>
        /// <param name="radiiStart">Radius at the start of each segment.</param>
        /// <param name="radiiEnd">Radius at the end of each segment.</param>
        /// <param name="filletRadius">Optional variable-radius fillet field.</param>
        /// <param name="groups">Optional group index per segment.</param>
        public Field(LineSegment[] segments, float[] radiiStart, float[] radiiEnd, Field? filletRadius = null, uint[]? groups = null)
        {
            if (segments == null || segments.Length == 0)
                throw new ArgumentException("Segments cannot be null or empty.", nameof(segments));
            if (radiiStart == null || radiiStart.Length != segments.Length)
                throw new ArgumentException("Start radii must be non-null and match the segment count.", nameof(radiiStart));
            if (radiiEnd == null || radiiEnd.Length != segments.Length)
                throw new ArgumentException("End radii must be non-null and match the segment count.", nameof(radiiEnd));
            // A null groups array is allowed and marshals as a null pointer.
            if (groups != null && groups.Length != segments.Length)
                throw new ArgumentException("Groups, when supplied, must match the segment count.", nameof(groups));

            // The fillet field is borrowed, not copied, and IntPtr.Zero means no fillet.
            // filletRadius must stay undisposed during the call.
            IntPtr filletPtr = filletRadius != null ? filletRadius.registry_handle : IntPtr.Zero;
            // Lengths were checked to be equal, so one count covers all the parallel arrays.
            IntPtr handle = Field_Capsules(segments, radiiStart, radiiEnd, (uint)segments.Length, groups, filletPtr);

            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("Failed to create a field from capsules.");

            this.registry_handle = handle;
        }

        /// <summary>
        /// Creates a sphere field from an array of centres and radii.
        /// </summary>
        /// <param name="centers">Sphere centres.</param>
        /// <param name="radii">Per-centre radii.</param>
        /// <param name="filletRadius">Optional variable-radius fillet field.</param>
        public Field(Vector3[] centers, float[] radii, Field? filletRadius = null)
        {
            if (centers == null || centers.Length == 0)
                throw new ArgumentException("Centers cannot be null or empty.", nameof(centers));
            if (radii == null || radii.Length != centers.Length)
                throw new ArgumentException("Radii must be non-null and match the centre count.", nameof(radii));

            IntPtr filletPtr = filletRadius != null ? filletRadius.registry_handle : IntPtr.Zero;
            IntPtr handle = Field_Spheres(centers, radii, (uint)centers.Length, filletPtr);

            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("Failed to create a field from spheres.");

            this.registry_handle = handle;
        }

        /// <summary>
        /// Returns the native AABB of the field.
        /// Returns <see langword="false"/> if the native side reports none.
        /// </summary>
        public bool TryGetAabb(out Vector3 min, out Vector3 max)
        {
            return Field_GetAabb(registry_handle, out min, out max) != 0;
        }

        /// <summary>
        /// Creates an instanced-geometry field. Each transform in <paramref name="transforms"/>
        /// places a copy of <paramref name="baseField"/> into the resulting field.
        /// </summary>
        /// <param name="baseField">The field that will be copied at each transform location.</param>
        /// <param name="transforms">Per-instance affine transforms.</param>
        /// <param name="baseMin">Lower corner of the base field's AABB.</param>
        /// <param name="baseMax">Upper corner of the base field's AABB. </param>
        /// <param name="filletRadius">Optional variable-radius fillet field.</param>

        public Field(Field baseField, Mat4[] transforms, Vector3 baseMin, Vector3 baseMax, Field? filletRadius = null)
        {
            // The base field's handle is borrowed. The result owns its own new handle.
            if (baseField == null || baseField.registry_handle == IntPtr.Zero)
                throw new ArgumentException("Base field is null or has no native handle.", nameof(baseField));
            if (transforms == null || transforms.Length == 0)
                throw new ArgumentException("Transforms cannot be null or empty.", nameof(transforms));

            IntPtr filletPtr = filletRadius != null ? filletRadius.registry_handle : IntPtr.Zero;
            IntPtr handle = Field_Instances(baseField.registry_handle, baseMin, baseMax,
                                            transforms, (uint)transforms.Length, filletPtr);
            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("Failed to create an instance field.");

            this.registry_handle = handle;
        }

        /// <summary>
        /// Creates a cage-morph field. Each cage (8 corner Point3ds) warps
        /// <paramref name="baseField"/>; <paramref name="baseMin"/> /
        /// <paramref name="baseMax"/> are the base field's AABB and
        /// <paramref name="filletRadius"/> is an optional fillet field.
        /// </summary>
        public Field(Field baseField, Point3d[][] cages, Vector3 baseMin, Vector3 baseMax, Field? filletRadius = null)
        {
            if (baseField == null || baseField.registry_handle == IntPtr.Zero)
                throw new ArgumentException("Base field is null or has no native handle.", nameof(baseField));
            if (cages == null || cages.Length == 0)
                throw new ArgumentException("Cages cannot be null or empty.", nameof(cages));

            // Each cage takes 24 floats, 8 corners times x, y and z. Coordinates are narrowed from
            // double to float.
            var flat = new float[cages.Length * 24];
            for (int i = 0; i < cages.Length; i++)
            {
                var c = cages[i];
                if (c == null || c.Length != 8)
                    throw new ArgumentException($"Cage {i} must have exactly 8 corners.", nameof(cages));
                for (int j = 0; j < 8; j++)
                {
                    // Corner j of cage i starts at i*24 + j*3. For example, cage 1, corner 2
                    // starts at 30 and fills 30..32.
                    int p = i * 24 + j * 3;
                    flat[p]     = (float)c[j].X;
                    flat[p + 1] = (float)c[j].Y;
                    flat[p + 2] = (float)c[j].Z;
                }
            }

            IntPtr filletPtr = filletRadius != null ? filletRadius.registry_handle : IntPtr.Zero;
            IntPtr handle = Field_MorphCells(baseField.registry_handle, baseMin, baseMax,
                                             flat, (uint)cages.Length, filletPtr);
            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("Failed to create a cage-morph field.");

            this.registry_handle = handle;
        }

        /// <summary>
        /// Creates a field from a mesh.
        /// </summary>
        /// <param name="mesh">The mesh to wrap.</param>
        public Field(Mesh mesh)
        {
            if (mesh == null)
                throw new ArgumentNullException(nameof(mesh), "Mesh cannot be null.");

            // The mesh handle is borrowed. IsClosed is passed as a one-byte bool.
            IntPtr handle = Field_FromMesh(mesh.registry_handle, mesh.IsClosed);

            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("Failed to create a field from mesh.");

            this.registry_handle = handle;
        }

        /// <summary>
        /// Compiles a mathematical expression into a field. Identifiers are resolved against the
        /// supplied numeric variables or field variables.
        /// </summary>
        /// <param name="equation">The mathematical equation as a string, e.g. "fieldOne + x / y - z ^ 2".</param>
        /// <param name="variableNames">An array of variable names (case-sensitive).</param>
        /// <param name="variableValues">An array of floats to substitute into the named variables.</param>
        /// <param name="variableFields">(Optional) An array of additional fields to substitute into the named variables.</param>
        /// <returns>A new Field instance representing the expression.</returns>
        public static Field FromExpression(
            string equation,
            string[] variableNames,
            float[] variableValues,
            Field?[]? variableFields = null)
        {
            if (equation == null)
                throw new ArgumentNullException(nameof(equation));

            // Null arrays become empty, so an expression with no variables takes the count 0 path.
            variableNames = variableNames ?? Array.Empty<string>();
            variableValues = variableValues ?? Array.Empty<float>();

            if (variableNames.Length != variableValues.Length)
                throw new ArgumentException("variableNames and variableValues must have matching lengths.");

            if (variableFields != null && variableFields.Length != variableNames.Length)
                throw new ArgumentException("variableFields must be null or have the same length as variableNames.");

            int count = variableNames.Length;
            var namePtrs = new IntPtr[count];
            var fieldPtrs = new IntPtr[count];
            // The native side may write a NUL-terminated error message of at most 256 bytes here.
            byte[] errorBuffer = new byte[256];

            try
            {
                for (int i = 0; i < count; i++)
                {
                    // Each name is copied to unmanaged ANSI memory, and a null name becomes an
                    // empty string. The outer finally frees every non-zero entry, so a failure
                    // partway through frees only what was allocated.
                    namePtrs[i] = Marshal.StringToHGlobalAnsi(variableNames[i] ?? string.Empty);
                    // Handles are borrowed, not copied. The supplied Field objects must not be
                    // disposed before the native call returns. A null entry sends IntPtr.Zero for
                    // that slot.
                    fieldPtrs[i] = (variableFields != null && variableFields[i] != null) ? variableFields[i]!.registry_handle : IntPtr.Zero;
                }

                // Pinning keeps the pointer arrays at fixed addresses while native code reads
                // them. With no variables nothing is pinned and null pointers are sent instead.
                GCHandle namePtrsHandle = count > 0 ? GCHandle.Alloc(namePtrs, GCHandleType.Pinned) : default;
                GCHandle fieldPtrsHandle = count > 0 ? GCHandle.Alloc(fieldPtrs, GCHandleType.Pinned) : default;

                try
                {
                    IntPtr namePtr = count > 0 ? namePtrsHandle.AddrOfPinnedObject() : IntPtr.Zero;
                    IntPtr fieldsPtr = count > 0 ? fieldPtrsHandle.AddrOfPinnedObject() : IntPtr.Zero;

                    IntPtr handle = Field_FromExpression(
                        equation,
                        namePtr,
                        variableValues,
                        fieldsPtr,
                        (nuint)count,
                        errorBuffer,
                        (nuint)errorBuffer.Length);

                    if (handle == IntPtr.Zero)
                    {
                        int trim = 0;
                        // The message runs up to the first NUL, or the whole buffer if there is
                        // none. For example, 9 text bytes followed by a NUL give trim = 9.
                        while (trim < errorBuffer.Length && errorBuffer[trim] != 0)
                            trim++;
                        // An empty native message falls back to the generic text.
                        throw new InvalidOperationException(trim > 0 ? System.Text.Encoding.UTF8.GetString(errorBuffer, 0, trim) : "Failed to parse expression.");
                    }

                    // The new Field takes ownership of the returned handle.
                    return new Field(handle);
                }
                finally
                {
                    // A default GCHandle reports IsAllocated as false, so the count 0 path skips
                    // Free.
                    if (namePtrsHandle.IsAllocated)
                        namePtrsHandle.Free();
                    if (fieldPtrsHandle.IsAllocated)
                        fieldPtrsHandle.Free();
                }
            }
            finally
            {
                // Free individually allocated strings
                for (int i = 0; i < count; i++)
                {
                    // Strings are freed only after the native call has returned and the pinned
                    // arrays are released.
                    if (namePtrs[i] != IntPtr.Zero)
                        Marshal.FreeHGlobal(namePtrs[i]);
                }
            }
        }

        /// <summary>
        /// Creates a field from an ImplicitGeometry object.
        /// </summary>
        /// <param name="implicitGeometry">The source ImplicitGeometry to convert to a field.</param>
        public Field(ImplicitGeometry implicitGeometry)
        {
            if (implicitGeometry == null)
                throw new ArgumentNullException(nameof(implicitGeometry), "ImplicitGeometry cannot be null.");

            // The handle is copied, so this Field's lifetime is independent of the source
            // geometry.
            this.registry_handle = Field_Copy(implicitGeometry.RegistryHandle);

            if (this.registry_handle == IntPtr.Zero)
                throw new InvalidOperationException("Failed to create a field from ImplicitGeometry.");
        }

        /// <summary>
        /// Creates a field from an ImplicitGeometry2D object.
        /// </summary>
        /// <param name="implicitGeometry">The source ImplicitGeometry2D to convert to a field.</param>
        public Field(ImplicitGeometry2D implicitGeometry)
        {
            if (implicitGeometry == null)
                throw new ArgumentNullException(nameof(implicitGeometry), "ImplicitGeometry cannot be null.");

            // Copied for the same reason as in the 3D overload.
            this.registry_handle = Field_Copy(implicitGeometry.RegistryHandle);

            if (this.registry_handle == IntPtr.Zero)
                throw new InvalidOperationException("Failed to create a field from ImplicitGeometry.");
        }

        /// <summary>
        /// Evaluates the implicit geometry at a specific 3D point.
        /// </summary>
        /// <param name="point">The 3D point where the implicit geometry is evaluated.</param>
        /// <returns>The evaluated field value as a float.</returns>
        public float EvaluateAtPoint(Vector3 point)
        {
            return Field_EvaluateAtPoint(this.registry_handle, in point);
        }

        /// <summary>
        /// Evaluates the gradient of the implicit geometry at a specific 3D point.
        /// </summary>
        /// <param name="point">The 3D point where the gradient is evaluated.</param>
        /// <returns>The gradient vector at the specified point.</returns>
        public Vector3 EvaluateGradientAtPoint(Vector3 point)
        {
            bool ok = Field_EvaluateGradient(this.registry_handle, in point, out Vector3 gradient);
            if (!ok)
            {
                throw new Exception("Failed to evaluate the Field gradient at the point.");
            }

            return gradient;
        }

        /// <summary>
        /// Evaluates field at multiple 3D points using a single native call.
        /// </summary>
        /// <param name="points">An array of 3D points where the field is evaluated.</param>
        /// <returns>A matching array of field values.</returns>
        public float[] EvaluateAtPoints(Vector3[] points)
        {
            if (points == null || points.Length == 0)
            {
                throw new ArgumentException("Points array cannot be null or empty.");
            }

            // The native side allocates the result buffer, and it must be released with
            // FreeFloatArray.
            IntPtr resultPtr = Field_EvaluateAtPoints(this.registry_handle, points, (uint)points.Length);
            if (resultPtr == IntPtr.Zero)
            {
                throw new Exception("Failed to evaluate ImplicitGeometry at points.");
            }

            float[] results = new float[points.Length];
            int floatSize = Marshal.SizeOf<float>();

            for (int i = 0; i < points.Length; i++)
            {
                // Each float is 4 bytes, so element 3 is read at byte offset 12.
                IntPtr currentValuePtr = IntPtr.Add(resultPtr, i * floatSize);
                results[i] = Marshal.PtrToStructure<float>(currentValuePtr);
            }

            // Released only after every value has been copied out.
            FreeFloatArray(resultPtr);

            return results;
        }

        /// <summary>
        /// Computes a tight AABB from a seed box by native subdivision.
        /// </summary>
        /// <param name="seed">Starting AABB.</param>
        /// <param name="maxDepth">Maximum subdivision depth.</param>
        /// <param name="tight">The tight AABB on success; the seed on a false return.</param>
        /// <returns><see langword="true"/> if a valid tight AABB was computed.</returns>
        public bool TryTightBounds(Rhino.Geometry.BoundingBox seed, uint maxDepth,
                                   out Rhino.Geometry.BoundingBox tight)
        {
            // The seed is assigned first, so every false return leaves tight equal to the seed.
            tight = seed;
            // A default-constructed or disposed Field has no handle to bound.
            if (registry_handle == IntPtr.Zero)
            {
                return false;
            }

            // Coordinates are narrowed from double to float for the native call, so large or
            // finely spaced values can lose precision.
            var seedMin = new Vector3(
                (float)seed.Min.X,
                (float)seed.Min.Y,
                (float)seed.Min.Z);
            var seedMax = new Vector3(
                (float)seed.Max.X,
                (float)seed.Max.Y,
                (float)seed.Max.Z);

            if (!Field_TightBounds(registry_handle, seedMin, seedMax, maxDepth, out var rootMin, out var rootMax))
            {
                return false;
            }

            var bx = new Rhino.Geometry.BoundingBox(
                new Rhino.Geometry.Point3d(rootMin.X, rootMin.Y, rootMin.Z),
                new Rhino.Geometry.Point3d(rootMax.X, rootMax.Y, rootMax.Z));

            // IsValid rejects inverted or non-finite corners coming back from the native side.
            if (!bx.IsValid)
            {
                return false;
            }

            tight = bx;
            return true;
        }

        /// <summary>
        /// Evaluates the gradient at multiple 3D points using a single native call.
        /// </summary>
        /// <param name="points">An array of 3D points at which gradients are evaluated.</param>
        /// <returns>A matching array of gradient vectors.</returns>
        public Vector3[] EvaluateGradientAtPoints(Vector3[] points)
        {
            if (points == null || points.Length == 0)
            {
                throw new ArgumentException("Points array cannot be null or empty.");
            }

            // Buffer is 3 floats per point (x, y, z).
            float[] outBuffer = new float[points.Length * 3];

            // The native side fills outBuffer in place, so no native buffer is returned or freed.
            bool success = Field_EvaluateGradientAtPointsInto(this.registry_handle, points, (uint)points.Length, outBuffer);
            if (!success)
            {
                throw new Exception("Failed to evaluate Field gradient at points.");
            }

            Vector3[] results = new Vector3[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                // Gradient i occupies entries 3i..3i+2. For example, point 2 uses entries 6, 7 and
                // 8.
                int o = i * 3;
                results[i] = new Vector3(outBuffer[o], outBuffer[o + 1], outBuffer[o + 2]);
            }

            return results;
        }

        /// <summary>
        /// Generates contour lines for a specified region and approximate minimum feature size.
        /// </summary>
        /// <param name="region">The region over which contours are generated.</param>
        /// <param name="minFeatureSize">The approximate minimum feature size multiplier for contour generation.</param>
        /// <returns>An array of <see cref="Rhino.Geometry.Polyline"/> objects representing the generated contours.</returns>
        public Polyline[] GenerateContours(in Region region, float minFeatureSize)
        {
            // data is a value copy, so num_contours stays readable after FreeContourData has run.
            ContourData data = Field_GenerateContour(this.registry_handle, in region, minFeatureSize);

            // Check for the empty result
            if (data.total_points == 0 || data.all_points == IntPtr.Zero || data.contour_counts == IntPtr.Zero)
            {
                // FreeContourData is still called on the empty path, so whatever the native side
                // allocated is released.
                FreeContourData(in data);
                return new Polyline[0];
            }

            // Marshal the contour counts
            int[] counts = new int[data.num_contours];
            // counts has one entry per contour, each holding that contour's vertex count.
            Marshal.Copy(data.contour_counts, counts, 0, counts.Length);

            // Marshal the flat array of points
            Vector3[] allPoints = new Vector3[data.total_points];
            // Points are read one struct at a time at offset i * sizeof(Vector3). The 64-bit
            // address arithmetic keeps the pointer from being truncated.
            int vectorSize = Marshal.SizeOf<Vector3>();

            for (int i = 0; i < allPoints.Length; i++)
            {
                // Calculate memory offset
                IntPtr currentPtr = new IntPtr(data.all_points.ToInt64() + (i * vectorSize));
                allPoints[i] = Marshal.PtrToStructure<Vector3>(currentPtr);
            }

            // Free the unmanaged memory immediately after marshalling
            FreeContourData(in data);

            // Reconstruct the Polyline array
            var polylines = new Polyline[data.num_contours];
            // Contours are stored back to back. For example, counts {4, 3} put contour 0 at points
            // 0..3 and contour 1 at points 4..6. The counts are expected to sum to total_points.
            int currentOffset = 0;

            for (int i = 0; i < counts.Length; i++)
            {
                int contourVertexCount = counts[i];
                var polyline = new Rhino.Geometry.Polyline();

                for (int j = currentOffset; j < currentOffset + contourVertexCount; j++)
                {
                    polyline.Add(new Point3d(
                        allPoints[j].X,
                        allPoints[j].Y,
                        allPoints[j].Z));
                }

                currentOffset += counts[i];
                polylines[i] = polyline;
            }

            return polylines;
        }

        /// <summary>
        /// Remaps this field by replacing its X, Y, and Z spatial coordinate domains
        /// with the evaluated values of the provided field objects.
        /// </summary>
        public void Remap(Field xField, Field yField, Field zField)
        {
            if (xField == null) throw new ArgumentNullException(nameof(xField));
            if (yField == null) throw new ArgumentNullException(nameof(yField));
            if (zField == null) throw new ArgumentNullException(nameof(zField));

            // The input fields are borrowed. The result is a new handle that replaces this one,
            // and the previous handle is destroyed.
            IntPtr newHandle = Field_Remap(registry_handle, xField.registry_handle, yField.registry_handle, zField.registry_handle);
            // On failure the exception leaves the current handle untouched.
            if (newHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Failed to remap fields.");
            }

            ReplaceRegistryHandle(newHandle);
        }

        /// <summary>
        /// Applies a remaping tranformation to the current field, altering its geometry in place by the inverse of the 4x4 matrix provided.
        /// </summary>
        /// <param name="transform">The transformation matrix.</param>
        /// <param name="inverseTransform">The inverse transformation matrix.</param>
        public void Transform(in Mat4 transform, in Mat4 inverseTransform)
        {
            IntPtr newHandle = Field_Transform(registry_handle, in inverseTransform);

            // On failure the current handle is kept. On success it is destroyed and replaced.
            if (newHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Failed to apply transformation to the field.");
            }

            ReplaceRegistryHandle(newHandle);
        }

        /// <summary>
        /// Replaces the internal native registry handle with a newly modified one,
        /// destroying the previously stored object.
        /// </summary>
        protected void ReplaceRegistryHandle(IntPtr newHandle)
        {
            // This guard stops a call with the current handle from destroying the handle it would
            // keep.
            if (newHandle == registry_handle)
            {
                return;
            }

            // The field points at the new handle before the old one is destroyed, so it never
            // holds a destroyed handle.
            IntPtr oldHandle = registry_handle;
            registry_handle = newHandle;

            if (oldHandle != IntPtr.Zero)
            {
                Field_Destroy(oldHandle);
            }
        }

        /// <summary>
        /// Creates a constant scalar field.
        /// </summary>
        public static Field Constant(float value)
        {
            IntPtr handle = Field_Constant((float)value);

            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("Failed to create a constant field.");

            return new Field(handle);
        }

        /// <summary>
        /// Creates an X spatial coordinate field.
        /// </summary>
        public static Field X()
        {
            IntPtr handle = Field_X();

            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("Failed to create an X field.");

            return new Field(handle);
        }

        /// <summary>
        /// Creates a Y spatial coordinate field.
        /// </summary>
        public static Field Y()
        {
            IntPtr handle = Field_Y();

            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("Failed to create a Y field.");

            return new Field(handle);
        }

        /// <summary>
        /// Creates a Z spatial coordinate field.
        /// </summary>
        public static Field Z()
        {
            IntPtr handle = Field_Z();

            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("Failed to create a Z field.");

            return new Field(handle);
        }

        /// <summary>
        /// Creates a point field.
        /// </summary>
        public static Field Point(in Vector3 center)
        {
            IntPtr handle = Field_Point(in center);

            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("Failed to create a point field.");

            return new Field(handle);
        }

        /// <summary>
        /// Creates a line segment field.
        /// </summary>
        public static Field LineSegment(in LineSegment segment)
        {
            IntPtr handle = Field_LineSegment(in segment);

            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("Failed to create a line segment field.");

            return new Field(handle);
        }

        /// <summary>
        /// Adds two fields together.
        /// </summary>
        public static Field Add(Field field, Field other)
        {
            if (field == null) throw new ArgumentNullException(nameof(field));
            if (other == null) throw new ArgumentNullException(nameof(other));

            IntPtr handle = Field_Add(field.registry_handle, other.registry_handle);

            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("Failed to add fields.");

            return new Field(handle);
        }

        /// <summary>
        /// Subtracts one field from another.
        /// </summary>
        public static Field Subtract(Field field, Field other)
        {
            if (field == null) throw new ArgumentNullException(nameof(field));
            if (other == null) throw new ArgumentNullException(nameof(other));

            IntPtr handle = Field_Subtract(field.registry_handle, other.registry_handle);

            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("Failed to subtract fields.");

            return new Field(handle);
        }

        /// <summary>
        /// Multiplies two fields together.
        /// </summary>
        public static Field Multiply(Field field, Field other)
        {
            if (field == null) throw new ArgumentNullException(nameof(field));
            if (other == null) throw new ArgumentNullException(nameof(other));

            IntPtr handle = Field_Multiply(field.registry_handle, other.registry_handle);

            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("Failed to multiply fields.");

            return new Field(handle);
        }

        /// <summary>
        /// Divides one field by another.
        /// </summary>
        public static Field Divide(Field field, Field other)
        {
            if (field == null) throw new ArgumentNullException(nameof(field));
            if (other == null) throw new ArgumentNullException(nameof(other));

            IntPtr handle = Field_Divide(field.registry_handle, other.registry_handle);

            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("Failed to divide fields.");

            return new Field(handle);
        }

        /// <summary>
        /// Raises a field to an integer power.
        /// </summary>
        public static Field Pow(Field field, int power)
        {
            IntPtr handle = Field_Pow(field.registry_handle, power);

            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("Failed to apply power operation on field.");

            return new Field(handle);
        }

        /// <summary>
        /// Takes the nth root of a field.
        /// </summary>
        public static Field NthRoot(Field field, int n)
        {
            IntPtr handle = Field_NthRoot(field.registry_handle, n);

            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("Failed to apply nth root operation on field.");

            return new Field(handle);
        }

        /// <summary>
        /// Applies a min operation between two fields.
        /// </summary>
        public static Field Min(Field field, Field other)
        {
            if (other == null)
                throw new ArgumentNullException(nameof(other), "Other field cannot be null.");

            // RegistryHandle returns the same value as registry_handle.
            IntPtr handle = Field_Min(field.registry_handle, other.RegistryHandle);

            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("Failed to apply min operation on field.");

            return new Field(handle);
        }

        /// <summary>
        /// Applies a max operation between two fields.
        /// </summary>
        public static Field Max(Field field, Field other)
        {
            if (other == null)
                throw new ArgumentNullException(nameof(other), "Other field cannot be null.");

            IntPtr handle = Field_Max(field.registry_handle, other.RegistryHandle);

            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("Failed to apply max operation on field.");

            return new Field(handle);
        }

        /// <summary>
        /// Applies an atan2 operation between two fields.
        /// </summary>
        public static Field Atan2(Field field, Field other)
        {
            if (other == null)
                throw new ArgumentNullException(nameof(other), "Other field cannot be null.");

            IntPtr handle = Field_Atan2(field.registry_handle, other.RegistryHandle);

            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("Failed to apply atan2 operation on field.");

            return new Field(handle);
        }

        /// <summary>
        /// Applies a square root operation to the field.
        /// </summary>
        public static Field Sqrt(Field field)
        {
            IntPtr handle = Field_Sqrt(field.registry_handle);

            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("Failed to apply square root operation on field.");

            return new Field(handle);
        }

        /// <summary>
        /// Applies an absolute value operation to the field.
        /// </summary>
        public static Field Abs(Field field)
        {
            IntPtr handle = Field_Abs(field.registry_handle);

            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("Failed to apply absolute operation on field.");

            return new Field(handle);
        }

        /// <summary>
        /// Applies a Gaussian function to the field with provided mathematical parameters.
        /// </summary>
        public static Field Gaussian(Field field, float amplitude, float center, float width)
        {
            IntPtr handle = Field_GaussianWithParams(field.registry_handle, amplitude, center, width);

            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("Failed to apply Gaussian operation on field.");

            return new Field(handle);
        }

        /// <summary>
        /// Operators forward to the static methods, so null operands throw ArgumentNullException
        /// and each result owns a new handle.
        /// </summary>
        public static Field operator +(Field a, Field b) => Add(a, b);
        public static Field operator -(Field a, Field b) => Subtract(a, b);
        public static Field operator *(Field a, Field b) => Multiply(a, b);
        public static Field operator /(Field a, Field b) => Divide(a, b);

        /// <summary>
        /// Pairs neighbours level by level, so the operation tree has depth ceil(log2 n). For
        /// example, 5 fields reduce to 3, then 2, then 1. Returns null for a null or empty list. A
        /// one-element list returns that same instance, not a copy.
        /// </summary>
        public static Field? BalancedReduce(List<Field> fields, Func<Field, Field, Field> reduceOp)
        {
            if (fields == null || fields.Count == 0)
                return null;

            if (fields.Count == 1)
                return fields[0];

            // The list is copied so the caller's list is never changed.
            var currentLevel = new List<Field>(fields);

            while (currentLevel.Count > 1)
            {
                var nextLevel = new List<Field>();

                for (int i = 0; i < currentLevel.Count; i += 2)
                {
                    if (i + 1 < currentLevel.Count)
                    {
                        // Apply the operator to a pair of fields (e.g., Max, Min, Add)
                        var reducedField = reduceOp(currentLevel[i], currentLevel[i + 1]);
                        nextLevel.Add(reducedField);
                    }
                    else
                    {
                        // If there's an odd one out, carry it over to the next level
                        nextLevel.Add(currentLevel[i]);
                    }
                }

                currentLevel = nextLevel;
            }

            return currentLevel[0];
        }

        /// <summary>
        /// The raw handle is still owned by this Field and reads zero after disposal.
        /// </summary>
        public IntPtr RegistryHandle => registry_handle;

        public virtual void Dispose()
        {
            DisposeNative();
            // Called after the handle is released, so the finalizer does not run again.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the handle when Dispose was never called.
        /// </summary>
        ~Field()
        {
            DisposeNative();
        }

        /// <summary>
        /// Zeroing the handle makes repeated Dispose calls, and a finalizer after an explicit
        /// Dispose, into no-ops.
        /// </summary>
        protected virtual void DisposeNative()
        {
            if (registry_handle != IntPtr.Zero)
            {
                Field_Destroy(registry_handle);
                registry_handle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// The interface call forwards to the public method with the same arguments.
        /// </summary>
        Polyline[] IField.GenerateContours(in Region region, float minFeatureSize)
        {
            return GenerateContours(in region, minFeatureSize);
        }
    }
}
