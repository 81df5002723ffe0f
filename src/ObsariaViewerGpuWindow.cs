using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;

namespace Obsaria
{
  // Interactive viewer window that renders via the wgpu FFI instead of
  // Rhino's OpenGL pipeline.
  //
  // Layers (top-down):
  //   1. Eto.Forms.Form — OS window, title bar.
  //   2. Toolbar — Mode dropdown, projection, reset, quality slider, status.
  //   3. Eto.Forms.Drawable canvas — receives the BGRA8 buffer returned
  //      by the wgpu side and blits it to the OS graphics surface every
  //      frame tick. It sits in a PixelLayout together with the two
  //      Thickness range boxes.
  //   4. Eto UITimer at ~60 Hz — polls ObsariaViewerGpu_TryGetLatest with
  //      the canvas's current dimensions, and forwards mouse events to
  //      the native viewer state.
  //
  // Important C# side practices:
  //   * All P/Invoke calls go through ObsariaViewerGpuInterop.*.
  //   * Dispose the viewer handle on the window's Closed event so
  //     the native side drops its renderer cleanly.
  public class ObsariaViewerGpuWindow : Form
  {
    static readonly (ObsariaViewerGpuMode mode, string label)[] ModeOrder = new[]
    {
      (ObsariaViewerGpuMode.ThreeD_Shaded, "3D Shaded"),
      (ObsariaViewerGpuMode.Overhang, "Overhang"),
      (ObsariaViewerGpuMode.Thickness, "Thickness"),
      (ObsariaViewerGpuMode.Normals, "Normals"),
    };

    static readonly List<ObsariaViewerGpuWindow> _openWindows = new List<ObsariaViewerGpuWindow>();

    IntPtr _viewerHandle;
    ObsariaViewerGpuMode _mode;
    ObsariaViewerGpuProjection _projection;
    // Overhang view state: build direction (default +Z) and threshold.
    // The C# side pushes these into the viewer state every time they
    // change, since the FFI doesn't expose a getter.
    Vector3d _buildDir = new Vector3d(0, 0, 1);
    double _overhangAngle = 45.0;
    // True while the user is dragging the Overhang angle handle — set on
    // mouse-down over the handle, cleared on mouse-up.
    bool _draggingOverhangSlider;
    // Building-plate / grid cell size (model units), mirroring the
    // document's grid spacing so the empty viewer shows the same grid as a
    // normal model. null → the native side falls back to its fixed spacing.
    double? _gridSize;
    // The document unit abbreviation, shown with the Thickness legend.
    // Empty until a document is known.
    string _thicknessUnit = "";
    // Thickness range endpoints, in model units, as pushed to the viewer.
    double _thicknessMin;
    double _thicknessMax;
    // The two editable boxes on the Thickness legend.
    TextBox _thicknessMinBox;
    TextBox _thicknessMaxBox;
    // Set while we write the boxes ourselves, so those programmatic text
    // changes are not mistaken for the user editing.
    bool _suppressThicknessBoxEvents;
    bool _thicknessLegendErrorLogged;

    // Hosts the canvas and, on top of it, the two Thickness range boxes.
    PixelLayout _overlayHost;
    readonly Drawable _canvas;
    readonly Label _statusLabel;
    readonly UITimer _pollTimer;

    // Latest frame and its source buffer.
    Bitmap _bitmap;
    byte[] _scratch;
    uint _bufW;
    uint _bufH;
    ulong _lastEpoch;

    // While the user interacts, the viewer renders at this fraction of the
    // canvas resolution per side; full resolution returns after the idle delay.
    const float INTERACTIVE_SCALE = 0.25f;
    const double IDLE_DELAY_SECONDS = 0.2;
    bool _interacting;
    readonly UITimer _idleTimer;

    // What the user sees instead of a blank canvas while the viewer starts.
    const string OPENING_NOTICE = "Preparing the preview...";
    const string OPENING_STATUS = "Starting";
    const string FAILED_STATUS = "Not started";
    const string SOFTWARE_TITLE_SUFFIX = " (software renderer)";

    // The line a failed start reports after its reason.
    public const string GRAPHICS_REQUIREMENT =
      "The supported graphics cards are listed under Requirements at docs.viewer.example.";

    // What the notice says when the window opened but is drawing in software.
    public const string SOFTWARE_NOTICE =
      "The 3D Preview is drawing in software, far more slowly, because no graphics card " +
      "with DirectX 12 or Vulkan support was found. Update the graphics driver and restart " +
      "Rhino. The supported graphics cards are listed under Requirements at " +
      "docs.viewer.example.";

    static readonly Color LightBackgroundTop    = Color.FromArgb(250, 250, 250);
    static readonly Color LightBackgroundBottom = Color.FromArgb(232, 232, 232);
    static readonly Color DarkBackgroundTop     = Color.FromArgb(43, 46, 51);
    static readonly Color DarkBackgroundBottom  = Color.FromArgb(21, 23, 26);

    // Overlay ink for the origin dot, the unit text and the fallback track:
    // dark gray on the light theme, light gray on the dark one.
    Color OverlayInk => _theme == ViewerTheme.Light
      ? new Color(0.25f, 0.25f, 0.25f, 1f)
      : new Color(0.9f, 0.9f, 0.9f, 1f);

    static readonly Color LightControlOutline = Color.FromArgb(200, 200, 200);

    // Gizmo axis colours: X, Y, Z.
    static readonly Color[] AxisColors = new[]
    {
      new Color(1f, 0.46667f, 0.38431f, 1f),
      new Color(0.302f, 0.8157f, 0.5686f, 1f),
      new Color(0.4902f, 0.56471f, 0.92941f, 1f),
    };

    // Mirrors the viewer's theme enumeration.
    enum ViewerTheme : int { Light = 0, Dark = 1 }
    ViewerTheme _theme;

    // Three-axis section gizmo geometry. Origin anchored bottom-left of the
    // canvas at a fixed pixel offset from the corner; the gizmo is purely a
    // 2D widget.
    const float GIZMO_MARGIN = 100f;     // px from canvas corner
    const float GIZMO_AXIS_LEN = 66f;    // px from origin to a plane handle
    const float GIZMO_GAP = 9f;          // px between handle and outer marker
    const float GIZMO_HANDLE_R = 6f;     // px
    const float GIZMO_HANDLE_SLOP = 5f;  // px extra hit tolerance
    const float GIZMO_LETTER_R = 11f;    // px radius of the edge-flip circle
    // Edge-flip circle sits further out than the handle's full travel.
    const float GIZMO_CIRCLE_DIST = 86f; // px radius from origin for the outer circle

    // Viewer-local copy of the three world axes projected into view space,
    // 3×3 row-major (one row per world axis: screen x, screen y, depth).
    // Refreshed from the viewer on every new frame.
    readonly float[] _viewAxes = new float[]
    {
      1f, 0f, 0f,   // x
      0f, 1f, 0f,   // y
      0f, 0f, 1f,   // z
    };

    int _draggingAxis = -1;  // -1 = not dragging, 0/1/2 = axis index
    readonly float[] _clipT = new float[] { 1f, 1f, 1f };   // 0..1 normalized positions
    readonly bool[]  _clipInverted = new bool[] { false, false, false };
    bool _sectionEnabled;
    bool _gizmoErrorLogged;
    bool _overhangSliderErrorLogged;

    // Rhino-document scene bounds from the last SetSceneBounds call, so the
    // clip values can be rebased when the bounds change.
    BoundingBox? _lastSceneBounds;

    // Smallest change in a normalised clip value that counts as a rebase.
    const float CLIP_REBASE_EPSILON = 1e-6f;

    // Labels in each gizmo circle, drawn as bold Helvetica glyphs on a
    // transparent bitmap (GLYPH_*). The canvas-stroked letters remain the fallback.
    static readonly string[] LABELS = new[] { "X", "Y", "Z" };
    bool _labelDiagLogged;          // log the glyph→canvas fallback once per session
    Font _labelFont;                // cached sized Font for the glyph bitmaps

    const int GLYPH_PX = 22;           // glyph bitmap size (square)
    const float GLYPH_FONT_PT = 11.2f; // points
    const float LABEL_OFFSET_X = 0f;   // px right of circle centre
    const float LABEL_OFFSET_Y = 1f;   // px down from circle centre
    static readonly float LABEL_BOLD = 0.6f;     // px, hand-drawn outward-smear width

    static readonly Color OverhangAccent = Color.FromArgb(255, 90, 95);
    Font _readoutFont;              // cached sized Font for the ° readout and unit text
    // The slider is pure canvas drawing.
    const float OH_MARGIN = 22f;
    const float OH_TRACK_LEN = 122f;
    const float OH_BADGE_R = 12.8f;
    const float OH_BADGE_FONT_PT = 9f;
    const float OH_BADGE_TEXT_NUDGE_Y = 1f;  // +1px lower inside the badge
    const float OH_BADGE_GAP = 8f;     // gap between the track end and the badge
    const float OH_VALUE_W = 33.6f;    // value column next to the track
    const float OH_HANDLE_R = 6f;
    const float OH_TRACK_SLOP_Y = 10f;
    const float OH_MIN_ANGLE = 0f;
    const float OH_MAX_ANGLE = 90f;

    // ------------------------------------------------------------
    // Thickness mode legend
    // ------------------------------------------------------------

    // Geometry shared by the draw code and the box placement.
    const float TH_BAR_W = 120f;
    const float TH_BAR_H = 10f;
    const int   TH_BOX_W = 48;
    const int   TH_BOX_H = 28;
    // Corner radius of the box backdrop.
    const float TH_BOX_RADIUS = 4f;
    // px the text box sits below the backdrop's top edge.
    const int   TH_TEXT_DROP = 2;
    const float TH_BOX_GAP = 6f;       // px between bar edge and box edge
    const float TH_MARGIN = 22f;       // px from window edge to nearest box edge

    // ------------------------------------------------------------
    // Notice
    // ------------------------------------------------------------

    // What the notice says. Null or empty hides it.
    string _notice;
    bool _noticeErrorLogged;
    Font _noticeFont;

    // Whether the last paint actually put a notice on the screen. It can refuse
    // to, when the window is too small to fit one; the status line then keeps
    // saying what is wrong.
    bool _noticeDrawn;

