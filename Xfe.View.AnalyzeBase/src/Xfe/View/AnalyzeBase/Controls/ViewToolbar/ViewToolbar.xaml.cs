/*
 * A WPF toolbar for an analysis view that shows or hides its child elements through boolean
 * dependency properties and lets the user choose one baseline for correction, either a measurement
 * period (rate mode) or a chart group (group mode). The baseline check box handlers clear every
 * other period and group flag on the AnalyzeBaseViewModel found in DataContext, set BaselineMode,
 * and call SelectionChanged. They then update SelectedBaselineName or BaselineGroupColor, which
 * the markup can bind to. The shared _disableSelectionChanged flag stops the unchecked and
 * group-deleted paths from calling SelectionChanged again while those flags are being cleared.
 * Event aggregator subscriptions handle export requests and group deletions, and act only when the
 * event matches this view's assay, file or instance. The data type selector reverts a PER choice
 * when the view model reports PER as unavailable.
 */
#region Using Statements
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Timers;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Interop;
using System.ComponentModel.Composition;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using Microsoft.Win32;
using Xfe.View.AnalyzeBase.Controls.PlateControl;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Infrastructure;
using MIRONO.Presentation.Infrastructure.Model;
using MIRONO.Client.Domain;
#endregion

namespace Xfe.View.AnalyzeBase.Controls.ViewToolbar
{
    /// <summary>
    /// Interaction logic for ViewToolbar.xaml
    /// </summary>
    public partial class ViewToolbar : UserControl, INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// One-second dispatcher timer that is started after a data export and stops itself on its
        /// first tick, so each Start produces at most one tick.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _timer;
               /// <summary>
               /// Filled lazily by the EventAggregator property; do not read it directly before
               /// that property has run once.
               /// </summary>
               private IEventAggregator _eventAggregator;
        /// <summary>
        /// True only while a checked handler is clearing the other baseline flags.
        /// BaselineCheckBox_Unchecked and OnGroupDeleted check it so they skip SelectionChanged
        /// during that reset.
        /// </summary>
        private bool _disableSelectionChanged;

        #endregion

        #region Public Properties

        /// <summary>
        /// Resolves the aggregator from ServiceLocator.Current on first access and caches it. The
        /// constructor uses this property, so the service locator must be configured before any
        /// ViewToolbar is created.
        /// </summary>
        protected IEventAggregator EventAggregator
        {
            get
            {
                return _eventAggregator ?? (_eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>());
            }
        }
        #endregion

         #region ViewToolbar Dependency Properties
        /// <summary>
        /// Gets or sets whether the Measurement element is displayed.
        /// </summary>
        public bool ShowMeasurement
        {
            get { return (bool)GetValue(ShowMeasurementProperty); }
            set { SetValue(ShowMeasurementProperty, value); }
        }
        /// <summary>
        /// Defaults to true. WPF calls the changed callback only when the value actually changes,
        /// so leaving the default untouched keeps the Measurement element at the visibility set in
        /// the markup.
        /// </summary>
        public static readonly DependencyProperty ShowMeasurementProperty =
             DependencyProperty.Register(nameof(ShowMeasurement), typeof(bool), typeof(ViewToolbar),
                 new FrameworkPropertyMetadata(true,
                     new PropertyChangedCallback(ShowMeasurementPropertyChanged))
             );
        /// <summary>
        /// Casts the owner back to ViewToolbar and maps true to Visible and false to Collapsed, so
        /// a hidden element takes no layout space. Any exception is passed to
        /// ExceptionHelper.HandleException rather than escaping the property system.
        /// </summary>
        private static void ShowMeasurementPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                ViewToolbar view = (ViewToolbar)d;
                bool showMeasurement = (bool)e.NewValue;

