/*
 * Provides the view for the group well monitor frame region. MEF creates a new instance for each
 * import and injects its view model as the DataContext. When the view unloads, it disposes the
 * KineticOcr and KineticEcar child elements. Right-button and context-menu events are marked
 * handled, so no context menu opens from this view.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Presentation.Controls;

namespace Xfe.View.Runtime
{
    [Export(typeof(StandardMonitorFrameView))]
    [Export(typeof(IRuntimeFrameView))]
    [Region(Regions.GroupWellMonitorFrame)]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class StandardMonitorFrameView : UserControl, IRuntimeFrameView
    {
        public StandardMonitorFrameView()
        {
            InitializeComponent();
            // The Loaded handler does nothing.
            Loaded += StandardMonitorFrameView_Loaded;
            Unloaded += StandardMonitorFrameView_Unloaded;
        }

        private void StandardMonitorFrameView_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void StandardMonitorFrameView_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // If the first Dispose throws, the second is skipped and the exception goes to
                // ExceptionHelper.
                KineticOcr.Dispose();
                KineticEcar.Dispose();
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        private bool isInitialized;
        protected override void OnInitialized(EventArgs e)
        {
            // The flag is set before base.OnInitialized raises the Initialized event.
            isInitialized = true;
            base.OnInitialized(e);
        }

        /// <summary>
        /// MEF sets this property, which stores the view model as the DataContext. The getter
        /// returns null if the DataContext is anything else.
        /// </summary>
        [Import]
        IRuntimeFrameViewModel ViewModel
        {
            get { return DataContext as IRuntimeFrameViewModel; }
            set { DataContext = value; }
        }

        private void StandardMonitorFrameView_OnContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Marking the event handled stops the context menu from opening.
            e.Handled = true;
        }

        private void ExpandableHeaderedContentControl_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops the right-button press from routing further.
            e.Handled = true;
        }

        private void ExpandableHeaderedContentControl_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }
    }
}
