/*
 * View model for the QC assay design's final review-and-run page. It collects the operator's first
 * and last name, the kit lot number and the OCR target activity, and re-validates the assay each
 * time one of them changes. VerifyAssay merges the results of AssayHelper.VerifyAssay with its own
 * field, pressure and temperature checks into ErrorMessages and WarningMessages, and any error
 * disables RunAssayCommand. Running asks the user to confirm the activity, then writes the values
 * into the assay and saves a runtime file. It then closes the design, clears the Document region
 * and opens the runtime view of the kit whose Id matches Assay.AppId. Instrument status changes
 * and the automation service's RunningIndefinitely state feed into the same validation and run
 * path.
 */
using Microsoft.Practices.Prism;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Events.AutomationService;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;
using Xfe.View.Base.ViewModel;
using System.Collections;

namespace Xfe.View.Design.ViewModel.QCAssay
{
	/// <summary>
	/// NonShared creation means every MEF import of this type gets its own instance, with its own
	/// event subscriptions and field values.
	/// </summary>
	[Export(typeof (QCAssayDesignSummaryViewModel))]
	[PartCreationPolicy(CreationPolicy.NonShared)]
	[ExportOrderMap("9")]
	public class QCAssayDesignSummaryViewModel : AssayBaseViewModel, IAssayDesignPart
	{
		/// <summary>
		/// RunAssayCommand is bound to CanRunAssay, which itself calls VerifyAssay, so every
		/// CanExecute query also refreshes the error and warning lists.
		/// </summary>
		public QCAssayDesignSummaryViewModel()
		{
			RunAssayCommand = new RelayCommand(ExecuteRunAssay, CanRunAssay);
			Name = "Review and Run";
			WarningMessages = new ObservableCollection<string>();
			ErrorMessages = new ObservableCollection<string>();

			BackCommand = new RelayCommand(ExecuteBackCommand, CanBackCommand);
			CancelCommand = new RelayCommand(ExecuteCancelCommand, CanCancelCommand);
		}

		#region Properties


		public ObservableCollection<string> WarningMessages { get; private set; }
		public ObservableCollection<string> ErrorMessages { get; private set; }
		private bool _hasRun;

		/// <summary>
		/// Set to true only after the runtime view has been added. From then on VerifyAssay returns
		/// at once, so the messages shown stay as they were at run time.
		/// </summary>
		public bool HasRun
		{
			get => _hasRun;
			set { _hasRun = value; }
		}

		/// <summary>
		/// Neither flag raises its own change notification; VerifyAssay raises HasErrors,
		/// HasWarnings and IsAllSet after it rebuilds the lists.
		/// </summary>
		public bool HasWarnings => WarningMessages.Count > 0;
		public bool HasErrors => ErrorMessages.Count > 0;

		/// <summary>
		/// The image is chosen by the current instrument's well count: exactly 24 wells selects the
		/// flex illustration, and any other count selects the other file.
		/// </summary>
		public string ImageName => !(ServiceProxy.CurrentInstrument.NumberOfWells == 24) ? "Wave Controller-Illustration-remove from mylar pouch2.png" :
			"Wave Controller-Illustration-remove from mylar pouch flex.png";
		public bool IsAllSet => !HasErrors;
		#endregion

		/// <summary>
		/// The handlers were subscribed with strong references, so they must be unsubscribed here,
		/// or the aggregator keeps this instance alive and it keeps reacting to events.
		/// </summary>
		public override void Dispose()
		{
			try
			{
				EventAggregator.GetEvent<SystemStatusChangeEvent>().Unsubscribe(OnConnected);
				EventAggregator.GetEvent<AutomationStateChangeEvent>().Unsubscribe(OnAutomationStateChangeEvent);
				base.Dispose();
			}
			catch (Exception exception )
			{
				ExceptionHelper.HandleException(exception);
			}
		}

		public ObservableCollection<IAssaySummaryViewModel> SummaryParts { get; set; }

		private double _zoomLevel = 100d;
		

