/*
 * Dialog view model for the tray temperature alarm. When MEF has filled its imports, it reads the
 * current tray temperature, the target temperature, the drift tolerance with its limits, and the
 * drift on/off switch. The user can step the tolerance in 0.1 increments and flip the switch. Save
 * writes both settings back, publishes a settings-changed event, resets an active out-of-range
 * alarm and closes the dialog. The switch is loaded separately: Initialize publishes
 * InitToggleEvent, and OnUpdateToggle handles it on a background thread. A private dirty flag,
 * shared by the setters, the load path and CanSave, decides whether Save is enabled.
 */
using System;
using System.ComponentModel.Composition;
using System.Globalization;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;
namespace MIRONO.Widgets.StatusWidget.ViewModel
{
    /// <summary>
    /// Prism event carrying the stored drift on/off value; Initialize publishes it and
    /// OnUpdateToggle receives it on a background thread.
    /// </summary>
    public class InitToggleEvent : CompositePresentationEvent<bool>
    { }
    [Export(typeof(TrayTemperatureAlarmStatusViewModel)), PartCreationPolicy(CreationPolicy.NonShared)]
    public class TrayTemperatureAlarmStatusViewModel : WidgetViewModelBase<ITrayTemperatureAlarmStatusWindow>, IPartImportsSatisfiedNotification
    {
        private double _temperatureDrift;
        private double _trayTargetTemperatureDriftMin;
        private double _trayTargetTemperatureDriftMax;
        private double _targetTemperature;
        private bool _trayTargetTemperatureDriftOn;
        /// <summary>
        /// Set by the drift and switch setters and cleared after loading; CanSave returns it, so
        /// Save is enabled only after a change.
        /// </summary>
        private bool _isDirty;
        /// <summary>
        /// Overwritten in Initialize whenever ConfigurationService is present.
        /// </summary>
        private string _currentTemperature = "36.5°C";                //For design purposes only!
        public override string Name
        {
            get { return String.Empty; }
        }

        public string CurrentTemperature
        {
            get { return _currentTemperature; }
            set
            {
                _currentTemperature = value;
                RaisePropertyChanged(() => CurrentTemperature);
                // UpdateCommands dereferences all five commands, so this setter must not run
                // before Initialize has created them.
                UpdateCommands();
            }
        }

