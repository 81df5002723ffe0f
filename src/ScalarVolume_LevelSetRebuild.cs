/*
 * Rebuilds the level set of a volume with a chosen narrow-band half-width and outputs the rebuilt
 * volume in a new wrapper.
 */
namespace Obsaria;

public class ScalarVolume_LevelSetRebuild : VolumeSISOComponent
{
  public ScalarVolume_LevelSetRebuild() : base("Level Set Rebuild", "LevelSetRebuild",
    "Rebuilds the volume's level set to a narrowband representation, reducing memory and improving downstream operations.",
    "3. Scalar Volume", ComponentType.ScalarVolume, "Rbd")
  {
  }

  protected override void RegisterExtraInputParams(GH_Component.GH_InputParamManager pManager)
  {
    pManager.AddNumberParameter("Bandwidth", "BW",
      "Narrow-band half-width in voxels: how thick a shell of distance values wraps the surface. Raise it for " +
      "large offsets, dilation, or heavy smoothing, which need band to grow into. Default 3.",
      GH_ParamAccess.item, 3.0);
  }

  protected override void SolveInstance(IGH_DataAccess DA)
  {
    VolumeGoo volume_goo = null!;
    // bounds_size holds the Bandwidth input, in voxels. Its 3.0 matches the parameter default and
    // is replaced whenever the input is read.
    double bounds_size = 3.0;

    if (!DA.GetData(0, ref volume_goo)) return;
    if (!DA.GetData(1, ref bounds_size)) return;

    // The volume is read as its VolumeGoo wrapper and unwrapped through Value. The bandwidth is
    // narrowed to float.
    Volume volume = Volume.RebuildLevelSet(volume_goo.Value, (float)bounds_size);
    DA.SetData(0, new VolumeGoo(volume));
  }

  public override Guid ComponentGuid => new("B7EE149C-9321-4C1D-B99D-8924497C73D5");
}
