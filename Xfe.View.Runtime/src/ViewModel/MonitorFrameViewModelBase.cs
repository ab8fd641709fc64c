/*
 * Frames the monitor view of a running assay and keeps the main window locked while the monitor
 * has attention. The view model gets its child monitor from GetMonitorViewModel when navigation
 * arrives, and initializes it with the assay from either SetAssay or OnNavigatedTo, whichever
 * finds both present. A client-attention event sets the main window to NoResize, and CloseView
 * restores CanResize when the frame is left. The close command is enabled only when the security
 * service grants RunActive.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Regions;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Presentation.Controls;
using Xfe.View.Base.ViewModel;

namespace Xfe.View.Runtime.ViewModel
{
    /// <summary>
    ///     Represents a XAML view model for the experimentation into run service phase.
    /// </summary>
    public partial class MonitorFrameViewModelBase : FrameViewModelBase
    {
        #region Private Members

        private IAssayMonitorViewModel _assayMonitorViewModel;

        #endregion

        #region Ctor

        /// <summary>
        ///     Initializes a new instance of the <see cref="MonitorFrameViewModelBase" /> class.
        /// </summary>
        protected MonitorFrameViewModelBase()
        {
            // The close command asks CanCloseView for permission and then closes the view and
            // navigates home through ExecuteCloseView.
            CloseViewCommand = new RelayCommand(ExecuteCloseView, CanCloseView);
            Icon = "/XFE.Presentation.Styles;component/Images/ReRun1.png";
        }

        public override void Dispose()
        {
            try
            {
                base.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        ///     Do not allow close by the NavigationWindow close button.
        /// </summary>
        public new bool CanClose
        {
            // Declared with new, so this value hides the base member only for callers typed as
            // this class or a subclass.
            get { return false; }
        }

        protected override FrameViewType TypeOfFrame
        {
            get { return FrameViewType.monitor; }
        }

        public IAssayMonitorViewModel AssayMonitorView
        {
            get { return _assayMonitorViewModel; }
            set
            {
                // Assigning the same instance raises no change notification.
                if (_assayMonitorViewModel == value)
                {
                    return;
                }

                _assayMonitorViewModel = value;

                RaisePropertyChanged(() => AssayMonitorView);
            }
        }

        protected override void InitializeEvents()
        {
            try
            {
                base.InitializeEvents();
                // Attention requests from any thread end in ActivateView on the UI side.
                EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>()
                               .Subscribe(OnClientAttentionRequestedEvent);

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        ///     Sets the assay.
        /// </summary>
        /// <param name="assay">The assay.</param>
        protected override void SetAssay(IXfeAssay assay)
        {
            try
            {
                base.SetAssay(assay);

                // If navigation has not yet supplied a monitor, OnNavigatedTo initializes it
                // later, once the assay is present.
                if (AssayMonitorView != null)
                {
                    TraceHelper.WriteInfo("SetAssay; Will initialize the Assay Monitor View Model {0}",
                                          AssayMonitorView.GetHashCode());

                    // Initialize the assay monitor view model.
                    AssayMonitorView.Initialize(Assay);
                }

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        protected override void Close(bool blind)
        {
            try
            {
                // The child monitor is disposed before this frame disposes itself.
                AssayMonitorView.Dispose();
                Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private void OnClientAttentionRequestedEvent(ClientAttentionRequestedEventArgs e)
        {
            if (e == null) return;
            if (NeedInvoke)
            {
                // The re-post goes through the application dispatcher at Send priority and
                // returns, so the activation runs only in the queued call.
                Application.Current.Dispatcher.BeginInvoke(
                    DispatcherPriority.Send, new Action(() => OnClientAttentionRequestedEvent(e)));
                return;
            }
            
            try
            {
                ActivateView();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private void ActivateView()
        {
            // When the main window is already active and locked against resizing, nothing further
            // is needed.
            if (Application.Current.MainWindow.IsActive &&
                Application.Current.MainWindow.ResizeMode == ResizeMode.NoResize)
            {
                return;
            }
            
             if (NeedInvoke)
            {
                BeginInvoke(new Action(ActivateView));
                 return;
            }

            TraceHelper.WriteInfo("ActivateView;");
            // Locking the window size is what activation does here; CloseView sets it back to
            // CanResize.
            Application.Current.MainWindow.ResizeMode = ResizeMode.NoResize;
        }

        #endregion

        #region Navigation

        /// <summary>
        ///     Called after navigation to this tab, both new and resumed.
        /// </summary>
        /// <param name="navigationContext">Navigation context containing additional parameters</param>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
             base.OnNavigatedTo(navigationContext);
             // The base version returns null, so only subclasses that override GetMonitorViewModel
             // get a monitor to initialize.
             AssayMonitorView = GetMonitorViewModel();
             if (AssayMonitorView != null && Assay != null)
              {
                  TraceHelper.WriteInfo("OnNavigatedTo; Will initialize the Assay Monitor View Model {0}", AssayMonitorView.GetHashCode());
                  AssayMonitorView.Initialize(Assay);
              }

             RaisePropertyChanged(() => ViewHeader);
        }

        #endregion

        /// <summary>The monitor of the running assay; a frame without one returns null.</summary>
        public virtual IAssayMonitorViewModel GetMonitorViewModel()
        {
            return null;
        }

        #region Commands

        public RelayCommand CloseViewCommand { get; private set; }

        public void CloseView(bool goHome)
        {
            try
            {
                // Uses the assay file name, so Assay must be set before this call.
                base.CloseView(Assay.FileName, false);

                // Navigate the Home view.
                 if (goHome)
                 {
                     // Going home activates the first view registered in the AssayRunner region.
                     RegionManager.Regions[MIRONO.Presentation.Controls.Regions.AssayRunner.ToString()].Activate(
                         RegionManager.Regions[MIRONO.Presentation.Controls.Regions.AssayRunner.ToString()].Views.First());
                 }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            finally
            {
                // Runs even when closing fails, so the main window is always resizable again after
                // this call.
                Application.Current.MainWindow.ResizeMode = ResizeMode.CanResize;
            }
        }

        public virtual bool CanCloseView(object arg)
        {
            // Stays false if the security service is absent, denies RunActive or throws, which
            // leaves the close command disabled.
            bool result = false;
            try
            {
                if (SecurityService != null &&
                    SecurityService.CanDo(Permission.RunActive))
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return result;
        }

        public virtual void ExecuteCloseView(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteCloseView;");

                // Close the assay monitor and navigate to the home view.
                CloseView(true);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public override void ExecuteCloseTabView(object arg)
        {
            try
            {
                // All view types (assay, calibration, reports) may be closed thru the close tab icon on the active assay view.
                base.CloseView(FrameViewType.monitor, false, false);
            }

            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }

        #endregion

    }
}
