/*
 * Wraps a Volume so Grasshopper can pass, transform, cast and preview it. The preview draws a mesh
 * that the PreviewMesh getter generates from the volume on first use and then reuses. It is drawn
 * shaded only when the display mode needs a shaded pipeline, and as wires only when mesh-edge
 * preview is on. Transform hands the volume and the transform as a Mat4 to Volume.Transform and
 * wraps the result in a new goo, which starts with no cached mesh; morphing is refused with an
 * exception.
 */
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.Geometry;
using System;

namespace Obsaria
{
    /// <summary>
    /// Implementation of the Goo wrapper for the Grasshopper type 'Volume'
    /// </summary>
    public class VolumeGoo : GH_GeometricGoo<Volume>, IGH_PreviewData
    {
        #region Fields
        /// <summary>
        /// Filled by PreviewMesh on first access; nothing in this class clears it.
        /// </summary>
        private Rhino.Geometry.Mesh _previewMesh;
        #endregion

        #region Properties
        /// <summary>
        /// The preview mesh for this Volume.
        /// </summary>
        public Rhino.Geometry.Mesh PreviewMesh
        {
            get
            {
                if (_previewMesh is null)
                {
                    // Normals are rebuilt once when the mesh is made, so both draw methods reuse
                    // the same prepared mesh.
                    _previewMesh = Value.GenerateMesh();
                    _previewMesh.RebuildNormals();
                }
                return _previewMesh;
            }
        }
        #endregion

        #region Constructors
        /// <inheritdoc/>
        public VolumeGoo() : base(new Volume())
        {
        }

        /// <inheritdoc/>
        public VolumeGoo(Volume value) : base(value)
        {
            // The argument is already stored by the base constructor before this null check
            // throws.
            if (value is null)
                throw new ArgumentNullException(nameof(value), "Volume cannot be null.");
        }
        #endregion

        #region Properties
        /// <inheritdoc/>
        public override BoundingBox Boundingbox =>
            Value != null ? Value.RhinoBoundingBox : BoundingBox.Empty;

        /// <inheritdoc/>
        public override string TypeName => "Scalar Volume";

        /// <inheritdoc/>
        public override string TypeDescription => "Container for a Volume.";

        /// <inheritdoc/>
        public BoundingBox ClippingBox => Boundingbox;
        #endregion

        #region Preview Methods
        /// <inheritdoc/>
        public void DrawViewportMeshes(GH_PreviewMeshArgs args)
        {
            if (PreviewMesh is null) return;

            if (args.Viewport.DisplayMode.ShadedPipelineRequired)
                args.Pipeline.DrawMeshShaded(PreviewMesh, args.Material);
        }

        /// <inheritdoc/>
        public void DrawViewportWires(GH_PreviewWireArgs args)
        {
            if (CentralSettings.PreviewMeshEdges)
                args.Pipeline.DrawMeshWires(PreviewMesh, args.Color);
        }
        #endregion

        #region Methods
        /// <inheritdoc/>
        public override IGH_GeometricGoo DuplicateGeometry() => new VolumeGoo(new Volume(Value));

        /// <inheritdoc/>
        public override BoundingBox GetBoundingBox(Transform xform)
        {
            // Only the box is transformed; the result of BoundingBox.Transform is not checked.
            BoundingBox bb = Boundingbox;
            bb.Transform(xform);
            return bb;
        }

        /// <inheritdoc/>
        public override IGH_GeometricGoo Morph(SpaceMorph xmorph)
        {
            throw new NotSupportedException("A volume cannot be morphed.");
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return Value == null
                ? "Null Volume"
                : $"Volume ({Value.ActiveVoxelCount} active voxels)";
        }

        /// <inheritdoc/>
        public override IGH_GeometricGoo Transform(Transform xform)
        {
            return new VolumeGoo(Volume.Transform(Value, xform.ToMat4()));
        }

        /// <inheritdoc/>
        public override bool CastTo<Q>(out Q target)
        {
            // Succeeds for Volume or any type it can be assigned to, such as object, and returns
            // true even when Value is null.
            if (typeof(Q).IsAssignableFrom(typeof(Volume)))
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
            // A VolumeGoo source is wrapped in a new Volume built from its value, whereas a bare
            // Volume is stored as the same instance.
            if (source is VolumeGoo v)
            {
                Value = new Volume(v.Value);
                return true;
            }
            if (source is Volume o)
            {
                Value = o;
                return true;
            }
            return false;
        }
        #endregion
    }
}
