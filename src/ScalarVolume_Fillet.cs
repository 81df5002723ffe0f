/*
 * Rounds the concave edges of a volume. The solve reads the volume and the iteration count,
 * resolves the optional mask inputs, and passes them all to Volume.Fillet, whose result becomes
 * the single output.
 */
namespace Obsaria;

public class ScalarVolume_Fillet : VolumeSISOComponent
{
  public ScalarVolume_Fillet() : base("Fillet", "Fillet",
    "Fills the concave edges of a volume with a rounded fillet. Convex edges, and faces away from the " +
    "concave edges, keep their position. The fillet radius is about 1.5 × the voxel size × the square " +
    "root of Iterations: at voxel size 0.1, 100 iterations give a radius of about 1.5 model units. The " +
    "same number of iterations at half the voxel size gives half the radius.", "3. Scalar Volume",
    ComponentType.ScalarVolume)
  {
  }

  protected override void RegisterExtraInputParams(GH_Component.GH_InputParamManager pManager)
  {
    pManager.AddIntegerParameter("Iterations", "I", "The number of iterations.", GH_ParamAccess.item, 1);
    RegisterMaskInputs(pManager);
  }

  protected override void SolveInstance(IGH_DataAccess DA)
  {
    Volume volume = null!;
    int iterations = 1;
    if (!DA.GetData(0, ref volume)) return;
    if (!DA.GetData(1, ref iterations)) return;

    // Resolve every mask input before running the iterations below.
    Volume? mask = ReadMaskInputs(DA, out var min, out var max, out var invert);

    // Negative counts are clamped before the cast to uint, so -5 gives 0 instead of wrapping to a
    // huge unsigned number. A count of 0 is passed to Volume.Fillet as it is.
    uint it = (uint)Math.Max(0, iterations);
    Volume result = Volume.Fillet(volume, it, mask, min, max, invert);
    DA.SetData(0, new VolumeGoo(result));
  }

  public override Guid ComponentGuid => new("9EC70AE3-E168-4A16-9ADB-21E18BCC0E41");
}
