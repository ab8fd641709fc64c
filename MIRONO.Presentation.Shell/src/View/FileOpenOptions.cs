using System.ComponentModel.Composition;
using System.Windows;

namespace MIRONO.Presentation.Shell.View
{
    /// <summary>The open-file options dialog; the dialog service gives it the options view model as its data context.</summary>
    [Export(typeof(FileOpenOptions))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class FileOpenOptions : Window
    {
        public FileOpenOptions()
        {
            Title = "Open Options";
            SizeToContent = SizeToContent.WidthAndHeight;
        }
    }
}