        public double TemperatureDrift
        {
            get { return _temperatureDrift; }
            set
            {
                _temperatureDrift = value;
                RaisePropertyChanged(() => TemperatureDrift);
                // TemperatureTolerance is computed from the drift, so its binding must be
                // refreshed too.
                RaisePropertyChanged(() => TemperatureTolerance);
                
                // This also fires during Initialize's load, which is why Initialize clears the
                // flag afterwards.
                _isDirty = true;
                UpdateCommands();    //Update commands is very important. WPF button for plus and minus depend upon this to be called, else command wont get updated.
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

        public double TargetTemperature
        {
            get { return _targetTemperature; }
            // Only Initialize assigns this, from the stored configuration.
            private set
            {
                _targetTemperature = value;
                RaisePropertyChanged(() => TargetTemperature);
            }
        }

        public bool TrayTargetTemperatureDriftOn
        {
            get { return _trayTargetTemperatureDriftOn; }
            set
            {
                // Marking dirty here also happens on the background read-back, so OnUpdateToggle
                // clears the flag after assigning.
                _isDirty = true;
                _trayTargetTemperatureDriftOn = value;
                // A flip the user makes re-enables Save. OnUpdateToggle's read-back runs on a
                // background thread, where a button's CanExecuteChanged handler must not run.
                if (System.Windows.Application.Current.Dispatcher.CheckAccess())
                    SaveCommand.OnCanExecuteChanged();
                RaisePropertyChanged(() => TrayTargetTemperatureDriftOn);
                RaisePropertyChanged(() => TrayTargetTemperatureDriftOnLabel);
            }
        }

        public string TrayTargetTemperatureDriftOnLabel
        {
            get
            {
                if(false == TrayTargetTemperatureDriftOn)
                {
                    return "Off";
                }
                else
                {
                    return "On";
                }
            }
        }

        public string TemperatureTolerance
        {
            get
            {
                // Uses the current culture: 0.5 shows as "0.5 °C" where the decimal mark is a dot,
                // "0,5 °C" where it is a comma.
                return TemperatureDrift.ToString("F1")+" °C";
            }
        }

        [Import]
        public IConfigurationService ConfigurationService { get; set; }

        #region Reset alarm command

        public RelayCommand ResetAlarmCommand { get; private set; }

        public bool CanResetAlarm(object arg)
        {
            // The Reset button is enabled only while the out-of-range alarm is active.
            return ServiceProxy.TempOORAlarmStatus;
        }

        public void ExecuteResetAlarm(object arg)
        {
            if (ServiceProxy.TempOORAlarmStatus)
            {
                ServiceProxy.ResetTempOORAlarm();
            }
            // Re-queries the commands so the Reset button disables once the alarm is cleared.
            UpdateCommands();
            ExecuteCloseWidgetDialog(null);
        }
        #endregion

        #region Save command
        public RelayCommand SaveCommand { get; private set; }

        /// <summary>
        /// Property indicating whether the save command can execute or not
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        private bool CanSave(object arg)
        {
            return _isDirty;
        }

        /// <summary>
        /// This method executes when save command is invoked
        /// </summary>
        /// <param name="arg"></param>
        public void ExecuteSaveCommand(object arg)
        {
            if (ConfigurationService != null)
            {
                // Invariant culture keeps the stored text culture-independent, e.g. 1.5 is always
                // written as "1.5", never "1,5".
                var temperatureDrift = TemperatureDrift.ToString("F1", CultureInfo.InvariantCulture);
                ConfigurationService.Set(ConfigurationSetting.TrayTargetTemperatureDrift, temperatureDrift, "");
                // Stored as "True" or "False".
                ConfigurationService.Set(ConfigurationSetting.TrayTargetTemperatureDriftOn, TrayTargetTemperatureDriftOn.ToString(CultureInfo.InvariantCulture), "");
                //Publish the event that tolerance changed
                EventAggregator.GetEvent<TrayTemperatureSettingsChangeEvent>().Publish(System.DateTime.Now);
            }
            // Runs even without a configuration service, so Save always clears an active alarm
            // before closing.
            if (ServiceProxy.TempOORAlarmStatus)
            {
                ServiceProxy.ResetTempOORAlarm();
            }
            ExecuteCloseWidgetDialog(null);
        }
        #endregion

        #region Temp Tolerance Plus command

        public RelayCommand TolerancePlus { get; private set; }

        /// <summary>
        /// Incrementing the temperature tolerance value
        /// </summary>
        /// <param name="arg"></param>
        protected virtual void ExecuteTolerancePlus(object arg)
        {
            // Stepping in decimal avoids binary drift: 0.2 + 0.1 in double gives
            // 0.30000000000000004, while in decimal it is exactly 0.3. The setter then marks the
            // dialog dirty and re-queries the buttons.
            TemperatureDrift = (double)((decimal)TemperatureDrift + 0.1m); 
        }

        /// <summary>
        /// Permission for incrementing the temperature tolerance
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        private bool CanTolerancePlus(object arg)
        {
            //Condition to disable the + button when tolerance reaches maximum value
            if (TemperatureDrift < TrayTargetTemperatureDriftMax)
            {
                // Strict comparison: from 1.9 with a maximum of 2.0, one step reaches 2.0 and the
                // plus button then disables.
                return true;                
            }
            else
            {
                return false;
            }            
        }
        #endregion

        #region Temp Tolerance Minus command

        public RelayCommand ToleranceMinus { get; private set; }

        /// <summary>
        /// Decrementing the temperature tolerance value
        /// </summary>
        /// <param name="arg"></param>
        protected virtual void ExecuteToleranceMinus(object arg)
        {
            // Decimal arithmetic for the same reason as the plus step, e.g. 0.3 - 0.1 comes out as
            // exactly 0.2.
            TemperatureDrift = (double)((decimal)TemperatureDrift - 0.1m);
        }

        /// <summary>
        /// Permission for Decremeting the temperatue tolerance
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        private bool CanToleranceMinus(object arg)
        {
            //Condition to disable the - button when tolerance reaches minimum value
            if (TemperatureDrift > TrayTargetTemperatureDriftMin)
            {
                // From 0.1 with a minimum of 0.0, one step reaches 0.0 and the minus button then
                // disables.
                return true;
            }
            else
            {
                return false;
            }

        }
        #endregion

        public RelayCommand CloseCommand { get; private set; }

        protected virtual void ExecuteCloseCommand(object arg)
        {
            // Closes without writing any setting or touching the alarm.
            ExecuteCloseWidgetDialog(null);
        }

        private bool CanCloseCommand(object arg)
        {
            // Close is always enabled.
            return true;
        }

        private void Initialize()
        {
            //Subscription for invoking toggle
            EventAggregator.GetEvent<InitToggleEvent>().Subscribe(OnUpdateToggle, ThreadOption.BackgroundThread);

            // All commands are created before any property is assigned, because the property
            // setters call UpdateCommands.
            ResetAlarmCommand = new RelayCommand(ExecuteResetAlarm, CanResetAlarm);
            ToleranceMinus = new RelayCommand(ExecuteToleranceMinus, CanToleranceMinus);
            TolerancePlus = new RelayCommand(ExecuteTolerancePlus, CanTolerancePlus);
            SaveCommand = new RelayCommand(ExecuteSaveCommand, CanSave);

            CloseCommand = new RelayCommand(ExecuteCloseCommand, CanCloseCommand);

            //Assining Drift value after updating UI. [Skipping invariantculture for this decimal based property]
            if (ConfigurationService != null)
            {                
                // Formatted with the current culture, e.g. 36.54 becomes "36.5°C".
                CurrentTemperature = ServiceProxy.CurrentTrayTemperature.ToString("F1") + "°C";
                TargetTemperature = ConfigurationService.Get<double>(ConfigurationSetting.TrayTargetTemperature);
                // Assigning through the setter marks the dialog dirty; the flag is reset below.
                TemperatureDrift = ConfigurationService.Get<double>(ConfigurationSetting.TrayTargetTemperatureDrift);
                TrayTargetTemperatureDriftMin = ConfigurationService.Get<double>(ConfigurationSetting.TrayTargetTemperatureDriftMin);
                TrayTargetTemperatureDriftMax = ConfigurationService.Get<double>(ConfigurationSetting.TrayTargetTemperatureDriftMax);
                /*Reading and initializing approval */
                var status = ConfigurationService.Get<bool>(ConfigurationSetting.TrayTargetTemperatureDriftOn);
                // The switch is not assigned here; OnUpdateToggle ignores this payload and reads
                // the setting again after its delay.
                EventAggregator.GetEvent<InitToggleEvent>().Publish(status);
            }
            // Clearing the flag and re-querying Save makes the dialog open with Save disabled.
            _isDirty = false;
            SaveCommand.OnCanExecuteChanged();
        }

        public void Init()
        {
            // Reads the switch on the caller's thread; unlike OnUpdateToggle, it leaves the dirty
            // flag set afterwards.
            TrayTargetTemperatureDriftOn = ConfigurationService.Get<bool>(ConfigurationSetting.TrayTargetTemperatureDriftOn);
        }

        protected void OnUpdateToggle(bool obj)
        {
            // Runs on a background thread, so this half-second wait does not block the UI before
            // the switch is assigned.
            System.Threading.Thread.Sleep(500);
            TrayTargetTemperatureDriftOn = ConfigurationService.Get<bool>(ConfigurationSetting.TrayTargetTemperatureDriftOn);
            // The setter has just set the flag, and off the UI thread it does not re-query Save;
            // clearing it restores the clean state.
            _isDirty = false;
        }
        /// <summary>
        /// Re-evaluates CanExecute for every command this view model owns, after the base class's
        /// own commands.
        /// </summary>
        protected override void UpdateCommands()
        {
            base.UpdateCommands();
            ResetAlarmCommand.OnCanExecuteChanged();
            ToleranceMinus.OnCanExecuteChanged();
            TolerancePlus.OnCanExecuteChanged();
            SaveCommand.OnCanExecuteChanged();
            CloseCommand.OnCanExecuteChanged();
        }

        public void OnImportsSatisfied()
        {
            // Initialize runs here rather than in the constructor because ConfigurationService is
            // only assigned once MEF has satisfied the imports.
            Initialize();
        }
    }
}
