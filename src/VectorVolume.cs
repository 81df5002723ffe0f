/*
 * Wraps a vector-field volume that lives in the native ObsariaRuntime library and is reached
 * through a handle kept in registry_handle. Constructors get that handle from the runtime's
 * create, copy or build calls and throw when it comes back zero, except for an empty point list,
 * which leaves it zero. Field operations pass one or two handles to the runtime and wrap the
 * returned handle in a new VectorVolume, or in a Volume for scalar results, so every result holds
 * its own native object. Bulk reads fill flat float buffers holding three floats per voxel or
 * point and unpack them into Vector3 values. The handle is destroyed by Dispose or the finalizer
 * and then set to zero.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Rhino.Geometry;

namespace Obsaria
{
	public class VectorVolume : BaseVolume, IDisposable
	{
		// ----------------------------------------------------------
		// DLL imports
		// ----------------------------------------------------------

		[DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr VectorVolume_Create();

		[DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void VectorVolume_Destroy(IntPtr volume);

		[DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr VectorVolume_Copy(IntPtr volume);

		/// <summary>
		/// Marshalled as a one-byte bool; on success it fills the two three-float arrays with the
		/// minimum and maximum corners of the active voxels.
		/// </summary>
		[DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool VectorVolume_GetActiveBounds(
			IntPtr volume,
			[Out] float[] outMin,
			[Out] float[] outMax);

		/// <summary>
		/// Callers in this class treat uint.MaxValue from this call as a failure marker rather than
		/// a real count.
		/// </summary>
		[DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern uint VectorVolume_GetActiveVoxelCount(IntPtr volume);

		/// <summary>
		/// The caller must size the buffer at three floats per active voxel, since the runtime
		/// writes x, y, z for each voxel in turn.
		/// </summary>
		[DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void VectorVolume_GetActiveVoxelCoords(
			IntPtr volume,
			[Out] float[] buffer);

		[DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern float VectorVolume_GetVoxelSize(IntPtr volume);

		/// <summary>
		/// useBBox is passed as an int flag, 1 or 0, and the bbox corners go by value as Vector3
		/// rather than as arrays.
		/// </summary>
		[DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr VectorVolume_CreateFromPoints(
			[In] Vector3[] points,
			[In] Vector3[] vectors,
			uint count,
			float voxelSize,
			Vector3 bboxMin,
			Vector3 bboxMax,
			int useBBox);

		/// <summary>
		/// Unlike CreateFromPoints, the bounds here travel as three-element double arrays.
		/// </summary>
		[DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr VectorVolume_CreateFromRawVectors(
			[In] Vector3[] vectors,
			int nx,
			int ny,
			int nz,
			[In] double[] bboxMin,
			[In] double[] bboxMax);

		[DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr VectorVolume_FromScalarGradient(IntPtr scalar);

		[DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void VectorVolume_GetActiveVoxelVectors(
			IntPtr volume,
			[Out] float[] buffer);

		/// <summary>
		/// outVectors must hold three floats per sample point, written in the same order as the
		/// points.
		/// </summary>
		[DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void VectorVolume_SampleAtPoints(
			IntPtr volume,
			[In] Vector3[] points,
			uint count,
			[Out] float[] outVectors);

		[DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr VectorVolume_Magnitude(IntPtr volume);

		[DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr VectorVolume_Dot(IntPtr a, IntPtr b);

		[DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr VectorVolume_Divergence(IntPtr volume);

		[DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr VectorVolume_Curl(IntPtr volume);

		[DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr VectorVolume_Add(IntPtr a, IntPtr b);

		[DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr VectorVolume_Subtract(IntPtr a, IntPtr b);

		[DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr VectorVolume_Cross(IntPtr a, IntPtr b);

		[DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr VectorVolume_Unitise(IntPtr volume);

		[DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr VectorVolume_Flip(IntPtr volume);

		[DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr VectorVolume_Absolute(IntPtr volume);

		/// <summary>
		/// reunitise is an int flag, 1 or 0, converted from the managed bool by MeanFilter and
		/// GaussianFilter.
		/// </summary>
		[DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr VectorVolume_MeanFilter(
			IntPtr volume,
			int width,
			int iterations,
			int reunitise);

		[DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr VectorVolume_GaussianFilter(
			IntPtr volume,
			int width,
			int iterations,
			int reunitise);

		[DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr VectorVolume_ApplyAmplitude(IntPtr volume, IntPtr amplitude);

		// ----------------------------------------------------------
		// Properties
		// ----------------------------------------------------------

		public override uint ActiveVoxelCount => VectorVolume_GetActiveVoxelCount(registry_handle);

		public override float VoxelSize => VectorVolume_GetVoxelSize(registry_handle);

		/// <summary>
		/// Counts as valid when the handle is non-zero and the count is not the failure marker; a
		/// volume with zero active voxels is valid only if the runtime still reports active bounds
		/// for it.
		/// </summary>
		public override bool IsValid
		{
			get
			{
				if (registry_handle == IntPtr.Zero)
				{
					return false;
				}

				uint count = ActiveVoxelCount;

				// uint.MaxValue is read as a failed count, so the volume is reported invalid
				// rather than huge.
				if (count == uint.MaxValue)
				{
					return false;
				}

				if (count >= 1)
				{
					return true;
				}

				// These arrays only give the bounds query somewhere to write; their values are
				// discarded and only the returned bool matters.
				float[] min = new float[3];
				float[] max = new float[3];

				return VectorVolume_GetActiveBounds(registry_handle, min, max);
			}
		}

		public override float[] ActiveVoxelCoordinates
		{
			get
			{
				if (!IsValid)
				{
					// Returns null rather than an empty array when the volume is invalid, so
					// callers must check for null.
					return null;
				}

				// Three floats per voxel, interleaved x, y, z; for example 1000 active voxels give
				// a 3000-float buffer, and voxel 5 sits at indices 15 to 17.
				float[] coords = new float[ActiveVoxelCount * 3];
				VectorVolume_GetActiveVoxelCoords(registry_handle, coords);
				return coords;
			}
		}

		// ----------------------------------------------------------
		// Constructors
		// ----------------------------------------------------------

		/// <summary>
		/// Protected constructor — takes ownership of an existing native handle.
		/// </summary>
		protected VectorVolume(IntPtr registryHandle)
			: base(registryHandle)
		{
			// A handle produced by a native operation comes with no known bounds, so the box is
			// read back from the runtime; a zero handle or a failed bounds query yields
			// AABB.Invalid() instead of an exception.
			aabb = ComputeAabbFromActiveVoxels();
		}

		/// <summary>
		/// Creates an empty VectorVolume.
		/// </summary>
		public VectorVolume()
		{
			// This constructor leaves aabb untouched, so an empty volume has no bounds set here.
			registry_handle = VectorVolume_Create();

			if (registry_handle == IntPtr.Zero)
			{
				throw new Exception("Failed to create VectorVolume instance.");
			}
		}

		/// <summary>
		/// Deep copies an existing VectorVolume.
		/// </summary>
		public VectorVolume(VectorVolume other)
		{
			if (other == null)
			{
				throw new ArgumentNullException(nameof(other));
			}

			// The runtime makes the deep copy; the bounds are copied from the source rather than
			// queried again, so both instances start with the same aabb.
			registry_handle = VectorVolume_Copy(other.registry_handle);

			if (registry_handle == IntPtr.Zero)
			{
				throw new Exception("Failed to copy the VectorVolume instance.");
			}

			aabb = other.aabb;
		}

		/// <summary>
		/// Creates a VectorVolume from scattered Rhino.Geometry.Point3d positions and
		/// corresponding direction vectors. An optional bounding box can be supplied;
		/// if omitted the box is derived from the points with a 2*voxelSize padding.
		/// </summary>
		public VectorVolume(
			IList<Point3d> points,
			IList<Vector3d> vectors,
			float voxelSize,
			BoundingBox box,
			bool useBox)
		{
			if (points == null)
			{
				throw new ArgumentNullException(nameof(points));
			}

			if (vectors == null)
			{
				throw new ArgumentNullException(nameof(vectors));
			}

			if (points.Count != vectors.Count)
			{
				throw new ArgumentException("Points and vectors must have the same count.");
			}

			// An empty input is not an error: the handle stays zero, IsValid reports false and
			// aabb is not set.
			if (points.Count < 1)
			{
				registry_handle = IntPtr.Zero;
				return;
			}

			// Rhino's double-based Point3d and Vector3d are converted component by component into
			// the Vector3 arrays that the runtime expects, keeping index i of the points paired
			// with index i of the vectors.
			Vector3[] nativePoints = new Vector3[points.Count];
			Vector3[] nativeVectors = new Vector3[vectors.Count];

			for (int i = 0; i < points.Count; i++)
			{
				nativePoints[i] = new Vector3(points[i].X, points[i].Y, points[i].Z);
				nativeVectors[i] = new Vector3(vectors[i].X, vectors[i].Y, vectors[i].Z);
			}

			// Without a box, zero corners are sent together with flag 0, so only the flag tells
			// the runtime whether the corners mean anything.
			Vector3 bboxMin = useBox ? new Vector3(box.Min.X, box.Min.Y, box.Min.Z) : new Vector3(0f, 0f, 0f);
			Vector3 bboxMax = useBox ? new Vector3(box.Max.X, box.Max.Y, box.Max.Z) : new Vector3(0f, 0f, 0f);

			registry_handle = VectorVolume_CreateFromPoints(
				nativePoints,
				nativeVectors,
				(uint)nativePoints.Length,
				voxelSize,
				bboxMin,
				bboxMax,
				useBox ? 1 : 0);

			if (registry_handle == IntPtr.Zero)
			{
				throw new Exception("Failed to create VectorVolume from points.");
			}

			if (useBox)
			{
				// With a supplied box, aabb matches it exactly, with no padding.
				aabb = new AABB(bboxMin, bboxMax);
			}
			else
			{
				// Derive bounding box from points with 2*voxelSize padding
				AABB calculatedAabb = points.Count > 0
					? AABB.FromVector3(new Vector3(points[0].X, points[0].Y, points[0].Z))
					: new AABB();

				// The box starts at the first point and grows to contain every point; for points
				// (0,0,0) and (10,5,2) it spans (0,0,0) to (10,5,2) before padding.
				foreach (Point3d p in points)
				{
					calculatedAabb.Include(new Vector3(p.X, p.Y, p.Z));
				}

				// Padding is twice the voxel size, so a voxelSize of 0.5 widens the box by 1.0.
				calculatedAabb.ExpandUniform(2.0f * voxelSize);
				aabb = calculatedAabb;
			}
		}

		/// <summary>
		/// Creates a VectorVolume from a raw Vector3 array at a given resolution and bounds.
		/// </summary>
		public VectorVolume(
			Vector3[] vectors,
			int nx,
			int ny,
			int nz,
			Vector3 min,
			Vector3 max)
		{
			if (vectors == null)
			{
				throw new ArgumentNullException(nameof(vectors));
			}

			// The bounds are widened into double arrays to match the native signature.
			double[] bboxMin = { min.X, min.Y, min.Z };
			double[] bboxMax = { max.X, max.Y, max.Z };

			registry_handle = VectorVolume_CreateFromRawVectors(vectors, nx, ny, nz, bboxMin, bboxMax);

			if (registry_handle == IntPtr.Zero)
			{
				throw new Exception("Failed to create VectorVolume from raw vectors.");
			}

			// aabb is taken directly from the given corners, not from the voxels the runtime marks
			// active.
			aabb = new AABB(min, max);
		}

		/// <summary>
		/// Computes the spatial gradient of a scalar Volume as a VectorVolume.
		/// </summary>
		public static VectorVolume FromScalarGradient(Volume scalar)
		{
			if (scalar == null)
			{
				throw new ArgumentNullException(nameof(scalar));
			}

			// The runtime computes the gradient and the protected constructor takes the returned
			// handle; a zero handle does not throw here but leaves aabb invalid.
			return new VectorVolume(VectorVolume_FromScalarGradient(scalar.RegistryHandle));
		}

		// ----------------------------------------------------------
		// Private helpers
		// ----------------------------------------------------------

		private AABB ComputeAabbFromActiveVoxels()
		{
			// Reached from the protected constructor; both early exits return AABB.Invalid()
			// rather than throwing.
			if (registry_handle == IntPtr.Zero)
			{
				return AABB.Invalid();
			}

			float[] minArr = new float[3];
			float[] maxArr = new float[3];

			if (!VectorVolume_GetActiveBounds(registry_handle, minArr, maxArr))
			{
				return AABB.Invalid();
			}

			return new AABB(
				new Vector3(minArr[0], minArr[1], minArr[2]),
				new Vector3(maxArr[0], maxArr[1], maxArr[2]));
		}

		// ----------------------------------------------------------
		// Public Instance Methods
		// ----------------------------------------------------------

		/// <summary>
		/// Returns the scalar magnitude volume.
		/// </summary>
		public Volume Magnitude()
		{
			// Scalar results go through Volume.FromHandle, which receives the new native handle
			// returned by the runtime.
			return Volume.FromHandle(VectorVolume_Magnitude(registry_handle));
		}

		/// <summary>
		/// Returns the pointwise dot product with another VectorVolume.
		/// </summary>
		public Volume Dot(VectorVolume other)
		{
			// Both handles go to the runtime, which returns a new scalar volume handle.
			return Volume.FromHandle(VectorVolume_Dot(registry_handle, other.registry_handle));
		}

		/// <summary>
		/// Returns the divergence as a scalar Volume.
		/// </summary>
		public Volume Divergence()
		{
			return Volume.FromHandle(VectorVolume_Divergence(registry_handle));
		}

		/// <summary>
		/// Returns the curl as a new VectorVolume.
		/// </summary>
		public VectorVolume Curl()
		{
			// Vector results are wrapped by the protected constructor, so each result's aabb is
			// recomputed from its own active voxels.
			return new VectorVolume(VectorVolume_Curl(registry_handle));
		}

		/// <summary>
		/// Pointwise vector addition.
		/// </summary>
		public VectorVolume Add(VectorVolume other)
		{
			return new VectorVolume(VectorVolume_Add(registry_handle, other.registry_handle));
		}

		/// <summary>
		/// Pointwise vector subtraction.
		/// </summary>
		public VectorVolume Subtract(VectorVolume other)
		{
			return new VectorVolume(VectorVolume_Subtract(registry_handle, other.registry_handle));
		}

		/// <summary>
		/// Pointwise cross product.
		/// </summary>
		public VectorVolume Cross(VectorVolume other)
		{
			return new VectorVolume(VectorVolume_Cross(registry_handle, other.registry_handle));
		}

		/// <summary>
		/// Unitises all vectors.
		/// </summary>
		public VectorVolume Unitise()
		{
			return new VectorVolume(VectorVolume_Unitise(registry_handle));
		}

		/// <summary>
		/// Negates all vectors.
		/// </summary>
		public VectorVolume Flip()
		{
			return new VectorVolume(VectorVolume_Flip(registry_handle));
		}

		/// <summary>
		/// Returns the absolute of the vector field as a new VectorVolume.
		/// </summary>
		public VectorVolume Absolute()
		{
			return new VectorVolume(VectorVolume_Absolute(registry_handle));
		}

		/// <summary>
		/// Applies a mean (box-blur) filter to the vector field.
		/// After filtering, vectors may no longer be unit length unless reunitise is true.
		/// </summary>
		public VectorVolume MeanFilter(int width, int iterations, bool reunitise)
		{
			// width and iterations pass through as given; only the bool is converted to the
			// runtime's 1 or 0 flag.
			return new VectorVolume(
				VectorVolume_MeanFilter(registry_handle, width, iterations, reunitise ? 1 : 0));
		}

		/// <summary>
		/// Applies a Gaussian filter to the vector field.
		/// After filtering, vectors may no longer be unit length unless reunitise is true.
		/// </summary>
		public VectorVolume GaussianFilter(int width, int iterations, bool reunitise)
		{
			return new VectorVolume(
				VectorVolume_GaussianFilter(registry_handle, width, iterations, reunitise ? 1 : 0));
		}

		/// <summary>
		/// Scales this VectorVolume by a scalar amplitude Volume.
		/// </summary>
		public VectorVolume ApplyAmplitude(Volume amplitude)
		{
			// Only the amplitude argument is null-checked before the native call.
			if (amplitude == null)
			{
				throw new ArgumentNullException(nameof(amplitude));
			}

			return new VectorVolume(
				VectorVolume_ApplyAmplitude(registry_handle, amplitude.RegistryHandle));
		}

		/// <summary>
		/// Returns all active voxel vectors as a list of Vector3 values.
		/// </summary>
		public List<Vector3> Vectors()
		{
			List<Vector3> vectors = new List<Vector3>();
			// The count is read once and used both to size the buffer and to bound the loop, so
			// both stay in step.
			uint voxelCount = ActiveVoxelCount;

			// A zero or failed count returns an empty list, unlike ActiveVoxelCoordinates, which
			// returns null for an invalid volume.
			if (voxelCount == 0 || voxelCount == uint.MaxValue)
			{
				return vectors;
			}

			float[] buffer = new float[voxelCount * 3];
			VectorVolume_GetActiveVoxelVectors(registry_handle, buffer);

			for (uint i = 0; i < voxelCount; i++)
			{
				// Each voxel takes three consecutive floats; voxel 2 reads indices 6, 7 and 8.
				int base_idx = (int)i * 3;
				vectors.Add(new Vector3(buffer[base_idx], buffer[base_idx + 1], buffer[base_idx + 2]));
			}

			return vectors;
		}

		/// <summary>
		/// Samples the vector field at arbitrary world-space points.
		/// </summary>
		public Vector3[] SampleAtPoints(Vector3[] points)
		{
			// A null or empty input returns an empty array without calling the runtime.
			if (points == null || points.Length == 0)
			{
				return new Vector3[0];
			}

			// Three floats per point; 4 points need a 12-float buffer.
			float[] buffer = new float[points.Length * 3];

			VectorVolume_SampleAtPoints(
				registry_handle,
				points,
				(uint)points.Length,
				buffer);

			Vector3[] outVectors = new Vector3[points.Length];

			for (int i = 0; i < points.Length; i++)
			{
				int base_idx = i * 3;
				outVectors[i] = new Vector3(buffer[base_idx], buffer[base_idx + 1], buffer[base_idx + 2]);
			}

			return outVectors;
		}

		// ----------------------------------------------------------
		// IDisposable
		// ----------------------------------------------------------

		public void Dispose()
		{
			// Releasing the native object first and then suppressing finalization keeps the
			// finalizer from running DisposeNative a second time.
			DisposeNative();
			GC.SuppressFinalize(this);
		}

		~VectorVolume()
		{
			// Acts as a fallback when Dispose was never called, releasing the native object during
			// garbage collection.
			DisposeNative();
		}

		private void DisposeNative()
		{
			if (registry_handle != IntPtr.Zero)
			{
				VectorVolume_Destroy(registry_handle);
				// Zeroing the handle makes repeat calls no-ops and makes IsValid report false
				// afterwards.
				registry_handle = IntPtr.Zero;
			}
		}
	}
}
