/*
 * Wraps a 2D implicit geometry as Grasshopper geometric goo and previews it as contour polylines
 * drawn as wires. The contours are generated lazily from Value at a feature size fixed at
 * construction and are cached. DestroyPreviewMeshes clears that cache so the next draw or bounds
 * query rebuilds the contours. Boundingbox comes from the geometry's own box, while GetBoundingBox
 * unions the contour boxes. Transform and DuplicateGeometry return new goo over a new
 * ImplicitGeometry2D built from Value, and morphing throws.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.Geometry;

namespace Obsaria
{
    /// <summary>
    /// Grasshopper goo for <see cref="ImplicitGeometry2D"/>: a <see cref="GH_GeometricGoo{T}"/>
    /// wrapping a bounded 2D signed-distance field, previewed as its contour polylines.
    /// </summary>
    public class ImplicitGeometry2DGoo : GH_GeometricGoo<ImplicitGeometry2D>, IGH_PreviewData
    {
        // Divisor of the bounding-box diagonal that gives the default preview tolerance.
        private const double DefaultMinFeatureFraction = 50.0;

        /// <summary>
        /// Cache for PreviewContours; null means the contours are not generated yet or were
        /// discarded by DestroyPreviewMeshes.
        /// </summary>
        private Rhino.Geometry.Polyline[] _previewContours;

        /// <summary>
        /// The preview tolerance this goo was constructed with.
        /// </summary>
        public double MinFeatureSize => _minFeatureSize;

        public Rhino.Geometry.Polyline[] PreviewContours
        {
            get
            {
                if (_previewContours == null)
                {
                    // GenerateContours takes the feature size as a float, so the double tolerance
                    // is narrowed here.
                    _previewContours = Value.GenerateContours((float)MinFeatureSize);
                }
                return _previewContours;
            }
        }

        /// <summary>
        /// Fallback tolerance for a zero-length diagonal; the parameterless constructor leaves it
        /// at this value.
        /// </summary>
        private double _minFeatureSize = 1.0;

        public ImplicitGeometry2DGoo()
            : base(new ImplicitGeometry2D()) { }

        public ImplicitGeometry2DGoo(ImplicitGeometry2D value)
            : base(value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value), "ImplicitGeometry2D cannot be null.");
            // Worked example: a bounding-box diagonal of length 100 gives 100 / 50 = 2.0 as the
            // preview tolerance, while a degenerate box keeps 1.0.
            _minFeatureSize = Boundingbox.Diagonal.Length > 0
                ? Boundingbox.Diagonal.Length / DefaultMinFeatureFraction
                : 1.0;
        }

        public ImplicitGeometry2DGoo(ImplicitGeometry2D data, double minFeatureSize)
            : base(data)
        {
            // A non-positive minFeatureSize falls back to the same diagonal rule as the
            // single-argument constructor, so only a positive value overrides it.
            if (minFeatureSize > 0)
                _minFeatureSize = minFeatureSize;
            else if (Boundingbox.Diagonal.Length > 0)
                _minFeatureSize = Boundingbox.Diagonal.Length / DefaultMinFeatureFraction;
            else
                _minFeatureSize = 1.0;
        }

        public override BoundingBox Boundingbox
        {
            get
            {
                return new BoundingBox(
                    new Rhino.Geometry.Point3d(Value.BoundingBox.Min.X, Value.BoundingBox.Min.Y, Value.BoundingBox.Min.Z),
                    new Rhino.Geometry.Point3d(Value.BoundingBox.Max.X, Value.BoundingBox.Max.Y, Value.BoundingBox.Max.Z)
                );
            }
        }

        public override string TypeName => "Implicit 2D";
        public override string TypeDescription => "A bounded 2D signed-distance field, previewed as contours.";

        public BoundingBox ClippingBox => Boundingbox;

        public void DestroyPreviewMeshes()
        {
            _previewContours = null;
        }

        public override IGH_GeometricGoo DuplicateGeometry()
        {
            // Passing MinFeatureSize keeps the original preview tolerance instead of recomputing
            // it from the box.
            return new ImplicitGeometry2DGoo(new ImplicitGeometry2D(Value), MinFeatureSize);
        }

        public override BoundingBox GetBoundingBox(Transform xform)
        {
            var bbox = BoundingBox.Empty;
            // Bounds come from the contours, so this call generates them if they are not cached
            // yet. An empty contour set returns the invalid empty box untransformed.
            foreach (var c in PreviewContours)
            {
                var cb = c.BoundingBox;
                bbox = bbox.IsValid ? BoundingBox.Union(bbox, cb) : cb;
            }
            if (!bbox.IsValid)
                return bbox;
            bbox.Transform(xform);
            return bbox;
        }

        /// <summary>
        /// There is no shaded preview: the geometry appears only as wires, and DrawViewportMeshes
        /// draws nothing.
        /// </summary>
        public Mesh[] GetPreviewMeshes()
        {
            return null;
        }

        public override IGH_GeometricGoo Morph(SpaceMorph xmorph)
        {
            throw new NotSupportedException("Morphing is not supported for 2D implicit geometry.");
        }

        public override string ToString() => "Implicit2DGoo";

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            Transform inverseTransform;

            // The geometry's Transform needs both the matrix and its inverse, so a non-invertible
            // transform cannot be applied and throws.
            if (!xform.TryGetInverse(out inverseTransform))
                throw new InvalidOperationException("Transform cannot be inverted.");

            var transformedGeometry = new ImplicitGeometry2D(Value);

            transformedGeometry.Transform(
                xform.ToMat4(),
                inverseTransform.ToMat4()
            );

            // The single-argument constructor recomputes the tolerance from the transformed
            // geometry's box rather than carrying MinFeatureSize over.
            return new ImplicitGeometry2DGoo(transformedGeometry);
        }

        public override bool CastTo<Q>(out Q target)
        {
            if (typeof(Q).IsAssignableFrom(typeof(ImplicitGeometry2D)))
            {
                target = Value == null ? default : (Q)(object)Value;
                return true;
            }

            target = default;
            return false;
        }

        public override bool CastFrom(object source)
        {
            if (source == null)
                return false;

            if (source is ImplicitGeometry2D geom)
            {
                Value = geom;
                return true;
            }

            // Also accepts 3D implicit goo whose value is an ImplicitGeometry2D instance.
            if (source is ImplicitGeometryGoo goo && (object)goo.Value is ImplicitGeometry2D geom2)
            {
                Value = geom2;
                return true;
            }

            return false;
        }

        public void DrawViewportWires(GH_PreviewWireArgs args)
        {
            foreach (var contour in PreviewContours)
            {
                args.Pipeline.DrawPolyline(contour, args.Color);
            }
        }

        public void DrawViewportMeshes(GH_PreviewMeshArgs args) { }
    }
}
