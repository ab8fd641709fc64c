/*
 * Holds the temperature widget's fixed display texts as static string properties.
 */
namespace MIRONO.Widgets.TemperatureWidget.Properties
{
    /// <summary>The temperature widget's texts.</summary>
    internal static class Resources
    {
        internal static string TemperatureWidgetViewModel_Name_Tray_Temp_ => "Tray Temp ";
    }
}
