/*
 * Maps a float value to a colour over a stated minimum-to-maximum range.
 */
using System.Drawing;
using Obsaria.Geometry;

namespace Obsaria
{
    public interface IColourMap
    {
        float MinValue { get; }
        float MaxValue { get; }
        Color GetColourAt(float value);
    }
}
