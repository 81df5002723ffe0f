using System;
using System.Collections.Generic; // Required for List<>
using Grasshopper.Kernel;
using Rhino.Geometry; // Required for Point3d and Transform
using System.Windows.Forms; // ToolStripMenuItem, ToolStripDropDown, ToolStripItem

namespace Obsaria;

// Contours the implicit on a section plane (XZ/XY/YZ -> local XY via a stored
// transform, lifted back afterwards). Leave the Rectangle unplugged to auto-section
// the implicit's bounding box along the plane chosen in the right-click menu
// (default XZ); supply a Rectangle to override.
public class Implicit_Contour : ObsariaComponent
{
    // Tolerance added per side of the Rectangle so the contour's
    // region-boundary marching-squares edges don't coincide with the
    // user's clip rectangle.
    private const float ContourOffset = 0.1f;

    // Threshold above which a coordinate is treated as "unbounded" (covers
    // ±∞ and any other extreme that would break marching squares).
    private const double UnboundedThreshold = 1e30;

    /// <summary>
    /// The chosen section plane persists through Write and Read and is read only for
    /// auto-sectioning.
    /// </summary>
    private readonly SectionPlaneOption _section = new SectionPlaneOption();

    // ---- Component identity ----

    /// <summary>
    ///     Initializes a new instance of the Implicit_Contour class.
    /// </summary>
    public Implicit_Contour()
        : base(
            "Contour",
            "Contour",
            "Extracts a 2D contour (the surface cross-section) from an implicit on a section plane. Leave the Rectangle empty to auto-section the implicit's bounding box along the plane chosen in the right-click menu.",
            "Obsaria",
            "2. Implicit"
        ) { }

    /// <inheritdoc />
    public override GH_Exposure Exposure => GH_Exposure.senary;

