/*
 * Multi-binding converter that reports whether the list in the first bound value contains the
 * second bound value.
 */
using System;
using System.Collections;
using System.Windows.Data;
using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Presentation.Infrastructure.Converters
{
    public class ItemInListConverter : IMultiValueConverter
    {
        public object Convert(
            object[] value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            try {
                // A first value that is not an IList gives false; errors such as fewer than two
                // values are logged and also give false.
                var collection = value[0] as IList;
                if (collection == null)
                    return (false);
                return (collection.Contains(value[1]));
            } catch (Exception e) {
                ExceptionHelper.HandleException(e);
            }

            return (false);
        }

        public object[] ConvertBack(
            object value,
            Type[] targetTypes,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            // One-way only; ConvertBack returns null.
            return null;
        }
    }
}
