using System;
using Grasshopper.Kernel;

namespace Obsaria;

/// <summary>
///     Multiplies two scalar volumes voxelwise, or a scalar volume by a constant.
/// </summary>
public class ScalarVolume_Multiply : VolumeBinaryMathComponent
{
    /// <inheritdoc />
    public ScalarVolume_Multiply()
        : base(
            "Multiply",
            "Multiply",
            "Multiplies two scalar volumes, or a scalar volume and a constant (per voxel)."
        ) { }

    /// <inheritdoc />
    protected override double DefaultConstant => 1.0;

    /// <inheritdoc />
    protected override Volume CombineVolumes(Volume a, Volume b) => Volume.Multiply(a, b);

    /// <inheritdoc />
    protected override Volume CombineConstant(Volume a, float constant) =>
        Volume.MultiplyConstant(a, constant);

    /// <inheritdoc />
    public override Guid ComponentGuid => new("7A5E1D20-100E-4C3B-9E6A-2F1B4D8C100E");
}
