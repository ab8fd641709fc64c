/*
 * A window exported as IRunTestAssayView for the document region, with a new instance for each
 * import (NonShared). The constructor wires two lifetime handlers: on Loaded the close button is
 * hidden, and on Closed the RunTestAssayViewModel in DataContext is disposed.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Presentation.Abstraction;
using MIRONO.Presentation.Controls;
using MIRONO.Presentation.Shell.ViewModel;
using MIRONO.Infrastructure.Interfaces;


namespace MIRONO.Presentation.Shell.View
{
    /// <summary>
    /// Interaction logic for RunTestAssay.xaml
    /// </summary>
    [Export(typeof(IRunTestAssayView))]
    [Region(Regions.DocumentRegion)]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class RunTestAssay : Window, IRunTestAssayView
    {
        public RunTestAssay()
        {
            InitializeComponent();

            // Subscribed after InitializeComponent, so the handlers are attached before the window
            // can load or close.
            this.Loaded += RunTestAssay_Loaded;
            this.Closed += RunTestAssay_Closed;
        }

        private void RunTestAssay_Closed(object sender, EventArgs e)
        {
            try
            {
                // The as-cast gives null for a missing or different DataContext, and disposal is
                // then skipped.
                var vm = this.DataContext as RunTestAssayViewModel;
                if (vm != null)
                    vm.Dispose();
            }
            catch (Exception exception)
            {
                // Errors from disposal are routed to ExceptionHelper instead of propagating out of
                // the Closed event.
                ExceptionHelper.HandleException(exception);
            }
        }

        private void RunTestAssay_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Runs once the window has loaded, and any failure goes to ExceptionHelper.
                this.HideCloseButton();
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }
    }
}
