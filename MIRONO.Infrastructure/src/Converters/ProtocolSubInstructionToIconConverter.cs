/*
 * Maps a protocol sub-instruction to the light-themed DrawingImage shown beside it, looking the
 * icon up in application resources each time it converts.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using MIRONO.Infrastructure.Events;

namespace MIRONO.Infrastructure.Converters
{
    public class ProtocolSubInstructionToIconConverter : IValueConverter
    {
        #region Implementation of IValueConverter

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // UnsetValue lets the binding fall back to its FallbackValue or the property default.
            if (value == null)
                return DependencyProperty.UnsetValue;

            // The direct cast throws for anything other than a boxed ProtocolSubInstruction.
            var instruction = (ProtocolSubInstruction)value;
            DrawingImage icon;

            switch (instruction)
            {
                // All six calibration variants share one icon.
                case ProtocolSubInstruction.Calibrate:
                case ProtocolSubInstruction.PreCalibrate:
                case ProtocolSubInstruction.CoarseCalibrate:
                case ProtocolSubInstruction.FineCalibrate:
                case ProtocolSubInstruction.OffsetCalibrate:
                case ProtocolSubInstruction.GainCalibrate:
                    // The as-cast yields null if the key is missing or holds something other than
                    // a DrawingImage.
                    icon = Application.Current.TryFindResource("Calibrate_Icon_Light") as DrawingImage;
                    break;

                case ProtocolSubInstruction.Equilibrate:
                    icon = Application.Current.TryFindResource("Equilibrate_Icon_Light") as DrawingImage;
                    break;

                case ProtocolSubInstruction.Measure:
                    // Measure steps are drawn with the Basal icon.
                    icon = Application.Current.TryFindResource("Basal_Icon_Light") as DrawingImage;
                    break;

                case ProtocolSubInstruction.Mix:
                    icon = Application.Current.TryFindResource("Mix_Icon_Light") as DrawingImage;
                    break;

                case ProtocolSubInstruction.Wait:
                    icon = Application.Current.TryFindResource("Wait_Icon_Light") as DrawingImage;
                    break;

                case ProtocolSubInstruction.Pause:
                    icon = Application.Current.TryFindResource("Pause_Icon_Light") as DrawingImage;
                    break;

                // Instructions not listed above get no icon; unlike UnsetValue, null clears the
                // target.
                default:
                    icon = null;
                    break;
            }

            return icon;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Conversion is one-way; a write-back yields null.
            return null;
        }

        #endregion
    }
}
