using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using WinForms = System.Windows.Forms;


namespace Obsaria
{
    /// <summary>
    /// Opens and drives a separate GPU viewer window for the first connected Field. It has no
    /// outputs and draws nothing in the Rhino viewport.
    /// </summary>
    public class Field_PreviewField3D : ObsariaComponent
    {
        /// <summary>
        /// One viewer window per component instance, keyed by InstanceGuid. Static, so it is shared
        /// by every instance in the process; entries leave on window close, removal from the
        /// document, or document close/lock.
        /// </summary>
        private static readonly Dictionary<Guid, ObsariaViewerGpuWindow> Windows =
            new Dictionary<Guid, ObsariaViewerGpuWindow>();

        // The tightened viewer bounds for the field the window is
        // currently showing. Reused verbatim whenever a re-evaluation
        // produces an equal (auto-computed) loose box, so a trivial
        // solution expiry does not restart the tightening pass.
        private Rhino.Geometry.BoundingBox? _tightenSource;
        private Rhino.Geometry.BoundingBox _tightenResult;

        // Bumped on every solution instance. A background tightening
        // pass captures the value it started with and only applies its
        // result if no newer solution has arrived since — keeps slider
        // drags from piling up expensive passes.
        private int _tightenGeneration;

        // One lock for every thread that evaluates a Field off the UI
        // thread, so background tightening passes never overlap.
        private static readonly object TightenEvalGate = new object();

        // Debounce for the auto-close tightening. Tightening is
        // deliberately deferred until upstream edits have gone quiet
        // for SettleDelayMs.
        private WinForms.Timer _settleTimer;
        private bool _settleTighten;
        private const int SettleDelayMs = 250;


        /// <summary>
        /// False because the window does its own drawing, so there is nothing to show in the Rhino
        /// viewport.
        /// </summary>
        public override bool IsPreviewCapable => false;

        public Field_PreviewField3D()
          : base("Preview Field 3D", "PreviewField3D",
              "Open a GPU-accelerated live preview window that renders the input Field.",
              "Obsaria", "2. Implicit")
        { }

        public override GH_Exposure Exposure => GH_Exposure.quinary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {

            pManager.AddParameter(new FieldParam(),
                "Field", "F",
                "Field to render on GPU.  Updates whenever upstream geometry changes.",
                GH_ParamAccess.item);


            // Optional override for the scene bounding box.  When set
            // it frames the camera on THIS box instead of the edges of
            // the input field, and also bounds the SDF ray Z-range to
            // the box's Z extent.  With nothing wired in, the window
            // remains as before — frame and bound by the input field's
            // edges.  The internal box type is a struct, so we wire it
            // as "Optional Box" in GH and treat an unset box (default
            // value when nothing connected) as "not provided".
            int sceneBoundsIdx = pManager.AddBoxParameter(
                "Scene Bounds", "B",
                "Optional world-space bounding box that defines the framing region and ray Z-extent. " +
                "Leave empty to auto-frame from Implicit Bounding Boxes.",
                GH_ParamAccess.item);
            pManager[sceneBoundsIdx].Optional = true;

            // Optional Build Direction: the additive-manufacturing "up"
            // for the Overhang display mode. Defaults to world +Z so a
            // model built along Z needs nothing extra wired in.
            int buildDirIdx = pManager.AddVectorParameter(
                "Build Direction", "D",
                "Build / print direction for the Overhang display mode — the additive\n" +
                "manufacturing \"up\" axis the part is printed along. The viewer's\n" +
                "Overhang slider sets the self-supporting angle, measured from the\n" +
                "build plate: a downward-facing surface whose slope above the build\n" +
                "plate is less than that angle is painted as needing support. At 0°\n" +
                "nothing is painted, and at 90° every downward-facing surface is.\n" +
                "Default is world +Z.",
                GH_ParamAccess.item, Vector3d.ZAxis);
            pManager[buildDirIdx].Optional = true;

            // Ground grid: the flat checkerboard + axis-coloured lines
            // under the scene. The cell size is this parameter; leave it
            // unconnected (or pass 0) and the viewer keeps picking a
            // round size from the scene bounds, as before.
            int gridSizeIdx = pManager.AddNumberParameter(
                "Grid Size", "G",
                "Size of a cell of the grid drawn on the ground under the scene, in the " +
                "Rhino document's units. Leave empty to pick a round size from the scene " +
                "bounds; 0 hides the grid lines.",
                GH_ParamAccess.item);
            pManager[gridSizeIdx].Optional = true;

            // Theme.
            int darkModeIdx = pManager.AddBooleanParameter(
                "Dark Mode", "DM",
                "Draw the preview on the dark theme when True, and on the " +
                "light theme when False. Default is False.",
                GH_ParamAccess.item, false);
            pManager[darkModeIdx].Optional = true;
        }

