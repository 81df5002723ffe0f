using static Obsaria.Volume;

namespace Obsaria;

/// <summary>
/// Divides a scalar volume by another volume or a constant, voxel by voxel.
/// Voxels where the divisor is zero are set to 0.
/// </summary>
public class ScalarVolume_Divide : VolumeBinaryMathComponent
{
  public ScalarVolume_Divide() : base("Divide", "Divide",
    "Divides a scalar volume by another volume or a constant (A / B, per voxel; /0 → 0).")
  { }

  /// <summary>
  /// With no divisor input connected, dividing by 1 leaves the volume unchanged.
  /// </summary>
  protected override double DefaultConstant => 1.0;

  /// <summary>
  /// The false argument is passed on to the division.
  /// </summary>
  protected override Volume CombineVolumes(Volume a, Volume b) => Volume.Divide(a, b, false);
  protected override Volume CombineConstant(Volume a, float constant) => Volume.DivideConstant(a, constant, false);

  public override Guid ComponentGuid => new("7A5E1D20-100F-4C3B-9E6A-2F1B4D8C100F");
}
