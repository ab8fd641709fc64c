/*
 * Backs the tray temperature widget: it loads the target temperature, drift band, limits and
 * heater state from the configuration service, exposes them for editing, and writes the edited
 * values back on save. MEF creates the instance and calls OnImportsSatisfied, which builds the
 * commands before loading properties, because every editable setter calls UpdateCommands and so
 * needs SaveCommand and CancelCommand to exist. Temperature, heater, connection, assay and test
 * events arrive through the event aggregator and update CurrentTemp, HeaterOn, Enabled and
 * IsProtocolRunning. A dirty flag set by the editable setters gates saving and decides whether
 * Cancel or closing the view prompts the user.
 */
using System;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Linq.Expressions;

using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;

using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;

using IWidget = MIRONO.Infrastructure.Interfaces.IWidget;
using TrayTemperatureWidget = MIRONO.Widgets.TemperatureWidget.Properties.Resources;

namespace MIRONO.Widgets.TemperatureWidget.ViewModel
{
    [Export(typeof(IWidget))]
    [ExportOrderMap("1")]
    public class TemperatureWidgetViewModel : WidgetViewModelBase<ITemperaturePopupWindow>, IPartImportsSatisfiedNotification
    {
        #region Private Fields

        // ReSharper disable once InconsistentNaming
        private bool _heaterOn = true;
        /// <summary>
        /// Set once the configuration values are loaded; InitializeProperties does nothing while it
        /// is true, so ReloadProperties and CancelChanges clear it first to force a fresh read.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// True after any edit of target, drift, drift switch or heater state; cleared by a load or
        /// a written save, and read by CanSave, ExecuteCancel and ExecuteOnViewClosing.
        /// </summary>
        private bool _isDirty;
        /// <summary>
        /// Cleared in Initialize and set by the first SystemStatusChange event of any status;
        /// SaveChanges writes nothing until then.
        /// </summary>
        private bool _connected;
        private double _currentTemp;
        private double _trayTargetTemperature;
        private double _trayTargetTemperatureMin;
        private double _trayTargetTemperatureMax;
        private double _trayTargetTemperatureDrift;
        private double _trayTargetTemperatureDriftMin;
        private double _trayTargetTemperatureDriftMax;
        private bool _trayTargetTemperatureDriftOn;
        private bool _isConnected;
        private bool _isTempOutOfRange;

        [Import]
        private ITestServiceProvider _testServiceProvider;

        /// <summary>
        /// Backing field for AutomationService, filled by the import or lazily from the service
        /// locator.
        /// </summary>
        private IXfeAutomationService _automationService;

        #endregion //Private Fields

        #region Constructors
        public TemperatureWidgetViewModel()
        {
        }

        #endregion

        #region Properties
        public double CurrentTemp
        {
            get { return _currentTemp; }
            set
            {
                // A stored value of exactly 0, which includes the state before the first reading,
                // reloads the configuration first, so the range check below uses stored target and
                // drift; when the configuration service is present, that reload also replaces
                // unsaved edits.
                if (_currentTemp == 0)
                {
                    ReloadProperties();
                }

                // Rounded to one decimal, so a reading of 36.47 is stored and shown as 36.5.
                _currentTemp = Math.Round(value, 1);
                RaisePropertyChanged(() => CurrentTemp);
                // Example: target 37.0 and drift 0.5 give the band 36.5 to 37.5 inclusive; 36.4
                // sets IsTempOutOfRange, 36.5 does not.
                IsTempOutOfRange = IsTemperatureNotInRange();
                UpdateCommands();
            }
        }

        public double TrayTargetTemperature
        {
            get { return _trayTargetTemperature; }
            set
            {
                _trayTargetTemperature = value;
                _isDirty = true;
                RaisePropertyChanged(() => TrayTargetTemperature);
                // The delay text is raised with the target so bound text refreshes on every target
                // edit.
                RaisePropertyChanged(() => CalibrationDelayText);
                UpdateCommands();
            }
        }

        [Import]
        private IAppAndInstrumentLocator AppAndInstrumentLocator { get; set; }

        public string CalibrationDelayText
        {
            get
            {
                // Resolved on every read, from the pre-calibration steps of the instrument the
                // proxy currently points at.
                IXFEServiceProxy proxy = ServiceLocator.Current.GetInstance<IXFEServiceProxy>();
                IXFECalibrationPreSteps steps = AppAndInstrumentLocator.GetInstrument(proxy.CurrentInstrument.Id).PreCalibrationSteps;
                // The two waits are summed and divided by 60; a sum of 120 gives 2 and "2
                // minutes", and only a result of exactly 1 takes the singular.
                var minutes = (steps.WaitAfterLoading + steps.WaitAfterLoadingTempAdjustment) / 60;
                var delayMessage = "minutes";
                if (minutes == 1)
                {
                    delayMessage = "minute";
                }
                return String.Format("Calibration will be delayed {0} {1} when the Target Temperature is not 37.0 C.", minutes, delayMessage);
            }
        }