        // No outputs — the preview happens inside its own window.
        // Rhino doesn't need to draw anything on the viewport canvas
        // since the window has its own viewport.
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        { }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Runs once per solution; upstream fields beyond the first
            // are not previewed.
            if (DA.Iteration > 0) {
                if (DA.Iteration == 1) {
                    AddRuntimeMessage(
                        GH_RuntimeMessageLevel.Remark,
                        "Several fields are connected; only the first is previewed.");
                }
                return;
            }

            // Pull the field.  GH may pass us null if upstream errored
            // — leave the preview as is rather than crashing the solve.
            FieldGoo goo = null;
            // A null goo and a goo with a null Value are handled the same as no data. The open
            // window is cleared with IntPtr.Zero but stays open.
            if (!DA.GetData(0, ref goo) || goo == null || goo.Value == null)
            {
                // No valid input — clear the window's field so we
                // don't keep drawing stale geometry while the user
                // is in the middle of disconnecting upstream.
                if (Windows.TryGetValue(InstanceGuid, out var emptyWin) && !emptyWin.IsDisposed)
                    emptyWin.SetField(IntPtr.Zero);
                return;
            }
            Field field = goo.Value;

            // A Field without a native handle cannot be passed to the viewer. The window is left
            // as it is and no window is created.
            if (field.RegistryHandle == IntPtr.Zero) {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Warning,
                    "Input Field has no native handle — cannot render.");
                return;
            }

            // Creates and shows the window on the first valid solve, so a component with no valid
            // field never opens one.
            ObsariaViewerGpuWindow win = EnsureWindow();

