/*
 * Backs the second QC assay wizard page, built like step 1 but with no instrument-specific text.
 * Next, Back and Cancel each publish an event-aggregator message: Next and Back send the ribbon
 * region's active page index and the view header with a step-2 event type, so a listener can move
 * forward or back, and Cancel asks for the assay to close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using Microsoft.Practices.Prism.Commands;
using Xfe.View.Base.ViewModel;
using MIRONO.Infrastructure.Diagnostics;
using CommonServiceLocator;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Events;
using MIRONO.Presentation.Controls;

namespace Xfe.View.Design.ViewModel.QCAssay
{
    /// <summary>
    /// The non-shared policy gives each import a fresh instance; the order-map value is the same
    /// kind of metadata LazyWidgets sorts by.
    /// </summary>
    [Export(typeof(QCAssayStep2ViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("8")]
    public class QCAssayStep2ViewModel : AssayBaseViewModel, IAssayDesignPart
    {
        #region Properties

        #region Private Properties


        /// <summary>
        /// Widget imports as MEF set them; it is null until the import happens.
        /// </summary>
        IEnumerable<Lazy<IWidget, IExportOrderMap>> _widgets;


        #endregion

        #region Public Properties

        /// <summary>
        /// Any initialization exception is passed to ExceptionHelper.HandleException and is not
        /// rethrown.
        /// </summary>
        public override void Initialize(IXfeAssay xfeAssay)
        {
            try
            {
                base.Initialize(xfeAssay);
            }
            catch (Exception ex) { ExceptionHelper.HandleException(ex); }
        }



        string _viewHeader;
        
        #endregion

        #endregion

        #region Contructors

        public QCAssayStep2ViewModel()
        {
            Name = "Step 2";
            // All three commands always report that they can execute.
            NextCommand = new RelayCommand(ExecuteNextCommand, CanNextCommand);
            BackCommand = new RelayCommand(ExecuteBackCommand, CanBackCommand);
            CancelCommand = new RelayCommand(ExecuteCancelCommand, CanCancelCommand);
        }

        #endregion

        #region Public Properties

        public override void Dispose()
        {
            try
            {
                base.Dispose();
            }
            catch (Exception ex) { ExceptionHelper.HandleException(ex); }
        }

        public bool AutomationMode
        {
            get
            {
                return AutomationService.IsRunning;
            }
        }

        public bool NotAutomationMode
        {
            get
            {
                return !AutomationService.IsRunning;
            }
        }

        public IViewModel ActiveContent
        {
            get;
            set;
        }
        public bool ShowWidgetsBar
        {
            get
            {
                return IsRunningOnDevice;
            }
        }

        public IEnumerable<IWidget> Widgets
        {
            // Each read creates the widgets as needed and returns a new list in the sorted order.
            get { return LazyWidgets.Select(lazy => lazy.Value).ToList(); }
        }

        [ImportMany(typeof(IWidget))]
        public IEnumerable<Lazy<IWidget, IExportOrderMap>> LazyWidgets
        {
            // Sorts by the ID metadata on every read; it must not be read before the imports are
            // set.
            get { return _widgets.OrderBy(s => s.Metadata.ID).ToList(); }
            set { _widgets = value; }
        }

        public RelayCommand NextCommand { get; private set; }

        public virtual bool CanNextCommand(object arg)
        {
            return true;
        }

        public virtual void ExecuteNextCommand(object arg)
        {
            try
            {
                // The page index is -1 if the active ribbon view is not among the region's views.
                int pageNo = GetViewIndex();
                string viewHeader = this.ViewHeader;
                var args = new DesignTabButtonClick(pageNo, viewHeader, DesignTabButtonEventType.QCAssayStep2NextCommand);
                EventAggregator.GetEvent<DesignTabButtonClickEvent>().Publish(args);

            }
            catch (Exception ex) { ExceptionHelper.ShowException(ex); }
        }



        public RelayCommand CancelCommand { get; private set; }

        public virtual bool CanCancelCommand(object arg)
        {
            return true;
        }

        public virtual void ExecuteCancelCommand(object arg)
        {
            try
            {
                // The assay name plus .asyt names the file to close; an assay named QC gives
                // QC.asyt, sent with Guid.Empty.
                AssayCloseArgs assayCloseArgs = new AssayCloseArgs(Guid.Empty, Assay.Name + ".asyt", RibbonTabType.AssayResult);
                EventAggregator.GetEvent<AssayCloseEvent>().Publish(assayCloseArgs);
            }
            catch (Exception ex) { ExceptionHelper.ShowException(ex); }
        }

        public RelayCommand BackCommand { get; private set; }

        public virtual bool CanBackCommand(object arg)
        {
            return true;
        }

        public virtual void ExecuteBackCommand(object arg)
        {
            try
            {
                int pageNo = GetViewIndex();
                string viewHeader = this.ViewHeader;
                // It uses the same index and header as Next; only the event type differs, and that
                // type is what lets a listener tell a backward move from a forward one.
                var args = new DesignTabButtonClick(pageNo, viewHeader, DesignTabButtonEventType.QCAssayStep2PreviousCommand);
                EventAggregator.GetEvent<DesignTabButtonClickEvent>().Publish(args);

            }
            catch (Exception ex) { ExceptionHelper.ShowException(ex); }

        }

        /// <summary>
        /// Returns the position of the ribbon region's first active view among all its views, or -1
        /// when it is not listed; with no active view, ElementAt(0) throws into the calling
        /// command's catch.
        /// </summary>
        private int GetViewIndex()
        {
            var firstView = RegionManager.Regions[Regions.Ribbon.ToString()].ActiveViews.ElementAt(0);
            var views = RegionManager.Regions[Regions.Ribbon.ToString()].Views;
            int pageNo = -1;

            for (int i = 0; i < views.Count(); i++)
            {
                if (views.ElementAt(i) == firstView)
                {
                    pageNo = i;
                    break;
                }
            }
            return pageNo;
        }
        #endregion

        /// <summary>
        /// It is not set anywhere in this class, so the Next and Back events carry null unless a
        /// caller assigns a header.
        /// </summary>
        public string ViewHeader
        {
            get { return this._viewHeader; }
            set { this._viewHeader = value; }
        }
    }
}
