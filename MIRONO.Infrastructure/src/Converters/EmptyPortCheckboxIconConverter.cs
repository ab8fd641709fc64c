/*
 * Chooses the port checkbox icon from the _Empty family of application resources, for a
 * multi-binding whose three values are the port (as a letter or number), a has-data flag and a
 * checked flag. A checked port shows Checked_Empty whatever its data. An unchecked port without
 * data shows Disabled, and any other unchecked port shows Unchecked_Empty.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace MIRONO.Infrastructure.Converters
{    
    public class EmptyPortCheckboxIconConverter : IMultiValueConverter
    {
        #region IMultiValueConverter Members

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            object objIcon = null;

            // A binding whose data context has been detached passes DisconnectedSource; returning
            // null leaves the icon blank instead of casting that placeholder.
            if (values[0] == BindingOperations.DisconnectedSource)
                return objIcon;
            //If parameter is not a string, take it as a int type object.
            int portIndex = 1;
            // A letter other than A to D keeps the default of 1 and so draws port A; a value that
            // is neither a string nor an int makes the cast below throw.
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

            // Both flags must arrive as bool: a null isChecked throws on Value, while hasData is
            // only read once the port is known to be unchecked.
            bool? hasData = (values[1] as bool?);
            bool? isChecked = (values[2] as bool?);
            // An integer outside 1 to 4 matches no case and yields null. Example: ("C", true,
            // false) gives index 3, unchecked with data, so Port_C_Unchecked_Empty.
            switch (portIndex)
            {
                case 1:
                    if (isChecked.Value)
                        objIcon = (Application.Current).TryFindResource("Port_A_Checked_Empty");
                    else if (!hasData.Value)
                        objIcon = (Application.Current).TryFindResource("Port_A_Disabled");
                    else
                        objIcon = (Application.Current).TryFindResource("Port_A_Unchecked_Empty");
                    break;

                case 2:
                    if (isChecked.Value)
                        objIcon = (Application.Current).TryFindResource("Port_B_Checked_Empty");
                    else if (!hasData.Value)
                        objIcon = (Application.Current).TryFindResource("Port_B_Disabled");
                    else
                        objIcon = (Application.Current).TryFindResource("Port_B_Unchecked_Empty");
                    break;

                case 3:
                    if (isChecked.Value)
                        objIcon = (Application.Current).TryFindResource("Port_C_Checked_Empty");
                    else if (!hasData.Value)
                        objIcon = (Application.Current).TryFindResource("Port_C_Disabled");
                    else
                        objIcon = (Application.Current).TryFindResource("Port_C_Unchecked_Empty");
                    break;

                case 4:
                    if (isChecked.Value)
                        objIcon = (Application.Current).TryFindResource("Port_D_Checked_Empty");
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
            throw new NotSupportedException();
        }

        #endregion
    }
}
