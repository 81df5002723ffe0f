// Stand-in for Grasshopper (the host kernel), written for this project's build and tests.
// The built-in goo types the plug-in and the Param_* types use. Casting goes through the
// kernel's value conversions (GH_TypeConversion).
using System.Globalization;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    internal static class GH_GooCast
    {
        public static bool From<T>(object source, ref T value)
        {
            if (GH_TypeConversion.TryConvert(source, typeof(T), out object result))
            {
                value = (T)result;
                return true;
            }
            return false;
        }

        public static bool To<T, Q>(T value, out Q target)
        {
            if (value is Q q)
            {
                target = q;
                return true;
            }
            if (GH_TypeConversion.TryConvert(value, typeof(Q), out object result))
            {
                target = (Q)result;
                return true;
            }
            target = default;
            return false;
        }
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }

        public GH_Number(double internal_data) : base(internal_data) { }

        public override bool IsValid => !double.IsNaN(m_value);

        public override string TypeName => "Number";

        public override string TypeDescription => "A double precision floating point number";

        public override IGH_Goo Duplicate() => new GH_Number(m_value);

        public override string ToString() => m_value.ToString(CultureInfo.InvariantCulture);

        public override bool CastFrom(object source) => GH_GooCast.From(source, ref m_value);

        public override bool CastTo<Q>(out Q target) => GH_GooCast.To(m_value, out target);
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }

        public GH_Integer(int internal_data) : base(internal_data) { }

        public override string TypeName => "Integer";

        public override string TypeDescription => "A 32-bit signed integer";

        public override IGH_Goo Duplicate() => new GH_Integer(m_value);

        public override string ToString() => m_value.ToString(CultureInfo.InvariantCulture);

        public override bool CastFrom(object source) => GH_GooCast.From(source, ref m_value);

        public override bool CastTo<Q>(out Q target) => GH_GooCast.To(m_value, out target);
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }

        public GH_Boolean(bool internal_data) : base(internal_data) { }

        public override string TypeName => "Boolean";

        public override string TypeDescription => "A boolean value (True or False)";

        public override IGH_Goo Duplicate() => new GH_Boolean(m_value);

        public override string ToString() => m_value ? "True" : "False";

        public override bool CastFrom(object source) => GH_GooCast.From(source, ref m_value);

        public override bool CastTo<Q>(out Q target) => GH_GooCast.To(m_value, out target);
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String() { }

        public GH_String(string internal_data) : base(internal_data) { }

        public override string TypeName => "Text";

        public override string TypeDescription => "A text string";

        public override IGH_Goo Duplicate() => new GH_String(m_value);

        public override string ToString() => m_value ?? string.Empty;

        public override bool CastFrom(object source) => GH_GooCast.From(source, ref m_value);

        public override bool CastTo<Q>(out Q target) => GH_GooCast.To(m_value, out target);
    }

    public class GH_Point : GH_Goo<Point3d>
    {
        public GH_Point() { }

        public GH_Point(Point3d internal_data) : base(internal_data) { }

        public override bool IsValid => m_value.IsValid;

        public override string TypeName => "Point";

        public override string TypeDescription => "A 3D point";

        public override IGH_Goo Duplicate() => new GH_Point(m_value);

        /// <summary>
        /// Returns Point3d's text, such as 1,2,3. Grasshopper's own GH_Point shows a point in
        /// braces with spaces, as {1, 2, 3}.
        /// </summary>
        public override string ToString() => m_value.ToString();

        public override bool CastFrom(object source) => GH_GooCast.From(source, ref m_value);

        public override bool CastTo<Q>(out Q target) => GH_GooCast.To(m_value, out target);
    }

    public class GH_Vector : GH_Goo<Vector3d>
    {
        public GH_Vector() { }

        public GH_Vector(Vector3d internal_data) : base(internal_data) { }

        public override bool IsValid => m_value.IsValid;

        public override string TypeName => "Vector";

        public override string TypeDescription => "A 3D vector";

        public override IGH_Goo Duplicate() => new GH_Vector(m_value);

        public override string ToString() => m_value.ToString();

        public override bool CastFrom(object source) => GH_GooCast.From(source, ref m_value);

        public override bool CastTo<Q>(out Q target) => GH_GooCast.To(m_value, out target);
    }

    public class GH_Line : GH_Goo<Line>
    {
        public GH_Line() { }

        public GH_Line(Line internal_data) : base(internal_data) { }

        public override bool IsValid => m_value.IsValid;

        public override string TypeName => "Line";

        public override string TypeDescription => "A straight line segment";

        public override IGH_Goo Duplicate() => new GH_Line(m_value);

        public override string ToString() => m_value.ToString();

        public override bool CastFrom(object source) => GH_GooCast.From(source, ref m_value);

        public override bool CastTo<Q>(out Q target) => GH_GooCast.To(m_value, out target);
    }

    public class GH_Plane : GH_Goo<Plane>
    {
        public GH_Plane() { }

        public GH_Plane(Plane internal_data) : base(internal_data) { }

        public override bool IsValid => m_value.IsValid;

        public override string TypeName => "Plane";

        public override string TypeDescription => "A 3D plane";

        public override IGH_Goo Duplicate() => new GH_Plane(m_value);

        public override string ToString() => m_value.ToString();

        public override bool CastFrom(object source) => GH_GooCast.From(source, ref m_value);

        public override bool CastTo<Q>(out Q target) => GH_GooCast.To(m_value, out target);
    }

    public class GH_Box : GH_Goo<Box>
    {
        public GH_Box() { }

        public GH_Box(Box internal_data) : base(internal_data) { }

        public override bool IsValid => m_value.IsValid;

        public override string TypeName => "Box";

        public override string TypeDescription => "A 3D oriented box";

        public override IGH_Goo Duplicate() => new GH_Box(m_value);

        public override string ToString() => m_value.ToString();

        public override bool CastFrom(object source) => GH_GooCast.From(source, ref m_value);

        public override bool CastTo<Q>(out Q target) => GH_GooCast.To(m_value, out target);
    }

    public class GH_Interval : GH_Goo<Interval>
    {
        public GH_Interval() { }

        public GH_Interval(Interval internal_data) : base(internal_data) { }

        public override bool IsValid => m_value.IsValid;

        public override string TypeName => "Domain";

        public override string TypeDescription => "A numeric domain between two values";

        public override IGH_Goo Duplicate() => new GH_Interval(m_value);

        /// <summary>
        /// Returns Interval's text, such as 0,1. Grasshopper's own GH_Interval shows a domain as 0
        /// To 1.
        /// </summary>
        public override string ToString() => m_value.ToString();

        public override bool CastFrom(object source) => GH_GooCast.From(source, ref m_value);

        public override bool CastTo<Q>(out Q target) => GH_GooCast.To(m_value, out target);
    }

    public class GH_Rectangle : GH_Goo<Rectangle3d>
    {
        public GH_Rectangle() { }

        public GH_Rectangle(Rectangle3d internal_data) : base(internal_data) { }

        public override bool IsValid => m_value.IsValid;

        public override string TypeName => "Rectangle";

        public override string TypeDescription => "A rectangle on a plane";

        public override IGH_Goo Duplicate() => new GH_Rectangle(m_value);

        public override string ToString() => m_value.ToString();

        public override bool CastFrom(object source) => GH_GooCast.From(source, ref m_value);

        public override bool CastTo<Q>(out Q target) => GH_GooCast.To(m_value, out target);
    }

    public class GH_Transform : GH_Goo<Transform>
    {
        public GH_Transform() { }

        public GH_Transform(Transform internal_data) : base(internal_data) { }

        public override bool IsValid => m_value.IsValid;

        public override string TypeName => "Transform";

        public override string TypeDescription => "A 4x4 transformation matrix";

        public override IGH_Goo Duplicate() => new GH_Transform(m_value);

        public override string ToString() => "Transform";

        public override bool CastFrom(object source) => GH_GooCast.From(source, ref m_value);

        public override bool CastTo<Q>(out Q target) => GH_GooCast.To(m_value, out target);
    }

    public class GH_Curve : GH_Goo<Curve>
    {
        public GH_Curve() { }

        public GH_Curve(Curve internal_data) : base(internal_data) { }

        public override bool IsValid => m_value != null && m_value.IsValid;

        public override string TypeName => "Curve";

        public override string TypeDescription => "A curve";

        public override IGH_Goo Duplicate() => new GH_Curve((Curve)m_value?.Duplicate());

        public override string ToString() => m_value == null ? "Null Curve" : "Curve";

        public override bool CastFrom(object source) => GH_GooCast.From(source, ref m_value);

        public override bool CastTo<Q>(out Q target) => GH_GooCast.To(m_value, out target);
    }

    public class GH_Mesh : GH_Goo<Mesh>
    {
        public GH_Mesh() { }

        public GH_Mesh(Mesh internal_data) : base(internal_data) { }

        public override bool IsValid => m_value != null && m_value.IsValid;

        public override string TypeName => "Mesh";

        public override string TypeDescription => "A polygon mesh";

        public override IGH_Goo Duplicate() => new GH_Mesh((Mesh)m_value?.Duplicate());

        public override string ToString() => m_value == null ? "Null Mesh" : "Mesh";

        public override bool CastFrom(object source) => GH_GooCast.From(source, ref m_value);

        public override bool CastTo<Q>(out Q target) => GH_GooCast.To(m_value, out target);
    }

    public class GH_Surface : GH_Goo<Surface>
    {
        public GH_Surface() { }

        public GH_Surface(Surface internal_data) : base(internal_data) { }

        public override bool IsValid => m_value != null && m_value.IsValid;

        public override string TypeName => "Surface";

        public override string TypeDescription => "A surface";

        public override IGH_Goo Duplicate() => new GH_Surface((Surface)m_value?.Duplicate());

        public override string ToString() => m_value == null ? "Null Surface" : "Surface";

        public override bool CastFrom(object source) => GH_GooCast.From(source, ref m_value);

        public override bool CastTo<Q>(out Q target) => GH_GooCast.To(m_value, out target);
    }

    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }

        public GH_ObjectWrapper(object internal_data) : base(internal_data) { }

        public override string TypeName => "Generic Data";

        public override string TypeDescription => "Any object";

        public override IGH_Goo Duplicate() => new GH_ObjectWrapper(m_value);

        public override string ToString() => m_value == null ? "<null>" : m_value.ToString();

        public override bool CastFrom(object source) => GH_GooCast.From(source, ref m_value);

        public override bool CastTo<Q>(out Q target) => GH_GooCast.To(m_value, out target);
    }
}
