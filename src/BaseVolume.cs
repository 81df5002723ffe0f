namespace Obsaria;

/// Base class for all voxel volumes.
public abstract class BaseVolume
{
    /// Volume registry handle.
    protected IntPtr registry_handle = IntPtr.Zero;

    /// AABB bounding box for the volume.
    protected AABB aabb = AABB.Invalid();

    /// Gets the bounding box of the volume in world coordinates.
    public BoundingBox BoundingBox => AABB.ToBoundingBox(aabb);

    /// Gets the Rhino bounding box of the volume.
    public Rhino.Geometry.BoundingBox RhinoBoundingBox => IsValid ?
        new(aabb.Min.X, aabb.Min.Y, aabb.Min.Z, aabb.Max.X, aabb.Max.Y, aabb.Max.Z)
        : Rhino.Geometry.BoundingBox.Empty;

    /// Gets the number of active voxels in the volume.
    public abstract uint ActiveVoxelCount { get; }

    /// Gets the size of a single voxel in world coordinates.
    public abstract float VoxelSize { get; }

    /// Gets a flag indicating if the volume is valid and can be used for operations.
    public abstract bool IsValid { get; }

    /// Gets the active voxel coordinates as a flat array of floats.
    /// Each voxel is represented by three consecutive floats (x, y, z).
    public abstract float[] ActiveVoxelCoordinates { get; }

    /// Gets the volume handle for use in unmanaged operations
    public IntPtr RegistryHandle => registry_handle;

    /// Default constructor.
    public BaseVolume() {}

    /// Constructs a BaseVolume using an existing registry handle.
    /// <param name="registryHandle">The registry handle for the volume.</param>
    protected BaseVolume(IntPtr registryHandle)
    {
        // Stores the handle as given; no copy or validity check is made here.
        registry_handle = registryHandle;
    }
}
