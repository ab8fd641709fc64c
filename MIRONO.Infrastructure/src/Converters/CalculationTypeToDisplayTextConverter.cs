/*
 * Turns a CalculationType value into the short label a WPF binding displays, for one-way use only.
 */
using System;
using System.Windows.Data;
using MIRONO.Client.Domain;

namespace MIRONO.Infrastructure.Converters {
    public class CalculationTypeToDisplayTextConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo cultureInfo) {
            // Stays empty for None, for enum values not listed below, and for null or
            // non-CalculationType input, so the binding shows blank text instead of failing.
            var stringValue = string.Empty;

            if( value is CalculationType ) {
                var calcType = (CalculationType)value;

                switch( calcType ) {
                    case CalculationType.None: {
                        break;
                    }
                    case CalculationType.O2: {
                        stringValue = "O2";
                        break;
                    }
                    case CalculationType.Co2: {
                        stringValue = "CO2";
                        break;
                    }
                    case CalculationType.pH: {
                        stringValue = "pH";
                        break;
                    }
                    case CalculationType.Ocr: {
                        stringValue = "OCR";
                        break;
                    }
                    case CalculationType.Ecar: {
                        stringValue = "ECAR";
                        break;
                    }
                    case CalculationType.Ppr: {
                        // Unlike OCR and ECAR, this label keeps mixed case.
                        stringValue = "Ppr";
                        break;
                    }
                }
            }

            return stringValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // Any binding that pushes a value back from the target throws here, so bind in OneWay
            // mode.
            throw new NotSupportedException();
        }
    }
}
