/*
 * Selects a port checkbox icon by mixing two resource families, from a multi-binding that supplies
 * the port as a letter or int, then the has-data flag, then the checked flag. A checked port uses
 * the plain Checked icon. An unchecked port with data uses the Unchecked_Empty icon, and an
 * unchecked port without data uses Disabled.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace MIRONO.Infrastructure.Converters
{ 
    public class SelectedPortCheckboxIconConverter : IMultiValueConverter
    {
        #region IMultiValueConverter Members

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            object objIcon = null;

            // Returning null for DisconnectedSource avoids casting the placeholder WPF passes once
            // an item's data context is detached.
            if (values[0] == BindingOperations.DisconnectedSource)
                return objIcon;
            //If parameter is not a string, take it as a int type object.
            int portIndex = 1;
            // A string other than A to D leaves index 1, so it is drawn as port A; any value that
            // is not a string must unbox as an int.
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

            // isChecked must be non-null because its Value is read first for every port; hasData
            // is only consulted for unchecked ports, so it may be null when the port is checked.
            bool? hasData = (values[1] as bool?);
            bool? isChecked = (values[2] as bool?);
            // Example: ("D", true, true) gives index 4 and, being checked, Port_D_Checked; an
            // index such as 5 hits no case and returns null.
            switch (portIndex)
            {
                case 1:
                    if (isChecked.Value)
                        objIcon = (Application.Current).TryFindResource("Port_A_Checked");
                    else if (!hasData.Value)
                        objIcon = (Application.Current).TryFindResource("Port_A_Disabled");
                    else
                        objIcon = (Application.Current).TryFindResource("Port_A_Unchecked_Empty");
                    break;

                case 2:
                    if (isChecked.Value)
                        objIcon = (Application.Current).TryFindResource("Port_B_Checked");
                    else if (!hasData.Value)
                        objIcon = (Application.Current).TryFindResource("Port_B_Disabled");
                    else
                        objIcon = (Application.Current).TryFindResource("Port_B_Unchecked_Empty");
                    break;

                case 3:
                    if (isChecked.Value)
                        objIcon = (Application.Current).TryFindResource("Port_C_Checked");
                    else if (!hasData.Value)
                        objIcon = (Application.Current).TryFindResource("Port_C_Disabled");
                    else
                        objIcon = (Application.Current).TryFindResource("Port_C_Unchecked_Empty");
                    break;

                case 4:
                    if (isChecked.Value)
                        objIcon = (Application.Current).TryFindResource("Port_D_Checked");
                    else if (!hasData.Value)
                        objIcon = (Application.Current).TryFindResource("Port_D_Disabled");
                    else
                        objIcon = (Application.Current).TryFindResource("Port_D_Unchecked_Empty");
                    break;
            }

            return objIcon;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Used only for display; two-way bindings throw on write-back.
            throw new NotSupportedException();
        }
        #endregion
    }
}
