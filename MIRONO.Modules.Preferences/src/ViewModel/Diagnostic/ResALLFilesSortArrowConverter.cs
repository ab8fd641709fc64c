/*
 * Three WPF value converters turn the current result-files sort mode into an application resource,
 * one converter per column header: name, date or author. Each returns the descending icon for its
 * own column's descending mode and the ascending icon for its ascending mode. Any other mode,
 * including None, gets the gray brush. Resources are looked up with TryFindResource, so a missing
 * key yields null rather than an exception. Conversion is one-way; ConvertBack returns null.
 */
using System;
using System.Windows;
using System.Windows.Data;
using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Modules.Preferences.ViewModel.Diagnostic
{
    public class ResultFilesNameSortArrowConverterToBrush : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            object brush = null;
            try
            {
                // A value that is not a ResultFilesSortMode, including null, makes the cast throw;
                // the exception is reported and null is returned.
                ResultFilesSortMode sortMode = (ResultFilesSortMode)value;
                if (sortMode == ResultFilesSortMode.NameDescending)
                {
                    brush = Application.Current.TryFindResource("Sort_Descending_Icon");
                }
                else if (sortMode == ResultFilesSortMode.NameAscending)
                {
                    brush = Application.Current.TryFindResource("Sort_Ascending_Icon");
                }
                else
                {
                    // Modes of other columns land here; for example, DateAscending gives the gray
                    // brush.
                    brush = Application.Current.TryFindResource("AgilentSoftGrayBrush");
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return brush;
        }

        /// <summary>
        /// Returns null for any input, so bindings using these converters only work one-way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }

    /// <summary>
    /// Uses the same mapping as the name converter, keyed on the two date modes; for example,
    /// DateAscending gives the ascending icon and NameDescending gives the gray brush.
    /// </summary>
    public class ResultFilesDateSortArrowConverterToBrush : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            object brush = null;
            try
            {
                ResultFilesSortMode sortMode = (ResultFilesSortMode)value;
                if (sortMode == ResultFilesSortMode.DateDescending)
                {
                    brush = Application.Current.TryFindResource("Sort_Descending_Icon");
                }
                else if (sortMode == ResultFilesSortMode.DateAscending)
                {
                    brush = Application.Current.TryFindResource("Sort_Ascending_Icon");
                }
                else
                {
                    brush = Application.Current.TryFindResource("AgilentSoftGrayBrush");
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return brush;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }

    /// <summary>
    /// Uses the same mapping, keyed on the two author modes.
    /// </summary>
    public class ResultFilesAuthorSortArrowConverterToBrush : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            object brush = null;
            try
            {
                ResultFilesSortMode sortMode = (ResultFilesSortMode)value;
                if (sortMode == ResultFilesSortMode.AuthorDescending)
                {
                    brush = Application.Current.TryFindResource("Sort_Descending_Icon");
                }
                else if (sortMode == ResultFilesSortMode.AuthorAscending)
                {
                    brush = Application.Current.TryFindResource("Sort_Ascending_Icon");
                }
                else
                {
                    brush = Application.Current.TryFindResource("AgilentSoftGrayBrush");
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return brush;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
