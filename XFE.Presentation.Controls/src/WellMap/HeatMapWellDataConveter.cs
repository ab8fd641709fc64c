/*
 * Turns well view-model data into display values for a plate well map through WPF bindings. The
 * multi-value converters each read a fixed layout of positions in the bound values array and pick
 * one well out of a well list by index. They then format that well's reading as text, or report
 * its quality or analyte. Each one falls back to empty text, "N/A", 0 or CalculationType.None when
 * the list is missing or a value fails to cast. The two single-value converters map a bool or Flag
 * to Visibility, and every ConvertBack returns null, so conversion only runs one way.
 */
using System;
using System.Collections.Generic;
using System.Windows.Data;
using System.Windows;
using MIRONO.Infrastructure.Helpers;
using System.Windows.Threading;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Infragistics.Documents.Excel;
using MIRONO.Client.Domain.Assay;
using System.Globalization;

namespace MIRONO.Presentation.Controls.WellMap
{
    public class HeatMapWellDataConveter : IMultiValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// Expects value[0] to be a calculation type, value[1] the well list, value[2] the well
        /// index and value[3] the reading as a double. A null or non-list value[1] yields an empty
        /// string.
        /// </summary>
        public object Convert(object[] value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string result = string.Empty;
            try
            {
                var calculationType = (ICalculationDataType)value[0];
                IList<IWellViewModel> wellViewModels = value[1] as IList<IWellViewModel>;

                // Temporary hack
                if (wellViewModels != null)
                {
                    int i = (int)value[2];

                    // A calibration of quality 2 hides the reading only for the analyte that
                    // matches the chosen calculation: pH for PH, and O2 for OxygenDifference.
                    foreach (AnalyteCalibrationData data in wellViewModels[i].CalibrationData)
                    {
                        if (data.Analyte == "pH" && data.Quality == 2 && calculationType.CalculationType == CalculationType.PH)
                        {
                            result = "N/A";
                            return result;
                        }

                        if (data.Analyte == "O2" && data.Quality == 2 && calculationType.CalculationType == CalculationType.OxygenDifference)
                        {
                            result = "N/A";
                            return result;
                        }
                    }
                    double y = (double)value[3];
                    // Zero shows as N/A. A nonzero reading strictly between -0.01 and 0.01 uses
                    // short scientific form, so 0.0042 becomes 4.2e-3. Anything else gets two
                    // decimals with current-culture grouping, so 1234.567 becomes 1,234.57 in an
                    // English culture.
                    result = y != 0 ? y.ToString(((y != 0) && (y < 0.01) && (y > -0.01)) ? "0.0e-0" : "N2") : "N/A";
                }
            }
            catch (Exception ex)
            {
                // A wrong type at any position or an out-of-range index goes to the shared
                // handler, and the text built so far, usually empty, is returned.
                ExceptionHelper.HandleException(ex);
            }
            return result;
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
        {
            return null;
        }

        #endregion
    }

