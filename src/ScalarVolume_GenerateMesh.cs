/*
 * Turns a scalar volume into a Rhino mesh. The solve reads the volume, the isovalue, the
 * adaptivity and the relax flag, and stops without output when any of them is missing. It extracts
 * the surface at the isovalue through Volume.GenerateMesh and runs Utilities.CleanMesh on that
 * mesh object before setting it as the output.
 */
using Rhino.Geometry;

namespace Obsaria;

public class ScalarVolume_GenerateMesh : ObsariaComponent
{
  public ScalarVolume_GenerateMesh() : base("Mesh From Scalar Volume", "MeshFromScalarVol", "Meshes a volume at the given isovalue, with adaptivity and triangle relaxation settings.", "Obsaria", "3. Scalar Volume")
  {

  }

  public override GH_Exposure Exposure => GH_Exposure.senary;

  protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
  {
    pManager.AddParameter(new VolumeParam(), "Scalar Volume", "S", "The input scalar volume.", GH_ParamAccess.item);
    pManager.AddNumberParameter("Isovalue", "IS", "Isovalue.", GH_ParamAccess.item, 0);
    pManager.AddNumberParameter("Adaptivity", "AD", "Adaptivity.", GH_ParamAccess.item, 0);
    pManager.AddBooleanParameter("RelaxTriangle", "RT", "Relax disoriented triangles.", GH_ParamAccess.item, false);
  }

  protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
  {
    pManager.AddMeshParameter("Mesh", "M", "The output mesh.", GH_ParamAccess.item);
  }

  protected override void SolveInstance(IGH_DataAccess DA)
  {
    Volume volume = null!;
    double isovalue = 0;
    double adaptivity = 0;
    bool relaxTriangle = false;

    if (!DA.GetData(0, ref volume)) return;
    if (!DA.GetData(1, ref isovalue)) return;
    if (!DA.GetData(2, ref adaptivity)) return;
    if (!DA.GetData(3, ref relaxTriangle)) return;

    // The isovalue and the adaptivity are narrowed from double to float. The default isovalue of 0
    // picks the zero crossing of a signed-distance volume.
    Rhino.Geometry.Mesh mesh = volume.GenerateMesh((float)isovalue, (float)adaptivity, relaxTriangle);
    // The return value of CleanMesh is not taken, so the output is the same mesh object that was
    // passed in.
    Utilities.CleanMesh(mesh);

    DA.SetData(0, mesh);
  }

  public override Guid ComponentGuid => new("243E8FDD-FFF0-4ABC-AB0B-03D21DDED573");
}
