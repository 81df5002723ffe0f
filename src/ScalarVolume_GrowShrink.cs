/*
 * Grows or shrinks a volume by a number of iterations. The direction comes from the mode that the
 * base component keeps from the right-click menu.
 */
namespace Obsaria;

public class ScalarVolume_GrowShrink : VolumeModalFilterComponent
{
  const string Dilate = "Dilate";
  const string Erode = "Erode";
  static readonly string[] Modes = [Dilate, Erode];

  public ScalarVolume_GrowShrink() : base("Grow / Shrink", "GrowShrink",
    "Grows or shrinks a volume. Choose Dilate or Erode from the right-click menu.",
    "3. Scalar Volume", Modes)
  {
  }

  protected override void RegisterExtraInputParams(GH_Component.GH_InputParamManager pManager)
  {
    pManager.AddIntegerParameter("Iterations", "I", "The number of iterations.", GH_ParamAccess.item, 1);
  }

  protected override void SolveInstance(IGH_DataAccess DA)
  {
    Volume volume = null!;
    int iterations = 1;
    if (!DA.GetData(0, ref volume)) return;
    if (!DA.GetData(1, ref iterations)) return;

    // Negative counts are clamped to 0 before the uint cast.
    uint it = (uint)Math.Max(0, iterations);
    Volume result;
    // Any mode other than Erode runs Volume.Dilate.
    if (ModeName == Erode)
      result = Volume.Erode(volume, it);
    else
      result = Volume.Dilate(volume, it);

    DA.SetData(0, new VolumeGoo(result));
  }

  public override Guid ComponentGuid => new("D3A9D6D4-5E8C-4A2F-B13C-9E4F60AC1B32");
}
