using System.Windows;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Widgets.StatusWidget.View
{
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(IDoorClosingTimerWindow))]
    public partial class DoorClosingTimerWindow : Window, IDoorClosingTimerWindow
    {
        /// <summary>
        /// NonShared export creates a new window for each import, because a closed WPF window
        /// cannot be shown again.
        /// </summary>
        public DoorClosingTimerWindow()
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
            // Returns false, so the countdown window may close on its own without user
            // acknowledgement.
            get { return false; }
        }
    }
}
