/*
 * Picks a text brush for a date display string, using gray for the placeholder or an empty value
 * and a dark color for an actual entry.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Presentation.Infrastructure.Helpers
{
    public class DateToBrushConverter : IValueConverter
    {
        public object Convert(
            object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            SolidColorBrush brush = null;
            try
            {
                string val = (string)value;
                // Null or exactly "Select a Date" (case-sensitive) gives the placeholder gray; any
                // other string gives the dark color. A value that is not a string fails the cast,
                // is logged, and returns null.
                if (val == null || string.Compare("Select a Date", val) == 0)
                {
                    // Gray
                    brush = new SolidColorBrush(Color.FromRgb(193, 198, 200));
                }
                else
                {
                    // Dark Gray Blue
                    brush = new SolidColorBrush(Color.FromRgb(56, 67, 80));
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception); 
            }

            return brush;
        }

        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            // One-way only; ConvertBack returns null.
            return null;
        }
    }
}
