namespace MIRONO.Presentation.Controls.GroupList
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;

    using MIRONO.Client.Domain;
    using MIRONO.Client.Domain.Assay;
    using MIRONO.Client.Domain.Assay.Groups;
    using MIRONO.Client.Domain.Assay.Titration;
    using MIRONO.Client.Domain.Controls;
    using MIRONO.Infrastructure.Diagnostics;
    using MIRONO.Infrastructure.Events;
    using MIRONO.Infrastructure.Helpers;
    using MIRONO.Infrastructure.Interfaces.Views;

    using Microsoft.Practices.Prism.Events;


    /// <summary>
    /// Interaction logic for XfeCompoundList.xaml
    /// </summary>
    public partial class XfeCompoundList : UserControl
    {
        /// <summary>
        /// The _event aggregator.
        /// </summary>
        private IEventAggregator _eventAggregator;

        /// <summary>
        /// Gets the event aggregator.
        /// </summary>
        protected IEventAggregator EventAggregator => this._eventAggregator ?? (this._eventAggregator = CommonServiceLocator.ServiceLocator.Current.GetInstance<IEventAggregator>());

        /// <summary>
        /// The items source property.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(
                 "ItemsSource",
                typeof(ObservableCollection<TitrateCompound>),
                typeof(XfeCompoundList),
                new FrameworkPropertyMetadata(null, ItemsSourcePropertyChanged));

        /// <summary>
        /// The current assay name dependency property.
        /// </summary>
        public static readonly DependencyProperty CurrentAssayNameProperty;

        /// <summary>
        /// Static constructor for the XfeCompoundList class.
        /// </summary>
        static XfeCompoundList()
        {
            CurrentAssayNameProperty = DependencyProperty.Register(
                "CurrentAssayName",
                typeof(string),
                typeof(XfeCompoundList),
                new FrameworkPropertyMetadata());
        }

        /// <summary>
        /// Constructor for the XfeCompoundList class.
        /// </summary>
        public XfeCompoundList()
        {
            this.InitializeComponent();

            // Subscribe to the ClearCompounds event.
            this.EventAggregator.GetEvent<ClearCompoundsEvent>().Subscribe(this.OnCompoundsCleared);
        }

        /// <summary>
        /// Gets or sets the items source.
        /// </summary>
        public ObservableCollection<TitrateCompound> ItemsSource { get { return (ObservableCollection<TitrateCompound>)this.GetValue(ItemsSourceProperty); } set { this.SetValue(ItemsSourceProperty, value); } }

        /// <summary>
        /// Performs actions before changing the Model.
        /// </summary>
        /// <param name="d">The Dependency Object.</param>
        /// <param name="e">The Dependency Property Changed event Arguments.</param>
        private static void ItemsSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                XfeCompoundList ctrl = (XfeCompoundList)d;
                ObservableCollection<TitrateCompound> value = (ObservableCollection<TitrateCompound>)e.NewValue;

                // The dependency property is forwarded to the inner ItemsControl. A null value
                // clears the list.
                ctrl.xfeCompoundList.ItemsSource = value;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// The current assay name property.
        /// </summary>
        public string CurrentAssayName
        {
            // Retrieve the value of the CurrentAssayName dependency property.
            get { return (string)this.GetValue(CurrentAssayNameProperty); }
            // Update the value of the CurrentAssayName dependency property.
            set { this.SetValue(CurrentAssayNameProperty, value); }
        }
        
        /// <summary>
        /// Performs actions when opening tool tips.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The tool tip event arguments</param>
        private void FrameworkElement_OnToolTipOpening(object sender, ToolTipEventArgs e)
        {
            try
            {
                IViewControl childView = this.DataContext as IViewControl;

                if (childView == null)
                {
                    return;
                }

                var control = sender as FrameworkElement;

                if (control == null)
                {
                    return;
                }

                ITitrateCompound titrateCompoundDataContext =
                    control.DataContext as ITitrateCompound;

                if (titrateCompoundDataContext == null)
                {
                    return;
                }

                // Set before publishing so the event carries IsHover = true. The listeners are
                // told about the hover that begins here.
                titrateCompoundDataContext.IsHover = true;

                foreach (WellGroup allGroup in titrateCompoundDataContext.AllGroups)
                {
                    // Highlights every well group of the hovered compound. The matching
                    // un-highlight happens in the tooltip-closing handler.
                    childView.Highlight(SourceType.Group, allGroup.Ordinal, true);
                }

                CompoundStateEventArgs args = new CompoundStateEventArgs(
                                            titrateCompoundDataContext.IsHover,
                                            titrateCompoundDataContext.IsSelected,
                                            titrateCompoundDataContext.CompoundName,
                                            this.CurrentAssayName);

                this.EventAggregator.GetEvent<CompoundStateEvent>().Publish(args);

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Performs actions when closing tool tips.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The tool tip event arguments</param>
        private void FrameworkElement_OnToolTipClosing(object sender, ToolTipEventArgs e)
        {
            try
            {
                IViewControl childView = this.DataContext as IViewControl;

                if (childView == null)
                {
                    return;
                }

                var control = sender as FrameworkElement;

                if (control == null)
                {
                    return;
                }

                ITitrateCompound titrateCompoundDataContext = control.DataContext as ITitrateCompound;

                if (titrateCompoundDataContext == null)
                {
                    return;
                }

                titrateCompoundDataContext.IsHover = false;

                foreach (WellGroup allGroup in titrateCompoundDataContext.AllGroups)
                {
                    childView.Highlight(SourceType.Group, allGroup.Ordinal, false);
                }

                // A selected compound keeps its highlight state visible to listeners. The state
                // event is published on close only when the compound is not selected.
                if (!titrateCompoundDataContext.IsSelected)
                {
                    var args = new CompoundStateEventArgs(
                              titrateCompoundDataContext.IsHover,
                              titrateCompoundDataContext.IsSelected,
                              titrateCompoundDataContext.CompoundName,
                              this.CurrentAssayName);

                    this.EventAggregator.GetEvent<CompoundStateEvent>().Publish(args);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Performs actions when mouse double clicked on controls. 
        /// </summary>
        /// <param name="sender">The Source of the event.</param>
        /// <param name="e">The e Param.</param>
        private void Control_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // A double click also raises MouseLeftButtonDown, so the flag only records a
                // double click that arrives while Control_MouseDown is still running. The next
                // single click then uses it to skip one toggle of the selection.
                if(mouseDown)
                {
                    this.doubleclick = true;
                }
                IViewControl childView = this.DataContext as IViewControl;

                if (childView == null)
                {
                    return;
                }

                var control = sender as FrameworkElement;

                if (control == null)
                {
                    return;
                }
                // Refresh is held off while every group is changed and then run once at the end.
                // An early return below leaves DoRefresh false.
                childView.DoRefresh = false;
                var titrateCompoundDataContext = control.DataContext as ITitrateCompound;

                if (titrateCompoundDataContext == null)
                {
                    return;
                }

                // The new exclusion state is worked out once, before the loop, so that every group
                // gets the same value. Toggling inside the loop would flip it again for each
                // group.
                var setIsExcluded = !titrateCompoundDataContext.IsExcluded;             

                foreach (WellGroup group in titrateCompoundDataContext.AllGroups)
                {
                        // An exclusion or restore always clears the selection first. The groups
                        // are unselected before their exclusion is toggled.
                        titrateCompoundDataContext.IsSelected = false;
                        titrateCompoundDataContext.IsExcluded = setIsExcluded;
                        childView.Select(SourceType.Group, group.Ordinal, titrateCompoundDataContext.IsSelected);
                        childView.Toggle(SourceType.Group, group.Ordinal, titrateCompoundDataContext.IsExcluded);
                }
                childView.DoRefresh = true;
                childView.Refresh();

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        private bool doubleclick = false;
        private bool mouseDown = false;
      
        /// <summary>
        /// Performs actions when mouse single clicked on controls. 
        /// </summary>
        /// <param name="sender">The Source of the event.</param>
        /// <param name="e">The e Param.</param>
        private void Control_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // A double click noticed during an earlier mouse-down suppresses this click. Note
                // that this early return does not clear the flag.
                if(doubleclick)
                {
                    return;
                }
                // The second press of a double click arrives here with ClickCount 2. It is ignored
                // so the double-click handler alone decides the compound's new state.
                if (e.ClickCount > 1)
                {
                    return;
                }

                IViewControl childView = this.DataContext as IViewControl;

                if (childView == null)
                {
                    return;
                }

                Control control = sender as Control;

                if (control == null)
                {
                    return;
                }

                var titrateCompoundDataContext = control.DataContext as ITitrateCompound;

                if (titrateCompoundDataContext == null)
                {
                    return;
                }

                // Excluded compounds cannot be selected. Only a double click can restore them.
                if (titrateCompoundDataContext.IsExcluded)
                {
                    return;
                }

                mouseDown = true;

                // Refresh is held off while each well group is selected, then turned back on and
                // run once. If an exception is thrown in between, DoRefresh stays false.
                childView.DoRefresh = false;

                bool Selected = !titrateCompoundDataContext.IsSelected;

                foreach (WellGroup group in titrateCompoundDataContext.AllGroups)
                {
                    if(!doubleclick)
                    {
                        childView.Select(SourceType.Group, group.Ordinal, Selected);
                    }
                }
                if(!doubleclick)
                {
                    titrateCompoundDataContext.IsSelected = Selected;    
                }
                else
                {
                    doubleclick = false;
                }
                childView.DoRefresh = true;
                childView.Refresh();

                mouseDown = false;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Performs actions when compounds have been cleared.
        /// </summary>
        /// <param name="args">The clear compound event arguments.</param>
        private void OnCompoundsCleared(ClearCompoundEventArgs args)
        {
            try
            {
                // childView is not null-checked here. A DataContext that is not an IViewControl
                // throws, and the exception is passed to the handler below.
                IViewControl childView = this.DataContext as IViewControl;

                // The clear event is broadcast for all assays. Only the one whose name matches
                // this list's CurrentAssayName is cleared.
                if (this.CurrentAssayName == args.AssayName)
                {
                    foreach (int groupKey in args.GroupKeys)
                    {
                        childView.Select(SourceType.Group, groupKey, false);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Performs actions when well selection event has occurred.
        /// </summary>
        /// <param name="args">The well selection event arguments.</param>
        private void OnWellSelectionChangeEvent(WellSelectionChangeEventArgs args)
        {
            try
            {
                IViewControl childView = this.DataContext as IViewControl;

                if (childView == null)
                {
                    return;
                }

                // Any well selection switches the display mode source to Control, even when args
                // is null.
                childView.SelectectedDisplayMode.SourceType = SourceType.Control;

                if (args != null)
                {
                    // ItemsSource must be set here; a null collection throws and is caught below.
                    foreach (TitrateCompound titrateCompound in this.ItemsSource)
                    {
                        foreach (WellGroup wellGroup in titrateCompound.AllGroups)
                        {
                            // Well groups are matched by name. Every compound that owns the named
                            // group loses its hover flag.
                            if (wellGroup.GroupName == args.WellGroupName)
                            {
                                titrateCompound.IsHover = false;
                            }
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
        /// The export method is called to export the bitmap of the user control in details tab.
        /// </summary>
        /// <param name="viewModel"> The view model containing all the raw data for this report</param>
        /// <param name="width"> The width of the chart </param>
        /// <param name="height"> The height of the chart</param>
        /// <param name="showFirstDetailLine"> Wether to show the first detail line</param>
        /// <param name="showSecondDetailLine"> Wether to show the second detail line</param>
        /// <returns>The corresponding bitmap image for the chart</returns>
        public static BitmapSource Export(
            object viewModel,
            int width,
            int height,
            bool showFirstDetailLine = false,
            bool showSecondDetailLine = false)
        {
            TraceHelper.WriteInfo("Export; Exporting Compound List {0}x{1}", width, height);
            AutoResetEvent autoEvent = new AutoResetEvent(false);

            // A fresh, non-displayed instance is built, so rendering a report does not disturb the
            // control on screen.
            var xfeCompoundList = new XfeCompoundList
            {
                DataContext = viewModel
            };

            BindingOperations.SetBinding(
             xfeCompoundList,
                XfeCompoundList.ItemsSourceProperty,
                new Binding("TitrateCompounds") { Source = viewModel, Mode = BindingMode.OneWay });

            BindingOperations.SetBinding(
          xfeCompoundList,
              XfeCompoundList.CurrentAssayNameProperty,
              new Binding("AssayName") { Source = viewModel, Mode = BindingMode.OneWay });

            xfeCompoundList.Width = width;

            // Queues a callback at Render priority so that work queued ahead of it, such as
            // generating item containers for the bound compounds, gets a chance to run before the
            // control is measured and captured.
            xfeCompoundList.Dispatcher.Invoke(
                 DispatcherPriority.Render,
                 new Action(
                        () =>
                        {
                            autoEvent.Set();
                        }));
            // The wait is capped at 2.5 seconds. If the dispatcher does not run the
            // Render-priority callback in that time, layout and capture still go ahead, possibly
            // before items are generated.
            autoEvent.WaitOne(2500);
            // With infinite available size the control takes its content height. Only the width is
            // fixed, so the height argument does not affect the result.
            xfeCompoundList.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            xfeCompoundList.Arrange(new Rect(xfeCompoundList.DesiredSize));
            xfeCompoundList.UpdateLayout();
            // Only the inner ItemsControl is captured, at 96 DPI, so one device-independent pixel
            // maps to one image pixel.
            return
                XfeHelper.GetBitmapImageOfUserControl(
                    xfeCompoundList.xfeCompoundList,
                    96d,
                    96d);

        }

        /// <summary>
        /// Performs actions when the copy command is executed.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The executed routed event arguments.</param>
        private void CopyCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                var viewModel = (DataContext as ViewModelBase);
                if (viewModel != null )
                {
                    // The inner list, not the whole user control, is what gets copied, printed and
                    // saved.
                    viewModel.ExecuteCopyToClipboard(this.xfeCompoundList);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Performs actions when the print command is executed.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The executed routed event arguments.</param>
        private void PrintCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                var viewModel = (DataContext as ViewModelBase);
                if (viewModel != null)
                {
                    viewModel.ExecutePrint(this.xfeCompoundList);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Performs actions when the save command is executed.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The executed routed event arguments.</param>
        private void SaveCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                var viewModel = (DataContext as ViewModelBase);
                if (viewModel != null)
                {
                    viewModel.ExecuteExport(this.xfeCompoundList);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Performs actions when the Undo command is executed.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The executed routed event arguments.</param>
        private void UndoCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                try
                {
                    // The Undo command is used here to toggle the group details, not to undo a
                    // change.
                    IViewControl childView = this.DataContext as IViewControl;
                    if (childView != null)
                        childView.ToggleGroupDetails();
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
    }
}
