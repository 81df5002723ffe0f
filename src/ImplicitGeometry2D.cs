/*
 * Wraps 2D implicit shapes that live in a native runtime behind an opaque handle, and pairs each
 * handle with a managed axis-aligned box for the area the shape can cover. Each static factory
 * calls a native creator and throws if it returns a zero handle. Otherwise it wraps the handle and
 * builds the box from its own inputs, because no call here reads bounds back from native code. The
 * intersection and list operations replace or combine handles, and update the box with the
 * matching set operation (union or intersection). Loft lifts two profiles to given heights and
 * makes a 3D ImplicitGeometry. DisposeNative releases the handle and then zeroes it.
 */
using System;
using System.Runtime.InteropServices;

using Rhino.Geometry;

namespace Obsaria
{
    public class ImplicitGeometry2D : ImplicitGeometry, IImplicitGeometry, IField
    {
        /// <summary>
        /// Used only by GenerateContours(float), as the margin passed to Region.Offset around the
        /// stored box.
        /// </summary>
        private const float contourGenerationOffset = 0.1f;

        #region Native DLL Interactions 
        /// <summary>
        /// Each creator returns a new handle, or IntPtr.Zero on failure; every handle kept by this
        /// class is later released through ImplicitGeometry2D_Destroy in DisposeNative.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry2D_Create(); // 0 Args
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern void ImplicitGeometry2D_Destroy(IntPtr geometry); // 1 Arg
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry2D_Copy(IntPtr geometry); // 1 Arg

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry2D_Intersection(IntPtr geometryA, IntPtr geometryB); // 2 Args

        //N-Arg Native List Operations
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry2D_ListUnion([In] IntPtr[] trees, UInt32 count); // 2 Args
        /// <summary>
        /// Both list calls take a packed handle array plus a separate count, and native code reads
        /// count entries, so count must not exceed the array length.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry2D_ListIntersection([In] IntPtr[] trees, UInt32 count); // 2 Args

        /// <summary>
        /// The in parameters marshal Vector3 by reference, so native code receives a pointer to
        /// each struct.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry2D_Circle(in Vector3 center, float radius); // 2 Args
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry2D_Ring(in Vector3 center, float innerRadius, float outerRadius); // 3 Args
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry2D_Polygon(in Vector3 center, uint sides, float radius); // 3 Args
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry2D_Polyline([In] Vector3[] points, uint count); // 2 Args
        /// <summary>
        /// Points of all loops are packed back to back, and loopSizes[i] tells native code how many
        /// consecutive points belong to loop i.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry2D_PolylineGroup(
            [In] Vector3[] points, [In] uint[] loopSizes, uint numLoops);
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry2D_Rectangle(in Vector3 min, in Vector3 max); // 2 Args
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry2D_RoundedRectangle(in Vector3 min, in Vector3 max, float radius); // 3 Args

        /// <summary>
        /// The two heights become the Z levels of the profiles in Loft's box, and bulge is passed
        /// as its Field handle.
        /// </summary>
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry_Loft(IntPtr geometryA, IntPtr geometryB,
            float treeAHeight, float treeBHeight, IntPtr bulge); // 5 Args
        #endregion

        #region Constructors
        /// <summary>
        /// Throwing on a zero handle means a constructed instance never holds IntPtr.Zero until it
        /// is disposed; this constructor does not assign boundingBox.
        /// </summary>
        public ImplicitGeometry2D()
        {
            this.registry_handle = ImplicitGeometry2D_Create();

            if (registry_handle == IntPtr.Zero)
            { throw new Exception("Failed to create Implicit instance."); }

            return;
        }

        /// <summary>
        /// Hands the handle to the base constructor; the factories below call this and then assign
        /// boundingBox from their own inputs.
        /// </summary>
        public ImplicitGeometry2D(nint registryHandle) : base(registryHandle)
        { return; }

        /// <summary>
        /// A native duplicate is made, so each instance destroys only its own handle, and a fresh
        /// AABB is built from other's Min and Max.
        /// </summary>
        public ImplicitGeometry2D(ImplicitGeometry2D other) : base()
        {
            this.registry_handle = ImplicitGeometry2D_Copy(other.registry_handle);

            if (registry_handle == IntPtr.Zero)
            { throw new Exception("Failed to copy ImplicitGeometry2D."); }

            this.boundingBox = new AABB(other.boundingBox.Min, other.boundingBox.Max);
            return;
        }

