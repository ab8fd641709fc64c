namespace Xfe.Services.Dialog
{
    /// <summary>
    /// Asks the user for the name to save under.
    /// </summary>
    public static class SaveAsDialog
    {
        /// <summary>
        /// Returns the name entered, or an empty string on Cancel.
        /// </summary>
        public static string ShowDialogEx()
        {
            return XfeInputDialog.Ask("Save As", "Enter a name:");
        }
    }
}
