using System.Drawing.Imaging;
using System.IO;

namespace Obsaria
{
    /// <summary>
    /// The icon of the plug-in's own windows, made from <see cref="ObsariaIcons"/>' artwork.
    /// </summary>
    public static class ObsariaWindowIcon
    {
        /// <summary>
        /// The window icon, or null when no artwork ships.
        /// </summary>
        public static Eto.Drawing.Icon Get()
        {
            System.Drawing.Bitmap artwork = ObsariaIcons.Get("Obsaria-Icon-24");
            if (artwork == null)
                return null;
            var stream = new MemoryStream();
            artwork.Save(stream, ImageFormat.Png);
            stream.Position = 0;
            return new Eto.Drawing.Icon(stream);
        }
    }
}
