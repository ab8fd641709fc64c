/*
 * A shared MEF part that places this application-menu item in the command region and also exports
 * it as an IRootNavigation entry with order value "5". MEF injects the view model into the private
 * ViewModel property, whose setter stores it as the DataContext so the XAML bindings resolve
 * against it.
 */
using Infragistics.Windows.Ribbon;
using System.ComponentModel.Composition;
using System.Windows;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Presentation.Abstraction;
using MIRONO.Presentation.Controls;
using MIRONO.Presentation.Shell.ViewModel;

namespace MIRONO.Presentation.Shell.View
{
    /// <summary>
    /// Interaction logic for HomeAboutView.xaml
    /// </summary>
    [Export(typeof(HomeAboutView))]
    [Region(Regions.CommandRegion)]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IRootNavigation))]
    [ExportOrderMap("5")]
    
    public partial class HomeAboutView : ApplicationMenu2010Item, IRootNavigation
    {
        public HomeAboutView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Used in XAMLBinding to refer to View's view model
        /// </summary>
        [Import]
        private HomeAboutViewModel ViewModel
        {
            // Returns null when the DataContext is unset or is not a HomeAboutViewModel.
            get { return this.DataContext as HomeAboutViewModel; }
            set
            {
                // Once MEF assigns the import, the injected model becomes the binding source for
                // every XAML binding that does not set its own.
                this.DataContext = value;
                TraceHelper.WriteDebug("ViewModel;");
            }
        }
    }
}
