/*
 * Gives the tray widget its text as fixed literals returned by expression-bodied properties.
 */
namespace MIRONO.Widgets.TrayWidget.Properties
{
    /// <summary>The tray widget's texts.</summary>
    internal static class Resources
    {
        /// <summary>
        /// Returns the same literal on every read.
        /// </summary>
        internal static string TrayWidgetViewModel_Name_Tray => "Tray";
    }
}
