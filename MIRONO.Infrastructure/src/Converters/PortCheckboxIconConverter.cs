/*
 * Picks the icon for a port checkbox using the plain Port_X resource keys, from a multi-binding of
 * port letter or number, has-data flag and checked flag. Being checked outranks every other state.
 * An unchecked port with no data is drawn disabled, and an unchecked port with data gets the
 * normal unchecked icon.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;


namespace MIRONO.Infrastructure.Converters
{    
    public class PortCheckboxIconConverter : IMultiValueConverter
    {        
        #region IMultiValueConverter Members

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            object objIcon = null;

            // DisconnectedSource appears once the bound item's data context is gone, so null is
            // returned before any cast is tried.
            if (values[0] == BindingOperations.DisconnectedSource)
                return objIcon;
            //If parameter is not a string, take it as a int type object.
            int portIndex = 1;
            // Unknown letters fall through with index 1 and get port A's icons; non-string input
            // must be a boxed int, or the cast throws InvalidCastException.
            if (values[0] is string)
            {
                if (string.Compare("A", (string)values[0]) == 0)
                    portIndex = 1;
                else if (string.Compare("B", (string)values[0]) == 0)
                    portIndex = 2;
                else if (string.Compare("C", (string)values[0]) == 0)
                    portIndex = 3;
                else if (string.Compare("D", (string)values[0]) == 0)
                    portIndex = 4;
            }
            else
                portIndex = (int)values[0];

            // The as-casts turn non-bool inputs into null, and calling Value on a null isChecked
            // throws InvalidOperationException; hasData is read only for unchecked ports.
            bool? hasData = (values[1] as bool?);
            bool? isChecked = (values[2] as bool?);
            // Indexes outside 1 to 4 match no case and return null. Example: (2, false, false)
            // gives port B, unchecked and without data, so Port_B_Disabled.
            switch (portIndex)
            {
                case 1:
                    if (isChecked.Value)
                        objIcon = (Application.Current).TryFindResource("Port_A_Checked");
                    else if (!hasData.Value)
                        objIcon = (Application.Current).TryFindResource("Port_A_Disabled");
                    else
                        objIcon = (Application.Current).TryFindResource("Port_A_Unchecked");
                    break;

                case 2:
                    if (isChecked.Value)
                        objIcon = (Application.Current).TryFindResource("Port_B_Checked");
                    else if (!hasData.Value)
                        objIcon = (Application.Current).TryFindResource("Port_B_Disabled");
                    else
                        objIcon = (Application.Current).TryFindResource("Port_B_Unchecked");
                    break;

                case 3:
                    if (isChecked.Value)
                        objIcon = (Application.Current).TryFindResource("Port_C_Checked");
                    else if (!hasData.Value)
                        objIcon = (Application.Current).TryFindResource("Port_C_Disabled");
                    else
                        objIcon = (Application.Current).TryFindResource("Port_C_Unchecked");
                    break;

                case 4:
                    if (isChecked.Value)
                        objIcon = (Application.Current).TryFindResource("Port_D_Checked");
                    else if (!hasData.Value)
                        objIcon = (Application.Current).TryFindResource("Port_D_Disabled");
                    else
                        objIcon = (Application.Current).TryFindResource("Port_D_Unchecked");
                    break;
            }

            // TryFindResource gives null when the key is absent, so a missing icon shows nothing
            // rather than failing.
            return objIcon;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