    static readonly string[] NOTICE_SEPARATOR = new[] { "  " };
    const float NOTICE_FONT_PT = 10f;     // points
    const float NOTICE_ANCHOR_Y = 0.5f;   // 0.5 is centred vertically
    const int NOTICE_MARGIN = 24;         // px kept clear of the window edges
    const int NOTICE_PADDING = 14;        // px around the text
    const int NOTICE_MAX_TEXT_W = 560;    // px — narrower text reads as more deliberate
    const int NOTICE_MIN_TEXT_W = 60;     // px — below this the window has nothing to show
    const float NOTICE_LINE_GAP = 4f;     // px between wrapped lines

    // A progress notice, shown in soft gray rather than the warning colour.
    const string NOTICE_PROGRESS_PREFIX = "Preparing";

    // The most of the viewer's own diagnostic that is worth putting in the
    // status line.
    const int DIAG_MAX_CHARS = 80;
    const int DIAG_ELLIPSIS = 3;

    // Map: 100% quality → step factor 0.05 (small step = more samples);
    // 5% quality → step factor 1.0 (big step).
    static float StepFactorFromQuality(int quality) => (105 - quality) / 100f;

    // ------------------------------------------------------------
    // Construction / lifecycle
    // ------------------------------------------------------------

    public ObsariaViewerGpuWindow()
    {
      // Construction fails when the native create returns null, and nothing else in the window is
      // set up in that case.
      _viewerHandle = ObsariaViewerGpuInterop.ObsariaViewerGpu_Create();
      if (_viewerHandle == IntPtr.Zero)
        throw new InvalidOperationException(
          "The 3D Preview could not start: the viewer stopped while it was created. " + GRAPHICS_REQUIREMENT);

      Title = "Morphé GPU Viewer";
      var icon = ObsariaWindowIcon.Get();
      if (icon != null) Icon = icon;
      ClientSize = new Size(720, 480);
      Topmost = false;

      _canvas = new Drawable { CanFocus = true };
      _canvas.Paint += OnCanvasPaint;
      _canvas.MouseDown += OnMouseDown;
      _canvas.MouseUp += OnMouseUp;
      _canvas.MouseMove += OnMouseMove;
      _canvas.MouseWheel += OnMouseWheel;
      _canvas.SizeChanged += OnCanvasResized;

      var modeBox = new DropDown
      {
        DataStore = Array.ConvertAll(ModeOrder, m => m.label),
        SelectedIndex = Array.FindIndex(
          ModeOrder,
          m => m.mode == _mode),
      };
      modeBox.SelectedIndexChanged += (_, _) =>
      {
        _mode = ModeOrder[modeBox.SelectedIndex].mode;
        ObsariaViewerGpuInterop.ObsariaViewerGpu_SetMode(
          _viewerHandle,
          (uint)_mode);
        UpdateThicknessOverlayVisibility();
        _canvas.Invalidate();
      };
      // These initial pushes bring the native state in line with the dropdown defaults without
      // waiting for the user to change them.
      ObsariaViewerGpuInterop.ObsariaViewerGpu_SetMode(
        _viewerHandle,
        (uint)_mode);

      var projBox = new DropDown
      {
        DataStore = new[] { "Orthographic", "Perspective" },
        SelectedIndex = (int)_projection,
      };
      projBox.SelectedIndexChanged += (_, _) =>
      {
        // The dropdown index is cast straight to the projection value, so DataStore order must
        // match the enum.
        _projection = (ObsariaViewerGpuProjection)(uint)projBox.SelectedIndex;
        ObsariaViewerGpuInterop.ObsariaViewerGpu_SetProjection(
          _viewerHandle,
          (uint)_projection);
      };
      ObsariaViewerGpuInterop.ObsariaViewerGpu_SetProjection(
        _viewerHandle,
        (uint)_projection);

      var resetBtn = new Button { Text = "Reset View" };
      resetBtn.Click += (_, _) =>
      {
        ObsariaViewerGpuInterop.ObsariaViewerGpu_ResetView(_viewerHandle);
      };

      var qualitySlider = new Slider
      {
        MinValue = 5,
        MaxValue = 100,
        Value = 55,
        TickFrequency = 5,
        Width = 160,
      };
      var qualityValueLabel = new Label
      {
        Text = "55%",
        VerticalAlignment = VerticalAlignment.Center,
        Width = 36,
      };
      qualitySlider.ValueChanged += (_, _) =>
      {
        int pct = qualitySlider.Value;
        qualityValueLabel.Text = $"{pct}%";
        ObsariaViewerGpuInterop.ObsariaViewerGpu_SetStepFactor(
          _viewerHandle,
          StepFactorFromQuality(pct));
      };
      ObsariaViewerGpuInterop.ObsariaViewerGpu_SetStepFactor(
        _viewerHandle,
        StepFactorFromQuality(qualitySlider.Value));

      _statusLabel = new Label { Text = "Idle" };

      var toolbar = new StackLayout
      {
        Orientation = Orientation.Horizontal,
        Padding = new Padding(4),
        Spacing = 8,
        Items =
        {
          "Mode:",
          modeBox,
          "View:",
          projBox,
          resetBtn,
          "Quality:",
          qualitySlider,
          qualityValueLabel,
          null,
          _statusLabel,
        },
      };

      // Two range boxes that float over the Thickness legend: the MIN
      // endpoint and the MAX endpoint. They are ordinary borderless Eto text
      // boxes, but they live in an overlay *above* the canvas rather than
      // inside the toolbar. Hidden until the Thickness mode is chosen.
      _thicknessMinBox = new TextBox
      {
        Text = FormatThickness(_thicknessMin),
        Visible = false,
        ShowBorder = false,
        BackgroundColor = Colors.White,
        TextColor = Colors.Black,
        TextAlignment = TextAlignment.Center,
        ToolTip = "Thinnest — range minimum (in the Rhino document's units)",
      };
      _thicknessMaxBox = new TextBox
      {
        Text = FormatThickness(_thicknessMax),
        Visible = false,
        ShowBorder = false,
        BackgroundColor = Colors.White,
        TextColor = Colors.Black,
        TextAlignment = TextAlignment.Center,
        ToolTip = "Thickest — range maximum (in the Rhino document's units)",
      };
      _thicknessMinBox.TextChanged += (_, _) => OnThicknessBoxChanged();
      _thicknessMaxBox.TextChanged += (_, _) => OnThicknessBoxChanged();
      _thicknessMinBox.LostFocus += (_, _) => NormaliseThicknessBoxes();
      _thicknessMaxBox.LostFocus += (_, _) => NormaliseThicknessBoxes();

      _overlayHost = new PixelLayout();
      _overlayHost.Add(_canvas, 0, 0);
      _overlayHost.Add(_thicknessMinBox, 0, 0);
      _overlayHost.Add(_thicknessMaxBox, 0, 0);
      _overlayHost.SizeChanged += (_, _) => SyncOverlayLayout();

      Content = new StackLayout
      {
        Orientation = Orientation.Vertical,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Items =
        {
          toolbar,
          // Expand = true makes this bit of the layout eat all the
          // space the toolbar isn't using.
          new StackLayoutItem(_overlayHost, expand: true),
        },
      };

      // The overlay's contents track the window size; re-place them on every
      // resize and once the window is shown.
      SizeChanged += (_, _) => SyncOverlayLayout();
      Shown += (_, _) => SyncOverlayLayout();

      _pollTimer = new UITimer { Interval = 1.0 / 60.0 };
      _pollTimer.Elapsed += OnPollTick;

      // Idle resolution state machine. While the user interacts, the viewer
      // renders at INTERACTIVE_SCALE of the canvas resolution per side to keep
      // the GPU load low. A 200ms no-activity timer flips back to full resolution.
      _idleTimer = new UITimer { Interval = IDLE_DELAY_SECONDS };
      _idleTimer.Elapsed += OnIdleTick;

      // Any input that touches the viewer counts as activity — dropdowns,
      // reset, and quality changes also spike the GPU, so all of them reset
      // the same idle clock that mouse drags use.
      modeBox.SelectedIndexChanged += (_, _) => MarkInteracting();
      projBox.SelectedIndexChanged += (_, _) => MarkInteracting();
      qualitySlider.ValueChanged += (_, _) => MarkInteracting();
      resetBtn.Click += (_, _) => MarkInteracting();

      // Every setting is pushed once at creation because the FFI offers no getters. The native
      // side holds only what has been pushed to it.
      PushSize();
      PushClip();
      PushOverhang();
      PushThickness();
      PushTheme();
      PushGround();
      PushEffects();

      _pollTimer.Start();

      // The registry lets CloseAll reach every window. Removal happens on Closed, and CloseAll
      // iterates over a snapshot because Close removes entries while it runs.
      lock (_openWindows) _openWindows.Add(this);
      Closed += (_, __) =>
      {
        lock (_openWindows) _openWindows.Remove(this);
        DisposeNative();
      };
    }

    /// <summary>Closes every open viewer window.</summary>
    public static void CloseAll()
    {
      ObsariaViewerGpuWindow[] copy;
      lock (_openWindows) copy = _openWindows.ToArray();
      foreach (var w in copy)
      {
        // Exceptions from one window are swallowed so the rest still close.
        try { w.Close(); } catch { }
      }
    }

    // ------------------------------------------------------------
    // Field binding (called by the Rhino command after the field is ready)
    // ------------------------------------------------------------

    public void SetField(IntPtr fieldHandle)
    {
      if (_viewerHandle == IntPtr.Zero) return;
      MarkInteracting();
      ObsariaViewerGpuInterop.ObsariaViewerGpu_SetField(_viewerHandle, fieldHandle);
    }

    // Drive section-gizmo + grid-plane extent from the Rhino document.
    // null (or invalid bounds) clears the scene bounds and disables the
    // section gizmo.
    public void SetSceneBounds(BoundingBox? bounds)
    {
      if (_viewerHandle == IntPtr.Zero) return;

      bool has = bounds.HasValue && bounds.Value.IsValid;
      if (has)
      {
        var b = bounds.Value;
        // The rebase must run before _lastSceneBounds is overwritten, because it reads the
        // previous bounds from that field.
        bool rebased = RebaseClipToBounds(b);
        _lastSceneBounds = b;
        ObsariaViewerGpuInterop.ObsariaViewerGpu_SetSceneBounds(
          _viewerHandle,
          (float)b.Min.X, (float)b.Min.Y, (float)b.Min.Z,
          (float)b.Max.X, (float)b.Max.Y, (float)b.Max.Z);
        if (rebased)
        {
          PushClip();
          _canvas?.Invalidate();
        }
      }
      else
      {
        // Forget the remembered bounds, so the next rebase does not compare
        // against a different document's numbers.
        _lastSceneBounds = null;
        ObsariaViewerGpuInterop.ObsariaViewerGpu_ClearSceneBounds(_viewerHandle);
      }
      SetSectionEnabled(has);
    }

