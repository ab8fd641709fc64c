/*
 * Formats a double like ScientificNotationConverter but shows "N/A" for exactly zero, and parses
 * text back into a double.
 */
using System;
using System.Windows.Data;
using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Presentation.Infrastructure.Converters {
    public class ScientificNotationConverterNoZero : IValueConverter {
        #region IValueConverter Members

        public object Convert(
          object value,
          Type targetType,
          object parameter,
          System.Globalization.CultureInfo culture) {
            string result = "";
            try {
                double val = (double)value;

                // Zero shows "N/A"; any other value formats as usual, e.g. -0.004 gives "-4.0e-3"
                // and 12 gives "12.00"; a non-double value is logged and yields an empty string.
                if (((double)value) == 0)
                    result = "N/A";
                else {
                    result = val.ToString(val != 0 && val < 0.01 && val > -0.01 ? "0.0e-0" : "N2");
                }

            } catch (Exception exception) {
                ExceptionHelper.HandleException(exception);
            }

            return result;
        }

        public object ConvertBack(
          object value,
          Type targetType,
          object parameter,
          System.Globalization.CultureInfo culture) {
            try {
                double intValue = 0;
                // Unparseable text becomes 0.0, so "N/A" typed back becomes 0; a null value
                // throws, is logged, and returns null.
                Double.TryParse(value.ToString(), out intValue);
                return intValue;
            } catch (Exception exception) {
                ExceptionHelper.HandleException(exception);
            }

            return null;
        }

        #endregion
    }
}