		public double ZoomLevel
		{
			get { return _zoomLevel; }
			set
			{
				// Math.Abs(a - b) < double.Epsilon holds only when the two values are equal. Any
				// real change, however small, is stored and raises PropertyChanged; the same test
				// guards the two offset setters below.
				if (Math.Abs(_zoomLevel - value) < double.Epsilon)
					return;

				_zoomLevel = value;
				RaisePropertyChanged(() => ZoomLevel);
			}
		}

		private double _documentVerticalOffset;
		private double _veriticalOffset;
		private bool _isHeatMapOptionSelected;
		public double DocumentVerticalOffset
		{
			get { return _documentVerticalOffset; }
			set
			{
				if (Math.Abs(_documentVerticalOffset - value) < double.Epsilon)
					return;

				_documentVerticalOffset = value;
				RaisePropertyChanged(() => DocumentVerticalOffset);
			}
		}

		public double VeriticalOffset
		{
			get { return _veriticalOffset; }
			set
			{
				if (Math.Abs(_veriticalOffset - value) < double.Epsilon)
					return;

				_veriticalOffset = value;
				RaisePropertyChanged(() => VeriticalOffset);
			}
		}

		public bool IsHeatMapOptionSelected
		{
			// Reads and writes go straight to Assay.UseHeatMapRuntime without a PropertyChanged
			// notification, so Assay must be set before the binding reads this property.
			get { return (Assay.UseHeatMapRuntime); }
			set
			{
				Assay.UseHeatMapRuntime = value;
			}
		}


		private string _heatMapViewDescription = "Companion view for Titration and Screening assays." + Environment.NewLine + Environment.NewLine +
		                                         "Features:" + Environment.NewLine +
		                                         "  • Identify measurement outliers by color" + Environment.NewLine +
		                                         "  • Blue = lowest, red = highest" + Environment.NewLine +
		                                         "  • Heat map updates with every measurement" + Environment.NewLine +
		                                         "  • Allow selection by titration/screening group" + Environment.NewLine +
		                                         "  • Aids well-to-well comparisons";

		private string _standardViewDescription = "A more generalized view for all other assays." + Environment.NewLine + Environment.NewLine +
		                                           "Features:" + Environment.NewLine +
		                                           "  • Standard platemap functionality" + Environment.NewLine +
		                                           "  • Selection by group" + Environment.NewLine +
		                                           "  • Shows both ECAR and OCR graphs simultaneously" + Environment.NewLine +
		                                           "  • Aids group comparisons";



		public string HeatMapViewDescription
		{
			get { return _heatMapViewDescription; }
		}

		public string StandardViewDescription
		{
			get { return _standardViewDescription; }
		}


		protected override void InitializeEvents()
		{
			try
			{
				base.InitializeEvents();
				// With keepSubscriberReferenceAlive true, Prism holds a strong reference to the
				// handlers, which is why Dispose unsubscribes both.
				const bool keepSubscriberReferenceAlive = true;
				EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(OnConnected, keepSubscriberReferenceAlive);
				EventAggregator.GetEvent<AutomationStateChangeEvent>().Subscribe(OnAutomationStateChangeEvent, keepSubscriberReferenceAlive);
			}
			catch (Exception exception)
			{
				ExceptionHelper.HandleException(exception);
			}
		}

		public override void SelectionChanged()
		{
			base.SelectionChanged();		
		}

