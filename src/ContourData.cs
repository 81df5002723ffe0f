/*
 * Describes a contour set in a layout matched field by field to memory on the other side of an
 * interop call, with no padding between fields.
 */
using System;
using System.Runtime.InteropServices;

namespace Obsaria
{
    /// <summary>
    /// Pack = 1 removes padding, so the field order and sizes must match the other side exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public readonly struct ContourData
    {
        public readonly IntPtr all_points;
        public readonly IntPtr contour_counts;
        public readonly uint num_contours;
        public readonly uint total_points;
    }
}
