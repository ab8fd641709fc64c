/*
 * Shows a TimeSpan as minutes and seconds and parses either "m:s" text or a plain number of
 * seconds back into a TimeSpan.
 */
using System;
using System.Windows.Data;
using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Presentation.Infrastructure.Converters
{
    public class StringToTimeSpanConverter : IValueConverter
    {
        public object Convert(
            object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            string result = string.Empty;

            try
            {
                TimeSpan time = (TimeSpan)value;
                // Only the minutes and seconds components are used, so hours and days are dropped,
                // e.g. 1:05:07 shows "05:07".
                result = String.Format("{0:00}:{1:00}", time.Minutes, time.Seconds);
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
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
                string str = value == null ? "" : value.ToString();
                if (str.Contains(":"))
                {
                    string[] parts = value.ToString().Split(':');
                    int minutes;
                    int seconds;
                    // Unparseable parts become 0 and text after a second colon is ignored;
                    // TimeSpan carries excess seconds over, e.g. "1:75" gives 2 minutes 15
                    // seconds.
                    Int32.TryParse(parts[0], out minutes);
                    Int32.TryParse(parts[1], out seconds);
                    return new TimeSpan(0, minutes, seconds);
                }
                int totalSeconds = 0;
                // Text without a colon counts as total seconds, e.g. "90" gives 1:30; null or
                // non-numeric text gives zero.
                Int32.TryParse(str, out totalSeconds);
                return TimeSpan.FromSeconds(totalSeconds);
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
            return null;
        }
    }
}
