using System.ComponentModel.Composition;
using System.Windows;
using MIRONO.Presentation.Abstraction;

namespace MIRONO.Presentation.Shell.View
{
    /// <summary>The what's-new dialog shown at start-up; the dialog service gives it the what's-new view model as its data context.</summary>
    [Export(typeof(IWhatsNewView))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class WhatsNewView : Window, IWhatsNewView
    {
        public WhatsNewView()
        {
            Title = "What's New";
            SizeToContent = SizeToContent.WidthAndHeight;
        }
    }
}
