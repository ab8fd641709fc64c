/*
 * Serves as the ribbon tab for one open analysis. It binds a RibbonTabItemViewModel as its
 * DataContext, turns ribbon button clicks into event-aggregator messages and listens for
 * visualization list updates sent to its own TabGuid. Every outgoing message carries two values:
 * the position of the active view in the workspace region and the tab header, used as the assay
 * name. Normalize, Modify and Data QC publish their event first and then switch off most ribbon
 * commands. Data QC then turns export back on and flags the view model, so later Export and Send
 * To Summary clicks go to the data QC export event. The update subscription holds a strong
 * reference, so the aggregator keeps this tab alive until Dispose removes it.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Infragistics.Windows.Ribbon;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Regions;
using CommonServiceLocator;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Presentation.Controls.RibbonComponents
{
    /// <summary>
    ///     AnalysisRibbonTabItem.xaml 的交互逻辑
    /// </summary>
    public partial class AnalysisRibbonTabItem : RibbonTabItem, IDisposable
    {
        /// <summary>
        /// The bound view model holds the command enable flags, the visualization list, the current
        /// selection and the IsDataQC routing flag.
        /// </summary>
        private readonly RibbonTabItemViewModel viewModel;
        private IEventAggregator _eventAggregator;
        private IRegionManager _regionManager;

        public AnalysisRibbonTabItem(Guid tabGuid, string header, DateTime assayDate, string assayIcon,
            bool displayAtmPressureFixToggle)
        {
            InitializeComponent();
            TabGuid = tabGuid;
            // The view model is built before DataContext is assigned, so the first binding pass
            // already sees a complete model.
            viewModel = new RibbonTabItemViewModel(header, tabGuid, RibbonTabType.Analysis, assayDate, assayIcon, displayAtmPressureFixToggle);
            DataContext = viewModel;
            Header = header;
            // With true, the event keeps a strong reference to the handler, so the tab is not
            // garbage collected until Dispose unsubscribes.
            var subscriptionStrongReference = true;
            EventAggregator.GetEvent<ListVisualizationUpdateEvent>()
                .Subscribe(OnVisualizationsListUpdated, subscriptionStrongReference);
        }

        /// <summary>
        /// The aggregator is resolved from the service locator on first use and then cached. The
        /// constructor already uses it, so the locator must be configured before any tab is
        /// created.
        /// </summary>
        protected IEventAggregator EventAggregator
        {
            get { return _eventAggregator ?? (_eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>()); }
        }

        /// <summary>
        /// MEF may inject the region manager; if nothing was set, the getter falls back to the
        /// service locator and caches the result.
        /// </summary>
        [Import]
        public IRegionManager RegionManager
        {
            get { return _regionManager ?? (_regionManager = ServiceLocator.Current.GetInstance<IRegionManager>()); }
            set { _regionManager = value; }
        }

        private void OnVisualizationsListUpdated(ListVisualizationUpdate eventArgs)
        {
            // Updates are broadcast to every tab, and only those whose RibbonTabGuid equals this
            // tab's TabGuid are handled.
            if (TabGuid != eventArgs.RibbonTabGuid)
            {
                //Not my ribbon tab, skip
                return;
            }

            switch (eventArgs.VisualizationActionEventType)
            {
                // A new visualization is appended and becomes the selection, and the tab header is
                // copied into AssayHeader.
                case RibbonAnalysisVisualizationAction.Added:
                    RibbonAnalysisVisualizationItem newItem = eventArgs.VisualizationItem;
                    viewModel.CurrentVisualizations.Add(newItem);
                    viewModel.AssayHeader = (string)Header;
                    viewModel.SelectedVisualization = newItem;
                    break;

                case RibbonAnalysisVisualizationAction.Removed:
                    // Finds the first visualization with the same InstanceId that allows closing.
                    // Matching items with CanClose false are left in place.
                    foreach (IRibbonAnalysisVisualization ribbonTab1 in viewModel.CurrentVisualizations)
                    {
                        if (ribbonTab1.InstanceId != eventArgs.VisualizationItem.InstanceId || !ribbonTab1.CanClose)
                        {
                            continue;
                        }
                        // Returning right after Remove stops the loop from enumerating a
                        // collection that was just changed.
                        viewModel.CurrentVisualizations.Remove(ribbonTab1);
                        //the view on the ribbon removed then set selected to the last view on ribbon view
                        viewModel.SelectedVisualization = (RibbonAnalysisVisualizationItem)viewModel.CurrentVisualizations.Last();
                        return;
                    }
                    break;
            }
        }

        private void AnalysisSave_Click(object sender, RoutedEventArgs e)
        {
            //tell the analysis tools to save
            CreateTabButtonClickEvent(AnalysisTabButtonEventType.SaveAnalysis);
        }

        private void AnalysisSaveAs_Click(object sender, RoutedEventArgs e)
        {
            //tell the analysis tools to save as
            CreateTabButtonClickEvent(AnalysisTabButtonEventType.SaveAnalysisAs);
        }

        private void Normalize_Click(object sender, RoutedEventArgs e)
        {
            // The event is published before the menus are disabled, so subscribers receive it
            // while the tab is still in its previous state.
            CreateTabButtonClickEvent(AnalysisTabButtonEventType.NormalizeAnalysis);
            //anything that has to do with QC should leave the system in a setting 
            //where it can be cancelled and leave the system intact
            DisableAllMenus();
        }

        [Import]
        protected IDataQCTestServiceProviderInterface DataQCTestServiceProvider { get; set; }

        private void DataQC_Click(object sender, RoutedEventArgs e)
        {
            // The import may not have been satisfied; the provider is then resolved from the
            // locator and kept in the property.
            if (DataQCTestServiceProvider == null)
            {
                DataQCTestServiceProvider = ServiceLocator.Current.GetInstance<IDataQCTestServiceProviderInterface>();
            }
            // While tests are running, a repeat click does nothing: no event is published and the
            // menus are left unchanged.
            if (DataQCTestServiceProvider.RunningTests) return;

            CreateTabButtonClickEvent(AnalysisTabButtonEventType.DataQCAssay);
            //anything that has to do with QC should leave the system in a setting 
            //where it can be cancelled and leave the system intact
            DisableAllMenus();
            // These flags are set after DisableAllMenus so export is re-enabled. IsDataQC makes
            // CreateTabButtonClickEvent send Export and Send To Summary to the data QC export
            // event.
            viewModel.IsExportEnabled = true;
            viewModel.ExportToolTipMessage = "Export Data Quality to Excel";
            viewModel.IsDataQC = true;
        }

        private void DataQC_Click2(object sender, RoutedEventArgs e)
        {
            var ds = ServiceLocator.Current.GetInstance<IDialogService>();
            // Only shows the view model's DataQCToolTipMessage in a warning dialog and publishes
            // nothing.
            ds.ShowWarning("Data Quality", viewModel.DataQCToolTipMessage, "Ok");
        }

        private void Modify_Click(object sender, RoutedEventArgs e)
        {
            CreateTabButtonClickEvent(AnalysisTabButtonEventType.ModifyAnalysis);
            //anything that has to do with QC should leave the system in a setting 
            //where it can be cancelled and leave the system intact
            DisableAllMenus();
        }

        /// <summary>
        /// Clears every command flag, including export and send-to-summary, and re-enables none of
        /// them.
        /// </summary>
        private void DisableAllMenus()
        {
            viewModel.IsRibbonTabItemEnabledSave = false;
            viewModel.IsRibbonTabItemEnabledSaveAs = false;
            viewModel.IsRibbonTabItemEnabledModify = false;
            viewModel.IsRibbonTabItemEnabledNormalize = false;
            viewModel.IsRibbonTabItemEnabledDataQC = false;
            viewModel.IsRibbonTabItemEnabledAdd = false;
            viewModel.IsExportEnabled = false;

            viewModel.IsSendToSummaryEnabled = false;
            viewModel.IsRibbonTabItemEnabledOpenView = false;
            viewModel.IsRibbonTabItemEnabledOpenAnalysis = false;
        }

        private void SendToSummary_Click(object sender, RoutedEventArgs e)

        {
            CreateTabButtonClickEvent(AnalysisTabButtonEventType.SendToSummary);
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            var selectedTabIndex = OpenViewListBox.SelectedIndex;
            // The export handler receives the view model's SelectedVisualization, not a list
            // position.
            CreateTabButtonClickEvent(AnalysisTabButtonEventType.Export);
        }

        /// <summary>
        /// Chooses among three message types. Visualization clicks carry the caption as newView.
        /// Export and Send To Summary carry either the selected visualization or, in data QC mode,
        /// only the index and name. Every other button sends the generic click with "not defined".
        /// </summary>
        private void CreateTabButtonClickEvent(AnalysisTabButtonEventType buttonClickType, string newView = "not defined")
        {
            //get the index of the TabItem in the WorkspaceRegion
            int viewIndex = GetViewIndex();
            // The tab header is cast to string and doubles as the assay name in every message.
            string assayName = (string)Header;

            if (buttonClickType == AnalysisTabButtonEventType.VisualizationClicked)
            {
                //selectionchanged to a vis
                var args = new AnalysisTabButtonClick(viewIndex, assayName, buttonClickType, 0, newView);
                EventAggregator.GetEvent<AnalysisTabButtonClickEvent>().Publish(args);
            }
            else if (buttonClickType == AnalysisTabButtonEventType.Export || buttonClickType == AnalysisTabButtonEventType.SendToSummary)
            {
                // IsDataQC is set only by DataQC_Click, so before that click the regular export
                // path is always taken.
                if (!viewModel.IsDataQC)
                {
                    //the view handling the export is the selected ribbon item list box
                    var args = new AnalysisViewExportArgs(viewIndex, assayName, buttonClickType, viewModel.SelectedVisualization);
                    EventAggregator.GetEvent<AnalysisTabButtonExportDataEvent>().Publish(args);
                }
                else
                {
                    //the view handling the export is that of the data certification table
                    var args = new AnalysisViewDataQCExportArgs(viewIndex, assayName);
                    EventAggregator.GetEvent<AnalysisTabButtonDataQCExportDataEvent>().Publish(args);
                }
            }
            else
            {
                var args = new AnalysisTabButtonClick(viewIndex, assayName, buttonClickType, 0, "not defined");
                EventAggregator.GetEvent<AnalysisTabButtonClickEvent>().Publish(args);
            }
        }

        /// <summary>
        /// Returns the position of the first active view within the workspace region's Views, or -1
        /// if it is not found. For example, with views A, B and C and B active, the result is 1.
        /// ElementAt(0) requires at least one active view.
        /// </summary>
        private int GetViewIndex()
        {
            //first get the selected view because there should only be one and its default position is 0 (if it were needed)
            var selectedView = RegionManager.Regions[Regions.WorkspaceRegion.ToString()].ActiveViews.ElementAt(0);
            //get all views
            IViewsCollection allViews = RegionManager.Regions[Regions.WorkspaceRegion.ToString()].Views;
            int viewIndex = -1;
            for (var i = 0; i < allViews.Count(); i++)
            {
                if (allViews.ElementAt(i) != selectedView)
                {
                    continue;
                }
                viewIndex = i;
                break;
            }
            return viewIndex;
        }

        private void RadioButtonTool_Clicked(object sender, RoutedEventArgs e)
        {
            // The sender must be a RadioButtonTool, because its Caption becomes the visualization
            // name in the message.
            string visualizationName = ((RadioButtonTool)sender).Caption;
            CreateTabButtonClickEvent(AnalysisTabButtonEventType.VisualizationClicked, visualizationName);
        }

        #region IDisposable Support

        /// <summary>
        /// Disposing only removes the update subscription; any failure is passed to ExceptionHelper
        /// instead of propagating.
        /// </summary>
        public void Dispose()
        {
            try
            {
                EventAggregator.GetEvent<ListVisualizationUpdateEvent>().Unsubscribe(OnVisualizationsListUpdated);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion

        #region Prevent crash when user presses the mouse wheel

        /// <summary>
        /// A middle-button press is marked handled, so it does not travel on to the ribbon.
        /// </summary>
        private void AnalysisRibbonTabItem_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle)
            {
                e.Handled = true;
            }
        }

        #endregion
    }
}
