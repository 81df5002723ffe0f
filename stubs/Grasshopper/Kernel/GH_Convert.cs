// Stand-in for Grasshopper (the host kernel), written for this project's build and tests.
// GH_Convert, and the value conversions behind goo casting (number <-> text <-> bool,
// point <-> vector, line -> curve, bounding box -> box and so on).
using System;
using System.Globalization;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public static class GH_Convert
    {
        /// <summary>
        /// Numbers (any primitive numeric type, GH_Number, GH_Integer, or any goo whose value is
        /// one) and numeric text in the invariant culture convert at every level.
        /// </summary>
        public static bool ToDouble(object data, out double destination, GH_Conversion conversion_level)
        {
            // The conversion level is never read here, and a bool or a boolean goo gives false. In
            // Grasshopper, parsing text counts only as a secondary conversion, and at that level
            // booleans become 1 or 0.
            destination = 0.0;
            if (data is IGH_Goo goo)
                data = goo.ScriptVariable();
            switch (data)
            {
                case double d: destination = d; return true;
                case float f: destination = f; return true;
                case int i: destination = i; return true;
                case long l: destination = l; return true;
                case short s: destination = s; return true;
                case byte b: destination = b; return true;
                case decimal m: destination = (double)m; return true;
                case string text:
                    return double.TryParse(text.Trim(), NumberStyles.Float | NumberStyles.AllowThousands,
                        CultureInfo.InvariantCulture, out destination);
                default:
                    return false;
            }
        }
    }

    /// <summary>The conversions goo casting and data access fall back on.</summary>
    internal static class GH_TypeConversion
    {
        /// <summary>Converts <paramref name="source"/> (a plain value or a goo) to <paramref name="target"/>.</summary>
        public static bool TryConvert(object source, Type target, out object result)
        {
            result = null;
            if (source != null && target.IsInstanceOfType(source))
            {
                result = source;
                return true;
            }
            // Any goo type: a new instance that casts itself from the source.
            if (typeof(IGH_Goo).IsAssignableFrom(target) && !target.IsAbstract && !target.IsInterface)
            {
                if (!TryCreateGoo(target, source, out IGH_Goo made))
                    return false;
                result = made;
                return true;
            }
            if (source is IGH_Goo goo)
                source = goo.ScriptVariable();
            if (source == null)
                return false;
            if (target.IsInstanceOfType(source))
            {
                result = source;
                return true;
            }

            if (target == typeof(double))
            {
                if (source is bool b) { result = b ? 1.0 : 0.0; return true; }
                if (GH_Convert.ToDouble(source, out double d, GH_Conversion.Both)) { result = d; return true; }
                return false;
            }
            if (target == typeof(int))
            {
                if (source is bool b) { result = b ? 1 : 0; return true; }
                if (source is string text && int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
                {
                    result = parsed;
                    return true;
                }
                if (GH_Convert.ToDouble(source, out double d, GH_Conversion.Both) && !double.IsNaN(d)
                    && d >= int.MinValue && d <= int.MaxValue)
                {
                    result = (int)Math.Round(d, MidpointRounding.AwayFromZero);
                    return true;
                }
                return false;
            }
            if (target == typeof(bool))
            {
                if (source is string text)
                {
                    switch (text.Trim().ToLowerInvariant())
                    {
                        case "true": case "yes": case "1": result = true; return true;
                        case "false": case "no": case "0": result = false; return true;
                        default: return false;
                    }
                }
                if (GH_Convert.ToDouble(source, out double d, GH_Conversion.Both)) { result = d != 0.0; return true; }
                return false;
            }
            if (target == typeof(string))
            {
                result = source is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : source.ToString();
                return true;
            }
            if (target == typeof(Point3d))
            {
                switch (source)
                {
                    case Vector3d v: result = new Point3d(v.X, v.Y, v.Z); return true;
                    case Point3f p: result = new Point3d(p.X, p.Y, p.Z); return true;
                    case Vector3f v: result = new Point3d(v.X, v.Y, v.Z); return true;
                    case Plane pl: result = pl.Origin; return true;
                }
                return false;
            }
            if (target == typeof(Vector3d))
            {
                switch (source)
                {
                    case Point3d p: result = new Vector3d(p.X, p.Y, p.Z); return true;
                    case Vector3f v: result = new Vector3d(v.X, v.Y, v.Z); return true;
                    case Point3f p: result = new Vector3d(p.X, p.Y, p.Z); return true;
                    case Line l: result = l.To - l.From; return true;
                    case Plane pl: result = pl.ZAxis; return true;
                }
                return false;
            }
            if (target == typeof(Line))
            {
                if (source is LineCurve lc) { result = lc.Line; return true; }
                return false;
            }
            if (target == typeof(Plane))
            {
                switch (source)
                {
                    case Point3d p: result = new Plane(p, Vector3d.XAxis, Vector3d.YAxis); return true;
                    case Rectangle3d r: result = r.Plane; return true;
                    case Box b: result = b.Plane; return true;
                }
                return false;
            }
            if (target == typeof(Box))
            {
                switch (source)
                {
                    case BoundingBox bb: result = new Box(bb); return true;
                    case GeometryBase g: result = new Box(g.GetBoundingBox(true)); return true;
                }
                return false;
            }
            if (target == typeof(Interval))
            {
                if (GH_Convert.ToDouble(source, out double d, GH_Conversion.Both)) { result = new Interval(0.0, d); return true; }
                return false;
            }
            if (typeof(Curve).IsAssignableFrom(target))
            {
                Curve curve = null;
                switch (source)
                {
                    case Line l: curve = new LineCurve(l); break;
                    case Polyline pl: curve = new PolylineCurve(pl); break;
                    case Rectangle3d r: curve = new PolylineCurve(new[] { r.Corner(0), r.Corner(1), r.Corner(2), r.Corner(3), r.Corner(0) }); break;
                }
                if (curve != null && target.IsInstanceOfType(curve)) { result = curve; return true; }
                return false;
            }
            return false;
        }

        /// <summary>A new goo of the given type, cast from the source (or the value a source goo holds).</summary>
        public static bool TryCreateGoo(Type gooType, object source, out IGH_Goo goo)
        {
            goo = null;
            if (source == null || gooType.IsAbstract || gooType.IsInterface)
                return false;
            IGH_Goo made;
            try
            {
                made = (IGH_Goo)Activator.CreateInstance(gooType, true);
            }
            catch (MissingMethodException)
            {
                return false;
            }
            if (made.CastFrom(source) || (source is IGH_Goo inner && made.CastFrom(inner.ScriptVariable())))
            {
                goo = made;
                return true;
            }
            return false;
        }

        /// <summary>The Grasshopper goo for a plain value, or an object wrapper for anything else.</summary>
        public static IGH_Goo ToGoo(object data)
        {
            switch (data)
            {
                case null: return null;
                case IGH_Goo goo: return goo;
                case double d: return new GH_Number(d);
                case float f: return new GH_Number(f);
                case int i: return new GH_Integer(i);
                case bool b: return new GH_Boolean(b);
                case string s: return new GH_String(s);
                case Point3d p: return new GH_Point(p);
                case Vector3d v: return new GH_Vector(v);
                case Line l: return new GH_Line(l);
                case Plane pl: return new GH_Plane(pl);
                case Box b: return new GH_Box(b);
                case Interval iv: return new GH_Interval(iv);
                case Rectangle3d r: return new GH_Rectangle(r);
                case Transform x: return new GH_Transform(x);
                case Curve c: return new GH_Curve(c);
                case Mesh m: return new GH_Mesh(m);
                case Surface s: return new GH_Surface(s);
                default: return new GH_ObjectWrapper(data);
            }
        }
    }
}
