using System;

using Grasshopper.Kernel;
using GH_IO.Serialization;

using Rhino.Geometry;

namespace Obsaria
{
    /// <summary>
    /// Axis-aligned sections through a volume's bounding box.
    /// </summary>
    public static class VolumeSection
    {
        /// <summary>
        /// A rectangle on the plane <paramref name="plane"/>, at parameter
        /// <paramref name="t"/> (0..1) between the box's min and max along that plane's normal axis.
        /// The rectangle's X/Y ranges are the box's extents in the other two axes.
        /// </summary>
        public static Rectangle3d FromBoundingBox(BoundingBox bbox, SectionPlane plane, double t)
        {
            // Out-of-range t is clamped, so -0.5 gives the min face and 1.5 the max face rather
            // than a section outside the box.
            t = Math.Max(0.0, Math.Min(1.0, t));

            Point3d min = bbox.Min;
            Point3d max = bbox.Max;

            switch (plane)
            {
                case SectionPlane.XZ: // normal = Y: a vertical slice face-on to the X/Z plane
                {
                    // Linear interpolation: box Y from 2 to 10 with t = 0.25 gives y = 2 + 8 *
                    // 0.25 = 4.
                    double y = min.Y + (max.Y - min.Y) * t;

                    // The plane origin sits on the Y axis at x = z = 0, so the X and Z intervals
                    // are absolute world coordinates along the plane's axes.
                    return new Rectangle3d(
                        new Plane(new Point3d(0, y, 0), Vector3d.XAxis, Vector3d.ZAxis),
                        new Interval(min.X, max.X),
                        new Interval(min.Z, max.Z));
                }
                case SectionPlane.YZ: // normal = X: a vertical slice face-on to the Y/Z plane
                {
                    double x = min.X + (max.X - min.X) * t;

                    // With X/Y axes of (Y, Z), the intervals are world Y and Z extents measured
                    // from the origin at y = z = 0.
                    return new Rectangle3d(
                        new Plane(new Point3d(x, 0, 0), Vector3d.YAxis, Vector3d.ZAxis),
                        new Interval(min.Y, max.Y),
                        new Interval(min.Z, max.Z));
                }
                // Any value that isn't XZ or YZ, including an unknown cast from a stored int,
                // falls through to the XY section.
                default: // SectionPlane.XY, normal = Z: a horizontal slice face-on to the X/Y plane
                {
                    double z = min.Z + (max.Z - min.Z) * t;

                    // A plane built from only an origin and normal takes world X/Y as its axes
                    // here.
                    return new Rectangle3d(
                        new Plane(new Point3d(0, 0, z), Vector3d.ZAxis),
                        new Interval(min.X, max.X),
                        new Interval(min.Y, max.Y));
                }
            }
        }
    }

    /// <summary>
    /// A per-component option holding the <see cref="SectionPlane"/> a volume component
    /// slices against. Call <see cref="Write"/>/<see cref="Read"/> from the owning component's
    /// own <c>Write</c>/<c>Read</c>, and offer the <see cref="MenuChoices"/> in its menu.
    /// </summary>
    public sealed class SectionPlaneOption
    {
        private const string SerializationKey = "SectionPlane";

        public SectionPlane Plane { get; private set; }

        public bool IsSelected(SectionPlane plane) => Plane == plane;

        /// <summary>
        /// Changes the option, recording an undo event first and expiring the component so the
        /// next solve reflects it.
        /// </summary>
        public void Select(GH_Component owner, SectionPlane plane)
        {
            // Picking the current plane records no undo event and starts no recompute.
            if (Plane == plane) return;

            // The undo event comes before the change so undo brings back the old plane.
            owner.RecordUndoEvent("Section plane");
            Plane = plane;
            owner.ExpireSolution(true);
        }

        public void Write(GH_IWriter writer) =>
            writer.SetInt32(SerializationKey, (int)Plane);

        /// <summary>
        /// A missing key leaves Plane unchanged; the default-initialised enum value applies to new
        /// components.
        /// </summary>
        public void Read(GH_IReader reader)
        {
            int value = 0;

            if (reader.TryGetInt32(SerializationKey, ref value))
            {
                // Stored as the enum's integer value, so reordering SectionPlane's members would
                // change what saved documents load.
                Plane = (SectionPlane)value;
            }
        }

        /// <summary>
        /// The menu choices in display order, paired with the plane each one picks.
        /// </summary>
        public static readonly (string Name, SectionPlane Plane)[] MenuChoices =
        {
            ("Section: XY plane", SectionPlane.XY),
            ("Section: XZ plane", SectionPlane.XZ),
            ("Section: YZ plane", SectionPlane.YZ),
        };
    }
}
