/*
 * Wraps a VectorVolume so Grasshopper can pass, duplicate and cast it as geometry. Duplicate
 * builds a new VectorVolume from the current one. DuplicateGeometry and Transform both return such
 * a duplicate, so a transform leaves the stored vectors and their grid unchanged. The bounding box
 * comes from the volume itself, and morphing is refused with an exception.
 */
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.Geometry;
using System;

namespace Obsaria
{
    /// <summary>
    /// Goo wrapper for <see cref="VectorVolume"/>, a dense 3D grid of
    /// <see cref="Vector3d"/> samples.
    /// </summary>
    public class VectorVolumeGoo : GH_GeometricGoo<VectorVolume>
    {
        #region Constructors
        /// <inheritdoc/>
        public VectorVolumeGoo()
            : base(new VectorVolume())
        {
        }

        /// <inheritdoc/>
        public VectorVolumeGoo(VectorVolume value)
            : base(value)
        {
            // The base constructor has already stored the argument when this check rejects null.
            if (value is null)
                throw new ArgumentNullException(nameof(value), "VectorVolume cannot be null.");
        }
        #endregion

        #region Properties
        /// <inheritdoc/>
        public override bool IsValid => Value != null && Value.IsValid;

        /// <inheritdoc/>
        public override string TypeName => "VectorVolume";

        /// <inheritdoc/>
        public override string TypeDescription => "A dense grid of 3D vectors (a vector field).";

        /// <inheritdoc/>
        public override BoundingBox Boundingbox =>
            Value != null ? Value.RhinoBoundingBox : BoundingBox.Empty;
        #endregion

        #region Methods
        /// <inheritdoc/>
        public override string ToString()
        {
            return Value == null
                ? "Null VectorVolume"
                : $"VectorVolume ({Value.ActiveVoxelCount} active voxels)";
        }

        /// <inheritdoc/>
        public override IGH_Goo Duplicate()
        {
            // A null Value yields a new goo around an empty VectorVolume rather than an exception.
            return Value != null
                ? new VectorVolumeGoo(new VectorVolume(Value))
                : (IGH_Goo)new VectorVolumeGoo();
        }

        /// <inheritdoc/>
        public override IGH_GeometricGoo DuplicateGeometry() => (VectorVolumeGoo)Duplicate();

        /// <inheritdoc/>
        public override BoundingBox GetBoundingBox(Transform xform)
        {
            // Only the box corners are transformed here; the result of BoundingBox.Transform is
            // not checked.
            var bb = Boundingbox;
            bb.Transform(xform);
            return bb;
        }

        /// <inheritdoc/>
        public override IGH_GeometricGoo Transform(Transform xform)
        {
            // The stored vectors are not transformed; an unchanged copy is returned.
            return (VectorVolumeGoo)Duplicate();
        }

        /// <inheritdoc/>
        public override IGH_GeometricGoo Morph(SpaceMorph xmorph)
        {
            throw new NotSupportedException("A vector volume cannot be morphed.");
        }

        /// <inheritdoc/>
        public override bool CastTo<Q>(out Q target)
        {
            // Any Q that VectorVolume can be assigned to, such as VectorVolume itself or object,
            // succeeds and returns true even when Value is null, with target then default.
            if (typeof(Q).IsAssignableFrom(typeof(VectorVolume)))
            {
                target = Value == null ? default : (Q)(object)Value;
                return true;
            }
            target = default;
            return false;
        }

        /// <inheritdoc/>
        public override bool CastFrom(object source)
        {
            // Takes the other goo's VectorVolume instance as is, so both goos then hold the same
            // object.
            if (source is VectorVolumeGoo goo)
            {
                Value = goo.Value;
                return true;
            }
            if (source is VectorVolume v)
            {
                Value = v;
                return true;
            }
            return false;
        }
        #endregion
    }
}
