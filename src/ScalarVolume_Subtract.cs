using System;
using Grasshopper.Kernel;

namespace Obsaria;

/// <summary>
///     Subtracts a scalar volume or constant (A - B) from a scalar volume.
/// </summary>
public class ScalarVolume_Subtract : VolumeBinaryMathComponent
{
    /// <inheritdoc />
    public ScalarVolume_Subtract()
        : base(
            "Subtract",
            "Subtract",
            "Subtracts a scalar volume or constant from a scalar volume (A - B, per voxel)."
        ) { }

    /// <inheritdoc />
    protected override Volume CombineVolumes(Volume a, Volume b) => Volume.Subtract(a, b, false);

    /// <inheritdoc />
    protected override Volume CombineConstant(Volume a, float constant) =>
        Volume.SubtractConstant(a, constant, false);

    /// <inheritdoc />
    public override Guid ComponentGuid => new("7A5E1D20-1009-4C3B-9E6A-2F1B4D8C1009");
}