        // Converts from 3D ImplicitGeometry.
        public ImplicitGeometry2D(ImplicitGeometry other) : base()
        {
            if (other == null)
            { throw new ArgumentNullException(nameof(other), "Source ImplicitGeometry cannot be null."); }

            // The 2D copy call is given the handle of a general geometry, and the result keeps
            // other's full box, Z extent included.
            this.registry_handle = ImplicitGeometry2D_Copy(other.RegistryHandle);

            if (registry_handle == IntPtr.Zero)
            { throw new Exception("Failed to copy ImplicitGeometry into ImplicitGeometry2D."); }

            AABB aabb = other.AABB;
            this.boundingBox = new AABB(aabb.Min, aabb.Max);

            return;
        }
        #endregion

        #region 2D Primitives
        public static ImplicitGeometry2D Circle(in Vector3 center, float radius)
        {
            IntPtr registryHandle = ImplicitGeometry2D_Circle(center, radius);

            if (registryHandle == IntPtr.Zero)
            { throw new Exception("Failed to create circle ImplicitGeometry2D."); }

            // The box is the one AABB.Circle gives for center and radius.
            return new ImplicitGeometry2D(registryHandle) { boundingBox = AABB.Circle(center, radius) };
        }
        public static ImplicitGeometry2D Ring(in Vector3 center, float innerRadius, float outerRadius)
        {
            IntPtr registryHandle = ImplicitGeometry2D_Ring(center, innerRadius, outerRadius);

            if (registryHandle == IntPtr.Zero)
            { throw new Exception("Failed to create ring ImplicitGeometry2D."); }

            // Only the outer radius sets the bounds, because the inner radius only cuts a hole
            // inside it.
            return new ImplicitGeometry2D(registryHandle) { boundingBox = AABB.Circle(center, outerRadius) };
        }

        public static ImplicitGeometry2D Polygon(in Vector3 center, int sides, float radius)
        {
            // A negative sides value becomes a very large uint through this cast before it reaches
            // native code. The box is the circle of radius around center.
            IntPtr registryHandle = ImplicitGeometry2D_Polygon(center, (uint)sides, radius);

            if (registryHandle == IntPtr.Zero)
            { throw new Exception("Failed to create polygon ImplicitGeometry2D."); }

            return new ImplicitGeometry2D(registryHandle) { boundingBox = AABB.Circle(center, radius) };
        }

        public static ImplicitGeometry2D Polyline(Vector3[] vertices)
        {
            // Fewer than three points cannot enclose an area, so such input is rejected before any
            // native call.
            if (vertices == null || vertices.Length < 3)
            { throw new ArgumentException("Polyline requires at least 3 vertices.", nameof(vertices)); }

            UInt32 vertexCount = (uint)vertices.Length;
            IntPtr registryHandle = ImplicitGeometry2D_Polyline(vertices, vertexCount);

            if (registryHandle == IntPtr.Zero)
            { throw new Exception("Failed to create polyline ImplicitGeometry2D."); }

            return new ImplicitGeometry2D(registryHandle) { boundingBox = ComputeXYBoundingBox(vertices) };
        }

        public static ImplicitGeometry2D PolylineGroup(Vector3[][] loops)
        {
            if (loops == null || loops.Length == 0)
            { throw new ArgumentException("PolylineGroup requires at least one loop.", nameof(loops)); }

            uint[] loopSizes = new uint[loops.Length];
            int totalPoints = 0;

            // Validate loops and count total points
            for (int i = 0; i < loops.Length; i++)
            {
                // Every loop is checked before anything is flattened or sent to native code, so
                // one short loop aborts the whole group; loopSizes keeps lengths in loop order.
                if (loops[i] == null || loops[i].Length < 3)
                {
                    throw new ArgumentException($"PolylineGroup loop #{i} has fewer than 3 vertices.", nameof(loops));
                }
                loopSizes[i] = (uint)loops[i].Length;
                totalPoints += loops[i].Length;
            }

            // Flatten loop points into single contiguous array
            Vector3[] flatPoints = new Vector3[totalPoints];
            int offset = 0;
            for (int i = 0; i < loops.Length; i++)
            {
                // Example: loops of 4 and 3 points give loopSizes {4,3}, fill flatPoints indices
                // 0–3 and then 4–6, and leave offset at 7.
                Array.Copy(loops[i], 0, flatPoints, offset, loops[i].Length);
                offset += loops[i].Length;
            }

            IntPtr registryHandle = ImplicitGeometry2D_PolylineGroup(flatPoints, loopSizes, (uint)loops.Length);

            if (registryHandle == IntPtr.Zero)
            { throw new Exception("Failed to create polyline-group ImplicitGeometry2D."); }

            // Bounds come from the flattened array, so they cover all loops together.
            return new ImplicitGeometry2D(registryHandle) { boundingBox = ComputeXYBoundingBox(flatPoints) };
        }

