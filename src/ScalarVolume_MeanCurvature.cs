/*
 * The static import lets MeanCurvatureField be called without the Volume prefix. The solve reads
 * one volume, computes its mean-curvature field and outputs that field as a new VolumeGoo.
 */
using static Obsaria.Volume;

namespace Obsaria;

/// <summary>
/// Writes the mean curvature of a scalar volume's iso-surfaces into a new scalar volume.
/// </summary>
public class ScalarVolume_MeanCurvature : ObsariaComponent
{
  public ScalarVolume_MeanCurvature() : base(
    "Mean Curvature", "MeanCurv",
    "Per-voxel mean curvature of a scalar volume's iso-surfaces, as a scalar volume.",
    "Obsaria", "3. Scalar Volume")
  { }

  public override GH_Exposure Exposure => GH_Exposure.quarternary;

  protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
  {
    pManager.AddParameter(new VolumeParam(), "Scalar Volume", "S", "The input scalar volume.", GH_ParamAccess.item);
  }

  protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
  {
    pManager.AddParameter(new VolumeParam(), "Scalar Volume", "S",
      "Per-voxel mean curvature.", GH_ParamAccess.item);
  }

  protected override void SolveInstance(IGH_DataAccess DA)
  {
    Volume input = null!;
    // The solve returns early when the read fails or gives null, so MeanCurvatureField never
    // receives a null volume and the output stays empty.
    if (!DA.GetData(0, ref input) || input == null) return;

    Volume result = MeanCurvatureField(input);
    DA.SetData(0, new VolumeGoo(result));
  }

  public override Guid ComponentGuid => new("7A5E1D20-1018-4C3B-9E6A-2F1B4D8C1018");
}
