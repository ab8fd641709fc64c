/*
 * Shows a list of chart groups taken from a view model and passes each group's mouse, tooltip and
 * command input to the IViewControl found in the DataContext, which does the actual selecting,
 * toggling, highlighting and detail switching. Dependency properties set what the list displays,
 * and HideContextMenu also acts in code by collapsing or showing the context menu of MainControl.
 * Each instance subscribes to WellSelectionsEvent with a strong reference when it is constructed,
 * so Dispose must be called to release it. The static Export builds a throwaway instance, binds it
 * to a view model, lays it out at a given width and renders it to a bitmap.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;

namespace MIRONO.Presentation.Controls.GroupList
{
    /// <summary>
    /// Interaction logic for MironoGroupList.xaml
    /// </summary>
    public partial class MironoGroupList : UserControl
    {
        #region Fields

        /// <summary>
        /// Filled lazily by the EventAggregator property; the constructor reads that property, so
        /// it is resolved as soon as an instance is built.
        /// </summary>
        private IEventAggregator _eventAggregator;

        /// <summary>
        /// No default is given, so ItemsSource starts as null until a binding or caller sets it.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource",
                                                                                                    typeof(
                                                                                                        ObservableCollection
                                                                                                        <IChartGroup>),
                                                                                                    typeof(MironoGroupList),
                                                                                                    new
                                                                                                    FrameworkPropertyMetadata
                                                                                                        ((
                                                                                                         obj, args) =>
                                                                                                         ItemsSourcePropertyChanged
                                                                                                             (obj,
                                                                                                              args)));

        public static readonly DependencyProperty ShowMeasurmentDetailsProperty = DependencyProperty.Register
            ("ShowMeasurmentDetails",
             typeof(bool),
             typeof(MironoGroupList),
             new FrameworkPropertyMetadata(false,
                                           (obj, args) =>
                                           ShowMeasurmentDetailsPropertyChanged(obj, args)));

        public static readonly DependencyProperty ShowSecondDetailLineProperty = DependencyProperty.Register
            ("ShowSecondDetailLine",
             typeof(bool),
             typeof(MironoGroupList),
             new FrameworkPropertyMetadata(false,
                                           (obj, args) =>
                                           ShowSecondDetailLinePropertyChanged(obj, args)));

        /// <summary>
        /// Defaults to an empty string; Export sets a fixed label here only when
        /// showFirstDetailLine is true.
        /// </summary>
        public static readonly DependencyProperty MeasurementDetails1LabelProperty = DependencyProperty.Register
            ("MeasurementDetails1Label",
             typeof(string),
             typeof(MironoGroupList),
             new FrameworkPropertyMetadata(string.Empty,
                                           (obj, args) =>
                                           MeasurementDetails1LabelPropertyChanged(obj, args)));

        /// <summary>
        /// Defaults to an empty string; Export binds it to the view model's SecondDataTypeName only
        /// when a second detail line is requested.
        /// </summary>
        public static readonly DependencyProperty MeasurementDetails2LabelProperty = DependencyProperty.Register
            ("MeasurementDetails2Label",
             typeof(string),
             typeof(MironoGroupList),
             new FrameworkPropertyMetadata(string.Empty,
                                           (obj, args) =>
                                           MeasurementDetails2LabelPropertyChanged(obj, args)));

        /// <summary>
        /// Defaults to null rather than an empty string, unlike the two label properties.
        /// </summary>
        public static readonly DependencyProperty ErrorCorrectionTextProperty = DependencyProperty.Register
            ("ErrorCorrectionText",
             typeof(string),
             typeof(MironoGroupList),
             new FrameworkPropertyMetadata(null,
                                           (obj, args) =>
                                           ErrorCorrectionTextPropertyChanged(obj, args)));

        /// <summary>
        /// Defaults to false; the callback runs only when the value actually changes, so the menu
        /// keeps its own visibility until HideContextMenu is first set to true.
        /// </summary>
        public static readonly DependencyProperty HideContextMenuProperty = DependencyProperty.Register
            ("HideContextMenu",
             typeof(bool),
             typeof(MironoGroupList),
             new FrameworkPropertyMetadata(false,
                                           (obj, args) =>
                                           HideContextMenuPropertyChanged(obj, args)));

        /// <summary>
        /// Defaults to true; when false, Control_MouseDoubleClick returns at once and groups can no
        /// longer be toggled by double-click.
        /// </summary>
        public static readonly DependencyProperty ShowDetailsCheckBoxProperty = DependencyProperty.Register
            ("ShowDetailsCheckBox",
             typeof(bool),
             typeof(MironoGroupList),
             new FrameworkPropertyMetadata(true,
                                           (obj, args) =>
                                           ShowDetailsCheckBoxPropertyChanged(obj, args)));

        #endregion //Fields

        #region Constructors

        public MironoGroupList()
        {
            InitializeComponent();

            // True makes the aggregator keep a strong reference to this control's handler, so the
            // control stays reachable through the event until Dispose unsubscribes it.
            var keepSubscriberReferenceAlive = true;
            EventAggregator.GetEvent<WellSelectionsEvent>().Subscribe(OnWellSelectionChangeEvent, keepSubscriberReferenceAlive);
        }

        #endregion Constructors

        #region Properties

        protected IEventAggregator EventAggregator
        {
            get
            {
                // Resolved from ServiceLocator.Current on first use and cached, so a locator must
                // be configured before any instance is created.
                return _eventAggregator ??
                       (_eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>());
            }
        }

        public ObservableCollection<IChartGroup> ItemsSource
        {
            get { return (ObservableCollection<IChartGroup>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public bool ShowMeasurmentDetails
        {
            get { return (bool)GetValue(ShowMeasurmentDetailsProperty); }
            set { SetValue(ShowMeasurmentDetailsProperty, value); }
        }

        public bool ShowSecondDetailLine
        {
            get { return (bool)GetValue(ShowSecondDetailLineProperty); }
            set { SetValue(ShowSecondDetailLineProperty, value); }
        }

        public string MeasurementDetails1Label
        {
            get { return (string)GetValue(MeasurementDetails1LabelProperty); }
            set { SetValue(MeasurementDetails1LabelProperty, value); }
        }

        public string MeasurementDetails2Label
        {
            get { return (string)GetValue(MeasurementDetails2LabelProperty); }
            set { SetValue(MeasurementDetails2LabelProperty, value); }
        }

        public string ErrorCorrectionText
        {
            get { return (string)GetValue(ErrorCorrectionTextProperty); }
            set { SetValue(ErrorCorrectionTextProperty, value); }
        }

        public bool HideContextMenu
        {
            get { return (bool)GetValue(HideContextMenuProperty); }
            set { SetValue(HideContextMenuProperty, value); }
        }

        /// <summary>
        /// per CPL-2950 to remove the ability to remove things from groups from the groupchart.
        /// </summary>
        public bool ShowDetailsCheckBox
        {
            get { return (bool)GetValue(ShowDetailsCheckBoxProperty); }
            set { SetValue(ShowDetailsCheckBoxProperty, value); }
        }

        #endregion Properties

        #region Property Changed Callbacks

        private static void ItemsSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        private static void ShowMeasurmentDetailsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        private static void ShowSecondDetailLinePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        private static void MeasurementDetails1LabelPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        private static void MeasurementDetails2LabelPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        private static void ErrorCorrectionTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Casts the sender to this control and sets the ContextMenu visibility from the new value;
        /// any exception, such as a missing context menu, is passed to ExceptionHelper instead of
        /// escaping the property system.
        /// </summary>
        private static void HideContextMenuPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var groupList = (MironoGroupList)d;

                if ((bool)e.NewValue)
                {
                    groupList.MainControl.ContextMenu.Visibility = Visibility.Collapsed;
                }
                else
                {
                    groupList.MainControl.ContextMenu.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private static void ShowDetailsCheckBoxPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        #endregion Property Changed Callbacks

        #region Methods

        /// <summary>
        /// Removes the handler added in the constructor; because that subscription is strong,
        /// skipping this call keeps the control alive through the event aggregator.
        /// </summary>
        public void Dispose()
        {
            try
            {
                EventAggregator.GetEvent<WellSelectionsEvent>().Unsubscribe(OnWellSelectionChangeEvent);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// used to export the group list of whatever width given as a bitmap image
        /// </summary>
        public static BitmapSource Export(object viewModel, int width, int height, bool showFirstDetailLine = false, bool showSecondDetailLine = false)
        {
            // Builds an off-screen instance that is never shown, binds it straight to the view
            // model, lays it out and captures it as an image.
            TraceHelper.WriteInfo("Export; Exporting Group List {0}x{1}", width, height);

            var resetEvent = new System.Threading.AutoResetEvent(false);
            var listTodExport = new MironoGroupList
            {
                DataContext = viewModel
            };

            // Every binding uses the view model as an explicit Source with OneWay mode, so the
            // exported copy follows the view model and never writes back to it; a path the view
            // model does not have leaves the property at its default.
            BindingOperations.SetBinding
                (listTodExport, ItemsSourceProperty,
                    new Binding
                        ("GroupRateData")
                    {
                        Source = viewModel,
                        Mode = BindingMode.OneWay
                    });

            BindingOperations.SetBinding
                (listTodExport, ErrorCorrectionTextProperty,
                    new Binding("ErrorCorrectionText")
                    {
                        Source = viewModel,
                        Mode = BindingMode.OneWay
                    });

            BindingOperations.SetBinding
                (listTodExport, ShowMeasurmentDetailsProperty,
                    new Binding
                        ("GroupSettings.ShowMeasurmentDetails")
                    {
                        Source = viewModel,
                        Mode = BindingMode.OneWay
                    });

            // A plain value rather than a binding, so the export's second-line setting comes from
            // the caller and not from the view model.
            listTodExport.ShowSecondDetailLine = showSecondDetailLine;

            if (showFirstDetailLine)
            {
                listTodExport.MeasurementDetails1Label = "OCR";
            }

            if (showSecondDetailLine)
            {
                BindingOperations.SetBinding
                (listTodExport, MeasurementDetails2LabelProperty,
                    new Binding
                        ("SecondDataTypeName")
                    {
                        Source = viewModel,
                        Mode = BindingMode.OneWay
                    });
            }

            // Only the width is fixed; the height comes from the Measure call below, so the height
            // argument is used only in the trace message.
            listTodExport.Width = width;

            // Invoke is synchronous and the delegate is queued at Render priority, so dispatcher
            // work of higher priority, such as pending data binding, is processed first; when
            // Invoke returns the event is already set, and WaitOne returns at once, with 2500 ms
            // only as an upper bound.
            listTodExport.Dispatcher.Invoke(DispatcherPriority.Render,
                          new Action(() => { resetEvent.Set(); }));
            resetEvent.WaitOne(2500);

            // An infinite size lets the control report its full natural height for the fixed
            // width, and Arrange then places it at exactly that desired size before the bitmap is
            // taken.
            listTodExport.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            listTodExport.Arrange(new Rect(listTodExport.DesiredSize));
            listTodExport.UpdateLayout();
            // Captures the inner mironoGroupList element at 96 DPI in both directions, which is
            // the WPF unit scale, so pixel size matches the layout size.
            var image = XfeHelper.GetBitmapImageOfUserControl(listTodExport.mironoGroupList, 96d, 96d);
            // The control exists only for this image, so its strong subscription is released here.
            listTodExport.Dispose();
            // The image is taken before Dispose, so unsubscribing cannot affect the returned
            // bitmap.
            return image;
        }

        #endregion Methods

        #region Event Handlers

        /// <summary>
        /// Toggles the clicked group's exclusion by passing the opposite of its current state, for
        /// example a group with IsExcluded false is sent to Toggle with true.
        /// </summary>
        private void Control_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            //per request in CPL-2950, no longer able to remove wells from groups on the grouplist.
            if (!ShowDetailsCheckBox)
            {
                return;
            }

            try
            {
                // Each check returns silently, so a DataContext that is not an IViewControl, or a
                // sender without an IChartGroup DataContext, makes the double-click do nothing.
                var viewControl = DataContext as MIRONO.Infrastructure.Interfaces.Views.IViewControl;

                if (viewControl == null) return;

                var control = sender as Control;

                if (control == null) return;

                var chartGroup = control.DataContext as IChartGroup;

                if (chartGroup == null) return;

                viewControl.Toggle(SourceType.Group, chartGroup.Key, !chartGroup.IsExcluded);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Updates the models selected value when a user clicks on a the well group on the group chart
        /// </summary>
        private void Control_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // A double-click raises MouseDown again with a ClickCount of 2; returning here
                // keeps the second press from flipping the selection back while
                // Control_MouseDoubleClick handles the toggle.
                if (e.ClickCount > 1) return;

                var viewControl = DataContext as MIRONO.Infrastructure.Interfaces.Views.IViewControl;

                if (viewControl == null) return;

                var control = sender as Control;

                if (control == null) return;

                var chartGroup = control.DataContext as IChartGroup;

                if (chartGroup == null) return;

                // Sends the opposite of the group's current selection, so clicking a selected
                // group asks the view control to deselect it and clicking an unselected one asks
                // it to select it.
                viewControl.Select(SourceType.Group, chartGroup.Key, !chartGroup.IsSelected);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Runs for every WellSelectionsEvent publication while subscribed, and acts only when the
        /// DataContext is an IViewControl and arguments are supplied.
        /// </summary>
        private void OnWellSelectionChangeEvent(WellSelectionChangeEventArgs args)
        {
            try
            {
                var viewControl = DataContext as MIRONO.Infrastructure.Interfaces.Views.IViewControl;

                if (viewControl == null) return;

                if (args != null)
                {
                    // Matches by group name rather than key, so every group whose GroupName equals
                    // the event's WellGroupName has its hover flag cleared, including duplicates.
                    foreach (IChartGroup group in ItemsSource)
                    {
                        if (group.GroupName == args.WellGroupName)
                        {
                            group.IsHover = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Paired with FrameworkElement_OnToolTipClosing: opening a group's tooltip turns
        /// highlighting on for that group's key and closing it turns highlighting off, so both must
        /// receive the same element for the highlight to clear.
        /// </summary>
        private void FrameworkElement_OnToolTipOpening(object sender, ToolTipEventArgs e)
        {
            try
            {
                var viewControl = DataContext as MIRONO.Infrastructure.Interfaces.Views.IViewControl;

                if (viewControl == null) return;

                var frameworkElement = sender as FrameworkElement;

                if (frameworkElement == null) return;

                var chartGroup = frameworkElement.DataContext as IChartGroup;

                if (chartGroup == null) return;

                viewControl.Highlight(SourceType.Group, chartGroup.Key, true);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Mirrors the opening handler with the same checks, passing false so the highlight set
        /// when the tooltip opened is removed.
        /// </summary>
        private void FrameworkElement_OnToolTipClosing(object sender, ToolTipEventArgs e)
        {
            try
            {
                var viewControl = DataContext as MIRONO.Infrastructure.Interfaces.Views.IViewControl;

                if (viewControl == null) return;

                var frameworkElement = sender as FrameworkElement;

                if (frameworkElement == null) return;

                var chartGroup = frameworkElement.DataContext as IChartGroup;

                if (chartGroup == null) return;

                viewControl.Highlight(SourceType.Group, chartGroup.Key, false);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Copy, Print and Save all hand the inner mironoGroupList element to the view model, so
        /// the content the view model receives is the same element Export renders; nothing happens
        /// when the DataContext is not a ViewModelBase.
        /// </summary>
        private void CopyCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                var vm = DataContext as ViewModelBase;
                if (vm != null)
                {
                    vm.ExecuteCopyToClipboard(mironoGroupList);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private void PrintCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                var vm = DataContext as ViewModelBase;
                if (vm != null)
                    vm.ExecutePrint(mironoGroupList);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private void SaveCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                var vm = DataContext as ViewModelBase;
                if (vm != null)
                    vm.ExecuteExport(mironoGroupList);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// The Undo command is used here to switch group details through the view control, not to
        /// reverse an earlier action.
        /// </summary>
        private void UndoCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                try
                {
                    var viewControl = DataContext as MIRONO.Infrastructure.Interfaces.Views.IViewControl;
                    if (viewControl != null)
                    {
                        viewControl.ToggleGroupDetails();
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHelper.HandleException(ex);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private void Control_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        #endregion Event Handlers
    }
}
