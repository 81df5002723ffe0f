/*
 * Reads a scalar volume and a target voxel size, clamps the size to a small positive floor and
 * outputs Volume.Resample's result; a missing volume ends the solve with a warning.
 */
using System;
using Grasshopper.Kernel;

namespace Obsaria;

/// <summary>
///     Resamples a scalar volume onto a new uniform voxel size (level sets are renormalised).
/// </summary>
public class ScalarVolume_Resample : ObsariaComponent
{
    /// <inheritdoc />
    public ScalarVolume_Resample()
        : base(
            "Resample",
            "Resample",
            "Resamples a scalar volume onto a new uniform voxel size (level sets are renormalised).",
            "Obsaria",
            "3. Scalar Volume"
        ) { }

    /// <inheritdoc />
    public override GH_Exposure Exposure => GH_Exposure.quarternary;

    /// <inheritdoc />
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddParameter(
            new VolumeParam(),
            "Scalar Volume",
            "S",
            "The scalar volume to resample.",
            GH_ParamAccess.item
        );
        pManager.AddNumberParameter(
            "Voxel Size",
            "VS",
            "Target voxel size.",
            GH_ParamAccess.item,
            1.0
        );
    }

    /// <inheritdoc />
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(
            new VolumeParam(),
            "Scalar Volume",
            "S",
            "The resampled scalar volume.",
            GH_ParamAccess.item
        );
    }

    /// <inheritdoc />
    protected override void SolveInstance(IGH_DataAccess DA)
    {
        Volume? a = null;
        // Both a failed read and a null value take this branch, so Resample is never given null.
        if (!DA.GetData(0, ref a) || a == null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Missing or invalid input.");
            return;
        }

        double voxelSize = 1.0;
        // The read's success flag is ignored; if the read fails, the initial 1.0, which equals the
        // input's default, is used.
        DA.GetData(1, ref voxelSize);
        // Zero or negative sizes become 1e-6, so an input of -2 resamples at 1e-6 instead of
        // reaching Volume.Resample as a non-positive size.
        voxelSize = Math.Max(voxelSize, 1e-6);

        // The requested size is narrowed to float for the resample call.
        DA.SetData(0, new VolumeGoo(Volume.Resample(a, (float)voxelSize)));
    }

    /// <inheritdoc />
    public override Guid ComponentGuid => new("7A5E1D20-1012-4C3B-9E6A-2F1B4D8C1012");
}
