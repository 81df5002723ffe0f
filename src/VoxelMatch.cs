using System;

namespace Obsaria
{
    /// <summary>
    /// Voxel-size match checks for the binary volume components. Non-matching voxel sizes
    /// are usually unintended, so binary components report a message when one is detected.
    /// </summary>
    internal static class VoxelMatch
    {
        /// <summary>
        /// The human-readable message when the two volumes' voxel sizes differ,
        /// or null when they match (within a tiny float tolerance) or either input is unset or invalid.
        /// </summary>
        public static string Mismatch(BaseVolume a, BaseVolume b)
        {
            // Unset or invalid inputs yield no message, leaving any error reporting to other
            // checks.
            if (a == null || b == null || !a.IsValid || !b.IsValid) return null;

            float sizeA = a.VoxelSize;
            float sizeB = b.VoxelSize;

            // Relative tolerance with a floor of 1: sizes 0.5 and 0.5000004 match (limit 1e-6); at
            // size 1000 the limit grows to 0.001.
            float tolerance = 1.0e-6f * Math.Max(1.0f, Math.Max(Math.Abs(sizeA), Math.Abs(sizeB)));

            if (Math.Abs(sizeA - sizeB) <= tolerance) return null;

            // The wording describes what the combining code is expected to do with a mismatched
            // grid.
            return
                $"Inputs have different voxel sizes ({sizeA:0.###} vs {sizeB:0.###}); " +
                $"the second was resampled onto the first's grid. Use Resample to align them explicitly.";
        }
    }
}
