namespace Obsaria;

/// <summary>
/// Writes implicits and scalar volumes to one OpenVDB file, one grid each, for other software tools that read VDB
/// files. Each implicit is rasterised to a narrow-band level set, as Mesh From Implicit rasterises it before meshing.
///
/// The component writes nothing until Write is true. A Toggle at false leaves the file as it is, and a Toggle set
/// to true writes the file again whenever an input changes.
/// </summary>
public class ScalarVolume_ExportVdb : ObsariaComponent
{
  /// <summary>The grid name when the file holds one grid and the Names input names none.</summary>
  const string DefaultGridName = "volume";

  /// <summary>The file name Grasshopper offers for the file before anything is written.</summary>
  const string DefaultFileName = "volume";

  /// <summary>The extension the component adds to a file name that holds none.</summary>
  const string VdbExtension = ".vdb";

  public ScalarVolume_ExportVdb() : base(
    "Export VDB", "ExportVDB",
    "Writes implicits and scalar volumes to one OpenVDB file, one grid each, for other software tools that " +
    "read VDB files. Each implicit is rasterised to a narrow-band level set, as Mesh From Implicit " +
    "rasterises it before meshing.",
    "Obsaria", "3. Scalar Volume")
  {
  }

  public override GH_Exposure Exposure => GH_Exposure.senary;

  protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
  {
    pManager.AddParameter(new ImplicitGeometryParam(),
      "Implicit", "I",
      "Implicits to write, one grid each, rasterised with MinFeatureSize, BoundingBox, Smoothing and " +
      "Bandwidth.",
      GH_ParamAccess.list);
    pManager.AddParameter(new VolumeParam(),
      "Scalar Volume", "S",
      "Scalar volumes to write, one grid each, with their own voxel size and band, after the grids of the " +
      "implicits.",
      GH_ParamAccess.list);
    pManager.AddTextParameter("Names", "N",
      "Grid names, one for each implicit and volume, implicits first. If omitted, a single grid is named " +
      "volume, and several grids volume_0, volume_1 and onwards.",
      GH_ParamAccess.list);
    pManager.AddNumberParameter("MinFeatureSize", "MF",
      "Minimum feature size: the voxel size of the grid each implicit is rasterised to. Smaller resolves " +
      "finer detail, at a higher cost and in a larger file.",
      GH_ParamAccess.item, 1.0);
    pManager.AddBoxParameter("BoundingBox", "B",
      "Optional box that sets the region each implicit is rasterised over. If omitted, the region " +
      "encloses the surface of each implicit.",
      GH_ParamAccess.item);
    pManager.AddIntegerParameter("Smoothing", "SM",
      "Number of mean-curvature smoothing passes applied to each implicit before writing (0 = none). " +
      "Higher values round the surface and soften sharp creases, with slight shrinkage; strength per " +
      "pass scales with MinFeatureSize.",
      GH_ParamAccess.item, 0);
    pManager.AddNumberParameter("Bandwidth", "BW",
      "Narrow-band half-width in voxels: how thick a shell of distance values wraps the surface. Raise it " +
      "for large offsets, dilation, or heavy smoothing, which need band to grow into. Default 3. Applies to " +
      "the implicits. Beyond the band the file holds plus or minus the band width, so raise it when the " +
      "software that reads the file needs distances further from the surface.",
      GH_ParamAccess.item, 3.0);
    pManager.AddNumberParameter("Scale", "SC",
      "Factor applied to every length in the file: voxel positions and distance values. 0.001 writes a " +
      "model drawn in millimetres in metres.",
      GH_ParamAccess.item, 1.0);
    pManager.AddTextParameter("Folder", "F",
      "Full path of the folder to write the file in, such as C:\\Models. The folder must exist.",
      GH_ParamAccess.item);
    pManager.AddTextParameter("File Name", "FN",
      "Name of the file. The component adds .vdb to the name, and keeps a name that ends in .vdb as it is. A " +
      "file of that name in the folder is replaced.",
      GH_ParamAccess.item, DefaultFileName);
    pManager.AddBooleanParameter("Write", "W",
      "Writes the file when true. A Button writes the file once for each click; a Toggle set to true writes " +
      "the file again whenever an input changes.",
      GH_ParamAccess.item, false);

    pManager[0].Optional = true;
    pManager[1].Optional = true;
    pManager[2].Optional = true;
    pManager[4].Optional = true;
  }

  protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
  {
    pManager.AddTextParameter("Names", "N",
      "Names of the grids in the file, one for each implicit and volume, implicits first. Empty until the " +
      "file is written.",
      GH_ParamAccess.list);
  }

  protected override void SolveInstance(IGH_DataAccess DA)
  {
    bool write = false;
    DA.GetData(10, ref write);
    // Checked first, so with Write off no inputs are read and no file is touched.
    if (!write)
    {
      AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Set Write to true to write the file.");
      return;
    }

    var implicitGoos = new List<ImplicitGeometryGoo>();
    var volumeGoos = new List<VolumeGoo>();
    var names = new List<string>();
    DA.GetDataList(0, implicitGoos);
    DA.GetDataList(1, volumeGoos);
    DA.GetDataList(2, names);

    // An empty item would shift the names against the grids, so it is reported instead of written.
    if (implicitGoos.Any(goo => goo?.Value == null) || volumeGoos.Any(goo => goo?.Value == null))
    {
      AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
        "An Implicit or Scalar Volume item is empty. Remove the empty items, so that each name matches its " +
        "grid.");
      return;
    }

    int gridCount = implicitGoos.Count + volumeGoos.Count;
    if (gridCount == 0)
    {
      AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Connect an implicit or a scalar volume to write.");
      return;
    }

    // Names are validated before any rasterising, so a bad name list costs no voxel work.
    string[]? gridNames = GridNames(names, gridCount, out string? notUsedNames);
    if (gridNames is null)
    {
      AddRuntimeMessage(GH_RuntimeMessageLevel.Error, notUsedNames!);
      return;
    }

    double minFeatureSize = 1.0;
    DA.GetData(3, ref minFeatureSize);
    // Only the lower bound is checked; NaN passes this test.
    if (minFeatureSize <= 0)
    {
      AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Min feature size must be > 0.");
      return;
    }

