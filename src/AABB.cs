/*
 * Holds an axis-aligned box as two corner vectors. It offers in-place edits (grow to a point, pad,
 * union, intersection), factories for common shapes, and conversion to BoundingBox. A box whose
 * min and max share one Z is treated as flat. Union and Intersection handle Z specially for flat
 * boxes, so a flat footprint neither collapses nor discards a solid box's depth. Only the Min and
 * Max setters check ordering; constructors and the other edits write the fields directly. Invalid
 * fills both corners with NaN, and since every comparison with NaN is false, Include leaves such a
 * box unchanged.
 */
using System;

namespace Obsaria
{
    public class AABB
    {
        /// <summary>
        /// The editing methods below write components of these fields directly, bypassing the
        /// checks in the Min and Max setters.
        /// </summary>
        private Vector3 min;
        private Vector3 max;

        public Vector3 Min
        {
            get => min;
            set
            {
                // Checked against the current max, so to move a box wholly past its old max, set
                // Max first and then Min.
                if (value.X > max.X || value.Y > max.Y || value.Z > max.Z)
                {
                    throw new ArgumentException("Min cannot be greater than Max.");
                }
                min = value;
            }
        }

        public Vector3 Max
        {
            get => max;
            set
            {
                // Mirror of the Min check: to move a box wholly below its old min, set Min first.
                if (value.X < min.X || value.Y < min.Y || value.Z < min.Z)
                {
                    throw new ArgumentException("Max cannot be less than Min.");
                }
                max = value;
            }
        }

        /// <summary>
        /// Flat means zero Z extent; a NaN corner (see Invalid) makes this false, because NaN
        /// equals nothing.
        /// </summary>
        public bool Is2D => min.Z == max.Z;

        public AABB()
        {
        }

        public AABB(Vector3 min, Vector3 max)
        {
            this.min = min;
            this.max = max;
        }

        public void Include(Vector3 point)
        {
            // Each axis grows on its own, and a point already inside changes nothing. Example: box
            // (0,0,0)-(1,1,1) with point (2,-1,0.5) becomes (0,-1,0)-(2,1,1).
            if (point.X < min.X) min.X = point.X;
            if (point.Y < min.Y) min.Y = point.Y;
            if (point.Z < min.Z) min.Z = point.Z;
            if (point.X > max.X) max.X = point.X;
            if (point.Y > max.Y) max.Y = point.Y;
            if (point.Z > max.Z) max.Z = point.Z;
        }

        public void ExpandUniform(float amount)
        {
            // Pads every face by amount, so each dimension grows by twice that amount; a negative
            // amount shrinks the box, with no check that min stays at or below max.
            min.X -= amount;
            min.Y -= amount;
            min.Z -= amount;
            max.X += amount;
            max.Y += amount;
            max.Z += amount;
        }

        public void Union(AABB other)
        {
            if (other == null) throw new ArgumentNullException(nameof(other));

            // X and Y are always merged, while Z depends on which boxes are flat; when other is
            // flat, this box's Z range is left as it is.
            min.X = Math.Min(Min.X, other.Min.X);
            min.Y = Math.Min(Min.Y, other.Min.Y);
            max.X = Math.Max(Max.X, other.Max.X);
            max.Y = Math.Max(Max.Y, other.Max.Y);
            if (!Is2D && !other.Is2D)
            {
                min.Z = Math.Min(Min.Z, other.Min.Z);
                max.Z = Math.Max(Max.Z, other.Max.Z);
            }
            else if (Is2D && !other.Is2D)
            {
                // A flat box takes the solid box's Z range, so the solid stays bounded.
                min.Z = other.Min.Z;
                max.Z = other.Max.Z;
            }
        }

        public void Intersection(AABB other)
        {
            // Overlap on each axis runs from the larger min to the smaller max; an axis whose min
            // ends above its max has no overlap.
            var minX = MathF.Max(Min.X, other.Min.X);
            var minY = MathF.Max(Min.Y, other.Min.Y);
            var minZ = MathF.Max(Min.Z, other.Min.Z);
            var maxX = MathF.Min(Max.X, other.Max.X);
            var maxY = MathF.Min(Max.Y, other.Max.Y);
            var maxZ = MathF.Min(Max.Z, other.Max.Z);

            // A flat box keeps its own Z plane, so only X and Y overlap decide the result.
            if (Is2D)
            {
                if (minX <= maxX && minY <= maxY)
                {
                    min = new Vector3(minX, minY, min.Z);
                    max = new Vector3(maxX, maxY, min.Z);
                }
                return;
            }
            else if (!Is2D && other.Is2D)
            {
                // A solid box cut by a flat one keeps its own Z range; only the footprint is
                // clipped.
                if (minX <= maxX && minY <= maxY)
                {
                    min = new Vector3(minX, minY, min.Z);
                    max = new Vector3(maxX, maxY, max.Z);
                }
                return;
            }

            // Going through the properties passes their checks, because minX ≤ maxX and each new
            // value lies inside the old corners; with no overlap the box becomes the zero box.
            if (minX <= maxX && minY <= maxY && minZ <= maxZ)
            {
                Min = new Vector3(minX, minY, minZ);
                Max = new Vector3(maxX, maxY, maxZ);
            }
            else
            {
                min = Vector3.Zero;
                max = Vector3.Zero;
            }
        }

