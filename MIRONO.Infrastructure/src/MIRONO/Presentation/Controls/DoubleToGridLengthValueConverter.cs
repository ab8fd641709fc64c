/*
 * WPF binding converter between a double and a GridLength. Convert wraps the number as a
 * pixel-sized GridLength, and ConvertBack returns its Value.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MIRONO.Presentation.Controls
{
    public class DoubleToGridLengthValueConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The unboxing cast throws if the bound value is not a boxed double, for example an
            // int or null.
            return new GridLength((double)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only the numeric Value comes back and the unit type is dropped, so a star length 2*
            // converts back to 2.
            return ((GridLength)value).Value;
        }

        #endregion IValueConverter Members
    }
}
