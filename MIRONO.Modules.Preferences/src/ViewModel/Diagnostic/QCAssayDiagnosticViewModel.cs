/*
 * Backs the instrument QC entry on the diagnostics screen. It is exported as one diagnostic part
 * and exposes header, icon and instruction text for binding. It also offers commands to start a QC
 * assay, open a help link and show the password dialog. The instruction text and the assay launch
 * both read the instrument from the service proxy, which comes from the import or, failing that,
 * from the service locator. System status events re-notify the icon, enabled state and header, so
 * bindings follow state-machine changes without polling.
 */
using CommonServiceLocator;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Client.Domain;
using MIRONO.Presentation.Controls;

namespace MIRONO.Modules.Preferences.ViewModel.Diagnostic
{
	/// <summary>
	/// NonShared creation gives every importer its own instance, so each one builds its own
	/// commands and event subscription in the constructor.
	/// </summary>
	[Export(typeof(IXfeDiagnosticPart)), ExportOrderMap("1"), PartCreationPolicy(CreationPolicy.NonShared)]
	public class QCAssayDiagnosticViewModel : DiagnosticViewModelBase, IXfeDiagnosticPart
	{
		private bool _isSelectable;
		public bool IsSaved;
		/// <summary>
		/// Backing store for ServiceProxy; it stays null until the import sets it or the getter
		/// first resolves it.
		/// </summary>
		private IXFEServiceProxy _serviceProxy;
		private readonly RelayCommand enableInstrumentQCCommand;

		[Import]
		public IDataQCTestServiceProviderInterface DataQCTestServiceProvider { get; set; }
		private string _firstName = "";
		public string FirstName
		{
			get
			{
				return _firstName;
			}
			set
			{
				_firstName = value;
				// Notifies on every assignment, even when the value is unchanged, unlike
				// IsSelectable.
				RaisePropertyChanged(() => FirstName);
			}
		}
		private string _lastName = "";
		public string LastName
		{
			get
			{
				return _lastName;
			}
			set
			{
				_lastName = value;
				RaisePropertyChanged(() => LastName);
			}
		}
		public string Header
		{
			get { return "Instrument"; }
		}

		public string Header2
		{
			get { return "QC"; }
		}

		public void CheckPassword()
		{
			// Display Password Dialog
			DialogService.LaunchDialog<IEnterPasswordView>(new EnterPasswordViewModel(), null);
		}

		public bool HasSecondHeaderLine
		{
			get
			{
				return true;
			}
		}

		public string Icon
		{
			get
			{
				// While automation runs or the part is disabled, the grayed icon key is returned;
				// otherwise the normal one. For example, Enabled true with no automation running
				// gives the normal key.
				if (AutomationService.IsRunning || !Enabled)
					return "D_QC_Assay_Icon_48px";
	
				return "QC_Assay_Icon_48px";
			}
		}

		public string MessageLine1
		{
			get
			{
				// Twelve-unit and forty-eight-unit instruments get the first kit wording; any
				// other instrument type falls to the else branch.
				if (ServiceProxy.CurrentInstrumentType == InstrumentTypeID.TwelveUnit || ServiceProxy.CurrentInstrumentType == InstrumentTypeID.FortyEightUnit)
				{
					return "This assay requires Agilent Seahorse XF Pro QC Kit (PN 103780-100), Flux Pack Sensor Cartridge and Calibrant Solution (PN 103775-100).";
				}
				else
				{
					return "This assay requires Agilent Seahorse XF Flex QC Kit (PN 103780-100), Flux Pack Sensor Cartridge and Calibrant Solution (PN 103775-100).";
				}
			}
		}

		public string MessageLine2
		{
			get
			{
				if (ServiceProxy.CurrentInstrumentType == InstrumentTypeID.TwelveUnit || ServiceProxy.CurrentInstrumentType == InstrumentTypeID.FortyEightUnit)
				{
					return "Follow Agilent Seahorse XF Pro QC Kit user guide for 12 to 24 hour cartridge hydration and QC Assay procedure: ";
				
				}
				else
				{
					return "Follow Agilent Seahorse XF Flex QC Kit user guide for 12 to 24 hour cartridge hydration and QC Assay procedure: ";
				}
			}
		}

		public string MessageLine3
		{
			get
			{
				if (ServiceProxy.CurrentInstrumentType != InstrumentTypeID.TwelveUnit)
				{
					var instrumentType = ServiceProxy.CurrentInstrumentType;
				}
				// The returned text is the same for every instrument type.
				return "Remove and Replace the 200 uL of calibrant in the utility plate with warm calibrant within an hour of running the QC Kit Assay.";
			}
		}
		public QCAssayDiagnosticViewModel()
		{
			StartQCAssayCommand = new RelayCommand(ExecuteStartQCAssayCommand, CanStartQCAssayCommand);
			RequestNavigationCommand = new RelayCommand(ExecuteRequestNavigation, CanRequestNavigation);
			enableInstrumentQCCommand = new RelayCommand(EnableInstrumentQC, CanShowEnableInstrumentQC);
			EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(OnSystemStatusChanged);
			RaisePropertyChanged(() => MessageLine1);
		}
		public string NavigationText
		{
			get { return "Agilent QC Assay procedure"; }
		}
		public override void OnImportsSatisfied()
		{
			base.OnImportsSatisfied();
		}

