using System.ComponentModel.Composition;
using System.Windows;
using MIRONO.Presentation.Abstraction;

namespace MIRONO.Presentation.Shell.View
{
    /// <summary>The about page's diagnostics dialog; the dialog service gives it the about view model as its data context.</summary>
    [Export(typeof(IAboutApplicationView))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class AboutApplicationView : Window, IAboutApplicationView
    {
        public AboutApplicationView()
        {
            Title = "About";
            SizeToContent = SizeToContent.WidthAndHeight;
        }
    }
}