        public static AABB Transform(AABB box, Mat4 transform)
        {
            // The eight corners are transformed, and the result is the smallest axis-aligned box
            // holding all of them, which for a rotation is usually larger than the input.
            var vertices = new[]
            {
                Vector3.Transform(new Vector3(box.min.X, box.min.Y, box.min.Z), transform),
                Vector3.Transform(new Vector3(box.max.X, box.min.Y, box.min.Z), transform),
                Vector3.Transform(new Vector3(box.min.X, box.max.Y, box.min.Z), transform),
                Vector3.Transform(new Vector3(box.max.X, box.max.Y, box.min.Z), transform),
                Vector3.Transform(new Vector3(box.min.X, box.min.Y, box.max.Z), transform),
                Vector3.Transform(new Vector3(box.max.X, box.min.Y, box.max.Z), transform),
                Vector3.Transform(new Vector3(box.min.X, box.max.Y, box.max.Z), transform),
                Vector3.Transform(new Vector3(box.max.X, box.max.Y, box.max.Z), transform)
            };

            // Seeding from a real corner rather than Invalid matters, since Include cannot grow a
            // NaN box; including vertices[0] again changes nothing.
            var transformedBox = FromVector3(vertices[0]);
            foreach (var vertex in vertices)
            {
                transformedBox.Include(vertex);
            }
            return transformedBox;
        }

        public static AABB Invalid()
        {
            return new AABB(
                new Vector3(float.NaN, float.NaN, float.NaN),
                new Vector3(float.NaN, float.NaN, float.NaN)
            );
        }

        public static AABB FromVector3(Vector3 point)
        {
            return new AABB(point, point);
        }

        public static AABB Maximum()
        {
            return new AABB(
                new Vector3(double.MinValue, double.MinValue, double.MinValue),
                new Vector3(double.MaxValue, double.MaxValue, double.MaxValue)
            );
        }

        public static AABB Sphere(Vector3 center, double radius)
        {
            var min = new Vector3(center.X - radius, center.Y - radius, center.Z - radius);
            var max = new Vector3(center.X + radius, center.Y + radius, center.Z + radius);
            return new AABB(min, max);
        }

        public static AABB CentreBox(Vector3 center, Vector3 size)
        {
            // Example: center (0,0,0) and size (2,4,6) give (-1,-2,-3)-(1,2,3).
            var halfSize = new Vector3(size.X / 2, size.Y / 2, size.Z / 2);
            var min = new Vector3(center.X - halfSize.X, center.Y - halfSize.Y, center.Z - halfSize.Z);
            var max = new Vector3(center.X + halfSize.X, center.Y + halfSize.Y, center.Z + halfSize.Z);
            return new AABB(min, max);
        }

        public static AABB Box(Vector3 min, Vector3 max)
        {
            return new AABB(min, max);
        }

        public static AABB Capsule(Vector3 start, Vector3 end, float radius)
        {
            // Bounds the spheres at both ends: start (0,0,0), end (4,0,0) and radius 1 give
            // (-1,-1,-1)-(5,1,1).
            var min = new Vector3(
                Math.Min(start.X, end.X) - radius,
                Math.Min(start.Y, end.Y) - radius,
                Math.Min(start.Z, end.Z) - radius
            );
            var max = new Vector3(
                Math.Max(start.X, end.X) + radius,
                Math.Max(start.Y, end.Y) + radius,
                Math.Max(start.Z, end.Z) + radius
            );
            return new AABB(min, max);
        }

        public static AABB Circle(Vector3 center, double radius)
        {
            // Both corners sit at center.Z, so the box is flat and Union and Intersection treat it
            // as a footprint.
            var min = new Vector3(center.X - radius, center.Y - radius, center.Z);
            var max = new Vector3(center.X + radius, center.Y + radius, center.Z);
            return new AABB(min, max);
        }

        public static BoundingBox ToBoundingBox(AABB box)
        {
            return new BoundingBox(
                new Vector3(box.Min.X, box.Min.Y, box.Min.Z),
                new Vector3(box.Max.X, box.Max.Y, box.Max.Z)
            );
        }
    }
}
