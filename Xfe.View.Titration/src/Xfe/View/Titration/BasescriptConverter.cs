/*
 * Builds the base part of an axis label, the counterpart of the exponent text that
 * SuperscriptConverter2 produces. In logarithmic scale mode every non-null value gives "10".
 * Otherwise, values whose invariant text has an exponent, or that lie strictly between 0 and 1,
 * become a mantissa followed by "x10", or just "10" when the mantissa is 1. Other values pass
 * through as their invariant text. Null returns Binding.DoNothing, so the binding target keeps its
 * current value.
 */
using System;
using System.Globalization;

using System.Windows;
using System.Windows.Data;

using Infragistics.Controls.Charts;
using MIRONO.Presentation.Controls.LineChart;


namespace Xfe.View.Titration
{
    public class BasescriptConverter : IValueConverter
    {
        public object Convert(Object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                // The unboxing cast needs a boxed double; any other boxed numeric type throws
                // InvalidCastException.
                Double d = (Double)value;
                String strvalue = d.ToString(CultureInfo.InvariantCulture);
                if (AxisType.ScaleMode == NumericScaleMode.Logarithmic)
                {
                    return "10";
                }
                else
                {
                    if (strvalue.Contains("E"))
                    {
                        // The mantissa is kept, and "x10" is added unless it is exactly "1", which
                        // becomes "10": "2.5E-05" gives "2.5x10" and "1E-05" gives "10".
                        string returnvalue = strvalue.Split('E')[0];
                        if (returnvalue != "1")
                            returnvalue += "x10";
                        else
                            returnvalue = "10";
                        return returnvalue;
                    }
                    else if (strvalue.Contains(".") && d > 0.0 && d < 1.0)
                    {
                        int count = 0;
                        // Multiplying by ten until d reaches 1 or more leaves the mantissa in d:
                        // 0.05 becomes 5 after two steps and gives "5x10".
                        while (d < 1.0)
                        {
                            d *= 10.0;
                            count++;
                        }
                        // The test is exact, so 0.1, which reaches exactly 1 after one step, gives
                        // "10" alone.
                        if (d == 1.0)
                            strvalue = "10";
                        else
                            strvalue = d.ToString() + "x10";
                        return strvalue;
                    }
                    else return strvalue;
                }
            }
            else
            {
                return Binding.DoNothing;
            }
        }
        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
