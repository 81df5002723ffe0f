/*
 * Converts between this library's box and matrix types and Rhino geometry types by copying
 * components one by one, widening to double or narrowing to float as each target needs.
 */
using Rhino.Geometry;

namespace Obsaria
{
    public static class Extensions
    {
        /// <summary>
        /// The float corners widen to Rhino's double Point3d without loss.
        /// </summary>
        public static Rhino.Geometry.BoundingBox BoundingBox(this AABB aabb)
        {
            return new Rhino.Geometry.BoundingBox(
                new Point3d(aabb.Min.X, aabb.Min.Y, aabb.Min.Z),
                new Point3d(aabb.Max.X, aabb.Max.Y, aabb.Max.Z)
            );
        }

        public static Rhino.Geometry.BoundingBox BoundingBox(this Obsaria.Geometry.BoundingBox region)
        {
            return new Rhino.Geometry.BoundingBox(
                new Point3d(region.Min.X, region.Min.Y, region.Min.Z),
                new Point3d(region.Max.X, region.Max.Y, region.Max.Z)
            );
        }

        /// <summary>
        /// Rhino's double coordinates are cast to float here, so very large or finely spaced values
        /// lose precision.
        /// </summary>
        public static Region ToRegion(this Rhino.Geometry.BoundingBox bbox)
        {
            return new Region(
                new Vector3((float)bbox.Min.X, (float)bbox.Min.Y, (float)bbox.Min.Z),
                new Vector3((float)bbox.Max.X, (float)bbox.Max.Y, (float)bbox.Max.Z)
            );
        }

        /// <summary>
        /// Each Mij goes to the same position in the argument list, row by row, narrowed to float.
        /// </summary>
        public static Mat4 ToMat4(this Rhino.Geometry.Transform xform)
        {
            return new Mat4((float)xform.M00, (float)xform.M01, (float)xform.M02, (float)xform.M03,
                            (float)xform.M10, (float)xform.M11, (float)xform.M12, (float)xform.M13,
                            (float)xform.M20, (float)xform.M21, (float)xform.M22, (float)xform.M23,
                            (float)xform.M30, (float)xform.M31, (float)xform.M32, (float)xform.M33);
        }
    }
}
