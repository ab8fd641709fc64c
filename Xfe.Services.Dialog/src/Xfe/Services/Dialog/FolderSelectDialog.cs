using System.Windows.Forms;

namespace Xfe.Services.Dialog
{
    /// <summary>
    /// Lets the user pick a folder, or make a new one and pick it.
    /// </summary>
    public class FolderSelectDialog
    {
        /// <summary>
        /// The full path of the folder picked.
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// Returns true when a folder was picked, false on Cancel.
        /// </summary>
        public bool ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog { ShowNewFolderButton = true })
            {
                if (dialog.ShowDialog() != DialogResult.OK || string.IsNullOrEmpty(dialog.SelectedPath))
                    return false;
                FileName = dialog.SelectedPath;
                return true;
            }
        }
    }
}
