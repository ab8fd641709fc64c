using MIRONO.Infrastructure.Interfaces;
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using System.ComponentModel.Composition;
namespace MIRONO.Widgets.StatusWidget.View
{
    [Export(typeof(IStatusPopupWindow))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class StatusViewPopup : System.Windows.Window, IStatusPopupWindow
    {
        /// <summary>
        /// Created per import through MEF, so each request for IStatusPopupWindow gets a new window
        /// instead of a shared one.
        /// </summary>
        public StatusViewPopup()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Handler does nothing, so invoking it has no effect on the window.
        /// </summary>
        private void CycleMessages(object sender, System.Windows.RoutedEventArgs e)
        {
        }


        /// <summary>
        /// IWidgetPopupWindow Derived classes which are
        /// to be instantiated by the Export attribute have the
        /// opportunity to control how this popup should handle Lost Focus
        /// and subsequent closing behavior
        /// The default is to return false and let the system handle everything
        /// for you
        /// Being implemented as a property gives write and read flexibility to
        /// the widget developer.
        /// 
        /// ie
        /// bool superDuperProprietaryArcanaFlag = true;
        /// 
        /// public bool DoNotCloseWindowAutomatically
        /// {
        ///  get=>superDuperProprietaryArcanaFlag;
        ///  set=>superDuperProprietaryArcanaFlag=value;
        /// }
        /// </summary>
        public bool DoNotCloseWindowAutomatically
        {
            get
            {
                // Always false, so this popup is closed automatically when it loses focus.
                return false;
            }

        }
    }
}
