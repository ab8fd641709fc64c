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
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using System.Windows.Controls;

namespace MIRONO.Presentation.Controls.RibbonComponents
{
    /// <summary>
    ///     DesignRibbonTabItem.xaml 的交互逻辑
    /// </summary>
    public partial class DesignRibbonTabItem : RibbonTabItem
    {
        private readonly RibbonTabItemViewModel viewModel;
        private IEventAggregator _eventAggregator;
        private IRegionManager _regionManager;
        /// <summary>
        /// Last design step button the user chose, put back as checked whenever the design group
        /// loads again.
        /// </summary>
        private RadioButtonTool mostRecentButton;

        public DesignRibbonTabItem(Guid tabGuid, string header, RibbonTabType type, DateTime assayDate, string assayIcon)
        {
            InitializeComponent();
            TabGuid = tabGuid;
            // DateTime.Now is passed in place of assayDate, so the parameter is never used.
            viewModel = new RibbonTabItemViewModel(header, tabGuid, type, DateTime.Now, assayIcon, false);
            DataContext = viewModel;
            Header = header;

            // Assay tabs start at Group Definitions; every other type starts at QC Step 1 and has
            // no button to restore.
            if (type == RibbonTabType.Assay)
            {
                this.GroupDefNav.IsChecked = true;
                this.mostRecentButton = this.GroupDefNav;
            }
            else
            {
                this.Step1Nav.IsChecked = true;
            }
            // Default weak-reference subscription: this tab does not keep itself alive through the
            // aggregator.
            EventAggregator.GetEvent<DesignTabButtonClickEvent>().Subscribe(OnDesignTabButtonClicked);
        }

        /// <summary>
        /// All design tabs get this event, including the ones they publish themselves; no GUID
        /// check is done, so every tab's QC step buttons follow.
        /// </summary>
        private void OnDesignTabButtonClicked(DesignTabButtonClick obj)
        {
            switch (obj.ClickEventType)
            {
                case DesignTabButtonEventType.Step1Nav:
                    this.Step1Nav.IsChecked = true;
                    break;
                case DesignTabButtonEventType.Step2Nav:
                    this.Step2Nav.IsChecked = true;
                    break;
                case DesignTabButtonEventType.Step3Nav:
                    this.Step3Nav.IsChecked = true;
                    break;
            }
        }

        protected IEventAggregator EventAggregator
        {
            get { return _eventAggregator ?? (_eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>()); }
        }

        [Import]
        public IRegionManager RegionManager
        {
            get { return _regionManager ?? (_regionManager = ServiceLocator.Current.GetInstance<IRegionManager>()); }
            set { _regionManager = value; }
        }

        private void DesignSave_Click(object sender, RoutedEventArgs e)
        {
            //tell the layout tools to save
            CreateTabButtonClickEvent(DesignTabButtonEventType.SaveGroupDef);
        }

        private void DesignSaveAs_Click(object sender, RoutedEventArgs e)
        {
            //tell the layout tools to save as
            CreateTabButtonClickEvent(DesignTabButtonEventType.SaveGroupDefAs);
        }

        #region Sidebar Button Event Handling

        /// <summary>
        /// Occurs when the Group Definition button has been clicked by the user
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void GroupDefNav_Click(object sender, RoutedEventArgs e)
        {
            this.mostRecentButton = GroupDefNav;
            CreateTabButtonClickEvent(DesignTabButtonEventType.GroupDefNavigation);
        }

        /// <summary>
        /// Occurs when the Plate Map button has been clicked by the user
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PlateMapNav_Click(object sender, RoutedEventArgs e)
        {
            this.mostRecentButton = PlateMapNav;
            CreateTabButtonClickEvent(DesignTabButtonEventType.PlateMapNavigation);
        }

        /// <summary>
        /// Occurs when the protocol button has been clicked by the user
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ProtocolNav_Click(object sender, RoutedEventArgs e)
        {
            this.mostRecentButton = this.ProtocolNav;
            CreateTabButtonClickEvent(DesignTabButtonEventType.ProtocolNavigation);
        }

        /// <summary>
        /// Occurs when the review run button has been clicked by the user
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ReviewRunNav_Click(object sender, RoutedEventArgs e)
        {
            this.mostRecentButton = this.ReviewRunNav;
            CreateTabButtonClickEvent(DesignTabButtonEventType.ReviewRunNavigation);
        }

        /// <summary>
        /// Occurs when the qc step 1 button has been clicked by the user
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Step1Nav_Click(object sender, RoutedEventArgs e)
        {
            CreateTabButtonClickEvent(DesignTabButtonEventType.Step1Nav);
        }

        /// <summary>
        /// Occurs when the qc step 2 button has been clicked by the user
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Step2Nav_Click(object sender, RoutedEventArgs e)
        {
            CreateTabButtonClickEvent(DesignTabButtonEventType.Step2Nav);
        }

        /// <summary>
        /// Occurs when the qc step 3 button has been clicked by the user
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Step3Nav_Click(object sender, RoutedEventArgs e)
        {
            CreateTabButtonClickEvent(DesignTabButtonEventType.Step3Nav);
        }
        #endregion

        private void CreateTabButtonClickEvent(DesignTabButtonEventType buttonClickType)
        {
            //get the index of the TabItem in the WorkspaceRegion
            int viewIndex = GetViewIndex();
            // Reads AssayHeader from the view model, whereas the analysis tab reads the control
            // Header.
            string assayName = viewModel.AssayHeader;
            var args = new DesignTabButtonClick(viewIndex, assayName, buttonClickType);
            // This also reaches OnDesignTabButtonClicked on this tab, so step clicks check their
            // own button a second time.
            EventAggregator.GetEvent<DesignTabButtonClickEvent>().Publish(args);
        }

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

        #region Prevent crash when user presses the mouse wheel

        private void DesignRibbonTabItem_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle)
            {
                e.Handled = true;
            }
        }

        #endregion

        /// <summary>
        /// Occurs when the Design Group has been loaded onto the ribbon
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DesignGroup_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Only assay tabs set mostRecentButton in the constructor, so QC tabs return here
            // until a design button is clicked.
            if (this.mostRecentButton == null)
                return;

            // IsChecked is nullable; both null and false count as unchecked and get re-checked.
            if (!this.mostRecentButton.IsChecked.HasValue || !this.mostRecentButton.IsChecked.Value)
                this.mostRecentButton.IsChecked = true;
        }
    }
}