    // Set once FrameAndLock has framed the scene.
    public bool HasFramedInitial { get; private set; }

    public void FrameAndLock(BoundingBox bounds)
    {
      if (_viewerHandle == IntPtr.Zero) return;
      ObsariaViewerGpuInterop.ObsariaViewerGpu_FrameAndLock(
        _viewerHandle,
        (float)bounds.Min.X, (float)bounds.Min.Y, (float)bounds.Min.Z,
        (float)bounds.Max.X, (float)bounds.Max.Y, (float)bounds.Max.Z);
      HasFramedInitial = true;
    }

    // Give the viewer the world-space crop box.
    // Pass null when the Rhino document has no crop box.
    public void SetCropBox(BoundingBox? bounds)
    {
      if (_viewerHandle == IntPtr.Zero) return;
      if (bounds != null && bounds.Value.IsValid)
      {
        var b = bounds.Value;
        ObsariaViewerGpuInterop.ObsariaViewerGpu_SetCropBox(
          _viewerHandle,
          (float)b.Min.X, (float)b.Min.Y, (float)b.Min.Z,
          (float)b.Max.X, (float)b.Max.Y, (float)b.Max.Z);
      }
      else
      {
        ObsariaViewerGpuInterop.ObsariaViewerGpu_ClearCropBox(_viewerHandle);
      }
    }

    // ------------------------------------------------------------
    // Overhang mode — build direction
    // ------------------------------------------------------------

    // Sets the build direction used by the Overhang mode.
    public void SetBuildDirection(Vector3d buildDir)
    {
      if (_viewerHandle == IntPtr.Zero) return;
      _buildDir = buildDir;
      PushOverhang();
    }

    void PushOverhang()
    {
      if (_viewerHandle == IntPtr.Zero) return;
      try
      {
        ObsariaViewerGpuInterop.ObsariaViewerGpu_SetOverhang(
          _viewerHandle,
          (float)_buildDir.X, (float)_buildDir.Y, (float)_buildDir.Z,
          (float)_overhangAngle);
      }
      catch (EntryPointNotFoundException) { }
    }

    // Document unit, displayed with the Thickness legend.
    public void SetThicknessUnit(string unitAbbrev)
    {
      _thicknessUnit = unitAbbrev ?? "";
      if (_mode == ObsariaViewerGpuMode.Thickness) _canvas?.Invalidate();
    }

    void PushThickness()
    {
      if (_viewerHandle == IntPtr.Zero) return;
      try
      {
        // The range holds model units, which is what the viewer shader reads.
        ObsariaViewerGpuInterop.ObsariaViewerGpu_SetThicknessRange(
          _viewerHandle, (float)_thicknessMin, (float)_thicknessMax);
      }
      catch (EntryPointNotFoundException) { }
    }

    void PushTheme()
    {
      var dark = _theme == ViewerTheme.Dark;
      var top = dark ? DarkBackgroundTop : LightBackgroundTop;
      var bottom = dark ? DarkBackgroundBottom : LightBackgroundBottom;

      // The backing must be painted even before there is a frame, so it is
      // set before the viewer handle is consulted.
      _canvas.BackgroundColor = top;

      // No viewer handle means there is no renderer to be told anything.
      if (_viewerHandle == IntPtr.Zero) return;

      try
      {
        ObsariaViewerGpuInterop.ObsariaViewerGpu_SetBackground(
          _viewerHandle, top.R, top.G, top.B, bottom.R, bottom.G, bottom.B);

        ObsariaViewerGpuInterop.ObsariaViewerGpu_SetTheme(
          _viewerHandle, (uint)_theme);
      }
      catch (EntryPointNotFoundException) { }
    }

    public void SetDarkTheme(bool dark)
    {
      var next = dark ? ViewerTheme.Dark : ViewerTheme.Light;
      if (next == _theme) return;
      _theme = next;
      PushTheme();
      _canvas.Invalidate();
    }

    // The Rhino document's grid cell size, in model units. null means no size
    // is known, and the ground falls back to its own fixed spacing.
    public void SetGridSize(double? size)
    {
      _gridSize = size;
      PushGround();
    }

    // Re-push the ground configuration from the remembered state.
    void PushGround()
    {
      if (_viewerHandle == IntPtr.Zero) return;

      // Ground grid on, with the document's cell size; -1 means no size is
      // known and the viewer uses its own fixed spacing.
      float extent = _gridSize.HasValue ? (float)_gridSize.Value : -1f;
      try { ObsariaViewerGpuInterop.ObsariaViewerGpu_SetGround(_viewerHandle, 1u, extent); }
      catch (EntryPointNotFoundException) { }
    }

    // The Effects knobs (defaults: ground grid and contact shadows on).
    void PushEffects()
    {
      if (_viewerHandle == IntPtr.Zero) return;
      try { ObsariaViewerGpuInterop.ObsariaViewerGpu_SetEffects(_viewerHandle, 1u, 1u); }
      catch (EntryPointNotFoundException) { }
    }

    // Fired on every edit while the user types, so an in-progress entry
    // (including "0.") may not parse yet — typing never fights the cursor.
    void OnThicknessBoxChanged()
    {
      if (_suppressThicknessBoxEvents) return;
      bool changed = false;
      // Each box is parsed on its own, so a valid entry in one box is accepted while the other is
      // still mid-edit. NaN and infinities are rejected. Min is not checked against max here.
      if (double.TryParse(_thicknessMinBox.Text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double minValue)
          && !double.IsNaN(minValue) && !double.IsInfinity(minValue))
      {
        _thicknessMin = minValue;
        changed = true;
      }
      if (double.TryParse(_thicknessMaxBox.Text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double maxValue)
          && !double.IsNaN(maxValue) && !double.IsInfinity(maxValue))
      {
        _thicknessMax = maxValue;
        changed = true;
      }
      if (changed)
      {
        PushThickness();
        MarkInteracting();
      }
    }

    // Invariant-culture number text: a decimal comma means nothing at this
    // layer, and the parse must not depend on the user's locale.
    static string FormatThickness(double value) =>
      value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

    // On focus loss, rewrite both boxes with the values in force, in the
    // canonical number format.
    void NormaliseThicknessBoxes()
    {
      // The flag stops the rewrites below from re-entering OnThicknessBoxChanged. The finally
      // clause clears it even if setting the text throws.
      _suppressThicknessBoxEvents = true;
      try
      {
        _thicknessMinBox.Text = FormatThickness(_thicknessMin);
        _thicknessMaxBox.Text = FormatThickness(_thicknessMax);
      }
      finally { _suppressThicknessBoxEvents = false; }
    }

    void UpdateThicknessOverlayVisibility()
    {
      bool show = _mode == ObsariaViewerGpuMode.Thickness;
      if (_thicknessMinBox != null) _thicknessMinBox.Visible = show;
      if (_thicknessMaxBox != null) _thicknessMaxBox.Visible = show;
      if (show) LayoutThicknessBoxes();
    }

    // ------------------------------------------------------------
    // Section gizmo (per-axis clip)
    // ------------------------------------------------------------

    void SetSectionEnabled(bool enabled)
    {
      if (_sectionEnabled == enabled) return;
      _sectionEnabled = enabled;
      if (!enabled)
      {
        // Cleared when no document is available — reset clip state so a
        // future re-enable starts from the rest position.
        _draggingAxis = -1;
        // Disabling the section resets every axis to its rest state: t=1, not inverted. That is
        // the no-cut position RebaseClipToBounds leaves alone.
        for (int i = 0; i < 3; i++) { _clipT[i] = 1f; _clipInverted[i] = false; }
        PushClip();
      }
      _canvas?.Invalidate();
    }

    void OnMouseDown(object sender, MouseEventArgs e)
    {
      double dx = e.Location.X;
      double dy = e.Location.Y;
      int ix = (int)Math.Round(dx);
      int iy = (int)Math.Round(dy);

      // Overhang slider gets first dibs on a left-click. Eat the event
      // entirely so it doesn't also arrive at ForwardDrag.
      if (e.Buttons.HasFlag(MouseButtons.Primary)
          && _mode == ObsariaViewerGpuMode.Overhang
          && HitTestOverhangSlider(e.Location))
      {
        _draggingOverhangSlider = true;
        UpdateOverhangAngleFromCursor(e.Location);
        MarkInteracting();
        _canvas.Invalidate();
        return;
      }

      // Gizmo next — when the section gizmo is on and this lands on one of
      // its handles or edge-flip circles, eat the event so it doesn't also
      // start a viewer drag.
      if (e.Buttons.HasFlag(MouseButtons.Primary) && _sectionEnabled)
      {
        // A handle is tested before its flip circle. At t=1 the handle sits at 66 px and the
        // circle at 86 px, so with an 11 px radius each their hit zones do not overlap.
        int hit = HitTestGizmoHandle(e.Location);
        if (hit >= 0) { _draggingAxis = hit; MarkInteracting(); return; }
        int circ = HitTestGizmoCircle(e.Location);
        if (circ >= 0)
        {
          _clipInverted[circ] = !_clipInverted[circ];
          PushClip();
          MarkInteracting();
          _canvas.Invalidate();
          return;
        }
      }

      if (e.Buttons.HasFlag(MouseButtons.Alternate))
      {
        MarkInteracting();
        var mode = e.Modifiers.HasFlag(Keys.Shift)
          ? ObsariaViewerGpuDragMode.Pan
          : ObsariaViewerGpuDragMode.Rotate;
        ForwardDrag(ix, iy, mode);
      }
    }

    void OnMouseUp(object sender, MouseEventArgs e)
    {
      if (_draggingOverhangSlider)
      {
        _draggingOverhangSlider = false;
        return;
      }
      if (_draggingAxis >= 0)
      {
        _draggingAxis = -1;
        return;
      }
      double dx = e.Location.X;
      double dy = e.Location.Y;
      int ix2 = (int)Math.Round(dx);
      int iy2 = (int)Math.Round(dy);
      ForwardDrag(ix2, iy2, ObsariaViewerGpuDragMode.Hover);
    }

