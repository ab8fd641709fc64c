/*
 * Converts between a byte array of red, green and blue values and a WPF Color, with DarkGray as
 * the fallback.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Presentation.Infrastructure.Helpers
{
    public class RgbArrayToColorConverter : IValueConverter
    {
        public object Convert(
            object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            Color color = Colors.DarkGray;

            try {
                var rgb = (byte[])value;
                // Null falls back to DarkGray; arrays shorter than three bytes or values that are
                // not byte[] throw, are logged, and also give DarkGray. Bytes after index 2 are
                // ignored.
                if (rgb != null)
                    color = Color.FromRgb(rgb[0], rgb[1], rgb[2]);
            } catch (Exception e) {
                ExceptionHelper.HandleException(e);
            }

            return color;
        }

        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Always returns a new three-byte array, so alpha is dropped; a value that is not a
            // Color leaves all zeros.
            var rgb = new byte[3];

            try {
                var item = (Color)value;
                rgb[0] = item.R;
                rgb[1] = item.G;
                rgb[2] = item.B;

            } catch (Exception e) {
                ExceptionHelper.HandleException(e);
            }

            return rgb;
        }
    }
}