    /// <summary>
    ///     Registers all the input parameters for this component.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddParameter(
            new ImplicitGeometryParam(),
            "Implicit",
            "I",
            "The input implicit.",
            GH_ParamAccess.item
        );
        pManager.AddRectangleParameter(
            "Rectangle",
            "R",
            "Section rectangle to contour over. Leave empty to auto-section the implicit's bounding box along the plane chosen in the right-click menu.",
            GH_ParamAccess.item
        );
        // Mark the Rectangle input as Optional so a plain Param_Rectangle
        // accepts an empty/disconnected wire; without a Rectangle the
        // bounding-box auto-section is used.
        pManager[1].Optional = true;
        pManager.AddNumberParameter(
            "MinFeatureSize",
            "MF",
            "Minimum feature size to resolve on the implicit's boundary. Surface details smaller than this (sharp creases, fine ridges) may be missed by the voxel grid. Try 0.5-2.0 for typical use, smaller for higher fidelity.",
            GH_ParamAccess.item,
            1.0
        );
        pManager.AddNumberParameter(
            "Section",
            "T",
            "Auto-section position (0–1) along the implicit's bounding box, on the axis perpendicular to the chosen plane. Used only when no Rectangle is supplied.",
            GH_ParamAccess.item,
            0.5
        );
    }

    /// <summary>
    ///     Registers all the output parameters for this component.
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddCurveParameter(
            "Contour",
            "C",
            "The contour curve(s).",
            GH_ParamAccess.list
        );
    }

    /// <summary>
    ///     Core computation for the component.
    /// </summary>
    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // --- 1. Retrieve Inputs ---
        ImplicitGeometryGoo? implicitGoo = null;
        Rectangle3d rect = Rectangle3d.Unset;
        double minFeatureSize = 1.0;
        double position = 0.5;

        // Null goo and a goo with no value both return silently.
        if (!DA.GetData<ImplicitGeometryGoo>(0, ref implicitGoo) || implicitGoo?.Value is null)
        {
            return;
        }

        var geometry = implicitGoo.Value;
        // A zero handle means no native geometry to build a Field from, so contouring stops with a
        // warning.
        if (geometry.RegistryHandle == IntPtr.Zero)
        {
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Warning,
                "Input implicit has no native handle — nothing to contour."
            );
            return;
        }

        // Like the preview, an invalid rectangle counts as no rectangle and triggers the
        // auto-section.
        bool hasRect = DA.GetData<Rectangle3d>(1, ref rect) && rect.IsValid;
        if (!DA.GetData(2, ref minFeatureSize))
        {
            return;
        }
        // Position keeps its 0.5 default if the read fails; it is used only without a rectangle.
        DA.GetData(3, ref position);

        // Feature size must be positive; it sets the contour grid resolution and is checked after
        // reading, before any work.
        if (minFeatureSize <= 0.0)
        {
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Error,
                "Min feature size must be > 0."
            );
            return;
        }

        // No Rectangle supplied: auto-section the implicit's bounding box along the
        // plane chosen in the component's right-click menu.
        if (!hasRect)
        {
            // The box is tested below for finiteness, not just validity, because an unbounded
            // implicit reports extreme or infinite extents.
            BoundingBox box = Extensions.BoundingBox(geometry.AABB);
            // An unbounded implicit reports a non-finite bounding box, so there's no
            // box to auto-section; a Rectangle must be supplied instead.
            if (!IsFinite(box))
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Warning,
                    "This implicit is unbounded — supply a Rectangle to define the section. (A bounded implicit auto-sections along the chosen plane.)"
                );
                return;
            }
            rect = VolumeSection.FromBoundingBox(box, _section.Plane, position);
        }

        // --- 2. Contour ---
        var curves = ContourOnPlane(geometry, rect, (float)minFeatureSize);

        DA.SetDataList(0, curves);
    }

    // ---- Contouring on the section plane ----

    // The field is moved into the section plane's local XY, contoured there, and the
    // plane-local contours are transformed back to world space in place.
    private static List<Polyline> ContourOnPlane(
        ImplicitGeometry geometry,
        Rectangle3d rect,
        float minFeatureSize
    )
    {
        Plane worldPlane = rect.Plane;
        // Both directions are built: forward moves the field into local XY, inverse lifts the
        // contours back to world space.
        var forwardTransform = Transform.PlaneToPlane(worldPlane, Plane.WorldXY);
        var inverseTransform = Transform.PlaneToPlane(Plane.WorldXY, worldPlane);

        var results = new List<Polyline>();

        using (var buffer = new Field(geometry))
        {
            Mat4 forwardMatrix = Extensions.ToMat4(forwardTransform);
            Mat4 inverseMatrix = Extensions.ToMat4(inverseTransform);
            // Both matrices are handed over so the field can map points either way.
            buffer.Transform(in forwardMatrix, in inverseMatrix);

            // Clip to the rectangle, expressed in the section plane's own (local XY) coords.
            Interval xInt = rect.X;
            Interval yInt = rect.Y;
            // Rectangle X and Y are already plane-local intervals, so they clip directly in local
            // XY; ContourOffset widens each side by 0.1.
            var clipMin = new Vector3(
                (float)(xInt.Min - ContourOffset),
                (float)(yInt.Min - ContourOffset),
                0f
            );
            var clipMax = new Vector3(
                (float)(xInt.Max + ContourOffset),
                (float)(yInt.Max + ContourOffset),
                0f
            );
            var region = new Region(clipMin, clipMax);
            foreach (Polyline line in buffer.GenerateContours(in region, minFeatureSize))
            {
                // Null, invalid or single-point polylines are dropped, so only curves with a
                // segment reach the output.
                if (line != null && line.IsValid && line.Count >= 2)
                {
                    // Transform mutates the polyline in place, returning it to the section plane
                    // in world space.
                    line.Transform(inverseTransform);
                    results.Add(line);
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Invalid boxes count as not finite, so callers need no separate validity check.
    /// </summary>
    private static bool IsFinite(BoundingBox box)
    {
        if (!box.IsValid)
        {
            return false;
        }
        return IsFiniteCoord(box.Min.X)
            && IsFiniteCoord(box.Min.Y)
            && IsFiniteCoord(box.Min.Z)
            && IsFiniteCoord(box.Max.X)
            && IsFiniteCoord(box.Max.Y)
            && IsFiniteCoord(box.Max.Z);
    }

    private static bool IsFiniteCoord(double v)
    {
        // Magnitudes of 1e30 or more are treated as unbounded along with NaN and infinity.
        return !double.IsNaN(v) && !double.IsInfinity(v) && Math.Abs(v) < UnboundedThreshold;
    }

    #region Additional Component Menu Items

    /// <inheritdoc />
    protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
    {
        foreach ((string label, SectionPlane plane) in SectionPlaneOption.MenuChoices)
        {
            // Each choice is checked when it is the selected plane; picking one updates the stored
            // section.
            GH_DocumentObject.Menu_AppendItem(
                menu,
                label,
                (_, _) => _section.Select(this, plane),
                true,
                _section.IsSelected(plane)
            );
        }
    }

    /// <inheritdoc />
    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        // Section state is written before the base data, and Read must consume it in the same
        // order.
        _section.Write(writer);
        return base.Write(writer);
    }

    /// <inheritdoc />
    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        // Must mirror Write, reading the section before the base state.
        _section.Read(reader);
        return base.Read(reader);
    }

    #endregion

    /// <inheritdoc />
    public override Guid ComponentGuid => new("0B406733-F649-4A67-A2FB-9DD2BEA61E15");
}
