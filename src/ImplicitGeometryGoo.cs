using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Drawing;


namespace Obsaria
{
    /// <summary>
    /// A Grasshopper Goo wrapper for <see cref="ImplicitGeometry"/>.
    /// </summary>
    public class ImplicitGeometryGoo : GH_GeometricGoo<ImplicitGeometry>, IGH_PreviewData
    {
        #region Fields
        /// <summary>
        /// Divisor applied to the bounding-box diagonal when no positive feature size is given; a
        /// diagonal of 100 gives a feature size of 2.
        /// </summary>
        private const double DefaultMinFeatureFraction = 50.0;

        private double _minFeatureSize = 1.0;
        private readonly Volume _previewSourceVolume;
        private Rhino.Geometry.Mesh _previewMesh;
        #endregion

        #region Properties
        /// <summary>
        /// Gets the minimum feature size used for rendering and meshing.
        /// </summary>
        public double MinFeatureSize => _minFeatureSize;

        /// <summary>
        /// The preview mesh generated from the implicit field.
        /// </summary>
        public Rhino.Geometry.Mesh PreviewMesh
        {
            get
            {
                // The mesh is built once and reused until DestroyPreviewMeshes clears it, since
                // meshing the field is costly.
                if (_previewMesh is null)
                {
                    // A valid source volume is meshed directly, which avoids sampling the implicit
                    // field again; otherwise the field is marched at MinFeatureSize.
                    if (_previewSourceVolume != null && _previewSourceVolume.IsValid)
                        _previewMesh = _previewSourceVolume.GenerateMesh();
                    else
                        _previewMesh = Value.GenerateMesh((float)MinFeatureSize,
                            MeshAlgorithm.MarchingCubes);

                    // Normals are rebuilt once here so that shaded previews light the cached mesh
                    // correctly.
                    _previewMesh.RebuildNormals();
                }
                return _previewMesh;
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new, empty instance of <see cref="ImplicitGeometryGoo"/>.
        /// </summary>
        public ImplicitGeometryGoo() : base(new ImplicitGeometry())
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="ImplicitGeometryGoo"/> with a given <see cref="ImplicitGeometry"/>.
        /// </summary>
        public ImplicitGeometryGoo(ImplicitGeometry value) : base(value)
        {
            if (value is null)
                throw new ArgumentNullException(nameof(value), "Implicit cannot be null.");

            // Boundingbox reads Value, so this line depends on the base constructor having already
            // stored the geometry.
            _minFeatureSize = Boundingbox.Diagonal.Length > 0
                ? Boundingbox.Diagonal.Length / DefaultMinFeatureFraction
                : 1.0;
        }

        /// <summary>
        /// Initializes a new instance of <see cref="ImplicitGeometryGoo"/> with a given
        /// <see cref="ImplicitGeometry"/> and minimum feature size.
        /// </summary>
        public ImplicitGeometryGoo(ImplicitGeometry data, double minFeatureSize)
            : this(data, minFeatureSize, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="ImplicitGeometryGoo"/> with a given
        /// <see cref="ImplicitGeometry"/>, minimum feature size, and optional source volume
        /// used for lightweight preview meshing.
        /// </summary>
        public ImplicitGeometryGoo(ImplicitGeometry data, double minFeatureSize,
            Volume sourceVolume) : base(data)
        {
            // Zero or negative sizes fall back to the diagonal divided by
            // DefaultMinFeatureFraction, or to 1 for an empty box, so meshing never runs with a
            // non-positive step.
            _minFeatureSize = minFeatureSize > 0
                ? minFeatureSize
                : Boundingbox.Diagonal.Length > 0 ? Boundingbox.Diagonal.Length / DefaultMinFeatureFraction : 1.0;

            // The source volume is kept for preview only and is shared, not copied; the duplicate
            // below passes on the same reference.
            _previewSourceVolume = sourceVolume;
        }
        #endregion

        #region Properties
        /// <inheritdoc/>
        public override BoundingBox Boundingbox => Value.BoundingBox.BoundingBox();

        /// <inheritdoc/>
        public override string TypeName => "Implicit";

        /// <inheritdoc/>
        public override string TypeDescription =>
            "A bounded signed-distance field that can be meshed and previewed.";

        /// <summary>Gets the clipping box for preview.</summary>
        public BoundingBox ClippingBox => Boundingbox;
        #endregion

        #region Methods
        /// <summary>
        /// Destroys any cached preview meshes so they are regenerated on the next
        /// preview pass.
        /// </summary>
        public void DestroyPreviewMeshes()
        {
            _previewMesh = null;
        }

        /// <inheritdoc/>
        public override IGH_GeometricGoo DuplicateGeometry()
        {
            // The geometry is copied but the feature size and the source volume are carried over
            // as they are.
            return new ImplicitGeometryGoo(
                new ImplicitGeometry(Value),
                MinFeatureSize,
                _previewSourceVolume);
        }

        /// <inheritdoc/>
        public override BoundingBox GetBoundingBox(Transform xform)
        {
            if (xform.IsValid)
            {
                BoundingBox bbox = Boundingbox;
                bool success = bbox.Transform(xform);
                return success ? bbox : Boundingbox;
            }
            return Boundingbox;
        }

        /// <summary>
        /// Returns the preview meshes for this implicit geometry.
        /// </summary>
        public Rhino.Geometry.Mesh[] GetPreviewMeshes()
        {
            return new[] { PreviewMesh };
        }

        /// <inheritdoc/>
        public override IGH_GeometricGoo Morph(SpaceMorph xmorph)
        {
            throw new NotSupportedException("Implicit geometry cannot be morphed.");
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return "ImplicitGoo";
        }

        /// <inheritdoc/>
        public override IGH_GeometricGoo Transform(Transform xform)
        {
            // The field is transformed with both matrices, so a singular transform such as a zero
            // scale is rejected instead of applied.
            if (!xform.TryGetInverse(out Transform inverse))
                throw new InvalidOperationException("Transform cannot be inverted.");

            var result = new ImplicitGeometry(Value);
            result.Transform(xform.ToMat4(), inverse.ToMat4());

            // The result uses the single-argument constructor, so the feature size is recomputed
            // from the new bounds and the source volume is dropped; the preview is then meshed
            // from the transformed field.
            return new ImplicitGeometryGoo(result);
        }

        /// <inheritdoc/>
        public override bool CastTo<Q>(out Q target)
        {
            // This reports success for any target type that ImplicitGeometry can be assigned to,
            // including object.
            if (typeof(Q).IsAssignableFrom(typeof(ImplicitGeometry)))
            {
                target = Value is null ? default : (Q)(object)Value;
                return true;
            }
            target = default;
            return false;
        }

        /// <inheritdoc/>
        public override bool CastFrom(object source)
        {
            // A 2D implicit goo is accepted through an explicit cast of its value to
            // ImplicitGeometry.
            if (source is ImplicitGeometry2DGoo other)
            {
                Value = (ImplicitGeometry)other.Value;
                return true;
            }

            if (source is ImplicitGeometry geometry)
            {
                Value = geometry;
                return true;
            }

            return false;
        }
        #endregion

        #region IGH_PreviewData
        /// <inheritdoc/>
        public void DrawViewportWires(GH_PreviewWireArgs args)
        {
            // Mesh edges and the bounds box are drawn only while the global mesh-edge preview
            // setting is on.
            if (CentralSettings.PreviewMeshEdges)
            {
                args.Pipeline.DrawMeshWires(PreviewMesh, args.Color);
                args.Pipeline.DrawBox(ClippingBox, Color.Aqua);
            }
        }

        /// <inheritdoc/>
        public void DrawViewportMeshes(GH_PreviewMeshArgs args)
        {
            // Shaded meshes are drawn only in display modes that use the shaded pipeline.
            if (args.Viewport.DisplayMode.ShadedPipelineRequired)
            {
                args.Pipeline.DrawMeshShaded(PreviewMesh, args.Material);
            }
        }
        #endregion
    }
}
