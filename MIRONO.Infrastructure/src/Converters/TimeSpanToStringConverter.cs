/*
 * Formats a TimeSpan as readable text such as "2 hours, 5 seconds" for display.
 */
using System;
using System.Windows.Data;
using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Infrastructure.Converters
{
    public class TimeSpanToStringConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string stringValue = string.Empty;

            try
            {
                // Null or any value that is not a TimeSpan becomes zero, which ends up as "0
                // seconds".
                var tsValue = (value as TimeSpan?).GetValueOrDefault(TimeSpan.FromSeconds(0.0));

                // Each unit is printed only when it is non-zero, and milliseconds are dropped. For
                // example, 65 s gives "1 minutes, 5 seconds", which the singular step turns into
                // "1 minute, 5 seconds". Exactly 2 minutes loses its trailing comma, and 0.5 s
                // leaves empty text that becomes "0 seconds".
                string durationText = string.Format("{0}{1}{2}{3}",
                                                   tsValue.Duration().Days > 0 ? $"{tsValue.Days:0} days, " : string.Empty,
                                                   tsValue.Duration().Hours > 0 ? $"{tsValue.Hours:0} hours, " : string.Empty, 
                                                   tsValue.Duration().Minutes > 0 ? $"{tsValue.Minutes:0} minutes, " : string.Empty,
                                                   tsValue.Duration().Seconds > 0 ? $"{tsValue.Seconds:0} seconds" : string.Empty);

                // handle singular minute
                if (tsValue.Minutes == 1)
                    durationText = durationText.Replace("minutes", "minute");

                // trailing comma
                if (durationText.EndsWith(", "))
                    durationText = durationText.Substring(0, durationText.Length - 2);

                //if 0 seconds
                if (string.IsNullOrEmpty(durationText))
                    durationText = "0 seconds";

                return durationText;
            }
            catch (Exception ex)
            {
                // An exception is handed to ExceptionHelper and the converter returns an empty
                // string instead of letting the exception leave Convert.
                ExceptionHelper.HandleException(ex);
            }
            return stringValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
        #endregion
    }
}
