/*
 * Turns an integer tab index into a brush for a binding: index 0 gets one fixed RGB colour and any
 * other integer gets a second one, and converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Presentation.Controls.WellMap
{
    public class TabIndexToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo cultureInfo)
        {
            SolidColorBrush fill = null;
            try
            {
                // A null or non-integer value makes this cast throw, so the handler reports it and
                // the method returns null.
                var tabIndexValue = (int)value;
                if (tabIndexValue == 0)
                {
                    fill = new SolidColorBrush(Color.FromRgb(253, 184, 0));
                }
                else
                {
                    fill = new SolidColorBrush(Color.FromRgb(250, 82, 54));
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return fill;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way bindings work with this converter.
            throw new NotSupportedException();
        }
    }
}