    void OnMouseMove(object sender, MouseEventArgs e)
    {
      // Overhang slider takes precedence: when armed, drag updates the
      // threshold angle from the cursor X.
      if (_draggingOverhangSlider)
      {
        UpdateOverhangAngleFromCursor(e.Location);
        MarkInteracting();
        _canvas.Invalidate();
        return;
      }
      // Gizmo takes drag priority while a handle is grabbed — skip the
      // viewer drag handler entirely so the mouse move doesn't get
      // misinterpreted as an orbit gesture.
      if (_draggingAxis >= 0)
      {
        UpdateClipFromCursor(_draggingAxis, e.Location);
        MarkInteracting();
        _canvas.Invalidate();
        return;
      }
      if (e.Buttons == MouseButtons.None) return;
      double dx = e.Location.X;
      double dy = e.Location.Y;
      int ix = (int)Math.Round(dx);
      int iy = (int)Math.Round(dy);
      MarkInteracting();
      ObsariaViewerGpuDragMode mode;
      if (e.Buttons.HasFlag(MouseButtons.Alternate))
        mode = e.Modifiers.HasFlag(Keys.Shift)
          ? ObsariaViewerGpuDragMode.Pan
          : ObsariaViewerGpuDragMode.Rotate;
      else
        mode = ObsariaViewerGpuDragMode.Hover;
      ForwardDrag(ix, iy, mode);
    }

    void OnMouseWheel(object sender, MouseEventArgs e)
    {
      MarkInteracting();
      // Eto reports wheel notches in Delta.Height; scaled before forwarding.
      float notches = e.Delta.Height * 20;
      ObsariaViewerGpuInterop.ObsariaViewerGpu_Zoom(_viewerHandle, notches);
    }

    void ForwardDrag(int canvasX, int canvasY, ObsariaViewerGpuDragMode mode)
    {
      int sendX = canvasX;
      int sendY = canvasY;
      // Pan and hover positions are divided down to the reduced render size while interacting.
      // Rotate keeps full canvas pixels. PushSize has already told the viewer its size is
      // INTERACTIVE_SCALE of the canvas, for example canvas 720×480 gives a 180×120 render.
      if (_interacting && mode != ObsariaViewerGpuDragMode.Rotate)
      {
        sendX = (int)Math.Round(canvasX * (double)INTERACTIVE_SCALE);
        sendY = (int)Math.Round(canvasY * (double)INTERACTIVE_SCALE);
      }
      ObsariaViewerGpuInterop.ObsariaViewerGpu_Drag(
        _viewerHandle,
        sendX,
        sendY,
        (uint)mode);
    }

    // Rebase the three clip values onto `next` before PushClip sends them to the
    // viewer, so each cut keeps the model-space plane it was at when the scene
    // bounds change. An axis still resting at its no-cut end stays there.
    // Returns whether any value moved.
    bool RebaseClipToBounds(BoundingBox next)
    {
      if (_lastSceneBounds == null) return false;

      var prev = _lastSceneBounds.Value;
      bool any = false;
      for (int i = 0; i < 3; i++)
      {
        // An axis sitting at its no-cut end (t=1 normally, t=0 when inverted) is left alone, so a
        // new model never gets cut by a plane that was never moved.
        if (_clipInverted[i] ? _clipT[i] <= 0f : _clipT[i] >= 1f) continue;

        double span = next.Max[i] - next.Min[i];
        // A zero or negative span on this axis would divide by zero, so the value is kept as it
        // was.
        if (span <= 0) continue;

        // This maps the old normalised position to a model coordinate and back into the new
        // bounds. With prev 0..100 at t=0.5 (plane at 50) and next 0..200, t becomes 0.25. The
        // result is then clamped to 0..1.
        float t = (float)((prev.Min[i]
          + _clipT[i] * (prev.Max[i] - prev.Min[i])
          - next.Min[i]) / span);
        t = Math.Max(0f, Math.Min(1f, t));
        // Changes at or below float noise are not counted, so an unchanged bounding box does not
        // trigger a redundant PushClip or repaint.
        if (Math.Abs(t - _clipT[i]) <= CLIP_REBASE_EPSILON) continue;
        _clipT[i] = t;
        any = true;
      }
      return any;
    }

    void PushClip()
    {
      if (_viewerHandle == IntPtr.Zero) return;
      try
      {
      ObsariaViewerGpuInterop.ObsariaViewerGpu_SetClipPlanes(
        _viewerHandle,
        _clipT[0],
        _clipT[1],
        _clipT[2],
        (uint)(_clipInverted[0] ? 1 : 0),
        (uint)(_clipInverted[1] ? 1 : 0),
        (uint)(_clipInverted[2] ? 1 : 0));
      }
      catch (EntryPointNotFoundException) { }
    }

    // Returns the gizmo's origin pixel position in canvas-local coords,
    // in the bottom-left corner of the canvas.
    void GizmoOrigin(out float ox, out float oy)
    {
      ox = GIZMO_MARGIN;
      oy = _canvas.Size.Height - GIZMO_MARGIN;
    }

    void GizmoAxisDir(int i, out float ux, out float uy, out float len2d)
    {
      // Project the axis direction onto the screen plane and normalize.
      // Y is flipped — screen space is y-down, but the view axes are y-up.
      float wx = _viewAxes[i * 3 + 0];
      // The Y component is negated because screen y grows downward while the view axes have y up.
      float wy = -_viewAxes[i * 3 + 1]; // flip Y
      // The depth component is intentionally dropped — the gizmo is a 2D
      // screen-space widget.
      len2d = (float)Math.Sqrt(wx * wx + wy * wy);
      // An axis seen almost end-on has no usable screen direction. A zero vector is returned, and
      // callers skip such axes using len2d.
      if (len2d > 1e-4f)
      {
        ux = wx / len2d;
        uy = wy / len2d;
      }
      else { ux = 0; uy = 0; }
    }

    // Returns axis index 0/1/2 or -1 if no handle is under the cursor.
    int HitTestGizmoHandle(PointF loc)
    {
      float ox, oy;
      GizmoOrigin(out ox, out oy);
      int best = -1;
      // Hit radius matches the letter circle's.
      float best_dist = GIZMO_LETTER_R;
      for (int i = 0; i < 3; i++)
      {
        GizmoAxisDir(i, out float ux, out float uy, out float len2d);
        if (len2d < 1e-3f) continue;
        float hx = ox + ux * GIZMO_AXIS_LEN * _clipT[i];
        float hy = oy + uy * GIZMO_AXIS_LEN * _clipT[i];
        float dist = Distance(loc.X, loc.Y, hx, hy);
        if (dist < best_dist) { best_dist = dist; best = i; }
      }
      return best;
    }

    // Returns axis index 0/1/2 if the user's click landed on that axis's
    // outer edge-flip circle, -1 otherwise.
    int HitTestGizmoCircle(PointF loc)
    {
      float ox, oy;
      GizmoOrigin(out ox, out oy);
      int best = -1;
      float best_dist = GIZMO_LETTER_R;
      for (int i = 0; i < 3; i++)
      {
        GizmoAxisDir(i, out float ux, out float uy, out float len2d);
        if (len2d < 1e-3f) continue;
        float cx = ox + ux * GIZMO_CIRCLE_DIST;
        float cy = oy + uy * GIZMO_CIRCLE_DIST;
        float dist = Distance(loc.X, loc.Y, cx, cy);
        if (dist < best_dist) { best_dist = dist; best = i; }
      }
      return best;
    }

    void UpdateClipFromCursor(int i, PointF loc)
    {
      float ox, oy;
      GizmoOrigin(out ox, out oy);
      GizmoAxisDir(i, out float ux, out float uy, out float len2d);
      if (len2d < 1e-3f) return;
      float dx = loc.X - ox;
      float dy = loc.Y - oy;
      // Project cursor onto handle direction; t = 0 at origin, 1 at
      // GIZMO_AXIS_LEN along the axis. Clamp to [0, 1].
      float t = (dx * ux + dy * uy) / GIZMO_AXIS_LEN;
      _clipT[i] = Math.Max(0f, Math.Min(1f, t));
      PushClip();
    }

    static float Distance(float ax, float ay, float bx, float by)
    {
      float dx = ax - bx, dy = ay - by;
      return (float)Math.Sqrt(dx * dx + dy * dy);
    }

    void DrawGizmo(Graphics g)
    {
      GizmoOrigin(out float ox, out float oy);

      // Sort the axes far-to-near by the view-space z component of their
      // axis direction, so whichever is nearer the camera ends up on top.
      int[] order = { 0, 1, 2 };
      // Sorting is ascending by the view-space depth component, so the axis with the largest depth
      // is drawn last and lands on top.
      Array.Sort(order, (a, b) =>
        _viewAxes[a * 3 + 2].CompareTo(_viewAxes[b * 3 + 2]));

      foreach (int i in order)
      {
        GizmoAxisDir(i, out float ux, out float uy, out float len2d);
        // Skip axes that have collapsed onto the view direction (pure
        // top / side / front views). Nothing to render, no handle to
        // hit-test.
        if (len2d < 1e-3f) continue;

        Color col = new Color(
          AxisColors[i].R, AxisColors[i].G, AxisColors[i].B, 1f);

        float fx = ox + ux * GIZMO_AXIS_LEN;
        float fy = oy + uy * GIZMO_AXIS_LEN;
        using (var pen = new Pen(col, 2.0f))
          g.DrawLine(pen, ox, oy, fx, fy);

        // Draw the handle only when the section is enabled.
        if (_sectionEnabled)
        {
          float xc = ox + ux * GIZMO_AXIS_LEN * _clipT[i];
          float yc = oy + uy * GIZMO_AXIS_LEN * _clipT[i];
          using (var brush = new SolidBrush(col))
          {
            g.FillEllipse(brush, xc - GIZMO_HANDLE_R, yc - GIZMO_HANDLE_R,
              GIZMO_HANDLE_R * 2, GIZMO_HANDLE_R * 2);
          }
        }

        // Letter circle beyond the handle; clicking it flips the clip
        // direction. Filled in the axis colour when inverted.
        float circ_x = ox + ux * GIZMO_CIRCLE_DIST;
        float circ_y = oy + uy * GIZMO_CIRCLE_DIST;
        float circ_r = GIZMO_LETTER_R;
        if (_clipInverted[i])
        {
          using (var red_fill = new SolidBrush(col))
          {
            g.FillEllipse(red_fill, circ_x - circ_r, circ_y - circ_r,
              circ_r * 2, circ_r * 2);
          }
        }
        using (var red_outline = new Pen(col, 2.0f))
        {
          g.DrawEllipse(red_outline, circ_x - circ_r, circ_y - circ_r,
            circ_r * 2, circ_r * 2);
        }

        // Letter inside the circle, smeared into a bold glyph.
        DrawLabel(g, i, circ_x, circ_y, col);
      }

      // Origin dot in the overlay ink (see `OverlayInk`).
      using (var gray = new SolidBrush(OverlayInk))
        g.FillEllipse(gray, ox - 2.5f, oy - 2.5f, 5f, 5f);
    }

