/*
 * Turns a bound TestStatus into the visual shown for it. Passed, Failed, Pending, Running and
 * Canceled map to application resources looked up by key, and Idle maps to a brush built from byte
 * values. The conversion is one-way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MIRONO.Infrastructure.Helpers;
using System.Windows;

namespace MIRONO.Presentation.Controls.TestResult
{
    public class TestStatusTuBrushConverter : IValueConverter
    {
        #region Implementation of IValueConverter

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The unboxing cast requires a TestStatus value; null or any other type throws instead
            // of returning a fallback.
            TestStatus status = (TestStatus)value;
            object symbol = null;
            switch (status)
            {
                case TestStatus.Passed:
                    // TryFindResource returns null rather than throwing when the key is absent, so
                    // a missing icon simply shows nothing.
                    symbol = Application.Current.TryFindResource("Test_Passed_Icon");
                    break;
                case TestStatus.Failed:
                    symbol = Application.Current.TryFindResource("Test_Failed_Icon");
                    break;
                case TestStatus.Idle:
                    // Idle uses no resource; ColorHelper builds a brush from three byte
                    // components, each parsed from the string 255.
                    symbol = ColorHelper.GetBrushFromRGB(new byte[] { byte.Parse("255"), byte.Parse("255"), byte.Parse("255") });
                    break;
                case TestStatus.Pending:
                    symbol = Application.Current.TryFindResource("Test_Pending_Icon");
                    break;
                case TestStatus.Running:
                    symbol = Application.Current.TryFindResource("Test_Running_Icon");
                    break;
                case TestStatus.Canceled:
                    symbol = Application.Current.TryFindResource("Test_Cancel_Icon");
                    break;
                // Any status not listed above leaves symbol null, so the view shows nothing for
                // it.
                default:
                    break;
            }

            return symbol;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Bindings using this converter must be one-way, because turning a visual back into a
            // status always throws.
            throw new NotSupportedException();
        }

        #endregion
    }
}
