/*
 * Supplies the exit entry that MEF exports as a shared root navigation view for the startup
 * region, ordered by the "7" map. Its click handler closes the application's main window, which
 * starts that window's normal closing sequence.
 */
using System.Windows;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Presentation.Abstraction;
using MIRONO.Presentation.Controls;

namespace MIRONO.Presentation.Shell.View
{
    [Export(typeof(ApplicationExit))]
    [ExportOrderMap("7")]
    [Region(Regions.STARTUP)]
    [Export(typeof(IRootNavigation))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class ApplicationExit : IRootNavigation
    {
        public ApplicationExit()
        {
            InitializeComponent();
        }

        private void ApplicationMenu2010ItemExit_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.MainWindow.Close();
        }
    }
}
