/*
 * Maps a scalar to a colour by linear interpolation between colour stops. ColourMap spreads
 * equally spaced colours over a fixed value range. SignedRamp compresses signed distances through
 * tanh and blends separate interior and exterior stop lists. PresetColourMaps supplies ready stop
 * lists for both. Values outside the range clamp to the end colours, NaN gives black, and
 * interpolated results have alpha 255.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Obsaria
{
    /// <summary>
    /// Base for all colourmap types.
    /// </summary>
    public readonly struct ColourMap : IColourMap
    {
        private readonly float _minValue;
        private readonly float _maxValue;
        /// <summary>
        /// Range width cached once; the constructor requires it to be positive, so GetColourAt
        /// never divides by zero or a negative.
        /// </summary>
        private readonly float _domain;
        private readonly IReadOnlyList<Color> _colours;

        public float MinValue => _minValue;
        public float MaxValue => _maxValue;

        public ColourMap(float minValue, float maxValue, IEnumerable<Color> colours)
        {
            _minValue = minValue;
            _maxValue = maxValue;
            _domain = maxValue - minValue;
            // ToArray copies the sequence, so later changes to the caller's collection do not
            // reach the map.
            _colours = colours?.ToArray() ?? throw new ArgumentNullException(nameof(colours));

            if (_colours.Count < 2)
                throw new ArgumentException("ColourMap requires at least two colours.", nameof(colours));
            if (_domain <= 0)
                throw new ArgumentException("MaxValue must be greater than MinValue.", nameof(maxValue));
        }

        public Color GetColourAt(float value)
        {
            if (float.IsNaN(value))
                return Color.Black;

            // Example: range 0 to 10, three colours and value 7.5 give t 0.75, scaled 1.5, index 1
            // and localT 0.5, halfway between colours 1 and 2. The clamps above keep index+1 in
            // bounds.
            var t = (value - _minValue) / _domain;
            if (t <= 0f) return _colours[0];
            if (t >= 1f) return _colours[^1];

            var scaled = t * (_colours.Count - 1);
            var index = (int)scaled;
            var localT = scaled - index;

            var a = _colours[index];
            var b = _colours[index + 1];

            // Channels truncate toward zero, and the stops' own alpha is ignored.
            int r = (int)(a.R + (b.R - a.R) * localT);
            int g = (int)(a.G + (b.G - a.G) * localT);
            int bl = (int)(a.B + (b.B - a.B) * localT);

            return Color.FromArgb(255, r, g, bl);
        }
    }

    /// <summary>
    /// Colour map for SDF fields with a significant "zero" isosurface.
    /// </summary>
    public readonly struct SignedRamp : IColourMap
    {
        // Steepness of tanh ramp. Higher is sharper banding at small distances.
        private readonly float _k;
        private readonly IReadOnlyList<(float t, Color c)> _interior;
        private readonly IReadOnlyList<(float t, Color c)> _exterior;
        // Maximum displayed distance: tanh(3) ~ 0.995.
        private readonly float _display;

        public float MinValue => -_display;
        public float MaxValue =>  _display;

        public SignedRamp(
            float k,
            IReadOnlyList<(float t, Color c)> interior,
            IReadOnlyList<(float t, Color c)> exterior)
        {
            // The floor on k keeps _display finite.
            _k = k > 1e-4f ? k : 1e-4f;
            _interior = interior ?? throw new ArgumentNullException(nameof(interior));
            _exterior = exterior ?? throw new ArgumentNullException(nameof(exterior));
            if (_interior.Count < 2 || _exterior.Count < 2)
                throw new ArgumentException("Each side of a SignedRamp needs at least two stops.");
            // Example: k 2 gives a display range of ±1.5, the distance at which the ramp reaches
            // tanh(3).
            _display = 3.0f / _k;
        }

        public Color GetColourAt(float d)
        {
            if (float.IsNaN(d)) return Color.Black;
            // Negative distances sample the interior stops, while zero and positive ones sample
            // the exterior stops. tanh(|d|·k) lies in [0,1), so each stop list should span that
            // range. Example: k 2 and d -0.5 give tanh(1)≈0.76 on the interior list.
            return d < 0f
                ? Sample(_interior, (float)Math.Tanh(-d * _k))
                : Sample(_exterior, (float)Math.Tanh( d * _k));
        }

        /// <summary>
        /// Expects stops sorted by ascending t; the loop takes the first segment whose upper end
        /// reaches t.
        /// </summary>
        private static Color Sample(IReadOnlyList<(float t, Color c)> stops, float t)
        {
            var n = stops.Count - 1;
            if (t <= stops[0].t) return stops[0].c;
            if (t >= stops[n].t) return stops[n].c;

            for (var i = 0; i < n; i++)
            {
                var (t0, c0) = stops[i];
                var (t1, c1) = stops[i + 1];
                if (t > t1) continue;

                var span = t1 - t0;
                // Coincident stops give u 0 and take the lower colour instead of dividing by a
                // near-zero span.
                var u = span < 1e-9f ? 0f : (t - t0) / span;
                return Color.FromArgb(255,
                    (int)(c0.R + (c1.R - c0.R) * u),
                    (int)(c0.G + (c1.G - c0.G) * u),
                    (int)(c0.B + (c1.B - c0.B) * u));
            }

            return stops[n].c;
        }
    }

    /// <summary>
    /// Pre-built colour ramps.
    /// </summary>
    public static class PresetColourMaps
    {
        private static Color FromHex(string hex) => ColorTranslator.FromHtml(hex);

        /// <summary>Helper to build a 3-stop diverging ramp from three colours.</summary>
        public static IReadOnlyList<Color> CreateDiverging(Color neg, Color zero, Color pos) =>
            new List<Color> { neg, zero, pos }.AsReadOnly();

        /// <summary>
        /// Stop order is negative, zero, positive, spread low to high across a ColourMap's range.
        /// </summary>
        public static readonly IReadOnlyList<Color> CoolWarm = CreateDiverging(
            FromHex("#b40426"), Color.White, FromHex("#3b4cc0"));

        /// <summary>
        /// Stops at 0, 0.5 and 1 cover the full tanh output that Sample receives.
        /// </summary>
        public static readonly IReadOnlyList<(float, Color)> SignedInterior = new[]
        {
            (0.000f, FromHex("#697DE6")), (0.5f, FromHex("#DE6E79")), (1.000f, FromHex("#DF8E62")),
        };
        public static readonly IReadOnlyList<(float, Color)> SignedExterior = new[]
        {
            (0.000f, FromHex("#808080")), (0.5f, FromHex("#C0C0C0")), (1.000f, FromHex("#FFFFFF")),
        };
    }
}
