using System.Windows;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Widgets.StatusWidget.View
{
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(IPlateBarcodeFailureActionWindow))]
    public partial class PlateBarcodeFailureActionWindow : Window, IPlateBarcodeFailureActionWindow
    {
        /// <summary>
        /// NonShared export creates a fresh window per import, because a closed WPF window cannot
        /// be shown again.
        /// </summary>
        public PlateBarcodeFailureActionWindow()
        {
            // Creates the named icon and messageText elements, which are null before this call.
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