    public class SecondaryWellDataConveter : IMultiValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// value[0] switches the cell off entirely. value[4] is the O2 correction flag, value[3] is
        /// the measurement period on display, and value[1] and value[2] are the well list and
        /// index.
        /// </summary>
        public object Convert(object[] value, Type targetType, object parameter, CultureInfo culture)
        {
            string output = string.Empty;
            try
            {
                if ((bool)value[0] == false)
                {
                    return string.Empty;
                }
                // Temporary hack
                 
                bool isO2CorrectionOn = (bool)value[4];
                IList<IWellViewModel> wellViewModels = value[1] as IList<IWellViewModel>;

                if (wellViewModels != null)
                {
                    int i = (int)value[2];
                    var wellViewModel = wellViewModels[i];
                    // Only a well whose own MeasurementPeriod equals the displayed one shows its
                    // Y, formatted as in the heat map. Any other well shows the text 0.0.
                    if (wellViewModel.MeasurementPeriod == (int)value[3])
                    {
                        double y = (double)wellViewModel.Y;
                        output = y.ToString((y != 0) && (y < 0.01) && (y > -0.01) ? "0.0e-0" : "N2");
                    }
                    else
                    {
                        // Rounding converted to display as a 'zero' value 
                        output = "0.0".ToString(CultureInfo.CurrentCulture);
                    }

                    // These overrides run after formatting, so a pH calibration of quality 2 or a
                    // switched-off O2 correction each replaces any number with N/A.
                    foreach (AnalyteCalibrationData data in wellViewModel.CalibrationData)
                    {
                        if (data.Analyte == "pH" && data.Quality == 2)
                        {
                            output = "N/A";
                            break;
                        }
                    }

                    if (isO2CorrectionOn == false)
                    {
                        output = "N/A";
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return output;
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
        {
            return null;
        }

        #endregion
    }

    public class PrimaryWellDataConveter : IMultiValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// Positions are value[0] well list, value[1] index, value[3] O2 correction flag, value[4]
        /// visibility flag and value[5] the reading. The reading is formatted like the heat map
        /// value but without its zero rule, so 0 shows as 0.00.
        /// </summary>
        public object Convert(object[] value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string output = string.Empty;
            try
            {
                IList<IWellViewModel> wellViewModels = value[0] as IList<IWellViewModel>;

                if (wellViewModels != null)
                {
                    int i = (int)value[1];
                    IWellViewModel wellViewModel = wellViewModels[i];

                    bool isO2CorrectionOn = (bool)value[3];
                    bool isVisible = (bool)value[4];

                    double y = (double)value[5];
                    output = y.ToString((y != 0) && (y < 0.01) && (y > -0.01) ? "0.0e-0" : "N2");
                    
                    // With O2 correction on, only an O2 calibration of quality 2 hides the value;
                    // with it off, the well's own Quality of 2 does. A false visibility flag then
                    // hides the value in every case.
                    if (isO2CorrectionOn)
                    {
                        foreach (AnalyteCalibrationData data in wellViewModel.CalibrationData)
                        {
                            if (data.Analyte == "O2" && data.Quality == 2)
                            {
                                output = "N/A";
                                break;
                            }
                        }
                    }
                    else
                    {
                        if (wellViewModel.Quality == 2)
                        {
                            output = "N/A";
                        }
                    }

                    if (isVisible == false)
                    {
                        output = "N/A";
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return output;
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
        {
            return null;
        }

        #endregion
    }

    public class SecondaryAnalyteQualityValueConverter : IMultiValueConverter
    {

        #region IValueConverter Members

        /// <summary>
        /// When value[0] is false, the incoming quality in value[3] passes through unchanged.
        /// Otherwise it is added to the selected well's Quality and capped at 2: 1 + 0 gives 1, 1 +
        /// 1 gives 2, and 2 + 1 gives 3, which becomes 2.
        /// </summary>
        public object Convert(object[] value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            int result = 0;
            try
            {
                if ((bool)value[0] == false)
                {
                    return value[3];
                }

                int currentQuality = (int)value[3];
                IList<IWellViewModel> wellViewModels = value[1] as IList<IWellViewModel>;

                // Temporary hack
                if (wellViewModels != null)
                {
                    int i = (int)value[2];
                    int pO2Quality = wellViewModels[i].Quality;

                    result = currentQuality + pO2Quality;

                    if (result > 2) result = 2;
                }
            }
            catch
            {
            }
            // The catch swallows failures silently, so a bad cast or index returns 0 here rather
            // than reaching the shared handler.
            return result;
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
        {
            return null;
        }

        #endregion
    }

    public class AnalyteQualityValueConveter : IMultiValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// Uses the same value[0] switch as the secondary quality converter but returns the
        /// selected well's Quality as is, with 0 on a null list or any failure.
        /// </summary>
        public object Convert(object[] value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            int result = 0;
            try
            {
                if ((bool) value[0] == false)
                {
                    return value[3];
                }

                IList<IWellViewModel> wellViewModels = value[1] as IList<IWellViewModel>;

                // Temporary hack
                if (wellViewModels != null)
                {
                    int i = (int)value[2];
                    result = wellViewModels[i].Quality;
                }
            }
            catch
            {
            }
            return result;
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
        {
            return null;
        }

        #endregion
    }

    public class SecondaryAnalyteValueConvereter : IMultiValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// Returns the selected well's Analyte, or value[3] unchanged when value[0] is false. A
        /// null list or a swallowed failure leaves CalculationType.None.
        /// </summary>
        public object Convert(object[] value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var result = CalculationType.None;
            try
            {
                if ((bool)value[0] == false)
                {
                    return value[3];
                }
                IList<IWellViewModel> wellViewModels = value[1] as IList<IWellViewModel>;

                // Temporary hack
                if (wellViewModels != null)
                {
                    int i = (int)value[2];
                    result = wellViewModels[i].Analyte;
                }
            }
            catch
            {
            }
            return result;
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
        {
            return null;
        }

        #endregion
    }

    public class WellFlagToVisibilityConverter : IValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// A bool maps directly to Visible or Collapsed. Any other value is unboxed as Flag, and
        /// only Flag.Bad makes the element visible.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool)
            {
                if ((bool)value)
                {
                    return Visibility.Visible;    
                }
                return Visibility.Collapsed;
            }

            if (((Flag)value) == Flag.Bad)
            {
                return Visibility.Visible;
            }

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
        #endregion
    }

    public class NotWellFlagToVisibilityConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {

            // Reverses the flag case: only Flag.Good is visible. There is no bool branch, so the
            // bound value must be a Flag.
            if (((Flag)value) == Flag.Good)
            {
                return Visibility.Visible;
            }

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }

        #endregion
    }
}