		public override void UpdateCommands()
		{
			// Raising CanExecuteChanged makes bound controls query CanRunAssay again, which in
			// turn re-runs VerifyAssay.
			RunAssayCommand.OnCanExecuteChanged();
			base.UpdateCommands();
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
				
				// GetViewIndex returns -1 if the ribbon's active view is not among its views. It
				// throws if the ribbon has no active view, and the catch below then shows that
				// exception.
				var i = GetViewIndex();
				var controlDesc =  ViewHeader;
				var tabButtonArgs = new DesignTabButtonClick(i,controlDesc, DesignTabButtonEventType.Back);
				EventAggregator.GetEvent<DesignTabButtonClickEvent>().Publish(tabButtonArgs);
			
			}
			catch (Exception  e )
			{
				ExceptionHelper.ShowException(e);
			}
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
				// The close request carries Guid.Empty and the file name Assay.Name plus the .asyt
				// extension, so the handler has to identify the design by that name.
				var myargs = new AssayCloseArgs(Guid.Empty, Assay.Name + ".asyt", RibbonTabType.Design);
				EventAggregator.GetEvent<AssayCloseEvent>().Publish(myargs);
			}
			catch (Exception exception)
			{
				ExceptionHelper.ShowException(exception);
			}
		}

		public RelayCommand RunAssayCommand { get; private set; }

		public virtual bool CanRunAssay(object arg)
		{
			
			// Validation runs first, so HasErrors reflects the current fields before the
			// permission, connection and protocol checks. A missing security service or instrument
			// controller counts as not allowed.
			VerifyAssay();
			
			if (SecurityService == null || !SecurityService.CanDo(Permission.RunAssay))
			{
				return false;
			}

			if (InstrumentController == null || !InstrumentController.IsConnectedToInstrument)
			{
				return false;
			}

			if (InstrumentController.IsProtocolRunning)
			{
				return false;
			}

			if (HasErrors)
			{
				return false;
			}

			return true;
		}

		public virtual void ExecuteRunAssay(object arg)
		{

			try
			{
				// The activity is formatted with F2, so a value of 123.456 appears as 123.46
				// pmol/min. Nothing happens unless the user chooses Confirm.
				var message = "The OCR Target activity you have entered is " + _OCRActivity.ToString("F2") + " pmol/min. Please confirm this is the target activity written on the QC Assay Kit. It will not be possible to change this value once the assay as started.";
				if (DialogService.WarningQuestion("Please Confirm the OCR Target Activity", message,"Confirm","Cancel", true))
				{
					WaitCursor.Show();
					TraceHelper.WriteInfo("ExecuteRunAssay;");

					Assay.AssayDataSet.O2DataModifiers.O2CalculationMethod = O2CalculationMethod.ClinicalAssay;
					var extraParameter = new ExtraParameterInfo();
					extraParameter.Name = "QCAssayKitLotNumber";
					extraParameter.Value = Convert.ToDouble(AssayKitLotNumber);
					Assay.ExtraParameters.Add(extraParameter);

					// Slot 0 of ExtraParameters holds the OCR target activity. The element is
					// read, its Value set, and stored back into slot 0, so the list holds the
					// updated value.
					Assay.PrincipalInvestigator = _firstName + " " + _lastName;
					ExtraParameterInfo epi = Assay.ExtraParameters[0];
					epi.Value = _OCRActivity;
					Assay.ExtraParameters[0] = epi;
					Assay.InstrumentSerialNumber = InstrumentController.InstrumentSerial;
					// If the save returns false, the design stays open, HasRun stays false, and
					// this method shows no message of its own.
					var saved = FileManager.SaveRuntimeFile(Assay);
					if (saved)
					{
						FileManager.Close(Assay, false);
						var parameters = new Dictionary<string, string>()
				{
					{ "operation", ViewOperation.Run.ToString() },
					{ "assayFileName", Assay.FileName }
				};
						// Every view in the Document region is removed before the runtime view is
						// added, so the design document does not remain beside it. Each removal
						// has its own try, so one failure does not stop the rest; a snapshot of the
						// views is enumerated, as the loop removes them from the region.
						if (RegionManager.Regions[Regions.Document.ToString()].ActiveViews.Any())
						{
							foreach (var view in RegionManager.Regions[Regions.Document.ToString()].Views.ToList())
							{
								try
								{
									RegionManager.Regions[Regions.Document.ToString()].Remove(view);
								}
								catch (Exception exception)
								{
									ExceptionHelper.HandleException(exception);
								}
							}
						}

						// The runtime view type comes from the kit matching the assay's AppId. The
						// parameters tell it to open the saved file in Run mode.
						AddView(Regions.Document, GetRuntimeView(Assay.AppId, Assay.TemplateId), parameters);
						HasRun = true;
					}
				}
			}
			catch (Exception exception)
			{
				ExceptionHelper.ShowException(exception);
			}
		}

		private Type GetRuntimeView(Guid id, int templateId)
		{
			// The kit is looked up among the MEF-imported kits by Id. No match throws
			// XfeKitNotFoundException, which reaches ExecuteRunAssay's catch and is shown to the
			// user.
			var kit = Kits.FirstOrDefault(g => g.Id == id);
			if (kit != null)
			{
				return kit.GetRuntimeView(templateId);
			}

			throw new XfeKitNotFoundException(id);
		}

		#region MEF Imports

		[Import]
		protected IXFEServiceProxy ServiceProxy
		{
			// If MEF has not set the proxy, the first read resolves it from the service locator
			// and caches it in the field.
			get { return _serviceProxy ?? (_serviceProxy = ServiceLocator.Current.GetInstance<IXFEServiceProxy>()); }
			set { _serviceProxy = value; }
		}
		private IXFEServiceProxy _serviceProxy;


		[Import]
		private IAppAndInstrumentLocator AppAndInstrumentLocator { get; set; }

		[ImportMany(typeof(IKit))]
		public IEnumerable<IKit> Kits { get; set; }

		#endregion MEF Imports


		#region Event Handlers

		/// <summary>
		/// This event is raised whenever a connection to the instrument is made or released
		/// </summary>
		/// <param name="systemStatusChange"></param>
		private void OnConnected(SystemStatusChange systemStatusChange)
		{
			try
			{
				// A connect or disconnect changes what CanRunAssay returns, so the command state
				// and the validation messages are both refreshed.
				UpdateCommands();
				VerifyAssay();
			}
			catch (Exception exception)
			{
				ExceptionHelper.HandleException(exception);
			}
		}

		private void OnAutomationStateChangeEvent(AutomationStateChangeEventArgs args)
		{
			// Only RunningIndefinitely with a passing CanRunAssay check leads to a run; every
			// other status is only traced.
			var status = args.Status;
			TraceHelper.WriteInfo("OnAutomationStateChangeEvent; " + args.Message);
			// Only RunningIndefinitely starts the run. It goes through the same checks and
			// confirmation dialog as the Run button.
			if (status == AutomationStateChangeEventType.RunningIndefinitely && CanRunAssay(null))
			{
				// automation service successfully started, now start the plate
				try
				{
					ExecuteRunAssay(null);
				}
				catch (Exception exception)
				{
					TraceHelper.WriteError("OnAutomationStateChangeEvent; ERROR! Failed to run the assay, please see the log for more details");
					ExceptionHelper.HandleException(exception);
				}
			}
		}
		#endregion Event Handlers

		/// <summary>
		/// Names start empty, so a new instance reports both name errors until the operator fills
		/// them in.
		/// </summary>
		private string _firstName        = "";

		public string FirstName
		{
			get => _firstName;
			set
			{
				if (_firstName == value)
				{
					return;
				}

				Assay.PrincipalInvestigator = _firstName + " " + _lastName;
				_firstName = value;
				RaisePropertyChanged(() => FirstName);
				VerifyAssay();
			}
		}

		private string _lastName         = "";

		public string LastName
		{
			get => _lastName;
			set
			{
				if (_lastName == value)
				{
					return;
				}

				Assay.PrincipalInvestigator = _firstName + " " + _lastName;
				_lastName = value;
				RaisePropertyChanged(() => LastName);
				VerifyAssay();
			}
		}

		private string _kitLotNumber        = "";

		public string AssayKitLotNumber
		{
			get => _kitLotNumber;
			set
			{
				if (_kitLotNumber == value)
				{
					return;
				}

				// The lot number is kept as text here and converted to a double only when the run
				// starts.
				_kitLotNumber = value;
				RaisePropertyChanged(() => AssayKitLotNumber);
				VerifyAssay();
			}
		}

		private double _OCRActivity;

		public double OCRActivity
		{
			get => _OCRActivity;
			set
			{
				if (_OCRActivity == value)
				{
					return;
				}

				// The new value is copied into ExtraParameters slot 0 at once, so VerifyAssay's
				// zero check, which reads that slot, sees it.
				_OCRActivity = value;
				var extraParameter = Assay.ExtraParameters[0];
				extraParameter.Value = _OCRActivity;
				Assay.ExtraParameters[0] = extraParameter;
				RaisePropertyChanged(() => OCRActivity);
				VerifyAssay();
			}
		}

		private void VerifyAssay()
		{
			// When NeedInvoke is set, the method queues itself through BeginInvoke and returns.
			// The lists are then rebuilt later, not before the caller continues.
			if (NeedInvoke)
			{
				BeginInvoke(new Action(VerifyAssay));
				return;
			}

			try
			{
				// Once a protocol is running or this page has started a run, validation stops and
				// the existing messages are left unchanged.
				if (InstrumentController.IsProtocolRunning || HasRun)
				{
					return;
				}
				ErrorMessages.Clear();
				WarningMessages.Clear();
				var errors = new List<string>(); 
				var warnings = new List<string>();

				// Both lists are cleared first, so each pass rebuilds them from scratch. The
				// helper's warnings and errors come first, followed by this page's own checks.
				AssayHelper.VerifyAssay(AppAndInstrumentLocator, InstrumentController, Assay, out errors, out warnings);
				foreach (var warning in warnings)
				{
					WarningMessages.Add(warning);
				}

				foreach (var error in errors)
				{
					ErrorMessages.Add(error);
				}

				if (FirstName.Length == 0) { ErrorMessages.Add("The First Name of the operator cannot be empty");}
				if (LastName.Length == 0) { ErrorMessages.Add("The Last Name of the operator cannot be empty");}
				if (AssayKitLotNumber.Length == 0) { ErrorMessages.Add("The Assay Kit Lot Number cannot be empty"); }
				if (Assay.ExtraParameters.Count == 0){return;}
				if (Assay.ExtraParameters[0].Value == 0.0) { ErrorMessages.Add("The OCR Range cannot be 0"); }
				// Both checks use exact equality, so a pressure of 759.9 mmHg or a set temperature
				// of 36.9 °C is reported as an error.
				if (ConfigurationService.Get<double>(ConfigurationSetting.AtmosphericPressure) != 760.0)
				{
					ErrorMessages.Add("The Atmospheric Pressure must be set to 760.0 mmHg.");

				}
				if (ServiceProxy.CurrentSetTemperature != 37.0)
				{
					ErrorMessages.Add("The Temperature must be set to 37.0°C");

				}
				RaisePropertyChanged(() => HasErrors);
				RaisePropertyChanged(() => HasWarnings);
				RaisePropertyChanged(() => IsAllSet);
			}
			catch (Exception exception)
			{
				ExceptionHelper.HandleException(exception);
			}
		}


		#region Widget Functionality

		/// <summary>
		/// Each read builds a new list in ID order. Lazy.Value creates a widget on first access and
		/// reuses it after that.
		/// </summary>
		public IEnumerable<IWidget> Widgets { get { return LazyWidgets.Select(lazy => lazy.Value).ToList(); } }

		[ImportMany(typeof(IWidget))]
		public IEnumerable<Lazy<IWidget, IExportOrderMap>> LazyWidgets
		{
			get { return _widgets.OrderBy(s => s.Metadata.ID).ToList(); }
			set { _widgets = value; }
		}

		private IEnumerable<Lazy<IWidget, IExportOrderMap>> _widgets;

		#endregion Widget Functionality

		private string _viewHeader;

		public string ViewHeader
		{
			get => _viewHeader;
			set { _viewHeader = value; }
		}

		private int GetViewIndex()
		{
			// The ribbon's views are searched by reference for the first active view. Its position
			// is returned, or -1 if it is not found.
			object activeView = RegionManager.Regions[Regions.Ribbon.ToString()].ActiveViews.ElementAt(0); 
			var allViews = RegionManager.Regions[Regions.Ribbon.ToString()].Views;
			var activeIndex = -1;
			for (var ii = 0; ii < allViews.Count(); ii++)
			{
				var v = allViews.ElementAt(ii);
				if (v == activeView)
				{
					activeIndex = ii;
					break;
				}
			}

			return activeIndex;
		}
	}
}