    // Axis label inside the gizmo circle. The font-backed path draws a real
    // bold Helvetica glyph onto a small bitmap and blits it (GLYPH_*); the
    // canvas-stroked letters remain the fallback when the glyph can't be built.
    void DrawLabel(Graphics g, int axis, float cx, float cy, Color axisCol)
    {
      // Inverted circles are filled with the axis colour, so the label reads
      // as near-black there.
      Color labelCol = _clipInverted[axis] ? new Color(0.1f, 0.1f, 0.12f) : axisCol;
      Bitmap glyph = null;
      try
      {
        _labelFont ??= CreateLabelFont(GLYPH_FONT_PT);
        glyph = RenderGlyph(LABELS[axis], labelCol, GLYPH_PX);
        g.DrawImage(glyph,
          cx - GIZMO_LETTER_R + LABEL_OFFSET_X,
          cy - GIZMO_LETTER_R + LABEL_OFFSET_Y);
        return;
      }
      catch (Exception ex)
      {
        // The font is dropped after a failure so the next paint tries to build it afresh. The
        // stroked fallback below then draws this label.
        try { _labelFont?.Dispose(); } catch { }
        _labelFont = null;
        LogLabelFallback($"glyph render failed ({ex.GetType().Name}: {ex.Message})");
      }
      finally { glyph?.Dispose(); }

      DrawAxisGlyph(g, axis, cx, cy, 5.5f, labelCol);
    }

    Font CreateLabelFont(float pt)
    {
      // Prefer a real Helvetica family; Fonts.Sans maps to the platform
      // default and is only the last resort.
      foreach (var name in new[] { "Helvetica Neue", "Helvetica" })
      {
        try
        {
          var f = new Font(name, pt, FontStyle.None, FontDecoration.None);
          // Font construction can silently substitute another family, so the resolved family name
          // is checked before a font is accepted as Helvetica.
          if (f.FamilyName != null
              && f.FamilyName.IndexOf("Helvetica", StringComparison.OrdinalIgnoreCase) >= 0)
            return f;
          f.Dispose();
        }
        catch { }
      }
      return Fonts.Sans(pt, FontStyle.None, FontDecoration.None);
    }

    void LogLabelFallback(string why)
    {
      if (_labelDiagLogged) return;
      _labelDiagLogged = true;
      RhinoApp.WriteLine(
        "Morphé GPU viewer: axis labels fell back to stroked glyphs — " + why + ".");
    }

    // Manual glyph stroke for the X/Y/Z axis labels, centered at (cx, cy)
    // with half-height `s`. All line segments: X (cross), Y (two diagonals
    // + stem), Z (zigzag).
    static void DrawAxisGlyph(Graphics g, int axis, float cx, float cy,
                              float s, Color col)
    {
      using (var pen = new Pen(col, 1.6f))
      {
        switch (axis)
        {
          case 0: // X: cross
            g.DrawLine(pen, cx - s, cy - s, cx + s, cy + s);
            g.DrawLine(pen, cx - s, cy + s, cx + s, cy - s);
            break;
          case 1: // Y: split diagonals + vertical stem
            g.DrawLine(pen, cx - s, cy - s, cx, cy);
            g.DrawLine(pen, cx + s, cy - s, cx, cy);
            g.DrawLine(pen, cx, cy, cx, cy + s);
            break;
          default: // Z: zigzag bar
            g.DrawLine(pen, cx - s, cy - s, cx + s, cy - s);
            g.DrawLine(pen, cx + s, cy - s, cx - s, cy + s);
            g.DrawLine(pen, cx - s, cy + s, cx + s, cy + s);
            break;
        }
      }
    }

    // Draws a centred string with the given font at a bitmap of w×h, optionally
    // smeared `boldPx` in the four diagonals (the hand-drawn bold). `fallback` is
    // the top-left used when the font can't be measured.
    static Bitmap RenderText(string s, Color col, Font font, int w, int h,
                             float boldPx, PointF fallback)
    {
      var bmp = new Bitmap(w, h, PixelFormat.Format32bppRgba);
      try
      {
        using (var g = new Graphics(bmp))
        {
          g.Clear(Colors.Transparent);
          g.AntiAlias = true;
          float px = fallback.X, py = fallback.Y;
          try
          {
            var ext = g.MeasureString(font, s);
            px = (w - ext.Width) / 2f;
            py = (h - ext.Height) / 2f;
          }
          catch { /* fallback measurement */ }
          if (boldPx > 0)
          {
            // The text is drawn four times, offset by half of boldPx along the diagonals, which
            // thickens the strokes without needing a bold face.
            float o = boldPx * 0.5f;
            g.DrawText(font, col, px - o, py - o, s);
            g.DrawText(font, col, px + o, py - o, s);
            g.DrawText(font, col, px - o, py + o, s);
            g.DrawText(font, col, px + o, py + o, s);
          }
          else g.DrawText(font, col, px, py, s);
        }
        return bmp;
      }
      catch { bmp.Dispose(); throw; }
    }

    Bitmap RenderGlyph(string s, Color col, int px)
    {
      return RenderText(s, col, _labelFont, px, px, LABEL_BOLD,
        new PointF(px * 0.3f, px * 0.22f));
    }

    // ------------------------------------------------------------
    // Thickness mode legend
    // ------------------------------------------------------------

    // The colour bar's rect in window space; shared by the draw code and the
    // box placement so they never disagree about where it is.
    void ThicknessLegendGeometry(out float barX0, out float barX1, out float y)
    {
      float winW = _canvas.Size.Width;
      float winH = _canvas.Size.Height;
      // The MAX box hugs the right margin. The bar sits TH_BOX_GAP to its left, and the MIN box
      // takes the same gap on the bar's other side.
      float boxRightEdge = winW - TH_MARGIN - TH_BOX_W;
      barX1 = boxRightEdge - TH_BOX_GAP;
      barX0 = barX1 - TH_BAR_W;
      y = winH - TH_MARGIN;
    }

    // ------------------------------------------------------------
    // Overlay layout: the range boxes sit beside the legend's colour bar
    // ------------------------------------------------------------

    // Sizes the canvas to the overlay host and re-places the boxes.
    void SyncOverlayLayout()
    {
      if (_overlayHost == null) return;
      var w = _overlayHost.Size;
      if (w.Width > 0 && w.Height > 0
        && _canvas.Size != w) _canvas.Size = w;
      LayoutThicknessBoxes();
    }

    // Where each box goes, derived from the colour bar so the draw code and
    // the overlay placement can never disagree about where the boxes are:
    // MIN sits just left of the bar, MAX just right of it, both vertically
    // centred on the bar.
    void ThicknessBoxSlots(out RectangleF minSlot, out RectangleF maxSlot)
    {
      ThicknessLegendGeometry(out var barX0, out var barX1, out var y);
      float top = y - TH_BOX_H / 2f;
      minSlot = new RectangleF(barX0 - TH_BOX_GAP - TH_BOX_W, top, TH_BOX_W, TH_BOX_H);
      maxSlot = new RectangleF(barX1 + TH_BOX_GAP, top, TH_BOX_W, TH_BOX_H);
    }

    void LayoutThicknessBoxes()
    {
      if (_overlayHost == null || _thicknessMinBox == null || _thicknessMaxBox == null) return;

      // The text boxes sit inside the rounded backdrops, clear of the corners.
      int inset = (int)Math.Round(TH_BOX_RADIUS);
      // The text box is narrower than the backdrop by the corner radius on each side: 48−2×4 = 40
      // px wide, and 28−2 = 26 px tall.
      var boxSize = new Size(TH_BOX_W - 2 * inset, TH_BOX_H - TH_TEXT_DROP);
      _thicknessMinBox.Size = boxSize;
      _thicknessMaxBox.Size = boxSize;

      ThicknessBoxSlots(out var minSlot, out var maxSlot);
      _overlayHost.Move(_thicknessMinBox,
        (int)Math.Round(minSlot.X) + inset, (int)Math.Round(minSlot.Y) + TH_TEXT_DROP);
      _overlayHost.Move(_thicknessMaxBox,
        (int)Math.Round(maxSlot.X) + inset, (int)Math.Round(maxSlot.Y) + TH_TEXT_DROP);
    }

    // ------------------------------------------------------------
    // Legend colour ramp
    // ------------------------------------------------------------

    // The colour anchors of the ramp.
    static readonly float[] PartDark = { 0.08627451f, 0.15686275f, 0.5137255f };
    static readonly float[] PartBright = { 0.95686275f, 0.93333334f, 0.9843137f };
    static readonly float[] WarningMild = { 1f, 0.6039216f, 0.18039216f };
    static readonly float[] WarningSevere = { 1f, 0.3529412f, 0.37254903f };

    // How far the warning colours are pulled towards white, and the mix
    // between the part's dark and bright colours used as the base.
    const float WarningLift = 0.35f;
    const float LegendShade = 0.5f;

    // Bar colour at x 0..1 across the range: the thin end carries the
    // warning colour (mild to severe), blending smoothly into the part's base
    // colour, which the thick end reaches.
    static float[] ThicknessLegendColour(float x)
    {
      // Shade reaches 0 at the thick end, where the function returns the base colour unchanged.
      float shade = 1f - x; // 1 at the thin end, 0 at the thick end

      var base_ = Lerp(PartDark, PartBright, LegendShade);
      if (shade <= 0f) return base_;
      // The warning hue runs from mild to severe as the thin end approaches. It is then lifted
      // toward white by WarningLift × LegendShade = 0.175.
      float[] above = Lerp(Lerp(WarningMild, WarningSevere, shade), new[] { 1f, 1f, 1f }, WarningLift * LegendShade);
      // This is smoothstep, 3s²−2s³. It eases the warning tint in and out, so the bar has no
      // visible kink where the warning fades into the base colour.
      float w = shade * shade * (3f - 2f * shade);
      return MixHue(base_, above, w);
    }

    static float[] Lerp(float[] a, float[] b, float t) =>
      new[]
      {
        a[0] + (b[0] - a[0]) * t,
        a[1] + (b[1] - a[1]) * t,
        a[2] + (b[2] - a[2]) * t,
      };

