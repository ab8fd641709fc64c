/*
 * Backs the first page of the QC assay wizard as a MEF part: it gives the view instruction text
 * and illustration file names that depend on the connected instrument's type and well count, and
 * turns Next and Cancel into Prism event-aggregator messages. Next works out where the ribbon
 * region's first active view sits among its views and publishes that index with the view header,
 * so a listener can move the wizard on. Cancel publishes a request to close the assay. Every
 * instrument-dependent property reads through ServiceProxy, which is imported or else resolved on
 * first use.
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
using MIRONO.Infrastructure.Interfaces.Services;
using CommonServiceLocator;
using MIRONO.Infrastructure.Events;
using MIRONO.Presentation.Controls;

namespace Xfe.View.Design.ViewModel.QCAssay
{
    /// <summary>
    /// The non-shared creation policy gives each import its own instance; the order-map value is
    /// the same kind of export metadata that LazyWidgets sorts widgets by.
    /// </summary>
    [Export(typeof(QCAssayStep1ViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("7")]
    public class QCAssayStep1ViewModel : AssayBaseViewModel, IAssayDesignPart
    {
        #region Properties

        #region Private Properties

        #region Import Services

		/// <summary>
		/// Backing field for ServiceProxy; it stays null until MEF sets the import or the getter
		/// first resolves one.
		/// </summary>
		IXFEServiceProxy _serviceProxy = null;

        [Import]
        protected IXFEServiceProxy ServiceProxy
        {
            // When no import was injected, the getter resolves the proxy from the service locator
            // and caches it, so later reads reuse the same instance.
            get { return _serviceProxy ?? (_serviceProxy = ServiceLocator.Current.GetInstance<IXFEServiceProxy>()); }
            set { _serviceProxy = value; }
        }


        #endregion

        /// <summary>
        /// Widget imports exactly as MEF supplied them; LazyWidgets hands out a sorted copy
        /// instead.
        /// </summary>
        IEnumerable<Lazy<IWidget, IExportOrderMap>> _widgets;


        #endregion

        #region Public Properties

        /// <summary>
        /// Any exception from base initialization goes to ExceptionHelper.HandleException and is
        /// not rethrown to the caller.
        /// </summary>
        public override void Initialize(IXfeAssay xfeAssay)
        {
            try
            {
                base.Initialize(xfeAssay);
            }
            catch (Exception ex) { ExceptionHelper.HandleException(ex); }
        }



        /// <summary>
        /// Backing field for ViewHeader; it holds whatever a caller assigns, or null, and is sent
        /// as-is with the Next event.
        /// </summary>
        string _viewHeader;
        
        #endregion

        #endregion

        #region Contructors

        public QCAssayStep1ViewModel()
        {
            Name = "Step 1";
            // Both commands report that they can always execute.
            NextCommand = new RelayCommand(ExecuteNextCommand, CanNextCommand);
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

        /// <summary>
        /// Each read asks AutomationService again; NotAutomationMode below is always its negation.
        /// </summary>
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
        /// <summary>
        /// The widgets bar is shown only when the view model runs on the device.
        /// </summary>
        public bool ShowWidgetsBar
        {
            get
            {
                return IsRunningOnDevice;
            }
        }

        public IEnumerable<IWidget> Widgets
        {
            // Each read creates any lazy widget not yet created and returns a new list, in the
            // order that LazyWidgets sorts them.
            get { return LazyWidgets.Select(lazy => lazy.Value).ToList(); }
        }

        [ImportMany(typeof(IWidget))]
        public IEnumerable<Lazy<IWidget, IExportOrderMap>> LazyWidgets
        {
            // Sorts by the ID metadata on every read and returns a new list; it must not be read
            // before MEF has set the imports, because OrderBy throws on a null source.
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
                // The page index is -1 when the active view is not found among the ribbon views;
                // with the header and event type it tells listeners which page asked to advance.
                int pageNo = GetViewIndex();
                string viewHeader = this.ViewHeader;
                var args = new DesignTabButtonClick(pageNo, viewHeader, DesignTabButtonEventType.QCAssayStep1NextCommand);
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
                // Guid.Empty plus a file name made from the assay name identifies what to close;
                // an assay named QC gives QC.asyt.
                AssayCloseArgs assayCloseArgs = new AssayCloseArgs(Guid.Empty, Assay.Name + ".asyt", RibbonTabType.AssayResult);
                EventAggregator.GetEvent<AssayCloseEvent>().Publish(assayCloseArgs);
            }
            catch (Exception ex) { ExceptionHelper.ShowException(ex); }
        }

        public string ViewHeader
        {
            get { return this._viewHeader; }
            set { this._viewHeader = value; }
        }

        public string ImageName1
        {
            get
            {
                string name = "Wave Controller-Illustration-pipette GO.png";
                // A 24-well instrument gets the alternate pipetting illustration; any other well
                // count keeps the default.
                if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                {
                    name = "Wave Controller-Illustration-pipette GOx 24.png";
                }
                return name;
            }
        }

        public string ImageName2
        {
            get
            {
                string name = "Wave Controller-Illustration-remove from mylar pouch2.png";
                // The same 24-well test chooses the pouch illustration.
                if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                {
                    name = "Wave Controller-Illustration-remove from mylar pouch flex.png";
                }
                return name;
            }
        }

        public string ImageName3
        {
            get
            {
                string name = "Wave Controller-Illustration-pre warm media2.png";
                if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                {
                    name = "Wave Controller-Illustration-pre warm media2.png";
                }
                return name;
            }
        }

        public string Message1
        {
            get
            {
                // FX and FX_Rack, then XF and XF_Rack, each return the instruction; any other type
                // gets an empty string, so the binding receives no text instead of null.
                if (ServiceProxy.CurrentInstrumentType == InstrumentTypeID.FX || ServiceProxy.CurrentInstrumentType == InstrumentTypeID.FX_Rack)
                {
                    return "Pre-warm the provided Running Solution and Injection Standard 2 bottles to 37°C.";
                }
                if (ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XF || ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XF_Rack)
                {
                    return "Pre-warm the provided Running Solution and Injection Standard 2 bottles to 37°C.";
                }
                return "";
            }
        }

        public string Message2
        {
            get
            {
                if (ServiceProxy.CurrentInstrumentType == InstrumentTypeID.FX || ServiceProxy.CurrentInstrumentType == InstrumentTypeID.FX_Rack)
                {
                    return "Remove the Activity Plate from the mylar pouch. Keep the mylar pouch for the Lot number and OCR activity values needed for the next step. Remove the plastic film from the activity plate.";
                }
                if (ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XF || ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XF_Rack)
                {
                    return "Remove the Activity Plate from the mylar pouch. Keep the mylar pouch for the Lot number and OCR activity values needed for the next step. Remove the plastic film from the activity plate.";
                }
                return "";
            }
        }

        public string Message3
        {
            get
            {
                if (ServiceProxy.CurrentInstrumentType == InstrumentTypeID.FX || ServiceProxy.CurrentInstrumentType == InstrumentTypeID.FX_Rack)
                {
                    return "Gently pipet 150 µL of warm Running Solution per well, put Activity Plate";
                }
                if (ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XF || ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XF_Rack)
                {
                    return "Gently pipet 150 µL of warm Running Solution per well, put Activity Plate";
                }
                return "";
            }
        }

        /// <summary>
        /// True only for XF and XF_Rack; FX, FX_Rack and every other type give false.
        /// </summary>
        public bool IsFlex
        {
            get
            {
                if (ServiceProxy.CurrentInstrumentType == InstrumentTypeID.FX || ServiceProxy.CurrentInstrumentType == InstrumentTypeID.FX_Rack)
                {
                    return false;
                }
                if (ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XF || ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XF_Rack)
                {
                    return true;
                }
                return false;
            }
        }

        private int GetViewIndex()
        {
            // ElementAt(0) throws when the ribbon region has no active view, and that exception is
            // caught in the calling command.
            var firstView = RegionManager.Regions[Regions.Ribbon.ToString()].ActiveViews.ElementAt(0);
            var views = RegionManager.Regions[Regions.Ribbon.ToString()].Views;
            int pageNo = -1;

            // Count() and ElementAt(i) walk the views again on each pass; for example, views A, B,
            // C with B active give 1, and a view that is not listed leaves -1.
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
    }
}
