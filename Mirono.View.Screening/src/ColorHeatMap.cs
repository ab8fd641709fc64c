namespace Mirono.View.Screening
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Media;

    /// <summary>
    /// Colours a value by its place between a minimum and a maximum on a gradient whose colours
    /// are spread evenly from the minimum (first colour) to the maximum (last colour). A value
    /// outside the range takes the end colour and is reported as saturated.
    /// </summary>
    public class ColorHeatMap
    {
        private readonly List<Color> _gradient;

        public ColorHeatMap(List<Color> gradient)
        {
            _gradient = gradient ?? new List<Color>();
        }

        public Color GetColorForValue(double value, double min, double max, out bool isColorSaturated)
        {
            isColorSaturated = value < min || value > max;
            if (_gradient.Count == 0)
            {
                return default(Color);
            }

            if (_gradient.Count == 1 || max <= min)
            {
                return _gradient[0];
            }

            double position = (Math.Min(Math.Max(value, min), max) - min) / (max - min) * (_gradient.Count - 1);
            int index = Math.Min((int)Math.Floor(position), _gradient.Count - 2);
            double fraction = position - index;
            Color from = _gradient[index];
            Color to = _gradient[index + 1];
            return Color.FromArgb(
                Blend(from.A, to.A, fraction),
                Blend(from.R, to.R, fraction),
                Blend(from.G, to.G, fraction),
                Blend(from.B, to.B, fraction));
        }

        private static byte Blend(byte from, byte to, double fraction)
        {
            return (byte)Math.Round(from + ((to - from) * fraction));
        }
    }
}