    // Hue-aware mix: lightness and chroma go linear, hue swings along the
    // shortest arc — blending straight between saturated colours passes
    // through grey at the middle.
    static float[] MixHue(float[] a, float[] b, float w)
    {
      var oa = ToOklab(a);
      var ob = ToOklab(b);
      double hue = Math.Atan2(oa[2], oa[1]);
      double hueD = Math.Atan2(ob[2], ob[1]) - hue;
      // The hue difference is wrapped into −π..π, so the blend takes the shorter way round the hue
      // circle.
      if (hueD > Math.PI) hueD -= 2 * Math.PI;
      if (hueD < -Math.PI) hueD += 2 * Math.PI;
      double h = hue + hueD * w;
      double c = Math.Sqrt(oa[1] * oa[1] + oa[2] * oa[2]) * (1 - w)
        + Math.Sqrt(ob[1] * ob[1] + ob[2] * ob[2]) * w;
      return FromOklab(oa[0] + (ob[0] - oa[0]) * w, c * Math.Cos(h), c * Math.Sin(h));
    }

    static float[] ToOklab(float[] srgb)
    {
      // linearise (2.2 gamma approximation)
      double r = Math.Pow(srgb[0], 2.2);
      double g = Math.Pow(srgb[1], 2.2);
      double b = Math.Pow(srgb[2], 2.2);
      double lc = Math.Cbrt(0.4122214708 * r + 0.5363325363 * g + 0.0514459929 * b);
      double m = Math.Cbrt(0.2119034982 * r + 0.6806995451 * g + 0.1073969566 * b);
      double s = Math.Cbrt(0.0883024619 * r + 0.2817188376 * g + 0.6299787005 * b);
      return new[]
      {
        (float)(0.2104542553 * lc + 0.7936177850 * m - 0.0040720468 * s),
        (float)(1.9779984951 * lc - 2.4285922050 * m + 0.4505937099 * s),
        (float)(0.0259040371 * lc + 0.7827717662 * m - 0.8086757660 * s),
      };
    }

    static float[] FromOklab(double lightness, double a, double b)
    {
      double lc = lightness + 0.3963377774 * a + 0.2158037573 * b;
      double m = lightness - 0.1055613458 * a - 0.0638541728 * b;
      double s = lightness - 0.0894841775 * a - 1.2914855480 * b;
      lc = lc * lc * lc; m = m * m * m; s = s * s * s;
      float ToSrgb(double x) => (float)Math.Pow(Math.Clamp(x, 0, 1), 1f / 2.2);
      return new[]
      {
        ToSrgb(4.0767416621 * lc - 3.3077115913 * m + 0.2309699292 * s),
        ToSrgb(-1.2684380046 * lc + 2.6097574011 * m - 0.3413193965 * s),
        ToSrgb(-0.0041960863 * lc - 0.7034186147 * m + 1.7076147010 * s),
      };
    }

    void DrawThicknessLegend(Graphics g)
    {
      if (_mode != ObsariaViewerGpuMode.Thickness) return;

      ThicknessLegendGeometry(out float barX0, out float barX1, out float barY);
      int barW = Math.Max(1, (int)Math.Round(barX1 - barX0));
      int barH = (int)Math.Round(TH_BAR_H);
      // The bar top sits 5 px above the legend y, which centres the 10 px bar on it.
      int barRowTop = (int)Math.Round(barY - 5f);

      // Every pixel's colour comes from ThicknessLegendColour(x), sampled
      // across x 0..1; one row is built and repeated down the bar.
      var row = new byte[barW * 4];
      for (int px = 0; px < barW; px++)
      {
        // Dividing by barW−1 makes the first pixel exactly 0 and the last exactly 1. A 1 px bar
        // samples only 0, the thin end.
        float x01 = barW > 1 ? (float)px / (barW - 1) : 0f;
        var colour = ThicknessLegendColour(x01);
        byte rb = (byte)Math.Round(255 * colour[0]);
        byte gb = (byte)Math.Round(255 * colour[1]);
        byte bb = (byte)Math.Round(255 * colour[2]);
        int off = px * 4;
        // The bytes are written in B, G, R, A order, the same layout this file uses for the frame
        // buffer it copies into Format32bppRgba bitmaps.
        row[off + 0] = bb;
        row[off + 1] = gb;
        row[off + 2] = rb;
        row[off + 3] = 255;
      }
      var gradBuf = new byte[barW * 4 * barH];
      for (int ly = 0; ly < barH; ly++)
      {
        Array.Copy(row, 0, gradBuf, ly * barW * 4, barW * 4);
      }
      using (var gbmp = new Bitmap(barW, barH, PixelFormat.Format32bppRgba))
      {
        using (var d = gbmp.Lock())
        {
          IntPtr p = d.Data;
          int stride = d.ScanWidth;
          for (int ly = 0; ly < barH; ly++)
          {
            // The gradient is copied per row for the same stride reason as the frame copy.
            Marshal.Copy(gradBuf, ly * barW * 4, p + ly * stride, barW * 4);
          }
        }
        g.DrawImage(gbmp, barX0, barRowTop);
      }

      // 1px translucent black border around the gradient.
      using (var outline = new Pen(new Color(0, 0, 0, WarningLift), 1f))
      {
        g.DrawRectangle(outline, barX0, barRowTop, barW, barH);
      }

      // Document unit just above the bar's middle.
      if (!string.IsNullOrEmpty(_thicknessUnit))
      {
        Bitmap unitGlyph = null;
        try
        {
          unitGlyph = RenderReadout(_thicknessUnit, OverlayInk);
          g.DrawImage(unitGlyph,
            (barX0 + barX1) / 2f - unitGlyph.Width / 2f,
            barRowTop - unitGlyph.Height - 1f);
        }
        finally { unitGlyph?.Dispose(); }
      }

      // White backdrops behind the two range boxes; outlined in the light
      // theme only.
      ThicknessBoxSlots(out var minSlot, out var maxSlot);
      var shade = _theme == ViewerTheme.Dark ? null : (Color?)LightControlOutline;

      DrawRoundedRect(g, minSlot, TH_BOX_RADIUS, Colors.White, shade);
      DrawRoundedRect(g, maxSlot, TH_BOX_RADIUS, Colors.White, shade);
    }

    // Fills a rounded rectangle, with an optional 1px outline.
    static void DrawRoundedRect(Graphics g, RectangleF r, float radius,
                                Color fill, Color? outline = null)
    {
      // The corner diameter is capped at the shorter side, so a very small rectangle degrades to a
      // pill shape instead of overlapping arcs.
      float d = Math.Min(radius * 2f, Math.Min(r.Width, r.Height));
      using var path = new GraphicsPath();
      path.AddArc(r.X, r.Y, d, d, 180f, 90f);
      path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
      path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
      path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
      path.CloseFigure();
      using (var fb = new SolidBrush(fill)) g.FillPath(fb, path);
      if (outline != null)
      {
        using (var op = new Pen(outline.Value, 1f)) g.DrawPath(op, path);
      }
    }

    // ------------------------------------------------------------
    // Overhang mode angle slider
    // ------------------------------------------------------------

    // Single horizontal track along the bottom edge with a round handle at
    // the threshold position and a value badge to its right.
    void OverhangSliderGeometry(out float trackX0, out float trackX1, out float trackY)
    {
      float winW = _canvas.Size.Width;
      float winH = _canvas.Size.Height;
      trackX1 = winW - OH_MARGIN - OH_VALUE_W;
      trackX0 = trackX1 - OH_TRACK_LEN;
      trackY = winH - OH_MARGIN;
    }

    // 0..90 angle → 0..1 normalised position on the track.
    static float AngleToFraction(double angleDeg)
    {
      var frac = (float)((angleDeg - OH_MIN_ANGLE)
        / (OH_MAX_ANGLE - OH_MIN_ANGLE));
      return Math.Max(0f, Math.Min(1f, frac));
    }

    // Inverse — track fraction → angle, rounded to integer (the label
    // displays integer degrees).
    static double FractionToAngle(float t)
    {
      t = Math.Max(0f, Math.Min(1f, t));
      // Angles are rounded to whole degrees, so dragging snaps to 0..90 in steps of 1. For
      // example, t=0.5 gives 45.
      return Math.Round(OH_MIN_ANGLE + t * (OH_MAX_ANGLE - OH_MIN_ANGLE));
    }

    // Paints the slider: image-derived track right of the handle, accent fill
    // left of it, the handle, and the value badge.
    void DrawOverhangSlider(Graphics g)
    {
      if (_mode != ObsariaViewerGpuMode.Overhang) return;

      OverhangSliderGeometry(out float trackX0, out float trackX1, out float trackY);
      float ratio = AngleToFraction(_overhangAngle);
      float handleCx = trackX0 + ratio * (trackX1 - trackX0);

      DrawInvertedTrack(g, handleCx, trackX1, trackY);

      // Accent fill left of the handle, small dot handle on the boundary.
      using (var fillPen = new Pen(OverhangAccent, 3f))
        g.DrawLine(fillPen, trackX0, trackY, handleCx, trackY);
      using (var handle = new SolidBrush(OverhangAccent))
        g.FillEllipse(handle, handleCx - OH_HANDLE_R, trackY - OH_HANDLE_R,
          OH_HANDLE_R * 2f, OH_HANDLE_R * 2f);

      // Readout disc with the live value — white, with the control outline
      // in the light theme.
      float badgeCx = trackX1 + OH_BADGE_GAP + OH_BADGE_R;
      using (var badgeFill = new SolidBrush(Colors.White))
        g.FillEllipse(badgeFill, badgeCx - OH_BADGE_R, trackY - OH_BADGE_R,
          OH_BADGE_R * 2f, OH_BADGE_R * 2f);
      if (_theme == ViewerTheme.Light)
      {
        using (var badgePen = new Pen(LightControlOutline, 1f))
          g.DrawEllipse(badgePen, badgeCx - OH_BADGE_R, trackY - OH_BADGE_R,
            OH_BADGE_R * 2f, OH_BADGE_R * 2f);
      }
      Bitmap readoutGlyph = null;
      try
      {
        readoutGlyph = RenderReadout($"{_overhangAngle:0}°", Colors.Black);
        g.DrawImage(readoutGlyph,
          badgeCx - readoutGlyph.Width / 2f,
          trackY - readoutGlyph.Height / 2f + OH_BADGE_TEXT_NUDGE_Y);
      }
      finally { readoutGlyph?.Dispose(); }
    }

