// Stand-in for Grasshopper (the host kernel), written for this project's build and tests.
// The canvas: a WinForms control showing a document's objects (each drawn by its attributes,
// laid out in a row), and the skin colours they draw with.
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel;

namespace Grasshopper.GUI.Canvas
{
    public enum GH_CanvasChannel
    {
        Objects = 20,
    }

    public class GH_PaletteStyle
    {
        public GH_PaletteStyle(Color fill, Color edge, Color text)
        {
            Fill = fill;
            Edge = edge;
            Text = text;
        }

        public Color Fill { get; set; }
        public Color Edge { get; set; }
        public Color Text { get; set; }
    }

    public static class GH_Skin
    {
        public static GH_PaletteStyle palette_normal_standard = new GH_PaletteStyle(Color.FromArgb(200, 200, 200), Color.FromArgb(50, 50, 50), Color.Black);

        public static GH_PaletteStyle palette_normal_selected = new GH_PaletteStyle(Color.FromArgb(120, 220, 60), Color.FromArgb(0, 60, 0), Color.Black);
    }

    public class GH_Canvas : Control
    {
        private GH_Document m_document;

        public GH_Canvas()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(212, 208, 200);
        }

        /// <summary>The document shown; setting it redraws the canvas.</summary>
        public GH_Document Document
        {
            get => m_document;
            set
            {
                m_document = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (m_document == null)
                return;
            float x = 20f;
            foreach (var obj in m_document.Objects)
            {
                var attributes = obj.Attributes;
                if (attributes == null)
                    continue;
                if (attributes.Pivot.IsEmpty)
                    attributes.Pivot = new PointF(x, 20f);
                attributes.PerformLayout();
                attributes.RenderToCanvas(this, e.Graphics, GH_CanvasChannel.Objects);
                x = System.Math.Max(x, attributes.Bounds.Right + 20f);
            }
        }
    }
}