    int smoothingSteps = 0;
    DA.GetData(5, ref smoothingSteps);
    // A negative count is clamped with a warning rather than stopping the write.
    if (smoothingSteps < 0)
    {
      AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
        $"Smoothing passes must be >= 0; clamping {smoothingSteps} to 0.");
      smoothingSteps = 0;
    }

    double bandwidth = 3.0;
    // Bandwidth is not checked here; it reaches ToVolume as given.
    DA.GetData(6, ref bandwidth);

    double scale = 1.0;
    DA.GetData(7, ref scale);
    if (!(scale > 0) || double.IsInfinity(scale))
    {
      AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Scale must be a positive number.");
      return;
    }

    string? folder = null;
    DA.GetData(8, ref folder);
    string? folderPath = PathInput.FullFolderPath(folder, out string? notUsedFolder);
    if (folderPath == null)
    {
      AddRuntimeMessage(GH_RuntimeMessageLevel.Error, notUsedFolder!);
      return;
    }

    string fileName = DefaultFileName;
    DA.GetData(9, ref fileName);
    string? vdbFileName = VdbFileName(fileName, out string? notUsedFileName);
    if (vdbFileName == null)
    {
      AddRuntimeMessage(GH_RuntimeMessageLevel.Error, notUsedFileName!);
      return;
    }

    // Checked after the name checks, so an unusable name is reported before a missing folder.
    if (!Directory.Exists(folderPath))
    {
      AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"The folder {folderPath} does not exist.");
      return;
    }
    string filePath = Path.Combine(folderPath, vdbFileName);

    Box bbox = Box.Unset;
    bool useBbox =
      DA.GetData(4, ref bbox) &&
      BoxInput.IsUsable(bbox);
    // The warning is raised only when something is connected; an empty input silently uses each
    // implicit's own region.
    if (!useBbox && Params.Input[4].SourceCount > 0)
    {
      AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
        "Bounding Box input is null, invalid, or degenerate (linear/planar). Each implicit is rasterised " +
        "over a region that encloses its surface.");
    }
    Region? background = useBbox ? bbox.BoundingBox.ToRegion() : null;

    var implicitVolumes = new List<Volume>();
    try
    {
      foreach (var goo in implicitGoos)
      {
        // With one shared box, every implicit grid covers the same region; otherwise each implicit
        // encloses only its own surface.
        Region region = background ?? goo.Value.EnclosingRegion();
        implicitVolumes.Add(goo.Value.ToVolume(in region, (float)minFeatureSize, smoothingSteps, (float)bandwidth));
      }

      // The volumes the file takes, in the order of the Names input: implicits first, then scalar volumes.
      var gridVolumes =
        implicitVolumes.Concat(volumeGoos.Select(goo => goo.Value)).ToList();
      if (!Volume.TryWriteVdbFile(gridVolumes, gridNames, filePath, (float)scale, out string reason))
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Writing {filePath} failed: {reason}.");
        return;
      }
    }
    finally
    {
      // Only the rasterised implicit volumes are disposed; the scalar volumes belong to upstream
      // components and stay alive.
      foreach (var implicitVolume in implicitVolumes)
        implicitVolume.Dispose();
    }

    // Set only after a successful write, so the output stays empty on any failure.
    DA.SetDataList(0, gridNames);
  }

  /// <summary>
  /// Returns the names to write the grids under: the Names input when it gives one name per grid, or generated
  /// names when it gives none. Otherwise returns `null` along with a reason.
  /// </summary>
  internal static string[]? GridNames(IReadOnlyList<string> given, int gridCount, out string? error)
  {
    error = null;

    // No names are given: one grid takes the default name, and several unnamed grids are numbered in order,
    // since grid names must differ.
    if (given.Count == 0)
      return gridCount == 1
        ? [DefaultGridName]
        : [.. Enumerable.Range(0, gridCount).Select(i => $"{DefaultGridName}_{i}")];

    if (given.Count != gridCount)
    {
      error = $"The number of names, {given.Count}, differs from the number of grids, {gridCount}. " +
        "Give one name for each implicit and volume, or none.";
      return null;
    }
    if (given.Any(string.IsNullOrWhiteSpace))
    {
      error = "A grid name is empty.";
      return null;
    }

    // Names are compared ordinally, so Part and part count as different names.
    string? duplicate = given
      .GroupBy(name => name, StringComparer.Ordinal)
      .FirstOrDefault(group => group.Count() > 1)?.Key;
    if (duplicate != null)
    {
      error = $"The grid name {duplicate} appears more than once. Each grid needs a name of its own.";
      return null;
    }

    return [.. given];
  }

  /// <summary>
  /// Returns the name to write the file under: what the File Name input names, with the .vdb extension added when it
  /// holds none, or `null` along with a reason. A name that already ends in the extension, in upper case too, is
  /// returned unchanged.
  /// </summary>
  internal static string? VdbFileName(string? given, out string? error)
  {
    error = null;
    // Surrounding spaces are trimmed before any check, so a name of blanks is empty.
    string name = given?.Trim() ?? "";

    if (string.IsNullOrEmpty(name))
    {
      error = "File Name is empty.";
      return null;
    }

    // A name that is nothing but the extension holds no file name.
    if (string.Equals(name, VdbExtension, StringComparison.OrdinalIgnoreCase))
    {
      error = $"The file name {name} holds no name before {VdbExtension}.";
      return null;
    }
    if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
    {
      error = $"The file name {name} holds a character that Windows does not allow in a file name, such as " +
        @"\ / : * ? < > or |.";
      return null;
    }

    // For example, part becomes part.vdb, while Part.VDB is kept as it is.
    return name.EndsWith(VdbExtension, StringComparison.OrdinalIgnoreCase) ? name : name + VdbExtension;
  }

  public override Guid ComponentGuid => new("5D181A41-AE55-448C-9333-0F022BDA3D8B");
}
