using System.Windows;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Widgets.StatusWidget.View
{
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(IAssayCompleteActionWindow))]
    public partial class AssayCompleteActionWindow : Window, IAssayCompleteActionWindow
    {
        /// <summary>
        /// NonShared export gives each import a new window, because a WPF window cannot be shown
        /// again once it has been closed.
        /// </summary>
        public AssayCompleteActionWindow()
        {
            // Loads the XAML. It must run before anything touches the window's content.
            InitializeComponent();
        }

        /// <summary>
        /// Flag to specify if a view supports explicitly notifying the user of completion of some
        /// workflow path (done/abort/success/failure etc) that the view should not close automatically
        /// but rather remain until the user acknowledges it by clicking a "Done" button. Used 
        /// to designate acknowledgement of success or failure views, which should stay until
        /// the user sees it and dismisses it
        /// </summary>
        public bool DoNotCloseWindowAutomatically => true;
    }
}
