/*
 * Window exported through MEF as IPlateOrientationErrorStatusWindow, with a new instance for each
 * import because of the NonShared policy; it only loads its XAML and reports that it must not be
 * closed automatically.
 */
using System.ComponentModel.Composition;
using System.Windows.Markup;
using System.Windows;
using System.Windows.Controls;
using MIRONO.Presentation.Controls;
using Telerik.Windows.Controls;
using MIRONO.Infrastructure;
using MIRONO.Widgets.StatusWidget.ViewModel;
using CommonServiceLocator;
using Microsoft.Practices.Prism;
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Widgets.StatusWidget.View
{
    [Export(typeof(IPlateOrientationErrorStatusWindow))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class PlateOrientationErrorActionWindow : Window,IPlateOrientationErrorStatusWindow
    {
       

        public PlateOrientationErrorActionWindow()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Fixed at true; nothing in this class ever changes it.
        /// </summary>
        public bool DoNotCloseWindowAutomatically
        {
            get { return true; }
        }


    }
}
