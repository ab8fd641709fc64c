using System.Windows;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Widgets.StatusWidget.View
{
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(IMessageBoxWindow))]
    public partial class MessageBoxWindow : Window, IMessageBoxWindow
    {
        /// <summary>
        /// NonShared export gives each request its own window, because a WPF window cannot be
        /// reopened after closing.
        /// </summary>
        public MessageBoxWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Flag to specify if a view supports explicitly notifying the user of completion of some
        /// workflow path (done/abort/success/failure etc) that the view should not close automatically
        /// but rather remain until the user acknowledges it by clicking a "Done" button. Used 
        /// to designate acknowledgement of success or failure views, which should stay until
        /// the user sees it and dismisses it
        /// </summary>
        public bool DoNotCloseWindowAutomatically
        {
            // Returns false, so this message window is not held open waiting for the user to
            // dismiss it.
            get { return false; }
        }
    }
}
