/*
 * Turns an ImageIconType into a display label for one-way bindings.
 */
using System;
using System.Windows;
using System.Windows.Data;
using MIRONO.Client.Domain;

namespace MIRONO.Presentation.Controls.WellMap
{
    public class ImageIconToTextConverter : IValueConverter
    {
        /// <summary>
        /// Maps Available and Imported to their names and any other value to "None". Unboxing
        /// throws if value is not an ImageIconType.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            ImageIconType type = (ImageIconType)value;
            if (type == ImageIconType.Available)
            {
                return "Available";
            }
            else if (type == ImageIconType.Imported)
            {
                return "Imported";
            }
            else
                return "None";
        }

        /// <summary>
        /// Always returns null, so a binding cannot write back through this converter.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