    // Track segment from xa to xb, 3px tall, drawn from the viewer image
    // beneath it inverted to gray (white where the model is black, black
    // where white), so it stays visible on any background. Without a frame
    // it falls back to a plain line in the overlay ink.
    void DrawInvertedTrack(Graphics g, float xa, float xb, float y)
    {
      int l = (int)Math.Floor(Math.Min(xa, xb));
      int r = (int)Math.Ceiling(Math.Max(xa, xb));
      int w = Math.Max(1, r - l);
      int trackTop = (int)Math.Round(y) - 1;   // trackThickness = 3
      int tw = (int)_bufW, th = (int)_bufH;

      // The track falls back to a plain line when no frame exists or the scratch buffer is smaller
      // than the recorded frame, so the sampling below never reads past the buffer.
      if (_scratch == null || tw <= 0 || th <= 0 || _scratch.Length < tw * th * 4)
      {
        using (var normalPen = new Pen(OverlayInk, 3f))
          g.DrawLine(normalPen, xa, y, xb, y);
        return;
      }

      float stagesKx = Math.Max(1f, _canvas.Size.Width);
      float stagesKy = Math.Max(1f, _canvas.Size.Height);
      int stride = w * 4;
      var pixels = new byte[stride * 3];
      for (int ly = 0; ly < 3; ly++)
      {
        // Canvas pixels map onto the frame buffer by proportion, because the buffer may be a
        // quarter-scale interactive frame. At canvas 720 wide and a buffer of 180, canvas x 400
        // reads column 100. Rows and columns are clamped so edge pixels never index outside the
        // buffer.
        int row = (int)((trackTop + ly) / stagesKy * th);
        if (row < 0) row = 0; else if (row >= th) row = th - 1;
        for (int lx = 0; lx < w; lx++)
        {
          int col = (int)((l + lx) / stagesKx * tw);
          if (col < 0) col = 0; else if (col >= tw) col = tw - 1;
          int si = (row * tw + col) * 4;   // BGRA
          // This is an integer luma with weights 29, 150 and 77 that sum to 256, so the shift by 8
          // keeps the result in 0..255. Byte order is B, G, R, which is why blue takes the
          // smallest weight.
          int luma = (29 * _scratch[si] + 150 * _scratch[si + 1] + 77 * _scratch[si + 2]) >> 8;
          byte v = (byte)(255 - luma);     // inverted gray
          int i = ly * stride + lx * 4;
          pixels[i + 0] = v; pixels[i + 1] = v; pixels[i + 2] = v; pixels[i + 3] = 255;
        }
      }
      using (var bmp = new Bitmap(w, 3, PixelFormat.Format32bppRgba))
      {
        using (var d = bmp.Lock())
        {
          IntPtr p = d.Data;
          int st = d.ScanWidth;
          for (int ly = 0; ly < 3; ly++)
            System.Runtime.InteropServices.Marshal.Copy(pixels, ly * stride, p + ly * st, stride);
        }
        g.DrawImage(bmp, l, trackTop);
      }
    }

    // Hit-test: cursor is "on the overhang slider" when it sits inside the
    // slider track region. Used to distinguish a slider drag from a
    // model-side drag.
    bool HitTestOverhangSlider(PointF loc)
    {
      if (_mode != ObsariaViewerGpuMode.Overhang) return false;

      OverhangSliderGeometry(out float x0, out float x1, out float trackY);
      // Vertical: trackY ± OH_TRACK_SLOP_Y to tolerate mouse-pixel precision.
      if (loc.Y < trackY - OH_TRACK_SLOP_Y || loc.Y > trackY + OH_TRACK_SLOP_Y) return false;

      // Horizontal: inside the track's x extent plus a small margin
      if (loc.X < x0 - OH_HANDLE_R || loc.X > x1 + OH_HANDLE_R) return false;

      return true;
    }

    // Cursor X → normalised fraction along the track → angle in degrees,
    // pushed into the viewer state via SetOverhang so the view updates on
    // the next frame.
    void UpdateOverhangAngleFromCursor(PointF loc)
    {
      OverhangSliderGeometry(out float x0, out float x1, out _);
      // Max(1, …) guards against a zero-length track. Positions beyond either end clamp to 0° or
      // 90° in FractionToAngle.
      float t = (loc.X - x0) / Math.Max(1f, x1 - x0);
      _overhangAngle = FractionToAngle(t);
      PushOverhang();
    }

    // 52×20 bitmap of a centered readout string (angle °, thickness unit),
    // in the same Helvetica-first font stack as the gizmo letters.
    Bitmap RenderReadout(string s, Color col)
    {
      _readoutFont ??= CreateLabelFont(OH_BADGE_FONT_PT);
      return RenderText(s, col, _readoutFont, 52, 20, 0f, new PointF(16f, 2f));
    }

    // ------------------------------------------------------------
    // Notice display
    // ------------------------------------------------------------