        public double TrayTargetTemperatureMin
        {
            get { return _trayTargetTemperatureMin; }
            set
            {
                _trayTargetTemperatureMin = value;
                RaisePropertyChanged(() => TrayTargetTemperatureMin);
            }
        }

        public double TrayTargetTemperatureMax
        {
            get { return _trayTargetTemperatureMax; }
            set
            {
                _trayTargetTemperatureMax = value;
                RaisePropertyChanged(() => TrayTargetTemperatureMax);
            }
        }

        public double TrayTargetTemperatureDrift
        {
            get { return _trayTargetTemperatureDrift; }
            set
            {
                _trayTargetTemperatureDrift = value; 
                _isDirty = true;
                RaisePropertyChanged(() => TrayTargetTemperatureDrift);
                UpdateCommands();
            }
        }

        public double TrayTargetTemperatureDriftMin
        {
            get { return _trayTargetTemperatureDriftMin; }
            set
            {
                _trayTargetTemperatureDriftMin = value;
                RaisePropertyChanged(() => TrayTargetTemperatureDriftMin);
            }
        }

        public double TrayTargetTemperatureDriftMax
        {
            get { return _trayTargetTemperatureDriftMax; }
            set
            {
                _trayTargetTemperatureDriftMax = value;
                RaisePropertyChanged(() => TrayTargetTemperatureDriftMax);
            }
        }

        public bool TrayTargetTemperatureDriftOn
        {
            get { return _trayTargetTemperatureDriftOn; }
            set
            {
                _trayTargetTemperatureDriftOn = value;
                _isDirty = true;
                RaisePropertyChanged(() => TrayTargetTemperatureDriftOn);
                UpdateCommands();
            }
        }

        public bool IsConnected
        {
            get { return ServiceProxy.IsConnectedToInstrument; }
        }

        public bool HeaterOn
        {
            get { return _heaterOn; }
            set
            {
                _heaterOn = value;
                _isDirty = true;
                RaisePropertyChanged(() => HeaterOn);
                UpdateCommands();
            }
        }

        public bool IsTempOutOfRange
        {
            get { return _isTempOutOfRange; }
            private set
            {
                _isTempOutOfRange = value;
                RaisePropertyChanged(() => IsTempOutOfRange);
            }
        }

        public bool IsTargetTempNot37
        {
            // Reads the saved configuration value, not the edited TrayTargetTemperature, so
            // unsaved edits don't change it; any value other than exactly 37, such as 37.1, gives
            // true.
            get { return Math.Abs((ServiceLocator.Current.GetInstance<IConfigurationService>().Get<double>(ConfigurationSetting.TrayTargetTemperature) - 37)) > 0; }
        }

        public bool IsProtocolRunning
        {
            get { return ServiceProxy != null && ServiceProxy.IsProtocolRunning; }
        }

        public override string Name
        {
            // Starts as the resource text in _name and becomes "Heater On" or "Heater Off" once
            // SetHeaterText runs.
            get { return _name; }
        }
        #endregion

        #region Temperature Header
        public RelayCommand SaveCommand { get; private set; }
        public bool CanSave(object arg)
        {
            // Available only after an edit; loading and writing the settings clear the flag.
            return _isDirty;
        }

        public void ExecuteSave(object arg)
        {
            SaveChanges();
            // The dialog is closed whether SaveChanges wrote the settings or reverted them.
            ExecuteCloseWidgetDialog(null);
        }

        public RelayCommand CancelCommand { get; private set; }
        public bool CanCancel(object arg)
        {
            return true;
        }

        public void ExecuteCancel(object arg)
        {
            // With nothing edited the dialog closes at once, without a prompt.
            if (_isDirty == false)
            {
                ExecuteCloseWidgetDialog(null);
                return;
            }

            // Answering No leaves the dialog open with the edits kept and still dirty.
            if (DialogService.Question("Cancel Changes", "Are you sure you want to discard the changes?", "Yes", "No"))
            {
                CancelChanges();
                ExecuteCloseWidgetDialog(null);
            }
        }

        public RelayCommand ResetAlarmCommand { get; private set; }
        public bool CanResetAlarm(object arg)
        {
            // Requires a proxy, a live instrument connection and an active out-of-range alarm.
            return ServiceProxy != null && ServiceProxy.IsConnectedToInstrument && ServiceProxy.TempOORAlarmStatus;
        }

