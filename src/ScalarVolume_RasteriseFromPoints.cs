/*
 * Turns a point list and radii into a scalar volume. Radii are matched to points, either by
 * broadcasting one value or by pairing one radius per point, and both lists are converted to
 * arrays. The Volume constructor then builds the grid from those arrays with the given voxel size
 * and narrow-band width. Any failed read or a mismatched radius count ends the solve with no
 * output.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry; // For Point3d

namespace Obsaria;

/// <summary>
///     Creates a volume from points and radii.
/// </summary>
public class ScalarVolume_RasteriseFromPoints : ObsariaComponent
{
    /// <inheritdoc />
    public ScalarVolume_RasteriseFromPoints()
        : base(
            "Scalar Volume From Points",
            "ScalarVolFromPoints",
            "Creates a volume from points and radii (a single radius applies to all points, or one per point).",
            "Obsaria",
            "3. Scalar Volume"
        ) { }

    /// <inheritdoc />
    public override GH_Exposure Exposure => GH_Exposure.primary;

    /// <inheritdoc />
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddPointParameter(
            "Points",
            "P",
            "Point locations",
            GH_ParamAccess.list
        );
        pManager.AddNumberParameter(
            "Radii",
            "R",
            "Point radii — a single value applies to all points, or one value per point.",
            GH_ParamAccess.list
        );
        pManager.AddNumberParameter(
            "Voxel Size",
            "VS",
            "The voxel size.",
            GH_ParamAccess.item,
            1.0
        );
        pManager.AddNumberParameter(
            "Bandwidth",
            "BW",
            "Narrow-band half-width in voxels: how thick a shell of distance values wraps the surface. Raise it for large offsets, dilation, or heavy smoothing, which need band to grow into. Default 3.",
            GH_ParamAccess.item,
            3.0
        );
    }

    /// <inheritdoc />
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(
            new VolumeParam(),
            "Scalar Volume",
            "S",
            "The output volume",
            GH_ParamAccess.item
        );
    }

    /// <inheritdoc />
    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // Get input data
        var points = new List<Point3d>();
        var radii = new List<double>();
        // voxelSize starts at 0, but its input has a default of 1.0, so a successful read replaces
        // it.
        double voxelSize = 0.0;
        double bandwidth = 3.0;

        // A failed list read stops the solve before any arrays are built.
        if (!DA.GetDataList(0, points))
        {
            return;
        }
        if (!DA.GetDataList(1, radii))
        {
            return;
        }
        if (!DA.GetData(2, ref voxelSize))
        {
            return;
        }
        if (!DA.GetData(3, ref bandwidth))
        {
            return;
        }

        // Non-uniform support: a single radius is broadcast to every point; otherwise
        // the radii must pair 1:1 with the points.
        bool splat = radii.Count == 1;
        // Example: three points with one radius broadcasts that radius to all three, while three
        // points with two radii is rejected; any count other than 1 or the point count fails. Zero
        // points with one radius passes, and the loop below then runs zero times.
        if (!splat && radii.Count != points.Count)
        {
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Error,
                "Supply either one radius (applied to all points) or one radius per point."
            );
            return;
        }

        var positions = new Vector3[points.Count];
        var rs = new float[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            positions[i] = new Vector3(points[i].X, points[i].Y, points[i].Z);
            // With splat set, radii[0] is used for every point; otherwise index i pairs each
            // radius with the point at the same position.
            rs[i] = (float)(splat ? radii[0] : radii[i]);
        }

        // Voxel size and bandwidth are narrowed to float. Bandwidth is given in voxels, so a
        // bandwidth of 3 at voxel size 0.5 is a half-width of 1.5 units.
        var volume = new Volume(positions, rs, (float)voxelSize, (float)bandwidth);

        // Set output data
        DA.SetData(0, new VolumeGoo(volume));
    }

    /// <inheritdoc />
    public override Guid ComponentGuid => new("7088E5A1-C9B0-4F12-BE8B-EFA885140460");
}
