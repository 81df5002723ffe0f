using System;
using System.Runtime.InteropServices;

using Rhino.Geometry;

namespace Obsaria
{
    /// <summary>
    /// Three-dimensional implicit shape: a native field handle, negative inside, together with an
    /// AABB kept on the C# side that bounds where the field can be negative. The boolean, offset
    /// and blend operations replace the handle in place and update the AABB to match.
    /// </summary>
    public class ImplicitGeometry : Field, IImplicitGeometry, IDisposable
    {
        /// <summary>
        /// Fraction of the largest box side added on every side by <see cref="EnclosingRegion"/>,
        /// so the narrow band around the surface is not cut by the sampled region.
        /// </summary>
        private const float enclosingRegionPadding = 0.05f;

        /// <summary>
        /// Narrow-band width in voxels used when a mesh is generated.
        /// </summary>
        private const float meshBandwidth = 3f;

        #region Native DLL Interactions

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry_Sphere(in Vector3 center, float radius); // 2 Args
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry_Capsule(in Vector3 start, in Vector3 end, float radius); // 3 Args
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry_BoxMinMax(in Vector3 min, in Vector3 max); // 2 Args
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry_RoundedBox(in Vector3 min, in Vector3 max, float radius); // 3 Args
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry_Plane(in Vector3 origin, in Vector3 normal); // 2 Args
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry_ClipToBox(IntPtr field,
            in Mat4 worldToBox, in Vector3 min, in Vector3 max); // 4 Args
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry_FromScalarVolume(IntPtr volume); // 1 Arg

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry_Union(IntPtr geometryA, IntPtr geometryB); // 2 Args
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry_Intersection(IntPtr geometryA, IntPtr geometryB); // 2 Args
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry_Difference(IntPtr geometryA, IntPtr geometryB); // 2 Args
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry_RoundDifference(IntPtr geometryA, IntPtr geometryB, IntPtr radius); // 3 Args