                // Uses Collapsed rather than Hidden, so the toolbar closes up around the missing
                // element instead of leaving a gap.
                view.Measurement.Visibility = showMeasurement ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
        }

        /// <summary>
        /// Gets or sets whether the Rate element is displayed.
        /// </summary>
        public bool ShowRate
        {
            get { return (bool)GetValue(ShowRateProperty); }
            set { SetValue(ShowRateProperty, value); }
        }
        public static readonly DependencyProperty ShowRateProperty =
             DependencyProperty.Register(nameof(ShowRate), typeof(bool), typeof(ViewToolbar),
                 new FrameworkPropertyMetadata(true,
                     new PropertyChangedCallback(ShowRatePropertyChanged))
             );
        private static void ShowRatePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                ViewToolbar view = (ViewToolbar)d;
                bool showRate = (bool)e.NewValue;

                // Rate is the named element from the markup; it only exists after
                // InitializeComponent has run, which is always the case once the control is built.
                view.Rate.Visibility = showRate ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
        }

        /// <summary>
        /// Controls the BackgroundCorrection element, following the same pattern as the other Show
        /// properties.
        /// </summary>
        public bool ShowBackground
        {
            get { return (bool)GetValue(ShowBackgroundProperty); }
            set { SetValue(ShowBackgroundProperty, value); }
        }
        public static readonly DependencyProperty ShowBackgroundProperty =
             DependencyProperty.Register(nameof(ShowBackground), typeof(bool), typeof(ViewToolbar),
                 new FrameworkPropertyMetadata(true,
                     new PropertyChangedCallback(ShowBackgroundPropertyChanged))
             );
        private static void ShowBackgroundPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                ViewToolbar view = (ViewToolbar)d;
                bool showBackground = (bool)e.NewValue;

                view.BackgroundCorrection.Visibility = showBackground ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
        }

        /// <summary>
        /// Controls the Error element, following the same pattern as the other Show properties.
        /// </summary>
        public bool ShowError
        {
            get { return (bool)GetValue(ShowErrorProperty); }
            set { SetValue(ShowErrorProperty, value); }
        }
        public static readonly DependencyProperty ShowErrorProperty =
             DependencyProperty.Register(nameof(ShowError), typeof(bool), typeof(ViewToolbar),
                 new FrameworkPropertyMetadata(true,
                     new PropertyChangedCallback(ShowErrorPropertyChanged))
             );
        private static void ShowErrorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                ViewToolbar view = (ViewToolbar)d;
                bool showError = (bool)e.NewValue;

                view.Error.Visibility = showError ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
        }

        /// <summary>
        /// Controls the Baseline element, following the same pattern as the other Show properties.
        /// </summary>
        public bool ShowBaseline
        {
            get { return (bool)GetValue(ShowBaselineProperty); }
            set { SetValue(ShowBaselineProperty, value); }
        }
        public static readonly DependencyProperty ShowBaselineProperty =
             DependencyProperty.Register(nameof(ShowBaseline), typeof(bool), typeof(ViewToolbar),
                 new FrameworkPropertyMetadata(true,
                     new PropertyChangedCallback(ShowBaselinePropertyChanged))
             );
        private static void ShowBaselinePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                ViewToolbar view = (ViewToolbar)d;
                bool showBaseline = (bool)e.NewValue;

                view.Baseline.Visibility = showBaseline ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
        }

        /// <summary>
        /// Controls two elements at once, the Normalization control and its label, so they are
        /// always shown or hidden together.
        /// </summary>
        public bool ShowNormalize
        {
            get { return (bool)GetValue(ShowNormalizeProperty); }
            set { SetValue(ShowNormalizeProperty, value); }
        }
        public static readonly DependencyProperty ShowNormalizeProperty =
             DependencyProperty.Register(nameof(ShowNormalize), typeof(bool), typeof(ViewToolbar),
                 new FrameworkPropertyMetadata(true,
                     new PropertyChangedCallback(ShowNormalizePropertyChanged))
             );
        private static void ShowNormalizePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                ViewToolbar view = (ViewToolbar)d;
                bool showNormalize = (bool)e.NewValue;

                view.Normalization.Visibility = showNormalize ? Visibility.Visible : Visibility.Collapsed;
                view.NormalizationLabel.Visibility = showNormalize ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
        }

        /// <summary>
        /// Controls the Warning element, following the same pattern as the other Show properties.
        /// </summary>
        public bool ShowWarning
        {
            get { return (bool)GetValue(ShowWarningProperty); }
            set { SetValue(ShowWarningProperty, value); }
        }
        public static readonly DependencyProperty ShowWarningProperty =
             DependencyProperty.Register(nameof(ShowWarning), typeof(bool), typeof(ViewToolbar),
                 new FrameworkPropertyMetadata(true,
                     new PropertyChangedCallback(ShowWarningPropertyChanged))
             );
        private static void ShowWarningPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                ViewToolbar view = (ViewToolbar)d;
                bool showWarning = (bool)e.NewValue;

                view.Warning.Visibility = showWarning ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
        }

        /// <summary>
        /// Controls PlateMapButton. Hiding it removes the only entry point to
        /// PlateMapButton_OnClick from this toolbar.
        /// </summary>
        public bool ShowPlateMap
        {
            get { return (bool)GetValue(ShowPlateMapProperty); }
            set { SetValue(ShowPlateMapProperty, value); }
        }
        public static readonly DependencyProperty ShowPlateMapProperty =
             DependencyProperty.Register(nameof(ShowPlateMap), typeof(bool), typeof(ViewToolbar),
                 new FrameworkPropertyMetadata(true,
                     new PropertyChangedCallback(ShowPlateMapPropertyChanged))
             );
        private static void ShowPlateMapPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                ViewToolbar view = (ViewToolbar)d;
                bool showPlateMap = (bool)e.NewValue;

                view.PlateMapButton.Visibility = showPlateMap ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
        }

        /// <summary>
        /// Defaults to an empty string and has no changed callback. Only assignments through the
        /// CLR setter below raise PropertyChanged; a binding that writes the dependency property
        /// directly bypasses that setter.
        /// </summary>
        public static readonly DependencyProperty SelectedBaselineNameProperty =
            DependencyProperty.Register(nameof(SelectedBaselineName), typeof(string), typeof(ViewToolbar),
                new FrameworkPropertyMetadata(""));
        public string SelectedBaselineName
        {
            get { return (string)GetValue(SelectedBaselineNameProperty); }
            // Raises change notifications for both the name and the group color, so anything bound
            // to either value refreshes when the selected baseline text changes.
            set { SetValue(SelectedBaselineNameProperty, value); NotifyPropertyChanged("SelectedBaselineName"); NotifyPropertyChanged("BaselineGroupColor"); }
        }

        /// <summary>
        /// Defaults to null, meaning no group color is shown; it is set when a group baseline is
        /// chosen and reset to null when the baseline is cleared.
        /// </summary>
        public static readonly DependencyProperty BaselineGroupColorProperty =
             DependencyProperty.Register(nameof(BaselineGroupColor), typeof(Brush), typeof(ViewToolbar),
                 new FrameworkPropertyMetadata((PropertyChangedCallback)null));

        public Brush BaselineGroupColor
        {
            get { return (Brush)GetValue(BaselineGroupColorProperty); }
            // Mirrors the name setter and raises notifications for both values.
            set { SetValue(BaselineGroupColorProperty, value); NotifyPropertyChanged("BaselineGroupColor"); NotifyPropertyChanged("SelectedBaselineName"); }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// InitializeComponent must run first so that named elements such as Measurement and
        /// BaselineComboBox exist before any callback or handler uses them.
        /// </summary>
        public ViewToolbar()
        {
            InitializeComponent();
            
            // Every toolbar instance receives every export and group-deletion event; the handlers
            // below filter out events meant for other views.
            EventAggregator.GetEvent<AnalysisTabButtonExportDataEvent>().Subscribe(OnAnalysisDataExport);
            EventAggregator.GetEvent<AssayGroupDeletedEvent>().Subscribe(OnGroupDeleted);

            _timer = new System.Windows.Threading.DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += _timer_Tick;
        }
        /// <summary>
        /// The only action is to stop the timer, which limits it to one tick per export.
        /// </summary>
        private void _timer_Tick(object sender, EventArgs e)

        {
            _timer.Stop();
        }

        /// <summary>
        /// Ignores the event when DataContext is not an AnalyzeBaseViewModel or when the event
        /// belongs to another assay. It then looks for the current baseline group's ordinal,
        /// falling back to 0 when no group is marked as baseline.
        /// </summary>
        private void OnGroupDeleted(AssayGroupDeletedArgs deleteInfo)
        {
            AnalyzeBaseViewModel analyze = DataContext as AnalyzeBaseViewModel;
            if (analyze == null)
            {
                return;
            }

            if (analyze.AssayId != deleteInfo.AssayId)
            {
                return;
            }
            IChartGroup defaultGroup = analyze.AvailableBaseLineGroups.FirstOrDefault(b => b.IsBaseline);
            int defaultOrdinal = 0;
            if (defaultGroup != null)
            {
                defaultOrdinal = defaultGroup.Ordinal;
            }


            // Resets only in group mode and only when the deleted ordinal matches. For example, if
            // the baseline group has ordinal 3 and group 3 is deleted, the name and color are
            // cleared and the default selection is applied. Deleting group 2 in that case changes
            // nothing. With no baseline group, deleting ordinal 0 also triggers the reset.
            if ((analyze.BaselineMode == BaselineMode.Group) && (deleteInfo.GroupOrdinal == defaultOrdinal))
            {

                SelectedBaselineName = "";
                BaselineGroupColor = null;
                if (!_disableSelectionChanged)
                {
                    // Apply the default preprocess request only if we are turning off this one
                    analyze.SelectionChanged(null);
                }
            }
        }
        /// <summary>
        /// Handles ribbon export buttons, acting only when three checks pass. The DataContext must
        /// be this view's model, the event header must equal the file name part of the assay's file
        /// path, and the visualization's InstanceId must equal the model's InstanceGuid.
        /// </summary>
        private void OnAnalysisDataExport(AnalysisViewExportArgs exportData)

        {

            string headerFileName = exportData.Header;

            int tabIndex = exportData.TabIndex;
            AnalysisTabButtonEventType evtType = exportData.ClickEventType;
            RibbonAnalysisVisualizationItem item = exportData.CurrentVisualization;

            var analyze = DataContext as AnalyzeBaseViewModel;

            // Path.GetFileName strips the directory, so a header of "run.dat" matches an assay
            // file name of "C:\data\run.dat".
            if ((analyze != null) &&
                (headerFileName == Path.GetFileName(analyze.Assay.FileName)) &&

                (item.InstanceId == analyze.InstanceGuid))

            {
                switch (evtType)

                {
                    // Sends the analysis to the summary, then starts the one-shot timer. A failure
                    // is shown to the user through ExceptionHelper.ShowException instead of being
                    // rethrown.
                    case AnalysisTabButtonEventType.ExportData:
                        try
                        {
                            analyze.ExecuteSendToSummary(null);
                            _timer.Start();
                        }
                        catch (Exception exc)
                        {
                            ExceptionHelper.ShowException(exc);
                        }

                        break;

                    case AnalysisTabButtonEventType.ExportReport:
                        try
                        {
                            // Opens the report dialog modally, centred over and owned by the main
                            // window; ShowDialog blocks until the dialog closes.
                            ExportReportGeneratorDialog report = new ExportReportGeneratorDialog(analyze)
                            {
                                Owner = Application.Current.MainWindow,
                                WindowStartupLocation = WindowStartupLocation.CenterOwner
                            };

                            report.ShowDialog();
                        }
                        catch (Exception exc)
                        {
                            ExceptionHelper.ShowException(exc);
                        }
                        break;



                    // Any other button type is ignored by this toolbar.
                    default:

                        return;
                }
            }
        }

        /// <summary>
        /// Opens the plate map dialog modally over the main window. The view model is passed even
        /// when DataContext is not an AnalyzeBaseViewModel, in which case it is null.
        /// </summary>
        private void PlateMapButton_OnClick(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as AnalyzeBaseViewModel;

            try
            {
                PlateDialog plateMapDialog = new PlateDialog(vm)
                {
                    Owner = Application.Current.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                plateMapDialog.ShowDialog();
            }
            catch (Exception exc)
            {
                ExceptionHelper.ShowException(exc);
            }
        }

        #endregion

        #region INotifyPropertyChanged Members
        /// <summary>
        /// Raised by the SelectedBaselineName and BaselineGroupColor setters so plain bindings to
        /// those values refresh.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        // Raise the PropertyChanged event 
        private void NotifyPropertyChanged(string propertyName)
        {
            // Copies nothing: the handler field is read twice, once for the null test and once for
            // the call.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
     
        /// <summary>
        /// Runs when a period's baseline check box is checked, and takes the chosen IDisplayPeriod
        /// from that check box's DataContext. It clears every other period and every group marked
        /// as baseline while _disableSelectionChanged is set. It then switches to rate mode,
        /// recalculates once, shows the period's name and closes the drop-down.
        /// </summary>
        private void BaselineCheckBox_RateChecked(object sender, RoutedEventArgs e)
        {
           
            IDisplayPeriod period = (IDisplayPeriod)(sender as CheckBox).DataContext;
            
            _disableSelectionChanged = true;
            var analyze = DataContext as AnalyzeBaseViewModel;

            foreach (var otherperiod in analyze.AvailableBaseLinePoints.Where(a=>a.IsBaseline))
            {
                // Reference comparison: the checked period keeps its flag, and every other flagged
                // period is cleared so at most one period is the baseline.
                if (otherperiod != period)
                {
                    otherperiod.IsBaseline = false;
                }
            }

            // Rate and group baselines exclude each other, so all flagged groups are cleared as
            // well.
            foreach (var group in analyze.AvailableBaseLineGroups.Where(a => a.IsBaseline))
            {
                group.IsBaseline = false;
            }
            _disableSelectionChanged = false;

            // BaselineMode is set before SelectionChanged so the recalculation runs under the new
            // mode.
            analyze.BaselineMode = BaselineMode.Rate;
            analyze.SelectionChanged(null);
            
            SelectedBaselineName = period.DisplayName;
            BaselineComboBox.IsDropDownOpen = false;
        }

        /// <summary>
        /// The group counterpart of BaselineCheckBox_RateChecked. It keeps only the checked group
        /// as baseline, clears all flagged periods, switches to group mode and recalculates once.
        /// It then shows the group's brush rather than a name.
        /// </summary>
        private void BaselineCheckBox_GroupChecked(object sender, RoutedEventArgs e)
        {

            IChartGroup group = (IChartGroup)(sender as CheckBox).DataContext;
            
            _disableSelectionChanged = true;
            var analyze = DataContext as AnalyzeBaseViewModel;
            // Reset the baselines of all other groups before setting this one
            foreach (var otherGroup in analyze.AvailableBaseLineGroups.Where(a=>a.IsBaseline))
            {
                if (otherGroup != group)
                {
                    otherGroup.IsBaseline = false;
                }
            }

            foreach (var period in analyze.AvailableBaseLinePoints.Where(a => a.IsBaseline))
            {
                period.IsBaseline = false;
            }

            // Cleared before SelectionChanged so later single unchecks once again trigger a
            // recalculation.
            _disableSelectionChanged = false;
            analyze.BaselineMode = BaselineMode.Group;
            analyze.SelectionChanged(null);
           
            BaselineGroupColor = group.GroupColorBrush;
            BaselineComboBox.IsDropDownOpen = false;
        }

        /// <summary>
        /// Unchecking the baseline correction
        /// </summary>
        private void BaselineCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // Clears both the name and the color and closes the drop-down on every uncheck,
            // including the unchecks caused by the reset loops in the checked handlers.
            SelectedBaselineName = String.Empty;
            BaselineGroupColor = null;
            BaselineComboBox.IsDropDownOpen = false;

            // During a reset, the checked handler makes its own single SelectionChanged call, so
            // this one is skipped to avoid recalculating for each cleared flag.
            if (!_disableSelectionChanged)
            {
                // Apply the default preprocess request only if we are turning off this one
                var analyze = DataContext as AnalyzeBaseViewModel;
                analyze.SelectionChanged(null);
            }
        }

        /// <summary>
        /// Synchronises the toolbar with the view model when it loads. It selects the model's data
        /// type, then restores the baseline display. A period baseline takes priority and shows its
        /// name; otherwise a group baseline shows its color.
        /// </summary>
        private void On_Toolbar_Loaded(object sender, RoutedEventArgs e)
        {
            AnalyzeBaseViewModel vm = DataContext as AnalyzeBaseViewModel;
            if (vm != null)
            {
                DataSelector.SelectedItem = vm.SelectedDataType;
                if (vm.AvailableBaseLinePoints.Count > 0)
                {
                    // SingleOrDefault expects at most one period to be flagged and throws if
                    // several are. The cast requires the item to be a MeasurementDisplayPeriod.
                    MeasurementDisplayPeriod baseLinePeriod = (MeasurementDisplayPeriod)vm.AvailableBaseLinePoints.SingleOrDefault(b => b.IsBaseline == true);
                    if (baseLinePeriod != null)
                    {
                        SelectedBaselineName = baseLinePeriod.DisplayName;
                        return;
                    }

                    // Groups are checked only when the period list is non-empty. Finding a group
                    // sets only the color and returns, so the name keeps its current value.
                    IChartGroup baseLineGroup = vm.AvailableBaseLineGroups.FirstOrDefault(b => b.IsBaseline == true);
                    if (baseLineGroup != null)
                    {
                        BaselineGroupColor = baseLineGroup.GroupColorBrush;
                        return;
                    }
                }
            }
            // Reached when there is no view model, no periods, or no flagged baseline, and leaves
            // the name empty.
            SelectedBaselineName = "";
        }

        /// <summary>
        /// Publishes ClearWellSelectionsEvent on every selection change, including the revert
        /// below, which re-enters this handler.
        /// </summary>
        private void DataSelector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            EventAggregator.GetEvent<ClearWellSelectionsEvent>().Publish(true);
            var analyze = DataContext as AnalyzeBaseViewModel;
            if (analyze != null)
            {
                if (e.AddedItems.Count > 0)
                {
                    ICalculationDataType calcDataType = e.AddedItems[0] as ICalculationDataType;
                    // Choosing PER while the model reports PER as unavailable shows the warning at
                    // most once per view model, tracked by _perExceptionShown, and puts back the
                    // previously selected item.
                    if (calcDataType != null && calcDataType.CalculationType == CalculationType.Per && analyze.PerNotAvailable)
                    {
                        if (analyze._perExceptionShown == false)
                        {
                            string title = LocalizationHelper.GetUIString("PlateError", "Incompatible Cell Plate");
                            string message = LocalizationHelper.GetUIString("PER_Error", "Proton Efflux Rate (PER) cannot be calculated for this assay result file. The PER calculation does not support the cell plate and / or cartridge used in this assay.");
                            IDialogService dialog = ServiceLocator.Current.GetInstance<IDialogService>();
                            dialog.ShowWarning(title, message, "Ok");
                            analyze._perExceptionShown = true;
                        }
                        (sender as ComboBox).SelectedItem = e.RemovedItems[0];
                        e.Handled = true;
                        
                    }
                    else
                    {
                        // calcDataType is null when the added item does not implement
                        // ICalculationDataType, and that null is stored as the selected type.
                        analyze.SelectedDataType = calcDataType;
                    }
                    
                }
            }

        }

        #endregion
       
    }
}
