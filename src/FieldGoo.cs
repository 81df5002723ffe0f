using System;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using Rhino.Geometry;
using Rhino.Geometry.Collections;

namespace Obsaria
{
    public class FieldGoo : GH_GeometricGoo<Field>, IGH_Goo
    {
        /// <summary>
        /// Serialization key for the scalar of a constant field (see
        /// <see cref="ConstantValue"/>); on Read the constant field is rebuilt from it.
        /// </summary>
        private const string ConstantKey = "ObsariaFieldConstant";

        /// <summary>
        /// The parameterless constructor wraps an empty field so the goo never holds null.
        /// </summary>
        public FieldGoo()
            : base(new Field()) { }

        public FieldGoo(Field field)
            : base(field)
        {
            if (field == null)
                throw new ArgumentNullException(nameof(field), "Field cannot be null.");
        }

        public override bool IsValid => true;

        /// <summary>
        /// Optional framing hint: the world-space bounds of whatever produced this field.
        /// Set when the field is cast from implicit geometry; null otherwise.
        /// </summary>
        public System.Nullable<BoundingBox> SourceBounds { get; set; }

        /// <summary>
        /// Set when this goo is a pure constant built from a number; null otherwise.
        /// </summary>
        public System.Nullable<double> ConstantValue { get; private set; }

        /// <summary>
        /// Wraps a scalar as a constant field.
        /// </summary>
        public static FieldGoo FromConstant(double value) =>
            new FieldGoo(Field.Constant((float)value)) { ConstantValue = value };

        public override string TypeName => "Field";

        public override string TypeDescription => "A generic field.";

        public override BoundingBox Boundingbox => BoundingBox.Empty;

        public override IGH_Goo Duplicate()
        {
            // Copies the field along with both hints, so a duplicate still serialises as a
            // constant and keeps its framing bounds.
            return new FieldGoo(new Field(Value)) { SourceBounds = SourceBounds, ConstantValue = ConstantValue };
        }

        public override bool Write(GH_IWriter writer)
        {
            // Only constants write the key; Read uses its presence to rebuild a constant field
            // directly.
            if (ConstantValue is double c)
                writer.SetDouble(ConstantKey, c);

            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            double c = 0.0;
            if (reader.TryGetDouble(ConstantKey, ref c))
            {
                ConstantValue = c;
                // This is set before base.Read runs, so any field state the base restores is
                // applied after it.
                Value = Field.Constant((float)c);
            }

            return base.Read(reader);
        }

        public override string ToString() => "Field Goo";

        public override bool CastFrom(object source)
        {
            if (source == null)
                return false;

            if (source is GH_Point point)
            {
                Point3d coords = point.Value;
                Vector3 vector = new Vector3(coords.X, coords.Y, coords.Z);
                Value = Field.Point(vector);
                return true;
            }

            if (source is GH_Line line)
            {
                Line lineValue = line.Value;
                Vector3 from =
                    new Vector3(lineValue.From.X, lineValue.From.Y, lineValue.From.Z);
                Vector3 to = new Vector3(lineValue.To.X, lineValue.To.Y, lineValue.To.Z);

                LineSegment segment = new LineSegment(from, to);

                Value = Field.LineSegment(segment);
                return true;
            }

            // Only curves that convert to a polyline are accepted; other curves fall through to
            // the remaining branches.
            if (source is GH_Curve curve && curve.IsValid && curve.Value.TryGetPolyline(out Polyline polyline))
            {
                Vector3[] points = new Vector3[polyline.Count];

                for (int i = 0; i < polyline.Count; i++)
                {
                    points[i] = new Vector3(polyline[i].X, polyline[i].Y, polyline[i].Z);
                }

                Value = new Field(points);
                return true;
            }

            // Implicit geometry is sampled as the field itself; its bounds become the
            // framing hint.
            if (source is ImplicitGeometryGoo implicitGoo)
            {
                Value = new Field(implicitGoo.Value);
                SourceBounds = AsFramingHint(implicitGoo.Boundingbox);
                return true;
            }

            // 2D implicit geometry has its own goo type, so it needs its own branch.
            if (source is ImplicitGeometry2DGoo implicitGoo2d)
            {
                Value = new Field(implicitGoo2d.Value);
                SourceBounds = AsFramingHint(implicitGoo2d.Boundingbox);
                return true;
            }

            // A bare Field is stored as given, without being copied.
            if (source is Field field)
            {
                Value = field;
                return true;
            }

            // A number casts to a constant field.
            if (GH_Convert.ToDouble(source, out double number, GH_Conversion.Both))
            {
                Value = Field.Constant((float)number);
                ConstantValue = number;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Promotes a valid, finite RhinoCommon BoundingBox to the nullable struct the
        /// SourceBounds framing hint expects; returns null for an invalid or infinite box.
        /// </summary>
        private static System.Nullable<BoundingBox> AsFramingHint(BoundingBox box)
        {
            if (!box.IsValid)
                return null;
            // A box can be valid yet infinite on some side; such a box is useless for framing.
            if (double.IsInfinity(box.Min.X) || double.IsInfinity(box.Min.Y) || double.IsInfinity(box.Min.Z))
                return null;
            if (double.IsInfinity(box.Max.X) || double.IsInfinity(box.Max.Y) || double.IsInfinity(box.Max.Z))
                return null;
            return box;
        }

        public override bool CastTo<Q>(out Q target)
        {
            if (typeof(Q).IsAssignableFrom(typeof(Field)))
            {
                target = Value == null ? default : (Q)(object)Value;

                return true;
            }

            target = default;
            return false;
        }

        public override IGH_GeometricGoo DuplicateGeometry()
        {
            return (FieldGoo)Duplicate();
        }

        public override BoundingBox GetBoundingBox(Transform xform)
        {
            return BoundingBox.Empty;
        }

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            Transform inverseTransform;

            // The field is transformed with both the matrix and its inverse, so a singular
            // transform, such as a zero scale, cannot be applied.
            if (!xform.TryGetInverse(out inverseTransform))
                throw new System.InvalidOperationException("Transform cannot be inverted.");

            Field transformedField = new Field(Value);

            transformedField.Transform(xform.ToMat4(), inverseTransform.ToMat4());

            // The result carries neither SourceBounds nor ConstantValue.
            return new FieldGoo(transformedField);
        }

        public override IGH_GeometricGoo Morph(SpaceMorph xmorph)
        {
            // Morphing is not supported for high-level field.
            throw new NotSupportedException("Morphing is not supported for fields.");
        }
    }
}