    void DrawNotice(Graphics g)
    {
      if (string.IsNullOrEmpty(_notice))
      {
        _noticeDrawn = false;
        return;
      }

      _noticeFont ??= CreateLabelFont(NOTICE_FONT_PT);

      int w = _canvas.Size.Width;
      int h = _canvas.Size.Height;

      // The space available for text is the canvas width minus margins and padding, capped at 560.
      // At the default 720 px width that is 720−48−28 = 644, so the cap of 560 applies.
      int textW = Math.Min(NOTICE_MAX_TEXT_W, w - 2 * NOTICE_MARGIN - 2 * NOTICE_PADDING);
      if (textW < NOTICE_MIN_TEXT_W) { _noticeDrawn = false; return; }

      // The text is wrapped and measured on a one-pixel bitmap, only held
      // long enough to ask its font how big things are.
      var lines = new List<string>();
      float lineH;
      float textWidth = 0f;
      using (var probe = new Bitmap(1, 1, PixelFormat.Format32bppRgba))
      using (var mg = new Graphics(probe))
      {
        lineH = mg.MeasureString(_noticeFont, "Mg").Height;

        // Paragraphs are split on a double space. RemoveEmptyEntries drops runs of separators, so
        // that text never yields empty paragraphs.
        var paragraphs = _notice.Split(NOTICE_SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
        for (int p = 0; p < paragraphs.Length; p++)
        {
          // Blank lines survive the wrap as empty entries: the paragraph breaks
          // the notice carries on purpose.
          if (p > 0) lines.Add(string.Empty);

          var line = string.Empty;
          foreach (var word in paragraphs[p].Split(' '))
          {
            if (word.Length == 0) continue;

            var candidate = line.Length == 0 ? word : line + " " + word;
            // A word is only pushed to a new line when the current line already has text. A single
            // word wider than textW therefore stays on its own line rather than looping.
            if (line.Length > 0 && mg.MeasureString(_noticeFont, candidate).Width > textW)
            {
              lines.Add(line);
              line = word;
            }
            else
            {
              line = candidate;
            }
          }
          if (line.Length > 0) lines.Add(line);
        }

        foreach (var line in lines)
        {
          if (line.Length > 0) textWidth = Math.Max(textWidth, mg.MeasureString(_noticeFont, line).Width);
        }
      }

      if (lines.Count == 0 || lineH <= 0f) { _noticeDrawn = false; return; }

      float textH = 0f;
      // Each text line costs its height plus the gap, and each blank paragraph break costs half a
      // line. The trailing gap is removed from boxH below.
      foreach (var line in lines) textH += line.Length > 0 ? lineH + NOTICE_LINE_GAP : 0.5f * lineH;
      int boxW = (int)Math.Ceiling(Math.Min(textWidth, textW)) + 2 * NOTICE_PADDING;
      int boxH = (int)Math.Ceiling(textH - NOTICE_LINE_GAP) + 2 * NOTICE_PADDING;

      // Progress notices stand out far less than a problem.
      var bg = Color.FromArgb(18, 18, 18, 225);
      var fg = _notice.StartsWith(NOTICE_PROGRESS_PREFIX, StringComparison.Ordinal)
        ? Color.FromArgb(225, 225, 225)
        : Colors.OrangeRed;

      Bitmap buf = null;
      try
      {
        buf = new Bitmap(boxW, boxH, PixelFormat.Format32bppRgba);
        using (var bg2 = new Graphics(buf))
        {
          bg2.Clear(bg);
          bg2.AntiAlias = true;
          float y = NOTICE_PADDING;
          foreach (var line in lines)
          {
            if (line.Length == 0) { y += 0.5f * lineH; continue; }

            float lineW = bg2.MeasureString(_noticeFont, line).Width;
            bg2.DrawText(_noticeFont, fg, (boxW - lineW) / 2f, y, line);
            y += lineH + NOTICE_LINE_GAP;
          }
        }

        float bx = (w - boxW) / 2f;
        float by = h * NOTICE_ANCHOR_Y - boxH / 2f;
        by = Math.Max(24, Math.Min(by, h - boxH - NOTICE_MARGIN));
        g.DrawImage(buf, bx, by);
        _noticeDrawn = true;
      }
      finally
      {
        buf?.Dispose();
      }
    }

    // ------------------------------------------------------------
    // Canvas resize
    // ------------------------------------------------------------

    void OnCanvasResized(object sender, EventArgs e)
    {
      // A resize in progress is a drag gesture: keep resolution at
      // INTERACTIVE_SCALE until the user lets go and the idle
      // timer fires.
      MarkInteracting();
      PushSize();
    }

    void PushSize()
    {
      if (_viewerHandle == IntPtr.Zero) return;
      // Mouse events land on the full-res canvas, so this is the only place
      // that needs the scaled pixel count.
      int canvasW = Math.Max(1, _canvas.Size.Width);
      int canvasH = Math.Max(1, _canvas.Size.Height);
      float dpr = _interacting ? INTERACTIVE_SCALE : 1f;
      // The size is truncated, not rounded, and floored at 1, so a 3 px canvas at 0.25 still asks
      // for a 1 px frame, never 0.
      uint w = (uint)Math.Max(1, (int)(canvasW * dpr));
      uint h = (uint)Math.Max(1, (int)(canvasH * dpr));
      ObsariaViewerGpuInterop.ObsariaViewerGpu_SetSize(_viewerHandle, w, h);
    }

    void MarkInteracting()
    {
      // Stopping and then starting again restarts the countdown, so the window returns to full
      // resolution only IDLE_DELAY_SECONDS after the last input, not after the first.
      _idleTimer.Stop();   // restart the idle countdown
      _idleTimer.Start();
      // PushSize runs only on the edge into interacting, so repeated input does not resend the
      // size every event.
      if (!_interacting)
      {
        _interacting = true;
        PushSize();
      }
    }

    void OnIdleTick(object sender, EventArgs e)
    {
      _idleTimer.Stop();
      if (_interacting)
      {
        _interacting = false;
        PushSize();
      }
    }

    // ------------------------------------------------------------
    // Paint canvas → blit the latest BGRA8 buffer
    // ------------------------------------------------------------

    void OnCanvasPaint(object sender, PaintEventArgs e)
    {
      // The gizmo, slider and legend are drawn only once a frame exists. The notice is drawn
      // either way, so start-up messages show on a blank canvas.
      if (_bitmap is { } bitmap)
      {
        // What Eto paints here is whatever comes back as BGRA8, stretched
        // over the canvas with the default interpolation.
        e.Graphics.ImageInterpolation = ImageInterpolation.Default;
        e.Graphics.DrawImage(
          bitmap,
          0, 0, _canvas.Size.Width, _canvas.Size.Height);

        // Overlays go over the rendered image. An exception must not fail
        // this paint callback, or Eto cancels the event and can blank the
        // whole canvas.
        SafeDraw("section gizmo draw", ref _gizmoErrorLogged, () => DrawGizmo(e.Graphics));
        SafeDraw("overhang slider draw", ref _overhangSliderErrorLogged, () => DrawOverhangSlider(e.Graphics));
        SafeDraw("thickness legend draw", ref _thicknessLegendErrorLogged, () => DrawThicknessLegend(e.Graphics));
      }

      // Drawn whether or not there is an image to draw over.
      SafeDraw("notice draw", ref _noticeErrorLogged, () => DrawNotice(e.Graphics));
    }

    // Runs one paint-time overlay, containing any exception and logging it once
    // per session under `what`. An exception must not fail the paint
    // callback, or Eto cancels the event and can blank the whole canvas.
    void SafeDraw(string what, ref bool logged, Action draw)
    {
      try { draw(); }
      catch (Exception ex)
      {
        if (logged) return;

        logged = true;
        RhinoApp.WriteLine($"Morphé GPU viewer: {what} error ({ex.GetType().Name}: {ex.Message}).");
      }
    }

    // ------------------------------------------------------------
    // Live polling — 60 Hz PollOnce + status line.
    // ------------------------------------------------------------

    void OnPollTick(object sender, EventArgs e)
    {
      try { PollOnce(); }
      catch (Exception ex)
      {
        // An exception that escaped PollOnce usually means the native runtime
        // does not match the C# side. Stop the timer so the window stops
        // burning CPU on it.
        _pollTimer?.Stop();
        RhinoApp.WriteLine(
          $"Morphé GPU viewer: live preview stopped after an error ({ex.GetType().Name}: {ex.Message}). " +
          "If this followed a plugin update, rebuild ObsariaRuntime.dll so its FFI matches the C# side.");
      }
    }

    void PollOnce()
    {
      if (_viewerHandle == IntPtr.Zero) return;
      // The start state is read before the frame so that the status line and notice in this same
      // tick reflect a state that has just settled.
      RefreshStartState();

      int canvasW = Math.Max(1, _canvas.Size.Width);
      int canvasH = Math.Max(1, _canvas.Size.Height);

      // The scratch buffer is sized for the full canvas; the viewer reports
      // the dimensions of what it wrote.
      int bufBytes = canvasW * canvasH * 4;
      if (_scratch == null || _scratch.Length < bufBytes)
        _scratch = new byte[bufBytes];

      uint outW = 0, outH = 0;
      int result;
      // The buffer is pinned only for the duration of the native call, so the GC cannot move it
      // while native code writes into it. Free runs even if the call throws.
      var pinned = GCHandle.Alloc(_scratch, GCHandleType.Pinned);
      try
      {
        result = ObsariaViewerGpuInterop.ObsariaViewerGpu_TryGetLatest(
          _viewerHandle,
          pinned.AddrOfPinnedObject(),
          (uint)_scratch.Length,
          ref outW,
          ref outH,
          ref _lastEpoch);
      }
      finally { pinned.Free(); }

      // Zero is treated as "no new frame". The bitmap and axes stay as they were, and only the
      // status line refreshes.
      if (result == 0)
      {
        UpdateStatusLabel();
        return;
      }

      // Pull the current view axes so the gizmo tracks the rotated camera.
      try
      {
        // The view axes are refreshed only when a new frame arrives. Missing entry points leave
        // the previous axes in place.
        var axesPinned = GCHandle.Alloc(_viewAxes, GCHandleType.Pinned);
        try
        {
          ObsariaViewerGpuInterop.ObsariaViewerGpu_GetViewAxes(
            _viewerHandle, axesPinned.AddrOfPinnedObject());
        }
        finally { axesPinned.Free(); }
      }
      catch (EntryPointNotFoundException) { /* older runtime — keep last frame's axes */ }

      // The bitmap is recreated only when the frame size changes. The switch between interactive
      // and full resolution is one such change.
      if (_bitmap is null || _bufW != outW || _bufH != outH)
      {
        _bitmap?.Dispose();
        _bitmap = new Bitmap((int)outW, (int)outH, PixelFormat.Format32bppRgba);
        _bufW = outW;
        _bufH = outH;
      }

      using (var data = _bitmap.Lock())
      {
        int rowBytes = (int)outW * 4;
        int stride = data.ScanWidth;
        IntPtr dst = data.Data;
        // Rows are copied one at a time because the locked bitmap's ScanWidth can be wider than
        // outW*4. A single block copy would shear the image.
        for (uint row = 0; row < outH; row++)
        {
          Marshal.Copy(
            _scratch,
            (int)row * rowBytes,
            dst + (int)row * stride,
            rowBytes);
        }
      }

      _canvas.Invalidate();
      UpdateStatusLabel();
    }

    // Status line and notice: frame time or start state, plus the viewer's
    // diagnostic when there is one.
    void UpdateStatusLabel()
    {
      var ms = ObsariaViewerGpuInterop.ObsariaViewerGpu_LastRenderTime(_viewerHandle) * 1000.0f;

      string timing;
      string diag;
      switch (StartState)
      {
        case ObsariaViewerGpuStart.Opening: timing = OPENING_STATUS; break;
        case ObsariaViewerGpuStart.Failed: timing = FAILED_STATUS; break;
        default: timing = $"{ms:F1} ms"; break;
      }

      switch (StartState)
      {
        case ObsariaViewerGpuStart.Opening: diag = string.Empty; break;

        // A window that never opened has no pipeline to report on, so the
        // start error is the whole story.
        case ObsariaViewerGpuStart.Failed: diag = StartError; break;
        default: diag = ObsariaViewerGpuInterop.GetDiagnostic(_viewerHandle) ?? string.Empty; break;
      }

      // While Opening, the notice shows the fixed progress text. Otherwise it shows the
      // diagnostic, and an empty diagnostic hides the notice.
      var notice = StartState == ObsariaViewerGpuStart.Opening ? OPENING_NOTICE : diag;
      if (notice != _notice)
      {
        _notice = notice;
        // The flag is reset until the next paint proves the new notice fits. Until then the status
        // line also carries the diagnostic.
        _noticeDrawn = false;
        _canvas.Invalidate();
      }

      // Once the notice is on screen it says everything the status line would;
      // the diagnostic goes to the status line only when the window is too
      // small to fit a notice.
      if (!string.IsNullOrEmpty(diag) && !_noticeDrawn)
      {
        // One line, so a long diagnostic cannot push the frame time off.
        if (diag.Length > DIAG_MAX_CHARS) diag = diag.Substring(0, DIAG_MAX_CHARS - DIAG_ELLIPSIS) + "...";

        _statusLabel.Text = timing + " · " + diag;
        _statusLabel.TextColor = Colors.OrangeRed;
      }
      else
      {
        _statusLabel.Text = timing;
        _statusLabel.TextColor = SystemColors.ControlText;
      }
    }

    /// <summary>
    /// Whether the preview got going, and what it ended up with. Read on the UI
    /// thread; changes from `Opening` exactly once, as read from the viewer
    /// in RefreshStartState.
    /// </summary>
    public ObsariaViewerGpuStart StartState { get; private set; } = ObsariaViewerGpuStart.Opening;

    /// <summary>Why a viewer failed to start. Empty while it can still open.</summary>
    public string StartError { get; private set; } = string.Empty;

    /// <summary>
    /// Raised once when the start state leaves `Opening` — fired from the
    /// 60 Hz poll.
    /// </summary>
    public event EventHandler StartSettled;

    void RefreshStartState()
    {
      // Once StartState has left Opening it is never read from the viewer again, so StartSettled
      // and the title suffix fire at most once.
      if (StartState != ObsariaViewerGpuStart.Opening) return;

      var state = ObsariaViewerGpuInterop.ObsariaViewerGpu_GetStartState(_viewerHandle);
      if (state == ObsariaViewerGpuStart.Opening) return;

      if (state == ObsariaViewerGpuStart.Failed)
        StartError = StartErrorSentence(ObsariaViewerGpuInterop.GetStartError(_viewerHandle));

      if (state == ObsariaViewerGpuStart.Software)
        Title += SOFTWARE_TITLE_SUFFIX;

      StartState = state;
      StartSettled?.Invoke(this, EventArgs.Empty);
    }

    static string StartErrorSentence(string reason)
    {
      return "The 3D Preview could not start: " + (string.IsNullOrEmpty(reason) ? "the reason is unknown" : reason) + ". " +
             "Update the graphics driver and restart Rhino. " + GRAPHICS_REQUIREMENT;
    }

    // ------------------------------------------------------------
    // Cleanup
    // ------------------------------------------------------------

    void ReleaseHandle()
    {
      if (_viewerHandle != IntPtr.Zero)
      {
        ObsariaViewerGpuInterop.ObsariaViewerGpu_Destroy(_viewerHandle);
        // The handle is cleared after destroy, so repeated releases from Closed, Dispose and the
        // finalizer call destroy at most once.
        _viewerHandle = IntPtr.Zero;
      }
    }

    void DisposeNative()
    {
      // The timers are stopped before the handle goes, so no tick calls the viewer with a
      // destroyed handle.
      _pollTimer?.Stop();
      _idleTimer?.Stop();
      ReleaseHandle();
      _bitmap?.Dispose();
      _bitmap = null;
      _labelFont?.Dispose();
      _labelFont = null;
      _readoutFont?.Dispose();
      _readoutFont = null;
      _noticeFont?.Dispose();
      _noticeFont = null;
    }

    protected override void Dispose(bool disposing)
    {
      // Finalization only releases the native handle. Managed objects such as bitmaps and fonts
      // are touched only on the disposing path.
      if (disposing) DisposeNative();
      else ReleaseHandle();
      base.Dispose(disposing);
    }

    // Safety net: if Dispose never ran, the native viewer is still released.
    // ReleaseHandle skips the FFI when the handle was already released.
    ~ObsariaViewerGpuWindow() { ReleaseHandle(); }
  }
}
