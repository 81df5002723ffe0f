/*
 * Carries meshing options in a struct whose field order sets its marshalled layout.
 */
using System.Runtime.InteropServices;

namespace Obsaria
{
    public struct OBSARIA_MMGS_OPTIONS
    {
        public double hausd;
        public double hmin;
        public double hmax;
        public double hgrad;
        public double ridge_angle;

        /// <summary>
        /// I1 marshals the bool as one byte instead of the default four-byte form.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool detect_ridges;

        [MarshalAs(UnmanagedType.I1)]
        public bool no_insert;

        public int verbosity;
    }
}
