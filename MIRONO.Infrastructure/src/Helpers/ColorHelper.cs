/*
 * Converts between hex strings, RGB byte arrays, WPF colors and brushes, and GDI+ brushes, and
 * also makes random colors. Hex parsing reads the first six characters as RR GG BB pairs. The
 * byte-array methods read the first three elements as R, G, B. PickRandomColorString sends a
 * random color through ByteArrayToString, which gives six lowercase hex digits that
 * GetBrushFromString can parse back.
 */
using System;
using System.Windows.Media;

namespace MIRONO.Infrastructure.Helpers
{
    public static class ColorHelper
    {
        #region Fields

        /// <summary>
        /// Created once, so successive random colors come from one sequence instead of a new seed
        /// on each call.
        /// </summary>
        private static Random _RandomColor = new Random();

        #endregion Fields

        #region Methods

        public static SolidColorBrush GetBrushFromString(string colorString)
        {
            // A null or empty string falls back to light cyan without any parsing.
            if (String.IsNullOrEmpty(colorString))
            {
                return new SolidColorBrush(Colors.LightCyan);
            }
            SolidColorBrush brush = new SolidColorBrush();
            // Each channel is two hex digits read in base 16. For example, "ff8000" gives R=255,
            // G=128, B=0. A string shorter than six characters makes Substring throw, and
            // characters after the sixth are ignored.
            byte R = (byte)Convert.ToUInt32(colorString.Substring(0, 2), 16);
            byte G = (byte)Convert.ToUInt32(colorString.Substring(2, 2), 16);
            byte B = (byte)Convert.ToUInt32(colorString.Substring(4, 2), 16);
            brush.Color = Color.FromRgb(R, G, B);
            return brush;
        }
        public static Color GetColorRGB(byte[] rgb)
        {
            // Only an empty array is special-cased. Any other array needs at least three bytes, or
            // indexing throws.
            if (rgb.Length == 0)
            {
                return Colors.Gray;
            }
            return Color.FromRgb(rgb[0], rgb[1], rgb[2]);
        }

        public static SolidColorBrush GetBrushFromRGB(byte[] rgb)
        {
            if (rgb.Length == 0)
            {
                return new SolidColorBrush(Colors.LightCyan);
            }
            var brush = new SolidColorBrush() { Color = Color.FromRgb(rgb[0], rgb[1], rgb[2]) };
            // Freezing makes the brush read-only, so it can be shared across threads. The
            // light-cyan fallback above is returned unfrozen.
            brush.Freeze();
            return brush;
        }

        public static System.Drawing.Brush GetDrawingColor(byte[] rgb)
        {
            SolidColorBrush brush = GetBrushFromRGB(rgb);
            // Alpha is copied from the WPF color, and both FromRgb and the light-cyan fallback
            // give 255, so the GDI+ brush is opaque.
            return new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(brush.Color.A, brush.Color.R, brush.Color.G, brush.Color.B));
        }

        /// <summary>
        /// This returns Red, Green, Blue
        /// </summary>
        public static Color PickRandomColor()
        {
            return GenerateRandomColor();
        }

        public static string PickRandomColorString()
        {
            Color clr = GenerateRandomColor();
            return ByteArrayToString(new byte[] { clr.R, clr.G, clr.B });
        }

        private static Color GenerateRandomColor()
        {
            byte[] curr_color = new byte[3];
            _RandomColor.NextBytes(curr_color);
            return Color.FromRgb(curr_color[0], curr_color[1], curr_color[2]);
        }

        public static string ByteArrayToString(byte[] ba)
        {
            System.Text.StringBuilder hex = new System.Text.StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
            {
                // The x2 format pads to two digits, so byte 10 becomes "0a" and the output is
                // twice the input length.
                hex.AppendFormat("{0:x2}", b);
            }
            return hex.ToString();
        }

        /// <summary>
        /// Applies the colors RGB in such a way that it tricks the brain and simulates opacity by controlling
        /// white and opaque.
        /// </summary>
        public static byte[] SimulateOpacityForRGBColor(int i, byte[] fullColor, int colorRange)
        {
            // percent is i / colorRange. With colorRange 4 and i 1 it is 0.25. i of 0 keeps the
            // color and i equal to colorRange gives white. Values of i outside 0..colorRange push
            // a channel outside 0..255, and Convert.ToByte then throws.
            double percent = i * (1.0 / colorRange);

            byte rByte = ByteConvert(fullColor[0], percent);
            byte gByte = ByteConvert(fullColor[1], percent);
            byte bByte = ByteConvert(fullColor[2], percent);
            return new byte[] { rByte, gByte, bByte };
        }

        private static byte ByteConvert(byte oldByte, double opacity)
        {
            // Linear blend from the channel toward 255. For 100 at 0.25: (155 * 0.25) + 100 =
            // 138.75, which Convert.ToInt16 rounds to 139.
            return Convert.ToByte(Convert.ToInt16(((255 - oldByte) * opacity) + oldByte));
        }

        #endregion Methods
    }
}