		public override void Dispose()
		{
			try
			{
			 base.Dispose();
			}
			catch (System.Exception)
			{
			}
		}

		public bool IsSelectable
		{
			get
			{
				return this._isSelectable;
			}
			set
			{
				if (this._isSelectable != value)
				{
					this._isSelectable = value;
					this.RaisePropertyChanged(() => this.IsSelectable);
				}
			}
		}

		[Import]
		private IAppAndInstrumentLocator AppAndInstrumentLocator { get; set; }
		
		[Import]
		protected IXFEServiceProxy ServiceProxy
		{
			// Falls back to the service locator when no import has set the proxy, then caches the
			// result so later reads reuse it.
			get { return _serviceProxy ?? (_serviceProxy = ServiceLocator.Current.GetInstance<IXFEServiceProxy>()); }
			set { _serviceProxy = value; }
		}

		public RelayCommand EnableInstrumentQCCommand
		{
			get
			{
				return enableInstrumentQCCommand;
			}
		}

		private bool CanShowEnableInstrumentQC(object arg)
		{
			return true;
		}

		private void EnableInstrumentQC(object arg)
		{
			// Display Enter Password form.
			DialogService.LaunchDialog<IEnterPasswordView>(new EnterPasswordViewModel(), null);
		}
		public RelayCommand RequestNavigationCommand { get; private set; }
		public bool CanRequestNavigation(object arg)
		{
			bool ok = false;
			try
			{
				// Navigation is allowed only when a security service is present and grants
				// help-menu access; a thrown exception is reported and leaves the result false.
				if (SecurityService != null && SecurityService.CanDo(Permission.AccessToHelpMenu))
					ok = true;
			}
			catch (System.Exception e)
			{
				ExceptionHelper.HandleException(e);
			}
			return ok;
		}
		public void ExecuteRequestNavigation(object arg)
		{
			try
			{
				TraceHelper.WriteInfo("ExecuteRequestNavigation;");
				// The command parameter must be a string. It is handed to Process.Start, and a
				// cast or start failure is reported through ExceptionHelper instead of
				// propagating.
				System.Diagnostics.Process.Start((string)arg);
			}
			catch (System.Exception e)
			{
				ExceptionHelper.HandleException(e);
			}
		}

		public RelayCommand StartQCAssayCommand { get; private set; }
		protected virtual void ExecuteStartQCAssayCommand(object arg)
		{
			// CurrentInstrument must be set before this runs, since its Id is read without a null
			// check.
			IInstrumentType instrument = ServiceProxy.CurrentInstrument;
			System.Guid kit = new System.Guid("{5a7d6b13-d1dd-41e3-bdad-3a638b01d74e}");
			// Parameters for the design view: a create operation with a fixed kit id, the current
			// device id, no assay template and template id -1.
			Dictionary<string, string> properties = new Dictionary<string, string>()
			{
				{"operation", ViewOperation.Create.ToString()},
				{"kit", kit.ToString()},
				{"device", instrument.Id.ToString()},
				{"assayTemplate", null},
				{"templateId", "-1"}
			};

			AddView(MIRONO.Presentation.Controls.Regions.Content, typeof(IQCAssayDesignFrameView), properties);
		}
		protected virtual bool CanStartQCAssayCommand(object arg)
		{
			// The start command is enabled only while the base reports a connection.
			return IsConnected;
		}
		private void OnSystemStatusChanged(SystemStatusChange systemStatusChange)
		{
			// Only state-machine changes trigger re-notification; other status types are ignored.
			if (systemStatusChange.Status == SystemStatusChangeEventType.StateMachineChanged)
			{
				RaisePropertyChanged(() => Icon);
				RaisePropertyChanged(() => Enabled);
				RaisePropertyChanged(() => Header);
			}
		}

		public override bool HasHelp
		{
			get
			{
				return true;
			}
		}

		private void OnAssayCompleted(string fileName)
		{
		}

		protected override void InitializeEvents()
		{
			// Completion events are delivered on a background thread, not the UI thread.
			EventAggregator.GetEvent<AssayExecutionCompletedEvent>().Subscribe(OnAssayCompleted, Microsoft.Practices.Prism.Events.ThreadOption.BackgroundThread);
		}

		#region IXfeDiagnosticPart Members

		/// <summary>
		/// The explicit interface members below forward to base class state, so the interface and
		/// the view model share one value.
		/// </summary>
		bool IXfeDiagnosticPart.Enabled { get { return Enabled; } set { Enabled = value; } }

		bool IXfeDiagnosticPart.AreTestsRunning
		{
			get { return AreTestsRunning; }
		}

		bool IXfeDiagnosticPart.QCEnabled
		{
			get
			{
				return base.QCEnabled;
			}
			set
			{
				base.QCEnabled = value;
			}
		}

		#endregion
	}
}
