using System.ComponentModel.Composition;
using System.Windows.Controls;
using MIRONO.Presentation.Shell.ViewModel;

namespace MIRONO.Presentation.Shell.View
{
    /// <summary>
    /// The new-file page: the content region navigates to it by its type's name, and it shows the
    /// shared new-file view model (instruments and their templates).
    /// </summary>
    [Export(typeof(FileNew))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class FileNew : UserControl
    {
        [Import]
        private FileNewViewModel ViewModel
        {
            get { return DataContext as FileNewViewModel; }
            set { DataContext = value; }
        }
    }
}
