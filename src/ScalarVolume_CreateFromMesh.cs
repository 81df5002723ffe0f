/*
 * Turns one Rhino mesh into a scalar volume. The solve reads the mesh, the voxel size and the
 * bandwidth in that order, and stops without output if any of them is missing. An open mesh raises
 * a warning, but the volume is still built. The result is wrapped in a VolumeGoo for the single
 * output.
 */
using static Obsaria.Volume;

namespace Obsaria;

public class ScalarVolume_CreateFromMesh : ObsariaComponent
{
  public ScalarVolume_CreateFromMesh() : base("Scalar Volume From Mesh", "ScalarVolFromMesh", "Create a new volume from a mesh.", "Obsaria", "3. Scalar Volume")
  {

  }

  public override GH_Exposure Exposure => GH_Exposure.primary;

  protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
  {
    pManager.AddMeshParameter("Mesh", "M", "The input mesh.", GH_ParamAccess.item);
    pManager.AddNumberParameter("Voxel Size", "VS", "The voxel size.", GH_ParamAccess.item, 1);
    pManager.AddNumberParameter("Bandwidth", "BW",
      "Narrow-band half-width in voxels: how thick a shell of distance values wraps the surface. Raise it for " +
      "large offsets, dilation, or heavy smoothing, which need band to grow into. Default 3.",
      GH_ParamAccess.item, 3.0);
  }

  protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
  {
    pManager.AddParameter(new VolumeParam(), "Scalar Volume", "S", "The output volume.", GH_ParamAccess.item);
  }
  protected override void SolveInstance(IGH_DataAccess DA)
  {
    // Each GetData below returns false when its input gives no data, and the early return then
    // leaves the output empty for this solve. The defaults here are replaced whenever data is
    // read.
    Rhino.Geometry.Mesh mesh = null!;
    double voxelSize = 1;
    double bandwidth = 3;

    if (!DA.GetData(0, ref mesh)) return;
    if (!DA.GetData(1, ref voxelSize)) return;
    if (!DA.GetData(2, ref bandwidth)) return;

    // An open mesh only raises a warning, so whatever the constructor builds is still output.
    if (!mesh.IsClosed)
      AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input mesh is not closed; the resulting volume may be empty or degenerate.");

    // The voxel size and the bandwidth are narrowed from double to float here.
    Volume output = new Volume(mesh, (float)voxelSize, (float)bandwidth);
    DA.SetData(0, new VolumeGoo(output));
  }

  public override Guid ComponentGuid => new("59DB4641-1DF8-42D5-A26D-76AFE5D41DD9");
}
