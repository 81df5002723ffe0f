// Stand-in for Grasshopper (the host kernel), written for this project's build and tests.
// Canvas attributes: where an object sits on the canvas, whether it is selected, and how it
// draws itself. The stand-in canvas lays objects out and renders them through these.
using System.Drawing;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.Kernel
{
    public interface IGH_Attributes
    {
        IGH_DocumentObject DocObject { get; }
        bool Selected { get; set; }
        PointF Pivot { get; set; }
        RectangleF Bounds { get; set; }
        bool HasInputGrip { get; }
        bool HasOutputGrip { get; }
        void PerformLayout();
        void RenderToCanvas(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel);
    }

    public abstract class GH_Attributes<T> : IGH_Attributes where T : IGH_DocumentObject
    {
        protected GH_Attributes(T owner)
        {
            Owner = owner;
        }

        public T Owner { get; }

        public IGH_DocumentObject DocObject => Owner;

        public bool Selected { get; set; }

        public PointF Pivot { get; set; }

        public RectangleF Bounds { get; set; }

        public virtual bool HasInputGrip => true;

        public virtual bool HasOutputGrip => true;

        public void PerformLayout() => Layout();

        public void RenderToCanvas(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel) => Render(canvas, graphics, channel);

        /// <summary>The default box: 120 × 40 at the pivot.</summary>
        protected virtual void Layout()
        {
            Bounds = new RectangleF(Pivot, new SizeF(120f, 40f));
        }

        /// <summary>The default look: a box with the object's nickname.</summary>
        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel != GH_CanvasChannel.Objects)
                return;
            var bounds = Rectangle.Round(Bounds);
            var palette = Selected ? GH_Skin.palette_normal_selected : GH_Skin.palette_normal_standard;
            using (var fill = new SolidBrush(palette.Fill))
                graphics.FillRectangle(fill, bounds);
            using (var edge = new Pen(palette.Edge))
                graphics.DrawRectangle(edge, bounds);
            using (var text = new SolidBrush(palette.Text))
                graphics.DrawString(Owner.NickName ?? string.Empty, GH_FontServer.Standard, text, Bounds.Location + new SizeF(4f, 4f));
        }
    }

    /// <summary>The attributes components and parameters get unless they make their own.</summary>
    internal sealed class GH_ObjectAttributes : GH_Attributes<IGH_DocumentObject>
    {
        public GH_ObjectAttributes(IGH_DocumentObject owner) : base(owner) { }
    }

    public static class GH_FontServer
    {
        public static Font Standard { get; } = new Font(FontFamily.GenericSansSerif, 8f);

        public static Font Large { get; } = new Font(FontFamily.GenericSansSerif, 14f);
    }
}
