/*
 * Samples a vector volume on a grid over a section rectangle and stores the samples as line
 * segments, which the viewport draws as arrows. The rectangle is either supplied or built from the
 * volume's bounding box using the plane held in the section option. The right-click menu changes
 * that plane, and it is saved and loaded with the document. SolveInstance rebuilds the arrows and
 * clipping box on every run, and DrawViewportWires only reads them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
namespace Obsaria
{
    /// <summary>
    /// Preview component that draws a <see cref="VectorVolume"/> as arrows sampled on a rectangular
    /// section grid.
    /// </summary>
    public class VectorVolume_Preview : Obsaria.ObsariaComponent
    {
        public override bool IsPreviewCapable => true;

        /// <summary>
        /// Returns the box built up in SolveInstance, which covers the rectangle and every stored
        /// arrow so arrow tips are not clipped.
        /// </summary>
        public override BoundingBox ClippingBox => bbox;

        public override Grasshopper.Kernel.GH_Exposure Exposure => GH_Exposure.quarternary;

        private Line[] arrows = System.Array.Empty<Line>();
        private BoundingBox bbox = BoundingBox.Empty;
        private readonly Color color = Color.SteelBlue;
        /// <summary>
        /// The menu, SolveInstance and serialisation all share this one instance for the
        /// component's lifetime.
        /// </summary>
        private readonly SectionPlaneOption section = new SectionPlaneOption();

        public VectorVolume_Preview()
          : base("Preview Vector Volume", "PreviewVectorVol", "Draws a vector volume as arrows sampled on a rectangular section grid.", "Obsaria", "4. Vector Volume")
        {
        }

        protected override void RegisterInputParams(
          GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter((IGH_Param)new VectorVolumeParam(), "Vector Volume", "V", "The vector volume to preview.", GH_ParamAccess.item);
            pManager[pManager.AddRectangleParameter("Rectangle", "R", "Section rectangle to sample over. Leave empty to auto-section the volume's bounding box along the plane chosen in the right-click menu.", GH_ParamAccess.item)].Optional = true;
            pManager.AddIntegerParameter("Resolution", "Res", "Number of samples across the rectangle's width (its height is scaled to keep the grid square).", GH_ParamAccess.item, 25);
            pManager.AddNumberParameter("Scale", "Sc", "Arrow length scale factor.", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Section", "T", "Auto-section position (0–1) along the volume's bounding box, on the axis perpendicular to the chosen plane. Used only when no Rectangle is supplied.", GH_ParamAccess.item, 0.5);
        }

        protected override void RegisterOutputParams(
          GH_Component.GH_OutputParamManager pManager)
        {
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Clearing first means any early return below leaves nothing drawn rather than the
            // previous solution's arrows.
            this.arrows = System.Array.Empty<Line>();
            this.bbox = BoundingBox.Empty;
            VectorVolumeGoo input = (VectorVolumeGoo)null;
            Rectangle3d rectangle = Rectangle3d.Unset;
            if (!DA.GetData<VectorVolumeGoo>(0, ref input))
                return;
            VectorVolume owner = input != null ? input.Value : (VectorVolume)null;
            if (owner == null || !owner.IsValid)
                return;
            bool hasRectangle = DA.GetData<Rectangle3d>(1, ref rectangle) && rectangle.IsValid;
            int resolution = 25;
            double scale = 1.0;
            double position = 0.5;
            DA.GetData<int>(2, ref resolution);
            DA.GetData<double>(3, ref scale);
            DA.GetData<double>(4, ref position);
            if (!hasRectangle)
            {
                BoundingBox rhinoBoundingBox = owner.RhinoBoundingBox;
                if (!rhinoBoundingBox.IsValid)
                {
                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Supply a Rectangle, or a volume with a valid bounding box, to define the section.");
                    return;
                }
                // Only reached without a usable rectangle, so the Section input has no effect once
                // a rectangle is connected.
                rectangle = VolumeSection.FromBoundingBox(rhinoBoundingBox, this.section.Plane, position);
            }
            // A resolution of zero or less becomes 1, so the grid always has at least one column.
            resolution = Math.Max(1, resolution);
            Plane plane = rectangle.Plane;
            Interval x = rectangle.X;
            Interval y = rectangle.Y;
            // The 1E-09 floor keeps the aspect ratio below finite for a rectangle of zero width.
            double width = Math.Max(Math.Abs(x.Length), 1E-09);
            double height = Math.Max(Math.Abs(y.Length), 1E-09);
            int columns = resolution;
            // Rows follow the aspect ratio to keep cells roughly square: resolution 25 on a 10×4
            // rectangle gives round(25 × 0.4) = 10 rows, so 250 samples.
            int rows = Math.Max(1, (int)Math.Round((double)resolution * (height / width)));
            Vector3[] points = new Vector3[columns * rows];
            Point3d[] origins = new Point3d[columns * rows];
            for (int row = 0; row < rows; ++row)
            {
                for (int column = 0; column < columns; ++column)
                {
                    // Samples sit at cell centres, not on edges: with 25 columns, column 0 is at
                    // 0.5/25 = 0.02 of the width and column 24 is at 0.98.
                    double u = x.ParameterAt(((double)column + 0.5) / (double)columns);
                    double v = y.ParameterAt(((double)row + 0.5) / (double)rows);
                    Point3d point = plane.PointAt(u, v);
                    origins[row * columns + column] = point;
                    // Two arrays are kept because SampleAtPoints takes single-precision positions,
                    // while the arrow start points stay in double precision.
                    points[row * columns + column] = new Vector3((float)point.X, (float)point.Y, (float)point.Z);
                }
            }
            Vector3[] samples = owner.SampleAtPoints(points);
            // The clipping box starts from the rectangle corners, so the section itself is covered
            // even if every arrow is skipped.
            this.bbox = new BoundingBox((IEnumerable<Point3d>)new Point3d[4]
            {
        rectangle.Corner(0),
        rectangle.Corner(1),
        rectangle.Corner(2),
        rectangle.Corner(3)
            });
            List<Line> lineList = new List<Line>(points.Length);
            for (int index = 0; index < points.Length; ++index)
            {
                Vector3d vector3d = new Vector3d((double)samples[index].X, (double)samples[index].Y, (double)samples[index].Z) * scale;
                // Vectors that are tiny after scaling are dropped, so near-zero regions draw no
                // degenerate arrows.
                if (!vector3d.IsTiny())
                {
                    Line line = new Line(origins[index], origins[index] + vector3d);
                    lineList.Add(line);
                    this.bbox.Union(line.BoundingBox);
                }
            }
            this.arrows = lineList.ToArray();
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            if (this.arrows == null)
                return;
            // A selected component draws in the viewport's selection colour; otherwise the fixed
            // steel blue is used.
            Color color = this.Attributes.Selected ? args.WireColour_Selected : this.color;
            foreach (Line arrow in this.arrows)
                args.Display.DrawArrow(arrow, color);
        }

        protected override void AppendAdditionalComponentMenuItems(
          System.Windows.Forms.ToolStripDropDown menu)
        {
            foreach ((string label, SectionPlane plane) in SectionPlaneOption.MenuChoices)
            {
                // Each item selects its plane through the section option, and the check mark shows
                // the plane currently selected.
                SectionPlane p = plane;
                GH_DocumentObject.Menu_AppendItem((System.Windows.Forms.ToolStrip)menu, label, (EventHandler)((s, e) => this.section.Select(this, p)), true, this.section.IsSelected(p));
            }
        }

        public override bool Write(GH_IWriter writer)
        {
            // Section state is written before the base data and is read back in the same order in
            // Read.
            this.section.Write(writer);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            this.section.Read(reader);
            return base.Read(reader);
        }

        public override Guid ComponentGuid => new Guid("7A5E1D20-1007-4C3B-9E6A-2F1B4D8C1007");
    }
}