        // XY-only AABB with a single Z layer (Z = 0).
        private static AABB ComputeXYBoundingBox(Vector3[] vertices)
        {
            // vertices[0] is read without a length check; both callers pass arrays already checked
            // to hold at least three points. Example: (1,5), (4,2), (3,7) give Min (1,2,0) and Max
            // (4,7,0), and input Z values are ignored.
            float minX = vertices[0].X;
            float maxX = vertices[0].X;
            float minY = vertices[0].Y;
            float maxY = vertices[0].Y;
            for (int i = 1; i < vertices.Length; i++)
            {
                if (vertices[i].X < minX) minX = vertices[i].X;
                if (vertices[i].X > maxX) maxX = vertices[i].X;
                if (vertices[i].Y < minY) minY = vertices[i].Y;
                if (vertices[i].Y > maxY) maxY = vertices[i].Y;
            }
            return new AABB(new Vector3(minX, minY, 0f), new Vector3(maxX, maxY, 0f));
        }

        public static ImplicitGeometry2D Rectangle(in Vector3 min, in Vector3 max)
        {
            IntPtr registryHandle = ImplicitGeometry2D_Rectangle(min, max);

            if (registryHandle == IntPtr.Zero)
            { throw new Exception("Failed to create rectangle ImplicitGeometry2D."); }

            ImplicitGeometry2D retval = new ImplicitGeometry2D(registryHandle);

            // Both corners take min.Z, so the box is flat at min's height. X and Y are copied as
            // given, so min must hold the smaller coordinates for the box to be ordered.
            Vector3 boundsMin = new Vector3(min.X, min.Y, min.Z);
            Vector3 boundsMax = new Vector3(max.X, max.Y, min.Z);
            retval.boundingBox = new AABB(boundsMin, boundsMax);

            return retval;
        }

        public static ImplicitGeometry2D RoundedRectangle(in Vector3 min, in Vector3 max, float radius)
        {
            IntPtr registryHandle = ImplicitGeometry2D_RoundedRectangle(min, max, radius);

            if (registryHandle == IntPtr.Zero)
            { throw new Exception("Failed to create rounded rectangle ImplicitGeometry2D."); }

            ImplicitGeometry2D retval = new ImplicitGeometry2D(registryHandle);

            // Bounds ignore radius and match the plain rectangle's flat box.
            Vector3 boundsMin = new Vector3(min.X, min.Y, min.Z);
            Vector3 boundsMax = new Vector3(max.X, max.Y, min.Z);

            retval.boundingBox = new AABB(boundsMin, boundsMax);

            return retval;
        }
        #endregion

        // Bounds lofts on both input AABBs.
        public static ImplicitGeometry Loft(ImplicitGeometry2D treeA, ImplicitGeometry2D treeB,
            float treeAHeight, float treeBHeight, Field bulge, Plane plane)
        {
            // The handles of both profiles and of the bulge field are read directly, so none of
            // the three may be null.
            IntPtr registryHandle = ImplicitGeometry_Loft(treeA.registry_handle, treeB.registry_handle,
                treeAHeight, treeBHeight, bulge.RegistryHandle);

            if (registryHandle == IntPtr.Zero)
            { throw new Exception("Failed to loft ImplicitGeometry2D."); }

            ImplicitGeometry retval = new ImplicitGeometry(registryHandle);

            // Each profile's XY box is placed at its own height. Example: A spanning x 0–2 at
            // height 0 and B spanning x 1–5 at height 10 union to x 0–5 before growth.
            Vector3 aMin = new Vector3(treeA.BoundingBox.Min.X, treeA.BoundingBox.Min.Y, treeAHeight);
            Vector3 aMax = new Vector3(treeA.BoundingBox.Max.X, treeA.BoundingBox.Max.Y, treeAHeight);
            Vector3 bMin = new Vector3(treeB.BoundingBox.Min.X, treeB.BoundingBox.Min.Y, treeBHeight);
            Vector3 bMax = new Vector3(treeB.BoundingBox.Max.X, treeB.BoundingBox.Max.Y, treeBHeight);

            AABB loftedAABB = new AABB(aMin, aMax);
            loftedAABB.Union(new AABB(bMin, bMax));
            // The bulge swells the middle past both profiles, by up to its value at the centre.
            loftedAABB = Grown(loftedAABB, bulge.EvaluateAtPoint(new Vector3((loftedAABB.Min.X + loftedAABB.Max.X) / 2, (loftedAABB.Min.Y + loftedAABB.Max.Y) / 2, (treeAHeight + treeBHeight) / 2)));

            // Z spans both heights, whichever profile sits higher.
            loftedAABB.Min = new Vector3(loftedAABB.Min.X, loftedAABB.Min.Y, Math.Min(treeAHeight, treeBHeight));
            loftedAABB.Max = new Vector3(loftedAABB.Max.X, loftedAABB.Max.Y, Math.Max(treeAHeight, treeBHeight));

            // The box is converted to a Rhino BoundingBox and assigned before OrientOntoPlane
            // runs, so it is set in the unoriented frame.
            retval.BoundingBox = new BoundingBox(loftedAABB.Min, loftedAABB.Max);
            retval.OrientOntoPlane(plane);
            return retval;
        }

