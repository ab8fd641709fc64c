using System;

using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace Xfe.View.Titration
{
    public class DoseValueConverter : IValueConverter
    {
        /// <summary>
        /// Values below 0.01 (except 0) and values of 10000 or more are shown in scientific form.
        /// Others use two decimals, so 0 gives "0.00" and null gives "".
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string st = "";
            if (value != null)
            {
                double dd = (double)value;
                if ((dd < 0.01 && dd != 0) || (dd >= 10000))
                {
                    // Invariant culture keeps "." as the decimal sign and "e" as the separator
                    // that Split depends on.
                    st = dd.ToString("e2", CultureInfo.InvariantCulture);

                    string[] str = st.Split('e');
                    String st2 = str[1];
                    // Removes the sign and leading zeros but always keeps at least one character:
                    // "1.23e-005" becomes "1.23e-5", and "1.23e+004" becomes "1.23e+4".
                    while ((st2.StartsWith("0") || st2.StartsWith("-") || st2.StartsWith("+")) && st2.Length>1)
                    {
                        st2= st2.Substring(1);
                    }

                    if (st2 == "0")
                        st = str[0];
                    else if (str[1].StartsWith("-"))
                        st = str[0] + "e-" + st2;
                    else if (str[1].StartsWith("+"))
                        st = str[0] + "e+" + st2;
                    else
                        st = str[0] + "e" + st2;
                }
                else
                {
                    st = dd.ToString("F2", CultureInfo.InvariantCulture);
                }
            }
            return st;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

    }
 
}
