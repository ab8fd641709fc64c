/*
 * Chooses the vector image for a main navigation tile from the tile's view name, with the
 * converter parameter picking the selected or unselected variant. Resource keys do not follow the
 * view names: File_New_View uses the Templates icons, File_Open_View the Results icons,
 * Preferences_Root_View the Options icons and Home_About_View the Help icons.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace MIRONO.Infrastructure.Converters
{
    /// <summary>
    /// The Converter used to obtain the vector image of each of the Main navigation Tab Items/Tiles.
    /// </summary>
    public class MainNavTabItemVectorImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            object resource = null;
            // A non-string value gives a null name, which matches no branch, so the result is
            // null.
            string tabName = value as string;
            // The parameter is expected as a string such as "True" or "False". A missing or
            // non-string parameter reads as false, while other text such as "yes" makes
            // Convert.ToBoolean throw a FormatException.
            bool isSelected = System.Convert.ToBoolean(parameter as string);

            // View resource name/key depends on Tabs name: (When tab is selected, the resource key is different)
            if (tabName == "File_New_View" && isSelected)
                resource = Application.Current.TryFindResource("Templates_View_icon_selected");
            else if (tabName == "File_New_View")
                resource = Application.Current.TryFindResource("Templates_View_icon");
            else if (tabName == "File_Open_View" && isSelected)
                resource = Application.Current.TryFindResource("Results_View_icon_selected");
            else if (tabName == "File_Open_View")
                resource = Application.Current.TryFindResource("Results_View_icon");
            else if (tabName == "Catalog_View" && isSelected)
                resource = Application.Current.TryFindResource("Catalog_View_icon_selected");
            else if (tabName == "Catalog_View")
                resource = Application.Current.TryFindResource("Catalog_View_icon");
            else if (tabName == "Preferences_Root_View" && isSelected)
                resource = Application.Current.TryFindResource("Options_View_icon_selected");
            else if (tabName == "Preferences_Root_View")
                resource = Application.Current.TryFindResource("Options_View_icon");
            else if (tabName == "Home_About_View" && isSelected)
                resource = Application.Current.TryFindResource("Help_View_icon_selected");
            else if (tabName == "Home_About_View")
                resource = Application.Current.TryFindResource("Help_View_icon");

            // For example, "Catalog_View" with parameter "True" finds Catalog_View_icon_selected.
            // An unknown name, a missing key or a resource that is not a DrawingImage returns
            // null.
            return resource as DrawingImage;
        }

        /// <summary>
        /// One-way only: ConvertBack always returns null.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
