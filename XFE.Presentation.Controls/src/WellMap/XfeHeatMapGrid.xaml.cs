/*
 * Shows well view models as a plate-style heat map with lettered row headers and numbered column
 * headers. The header buttons are rebuilt when either header panel loads, when the inner grid's
 * data context changes, and when ItemsSource is set; setting ItemsSource also passes the
 * collection to the well list. Mouse and tooltip handlers on each well send selection,
 * current-well and highlight requests to the DataContext, but only when it is an IViewControl. Two
 * events from the shared event aggregator clear selections or set hover flags on wells by index.
 * The static Export builds an off-screen instance, binds it to a view model, forces layout and
 * renders it to a bitmap.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Views;

namespace MIRONO.Presentation.Controls.WellMap
{
    /// <summary>
    /// Interaction logic for XfeHeatMapGrid.xaml
    /// </summary>
    public partial class XfeHeatMapGrid : IDisposable
    {
        /// <summary>
        /// Set by UIElement_OnMouseDown to the pressed control's data context, which is null when
        /// that is not a well view model.
        /// </summary>
        private IWellViewModel _selectedWell;
        /// <summary>
        /// Filled on first use by EventAggregator from the service locator, then reused.
        /// </summary>
        private IEventAggregator _eventAggregator;

        /// <summary>
        /// The aggregator handlers index into this collection by well position, so a well index
        /// must fall within its bounds.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            "ItemsSource", typeof(ObservableCollection<IWellViewModel>), typeof(XfeHeatMapGrid),
            new FrameworkPropertyMetadata(null, ItemsSourcePropertyChanged));

        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            "Title", typeof(string), typeof(XfeHeatMapGrid),
            new FrameworkPropertyMetadata(null, TitlePropertyChanged));

        public static readonly DependencyProperty HeatMapSettingsProperty = DependencyProperty.Register(
            "HeatMapSettings", typeof(HeatMapOptionsViewModelBase), typeof(XfeHeatMapGrid),
            new FrameworkPropertyMetadata(null, HeatMapSettingsPropertyChanged));

        public static readonly DependencyProperty ShowOptionsProperty =
            DependencyProperty.Register("ShowOptions", typeof(bool), typeof(XfeHeatMapGrid),
                new PropertyMetadata(true));

        /// <summary>
        /// The two Loaded handlers and the data-context handler all run the same header rebuild, so
        /// the rebuild can happen several times while the control comes up. Subscribing here
        /// resolves the aggregator at once, so an IEventAggregator must already be registered with
        /// the service locator when any instance is created, including the one made by Export.
        /// </summary>
        public XfeHeatMapGrid()
        {
            InitializeComponent();

            ColumnHeaders.Loaded += columnHeaders_Loaded;
            RowHeaders.Loaded += rowHeaders_Loaded;
            HeatMapGridControl.DataContextChanged += XfeHeatMapGrid_DataContextChanged;

            EventAggregator.GetEvent<ClearWellSelectionsEvent>().Subscribe(OnClearWellSelectionsChangeEvent);
            EventAggregator.GetEvent<WellSelectionsEvent>().Subscribe(OnWellSelectionChangeEvent);
        }

        /// <summary>
        /// Resolved through ServiceLocator.Current on first access and cached in the field after
        /// that.
        /// </summary>
        protected IEventAggregator EventAggregator
        {
            get
            {
                return _eventAggregator ??
                       (_eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>());
            }
        }

        /// <summary>
        /// Detaches the data-context handler that the constructor wired up; any exception is
        /// reported through ExceptionHelper instead of being thrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (HeatMapGridControl != null)
                {
                    HeatMapGridControl.DataContextChanged -= XfeHeatMapGrid_DataContextChanged;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private void rowHeaders_Loaded(object sender, RoutedEventArgs e)
        {
            OnXfeHeatMapGridLoaded();
        }

        private void columnHeaders_Loaded(object sender, RoutedEventArgs e)
        {
            OnXfeHeatMapGridLoaded();
        }

        private void XfeHeatMapGrid_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            OnXfeHeatMapGridLoaded();
        }

        public ObservableCollection<IWellViewModel> ItemsSource
        {
            get { return (ObservableCollection<IWellViewModel>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        private static void TitlePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var control = (XfeHeatMapGrid)d;

                if (string.IsNullOrWhiteSpace((string)e.NewValue))
                {
                    // A blank or whitespace title collapses the title row to zero height; a later
                    // non-blank title sets the text and clears that height again.
                    control.title.Height = 0;
                }
                else
                {
                    var title = (string)e.NewValue;
                    control.title.Text = title;
                    // Only a height of exactly zero, set for a blank title, is cleared so layout
                    // can size the row again; any other explicit height is kept.
                    if (control.title.Height == 0)
                    {
                        control.title.ClearValue(FrameworkElement.HeightProperty);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public HeatMapOptionsViewModelBase HeatMapSettings
        {
            get { return (HeatMapOptionsViewModelBase)GetValue(HeatMapSettingsProperty); }
            set { SetValue(HeatMapSettingsProperty, value); }
        }

        private static void HeatMapSettingsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        public bool ShowOptions
        {
            get { return (bool)GetValue(ShowOptionsProperty); }
            set { SetValue(ShowOptionsProperty, value); }
        }

        private static void ItemsSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A null new value is allowed: it empties the well list, and the header rebuild still
            // runs.
            var control = (XfeHeatMapGrid)d;
            var wellVms = (ObservableCollection<IWellViewModel>)e.NewValue;

            control.WellListControl.ItemsSource = wellVms;
            control.OnXfeHeatMapGridLoaded();
        }

        /// <summary>
        /// Builds one column button per ColumnHeaders.Columns and one row button per
        /// RowHeaders.Rows, replacing any buttons already there. For example, 3 rows and 4 columns
        /// give column buttons "1" to "4" tagged "C1" to "C4", and row buttons "A", "B" and "C"
        /// tagged "R1" to "R3", with letters counted up from char 65. The styles are looked up with
        /// FindResource, which throws if the key is not found in scope.
        /// </summary>
        private void OnXfeHeatMapGridLoaded()
        {
            ColumnHeaders.Children.Clear();
            for (var i = 0; i < ColumnHeaders.Columns; i++)
            {
                var button = new Button
                {
                    Content = (i + 1).ToString(CultureInfo.InvariantCulture),
                    Tag = string.Format("C{0}", i + 1)
                };
                button.Style = (Style)FindResource("AgilentPlateGridColumnHeaderButtonStyle");
                ColumnHeaders.Children.Add(button);
            }

            RowHeaders.Children.Clear();
            for (var i = 0; i < RowHeaders.Rows; i++)
            {
                var button = new Button
                {
                    Content = ((char)(65 + i)).ToString(CultureInfo.InvariantCulture),
                    Tag = string.Format("R{0}", i + 1)
                };
                button.Style = (Style)FindResource("AgilentPlateGridRowHeaderButtonStyle");
                RowHeaders.Children.Add(button);
            }

            // With a product of 8, such as 1 by 8 or 2 by 4, the grid gets a width of 100 and is
            // centred; nothing here undoes that for a later grid of another size.
            if ((ColumnHeaders.Columns * RowHeaders.Rows) == 8)
            {
                HeatMapGrid.Width = 100;
                HeatMapGrid.HorizontalAlignment = HorizontalAlignment.Center;
            }
        }

        /// <summary>
        /// A true flag deselects every position from 0 to Count minus 1 through IViewControl, and
        /// false does nothing. ItemsSource must be non-null whenever a true flag arrives, because
        /// its Count is read.
        /// </summary>
        private void OnClearWellSelectionsChangeEvent(bool args)
        {
            var viewControl = DataContext as IViewControl;
            if (viewControl == null)
            {
                return;
            }

            if (args)
            {
                for (var i = 0; i < ItemsSource.Count; i++)
                {
                    viewControl.Select(SourceType.Well, i, false);
                }
            }
        }

        private void OnWellSelectionChangeEvent(WellSelectionChangeEventArgs args)
        {
            var viewControl = DataContext as IViewControl;
            if (viewControl == null)
            {
                return;
            }

            // Switches the display mode to wells before any hover flags change.
            viewControl.SelectectedDisplayMode.SourceType = SourceType.Well;

            if (args != null)
            {
                // Each entry's Value is used directly as an index into ItemsSource. An
                // out-of-range index throws, and this handler has no catch.
                foreach (var well in args.SelectWells)
                {
                    var wellIndex = well.Value;
                    var wellVm = ItemsSource[wellIndex];
                    var dim = false;

                    if (args.WellSelectAction == SelectAction.Hover)
                    {
                        dim = true;
                    }

                    // IsHover becomes true only for a Hover action; any other action clears it on
                    // the listed wells.
                    wellVm.IsHover = dim;
                }
            }
        }

        private void Control_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Only a left-button release selects; other buttons, non-control senders and
                // senders without a well data context are ignored.
                if (e.ChangedButton != MouseButton.Left)
                {
                    return;
                }

                var viewControl = DataContext as IViewControl;
                if (viewControl == null)
                {
                    return;
                }

                var control = sender as Control;
                if (control == null)
                {
                    return;
                }

                var wellViewModel = control.DataContext as IWellViewModel;
                if (wellViewModel == null)
                {
                    return;
                }

                viewControl.SelectectedDisplayMode.SourceType = SourceType.Well;
                // Sends the opposite of the well's current IsSelected for its Channel, so a click
                // toggles it: a selected well is sent false and an unselected one true.
                viewControl.Select(SourceType.Well, wellViewModel.Channel, !wellViewModel.IsSelected);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private void Control_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var viewControl = DataContext as IViewControl;
                if (viewControl == null)
                {
                    return;
                }

                var control = sender as Control;
                if (control == null)
                {
                    return;
                }

                var wellViewModel = control.DataContext as IWellViewModel;
                if (wellViewModel == null)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Runs for any mouse button and does not check the data context's type, so SetSelectedWell
        /// can receive null.
        /// </summary>
        private void UIElement_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            var viewControl = DataContext as IViewControl;
            if (viewControl == null)
            {
                return;
            }

            var control = sender as Control;
            if (control == null)
            {
                return;
            }

            // Stored in the field as well as passed on, so the last pressed well stays available
            // to this instance.
            _selectedWell = control.DataContext as IWellViewModel;
            viewControl.SetSelectedWell(_selectedWell);
        }

        private void FrameworkElement_OnToolTipOpening(object sender, ToolTipEventArgs e)
        {
            try
            {
                var viewControl = DataContext as IViewControl;
                if (viewControl == null)
                {
                    return;
                }

                var control = sender as FrameworkElement;
                if (control == null)
                {
                    return;
                }

                var wellViewModel = control.DataContext as IWellViewModel;
                if (wellViewModel == null)
                {
                    return;
                }

                // The well is refreshed through RaisePropertyChanged before its channel is
                // highlighted, as the tooltip opens.
                wellViewModel.RaisePropertyChanged();
                viewControl.Highlight(SourceType.Well, wellViewModel.Channel, true);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private void FrameworkElement_OnToolTipClosing(object sender, ToolTipEventArgs e)
        {
            try
            {
                var viewControl = DataContext as IViewControl;
                if (viewControl == null)
                {
                    return;
                }

                var control = sender as FrameworkElement;
                if (control == null)
                {
                    return;
                }

                var wellViewModel = control.DataContext as IWellViewModel;
                if (wellViewModel == null)
                {
                    return;
                }

                // Removes the highlight that the tooltip-opening handler turned on for the same
                // Channel.
                viewControl.Highlight(SourceType.Well, wellViewModel.Channel, false);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Builds a detached control with viewModel as its DataContext and ItemsSource bound one
        /// way to the binding path, sizes it to width by height, and captures it at 96 DPI. It must
        /// be called on a thread that can create WPF controls, because the control is created on
        /// the calling thread and then awaited through its own dispatcher.
        /// </summary>
        public static BitmapSource Export(object viewModel, string binding, string title, int width, int height)
        {
            TraceHelper.WriteInfo("Export; Exporting Heat Map Grid {0}x{1}", width, height);
            var autoEvent = new AutoResetEvent(false);

            var heatMapGridControl = new XfeHeatMapGrid { DataContext = viewModel };
            BindingOperations.SetBinding(heatMapGridControl, ItemsSourceProperty,
                new Binding(binding) { Source = viewModel, Mode = BindingMode.OneWay });
            heatMapGridControl.Title = title;
            heatMapGridControl.Width = width;
            heatMapGridControl.Height = height;

            // Invoke returns only after the Render-priority lambda has run, so the event is
            // normally already set. WaitOne then returns at once, and gives up after 2500 ms if it
            // is not set.
            heatMapGridControl.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() =>
            {
                autoEvent.Set();
            }));

            autoEvent.WaitOne(2500);

            // The control is never shown, so its Loaded handlers may not fire. Headers are
            // therefore rebuilt after the first layout pass, and the layout is updated again so
            // the new buttons are sized before the bitmap is taken.
            heatMapGridControl.Measure(new Size(width, height));
            heatMapGridControl.Arrange(new Rect(new Size(width, height)));
            heatMapGridControl.UpdateLayout();
            heatMapGridControl.OnXfeHeatMapGridLoaded();
            heatMapGridControl.UpdateLayout();

            return XfeHelper.GetBitmapImageOfUserControl(heatMapGridControl, 96, 96);
        }
    }
}
