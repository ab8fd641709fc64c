/*
 * Formats a double for display, switching to short scientific notation for small nonzero values,
 * and parses text back into a double.
 */
using System;
using System.Windows.Data;
using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Presentation.Infrastructure.Converters
{
    public class ScientificNotationConverter : IValueConverter
    {
        public object Convert(
            object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            string result = "";
            try
            {
                // Unboxing needs a boxed double; an int or null fails, is logged, and yields an
                // empty string.
                double val = (double)value;

                // Nonzero values strictly between -0.01 and 0.01 get a one-decimal mantissa, e.g.
                // 0.00123 gives "1.2e-3"; all others use N2 in the current culture, e.g. 1234.5
                // gives "1,234.50".
                result = val.ToString(val != 0 && val < 0.01 && val > -0.01 ? "0.0e-0" : "N2");

            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
            return result;
        }

        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            try
            {
                double intValue = 0;
                // Unparseable text leaves 0, so it becomes 0.0 rather than an error; a null value
                // throws, is logged, and returns null.
                Double.TryParse(value.ToString(), out intValue);
                return intValue;

            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }

            return null;
        }
    }
}
