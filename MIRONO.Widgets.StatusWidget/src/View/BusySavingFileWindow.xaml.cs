using System.Windows;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Widgets.StatusWidget.View
{
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(IBusySavingFileWindow))]
    public partial class BusySavingFileWindow : Window, IBusySavingFileWindow
    {
        /// <summary>
        /// NonShared export gives every request its own window, because a closed WPF window cannot
        /// be reopened.
        /// </summary>
        public BusySavingFileWindow()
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
            // Returns false, so this window may close without the user dismissing it, unlike the
            // acknowledgement windows.
            get { return false; }
        }
    }
}
