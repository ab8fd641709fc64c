// Test helper: System.Windows.Media.ColorConverter's parse of "#RRGGBB" and "#AARRGGBB" text, which the group colour palettes use, for Mono runs only.
using System.Globalization;

namespace System.Windows.Media
{
    public class ColorConverter
    {
        public static object ConvertFromString(string value)
        {
            string hex = value.TrimStart('#');
            uint argb = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (hex.Length == 6) argb |= 0xFF000000;
            return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }
    }
}
