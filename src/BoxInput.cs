using Rhino.Geometry;

namespace Obsaria
{
    /// <summary>
    /// Shared validity checking for bounding-box inputs. A box can be valid yet have
    /// zero extent in some direction — zero volume, which cannot generate voxels and must be
    /// reported up front.
    /// </summary>
    internal static class BoxInput
    {
        public const string InvalidMessage =
            "Bounding Box is null, invalid, or degenerate (a linear/planar box with zero extent " +
            "in some direction) — connect a box with volume.";

        /// <summary>
        /// Box is a struct, so no null check is needed; the message's "null" covers an unconnected
        /// input at the caller.
        /// </summary>
        public static bool IsUsable(Box box)
        {
            if (!box.IsValid) return false;

            // Axis lengths are the box's extents; 1e-9 treats near-zero thickness as flat, for
            // example a box 2 × 3 × 0.
            double scaleX = System.Math.Abs(box.X.Length);
            double scaleY = System.Math.Abs(box.Y.Length);
            double scaleZ = System.Math.Abs(box.Z.Length);

            return scaleX > 1e-9 &&
                   scaleY > 1e-9 &&
                   scaleZ > 1e-9;
        }
    }
}
