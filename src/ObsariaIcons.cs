using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;

namespace Obsaria
{
    /// <summary>
    /// Loads component icons from embedded resources and converts them to
    /// 32-bit ARGB bitmaps.
    /// </summary>
    public static class ObsariaIcons
    {
        private const string ResourcePrefix = "Obsaria.Icons.";
        private static readonly ConcurrentDictionary<string, Bitmap> Cache =
            new ConcurrentDictionary<string, Bitmap>();

        /// <summary>Bitmap for the concrete component type.</summary>
        public static Bitmap ForType(object instance) =>
            instance == null ? null : Get(instance.GetType().Name);

        /// <summary>Bitmap for a component type name, or null when no artwork ships.</summary>
        public static Bitmap Get(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            // A failed lookup is cached as null as well, so a missing resource is searched for
            // only once per name.
            return Cache.GetOrAdd(name, Load);
        }

        /// <summary>
        /// The resource name takes the form prefix, then type name, then ".png".
        /// </summary>
        private static Bitmap Load(string name)
        {
            using (var stream = typeof(ObsariaIcons).Assembly.GetManifestResourceStream(
                ResourcePrefix + name + ".png"))
            {
                if (stream == null)
                    return null;
                // The copy is cloned as 32-bit ARGB so that it no longer depends on the stream,
                // which is closed once this method returns.
                using (var loaded = new Bitmap(stream))
                {
                    return loaded.Clone(
                        new Rectangle(0, 0, loaded.Width, loaded.Height),
                        PixelFormat.Format32bppArgb);
                }
            }
        }
    }
}