        #region Operations
        /// <summary>
        /// The native intersection handle replaces this shape's handle, and the box shrinks to its
        /// overlap with other's box.
        /// </summary>
        public void Intersection(IImplicitGeometry other)
        {
            ReplaceRegistryHandle(ImplicitGeometry2D_Intersection(this.registry_handle, other.RegistryHandle));
            this.boundingBox.Intersection(other.AABB);
            return;
        }

        public static ImplicitGeometry2D ListUnion(IImplicitGeometry[] trees, UInt32 count)
        {
            // The packed handles and count go to native code, and the returned box is the union
            // fold of the inputs' boxes up to count.
            IntPtr[] registryHandles = HandleArray(trees, count);
            IntPtr retvalHandle = ImplicitGeometry2D_ListUnion(registryHandles, count);

            if (retvalHandle == IntPtr.Zero)
            { throw new Exception("Failed to create tree using List Union"); }

            return new ImplicitGeometry2D(retvalHandle) { boundingBox = FoldBounds(trees, count, (acc, b) => acc.Union(b)) };
        }

        public static ImplicitGeometry2D ListIntersection(IImplicitGeometry[] trees, UInt32 count)
        {
            // The bounds fold by intersection, so the box is the region shared by every input's
            // box.
            IntPtr[] registryHandles = HandleArray(trees, count);
            IntPtr retvalHandle = ImplicitGeometry2D_ListIntersection(registryHandles, count);

            if (retvalHandle == IntPtr.Zero)
            { throw new Exception("Failed to create tree using List Intersection"); }

            return new ImplicitGeometry2D(retvalHandle) { boundingBox = FoldBounds(trees, count, (acc, b) => acc.Intersection(b)) };
        }

        public static ImplicitGeometry2D ListRoundUnion(IImplicitGeometry[] trees, Field radius, UInt32 count)
        {
            // The 3D round-union result is converted through the ImplicitGeometry constructor,
            // which duplicates its handle and copies its box.
            return new ImplicitGeometry2D(ImplicitGeometry.ListRoundUnion(trees, radius, count));
        }

        public static ImplicitGeometry2D ListRoundIntersection(IImplicitGeometry[] trees, Field radius, UInt32 count)
        {
            return new ImplicitGeometry2D(ImplicitGeometry.ListRoundIntersection(trees, radius, count));
        }

        // Expand by 0.1 on x and y to not clip the edges
        public Polyline[] GenerateContours(float minFeatureSize)
        {
            // Contours are computed over the stored box plus margin, not the true extent of the
            // shape, so a shape made by the parameterless constructor has no box assigned here.
            Region contourRegion = Region.Offset(new Region(boundingBox.Min, boundingBox.Max), contourGenerationOffset);
            return GenerateContours(contourRegion, minFeatureSize);
        }
        #endregion

        /// <summary>
        /// Releases the native shape now and suppresses finalization, since nothing is left for a
        /// finalizer to free.
        /// </summary>
        public override void Dispose()
        {
            this.DisposeNative();
            GC.SuppressFinalize(this);
            return;
        }

        protected override void DisposeNative()
        {

            // The zero check plus resetting to zero makes repeated calls harmless, because the
            // handle is destroyed at most once.
            if (registry_handle != IntPtr.Zero)
            {
                ImplicitGeometry2D_Destroy(registry_handle);
                registry_handle = IntPtr.Zero;
            }

            return;
        }

        /// <summary>
        /// IField callers reach the two-argument overload and so contour the region they supply,
        /// not the box-derived one.
        /// </summary>
        Polyline[] IField.GenerateContours(in Region region, float minFeatureSize)
            => GenerateContours(in region, minFeatureSize);
    }
}
