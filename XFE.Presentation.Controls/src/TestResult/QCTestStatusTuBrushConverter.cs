/*
 * Maps a bool test outcome to an application-level icon resource for one-way WPF binding:
 * "Test_Passed_Icon" for true and "Test_Failed_Icon" for false.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace MIRONO.Presentation.Controls.TestResult
{
    public class QCTestStatusTuBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unboxing throws if value is null or not a bool. TryFindResource returns null when
            // the key is missing, so the binding then receives null.
            bool status = (bool)value;

            object retVal = null;
            if (status == true)
            {
                retVal = Application.Current.TryFindResource("Test_Passed_Icon");
            }
            else
            {
                retVal = Application.Current.TryFindResource("Test_Failed_Icon");
            }


            return retVal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

    }
}
