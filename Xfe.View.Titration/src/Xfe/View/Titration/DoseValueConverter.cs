/*
 * Formats a dose value as text. Zero and values from 0.01 up to but not including 10000 use two
 * fixed decimals. Every other value, including all negative ones, uses two-decimal scientific
 * notation with its exponent trimmed. Null gives an empty string.
 */
using System;

using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace Xfe.View.Titration
{
    public class DoseValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string text = "";
            if (value != null)
            {
                double dose = (double)value;
                if ((dose < 0.01 && dose != 0) || (dose >= 10000))
                {
                    // The "e2" format writes at least three exponent digits with a sign, so 12345
                    // gives "1.23e+004".
                    text = dose.ToString("e2", CultureInfo.InvariantCulture);

                    string[] parts = text.Split('e');
                    String exponent = parts[1];
                    // Signs and leading zeros are stripped while more than one character remains,
                    // so "+004" becomes "4" and "+000" becomes "0".
                    while ((exponent.StartsWith("0") || exponent.StartsWith("-") || exponent.StartsWith("+")) && exponent.Length>1)
                    {
                        exponent= exponent.Substring(1);
                    }

                    // The sign is taken back from the untrimmed parts[1]; for example, 0.005 gives
                    // "5.00e-3".
                    if (exponent == "0")
                        text = parts[0];
                    else if (parts[1].StartsWith("-"))
                        text = parts[0] + "e-" + exponent;
                    else if (parts[1].StartsWith("+"))
                        text = parts[0] + "e+" + exponent;
                    else
                        text = parts[0] + "e" + exponent;
                }
                else
                {
                    // For example, 5 gives "5.00".
                    text = dose.ToString("F2", CultureInfo.InvariantCulture);
                }
            }
            return text;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

    }
 
}
