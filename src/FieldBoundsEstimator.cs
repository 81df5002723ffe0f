using System;

using Rhino.Geometry;

namespace Obsaria
{
    /// <summary>
    /// Fits a box to where a field is negative, by the engine's octree subdivision of a seed box.
    /// The seed is only a starting guess: the shape may be smaller or larger than it.
    /// </summary>
    public static class FieldBoundsEstimator
    {
        /// <summary>
        /// Octree depth of each pass: 2^7 = 128 cells along every side of the searched box.
        /// </summary>
        private const uint SubdivisionDepth = 7;

        /// <summary>
        /// How many times the searched box may be doubled before the seed is given back; four
        /// doublings search 16 times the seed's size.
        /// </summary>
        private const int MaxGrowths = 4;

        /// <summary>
        /// The tight box of the field's negative region. When the result reaches a face of the
        /// searched box the shape may go on beyond it, so the box is doubled about its centre and
        /// searched again. Returns the seed when the field has no negative region in the box,
        /// cannot be evaluated, or still reaches the faces after the last doubling (an unbounded
        /// field).
        /// </summary>
        public static Rhino.Geometry.BoundingBox EnclosingTightBounds(Field field, Rhino.Geometry.BoundingBox seed)
        {
            if (field == null || !seed.IsValid)
            { return seed; }

            Rhino.Geometry.BoundingBox search = seed;
            for (int growth = 0; growth <= MaxGrowths; growth++)
            {
                if (!field.TryTightBounds(search, SubdivisionDepth, out Rhino.Geometry.BoundingBox tight))
                { return seed; }

                if (!TouchesFace(tight, search, SubdivisionDepth))
                { return tight; }

                search = Doubled(search);
            }
            return seed;
        }

        /// <summary>
        /// True when the box lies within half a leaf cell of a face of the searched box on any
        /// axis, that is, when a kept leaf cell lies on that face.
        /// </summary>
        internal static bool TouchesFace(Rhino.Geometry.BoundingBox box, Rhino.Geometry.BoundingBox search, uint depth)
        {
            double cells = Math.Pow(2, depth);
            for (int axis = 0; axis < 3; axis++)
            {
                double tolerance = 0.5 * (search.Max[axis] - search.Min[axis]) / cells;
                if (box.Min[axis] <= search.Min[axis] + tolerance || box.Max[axis] >= search.Max[axis] - tolerance)
                { return true; }
            }
            return false;
        }

        /// <summary>
        /// The box scaled by two about its centre.
        /// </summary>
        internal static Rhino.Geometry.BoundingBox Doubled(Rhino.Geometry.BoundingBox box)
        {
            // Each corner moves away from the centre by half the box's size: min - (max - min) / 2.
            return new Rhino.Geometry.BoundingBox(
                1.5 * box.Min.X - 0.5 * box.Max.X, 1.5 * box.Min.Y - 0.5 * box.Max.Y, 1.5 * box.Min.Z - 0.5 * box.Max.Z,
                1.5 * box.Max.X - 0.5 * box.Min.X, 1.5 * box.Max.Y - 0.5 * box.Min.Y, 1.5 * box.Max.Z - 0.5 * box.Min.Z);
        }
    }
}
