using System;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Presentation.Controls.WellMap
{
    /// <summary>
    /// This Converter is used to convert a ErrorEntry Well Warning Type To its associated Icon
    /// </summary>
    public class ErrorEntryTypeBrushConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="cultureInfo">The culture to use in the converter.</param>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo cultureInfo)
        {
            // Maps one entry type to its small icon. Two high types share the gray warning icon,
            // and every type not listed, low-exclusion excepted, gets the yellow caution icon.
            if (value is DataQCEntryType)
            {
                var type = (DataQCEntryType)value;
                // The Low type gets a warning icon here and not a caution one.
                if (type == DataQCEntryType.WellUndesirableLow)
                {
                    return System.Windows.Application.Current.TryFindResource("Icon_DataQC_Warning_Alert_Yellow_Mini");
                }
                else if (type == DataQCEntryType.OutsideExclusion)
                {
                    return System.Windows.Application.Current.TryFindResource("Icon_DataQC_Warning_Alert_Dark_Mini");
                }
                else if (type == DataQCEntryType.WellUndesirableHighExclusion)
                {
                    return System.Windows.Application.Current.TryFindResource("Icon_DataQC_Warning_Alert_Gray_Mini");
                }
                else if (type == DataQCEntryType.WellUndesirableHigh)
                {
                    return System.Windows.Application.Current.TryFindResource("Icon_DataQC_Warning_Alert_Gray_Mini");
                }
                else if (type == DataQCEntryType.WellUndesirableLowExclusion)
                {
                    return System.Windows.Application.Current.TryFindResource("Icon_DataQC_Caution_Alert_Gray_Mini");
                }
                else
                {
                    return System.Windows.Application.Current.TryFindResource("Icon_DataQC_Caution_Alert_Yellow_Mini");
                }
            }

            // Any value that is not a DataQCEntryType, including null, gives a white brush and no
            // icon.
            return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
        }

        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value">The value that is produced by the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
