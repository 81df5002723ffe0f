using Grasshopper.Kernel;
using Rhino.Display;
using Rhino.Geometry;
using System;

namespace Obsaria
{
    /// <summary>
    /// Renders a rectangular slice of a field as a smooth colour-mapped mesh.  A
    /// <see cref="Rectangle3d"/> defines the slice: its plane is the sample plane and
    /// its X × Y intervals bound the grid.
    ///
    /// Samples are coloured by an auto-ranged <see cref="SignedRamp"/> keyed off the
    /// section's own distance range and <b>Ramp Scale</b>, so the same
    /// <b>Ramp Scale</b> looks the same at any geometry size.  The zero-seam sits at
    /// value 0.
    /// </summary>
    public class Field_PreviewField2D : BaseFieldPreviewer
    {
        public Field_PreviewField2D()
            : base("Preview Field 2D", "PreviewField2D",
                   "Preview a rectangular section of a field as a smooth colour-mapped slice with distance contours drawn on top.  Leave the Rectangle empty to auto-section a bounded input (an Implicit) along the plane chosen in the right-click menu; a plain unbounded Field always needs a Rectangle.",
                   "Obsaria",
                   "2. Implicit")
        { }

        public override GH_Exposure Exposure => GH_Exposure.quinary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new FieldParam(), "Field", "F", "The field to preview.", GH_ParamAccess.item);
            // Rectangle is optional — leave it empty to auto-section a bounded input
            // (an Implicit) along the plane chosen in the right-click menu. A plain
            // field is unbounded, so it still needs one supplied.
            pManager.AddRectangleParameter("Rectangle", "R",
                "Section rectangle to sample over. Required for a plain (unbounded) Field. Leave empty to auto-section a bounded input (an Implicit) along the chosen plane.",
                GH_ParamAccess.item);
            pManager[1].Optional = true;
            pManager.AddIntegerParameter("Resolution", "Res",
                "Number of samples across the rectangle's width (its height is scaled to keep the grid square).",
                GH_ParamAccess.item, 50);
            pManager.AddNumberParameter("Ramp Scale", "k",
                "Ramp spread — a relative multiplier, not an absolute distance. The ramp auto-fits the section's distance range, so the same value looks the same at any geometry size. 1 uses most of the gradient; higher hugs the surface, lower spreads the ramp wider. The surface (value 0) is always the seam.",
                GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Section", "T",
                "Auto-section position (0–1) along the input's bounding box, on the axis perpendicular to the chosen plane. Used only when no Rectangle is supplied.",
                GH_ParamAccess.item, 0.5);
            pManager.AddNumberParameter("Contour Interval", "Ci",
                "Spacing between contour isolines, in field-value (world) units. A line is drawn wherever the field crosses a nonzero multiple of this interval; the surface (value 0) itself is not drawn. Interior lines (value < 0) draw blue; exterior lines (value > 0) draw grey. Set 0 for no contour lines.",
                GH_ParamAccess.item, 1.0);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The mesh and contours are cleared before any early return, so a failed solve draws
            // nothing stale.
            _previewMesh = new Rhino.Geometry.Mesh();
            ClearContours();
            FieldGoo fieldGoo = null;
            Rectangle3d rect = Rectangle3d.Unset;
            int resolution = 50;
            double scale = 1.0;
            double pos = 0.5;
            double contourInterval = 1.0;

            if (!DA.GetData(0, ref fieldGoo) || fieldGoo?.Value == null) return;
            Field field = fieldGoo.Value;

