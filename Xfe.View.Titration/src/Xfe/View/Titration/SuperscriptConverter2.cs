/*
 * Builds the exponent text shown beside an axis label's base from BasescriptConverter. In linear
 * scale mode, the exponent is read from the invariant "E" form, or counted by scaling a value
 * between 0 and 1 up by tens. In the other mode, it is derived from where the digit 1 sits in the
 * text. Values with no exponent give an empty string, and null gives Binding.DoNothing.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

using Xfe.View.Titration;
using MIRONO.Presentation.Controls.LineChart;

namespace Xfe.View.Titration
{
    public class SuperscriptConverter2 : IValueConverter
    {
        public object Convert(Object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                Double d = (Double)value;
                // ToString uses the invariant culture, and the "E" and "." checks below depend on
                // that text form; tiny values come out as, for example, "1E-05".
                String strvalue = d.ToString(CultureInfo.InvariantCulture);

                if (AxisType.ScaleMode == Infragistics.Controls.Charts.NumericScaleMode.Linear)
                {
                    if (strvalue.Contains("E"))
                    {
                        // The text after "E" is split on '-', so "1E-05" gives "05", then "5" once
                        // the single leading zero is removed, and the method returns "-5".
                        String returnvalue = strvalue.Split('E')[1].Split('-')[1];
                        if (returnvalue.StartsWith("0"))
                            returnvalue = returnvalue.Substring(1);
                        return "-" + returnvalue;
                    }
                    else if (strvalue.Contains(".") && d > 0.0 && d<1.0)
                    {
                        int count=0;
                        // count is the number of multiplications by ten needed to reach at least
                        // 1: 0.05 takes two and gives "-2".
                        while(d<1.0)
                        {
                          d *= 10.0;
                          count++;
                        }
                        return "-" + count.ToString();
                    }
                    else
                        return "";
                }
                else
                {
                    if (d >= 1.0)
                    {
                        // The result is the number of characters after the first '1', so "1000"
                        // gives "3"; text with no '1' gives "".
                        if (strvalue.Contains("1"))
                        {
                            var count = strvalue.Split('1')[1].Length;
                            return count.ToString();
                        }
                        return "";
                    }
                    else
                    {
                        if (strvalue.Contains("."))
                        {
                            // Counts the digits between the point and the first '1', plus one:
                            // "0.001" gives "-3".
                            var count = strvalue.Split('.')[1].Split('1')[0].Count()+1;
                            return "-"+count.ToString();
                        }
                        else if (strvalue.Contains("E"))
                        {
                            // Reached only for values below 1 whose text has no point, such as
                            // "1E-07", which gives "-7"; zero has neither character and gives "".
                            String returnvalue = strvalue.Split('E')[1].Split('-')[1];
                            if (returnvalue.StartsWith("0"))
                                returnvalue = returnvalue.Substring(1);
                            return "-" + returnvalue;
                        }
                        else
                            return "";
                    }
                }
            }
            else
            {
                // Binding.DoNothing leaves the target unchanged instead of showing an empty
                // exponent.
                return Binding.DoNothing;
            }
        }
        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
