namespace Obsaria;

/// <summary>
/// Reads the grids of an OpenVDB file as scalar volumes, with the voxel size and the position that the file holds.
/// Every length is multiplied by the Scale input.
///
/// Grids that give no volume, such as one of vectors, are skipped. The component reads the rest and names each
/// skipped grid in a remark.
/// </summary>
public class ScalarVolume_CreateFromFile : ObsariaComponent
{
  /// <summary>
  /// How long the file must stay unchanged before the component reads it again.
  /// </summary>
  static readonly TimeSpan WatchQuietPeriod = TimeSpan.FromSeconds(1);

  /// <summary>
  /// How long the component waits before it solves again after a watched file changed.
  /// </summary>
  const int ResolveDelayMilliseconds = 5;

  /// <summary>
  /// The watcher of the file currently watched, or null when Watch is off, the path is unusable, or
  /// its folder does not exist.
  /// </summary>
  FileChangeWatcher? _watcher;

  public ScalarVolume_CreateFromFile() : base(
    "Scalar Volume From File", "ScalarVolFromFile",
    "Reads the grids of an OpenVDB file as scalar volumes, with the voxel size and the position that the file " +
    "holds. A remark names each grid that gives no volume, such as a grid of vectors.",
    "Obsaria", "3. Scalar Volume")
  {
  }

  public override GH_Exposure Exposure => GH_Exposure.primary;

  protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
  {
    pManager.AddTextParameter("File Path", "F",
      "Full path of the .vdb file to read.",
      GH_ParamAccess.item);
    pManager.AddNumberParameter("Scale", "SC",
      "Factor applied to every length read from the file: voxel positions and sizes, and the distance " +
      "values of level sets. 1000 reads a file in metres into a model drawn in millimetres.",
      GH_ParamAccess.item, 1.0);
    pManager.AddBooleanParameter("Watch", "W",
      "Reads the file again after each change on disk while true: a save, a replacement or a deletion. The " +
      "component reads once the file has stayed unchanged for a second.",
      GH_ParamAccess.item, false);
  }

  protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
  {
    pManager.AddParameter(new VolumeParam(),
      "Scalar Volume", "S",
      "The scalar volumes that the grids of the file give, in the order the file holds the grids.",
      GH_ParamAccess.list);
    pManager.AddTextParameter("Names", "N",
      "The name of the grid of each scalar volume.",
      GH_ParamAccess.list);
  }

  protected override void SolveInstance(IGH_DataAccess DA)
  {
    string? path = null;
    DA.GetData(0, ref path);
    bool watch = false;
    DA.GetData(2, ref watch);

    string? fullPath = PathInput.FullFilePath(path, out string notUsablePath);
    // The watcher is set before the file checks below, so a file that does not exist yet is still
    // watched and read once it appears.
    WatchFile(watch ? fullPath : null);

    if (fullPath == null)
    {
      AddRuntimeMessage(GH_RuntimeMessageLevel.Error, notUsablePath!);
      return;
    }
    if (!File.Exists(fullPath))
    {
      AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"There is no file at {fullPath}.");
      return;
    }

    double scale = 1.0;
    DA.GetData(1, ref scale);
    // The negated comparison also rejects NaN, which fails every comparison; infinity is rejected
    // separately.
    if (!(scale > 0.0) || double.IsInfinity(scale))
    {
      AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Scale must be a positive number.");
      return;
    }

    // The scale is passed as a float, so a double beyond float range becomes infinity there.
    if (!Volume.TryReadVdbFile(fullPath, (float)scale, out List<Volume.VdbFileGrid> grids, out string reason))
    {
      AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Reading {fullPath} failed: {reason}.");
      return;
    }

    // Skipped grids only raise remarks; the rest are still read and output.
    foreach (Volume.VdbFileGrid grid in grids.Where(grid => grid.Volume == null))
      AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"The grid {grid.Name} gives no volume: {grid.Reason}.");

    var volumes = grids.Where(grid => grid.Volume != null).ToList();
    if (volumes.Count == 0)
      AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No grid of the file gives a scalar volume.");

    // Both outputs come from the same filtered list, so each name stays at the index of its
    // volume.
    DA.SetDataList(0, volumes.Select(grid => new VolumeGoo(grid.Volume!)));
    DA.SetDataList(1, volumes.Select(grid => grid.Name));
  }

  /// <summary>
  /// Keeps the running watcher when it has not failed and watches the same path, ignoring case, so
  /// a re-solve does not restart the quiet period.
  /// </summary>
  void WatchFile(string? fullPath)
  {
    if (_watcher is { Failed: false } && string.Equals(_watcher.FullPath, fullPath, StringComparison.OrdinalIgnoreCase))
      return;

    StopWatching();
    // A path of null here means Watch is off or the path is unusable, and watching stops.
    if (fullPath == null || !Directory.Exists(Path.GetDirectoryName(fullPath)))
      return;

    _watcher = new FileChangeWatcher(fullPath, WatchQuietPeriod, watcher =>
      RhinoApp.InvokeOnUiThread(new Action(() => OnFileChanged(watcher))));
  }

  void StopWatching()
  {
    _watcher?.Dispose();
    _watcher = null;
  }

  void OnFileChanged(FileChangeWatcher watcher)
  {
    // A file changed after the Watch input switched off, or after the component left the document.
    if (!ReferenceEquals(watcher, _watcher))
      return;

    if (OnPingDocument() is { } document)
      document.ScheduleSolution(ResolveDelayMilliseconds, _ => ExpireSolution(false));
  }

  public override void RemovedFromDocument(GH_Document document)
  {
    StopWatching();
    base.RemovedFromDocument(document);
  }

  public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
  {
    // An unloaded document keeps the component, so the watcher is stopped here as well as on
    // removal.
    if (context == GH_DocumentContext.Unloaded)
      StopWatching();

    base.DocumentContextChanged(document, context);
  }

  public override Guid ComponentGuid => new("0DDD0305-D897-4388-B9CE-EFA25579F50A");
}
