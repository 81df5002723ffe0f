// ObsariaLogoAttributes.cs
using System.Drawing;
using System.Drawing.Drawing2D;

using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Obsaria
{
    /// <summary>
    /// Canvas attributes that draw an ObsariaLogo as a scaled image, or a placeholder when no image
    /// is found.
    /// </summary>
    internal sealed class ObsariaLogoAttributes : GH_Attributes<ObsariaLogo>
    {
        public ObsariaLogoAttributes(ObsariaLogo owner) : base(owner)
        {
        }

        /// <summary>
        /// With neither grip, nothing can be wired into or out of the logo.
        /// </summary>
        public override bool HasInputGrip  => false;
        public override bool HasOutputGrip => false;

        /// <summary>
        /// The image is looked up on every access and may be null; both Layout and Render handle
        /// that case.
        /// </summary>
        private static Bitmap Artwork => ObsariaIcons.Get("Obsaria-Logo");

        protected override void Layout()
        {
            var art    = Artwork;
            float w    = Owner.Width;
            // The height keeps the image's aspect ratio: a width of 200 and a 400×100 image give
            // 50. With no usable image it is half the width.
            float h    = art != null && art.Width > 0 ? w * art.Height / art.Width : w / 2f;
            Bounds     = new RectangleF(Pivot, new SizeF(w, h));
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            // Drawing only on the Objects channel paints the logo once per frame.
            if (channel != GH_CanvasChannel.Objects) return;

            var art = Artwork;
            if (art != null)
            {
                var previous = graphics.InterpolationMode;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(art, Bounds);
                // The interpolation mode is restored because the Graphics object is shared with
                // the rest of the canvas.
                graphics.InterpolationMode = previous;
            }
            else
            {
                // No image: a quiet dashed placeholder with the name where the logo should be.
                using (var dash = new Pen(Color.FromArgb(120, 120, 120)) { DashStyle = DashStyle.Dash })
                    graphics.DrawRectangle(dash, Rectangle.Round(Bounds));
                graphics.DrawString("Morphé", GH_FontServer.Large, Brushes.Gray, Bounds.Location);
            }

            // The selection outline is drawn after either branch, so it sits on top of the image
            // or the placeholder.
            if (Selected)
                using (var pen = new Pen(GH_Skin.palette_normal_selected.Edge, 1f) { DashStyle = DashStyle.Dash })
                    graphics.DrawRectangle(pen, Rectangle.Round(Bounds));
        }
    }
}