        //N-Arg Native List Operations
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry_ListUnion([In] IntPtr[] trees, UInt32 count); // 2 Args
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry_ListIntersection([In] IntPtr[] trees, UInt32 count); // 2 Args
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry_ListRoundUnion([In] IntPtr[] trees, UInt32 count, IntPtr radius); // 3 Args
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry_ListRoundIntersection([In] IntPtr[] trees, UInt32 count, IntPtr radius); // 3 Args

        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry_Offset(IntPtr geometry, IntPtr offset); // 2 Args
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry_Shell(IntPtr geometry, IntPtr thickness); // 2 Args
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry_Blend(IntPtr geometryA, IntPtr geometryB,
            IntPtr blend, IntPtr bulge); // 4 Args
        [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr ImplicitGeometry_Morph(IntPtr geometryA, IntPtr geometryB, IntPtr morph); // 3 Args
        #endregion

        /// <summary>
        /// Bounds of the region where the field can be negative. A flat box (no depth in Z) marks
        /// a 2D shape; NaN corners mean the bounds are unknown.
        /// </summary>
        protected AABB boundingBox = new AABB();

        #region Constructors
        /// <summary>
        /// An empty geometry with no native handle; derived classes set the handle themselves.
        /// </summary>
        public ImplicitGeometry() : base()
        {
        }

        /// <summary>
        /// Takes ownership of the handle. The AABB is the engine's own bound for the node when it
        /// reports a finite one, and invalid otherwise, for the caller to set.
        /// </summary>
        public ImplicitGeometry(IntPtr registryHandle) : base(registryHandle)
        {
            boundingBox = TryGetAabb(out Vector3 min, out Vector3 max) && IsFinite(min) && IsFinite(max)
                ? new AABB(min, max)
                : AABB.Invalid();
        }

        private ImplicitGeometry(IntPtr registryHandle, AABB bounds) : base(registryHandle)
        {
            boundingBox = bounds;
        }

        /// <summary>
        /// Copy: the engine shares the immutable node and the AABB is copied, so changing one
        /// instance never changes the other.
        /// </summary>
        public ImplicitGeometry(ImplicitGeometry other)
            : base(other ?? throw new ArgumentNullException(nameof(other), "Source ImplicitGeometry cannot be null."))
        {
            this.boundingBox = new AABB(other.boundingBox.Min, other.boundingBox.Max);
        }

        /// <summary>
        /// Shares the field's node, through Field's copy, with the given bounds.
        /// </summary>
        private ImplicitGeometry(Field field, AABB bounds) : base(field)
        {
            boundingBox = bounds;
        }

        /// <summary>
        /// Samples a scalar volume as an implicit; the AABB is the volume's own box.
        /// </summary>
        public ImplicitGeometry(Volume volume) : base()
        {
            if (volume == null)
            { throw new ArgumentNullException(nameof(volume), "Volume cannot be null."); }

            this.registry_handle = ImplicitGeometry_FromScalarVolume(volume.RegistryHandle);

            if (registry_handle == IntPtr.Zero)
            { throw new Exception("Failed to create ImplicitGeometry from a volume."); }

            this.boundingBox = ToAABB(volume.RhinoBoundingBox);
        }
        #endregion

        #region Properties
        /// <summary>
        /// The live bounds of this geometry; copy it before changing it.
        /// </summary>
        public AABB AABB => boundingBox;

        /// <summary>
        /// The bounds as the engine's box; setting it replaces the AABB.
        /// </summary>
        public Obsaria.Geometry.BoundingBox BoundingBox
        {
            get => new Obsaria.Geometry.BoundingBox(boundingBox.Min, boundingBox.Max);
            set => boundingBox = new AABB(value.Min, value.Max);
        }
        #endregion

        #region 3D Primitives
        public static ImplicitGeometry Sphere(Vector3 center, float radius)
        {
            IntPtr registryHandle = ImplicitGeometry_Sphere(center, radius);

            if (registryHandle == IntPtr.Zero)
            { throw new Exception("Failed to create sphere ImplicitGeometry."); }

            return new ImplicitGeometry(registryHandle, AABB.Sphere(center, radius));
        }

        public static ImplicitGeometry Capsule(Vector3 start, Vector3 end, float radius)
        {
            IntPtr registryHandle = ImplicitGeometry_Capsule(start, end, radius);

            if (registryHandle == IntPtr.Zero)
            { throw new Exception("Failed to create capsule ImplicitGeometry."); }

            return new ImplicitGeometry(registryHandle, AABB.Capsule(start, end, radius));
        }

        /// <summary>
        /// The corners are sorted per axis first, so swapped corners give the same box.
        /// </summary>
        public static ImplicitGeometry BoxMinMax(Vector3 min, Vector3 max)
        {
            Vector3 lower = new Vector3(Math.Min(min.X, max.X), Math.Min(min.Y, max.Y), Math.Min(min.Z, max.Z));
            Vector3 upper = new Vector3(Math.Max(min.X, max.X), Math.Max(min.Y, max.Y), Math.Max(min.Z, max.Z));

            IntPtr registryHandle = ImplicitGeometry_BoxMinMax(lower, upper);

            if (registryHandle == IntPtr.Zero)
            { throw new Exception("Failed to create box ImplicitGeometry."); }

            return new ImplicitGeometry(registryHandle, new AABB(lower, upper));
        }

        /// <summary>
        /// The rounded box lies inside [min, max]; the caller orders the corners.
        /// </summary>
        public static ImplicitGeometry RoundedBox(Vector3 min, Vector3 max, float radius)
        {
            IntPtr registryHandle = ImplicitGeometry_RoundedBox(min, max, radius);

            if (registryHandle == IntPtr.Zero)
            { throw new Exception("Failed to create rounded box ImplicitGeometry."); }

            return new ImplicitGeometry(registryHandle, new AABB(min, max));
        }

        /// <summary>
        /// Half space below the plane: the signed distance along the unit normal, which points to
        /// the outside. It has no finite bounds, so the AABB spans everything.
        /// </summary>
        public static ImplicitGeometry Plane(Vector3 origin, Vector3 normal)
        {
            IntPtr registryHandle = ImplicitGeometry_Plane(origin, normal);

            if (registryHandle == IntPtr.Zero)
            { throw new Exception("Failed to create plane ImplicitGeometry."); }

            return new ImplicitGeometry(registryHandle, AABB.Maximum());
        }
        #endregion

        #region From Fields
        /// <summary>
        /// Bounds a field by a world-aligned box: outside the box the result is positive.
        /// </summary>
        public static ImplicitGeometry FromField(Field field, Rhino.Geometry.BoundingBox box)
        {
            if (field == null) throw new ArgumentNullException(nameof(field));

            Vector3 min = new Vector3(box.Min.X, box.Min.Y, box.Min.Z);
            Vector3 max = new Vector3(box.Max.X, box.Max.Y, box.Max.Z);
            return Clip(field, Rhino.Geometry.Transform.Identity.ToMat4(), min, max, new AABB(min, max));
        }

        /// <summary>
        /// Takes the bounds the engine reports for a field. Fails when it reports none or they are
        /// not finite; otherwise the geometry shares the field's node, and the field stays the
        /// caller's to dispose.
        /// </summary>
        public static bool TryFromFieldNativeBounds(Field field, out ImplicitGeometry geometry)
        {
            geometry = null;
            if (field == null || field.RegistryHandle == IntPtr.Zero)
            { return false; }

            if (!field.TryGetAabb(out Vector3 min, out Vector3 max) || !IsFinite(min) || !IsFinite(max))
            { return false; }

            geometry = new ImplicitGeometry(field, new AABB(min, max));
            return true;
        }

        /// <summary>
        /// Bounds a field by a box in any orientation, a hard boundary: the field is kept inside
        /// the box and positive outside it. The AABB is the box's world-aligned bounds.
        /// </summary>
        public static ImplicitGeometry ClipToBox(Field field, Box box)
        {
            if (field == null) throw new ArgumentNullException(nameof(field));

            var worldToBox = Rhino.Geometry.Transform.PlaneToPlane(box.Plane, Rhino.Geometry.Plane.WorldXY);
            BoxIntervals(box, out Vector3 min, out Vector3 max);
            return Clip(field, worldToBox.ToMat4(), min, max, ToAABB(box.BoundingBox));
        }

        /// <summary>
        /// Clips a field to a box and expresses the result in the box's own frame, where the box
        /// is axis-aligned. <paramref name="frame"/> maps that frame back to the world, so a
        /// placement of the result is the placement times the frame.
        /// </summary>
        public static ImplicitGeometry ClipToBoxInFrame(Field field, Box box, out Rhino.Geometry.Transform frame)
        {
            if (field == null) throw new ArgumentNullException(nameof(field));

            frame = Rhino.Geometry.Transform.PlaneToPlane(Rhino.Geometry.Plane.WorldXY, box.Plane);
            var worldToBox = Rhino.Geometry.Transform.PlaneToPlane(box.Plane, Rhino.Geometry.Plane.WorldXY);
            BoxIntervals(box, out Vector3 min, out Vector3 max);

            // The copy is moved from the world into the box frame, then clipped there by the
            // axis-aligned box; the clipped node keeps the moved one alive.
            using (var local = new Field(field))
            {
                local.Transform(worldToBox.ToMat4(), frame.ToMat4());
                return Clip(local, Rhino.Geometry.Transform.Identity.ToMat4(), min, max, new AABB(min, max));
            }
        }

        private static ImplicitGeometry Clip(Field field, Mat4 worldToBox, Vector3 min, Vector3 max, AABB bounds)
        {
            IntPtr registryHandle = ImplicitGeometry_ClipToBox(field.RegistryHandle, worldToBox, min, max);

            if (registryHandle == IntPtr.Zero)
            { throw new Exception("Failed to clip the field to the box."); }

            return new ImplicitGeometry(registryHandle, bounds);
        }

        // The box's X, Y and Z intervals in its own plane, each ordered low to high.
        private static void BoxIntervals(Box box, out Vector3 min, out Vector3 max)
        {
            min = new Vector3(box.X.Min, box.Y.Min, box.Z.Min);
            max = new Vector3(box.X.Max, box.Y.Max, box.Z.Max);
        }
        #endregion

        #region List Operations
        public static ImplicitGeometry ListUnion(IImplicitGeometry[] trees, UInt32 count)
        {
            IntPtr retvalHandle = ImplicitGeometry_ListUnion(HandleArray(trees, count), count);

            if (retvalHandle == IntPtr.Zero)
            { throw new Exception("Failed to create tree using List Union"); }

            return new ImplicitGeometry(retvalHandle, FoldBounds(trees, count, (acc, b) => acc.Union(b)));
        }

        public static ImplicitGeometry ListIntersection(IImplicitGeometry[] trees, UInt32 count)
        {
            IntPtr retvalHandle = ImplicitGeometry_ListIntersection(HandleArray(trees, count), count);

            if (retvalHandle == IntPtr.Zero)
            { throw new Exception("Failed to create tree using List Intersection"); }

            return new ImplicitGeometry(retvalHandle, FoldBounds(trees, count, (acc, b) => acc.Intersection(b)));
        }

        /// <summary>
        /// The fillet adds material where the members meet, up to the fillet radius from each, so
        /// the union of the boxes is grown by the radius sampled at its centre.
        /// </summary>
        public static ImplicitGeometry ListRoundUnion(IImplicitGeometry[] trees, Field radius, UInt32 count)
        {
            if (radius == null) throw new ArgumentNullException(nameof(radius));

            IntPtr retvalHandle = ImplicitGeometry_ListRoundUnion(HandleArray(trees, count), count, radius.RegistryHandle);

            if (retvalHandle == IntPtr.Zero)
            { throw new Exception("Failed to create tree using List Round Union"); }

            AABB bounds = FoldBounds(trees, count, (acc, b) => acc.Union(b));
            return new ImplicitGeometry(retvalHandle, Grown(bounds, SampleAtCentre(radius, bounds)));
        }

        /// <summary>
        /// A round intersection only removes material, so the intersected box still bounds it.
        /// </summary>
        public static ImplicitGeometry ListRoundIntersection(IImplicitGeometry[] trees, Field radius, UInt32 count)
        {
            if (radius == null) throw new ArgumentNullException(nameof(radius));

            IntPtr retvalHandle = ImplicitGeometry_ListRoundIntersection(HandleArray(trees, count), count, radius.RegistryHandle);

            if (retvalHandle == IntPtr.Zero)
            { throw new Exception("Failed to create tree using List Round Intersection"); }

            return new ImplicitGeometry(retvalHandle, FoldBounds(trees, count, (acc, b) => acc.Intersection(b)));
        }

        /// <summary>
        /// The native handles of the first <paramref name="count"/> trees, in order.
        /// </summary>
        protected static IntPtr[] HandleArray(IImplicitGeometry[] trees, UInt32 count)
        {
            if (trees == null) throw new ArgumentNullException(nameof(trees));
            if (count > trees.Length) throw new ArgumentOutOfRangeException(nameof(count));

            var handles = new IntPtr[count];
            for (int i = 0; i < count; i++)
            {
                handles[i] = trees[i].RegistryHandle;
            }
            return handles;
        }

        /// <summary>
        /// Folds the boxes of the first <paramref name="count"/> trees, left to right, into a copy
        /// of the first box, so no input box is changed. No trees give invalid bounds.
        /// </summary>
        protected static AABB FoldBounds(IImplicitGeometry[] trees, UInt32 count, Action<AABB, AABB> fold)
        {
            if (trees == null || count == 0 || trees.Length == 0)
            { return AABB.Invalid(); }

            AABB first = trees[0].AABB;
            AABB acc = new AABB(first.Min, first.Max);
            for (int i = 1; i < count && i < trees.Length; i++)
            {
                fold(acc, trees[i].AABB);
            }
            return acc;
        }
        #endregion

        #region Operations
        public void Union(IImplicitGeometry other)
        {
            ReplaceRegistryHandle(Checked(ImplicitGeometry_Union(this.registry_handle, other.RegistryHandle), "union"));
            this.boundingBox.Union(other.AABB);
        }

        /// <summary>
        /// Cutting only removes material, so the box is kept.
        /// </summary>
        public void Difference(IImplicitGeometry other)
        {
            ReplaceRegistryHandle(Checked(ImplicitGeometry_Difference(this.registry_handle, other.RegistryHandle), "difference"));
        }

        public void Intersection(IImplicitGeometry other)
        {
            ReplaceRegistryHandle(Checked(ImplicitGeometry_Intersection(this.registry_handle, other.RegistryHandle), "intersection"));
            this.boundingBox.Intersection(other.AABB);
        }

        /// <summary>
        /// Difference with a round fillet of the given radius along the cut; the box is kept.
        /// </summary>
        public void RoundDifference(IImplicitGeometry other, Field radius)
        {
            if (radius == null) throw new ArgumentNullException(nameof(radius));

            ReplaceRegistryHandle(Checked(ImplicitGeometry_RoundDifference(this.registry_handle, other.RegistryHandle,
                radius.RegistryHandle), "round difference"));
        }

        /// <summary>
        /// Subtracts the offset from the field, so a positive offset grows the shape. The box is
        /// the engine's bound when it reports one, else the old box grown by the offset sampled
        /// at its centre.
        /// </summary>
        public void Offset(IField offset)
        {
            if (offset == null) throw new ArgumentNullException(nameof(offset));

            ReplaceRegistryHandle(Checked(ImplicitGeometry_Offset(this.registry_handle, offset.RegistryHandle), "offset"));

            if (TryGetAabb(out Vector3 min, out Vector3 max) && IsFinite(min) && IsFinite(max))
            {
                this.boundingBox = new AABB(min, max);
                return;
            }
            this.boundingBox = Grown(boundingBox, SampleAtCentre(offset, boundingBox));
        }

        /// <summary>
        /// Hollows the shape to a wall of the given thickness inside its surface; the box is kept.
        /// </summary>
        public void Shell(IField shell)
        {
            if (shell == null) throw new ArgumentNullException(nameof(shell));

            ReplaceRegistryHandle(Checked(ImplicitGeometry_Shell(this.registry_handle, shell.RegistryHandle), "shell"));
        }

        /// <summary>
        /// Blends towards the other shape by the factor, clamped to [0, 1], with the bulge added
        /// midway. The box is the union of both boxes grown by the bulge sampled at its centre.
        /// </summary>
        public void Blend(IImplicitGeometry other, IField blend, IField bulge)
        {
            if (blend == null) throw new ArgumentNullException(nameof(blend));
            if (bulge == null) throw new ArgumentNullException(nameof(bulge));

            ReplaceRegistryHandle(Checked(ImplicitGeometry_Blend(this.registry_handle, other.RegistryHandle,
                blend.RegistryHandle, bulge.RegistryHandle), "blend"));
            this.boundingBox.Union(other.AABB);
            this.boundingBox = Grown(boundingBox, SampleAtCentre(bulge, boundingBox));
        }

        /// <summary>
        /// Interpolates linearly towards the other shape; the box is the union of both boxes.
        /// </summary>
        public void Morph(IImplicitGeometry other, IField morph)
        {
            if (morph == null) throw new ArgumentNullException(nameof(morph));

            ReplaceRegistryHandle(Checked(ImplicitGeometry_Morph(this.registry_handle, other.RegistryHandle,
                morph.RegistryHandle), "morph"));
            this.boundingBox.Union(other.AABB);
        }

        private static IntPtr Checked(IntPtr registryHandle, string operation)
        {
            if (registryHandle == IntPtr.Zero)
            { throw new Exception($"Failed to apply the {operation} to ImplicitGeometry."); }

            return registryHandle;
        }
        #endregion

        #region Bounds and Placement
        /// <summary>
        /// Replaces the AABB with a box found elsewhere; the field is unchanged.
        /// </summary>
        public void SetAABB(Rhino.Geometry.BoundingBox box)
        {
            boundingBox = ToAABB(box);
        }

        /// <summary>
        /// Moves the geometry from the world XY plane onto the plane.
        /// </summary>
        public void OrientOntoPlane(Rhino.Geometry.Plane plane)
        {
            var transform = Rhino.Geometry.Transform.PlaneToPlane(Rhino.Geometry.Plane.WorldXY, plane);

            if (!transform.TryGetInverse(out Rhino.Geometry.Transform inverse))
            { throw new InvalidOperationException("The plane cannot be inverted."); }

            Transform(transform.ToMat4(), inverse.ToMat4());
        }

        /// <summary>
        /// Moves the field by <paramref name="transform"/> (the engine samples it through the
        /// inverse) and moves the AABB with it, bounding all eight moved corners.
        /// </summary>
        public new void Transform(in Mat4 transform, in Mat4 inverseTransform)
        {
            base.Transform(in transform, in inverseTransform);
            boundingBox = AABB.Transform(boundingBox, transform);
        }

        /// <summary>
        /// The AABB padded on every side by a twentieth of its largest side.
        /// </summary>
        public Region EnclosingRegion()
        {
            Vector3 min = boundingBox.Min;
            Vector3 max = boundingBox.Max;
            float pad = enclosingRegionPadding * Math.Max(max.X - min.X, Math.Max(max.Y - min.Y, max.Z - min.Z));

            return new Region(
                new Vector3(min.X - pad, min.Y - pad, min.Z - pad),
                new Vector3(max.X + pad, max.Y + pad, max.Z + pad));
        }
        #endregion

        #region Meshing
        /// <summary>
        /// Meshes the zero surface over <see cref="EnclosingRegion"/>.
        /// </summary>
        public Rhino.Geometry.Mesh GenerateMesh(float minFeatureSize, MeshAlgorithm algorithm,
            float adaptivity = 0f, int smoothing = 0)
        {
            Region region = EnclosingRegion();
            return GenerateMesh(in region, minFeatureSize, algorithm, adaptivity, smoothing);
        }

        /// <summary>
        /// Rasterises the field over the region at the feature size, smooths it, and extracts the
        /// zero surface. Both algorithms use the volume mesher for now.
        /// </summary>
        public Rhino.Geometry.Mesh GenerateMesh(in Region region, float minFeatureSize, MeshAlgorithm algorithm,
            float adaptivity, int smoothing)
        {
            using (Volume volume = ToVolume(in region, minFeatureSize, smoothing, meshBandwidth))
            {
                return volume.GenerateMesh(0f, adaptivity, false);
            }
        }

        /// <summary>
        /// Rasterises the field into a level-set volume over the region, then applies the given
        /// number of mean-curvature smoothing passes.
        /// </summary>
        public Volume ToVolume(in Region region, float voxelSize, int smoothing, float bandwidth)
        {
            var volume = new Volume(this, voxelSize, region, bandwidth);
            if (smoothing <= 0)
            { return volume; }

            Volume smoothed = Volume.MeanCurvature(volume, (uint)smoothing);
            volume.Dispose();
            return smoothed;
        }
        #endregion

        #region Bounds Rules
        /// <summary>
        /// Grows the box by the amount on every side; a flat (2D) box grows in X and Y only so it
        /// stays flat. A non-positive or NaN amount leaves the box as it is.
        /// </summary>
        internal static AABB Grown(AABB box, float amount)
        {
            if (!(amount > 0f))
            { return box; }

            float depth = box.Is2D ? 0f : amount;
            return new AABB(
                new Vector3(box.Min.X - amount, box.Min.Y - amount, box.Min.Z - depth),
                new Vector3(box.Max.X + amount, box.Max.Y + amount, box.Max.Z + depth));
        }

        internal static bool IsFinite(Vector3 v)
        {
            return !float.IsNaN(v.X) && !float.IsInfinity(v.X)
                && !float.IsNaN(v.Y) && !float.IsInfinity(v.Y)
                && !float.IsNaN(v.Z) && !float.IsInfinity(v.Z);
        }

        // The field's value at the centre of the box, or 0 when it cannot be evaluated here.
        private static float SampleAtCentre(IField field, AABB box)
        {
            if (!(field is Field sampled) || sampled.RegistryHandle == IntPtr.Zero)
            { return 0f; }

            var centre = new Vector3(
                (box.Min.X + box.Max.X) * 0.5f,
                (box.Min.Y + box.Max.Y) * 0.5f,
                (box.Min.Z + box.Max.Z) * 0.5f);
            return IsFinite(centre) ? sampled.EvaluateAtPoint(centre) : 0f;
        }

        private static AABB ToAABB(Rhino.Geometry.BoundingBox box)
        {
            return new AABB(
                new Vector3(box.Min.X, box.Min.Y, box.Min.Z),
                new Vector3(box.Max.X, box.Max.Y, box.Max.Z));
        }
        #endregion
    }
}
