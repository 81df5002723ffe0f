/*
 * Previews a scalar field in the viewport as a false-coloured mesh, contour polylines and a
 * screen-space colour bar. Subclasses fill _previewMesh and set _colourMap. To redraw contours
 * they call ClearContours, then BuildContours once for each grid of values. DrawViewportMeshes
 * then draws whatever those fields hold, and the context menu toggles the contours and colour bar.
 * BuildContours runs marching squares over a row-major vertex grid, interpolating each crossing
 * linearly along the cell edges. AutoRampScale turns a high percentile of the field magnitudes
 * into a colour scale factor.
 */
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Undo;
using GH_IO.Serialization;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Obsaria
{
    public abstract class BaseFieldPreviewer : ObsariaComponent
    {
        /// <summary>
        /// Drawn with DrawMeshFalseColors, so its vertex colours carry the field colouring.
        /// ClippingBox also reads it.
        /// </summary>
        protected Rhino.Geometry.Mesh _previewMesh = new();

        /// <summary>
        /// Receives segments for contour levels at or below zero. Level zero itself is never built,
        /// so in practice this holds the negative levels.
        /// </summary>
        protected readonly List<Polyline> _contoursInside = new();

        protected readonly List<Polyline> _contoursOutside = new();
        
        /// <summary>
        /// Both the colour bar labels and its swatches sample this map between MinValue and
        /// MaxValue.
        /// </summary>
        protected IColourMap _colourMap = new ColourMap(-5, 5, PresetColourMaps.CoolWarm);

        protected bool _showColourBar = true;

        protected bool _showContours = true;

        protected readonly SectionPlaneOption _section = new();

        public override bool IsPreviewCapable => true;

        protected const int _colourBarXCoord = 5;

        protected const int _colourBarYCoord = 25;

        protected const int _colourBarIntervals = 11;

        protected const int _colourBarHeight = 165;

        protected const int _colourBarWidth = 74;

        protected const int _contourWidth = 1;

        protected static readonly Color _contourColourInside = Color.FromArgb(89, 112, 227);

        protected static readonly Color _contourColourOutside = Color.FromArgb(128, 128, 128);

        public BaseFieldPreviewer(string name, string nickname, string description, string category, string subcategory) : base(name, nickname, description, category, subcategory) { }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager) { }

        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            if (Hidden || !IsPreviewCapable) { return; }

            base.DrawViewportMeshes(args);

            if (_previewMesh != null) { args.Display.DrawMeshFalseColors(_previewMesh); }

            if (_showContours) { DrawDistanceContours(args); }

            if (_showColourBar) { DrawColourbar(args); }
        }

        /// <summary>
        /// The bar sits in the top-right corner. For an 800-pixel-wide viewport, xOffset = 800 - 74
        /// - 5 = 721. In a viewport narrower than 84 pixels it is clamped to the left margin of 5.
        /// </summary>
        protected void DrawColourbar(IGH_PreviewArgs args)
        {
            if (Hidden || !IsPreviewCapable) { return; }

            int xOffset = Math.Max(_colourBarXCoord, args.Viewport.Size.Width - _colourBarWidth - _colourBarXCoord);
            int yOffset = _colourBarYCoord;

            args.Display.Draw2dRectangle(new Rectangle(xOffset, yOffset, _colourBarWidth, _colourBarHeight), Color.Black, 3, Color.White);

            // 11 rows of 15 pixels make 165 pixels, matching _colourBarHeight. A 37-pixel label
            // cell plus a 37-pixel swatch makes 74 pixels, matching _colourBarWidth.
            int intervalHeight = 15;
            int textWidth = 37;

            for (int i = 0; i < _colourBarIntervals; ++i)
            {
                // Spreads the rows evenly from MinValue to MaxValue. With the default map of -5 to
                // 5, row i shows -5 + i, so the rows run from -5 to 5 in steps of 1.
                float val = (i / (float)(_colourBarIntervals - 1)) * (_colourMap.MaxValue - _colourMap.MinValue) + _colourMap.MinValue;
                Color colour = _colourMap.GetColourAt(val);

                args.Display.Draw2dRectangle(new Rectangle(xOffset, yOffset + i * intervalHeight, textWidth, intervalHeight), Color.Black, 1, Color.Transparent);
                args.Display.Draw2dText((val).ToString("F2"), Color.Black, new Point2d(xOffset + 2, yOffset + 2 + i * intervalHeight), false, intervalHeight);

                args.Display.Draw2dRectangle(new Rectangle(xOffset + textWidth, yOffset + i * intervalHeight, textWidth, intervalHeight), Color.Black, 1, colour);
            }
        }

        /// <summary>
        /// Each stored segment is drawn as it stands. Negative levels use the blue colour and
        /// positive levels the grey one.
        /// </summary>
        protected void DrawDistanceContours(IGH_PreviewArgs args)
        {
            if (Hidden || !IsPreviewCapable) { return; }
            foreach (var contour in _contoursInside)
            {
                args.Display.DrawPolyline(contour, _contourColourInside, _contourWidth);
            }
            foreach (var contour in _contoursOutside)
            {
                args.Display.DrawPolyline(contour, _contourColourOutside, _contourWidth);
            }
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            foreach ((var label, var plane) in SectionPlaneOption.MenuChoices)
            {
                // Each section-plane choice is shown checked when _section reports it as selected.
                // Clicking a choice hands the choice to _section together with this component.
                Menu_AppendItem(menu, label, (s, e) => { _section.Select(this, plane); }, true, _section.IsSelected(plane));
            }
            Menu_AppendSeparator(menu);
            Menu_AppendItem(menu, "Show Colour Bar", (s, e) => { ToggleDisplayOption(ref _showColourBar); }, true, _showColourBar);
            Menu_AppendItem(menu, "Show Contours", (s, e) => { ToggleDisplayOption(ref _showContours); }, true, _showContours);
        }

        /// <summary>
        /// Takes the flag by ref so one helper serves both menu toggles. It expires the preview and
        /// also the solution, so the component recomputes after the change.
        /// </summary>
        private void ToggleDisplayOption(ref bool option)
        {
            option = !option;
            ExpirePreview(true);
            ExpireSolution(true);
        }

        public override bool Write(GH_IWriter writer)
        {
            // The section choice is written before the base data, and Read restores it in the same
            // order.
            _section.Write(writer);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            _section.Read(reader);
            return base.Read(reader);
        }

        /// <summary>
        /// Skips inactive entries, NaN, infinities and magnitudes above 1e20. When nothing remains,
        /// vmin stays +infinity and vmax stays -infinity, so the method returns false. A null
        /// active array means every entry counts.
        /// </summary>
        private static bool TryFiniteExtent(float[] values, bool[] active, out float vmin, out float vmax)
        {
            vmin = float.PositiveInfinity;
            vmax = float.NegativeInfinity;
            for (int i = 0; i < values.Length; i++)
            {
                if (active != null && !active[i]) { continue; }
                float v = values[i];
                if (float.IsNaN(v) || float.IsInfinity(v) || Math.Abs(v) > 1e20f) { continue; }
                if (v < vmin) { vmin = v; }
                if (v > vmax) { vmax = v; }
            }
            return vmin <= vmax;
        }

        /// <summary>
        /// Returns multiplier * 2 / s, where s is the robust peak magnitude. For example, s = 4
        /// with multiplier 1 gives 0.5. It returns 1 when s is below 1e-9, for instance when no
        /// value is usable, and the result never falls below 1e-6.
        /// </summary>
        protected static float AutoRampScale(float[] values, bool[] active, double multiplier)
        {
            float s = RobustMaxAbs(values, active);
            if (s < 1e-9f) { return 1f; }

            float k = (float)multiplier * 2f / s;

            return k > 1e-6f ? k : 1e-6f;
        }

        /// <summary>
        /// Takes the 98th-percentile absolute value rather than the maximum, so a few spikes do not
        /// set the scale. With 101 usable values, the index is (int)(0.98 * 100) = 98, which
        /// ignores the two largest.
        /// </summary>
        private static float RobustMaxAbs(float[] values, bool[] active)
        {
            var mags = new List<float>(values.Length);
            for (int i = 0; i < values.Length; i++)
            {
                if (active != null && !active[i]) { continue; }
                float v = values[i];
                if (float.IsNaN(v) || float.IsInfinity(v) || Math.Abs(v) > 1e20f) { continue; }
                mags.Add(Math.Abs(v));
            }
            if (mags.Count == 0) { return 0f; }
            mags.Sort();
            int hi = (int)(0.98 * (mags.Count - 1));
            return mags[hi];
        }

        protected void ClearContours()
        {
            _contoursInside.Clear();
            _contoursOutside.Clear();
        }

        /// <summary>
        /// The grid is row-major with a row stride of vU. Cell (ui, vi) uses vertices vi*vU+ui and
        /// vi*vU+ui+1, plus the same two in the next row. The values and pts arrays must therefore
        /// reach index (cellsV)*vU + cellsU.
        /// </summary>
        protected void BuildContours(float[] values, Point3d[] pts, int vU, int cellsU, int cellsV, double interval, bool[] active)
        {
            if (interval <= 1e-9) { return; }
            if (!TryFiniteExtent(values, active, out float vmin, out float vmax)) { return; }

            // The levels are the multiples of interval inside [vmin, vmax]. For example, vmin =
            // -2.5, vmax = 7 and interval = 2 give kLo = -1 and kHi = 3. That yields levels -2, 2,
            // 4 and 6, since zero is skipped below.
            int kLo = (int)Math.Ceiling(vmin / interval);
            int kHi = (int)Math.Floor(vmax / interval);
            // Caps the work at about 500 levels. Each level scans every cell.
            if (kHi - kLo > 500)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Contour Interval {interval:G3} is too small for the value range " +
                    $"({vmin:G3}..{vmax:G3}) — it would draw {kHi - kLo + 1} lines. Increase it.");
                return;
            }

            for (int k = kLo; k <= kHi; k++)
            {
                if (k == 0) { continue; }
                AddContourLevel(values, pts, vU, cellsU, cellsV, k * (float)interval, active);
            }
        }

        /// <summary>
        /// The corners are walked around the cell in the order a, b, c, d, so the crossings come
        /// out in edge order. A cell is skipped unless all four of its corners are active.
        /// </summary>
        private void AddContourLevel(float[] v, Point3d[] p, int vU, int cellsU, int cellsV, float level, bool[] active)
        {
            var target = level <= 0f ? _contoursInside : _contoursOutside;
            var cross = new List<Point3d>(4);
            for (int vi = 0; vi < cellsV; vi++)
            {
                for (int ui = 0; ui < cellsU; ui++)
                {
                    int a = vi * vU + ui;
                    int b = a + 1;
                    int c = a + vU + 1;
                    int d = a + vU;
                    if (active != null && !(active[a] && active[b] && active[c] && active[d])) { continue; }

                    cross.Clear();
                    AddCrossing(cross, v[a], v[b], p[a], p[b], level);
                    AddCrossing(cross, v[b], v[c], p[b], p[c], level);
                    AddCrossing(cross, v[c], v[d], p[c], p[d], level);
                    AddCrossing(cross, v[d], v[a], p[d], p[a], level);
                    if (cross.Count == 2)
                    {
                        AddSegment(target, cross[0], cross[1]);
                    }
                    else if (cross.Count == 4)
                    {
                        AddSegment(target, cross[0], cross[1]);
                        AddSegment(target, cross[2], cross[3]);
                    }
                }
            }
        }

        /// <summary>
        /// An edge crosses the level only when exactly one endpoint is strictly below it, so a
        /// value equal to the level counts as above. For example, va = -1, vb = 3 and level 0 give
        /// t = 0.25, a quarter of the way from pa. A near-zero difference falls back to the
        /// midpoint, and t is clamped to [0, 1].
        /// </summary>
        private static void AddCrossing(List<Point3d> list, float va, float vb, Point3d pa, Point3d pb, float level)
        {
            bool below_a = va < level;
            bool below_b = vb < level;
            if (below_a == below_b) { return; }
            float denom = va - vb;
            double t = Math.Abs(denom) < 1e-12f ? 0.5 : (va - level) / denom;
            if (t < 0) { t = 0; }
            else if (t > 1) { t = 1; }
            list.Add(pa + (pb - pa) * t);
        }

        /// <summary>
        /// Each segment is stored as its own two-point polyline, and segments are never joined.
        /// Segments shorter than 1e-12 are dropped.
        /// </summary>
        private static void AddSegment(List<Polyline> target, Point3d p0, Point3d p1)
        {
            if (p0.DistanceTo(p1) < 1e-12) { return; }
            var polyline = new Polyline();
            polyline.Add(p0);
            polyline.Add(p1);
            target.Add(polyline);
        }

        public override BoundingBox ClippingBox => _previewMesh.GetBoundingBox(true);
    }
}
