/*
 * Holds the colours and corner radius for a text icon. GenerateIconFromText builds one per call
 * from a ComponentType and reads its background colour, text colour and corner radius to draw the
 * bitmap.
 */
using System.Drawing;

namespace Obsaria
{
    public class IconSettings
    {
        public Color TextColour = Color.Black;
        public Color BackgroundColour = Color.LightGray;

        public float CornerRadius = 4;
        public IconSettings() { }
        public IconSettings(ComponentType componentType) 
        {
            // Only the background colour changes by type. General, and any type not listed, keep
            // the LightGray default, and the text colour and radius keep their initial values.
            switch (componentType)
            {
                case ComponentType.General:
                    break;

                case ComponentType.Field:
                    BackgroundColour = Color.CadetBlue;
                    break;

                case ComponentType.ScalarVolume:
                    BackgroundColour = Color.IndianRed;
                    break;

                case ComponentType.VectorVolume:
                    BackgroundColour = Color.FromArgb(232, 148, 74);
                    break;

                case ComponentType.Implicit:
                    BackgroundColour = Color.LightSeaGreen;
                    break;

                case ComponentType.Implicit_2D:
                    BackgroundColour = Color.DarkSeaGreen;
                    break;
            }
        }
    }
}
