/*
 * Builds a coloured section preview of a scalar volume. It takes a supplied rectangle or cuts one
 * from the volume's bounding box on the menu-chosen plane, samples the volume at one point per
 * square grid cell and fits a signed colour ramp to those samples. It then emits one quad per
 * observed cell into the preview mesh. When contours are enabled, the isolines come from the same
 * sample grid. The preview mesh, colour map and contours are base-class state that each solve
 * rebuilds.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace Obsaria;

/// <summary>
///     Preview a scalar volume's section: the volume is sampled across a rectangle and drawn as one
///     coloured cell per grid cell, with the diverging interior/exterior ramp locked to the zero
///     level. Cells on the far side of the band are transparent, so the band is what's drawn. Can
///     auto-section the volume's own bounding box along a chosen plane (right-click menu).
/// </summary>
public class ScalarVolume_Preview : BaseFieldPreviewer
{
    /// <inheritdoc />
    public ScalarVolume_Preview()
        : base(
            "Preview Scalar Volume",
            "PreviewScalarVol",
            "Preview a rectangular section of a scalar volume, one coloured cell per grid cell (out-of-band cells are transparent).",
            "Obsaria",
            "3. Scalar Volume"
        ) { }

    /// <inheritdoc />
    public override GH_Exposure Exposure => GH_Exposure.quinary;

    /// <inheritdoc />
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddParameter(
            new VolumeParam(),
            "Scalar Volume",
            "S",
            "The scalar volume to preview.",
            GH_ParamAccess.item
        );
        pManager.AddRectangleParameter(
            "Rectangle",
            "R",
            "Section rectangle to sample over. Leave empty to auto-section the volume's bounding box along the plane chosen in the right-click menu.",
            GH_ParamAccess.item
        );
        // Only the Rectangle is optional; the other inputs have defaults, so an unplugged
        // rectangle falls through to the bounding-box auto-section.
        pManager[1].Optional = true;
        pManager.AddIntegerParameter(
            "Resolution",
            "Res",
            "Number of cells across the rectangle's width (its height is scaled to keep cells square).",
            GH_ParamAccess.item,
            50
        );
        pManager.AddNumberParameter(
            "Ramp Scale",
            "k",
            "Ramp spread — a relative multiplier, not an absolute value. The ramp auto-fits the section's value range, so the same setting looks the same at any magnitude. 1 uses most of the gradient; higher hugs the seam, lower spreads wider. Value 0 is the seam between the interior (negative) and exterior (positive) sides.",
            GH_ParamAccess.item,
            1.0
        );
        pManager.AddNumberParameter(
            "Section",
            "T",
            "Auto-section position (0–1) along the volume's bounding box, on the axis perpendicular to the chosen plane. Used only when no Rectangle is supplied.",
            GH_ParamAccess.item,
            0.5
        );
        pManager.AddNumberParameter(
            "Contour Interval",
            "Ci",
            "Spacing between contour isolines, in value units. A line is drawn wherever the volume value crosses a nonzero multiple of this interval; the zero level itself is not drawn. Interior lines (value < 0) draw blue; exterior lines (value > 0) draw grey. Set 0 for no contour lines.",
            GH_ParamAccess.item,
            1.0
        );
    }

    /// <inheritdoc />
    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // Contours and the section mesh are cleared first so an early return below leaves nothing
        // stale from a previous solve.
        ClearContours();
        _previewMesh = new Rhino.Geometry.Mesh();

        Volume? volume = null;
        if (!DA.GetData(0, ref volume) || volume == null)
        {
            return;
        }

        Rectangle3d rect = Rectangle3d.Unset;
        // An invalid rectangle is treated the same as a missing one and also triggers the
        // auto-section.
        bool hasRect = DA.GetData(1, ref rect) && rect.IsValid;

        int resolution = 50;
        double rampScale = 1.0;
        double position = 0.5;
        double contourInterval = 1.0;
        DA.GetData(2, ref resolution);
        DA.GetData(3, ref rampScale);
        DA.GetData(4, ref position);
        DA.GetData(5, ref contourInterval);

        // No rectangle supplied: section the volume's bounding box along the chosen plane.
        if (!hasRect)
        {
            BoundingBox box = volume.RhinoBoundingBox;
            if (!box.IsValid)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Warning,
                    "Supply a Rectangle, or a volume with a valid bounding box, to define the section."
                );
                return;
            }
            // position sets where the section lies along the axis perpendicular to the plane, and
            // the plane itself comes from the _section menu state.
            rect = VolumeSection.FromBoundingBox(box, _section.Plane, position);
        }

        // Resolution is clamped to at least one cell, so the nx*ny array sizes below can't be zero
        // or negative.
        resolution = Math.Max(1, resolution);

        Plane plane = rect.Plane;
        Interval xi = rect.X;
        Interval yi = rect.Y;
        // Lengths are floored at 1e-9 so a degenerate rectangle doesn't divide by zero in the
        // aspect ratio.
        double width = Math.Max(Math.Abs(xi.Length), 1e-9);
        double height = Math.Max(Math.Abs(yi.Length), 1e-9);

        // Sample at each cell centre; height follows rect aspect so cells stay square.
        int nx = resolution;
        // Example: resolution 50 on a 10 by 4 rectangle gives nx 50 and ny round(50*0.4)=20, so
        // each cell is 0.2 by 0.2.
        int ny = Math.Max(1, (int)Math.Round(resolution * (height / width)));

        Vector3[] localPoints = new Vector3[nx * ny];
        Point3d[] worldPoints = new Point3d[nx * ny];
        for (int iy = 0; iy < ny; iy++)
        {
            for (int ix = 0; ix < nx; ix++)
            {
                // (ix + 0.5)/nx places the sample at the cell centre; with nx 50, cell 0 samples
                // at 0.01 of the normalised interval.
                double u = xi.ParameterAt((ix + 0.5) / nx);
                double v = yi.ParameterAt((iy + 0.5) / ny);
                Point3d p = plane.PointAt(u, v);
                // Both arrays use the row-major index iy*nx+ix, the same index later used for
                // values and observed. The float copy goes to the sampler, and the double copy
                // feeds contour building.
                localPoints[iy * nx + ix] = new Vector3((float)p.X, (float)p.Y, (float)p.Z);
                worldPoints[iy * nx + ix] = p;
            }
        }

        // values and observed come back in the same row-major order as localPoints.
        volume.SampleAtPoints(localPoints, out float[] values, out bool[] observed);

        // The ramp scale is refitted on each solve from this section's observed values, then
        // multiplied by the user's Ramp Scale.
        float scale = BaseFieldPreviewer.AutoRampScale(values, observed, rampScale);
        _colourMap = new SignedRamp(
            scale,
            PresetColourMaps.SignedInterior,
            PresetColourMaps.SignedExterior
        );

        var mesh = new Rhino.Geometry.Mesh();
        for (int iy = 0; iy < ny; iy++)
        {
            for (int ix = 0; ix < nx; ix++)
            {
                int i = iy * nx + ix;
                // A cell without an observed sample gets no quad and leaves a hole in the preview
                // mesh.
                if (!observed[i])
                {
                    continue;
                }

                // The corners at ix/nx and (ix+1)/nx bracket the centre sampled at (ix+0.5)/nx, so
                // each quad surrounds its own sample.
                double u0 = xi.ParameterAt((double)ix / nx);
                double u1 = xi.ParameterAt((double)(ix + 1) / nx);
                double v0 = yi.ParameterAt((double)iy / ny);
                double v1 = yi.ParameterAt((double)(iy + 1) / ny);

                // The vertex count taken before adding is the base index for this quad's corners,
                // since every cell adds exactly four vertices.
                int vi = mesh.Vertices.Count;
                mesh.Vertices.Add(plane.PointAt(u0, v0));
                mesh.Vertices.Add(plane.PointAt(u1, v0));
                mesh.Vertices.Add(plane.PointAt(u1, v1));
                mesh.Vertices.Add(plane.PointAt(u0, v1));
                mesh.Faces.AddFace(vi, vi + 1, vi + 2, vi + 3);
                // All four corners get the same colour, so each cell shows its single centre value
                // flat. Colours are added in step with vertices, which keeps the two counts equal.
                Color c = _colourMap.GetColourAt(values[i]);
                mesh.VertexColors.Add(c);
                mesh.VertexColors.Add(c);
                mesh.VertexColors.Add(c);
                mesh.VertexColors.Add(c);
            }
        }
        mesh.Normals.ComputeNormals();
        _previewMesh = mesh;

        // Contours from the same sampled grid that drives the preview, so the
        // isolines line up exactly with the coloured cells beneath them.
        if (_showContours)
        {
            // The row stride is nx, and the counts passed are nx-1 by ny-1, the gaps between an nx
            // by ny grid of samples.
            BuildContours(values, worldPoints, nx, nx - 1, ny - 1, contourInterval, observed);
        }
    }

    /// <inheritdoc />
    public override Guid ComponentGuid => new("970C0066-10EB-4713-875E-8124E2D552CC");
}
