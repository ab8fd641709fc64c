/*
 * Maps an instrument Guid arriving through a WPF binding to its icon, looked up by key in the
 * application's resources, for one-way display. The value is tried against each known instrument
 * Guid in turn, and the first match picks the resource key. An unknown Guid, a null value or a
 * non-Guid value all produce null.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MIRONO.Infrastructure.Converters
{
    /// <summary>
    /// Icon image converter according to GUID settings
    /// </summary>
    public class InstrumentIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            object icon = null;
            // The as-cast accepts a boxed Guid or Guid?. A null value or any other type, such as a
            // Guid held in a string, gives an empty nullable, so the lookup is skipped.
            Guid? instrumentGUID = value as Guid?;

            if (instrumentGUID.HasValue)
            {
                // Several Guids can share one key: XfpGuid and XfpEGuid both resolve to XFP_ICON.
                // TryFindResource returns null when the key is absent rather than throwing.
                if (instrumentGUID.Value == AppAndInstrumentLocator.Xfe24Guid)
                    icon = Application.Current.TryFindResource("XFE24_ICON");
                else if (instrumentGUID.Value == AppAndInstrumentLocator.Xfe24HGuid)
                    icon = Application.Current.TryFindResource("XFE24H_ICON");
                else if (instrumentGUID.Value == AppAndInstrumentLocator.Xfe96Guid)
                    icon = Application.Current.TryFindResource("XFE96_ICON");
                else if (instrumentGUID.Value == AppAndInstrumentLocator.Xfe96PGuid)
                    icon = Application.Current.TryFindResource("XFE96P_ICON");
                else if (instrumentGUID.Value == AppAndInstrumentLocator.Xfe96HGuid)
                    icon = Application.Current.TryFindResource("XFE96H_ICON");
                else if (instrumentGUID.Value == AppAndInstrumentLocator.RalriVikGuid)
                    icon = Application.Current.TryFindResource("RALRIVIK_ICON");
                else if (instrumentGUID.Value == AppAndInstrumentLocator.XfpGuid)
                    icon = Application.Current.TryFindResource("XFP_ICON");
                else if (instrumentGUID.Value == AppAndInstrumentLocator.XfpEGuid)
                    icon = Application.Current.TryFindResource("XFP_ICON");
                else if (instrumentGUID.Value == AppAndInstrumentLocator.XfpHGuid)
                    icon = Application.Current.TryFindResource("XFPH_ICON");
                else if (instrumentGUID.Value == AppAndInstrumentLocator.Xfe24PGuid)
                    icon = Application.Current.TryFindResource("XF24FLEX_ICON");
                else if (instrumentGUID.Value == AppAndInstrumentLocator.Xfe24PHGuid)
                    icon = Application.Current.TryFindResource("XF24FLEXH_ICON");
                else
                    icon = null;
            }

            return icon;
        }

        /// <summary>
        /// Conversion is one-way, so any value written back through the binding becomes null.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