            // A field without a native registry handle is skipped with a warning before any
            // sampling.
            if (field.RegistryHandle == IntPtr.Zero)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Input Field has no native handle — nothing to preview.");
                return;
            }

            // Rectangle is optional: if supplied it defines the slice; otherwise an
            // unbounded Field has no section to preview, but a bounded input (an
            // Implicit) auto-sections along the chosen plane.
            bool hasRect = DA.GetData(1, ref rect) && rect.IsValid;
            DA.GetData(2, ref resolution);
            DA.GetData(3, ref scale);
            DA.GetData(4, ref pos);
            DA.GetData(5, ref contourInterval);

            if (!hasRect)
            {
                // Auto-sectioning needs the source bounds that a bounded input such as an Implicit
                // carries. A plain Field has none, so the component stops here.
                if (!fieldGoo.SourceBounds.HasValue || !fieldGoo.SourceBounds.Value.IsValid)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "This is an unbounded Field — supply a Rectangle to define the section. (A bounded input, such as an Implicit, auto-sections along the chosen plane.)");
                    return;
                }
                rect = VolumeSection.FromBoundingBox(fieldGoo.SourceBounds.Value, _section.Plane, pos);
            }

            // Resolution is clamped to at least 1 so that xCount is never zero in the parameter
            // division below.
            resolution = Math.Max(1, resolution);
            Plane plane = rect.Plane;
            Interval xi = rect.X;
            Interval yi = rect.Y;

            // Grid dimensions: fixed sample count across X, YCount keeps the grid square.
            double xExtent = Math.Max(Math.Abs(xi.Length), 1e-9);
            double yExtent = Math.Max(Math.Abs(yi.Length), 1e-9);
            int xCount = resolution;
            // The height count is scaled by the aspect ratio, so cells are roughly square. For
            // example, resolution 50 on a 10 × 4 rectangle gives yCount 20, so 51 × 21 vertices.
            int yCount = Math.Max(1, (int)Math.Round(resolution * (yExtent / xExtent)));
            // The +1 turns cell counts into vertex counts, one more in each direction.
            int cols = xCount + 1;
            int rows = yCount + 1;

            var points = new Point3d[cols * rows];
            var queryPoints = new Vector3[cols * rows];

            for (int j = 0; j < rows; j++)
            {
                for (int i = 0; i < cols; i++)
                {
                    // Normalised parameters 0 to 1 include both edges, so the grid spans the whole
                    // rectangle, reversed intervals included.
                    double x = xi.ParameterAt(i / (double)xCount);
                    double y = yi.ParameterAt(j / (double)yCount);
                    Point3d p = plane.PointAt(x, y);
                    // Vertices are stored row by row with index j × cols + i. The face and contour
                    // code both assume this layout.
                    int idx = j * cols + i;
                    points[idx] = p;
                    queryPoints[idx] = new Vector3((float)p.X, (float)p.Y, (float)p.Z);
                }
            }

            // Sample the field directly in one batched call.
            float[] results = field.EvaluateAtPoints(queryPoints);

            // The ramp is fitted to this slice's own sampled values times Ramp Scale, so its
            // colours are relative to the section and not absolute distances.
            float rampScale = AutoRampScale(results, null, scale);
            _colourMap = new SignedRamp(rampScale, PresetColourMaps.SignedInterior, PresetColourMaps.SignedExterior);

            var mesh = new Rhino.Geometry.Mesh();
            for (int i = 0; i < points.Length; i++)
            {
                // Vertex colours are added in the same order as the vertices, keeping results[i]
                // paired with vertex i.
                mesh.Vertices.Add(points[i]);
                mesh.VertexColors.Add(_colourMap.GetColourAt(results[i]));
            }

            for (int j = 0; j < yCount; j++)
            {
                for (int i = 0; i < xCount; i++)
                {
                    // Each quad runs a, b (right), c (up-right), d (up), all consistent in
                    // winding, so the normals point one way. Rows and columns run to count and not
                    // count+1, so there are no out-of-range neighbours.
                    int a = j * cols + i;
                    int b = a + 1;
                    int c = a + cols + 1;
                    int d = a + cols;
                    mesh.Faces.AddFace(a, b, c, d);
                }
            }

            mesh.Normals.ComputeNormals();
            _previewMesh = mesh;

            // Contours reuse the sampled values and the grid layout, so they line up exactly with
            // the mesh.
            if (_showContours)
                BuildContours(results, points, cols, xCount, yCount, contourInterval, null);
        }

        public override Guid ComponentGuid => new Guid("9C3A7599-A240-493A-AB57-FE0683FA9C39");
    }
}
