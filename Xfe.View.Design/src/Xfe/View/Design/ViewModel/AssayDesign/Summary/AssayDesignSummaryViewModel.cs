/*
 * View model for the "Review and Run" step of assay design. Its summary sub-view-models (general,
 * group, protocol and four cartridge ports) are built lazily from the shared Assay and refreshed
 * together in SelectionChanged. VerifyAssay fills ErrorMessages and WarningMessages, and HasErrors
 * derived from them gates both the run and scan commands. Running saves a runtime file, closes the
 * assay, empties the EditBay region and adds the matching kit's runtime view. Scanning asks the
 * instrument for a kit barcode, and the KitBarcodeApplyEvent reply stores it and re-verifies.
 * InitializeEvents subscribes to instrument, automation and barcode events, and Dispose releases
 * the status and automation subscriptions and the child summaries.
 */
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Regions;
using CommonServiceLocator;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Events.AutomationService;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;
using Xfe.View.Base.ViewModel;
using Xfe.View.Base.ViewModel.Summary;
using MIRONO.Infrastructure.Exceptions;

namespace Xfe.View.Design.ViewModel.AssayDesign.Summary
{
    /// <summary>
    /// Exported under its own type with NonShared creation, so each import gets a separate instance
    /// with its own lazily built summaries.
    /// </summary>
    [Export(typeof(AssayDesignSummaryViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("5")]
    public class AssayDesignSummaryViewModel : AssayBaseViewModel, IAssayDesignPart
    {
        #region Members
        /// <summary>
        /// Summary view models stay null until their property is first read and are set back to
        /// null in Dispose.
        /// </summary>
        private AssayGeneralSummaryViewModel _assayGeneralSummary;
        private AssayGroupSummaryViewModel _assayGroupSummary;
        private AssayProtocolSummaryViewModel _assayProtocolSummary;
        
        /// <summary>
        /// Port summaries A to D wrap Assay.Cartridge.Ports[0] to [3], so the cartridge must expose
        /// at least four ports before they are read.
        /// </summary>
        private PlatePortLocationSummary _portASummary;
        private PlatePortLocationSummary _portBSummary;
        private PlatePortLocationSummary _portCSummary;
        private PlatePortLocationSummary _portDSummary;

        private double _zoomLevel = 100;
        private double _documentVerticalOffset;
        private double _veriticalOffset;
        private string _heatMapViewDescription = 
            "Companion view for Titration and Screening assays." + Environment.NewLine + Environment.NewLine +
            "Features:" + Environment.NewLine +
            "  • Identify measurement outliers by color" + Environment.NewLine +
            "  • Blue = lowest, red = highest" + Environment.NewLine +
            "  • Heat map updates with every measurement" + Environment.NewLine +
            "  • Allow selection by titration/screening group" + Environment.NewLine +
            "  • Aids well-to-well comparisons";
        private string _standardViewDescription = 
            "A more generalized view for all other assays." + Environment.NewLine + Environment.NewLine +
            "Features:" + Environment.NewLine +
            "  • Standard platemap functionality" + Environment.NewLine +
            "  • Selection by group" + Environment.NewLine +
            "  • Shows both ECAR and OCR graphs simultaneously" + Environment.NewLine +
            "  • Aids group comparisons";

        /// <summary>
        /// Becomes true once a run has been started; from then on VerifyAssay returns early and
        /// leaves the last messages in place.
        /// </summary>
        private bool _hasRun;
        #endregion

        /// <summary>
        /// Only commands and collections are set up here; nothing reads Assay, since every summary
        /// is created on first access.
        /// </summary>
        public AssayDesignSummaryViewModel()
		{
            RunAssayCommand = new RelayCommand(ExecuteRunAssay, CanRunAssay);
            RunScanCommand = new RelayCommand(ExecuteScanKit, CanScanKit);

			Name = "Review and Run";

			// These collection instances are kept for the object's lifetime; VerifyAssay clears
			// and refills them so existing bindings keep working.
			WarningMessages = new System.Collections.ObjectModel.ObservableCollection<string>();
			ErrorMessages = new System.Collections.ObjectModel.ObservableCollection<string>();
            HasRun = false;
		}

        /// <summary>
        /// Reading this creates the protocol summary if needed; for example 11 commands gives true
        /// and exactly 10 gives false.
        /// </summary>
        public bool ProtocolSummaryHasOverflow => AssayProtocolSummary.Commands.Count > 10;

		public AssayGroupSummaryViewModel AssayGroupSummary
		{
			get
            {
                return _assayGroupSummary ?? (_assayGroupSummary =
                    new AssayGroupSummaryViewModel(Assay));
            }
		}

		public System.Collections.ObjectModel.ObservableCollection<string> WarningMessages { get; private set; }

		public System.Collections.ObjectModel.ObservableCollection<string> ErrorMessages { get; private set; }

		/// <summary>
		/// HasWarnings and HasErrors have no backing field, so VerifyAssay raises their change
		/// notifications after refilling the lists.
		/// </summary>
		public bool HasWarnings
        {
            get { return WarningMessages.Count > 0; }
        }

        public bool HasErrors
        {
            get { return ErrorMessages.Count > 0; }
        }

	    /// <summary>
	    /// True only when a barcode is present and the assay reports it validated; an empty barcode
	    /// gives false regardless of the flag.
	    /// </summary>
	    public bool KitValidated
	    {
	        get
	        {
                if (Assay.AssayKitBarcode.Length != 0
                    && Assay.AssayKitValidated) 
                    return true;
                return false;
	            
	        }
	    }

	    /// <summary>
	    /// True when a barcode is present but not validated, which makes it the exact complement of
	    /// KitValidated for any non-empty barcode.
	    /// </summary>
	    public bool KitAccepted
	    {
	        get
	        {
	            if (Assay.AssayKitBarcode.Length != 0
	                && Assay.AssayKitValidated == false)
	                return true;
	            return false;
	        }
	    }

	    /// <summary>
	    /// Because KitValidated and KitAccepted together cover every non-empty barcode, this
	    /// reduces to an empty barcode while running on the device.
	    /// </summary>
	    public bool DisplayScanButton
	    {
	        get { return !KitValidated && IsRunningOnDevice && !KitAccepted; }
	    }

	    public bool IsAllSet
	    {
	        get
	        {
	            return !HasErrors;
	        }
	    }

        /// <summary>
        /// An exception at any step goes to HandleException and the later steps, including
        /// base.Dispose, do not run.
        /// </summary>
        public override void Dispose()
		{
            try
			{
				EventAggregator.GetEvent<SystemStatusChangeEvent>().Unsubscribe(OnConnected);
				EventAggregator.GetEvent<AutomationStateChangeEvent>().Unsubscribe(OnAutomationStateChangeEvent);

				// Nulling each field after disposal means a later property read would lazily build
				// a fresh instance instead of returning a disposed one.
				if (_assayGeneralSummary != null) _assayGeneralSummary.Dispose();
				_assayGeneralSummary = null;
				if (_assayProtocolSummary != null) _assayProtocolSummary.Dispose();
				_assayProtocolSummary = null;

				if (_portASummary != null) _portASummary.Dispose();
				_portASummary = null;
				if (_portBSummary != null) _portBSummary.Dispose();
				_portBSummary = null;
				if (_portCSummary != null) _portCSummary.Dispose();
				_portCSummary = null;
				if (_portDSummary != null) _portDSummary.Dispose();
				_portDSummary = null;

				if (_assayGroupSummary != null) _assayGroupSummary.Dispose();
				_assayGroupSummary = null;

				base.Dispose();
			}
			catch(Exception ex)
			{
                ExceptionHelper.HandleException(ex);
			}
    }

		public System.Collections.ObjectModel.ObservableCollection<IAssaySummaryViewModel> SummaryParts { get; set; }

        public PlatePortLocationSummary PortASummary
        {
            get
            {
                return _portASummary ?? 
					(_portASummary = new PlatePortLocationSummary(Assay, Assay.Cartridge.Ports[0]));
            }
        }

        public PlatePortLocationSummary PortBSummary
        {
            get
            {
                return _portBSummary ?? 
					(_portBSummary = new PlatePortLocationSummary(Assay, Assay.Cartridge.Ports[1]));
            }
        }

        public PlatePortLocationSummary PortCSummary
        {
            get
            {
                return _portCSummary ?? 
					(_portCSummary = new PlatePortLocationSummary(Assay, Assay.Cartridge.Ports[2]));
            }
        }

        public PlatePortLocationSummary PortDSummary
        {
            get
            {
                return _portDSummary ?? 
					(_portDSummary = new PlatePortLocationSummary(Assay, Assay.Cartridge.Ports[3]));
            }
        }

        /// <summary>
        /// The epsilon comparison skips notification when the same value is assigned again, so
        /// bindings that write back do not loop.
        /// </summary>
        public double ZoomLevel
        {
            get
            {
                return _zoomLevel;
            }
            set
            {
                if (Math.Abs(_zoomLevel - value) < double.Epsilon) return;

                _zoomLevel = value;
                RaisePropertyChanged(() => ZoomLevel);
            }
        }

        public double DocumentVerticalOffset
        {
            get
            {
                return _documentVerticalOffset;
            }
            set
            {
                if (Math.Abs(_documentVerticalOffset - value) < double.Epsilon) return;

                _documentVerticalOffset = value;
                RaisePropertyChanged(() => DocumentVerticalOffset);
            }
        }

        public double VeriticalOffset
        {
            get
            {
                return _veriticalOffset;
            }
            set
            {
                if (Math.Abs(_veriticalOffset - value) < double.Epsilon) return;

                _veriticalOffset = value;
                RaisePropertyChanged(() => VeriticalOffset);
            }
        }

        /// <summary>
        /// Unlike the other summaries this one is resolved from the service locator, then
        /// FixNotificationList and Initialize are called with the Assay in that order before first
        /// use.
        /// </summary>
        public AssayGeneralSummaryViewModel AssayGeneralSummary
        {
            get
            {
                if(_assayGeneralSummary == null)
                {
                    _assayGeneralSummary = ServiceLocator.Current.GetInstance<AssayGeneralSummaryViewModel>();
                    _assayGeneralSummary.FixNotificationList(Assay);
                    _assayGeneralSummary.Initialize(Assay);
                }

                return _assayGeneralSummary;
            }
        }

        public AssayProtocolSummaryViewModel AssayProtocolSummary
        {
            get
            {
                return _assayProtocolSummary ?? (_assayProtocolSummary =
                    new AssayProtocolSummaryViewModel(Assay));
            }
        }

        public string HeatMapViewDescription => _heatMapViewDescription;

        public string StandardViewDescription => _standardViewDescription;

        /// <summary>
        /// Status and automation subscriptions hold strong references so they stay active until
        /// Dispose removes them; the barcode subscription uses Prism's default weak reference.
        /// </summary>
        protected override void InitializeEvents()
        {
			try
			{
				base.InitializeEvents();

				const bool keepSubscribersReferenceAlive = true;
				EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(OnConnected, keepSubscribersReferenceAlive);
				EventAggregator.GetEvent<AutomationStateChangeEvent>().Subscribe(OnAutomationStateChangeEvent, keepSubscribersReferenceAlive);
				EventAggregator.GetEvent<KitBarcodeApplyEvent>().Subscribe(OnKitBarcodeApply);
			}
			catch(Exception ex)
			{
				ExceptionHelper.HandleException(ex);
			}
        }

        /// <summary>
        /// Refreshes every summary, creating any that have not been read yet, and then re-notifies
        /// the overflow flag because the protocol command count may have changed.
        /// </summary>
        public override void SelectionChanged()
        {
            base.SelectionChanged();
            TraceHelper.WriteInfo("SelectionChanged; Summary Got focus");

            AssayGeneralSummary.Refresh();
            AssayProtocolSummary.Refresh();
			AssayGroupSummary.Refresh();

            PortASummary.Refresh();
            PortBSummary.Refresh();
            PortCSummary.Refresh();
            PortDSummary.Refresh();

            RaisePropertyChanged(() => ProtocolSummaryHasOverflow);

            TraceHelper.WriteInfo("SelectionChanged; Summary refresh complete");
        }

        /// <summary>
        /// Both commands re-query their CanExecute predicates so buttons reflect the latest
        /// connection, running and error state.
        /// </summary>
        public override void UpdateCommands()
        {
			RunAssayCommand.OnCanExecuteChanged();
            RunScanCommand.OnCanExecuteChanged();
            base.UpdateCommands();
        }

		#region Run Assay
		public RelayCommand RunAssayCommand { get; private set; }

		/// <summary>
		/// VerifyAssay runs first so HasErrors reflects the current assay; when called off the UI
		/// thread it is only queued, so this check sees the previous error list.
		/// </summary>
		public virtual bool CanRunAssay(object arg)
		{
            VerifyAssay();

			// Checks run in order of permission, instrument connection, no protocol in progress
			// and no verification errors; the first failure returns false.
			if (SecurityService == null ||
				!SecurityService.CanDo(Permission.RunAssay))
				return false;

			if (InstrumentController == null ||
				InstrumentController.IsConnectedToInstrument == false)
				return false;

			if (InstrumentController.IsProtocolRunning)
				return false;

			if (HasErrors)
				return false;

			return true;
		}

		/// <summary>
		/// Titration assays read their titration data before the O2 calculation method is forced to
		/// External and the audit trail is written, so the saved runtime file contains both.
		/// </summary>
		public virtual void ExecuteRunAssay(object arg)
		{
			try
			{
				WaitCursor.Show();
				TraceHelper.WriteInfo("ExecuteRunAssay;");
                if(Assay.AssayType == AssayType.Titration)
                    AssayHelper.ReadTitrationData(Assay);

				Assay.AssayDataSet.O2DataModifiers.O2CalculationMethod = O2CalculationMethod.External;
				XfeAssayAuditHelper.CreateAuditTrail(Assay);

				// The editor is closed and views are swapped only when the runtime file saves; on
				// a failed save the assay stays open and HasRun stays false.
				if (FileManager.SaveRuntimeFile(Assay))
				{
					FileManager.Close(Assay, false);
					
                    // Navigation parameters tell the runtime view to run and which assay file to
                    // load.
                    var ps = new Dictionary<string, string>
                    {
                        { "operation", ViewOperation.Run.ToString() },
                        { "assayFileName", Assay.FileName }
                    };
                    // Every view in EditBay is removed when any is active; a failure on one view
                    // is handled so the rest are still removed.
                    if (RegionManager.Regions[Regions.EditBay.ToString()].ActiveViews.Any())
                    {
                        foreach (var item in RegionManager.Regions[Regions.EditBay.ToString()].Views.ToList())
                        {
                            try
                            {
                                RegionManager.Regions[Regions.EditBay.ToString()].Remove(item);
                            }
                            catch (Exception ex)
                            {
                                ExceptionHelper.HandleException(ex);
                            }
                        }
                    }
                    // GetRuntimeView throws XfeKitNotFoundException when no kit matches AppId; the
                    // outer catch shows it and HasRun stays false.
                    AddView(Regions.EditBay, GetRuntimeView(Assay.AppId, Assay.TemplateId), ps);
                    
                    HasRun = true;
				}
			}
			catch (Exception ex)
			{
                ExceptionHelper.ShowException(ex);
			}
		}

        /// <summary>
        /// Picks the first imported kit whose Id equals the assay's app id and asks it for the
        /// runtime view type of the given template.
        /// </summary>
        Type GetRuntimeView(Guid id, int templateId)
        {
            var kit = Kits.FirstOrDefault(k => k.Id == id);
            if (kit != null) return kit.GetRuntimeView(templateId);
            throw new XfeKitNotFoundException(id);
        }
        #endregion

		#region ScanKit
		public RelayCommand RunScanCommand
		{
			get;
			private set;
		}

		/// <summary>
		/// Same gates as CanRunAssay except the ScanKitBarcode permission, and it does not
		/// re-verify the assay first.
		/// </summary>
		public virtual bool CanScanKit(object arg)
		{
			if (SecurityService == null ||
				!SecurityService.CanDo(Permission.ScanKitBarcode))
				return false;
			if (InstrumentController == null || 
				!InstrumentController.IsConnectedToInstrument)
				return false;
			if (InstrumentController.IsProtocolRunning)
				return false;
			if (HasErrors)
				return false;

			return true;
		}

		/// <summary>
		/// Enables the barcode wand, which OnKitBarcodeApply disables again once a barcode arrives.
		/// </summary>
		public virtual void ExecuteScanKit(object arg)
		{
			try
			{
				ServiceLocator.Current.GetInstance<IXFEServiceProxy>().BarcodeWandEnabled = true;
				
				// The request payload is "guid:barcode@swid" when a barcode is already stored,
				// otherwise just "guid:" so the instrument asks for a new one.
				if(Assay.AssayKitBarcode.Length != 0)
					InstrumentController.WaitForUserAction("Asking For Kit barcode", true, ClientAttentionRequest.KitBarcodeQuery,
						Assay.Guid + ":" + Assay.AssayKitBarcode + "@" + Assay.AssayKitSWID, true);
				else
					InstrumentController.WaitForUserAction("Asking For Kit barcode", true, ClientAttentionRequest.KitBarcodeQuery,
						Assay.Guid + ":", true);
			}
			catch (Exception ex)
			{
				ExceptionHelper.ShowException(ex);
			}
		}



		#endregion
		#region MEF Imports
		/// <summary>
		/// Used only by VerifyAssay, which passes it to AssayHelper.VerifyAssay.
		/// </summary>
		[Import]
		private IAppAndInstrumentLocator AppAndInstrumentLocator { get; set; }

		/// <summary>
		/// All exported kits, searched by id in GetRuntimeView to find the runtime view for this
		/// assay.
		/// </summary>
		[ImportMany(typeof(IKit))]
		public IEnumerable<IKit> Kits { get; set; }
        #endregion


        #region Private
        /// <summary>
        /// On a system status change the command states are refreshed and the assay re-verified,
        /// since connection affects both.
        /// </summary>
        private void OnConnected(SystemStatusChange systemStatusChange)
		{
            try
            {
                UpdateCommands();
                VerifyAssay();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
		}

		/// <summary>
		/// Barcode events carry an assay guid; events for any other assay are ignored.
		/// </summary>
		private void OnKitBarcodeApply(KitBarcodeApplyArgs KitApplyArgs)
		{
			try
			{
				if (Assay.Guid != KitApplyArgs.AssayGuid) return;

				Assay.AssayKitBarcode = KitApplyArgs.Barcode;
				Assay.AssayKitSWID = KitApplyArgs.SWID;

				// Re-verification runs before the kit properties are raised so the error list and
				// scan button agree with the new barcode.
				VerifyAssay();

				RaisePropertyChanged(()=>DisplayScanButton);
                RaisePropertyChanged(() => KitValidated);
                RaisePropertyChanged(() => KitAccepted);

                ServiceLocator.Current.GetInstance<IXFEServiceProxy>().BarcodeWandEnabled = false;
			}
			catch (Exception ex)
			{
				ExceptionHelper.HandleException(ex);
			}
		}

		/// <summary>
		/// Handlers may be raised off the UI thread, so the call is re-dispatched through
		/// BeginInvoke before touching view state.
		/// </summary>
		private void OnAutomationStateChangeEvent(AutomationStateChangeEventArgs args)
		{
			if(ViewModelBase.NeedInvoke)
			{
				ViewModelBase.BeginInvoke(() => OnAutomationStateChangeEvent(args));
				return;
			}

            AutomationStateChangeEventType type = args.Status;
            TraceHelper.WriteInfo("OnAutomationStateChangeEvent; " + args.Message);

            switch (type)
            {
                // Status and Error events are only traced.
                case AutomationStateChangeEventType.Status:
                case AutomationStateChangeEventType.Error:
                    break;
                // OperatorActionRequired calls ExecuteRunAssay directly rather than through
                // RunAssayCommand, so CanRunAssay is not consulted here.
                case AutomationStateChangeEventType.OperatorActionRequired:
                    {
                        try
                        {
                            ExecuteRunAssay(null);
                        }
                        catch (Exception ex)
                        {
                            TraceHelper.WriteError("OnAutomationStateChangeEvent; ERROR! Failed to run the assay, please see the log for more details");
                            ExceptionHelper.HandleException(ex);
                        }
                        break;
                    }
            }
		}
		#endregion

		/// <summary>
		/// Plain property with no change notification; only ExecuteRunAssay and the constructor set
		/// it.
		/// </summary>
		public bool HasRun
		{
			get { return _hasRun; }
			set { _hasRun = value; }
		}

		#region Verification
		/// <summary>
		/// Re-dispatches to the UI thread because it mutates ObservableCollections bound to the
		/// view.
		/// </summary>
		private void VerifyAssay()
		{
			if (ViewModelBase.NeedInvoke)
			{
				ViewModelBase.BeginInvoke(VerifyAssay);
				return;
			}

			try
			{
				// Verification is skipped while a protocol runs or after this assay has run,
				// leaving the earlier messages visible.
				if(InstrumentController.IsProtocolRunning)
					return;

				if(HasRun) 
					return;

                ErrorMessages.Clear();
                WarningMessages.Clear();

                List<string> errorlist;
                List<string> warninglist;

                // Errors and warnings come back as separate lists and are copied into the bound
                // collections, warnings first.
                AssayHelper.VerifyAssay(AppAndInstrumentLocator, InstrumentController, Assay, out errorlist, out warninglist);

                foreach (var warning in warninglist)
                {
                    WarningMessages.Add(warning);
                }
                foreach (var error in errorlist)
                {
                    ErrorMessages.Add(error);
                }

				// IsAllSet depends on HasErrors, so all three notifications are raised after the
				// lists change.
				RaisePropertyChanged(() => HasErrors);
				RaisePropertyChanged(() => HasWarnings);
				RaisePropertyChanged(() => IsAllSet);
			}
			catch(Exception ex)
			{
				ExceptionHelper.HandleException(ex);
			}
		}
		#endregion

		#region Widgets
		//container property for widgets defined in Design region. 
		//this allows the widgets to be bound to and returned sorted by the order exported
		public IEnumerable<IWidget> Widgets
		{
			// Each read creates the widgets if needed via Lazy.Value and returns a new list in the
			// order LazyWidgets gives.
			get
			{
				return LazyWidgets.Select(lazy => lazy.Value).ToList();
			}
		}

		//used to pull the widgets from Design region in sorted order. 
		//should technically not being called outside of this object, 
		//but left as public just in case
		[ImportMany(typeof(IWidget))]
		public IEnumerable<Lazy<IWidget, IExportOrderMap>> LazyWidgets
		{
			get
			{
				// Sorting by the export metadata ID happens on every read and returns a new list;
				// the stored import is left unsorted.
				return this._widgets.OrderBy(s => s.Metadata.ID).ToList();
			}
			set
			{
				// Filled by MEF through ImportMany; reading LazyWidgets before this is set would
				// fail on the null field.
				_widgets = value;
			}
		}
		private IEnumerable<Lazy<IWidget, IExportOrderMap>> _widgets;
		#endregion
	}
}
