/*
 * Picks an alert icon resource for a well from seven bound values: low, high and exclude flags,
 * then a high code, a low code, a critical flag and a high-exclusion flag. The high flag takes
 * precedence over low. Within each state, the exclusion and critical flags choose between dark,
 * gray and yellow icons, and the code picks a numbered yellow variant. Icons are looked up in
 * application resources by key, so a missing key yields null. When no alert applies, a transparent
 * brush is returned instead.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Presentation.Controls.WellMap
{
    public class DataQCToIconBrushConverter : IMultiValueConverter
    {

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo cultureInfo)
        {
            // Only the first three entries are type-checked. The binding must still supply at
            // least seven values, with entries 3 and 4 boxed ints and entries 5 and 6 boxed bools,
            // or the casts below throw.
            if (values[0] is bool && values[1] is bool && values[2] is bool)
            {
                bool low = (bool)values[0];
                bool high = (bool)values[1];
                bool exclude = (bool)values[2];
                bool critical = (bool)values[5];
                int highCode = (int)values[3];
                int lowCode = (int)values[4];
                bool cautionHighExclusion = (bool)values[6];

                // High is tested before low, so a well flagged both ways shows a warning icon,
                // never a caution icon.
                if (high)
                {
                    // Critical without the high-exclusion flag gives the dark icon even when
                    // exclude is set. Past this test, any critical well has the high-exclusion
                    // flag set, so each of the next three tests ends in the gray icon.
                    if (critical && !cautionHighExclusion)
                    {
                        return Application.Current.TryFindResource("Icon_DataQC_Warning_Alert_Dark");
                    }
                    if (critical && (cautionHighExclusion || exclude))
                    {
                        return Application.Current.TryFindResource("Icon_DataQC_Warning_Alert_Gray");
                    }
                    if (cautionHighExclusion)
                    {
                        return Application.Current.TryFindResource("Icon_DataQC_Warning_Alert_Gray");
                    }
                    if (exclude)
                    {
                        return Application.Current.TryFindResource("Icon_DataQC_Warning_Alert_Gray");
                    }
                    // Codes 2 to 6 pick a numbered variant, while 1 and any other value give the
                    // plain yellow icon. For example, highCode 3 gives
                    // Icon_DataQC_Warning_Alert_Yellow_3 and highCode 9 gives
                    // Icon_DataQC_Warning_Alert_Yellow.
                    switch (highCode)
                    {
                        case 1: return Application.Current.TryFindResource("Icon_DataQC_Warning_Alert_Yellow");
                        case 2: return Application.Current.TryFindResource("Icon_DataQC_Warning_Alert_Yellow_2");
                        case 3: return Application.Current.TryFindResource("Icon_DataQC_Warning_Alert_Yellow_3");
                        case 4: return Application.Current.TryFindResource("Icon_DataQC_Warning_Alert_Yellow_4");
                        case 5: return Application.Current.TryFindResource("Icon_DataQC_Warning_Alert_Yellow_5");
                        case 6: return Application.Current.TryFindResource("Icon_DataQC_Warning_Alert_Yellow_6");
                        default: return Application.Current.TryFindResource("Icon_DataQC_Warning_Alert_Yellow");
                    }
                }

                // The critical flag plays no part for low alerts, and either exclusion flag turns
                // the caution icon gray.
                if (low)
                {
                    if (exclude)
                    {
                        return Application.Current.TryFindResource("Icon_DataQC_Caution_Alert_Gray");
                    }
                    if (cautionHighExclusion)
                    {
                        return Application.Current.TryFindResource("Icon_DataQC_Caution_Alert_Gray");
                    }
                    switch (lowCode)
                    {
                        case 1: return Application.Current.TryFindResource("Icon_DataQC_Caution_Alert_Yellow");
                        case 2: return Application.Current.TryFindResource("Icon_DataQC_Caution_Alert_Yellow_2");
                        case 3: return Application.Current.TryFindResource("Icon_DataQC_Caution_Alert_Yellow_3");
                        case 4: return Application.Current.TryFindResource("Icon_DataQC_Caution_Alert_Yellow_4");
                        case 5: return Application.Current.TryFindResource("Icon_DataQC_Caution_Alert_Yellow_5");
                        case 6: return Application.Current.TryFindResource("Icon_DataQC_Caution_Alert_Yellow_6");
                        default: return Application.Current.TryFindResource("Icon_DataQC_Caution_Alert_Yellow");
                    }
                }
            }

            // Reached when neither alert flag is set or when any of the first three values is not
            // a bool.
            return new SolidColorBrush(Colors.Transparent);
        }

        public object[] ConvertBack(
            object value,
            Type[] targetTypes,
            object parameter,
            CultureInfo culture)
        {
            // The conversion is one-way, so writing back throws.
            throw new NotSupportedException();
        }
    }
}