        public void ExecuteResetAlarm(object arg)
        {
            try
            {
                // The alarm flag is read again here, so the reset is only sent while the proxy
                // still reports an alarm.
                if (ServiceProxy.TempOORAlarmStatus)
                {
                    ServiceProxy.ResetTempOORAlarm();
                }

                UpdateCommands();
            }
            catch (Exception e)
            {
                // Failures from the proxy go to ExceptionHelper instead of escaping the command.
                ExceptionHelper.HandleException(e);
            }
        }

        public RelayCommand OnViewClosingCommand { get; private set; }

        public bool CanOnViewClosing(object arg)
        {
            return true;
        }

        public virtual void ExecuteOnViewClosing(object arg)
        {
            try
            {
                if (_isDirty == false)
                {
                    return;
                }

                // Answering No skips the save but leaves the edited values and the dirty flag in
                // place until the next load.
                if (DialogService.Question("Save Changes", "Do you want to save the changes?", "Yes", "No"))
                {
                    SaveChanges();
                }
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        #endregion

        #region Methods

        private void Initialize()
        {
            // Commands must exist before properties load, because each property setter ends in
            // UpdateCommands, which calls OnCanExecuteChanged on SaveCommand and CancelCommand.
            InitializeCommands();
            InitializeEvents();
            InitializeProperties();
            // Saving stays blocked until a SystemStatusChange event arrives.
            _connected = false;
        }

        private void InitializeCommands()
        {
            SaveCommand = new RelayCommand(ExecuteSave, CanSave);
            CancelCommand = new RelayCommand(ExecuteCancel, CanCancel);
            ResetAlarmCommand = new RelayCommand(ExecuteResetAlarm, CanResetAlarm);
            OnViewClosingCommand = new RelayCommand(ExecuteOnViewClosing, CanOnViewClosing);
        }

        private void InitializeEvents()
        {
            // Only this subscription is guarded against the aggregator returning no event.
            TemperatureChangeEvent_BG cbEvent = EventAggregator.GetEvent<TemperatureChangeEvent_BG>();
            if (cbEvent != null)
            {
                cbEvent.Subscribe(d =>
                {
                    // Having to call this when old temperature is 0 because applicaion is launching and the instrument hasn't started
                    CurrentTemp = d;
                });
            }

            EventAggregator.GetEvent<SystemStatusChangeEvent>()
                .Subscribe(OnConnected);

            EventAggregator.GetEvent<AssayStateChangeEvent>()
                .Subscribe(OnAssayStateChanged);

            EventAggregator.GetEvent<HeaterStatusChangeEvent_BG>()
                .Subscribe(OnHeaterStatusChange);

            // Test status is handled on the UI thread; the other subscriptions use the
            // aggregator's default thread option.
            EventAggregator.GetEvent<TestStatusChangedEventBackground>()
                  .Subscribe(OnTestStatusChange, ThreadOption.UIThread);
        }

        private void OnHeaterStatusChange(bool newStatus)
        {
            try
            {
                // The setter marks the widget dirty, then the label is refreshed to match the new
                // state.
                HeaterOn = newStatus;
                SetHeaterText();
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        private void OnConnected(SystemStatusChange systemStatusChange)
        {
            try
            {
                // Only a Connected status refreshes Enabled, but any status sets _connected.
                if (systemStatusChange.Status == SystemStatusChangeEventType.Connected)
                {
                    RaisePropertyChanged(()=> Enabled);
                }

                _connected = true;
                UpdateCommands();
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        private void OnAssayStateChanged(AssayStateChangeEventArgs assayState)
        {
            // The event data is not read; bindings query IsProtocolRunning from the proxy again.
            RaisePropertyChanged(() => IsProtocolRunning);
        }

        private bool IsTemperatureNotInRange()
        {
            // The drift band is applied whether TrayTargetTemperatureDriftOn is set or not.
            return _currentTemp < TrayTargetTemperature - TrayTargetTemperatureDrift || _currentTemp > TrayTargetTemperature + TrayTargetTemperatureDrift;
        }

        public void InitializeProperties()
        {
            // Does nothing without a configuration service or once loaded; a later CurrentTemp
            // update while the stored value is 0 retries through ReloadProperties.
            if (ConfigurationService != null && !_initialized)
            {
                TrayTargetTemperature = ConfigurationService.Get<double>(ConfigurationSetting.TrayTargetTemperature);
                TrayTargetTemperatureMin = ConfigurationService.Get<double>(ConfigurationSetting.TrayTargetTemperatureMin);
                TrayTargetTemperatureMax = ConfigurationService.Get<double>(ConfigurationSetting.TrayTargetTemperatureMax);
                TrayTargetTemperatureDrift = ConfigurationService.Get<double>(ConfigurationSetting.TrayTargetTemperatureDrift);
                TrayTargetTemperatureDriftMin = ConfigurationService.Get<double>(ConfigurationSetting.TrayTargetTemperatureDriftMin);
                TrayTargetTemperatureDriftMax = ConfigurationService.Get<double>(ConfigurationSetting.TrayTargetTemperatureDriftMax);
                TrayTargetTemperatureDriftOn = ConfigurationService.Get<bool>(ConfigurationSetting.TrayTargetTemperatureDriftOn);
                HeaterOn = ConfigurationService.Get<bool>(ConfigurationSetting.HeaterOn);
                // The setters above marked the widget dirty; the flag is cleared after them
                // because these are stored values, not edits.
                _initialized = true;
                _isDirty = false;
                UpdateCommands();
                SetHeaterText();
            }
        }

        /// <summary>
        /// Clears the loaded flag so InitializeProperties reads all values again and resets the
        /// dirty state.
        /// </summary>
        public void ReloadProperties()
        {
            _initialized = false;
            InitializeProperties();
        }

        private void SaveChanges()
        {
            // Without a configuration service or before any status change, edits are not written:
            // they are reverted and the dialog is closed.
            if (ConfigurationService != null && _connected)
			{
            	// Invariant culture keeps a dot as decimal separator whatever the user locale;
            	// drift is written with one decimal, so 0.56 becomes "0.6", while the target is
            	// written in full.
            	string tempDrift = TrayTargetTemperatureDrift.ToString("F1", CultureInfo.InvariantCulture);
				ConfigurationService.Set(ConfigurationSetting.TrayTargetTemperature, TrayTargetTemperature.ToString(CultureInfo.InvariantCulture), "");
				ConfigurationService.Set(ConfigurationSetting.TrayTargetTemperatureDrift, tempDrift, "");
				ConfigurationService.Set(ConfigurationSetting.TrayTargetTemperatureDriftOn, TrayTargetTemperatureDriftOn.ToString(CultureInfo.InvariantCulture), "");
				// Only these four settings are written; the min and max limits are only read in
				// this class.
				ConfigurationService.Set(ConfigurationSetting.HeaterOn, HeaterOn.ToString(CultureInfo.InvariantCulture), "");
				_isDirty = false;
				UpdateCommands();

				// Other listeners learn of the change through this event, which carries the save
				// time.
				EventAggregator.GetEvent<TrayTemperatureSettingsChangeEvent>().Publish(DateTime.Now);
				SetHeaterText();
			}
			else
			{
				CancelChanges();
				ExecuteCloseWidgetDialog(null);
			}
		}

        private void CancelChanges()
        {
            _initialized = false;
            // Reverts by re-reading stored values, which also clears the dirty flag.
            InitializeProperties();
        }

        private void SetHeaterText()
        {
            _name = HeaterOn ? "Heater On" : "Heater Off";
            RaisePropertyChanged(() => Name);
        }
        #endregion

        #region WidgetViewModelBase Implementation

        public override void Dispose()
        {
            try
            {
                // Errors from the base disposal are handed to ExceptionHelper rather than thrown.
                base.Dispose();
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        protected override void UpdateCommands()
        {
            // Save and Cancel are refreshed after the base class's own command updates.
            base.UpdateCommands();

            SaveCommand.OnCanExecuteChanged();
            CancelCommand.OnCanExecuteChanged();
        }
        #endregion

        #region IPartImportsSatisfiedNotification Implementation

        public void OnImportsSatisfied()
        {
            // Called by MEF after this part's imports are set, so initialization can use them.
            Initialize();
        }

        #endregion //IPartImportsSatisfiedNotification Implementation

        #region Automation Implementation

        [Import]
        protected IXfeAutomationService AutomationService
        {
            // Falls back to the service locator when the import has supplied nothing, and caches
            // the result.
            get { return _automationService ?? (_automationService = ServiceLocator.Current.GetInstance<IXfeAutomationService>()); }
            set { _automationService = value; }
        }

        /// <summary>
        /// Shown as Name until the first SetHeaterText call replaces it with the heater label.
        /// </summary>
        private string _name = TrayTemperatureWidget.TemperatureWidgetViewModel_Name_Tray_Temp_;

        public override bool Enabled
        {
            get
            {
                // The widget is disabled while tests run or automation is running; either check
                // alone is enough.
                if (_testServiceProvider != null && _testServiceProvider.RunningTests)
                {
                    return false;
                }

                if (AutomationService.IsRunning)
                {
                    return false;
                }

                return true;
            }
        }

        private void OnTestStatusChange(TestStatusChange testStatusChange)
        {
            // Only completion or abort re-raises Enabled, so bindings read it again when a test
            // run ends.
            if (testStatusChange.Status == TestStatusChangeEventType.TestComplete ||
                testStatusChange.Status == TestStatusChangeEventType.TestAborted)
            {
                RaisePropertyChanged(() => Enabled);
            }
        }

    #endregion
    }
}