            // Surface a real background-init failure on the component
            // instead of leaving the window silently black.
            if (win.StartState == ObsariaViewerGpuStart.Failed) {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error, win.StartError!);
                return;
            }
            // Software (WARP) fallback: the window is drawing, just far
            // slower. Tell the user so the slowdown is explicable.
            if (win.StartState == ObsariaViewerGpuStart.Software) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "The 3D Preview is drawing in software, far more slowly, because " +
                    "no graphics card with DirectX 12 or Vulkan support was found. " +
                    "Update the graphics driver and restart Rhino. The supported " +
                    "graphics cards are listed under Requirements at docs.example.");
            }

            // Cancel any in-flight background tightening pass and
            // re-check the auto-tighten trigger for this solution.
            Interlocked.Increment(ref _tightenGeneration);

            Vector3d buildDirection = Vector3d.ZAxis;
            // GetData leaves buildDirection untouched when nothing is wired, so world +Z is the
            // default. The vector is sent unchecked, so a zero vector reaches the window as is.
            DA.GetData(2, ref buildDirection);
            win.SetBuildDirection(buildDirection);

            // Grid Size: an explicit cell size, or unset/0 to let the
            // viewer pick a round size from the scene bounds.
            double gridSize = 0.0;
            double? gridSizeParam = null;
            if (DA.GetData(3, ref gridSize))
            {
                // Negative, NaN and infinite values fall back to null, meaning an auto-picked
                // size. An explicit 0 is kept, which hides the grid lines.
                if (double.IsFinite(gridSize) && gridSize >= 0.0) gridSizeParam = gridSize;
                else AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Grid Size must be 0 or more; the viewer picks a size from the scene bounds.");
            }
            // Applied BEFORE the Scene Bounds block below: the first frame
            // framing of a new window locks and repositions the camera from
            // the bounds then in effect, so the grid size must be known by
            // then rather than applied on a later solve.
            win.SetGridSize(gridSizeParam);

            bool darkMode = false;
            DA.GetData(4, ref darkMode);
            win.SetDarkTheme(darkMode);

            // Thickness-map color bar + hover readout: whole-number spans in
            // the Rhino document's model units.
            win.SetThicknessUnit(UnitAbbrev(RhinoDoc.ActiveDoc?.ModelUnitSystem ?? UnitSystem.None));

            Rhino.Geometry.Box sceneBox = Rhino.Geometry.Box.Unset;
            // Read before any framing call, so the whole of this solve sees the same "first frame"
            // state.
            bool firstInitialFrame = !win.HasFramedInitial;
            // A Box wired in but rejected by BoxInput.IsUsable is treated as no override at all.
            if (DA.GetData(1, ref sceneBox) && BoxInput.IsUsable(sceneBox))
            {
                // Live override: sets the scene and crop bounds, and frames
                // the camera on it on the first frame.
                var bb = sceneBox.BoundingBox;
                win.SetSceneBounds(bb);
                win.SetCropBox(bb);
                if (firstInitialFrame) win.FrameAndLock(bb);
            }
            else
            {
                // No override → no crop box; frame to the source field
                // bounds when they are available.
                win.SetCropBox(null);
                if (goo.SourceBounds is { IsValid: true } sb) {
                    var loose = sb;
                    if (firstInitialFrame) {
                        // First solve: frame on a tightened footprint so
                        // the initial view matches the settled model.
                        var tightened = FieldBoundsEstimator.EnclosingTightBounds(field, loose);
                        CacheAndApplyTighten(win, loose, tightened);
                        win.FrameAndLock(tightened);
                    } else if (_settleTighten) {
                        _settleTighten = false;
                        // Settled: reuse the cached tightening while the
                        // loose box is unchanged; otherwise show the loose
                        // box and tighten it in the background.
                        if (_tightenSource is { } reTighten &&
                            BoxesApproximatelyEqual(reTighten, loose))
                        {
                            win.SetSceneBounds(_tightenResult);
                        }
                        else
                        {
                            win.SetSceneBounds(loose);
                            StartBackgroundTighten(win, field, loose);
                        }
                    } else {
                        // Mid-drag: show the loose box and tighten once
                        // upstream has gone quiet for the settle window.
                        win.SetSceneBounds(loose);
                        ArmSettleTighten();
                    }
                } else {
                    // With no usable source bounds, the cache is dropped so a later loose box
                    // cannot match stale results.
                    _tightenSource = null;
                    _settleTighten = false;
                    win.SetSceneBounds(null);
                }
            }

            // Sent last, after bounds, grid and theme have been set for this solve.
            win.SetField(field.RegistryHandle);
        }

        // Tightened viewer bounds are reused while the loose box is
        // unchanged up to a small tolerance.
        private static bool BoxesApproximatelyEqual(Rhino.Geometry.BoundingBox a, Rhino.Geometry.BoundingBox b)
        {
            // A thousandth of the box diagonal, capped at 0.5, plus a
            // tiny margin.
            var epsilon = Math.Min(0.001 * a.Diagonal.Length, 0.5) + 1e-9;
            return a.Min.DistanceTo(b.Min) <= epsilon
                && a.Max.DistanceTo(b.Max) <= epsilon;
        }

        // Caches a tightening result against the loose box it came from
        // and applies it.
        private void CacheAndApplyTighten(ObsariaViewerGpuWindow window, Rhino.Geometry.BoundingBox loose,
                                          Rhino.Geometry.BoundingBox tight)
        {
            _tightenResult = tight;
            _tightenSource = loose;
            window.SetSceneBounds(tight);
        }

        // Tightens a loose scene box off the UI thread on a copy of the
        // field, under TightenEvalGate. The pass is cancelled
        // cooperatively via the generation counter, and its result is
        // applied via RhinoApp.InvokeOnUiThread only if the UI thread
        // saw no newer solution in the meantime.
        private void StartBackgroundTighten(ObsariaViewerGpuWindow window, Field field,
                                            Rhino.Geometry.BoundingBox loose)
        {
            // This pass takes the new generation value as its own. Any later solve or later pass
            // increments the counter again, which invalidates it.
            int generation = Interlocked.Increment(ref _tightenGeneration);

            Field fieldCopy;
            try {
                // Copies the field so the background thread never reads the Field that upstream
                // components may replace or dispose.
                fieldCopy = new Field(field);
            } catch {
                return; // snapshot failed — keep loose bounds
            }

            System.Threading.Tasks.Task.Run(() => {
                Rhino.Geometry.BoundingBox tight = loose;
                try {
                    lock (TightenEvalGate) {
                        // Checked inside the gate, so a pass that was queued behind an older pass
                        // skips its costly evaluation once it is out of date.
                        if (Volatile.Read(ref _tightenGeneration) != generation) return;
                        tight = FieldBoundsEstimator.EnclosingTightBounds(fieldCopy, loose);
                    }
                } catch {
                    return;
                } finally {
                    // Always releases the copy, including on early return and on exception.
                    fieldCopy.Dispose();
                }

                RhinoApp.InvokeOnUiThread(() => {
                    // Read on the UI thread, where every solve increments the counter. A newer
                    // solve discards this result.
                    if (generation != _tightenGeneration) return;
                    if (window.IsDisposed) return;
                    CacheAndApplyTighten(window, loose, tight);
                });
            });
        }

        // Defer the auto-close tightening until solution cascades have
        // settled: the pass fires only once upstream has gone quiet for
        // SettleDelayMs, collapsing every drag frame into a single pass.
        private void ArmSettleTighten()
        {
            if (_settleTimer == null) {
                _settleTimer = new WinForms.Timer { Interval = SettleDelayMs };
                _settleTimer.Tick += OnSettleTick;
            }
            // Calling Stop then Start restarts the countdown, so every drag frame pushes the tick
            // out by another SettleDelayMs.
            _settleTimer.Stop();
            _settleTimer.Start();
        }

        private void OnSettleTick(object sender, EventArgs e)
        {
            _settleTimer.Stop();
            _settleTighten = true;
            // Re-solves with _settleTighten set, so the settled branch in SolveInstance does the
            // tightening.
            ExpireSolution(true);
        }

        private void DisposeSettleTimer()
        {
            if (_settleTimer != null) {
                _settleTimer.Stop();
                _settleTimer.Tick -= OnSettleTick;
                _settleTimer.Dispose();
                _settleTimer = null;
            }
            _settleTighten = false;
        }


        // Whole-number span label for the thickness color bar from the Rhino
        // document's model unit system; empty for unitless/unknown documents,
        // which keeps the bare ratio-derived numerals.
        private static string UnitAbbrev(UnitSystem u) => u switch {
            UnitSystem.Microns      => "µm",
            UnitSystem.Millimeters  => "mm",
            UnitSystem.Centimeters  => "cm",
            UnitSystem.Meters       => "m",
            UnitSystem.Inches       => "in",
            UnitSystem.Feet         => "ft",
            _                        => "",
        };

        private ObsariaViewerGpuWindow EnsureWindow()
        {
            // A window that was closed and disposed is replaced with a new one on the next solve.
            if (Windows.TryGetValue(InstanceGuid, out var existing) && !existing.IsDisposed)
                return existing;

            var window = new ObsariaViewerGpuWindow {
                // Per-Field window title — nickname of this component
                // instance so two Field_PreviewField3D instances each get
                // their own viewer instead of fighting over one window.
                Title = "Morphé GPU Viewer — " +
                        (NickName ?? "Live")
            };

            // Once background init settles, re-solve on a failed or
            // software start so the component shows the matching message.
            window.StartSettled += (_, _) => {
                if (window.StartState == ObsariaViewerGpuStart.Failed
                    || window.StartState == ObsariaViewerGpuStart.Software)
                    ExpireSolution(true);
            };

            window.Closed += (_, _) => {
                // Removes the entry when the user closes the window, so the next solve opens a
                // fresh one.
                Windows.Remove(InstanceGuid);
            };
            Windows[InstanceGuid] = window;
            window.Show();
            return window;
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // The timer is disposed first so a pending tick cannot call ExpireSolution on a
            // removed component.
            DisposeSettleTimer();
            if (Windows.TryGetValue(InstanceGuid, out var window)) {
                Windows.Remove(InstanceGuid);
                if (!window.IsDisposed) window.Close();
            }
            base.RemovedFromDocument(document);
        }

        // Force-close the preview window when the document context
        // changes this way, so the window does not outlive its document.
        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            // Only Close and Lock tear the window down. Other context changes leave it open.
            if (context == GH_DocumentContext.Close
                || context == GH_DocumentContext.Lock)
            {
                DisposeSettleTimer();
                if (Windows.TryGetValue(InstanceGuid, out var window))
                {
                    Windows.Remove(InstanceGuid);
                    if (!window.IsDisposed) window.Close();
                }
            }
            base.DocumentContextChanged(document, context);
        }

        public override Guid ComponentGuid =>
            new Guid("E9F2A1B7-3C5D-4E6F-8A9B-1D2E3F4A5B6C");
    }
}
