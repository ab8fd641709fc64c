/*
 * Backs a status widget: it subscribes through the Prism event aggregator to temperature,
 * system-status, protocol-step, client-attention, automation-state and LED-color events, and turns
 * them into bound properties plus a timestamped StatusMessages log. _deviceStatus keeps the last
 * device status so that handlers can restore Status after a temporary Error, Pause or barcode
 * state. A client-attention request becomes a modal message box, a dedicated dialog shown over
 * StatusWidgetElement, the closing of an open dialog, or a plain status change, and closed dialogs
 * are written to the audit trail. While automation runs, non-blocking requests are dropped and
 * blocking ones switch automation off first.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Events.AutomationService;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Update;
using MIRONO.Presentation.Controls;
using Xfe.View.Base.Controls.Notification;
using Xfe.View.Base.ViewModel;
using Xfe.View.Base.ViewModel.Notification;

namespace MIRONO.Widgets.StatusWidget.ViewModel
{
    /// <summary>
    /// Exported to MEF under both the IWidget and the IStatusWidget contract, so an import of
    /// either contract can find this class. The order-map attribute attaches the value "2" as
    /// metadata for whatever code reads it.
    /// </summary>
    [Export(typeof(IWidget))]
    [Export(typeof(IStatusWidget))]
    [ExportOrderMapAttribute("2")]
    public class StatusWidgetViewModel : WidgetViewModelBase<IStatusPopupWindow>, IStatusWidget
    {
        #region Fields

        /// <summary>
        /// Last status received from a SystemStatusChangeEvent. Client-attention cases (Error,
        /// Pause, Ready) and the ManualBarcodeEntry step overwrite Status itself, but only
        /// OnSystemStatusChangeEvent writes this field. OnProtocolItemChangeEvent and the
        /// door-closed cases copy it back into Status to leave such a temporary state. The nested
        /// AutomationModeChange publishes can also land here, because that handler stores every
        /// status it receives.
        /// </summary>
        private SystemStatusChangeEventType _deviceStatus;
        /// <summary>
        /// Zero point for the TimeStamp of every StatusUpdate. It is readonly and is set in the
        /// constructor before the first AddUpdateMessage call, so the start-up entry reads close to
        /// 0 seconds.
        /// </summary>
        private readonly DateTime _startTime;
        /// <summary>
        /// Door-closing timer dialog of the ExitDialog case. It is non-null only from its creation
        /// until its show call returns. The null test in that case stops a second timer from being
        /// created while one exists, and the code after the switch closes it through
        /// ExecuteCloseWidgetDialog when a message box is about to be shown.
        /// </summary>
        private DoorClosingTimerViewModel _timerView;
        /// <summary>
        /// This field and the dialog fields down to _kitBarcodeInfoViewModel, except
        /// _rgUpdateViewModel, follow one pattern. The case that owns one resolves it from the
        /// ServiceLocator only while it is null, marks it modal, shows it over StatusWidgetElement,
        /// disposes it and sets it back to null. A non-null value therefore means that dialog is in
        /// progress, and a repeat request during that time opens nothing new.
        /// </summary>
        private RequestCartridgeBarcodeInfoViewModel _cartridgeBarcodeInfoViewModel;
        private RequestPlateBarCodeInfoViewModel _plateBarCodeInfoViewModel;
        /// <summary>
        /// Besides its own null test, the cartridge barcode failure dialog also waits for
        /// _cartridgeBarcodeInfoViewModel to be null. It does not open while the cartridge barcode
        /// info dialog is in progress.
        /// </summary>
        private CartridgeBarcodeFailureActionViewModel _cartridgeBarcodeFailureActionViewModel;
        /// <summary>
        /// The plate counterpart: the plate barcode failure dialog opens only while both this field
        /// and _plateBarCodeInfoViewModel are null.
        /// </summary>
        private PlateBarcodeFailureActionViewModel _plateBarcodeFailureActionViewModel;
        private TrayTemperatureAlarmStatusViewModel _trayTemperatureAlarmStatusViewModel;
        private PlateOrientationErrorViewModel _plateOrientationErrorViewModel;
        /// <summary>
        /// Holds the view model of the most recent report-generator update dialog. Each
        /// ShowReportGeneratorUpdateDialog request that carries data replaces it with a new
        /// instance. The window itself closes through the view model's ClosingRequest event.
        /// </summary>
        private ReportGeneratorUpdateViewModel _rgUpdateViewModel;
        private AssayCompleteActionViewModel _assayCompleteActionViewModel;
        private ControllerMustBeRebootedViewModel _controllerMustBeRebootedViewModel;
        private ServiceLogWindowViewModel _serviceLogWindowViewModel;
        private RequestKitBarcodeInfoWindowViewModel _kitBarcodeInfoViewModel;

        /// <summary>
        /// Backing field for AutomationService. It is filled by the import setter or, if still null
        /// on first read, from the ServiceLocator.
        /// </summary>
        private IXfeAutomationService _automationService;
        /// <summary>
        /// Message box prepared by the current case of OnClientAttentionRequestedEvent. The code
        /// after the switch shows it and then resets it to null, and the cases that only close a
        /// dialog null it at once. Between handler runs it is normally null, so a case that builds
        /// nothing leads to no dialog.
        /// </summary>
        private MessageBoxViewModel messageWindow;
        #endregion

        #region Constructor
        /// <summary>
        /// Sets up the widget in a fixed order: initial status and step text, then the start time
        /// and message list that AddUpdateMessage relies on, then the first log entry, then the
        /// event subscriptions, and finally the configured tray temperature values. The
        /// subscription step does nothing when EventAggregator is null, and the configuration step
        /// does nothing when ConfigurationService is null.
        /// </summary>
        public StatusWidgetViewModel()
        {
            // DeviceConnecting is the starting state. The Status setter ignores equal values, so a
            // first DeviceConnecting event from the device raises no further Status change
            // notification, although it is still logged.
            Status = SystemStatusChangeEventType.DeviceConnecting;
            StepName = Properties.Resources.StatusWidgetViewModel_Status_Connecting;
            // Must be set before AddUpdateMessage below, because its timestamps are measured from
            // it. Being readonly, it can only be assigned in the constructor.
            _startTime = DateTime.Now;

            // Created before the first AddUpdateMessage call, which appends to it. The setter is
            // private, so this class keeps the same collection instance for its whole life.
            StatusMessages = new ObservableCollection<StatusUpdate>();
            // The start entry goes through AddUpdateMessage like every other entry. If the view
            // model is constructed off the dispatcher thread, the entry is queued and appears in
            // StatusMessages only after the dispatcher processes it.
            AddUpdateMessage(Properties.Resources.StatusPopupViewModel_StatusPopupViewModel_Start, Properties.Resources.StatusPopupViewModel_StatusPopupViewModel_System_started);

            // Subscriptions come before the configuration read. From this point on, temperature
            // readings can reach CurrentTemp, which itself reloads the tray settings.
            InitializeEvents();
            // Loads the tray target temperature and drift used by IsTemperatureNotInRange. Until a
            // read succeeds, both stay 0.
            InitializeProperties();
        }

        /// <summary>
        /// Registers every event handler of this class with the aggregator. With no
        /// EventAggregator, nothing is subscribed and no error is raised. An exception from any
        /// GetEvent or Subscribe call goes to ExceptionHelper: subscriptions made before it stay in
        /// place and later ones are skipped.
        /// </summary>
        protected void InitializeEvents()
        {
            try
            {
                if (EventAggregator != null)
                {
                    // The temperature subscription is skipped when GetEvent returns null. Its
                    // handler assigns CurrentTemp, whose setter rounds the value, updates the
                    // range flag and StatusIcon, and re-reads the tray target settings on every
                    // reading.
                    TemperatureChangeEvent_BG tempEvent = EventAggregator.GetEvent<TemperatureChangeEvent_BG>();
                    if(tempEvent != null)
                    {
                        tempEvent.Subscribe(d => CurrentTemp = d);
                    }     
                    // These subscriptions use Prism's default thread option, under which a handler
                    // runs on the thread that publishes. The exception is the protocol-step
                    // subscription, which asks for a background thread. Handlers can therefore be
                    // called off the dispatcher thread, and AddUpdateMessage and
                    // OnClientAttentionRequestedEvent deal with that by queuing their work. The
                    // normal and the to-service client-attention events share
                    // OnClientAttentionRequestedEvent.
                    EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(OnSystemStatusChangeEvent);

                    //Subscribe to prompt message
                    EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Subscribe(OnClientAttentionRequestedEvent);

                    //Subscribe to protocol Change message
                    EventAggregator.GetEvent<ProtocolItemChangeEvent_BG>().Subscribe(OnProtocolItemChangeEvent, ThreadOption.BackgroundThread);

                    // Subscribe to Client Attention Services Request
                    EventAggregator.GetEvent<ClientAttentionToServiceRequestedEvent_BG>().Subscribe(OnClientAttentionRequestedEvent);

                    //Subscribe to Automation State Changes
                    EventAggregator.GetEvent<AutomationStateChangeEvent>().Subscribe(OnAutomationStateChangeEvent);

                    //Subscribe to Status LED color change
                    EventAggregator.GetEvent<StatusLEDColorChangeEvent>().Subscribe(OnStatusLEDColorChangeEvent);
                }
            }
            catch (Exception ex)
            {
                // Errors go to ExceptionHelper instead of propagating, so the constructor
                // continues to InitializeProperties even when subscribing fails.
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Reads the tray target temperature and the allowed drift from configuration as doubles,
        /// then calls the inherited UpdateCommands. Without a ConfigurationService nothing changes,
        /// and the previous values stay (0 on first use). It is public and is reached again through
        /// ReloadProperties on every CurrentTemp assignment, so it runs once per temperature
        /// reading. With target 37 and drift 0.5, readings from 36.5 through 37.5 count as in
        /// range.
        /// </summary>
        public void InitializeProperties()
        {
            if (ConfigurationService != null)
            {
                // Assigned through the property setters, which raise change notifications on every
                // assignment, even when the value read has not changed.
                TrayTargetTemperature = ConfigurationService.Get<double>(ConfigurationSetting.TrayTargetTemperature);
                TrayTargetTemperatureDrift = ConfigurationService.Get<double>(ConfigurationSetting.TrayTargetTemperatureDrift);

                UpdateCommands();    
            }
        }

        /// <summary>
        /// Public alias for InitializeProperties. The CurrentTemp setter calls it after every
        /// reading, which keeps target and drift in step with the configuration.
        /// </summary>
        public void ReloadProperties()
        {
            InitializeProperties();
        }

        public override void Dispose()
        {
            
        }
        #endregion

        #region Properties
        /// <summary>
        /// Marked for MEF import, so the container may set it. If it has not been set, the getter
        /// resolves IXfeAutomationService from the ServiceLocator on first read and keeps that
        /// instance.
        /// </summary>
        [Import]
        protected IXfeAutomationService AutomationService
        {
            // The ?? with an embedded assignment caches the located service. Later reads skip the
            // ServiceLocator unless the setter stores null again.
            get { return _automationService ?? (_automationService = ServiceLocator.Current.GetInstance<IXfeAutomationService>()); }
            set { _automationService = value; }
        }
        #endregion
        #region Event Handlers
        /// <summary>
        ///     Display the current protocol step in the message
        /// </summary>
        /// <param name="change"><see cref="ProtocolItemChange" /></param>
        private void OnProtocolItemChangeEvent(ProtocolItemChange change)
        {
            try
            {
                // Puts Status back to the last device status before the step is handled. This ends
                // any temporary Error, Pause or Ready value left by a client-attention case.
                // Because of the subscription option this runs on a background thread, so the
                // Status change notifications are raised from that thread.
                Status = _deviceStatus;

                string shortMessage = string.Empty;
                // Maps the sub-instruction to a short localised text for the log. The text is only
                // logged and traced; StepName is not touched here.
                switch (change.ProtocolIndex)
                {
                    case ProtocolSubInstruction.None:
                        // None still produces a log entry, just with an empty message.
                        shortMessage = string.Empty;
                        break;
                    case ProtocolSubInstruction.LoopStart:
                        shortMessage = Properties.Resources.StatusWidgetViewModel_OnProtocolItemChangeEvent_LoopStart;
                        break;
                    case ProtocolSubInstruction.Inject:
                        shortMessage = Properties.Resources.StatusWidgetViewModel_OnProtocolItemChangeEvent_Inject;
                        break;
                    case ProtocolSubInstruction.Mix:
                        shortMessage = Properties.Resources.StatusWidgetViewModel_OnProtocolItemChangeEvent_Mix;
                        break;
                    case ProtocolSubInstruction.Wait:
                        shortMessage = Properties.Resources.StatusWidgetViewModel_OnProtocolItemChangeEvent_Wait;
                        break;
                    case ProtocolSubInstruction.Measure:
                        shortMessage = Properties.Resources.StatusWidgetViewModel_OnProtocolItemChangeEvent_Measure;
                        break;
                    case ProtocolSubInstruction.LoopEnd:
                        shortMessage = Properties.Resources.StatusWidgetViewModel_OnProtocolItemChangeEvent_LoopEnd;
                        break;
                    case ProtocolSubInstruction.Calibrate:
                        shortMessage = Properties.Resources.StatusWidgetViewModel_OnProtocolItemChangeEvent_Calibrate;
                        break;
                    case ProtocolSubInstruction.Equilibrate:
                        shortMessage = Properties.Resources.StatusWidgetViewModel_OnProtocolItemChangeEvent_Equilibrate;
                        break;
                    case ProtocolSubInstruction.LoadProbes:
                        shortMessage = Properties.Resources.StatusWidgetViewModel_OnProtocolItemChangeEvent_LoadProbes;
                        break;
                    case ProtocolSubInstruction.LoadPlate:
                        shortMessage = Properties.Resources.StatusWidgetViewModel_OnProtocolItemChangeEvent_LoadPlate;
                        break;
                    case ProtocolSubInstruction.ManualBarcodeEntry:
                        shortMessage = Properties.Resources.StatusWidgetViewModel_OnProtocolItemChangeEvent_ManualBarcodeEntry;
                        // The only step that also changes Status: it overrides the value restored
                        // above with BarCodeNotConnected until the next step or status event
                        // replaces it.
                        Status = SystemStatusChangeEventType.BarCodeNotConnected;
                        break;
                    case ProtocolSubInstruction.UnLoadPlate:
                        shortMessage = Properties.Resources.StatusWidgetViewModel_OnProtocolItemChangeEvent_UnLoadPlate;
                        break;
                    case ProtocolSubInstruction.SweepColor:
                        // Calls the status handler directly, as though ProtocolFinished had
                        // arrived. Status and _deviceStatus become ProtocolFinished, StepName
                        // becomes the idle text, and a status log entry is added. Because this is
                        // a direct call and not a publish, other subscribers of
                        // SystemStatusChangeEvent are not told. shortMessage stays empty, so the
                        // step entry written below for SweepColor has no message.
                        OnSystemStatusChangeEvent(new SystemStatusChange(SystemStatusChangeEventType.ProtocolFinished));
                        break;
                        default:
                        // A sub-instruction without its own resource text is turned into words
                        // from its enum name by SplitCamelCase. A name such as ReadTemperature
                        // would become "Read Temperature".
                        shortMessage = SplitCamelCase(change.ProtocolIndex.ToString());
                        break;
                }
                // The entry id is the localised prefix followed by the enum name. AddUpdateMessage
                // queues the append on the dispatcher, because this handler runs on a background
                // thread.
                AddUpdateMessage(Properties.Resources.StatusWidgetViewModel_OnProtocolItemChangeEvent_Protocol_Step__ + change.ProtocolIndex, shortMessage);
                TraceHelper.WriteInfo("OnProtocolItemChangeEvent; Protocol Step: " + change.ProtocolIndex, shortMessage);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        ///     Display the current system status in the message
        /// </summary>
        /// <param name="statusChange"><see cref="SystemStatusChange" /></param>
        private void OnSystemStatusChangeEvent(SystemStatusChange statusChange)
        {
            try
            {
                // Status and _deviceStatus both take the new value first. This is the only place
                // _deviceStatus is written, so every later restore of Status uses the latest value
                // delivered here, including AutomationModeChange from the nested publishes below.
                Status = statusChange.Status;
                _deviceStatus = statusChange.Status;

                // Every status change is logged as the status enum name, a space, then its
                // message. With an empty message, the text ends in a space after the enum name.
                AddUpdateMessage(Properties.Resources.StatusWidgetViewModel_InitializeEvents_Status,
                    string.Format("{0} {1}", statusChange.Status, statusChange.Message));

                // Sets StepName for the listed statuses. Others, such as Ready, Pause,
                // AutomationModeChange and BarCodeNotConnected, keep the current step text.
                // SystemStarted changes no text and only manages automation.
                switch (statusChange.Status)
                {
                    case SystemStatusChangeEventType.DeviceDisconnected:
                        StepName = Properties.Resources.StatusWidgetViewModel_Status_Offline;                        
                        break;
                    case SystemStatusChangeEventType.DeviceConnected:
                        StepName = Properties.Resources.StatusWidgetViewModel_Status_Connected;
                        break;
                    case SystemStatusChangeEventType.SystemStarted:


                        // check conditions for the automation service not to get started
                        bool bWasAutomationServiceRunning = AutomationService.IsRunning;
                        // Automation is started only when the configuration asks for it and the
                        // service is not already running. A service that is already running is
                        // left alone, and nothing is published.
                        bool bIsEnableAutoModeConfigSet = this.ConfigurationService.Get<bool>(ConfigurationSetting.EnableAutomationMode);
                        if (bIsEnableAutoModeConfigSet && !bWasAutomationServiceRunning)
                        {
                            // When Start reports failure, the setting is switched off in
                            // configuration, so the next SystemStarted does not try again, and a
                            // warning dialog is shown. The publish below runs either way and
                            // carries the setting as it was read before the attempt.
                            if (!AutomationService.Start())
                            {
                                // false.ToString with the invariant culture gives "False", which
                                // is the string the Set call stores. The third argument is an
                                // empty string.
                                this.ConfigurationService.Set(ConfigurationSetting.EnableAutomationMode, false.ToString(CultureInfo.InvariantCulture), "");
                                this.DialogService.ShowWarning("Automation Service", "Unable to start the Automation Service. Please contact Agilent Technologies Technical Support.", "OK");                                
                            }
                            // Publishing on SystemStatusChangeEvent calls back into this same
                            // method synchronously, because of the publisher-thread subscription.
                            // The nested call sets Status and _deviceStatus to
                            // AutomationModeChange and logs it, and StepName stays as it was
                            // because that status has no case. When control returns, the trace
                            // below still names SystemStarted, while Status now holds
                            // AutomationModeChange.
                            this.EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.AutomationModeChange, bIsEnableAutoModeConfigSet.ToString(), ""));
                        }


                        break;
                    case SystemStatusChangeEventType.DeviceConnecting:
                        StepName = Properties.Resources.StatusWidgetViewModel_Status_Connecting;
                        break;
                    case SystemStatusChangeEventType.Error:
                        // Status and _deviceStatus are already Error at this point. For the
                        // message values "141" and "54", only the StepName change is held back, so
                        // the step text shown before the error stays.
                        if (statusChange.Message != "141" && statusChange.Message != "54") //Calibration failed, keep Ready or Protocol finished status
                        {
                            StepName = Properties.Resources.StatusWidgetViewModel_Status_Error;
                        }
                        break;
                    case SystemStatusChangeEventType.Communicating:
                        StepName = Properties.Resources.StatusWidgetViewModel_Status_Communicating;
                        break;
                    case SystemStatusChangeEventType.ProtocolStarted:
                        StepName = Properties.Resources.StatusWidgetViewModel_Status_Running;
                        break;
                    case SystemStatusChangeEventType.SystemNotConnected:
                        StepName = Properties.Resources.StatusWidgetViewModel_Status_NotConnected;
                        break;
                    case SystemStatusChangeEventType.Busy:
                        StepName = Properties.Resources.StatusWidgetViewModel_Status_Busy;
                        break;
                    case SystemStatusChangeEventType.ProtocolFinished:
                        StepName = Properties.Resources.StatusWidgetViewModel_Status_Idle;
                        break;
                    case SystemStatusChangeEventType.ProtocolCancelled:
                        StepName = Properties.Resources.StatusWidgetViewModel_Status_Cancelled;

                        // Cancelling a protocol while automation runs switches the setting off,
                        // stops the service and publishes AutomationModeChange with "False". That
                        // publish re-enters this method just as the SystemStarted path does,
                        // leaving Status and _deviceStatus at AutomationModeChange.
                        if(AutomationService.IsRunning == true)
                        {
                            // If the automation service was started, and the status is changed to Cancelled, stop it
                            this.ConfigurationService.Set(ConfigurationSetting.EnableAutomationMode, false.ToString(CultureInfo.InvariantCulture), "");
                            TraceHelper.WriteInfo("OnSystemStatusChangeEvent; System Status changed to Cancelled: Shutting down Automation Service");
                            this.AutomationService.Stop();
                            this.EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.AutomationModeChange, false.ToString(), ""));
                        }
                        break;
                    case SystemStatusChangeEventType.SystemConnected:
                        StepName = Properties.Resources.StatusWidgetViewModel_Status_Connected;
                        break;
                    case SystemStatusChangeEventType.BarcodeScannerNotConnected:
                        StepName = Properties.Resources.StatusWidgetViewModel_Status_BarcodeNotConnected;
                        break;
                }

                // Traced for every status, including unlisted ones that changed nothing but Status
                // and the log.
                TraceHelper.WriteInfo("OnSystemStatusChangeEvent; {0} {1}", statusChange.Status, statusChange.Message);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Passes the color straight to StatusLEDColor, whose setter raises a change notification
        /// on every call, even for a repeated color.
        /// </summary>
        private void OnStatusLEDColorChangeEvent(LEDColor color)
        {
            StatusLEDColor = color;
        }
        #endregion

        #region Private Methods


        /// <summary>
        ///   Handles Client Attention Event
        /// </summary>
        /// <remarks>
        ///   Displays appropriate prompt to user requesting the needed support to continue.
        /// </remarks>
        /// <param name="e"><see cref="ClientAttentionRequestedEventArgs" /></param>
        private void OnClientAttentionRequestedEvent(ClientAttentionRequestedEventArgs e)
        {
            // first, strip automation service enagement for this window if it is currenty running
            bool bAutomationServiceIsRunning = AutomationService.IsRunning;
            // This check runs before the try block and before the dispatcher check, so it is
            // evaluated on the publishing thread. While the service runs, any request that
            // AutomationIsBlockingError does not classify as blocking is dropped here: no trace,
            // no status change and no dialog. When the call is re-queued below, these checks run
            // once more in the queued call.
            if (bAutomationServiceIsRunning && AutomationIsBlockingError(e) == false) {
                // skip this dialog because it should be bypassed in automation mode
                return;
            }
            // A blocking request while automation runs switches the setting off, stops the service
            // and publishes AutomationModeChange before the dialog path continues. If the service
            // then reports not running, the re-queued call repeats neither the stop nor the
            // publish. An exception in these steps is outside the try block, so this method does
            // not catch it.
            if (bAutomationServiceIsRunning && AutomationIsBlockingError(e))
            {
                    // If the automation service was started, but an error dialog is presented due to some problem, stop it
                    this.ConfigurationService.Set(ConfigurationSetting.EnableAutomationMode, false.ToString(CultureInfo.InvariantCulture), "");
                    TraceHelper.WriteInfo("OnClientAttentionRequestedEvent; Client Attention Error: Shutting down Automation Service");
                    this.AutomationService.Stop();
                    this.EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.AutomationModeChange, false.ToString(), ""));
            }
            try
            {
                // no automation present, proceed with normal function calls
                if (ViewModelBase.NeedInvoke)
                {
                    // When ViewModelBase.NeedInvoke is true, the whole handler is queued again
                    // through ViewModelBase.BeginInvoke with the same arguments, and this call
                    // returns at once. Everything below, including showing dialogs and setting
                    // window owners, happens only in that queued call.
                    ViewModelBase.BeginInvoke(new Action(() => OnClientAttentionRequestedEvent(e)));
                    return;
                }

                // Traced after the thread check, so a re-queued request is traced once, from the
                // queued call.
                TraceHelper.WriteInfo("OnClientAttentionRequestedEvent; Client Attention: {0}-{1}",
                    e.ClientAttentionRequest, e.MessageText);

                // Declared before the switch because it is only assigned in the content service's
                // request cases. All case sections share one scope, which
                // is also why every case gives its image-name locals distinct names.
                ClientAttentionToServiceRequestedEventArgs eServicesEventArgs;
                // Most cases do one of four things: build a MessageBoxViewModel in messageWindow
                // for the code after the switch to show; show and dispose a dedicated dialog view
                // model themselves; close an open dialog with a throwaway MessageBoxViewModel; or
                // only change Status and StepName. Requests without a case reach default and cause
                // nothing beyond the trace above. The many Status = Error assignments last until
                // the next protocol step or status event restores _deviceStatus.
                switch (e.ClientAttentionRequest)
                {
                    case ClientAttentionRequest.LoadCartridgeTest:
                        if (e.IsTestMessage)
                        {
                            // NegativeButtonLabel comes from GetCancelLabel: "Cancel Test" for a
                            // test message, otherwise "Cancel Assay" while the service proxy
                            // reports a running protocol, and "Cancel" when it does not. The label
                            // is fixed when the box is built and does not follow later protocol
                            // changes.
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                                Title = Properties.Resources.CartridgeRequestTitle,
                                Description = Properties.Resources.CartridgePlateRequestMessage,
                                PositiveButtonLabel = "I'm Ready",
                                NegativeButtonLabel = GetCancelLabel(e),
                                IsNegativeButtonVisible = true
                            };
                        }
                        else
                        {
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = Properties.Resources.CartridgeRequestTitle,
                            Description = Properties.Resources.CartridgePlateRequestMessage,
                            PositiveButtonLabel = "I'm Ready",
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsNegativeButtonVisible = true
                        };
                        }
                        break;
                    case ClientAttentionRequest.ConfirmCalibrationMethodChange:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = "Confirm Calibration Method",
                            Description = "Please confirm calibration method",
                            PositiveButtonLabel = "Yes",
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsNegativeButtonVisible = true
                        };
                        break;
                    case ClientAttentionRequest.LoadBarcodeTest:
                        // Image file names depend on the instrument: 24 wells gets the 24-well
                        // file names, and any other well count gets the v2 ones. Each load case
                        // below makes the same two choices, one for the lid-removal image and one
                        // for the cartridge-loading image.
                        string removeLidImageBarcodeTest = "Wave Controller-Illustration-Runtime remove lid and hydroplate v2.png";
                        // CurrentInstrument is read again for each image. An exception from it
                        // ends the handler in the catch block, with no dialog shown.
                        if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                        {
                            removeLidImageBarcodeTest = "Wave Controller-Illustration-Runtime, remove lid and hydroplate 24Flex.png";
                        }

                        string loadCartridgeImageBarcodeTest = "Runtime load cartridge v2.png";
                        if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                        {
                            loadCartridgeImageBarcodeTest = "Runtime load cartridge 24Flex.png";
                        }

                        // The same text as the other load tests, with two illustrations and a
                        // "Continue" button. LoadGripperTest, LoadProbesTest and LoadTrayTest
                        // below build the same box with their own image variables.
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = "Load Cartridge and Plate",
                            Description = Properties.Resources.CartridgePlateRequestMessage,
                            PositiveButtonLabel = "Continue",
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsNegativeButtonVisible = true,
                            Image1Name = removeLidImageBarcodeTest,
                            Image2Name = loadCartridgeImageBarcodeTest
                        };
                        break;
                    case ClientAttentionRequest.LoadGripperTest:
                        string removeLidImageGripperTest = "Wave Controller-Illustration-Runtime remove lid and hydroplate v2.png";
                        if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                        {
                            removeLidImageGripperTest = "Wave Controller-Illustration-Runtime, remove lid and hydroplate 24Flex.png";
                        }

                        string loadCartridgeImageGripperTest = "Runtime load cartridge v2.png";
                        if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                        {
                            loadCartridgeImageGripperTest = "Runtime load cartridge 24Flex.png";
                        }

                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = "Load Cartridge and Plate",
                            Description = Properties.Resources.CartridgePlateRequestMessage,
                            PositiveButtonLabel = "Continue",
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsNegativeButtonVisible = true,
                            Image1Name = removeLidImageGripperTest,
                            Image2Name = loadCartridgeImageGripperTest
                        };
                        break;
                    case ClientAttentionRequest.LoadProbesTest:
                        string removeLidImageProbesTest = "Wave Controller-Illustration-Runtime remove lid and hydroplate v2.png";
                        if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                        {
                            removeLidImageProbesTest = "Wave Controller-Illustration-Runtime, remove lid and hydroplate 24Flex.png";
                        }

                        string loadCartridgeImageProbesTest = "Runtime load cartridge v2.png";
                        if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                        {
                            loadCartridgeImageProbesTest = "Runtime load cartridge 24Flex.png";
                        }

                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = "Load Cartridge and Plate",
                            Description = Properties.Resources.CartridgePlateRequestMessage,
                            PositiveButtonLabel = "Continue",
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsNegativeButtonVisible = true,
                            Image1Name = removeLidImageProbesTest,
                            Image2Name = loadCartridgeImageProbesTest
                        };
                        break;
                    case ClientAttentionRequest.LoadTrayTest:
                        string removeLidImageTrayTest = "Wave Controller-Illustration-Runtime remove lid and hydroplate v2.png";
                        if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                        {
                            removeLidImageTrayTest = "Wave Controller-Illustration-Runtime, remove lid and hydroplate 24Flex.png";
                        }

                        string loadCartridgeImageTrayTest = "Runtime load cartridge v2.png";
                        if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                        {
                            loadCartridgeImageTrayTest = "Runtime load cartridge 24Flex.png";
                        }

                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = "Load Cartridge and Plate",
                            Description = Properties.Resources.CartridgePlateRequestMessage,
                            PositiveButtonLabel = "Continue",
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsNegativeButtonVisible = true,
                            Image1Name = removeLidImageTrayTest,
                            Image2Name = loadCartridgeImageTrayTest
                        };
                        break;
                    // The diagnostics cartridge load uses the LoadBarcodeTest resource as its
                    // title and shows no illustration.
                    case ClientAttentionRequest.LoadCartridgeDiagnostics:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = Properties.Resources.LoadBarcodeTest,
                            Description = Properties.Resources.CartridgePlateRequestMessage,
                            PositiveButtonLabel = "Continue",
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsNegativeButtonVisible = true
                        };
                        break;
                    // Like the other load tests, but titled with the LoadInjectionTest resource.
                    case ClientAttentionRequest.LoadInjectionTest:
                        string removeLidImageInjectionTest = "Wave Controller-Illustration-Runtime remove lid and hydroplate v2.png";
                        if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                        {
                            removeLidImageInjectionTest = "Wave Controller-Illustration-Runtime, remove lid and hydroplate 24Flex.png";
                        }

                        string loadCartridgeImageInjectionTest = "Runtime load cartridge v2.png";
                        if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                        {
                            loadCartridgeImageInjectionTest = "Runtime load cartridge 24Flex.png";
                        }

                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = Properties.Resources.LoadInjectionTest,
                            Description = Properties.Resources.CartridgePlateRequestMessage,
                            PositiveButtonLabel = "Continue",
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsNegativeButtonVisible = true,
                            Image1Name = removeLidImageInjectionTest,
                            Image2Name = loadCartridgeImageInjectionTest
                        };
                        break;

                    // Shown after a diagnostics cartridge load: one unload illustration, a
                    // "Continue" button and no way to cancel.
                    case ClientAttentionRequest.LoadAfterLoadCartridgeDiagnostics:
                        string unloadPlateAndCartridgeImageDiagnostics = "Runtime unload plate and cartridge v2.png";
                        if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                        {
                            unloadPlateAndCartridgeImageDiagnostics = "Runtime unload plate and cartridge 24Flex.png";
                        }

                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = Properties.Resources.LoadBarcodeTest,
                            Description = Properties.Resources.CartridgePlateRequestMessage,
                            PositiveButtonLabel = "Continue",
                            IsNegativeButtonVisible = false,
                            Image1Name = unloadPlateAndCartridgeImageDiagnostics
                        };
                        break;

                    case ClientAttentionRequest.LoadCartridge:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = Properties.Resources.CartridgeRequestTitle,
                            Description = Properties.Resources.CartridgePlateRequestMessage,
                            PositiveButtonLabel = "Import",
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsNegativeButtonVisible = true
                        };
                        break;
                    // Asks for both cartridge and cell plate, using the cell-plate message text.
                    case ClientAttentionRequest.LoadCartridgeAndPlate:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = Properties.Resources.CartridgePlateRequestTitle,
                            Description = Properties.Resources.CartridgeCellPlateRequestMessage,
                            PositiveButtonLabel = "I'm Ready",
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsNegativeButtonVisible = true
                        };
                        break;

                    // An information box with an empty description, a fixed "Cancel" label instead
                    // of GetCancelLabel, and the tech-support link turned on.
                    case ClientAttentionRequest.OpenDiagnosticResultsLocation:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = "Important Information",
                            Description = "",
                            PositiveButtonLabel = "OK",
                            IsNegativeButtonVisible = true,
                            DisplayTechSupportLink = true,
                            NegativeButtonLabel = "Cancel"

                        };
                        break;

                    case ClientAttentionRequest.LoadCartridgePlateTest:
                        string removeLidImageCartridgePlateTest = "Wave Controller-Illustration-Runtime remove lid and hydroplate v2.png";
                        if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                        {
                            removeLidImageCartridgePlateTest = "Wave Controller-Illustration-Runtime, remove lid and hydroplate 24Flex.png";
                        }

                        string loadCartridgeImageCartridgePlateTest = "Runtime load cartridge v2.png";
                        if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                        {
                            loadCartridgeImageCartridgePlateTest = "Runtime load cartridge 24Flex.png";
                        }

                        // Either branch leads to the same button set. For a test message, the
                        // difference lies in its cancel label and, after the switch, its owner
                        // window.
                        if (e.IsTestMessage)
                        {
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                                Title = Properties.Resources.CartridgeRequestTitle,
                                Description = Properties.Resources.CartridgePlateRequestMessage,
                                PositiveButtonLabel = "Load Cartridge",
                                NegativeButtonLabel = GetCancelLabel(e),
                                IsNegativeButtonVisible = true,
                                Image1Name = removeLidImageCartridgePlateTest,
                                Image2Name = loadCartridgeImageCartridgePlateTest
                            };
                        }
                        else
                        {
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                                Title = Properties.Resources.CartridgeRequestTitle,
                                Description = Properties.Resources.CartridgePlateRequestMessage,
                                PositiveButtonLabel = "Load Cartridge",
                                IsNegativeButtonVisible = true,
                                NegativeButtonLabel = GetCancelLabel(e),
                                Image1Name = removeLidImageCartridgePlateTest,
                                Image2Name = loadCartridgeImageCartridgePlateTest
                            };
                        }
                        break;

                    // Cartridge flush load: the same buttons as the cartridge-plate test, built
                    // inside a plain block that only scopes the assignment.
                    case ClientAttentionRequest.LoadCartridgeFlush:
                        string removeLidImageFlush = "Wave Controller-Illustration-Runtime remove lid and hydroplate v2";
                        if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                        {
                            removeLidImageFlush = "Wave Controller-Illustration-Runtime, remove lid and hydroplate 24Flex.png";
                        }

                        string loadCartridgeImageFlush = "Runtime load cartridge v2.png";
                        if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                        {
                            loadCartridgeImageFlush = "Runtime load cartridge 24Flex.png";
                        }

                        {
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png", 
                                Title = Properties.Resources.CartridgeRequestTitle,
                                Description = Properties.Resources.CartridgePlateRequestMessage,
                                PositiveButtonLabel = "Load Cartridge",
                                NegativeButtonLabel = GetCancelLabel(e),
                                IsNegativeButtonVisible = true,
                                Image1Name = removeLidImageFlush,
                                Image2Name = loadCartridgeImageFlush
                            };
                        }

                        break;

                    // Swaps the utility plate for a cell plate: one image of the utility plate
                    // coming out and one of the cell plate going in, each picked by well count.
                    case ClientAttentionRequest.LoadUtilityPlate:
                        string removeUtilityPlateImage = "Runtime remove utility plate.png";
                        if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                        {
                            removeUtilityPlateImage = "Runtime remove utility plate 24Flex.png";
                        }

                        string loadCellPlateImage = "Runtime load cell plate.png";
                        if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                        {
                            loadCellPlateImage = "Runtime load cell plate 24Flex.png";
                        }

                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = Properties.Resources.PlateRequestTitle,
                            PositiveButtonLabel = "Load Cell Plate",
                            Description = Properties.Resources.CellPlateRequestMessage,
                            IsNegativeButtonVisible = true,
                            NegativeButtonLabel = GetCancelLabel(e),
                            Image1Name = removeUtilityPlateImage,
                            Image2Name = loadCellPlateImage
                        };
                        break;

                    // The same illustrations as LoadUtilityPlate, but with the QC title and
                    // message and a "Load Activity Plate" button.
                    case ClientAttentionRequest.LoadCellPlateAfterQCConditioning:
                        string removeUtilityPlateImageQC = "Runtime remove utility plate.png";
                        if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                        {
                            removeUtilityPlateImageQC = "Runtime remove utility plate 24Flex.png";
                        }

                        string loadCellPlateImageQC = "Runtime load cell plate.png";
                        if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                        {
                            loadCellPlateImageQC = "Runtime load cell plate 24Flex.png";
                        }

                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = Properties.Resources.QCPlateRequestTitle,
                            PositiveButtonLabel = "Load Activity Plate",
                            Description = Properties.Resources.QCAssayPlateRequestMessage,
                            IsNegativeButtonVisible = true,
                            NegativeButtonLabel = GetCancelLabel(e),
                            Image1Name = removeUtilityPlateImageQC,
                            Image2Name = loadCellPlateImageQC
                        };
                        break;

                    // Utility plate request for a test: no images, a "Continue" button and a
                    // cancel button that is always visible. LoadUtilityPlateBarcodeTest below
                    // builds the same box.
                    case ClientAttentionRequest.LoadUtilityPlateTest:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = Properties.Resources.UtilityPlateRequestTitle,
                            PositiveButtonLabel = "Continue",
                            Description = Properties.Resources.CellPlateRequestMessage,
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsNegativeButtonVisible = true
                        };
                        break;
                    case ClientAttentionRequest.LoadUtilityPlateBarcodeTest:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = Properties.Resources.UtilityPlateRequestTitle,
                            PositiveButtonLabel = "Continue",
                            Description = Properties.Resources.CellPlateRequestMessage,
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsNegativeButtonVisible = true
                        };
                        break;

                    // Unlike the two utility plate requests above, whether the cancel button shows
                    // comes from the request's ShowCancel flag.
                    case ClientAttentionRequest.LoadUtilityPlateDiagnostics:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = Properties.Resources.UtilityPlateRequestTitle,
                            PositiveButtonLabel = "Continue",
                            Description = Properties.Resources.CellPlateRequestMessage,
                            NegativeButtonLabel = GetCancelLabel(e),
                           IsNegativeButtonVisible = e.ShowCancel
                        };
                        break;
                    // Final unload prompt: one unload image chosen by well count and a single
                    // "Done" button. The request cannot be cancelled from here.
                    case ClientAttentionRequest.UnloadCartridgeAndPlate:
                        string unloadPlateAndCartridgeImage = "Runtime unload plate and cartridge v2.png";
                        if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                        {
                            unloadPlateAndCartridgeImage = "Runtime unload plate and cartridge 24Flex.png";
                        }
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = Properties.Resources.RemoveCartridgeTitle,
                            Description = Properties.Resources.RemoveCartridgeMessage,
                            PositiveButtonLabel = "Done",
                            IsNegativeButtonVisible = false, 
                            Image1Name = unloadPlateAndCartridgeImage
                        };
                        break;

                    // Five numbered requests walk the user through a manual cartridge and plate
                    // unload. Steps 1, 4 and 5 only acknowledge with "Ok", step 2 asks Yes or No,
                    // and step 3 offers "Success" or "Abort".
                    case ClientAttentionRequest.UnloadCartridgeAndPlateManualy1:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = Properties.Resources.ManualCartridgeUnloadTitle,
                            Description = Properties.Resources.CartridgeManualUnloadMessage1,
                            PositiveButtonLabel = "Ok",
                            IsNegativeButtonVisible = false
                        };
                        break;

                    case ClientAttentionRequest.UnloadCartridgeAndPlateManualy2:
                        // Step 2 puts "No" on the second positive button rather than on the
                        // negative one, so either answer comes back as a positive choice.
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = Properties.Resources.ManualCartridgeUnloadTitle,
                            Description = Properties.Resources.CartridgeManualUnloadMessage2,
                            PositiveButtonLabel = "Yes",
                            Positive2ButtonLabel = "No", // as per agreement with client - remove abort possibility
                            IsPositive2ButtonVisible = true
                        };
                        break;

                    case ClientAttentionRequest.UnloadCartridgeAndPlateManualy3:
                        // Step 3 also uses the second positive button, here for "Abort", and hides
                        // the negative button.
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = Properties.Resources.ManualCartridgeUnloadTitle,
                            Description = Properties.Resources.CartridgeManualUnloadMessage3,
                            PositiveButtonLabel = "Success",
                            IsPositive2ButtonVisible = true,
                            IsNegativeButtonVisible = false,
                            Positive2ButtonLabel = "Abort"
                        };
                        break;

                    case ClientAttentionRequest.UnloadCartridgeAndPlateManualy4:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = Properties.Resources.ManualCartridgeUnloadTitle,
                            Description = Properties.Resources.CartridgeManualUnloadMessage4,
                            PositiveButtonLabel = "Ok",
                            IsNegativeButtonVisible = false
                        };
                        break;
                    case ClientAttentionRequest.UnloadCartridgeAndPlateManualy5:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = Properties.Resources.ManualCartridgeUnloadTitle,
                            Description = Properties.Resources.CartridgeManualUnloadMessage5,
                            PositiveButtonLabel = "Ok",
                            IsNegativeButtonVisible = false
                        };
                        break;

                    // Uses the same unload image, title and text as UnloadCartridgeAndPlate.
                    case ClientAttentionRequest.UnloadUtilityPlate:
                        string unloadUtilityPlateImage = "Runtime unload plate and cartridge v2.png";
                        if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                        {
                            unloadUtilityPlateImage = "Runtime unload plate and cartridge 24Flex.png";
                        }
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png", 
                            Title = Properties.Resources.RemoveCartridgeTitle,
                            Description = Properties.Resources.RemoveCartridgeMessage,
                            PositiveButtonLabel = "Done", 
                            IsNegativeButtonVisible = false,
                            Image1Name = unloadUtilityPlateImage
                        };

                        break;

                    // Sets a title but no description, with a single "Done" button and the unload
                    // image.
                    case ClientAttentionRequest.UnloadUtilityCartridge:
                        string unloadUtilityCartridgeImage = "Runtime unload plate and cartridge v2.png";
                        if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                        {
                            unloadUtilityCartridgeImage = "Runtime unload plate and cartridge 24Flex.png";
                        }
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png", 
                            Title = Properties.Resources.RemoveUtilityCartridgeTitle,
                            PositiveButtonLabel = "Done",
                            IsNegativeButtonVisible = false, 
                            Image1Name = unloadUtilityCartridgeImage
                        };
                        break;
                    

                    // No button label is set, so the positive button is left as
                    // MessageBoxViewModel configures it, and the negative one is hidden.
                    case ClientAttentionRequest.UnloadCellPlate:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",	
                            Title = Properties.Resources.RemoveCartridgeTitle,
                            Description = Properties.Resources.RemoveCartridgeFromPlateMessage, 
                            IsNegativeButtonVisible = false
                        };
                        break;

                    // Asks the user to open the tray with "Open Tray" or to cancel. OpenTrayLidQc
                    // below is the same box with the QC title.
                    case ClientAttentionRequest.OpenTrayLid:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = Properties.Resources.LoadPlateTitle,
                            Description = Properties.Resources.LoadPlateMessage,
                            PositiveButtonLabel = "Open Tray",
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsNegativeButtonVisible = true
                        };
                        break;

                    case ClientAttentionRequest.OpenTrayLidQc:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = Properties.Resources.QCPlateRequestTitle,
                            Description = Properties.Resources.LoadPlateMessage,
                            PositiveButtonLabel = "Open Tray",
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsNegativeButtonVisible = true
                        };
                        break;

                    // Gripper and probe movement failures share a shape: Status becomes Error, the
                    // title names tray or probes movement, and the dialog offers "Retry" and a
                    // cancel label unless the request is a no-retry one. The braces only scope
                    // each section. Apart from StartGripperFailureDialogUnknownError, none of
                    // these request names contains "Error", so while automation runs they are
                    // dropped at the top of the handler.
                    case ClientAttentionRequest.StartGripperFailureDialog:
                        {
                            Status = SystemStatusChangeEventType.Error;
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                                Title = "Tray Movement Error",
                                PositiveButtonLabel = "Retry",
                                Description = e.MessageText,
                                IsNegativeButtonVisible = true, 
                                NegativeButtonLabel = GetCancelLabel(e),
                                IsPositiveButtonVisible = true
                            };

                            break;
                        }
                    // No-retry variant: only the cancel button is shown.
                    case ClientAttentionRequest.StartGripperFailureDialogNoRetry:
                        Status = SystemStatusChangeEventType.Error;
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png", 
                            Title = "Tray Movement Error",
                            Description = e.MessageText
                            , IsNegativeButtonVisible = true,
                            NegativeButtonLabel = GetCancelLabel(e), 
                            IsPositiveButtonVisible = false
                        };
                        break;
                    // This case and the next show the request's own message text with a Retry
                    // button; they differ only in the request name.
                    case ClientAttentionRequest.StartGripperFailureDialogWihMessageForProbes:
                        {
                            Status = SystemStatusChangeEventType.Error;
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                                Title = "Tray Movement Error",
                                PositiveButtonLabel = "Retry",
                                Description = e.MessageText,
                                IsNegativeButtonVisible = true,
                                NegativeButtonLabel = GetCancelLabel(e)
                            };
                            break;
                        }
                    case ClientAttentionRequest.StartGripperFailureDialogWihMessageForPlate:
                        {
                            Status = SystemStatusChangeEventType.Error;
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                                Title = "Tray Movement Error",
                                PositiveButtonLabel = "Retry",
                                Description = e.MessageText,
                                NegativeButtonLabel = GetCancelLabel(e),
                                IsNegativeButtonVisible = true
                            };
                            break;
                        }
                    // Probe failures without retry use the fixed probes-movement message. The
                    // NoRetryNoCancel variant below still shows a cancel button labelled by
                    // GetCancelLabel; only the OK variant relabels it "Ok".
                    case ClientAttentionRequest.MoveProbesFailureDialogNoRetry:
                        {
                            Status = SystemStatusChangeEventType.Error;
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                                Title = "Probes Movement Error",
                                Description = Properties.Resources.ErrorProbesMovementError_Message,
                                NegativeButtonLabel = GetCancelLabel(e),
                                IsNegativeButtonVisible = true,
                                IsPositiveButtonVisible = false
                            };
                            break;
                        }
                    case ClientAttentionRequest.MoveProbesFailureDialogNoRetryNoCancel:
                        {
                            Status = SystemStatusChangeEventType.Error;
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png", 
                                Title = "Probes Movement Error",
                                Description = Properties.Resources.ErrorProbesMovementError_Message,
                                NegativeButtonLabel = GetCancelLabel(e),
                                IsNegativeButtonVisible = true,
                                IsPositiveButtonVisible = false
                            };
                            break;
                        }
                    case ClientAttentionRequest.MoveProbesFailureDialogNoRetryNoCancelOK:
                        {
                            Status = SystemStatusChangeEventType.Error;
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png", 
                                Title = "Probes Movement Error",
                                Description = Properties.Resources.ErrorProbesMovementError_Message,
                                NegativeButtonLabel = "Ok",
                                IsNegativeButtonVisible = true,
                                IsPositiveButtonVisible = false
                            };
                            break;
                        }
                    // From here on, movement errors take their text from fixed resources instead
                    // of the request message, chosen by where the movement failed: plate load,
                    // monitoring, cartridge probes, interlock and so on.
                    case ClientAttentionRequest.StartGripperFailureDialogLoadPlate:
                        {
                            Status = SystemStatusChangeEventType.Error;
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                                Title = "Tray Movement Error",
                                PositiveButtonLabel = "Retry",
                                Description = Properties.Resources.ErrorLoadPlateMovementError_Message,
                                NegativeButtonLabel = GetCancelLabel(e),
                                IsNegativeButtonVisible = true
                            };

                            break;
                        }
                    case ClientAttentionRequest.StartGripperFailureDialogMonitoring:
                        {
                            Status = SystemStatusChangeEventType.Error;
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                                Title = Properties.Resources.ErrorTitle,
                                PositiveButtonLabel = "Retry",
                                Description = Properties.Resources.ErrorMonitoringError_Message,
                                NegativeButtonLabel = GetCancelLabel(e),
                                IsNegativeButtonVisible = true
                            };

                            break;
                        }
                    case ClientAttentionRequest.StartGripperFailureDialogCartridgeProbesMovement:
                        {
                            Status = SystemStatusChangeEventType.Error;
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png", 
                                Title = "Probes Movement Error",
                                PositiveButtonLabel = "Retry",
                                Description = Properties.Resources.ErrorLoadCartridgeMovementError_Message,
                                NegativeButtonLabel = GetCancelLabel(e),
                                IsNegativeButtonVisible = true
                            };


                            break;
                        }
                    case ClientAttentionRequest.StartGripperFailureDialogCreate24ProbeCartridge:
                        {
                            Status = SystemStatusChangeEventType.Error;
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                                Title = "Probes Movement Error",
                                PositiveButtonLabel = "Retry",
                                Description = Properties.Resources.ErrorLoadCartridgeMovementError_Message,
                                NegativeButtonLabel = GetCancelLabel(e),
                                IsNegativeButtonVisible = true
                            };


                            break;
                        }
                    case ClientAttentionRequest.StartGripperFailureDialogCreate24ProbeCartridgePlate:
                        {
                            Status = SystemStatusChangeEventType.Error;
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                                Title = "Probes Movement Error",
                                PositiveButtonLabel = "Retry",
                                Description = Properties.Resources.ErrorLoadPlateMovementError_Message,
                                NegativeButtonLabel = GetCancelLabel(e),
                                IsNegativeButtonVisible = true
                            };

                            break;
                        }
                    // The interlock blocks the probes' move home. The variant numbered 2 below
                    // hides the Retry button and leaves only cancel.
                    case ClientAttentionRequest.MoveProbesHomeFailureDialogInterlockBlocking:
                        {
                            Status = SystemStatusChangeEventType.Error;
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                                Title = Properties.Resources.ErrorTitle,
                                PositiveButtonLabel = "Retry",
                                Description = Properties.Resources.ErrorProbesInterlockMovementError_Message,
                                NegativeButtonLabel = GetCancelLabel(e),
                                IsNegativeButtonVisible = true
                            };
                            break;
                        }


                    case ClientAttentionRequest.MoveProbesHomeFailureDialogInterlockBlocking2:
                        {
                            Status = SystemStatusChangeEventType.Error;
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                                Title = Properties.Resources.ErrorTitle,
                                IsPositiveButtonVisible = false,
                                Description = Properties.Resources.ErrorProbesInterlockMovementError_Message,
                                NegativeButtonLabel = GetCancelLabel(e),
                                IsNegativeButtonVisible = true
                            };
                            break;
                        }
                    // Tray interlock error with Retry. Common2 shows the same text with cancel
                    // only, and the two MoveLoadTray cases reuse it with either Retry or a single
                    // "OK".
                    case ClientAttentionRequest.StartGripperFailureDialogCommon:
                        {
                            Status = SystemStatusChangeEventType.Error;
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                                Title = Properties.Resources.ErrorTitle,
                                PositiveButtonLabel = "Retry",
                                Description =Properties.Resources.ErrorTrayInterlockMovementError_Message,
                                NegativeButtonLabel = GetCancelLabel(e),
                                IsNegativeButtonVisible = true
                            };
                        break;
                    }
                    case ClientAttentionRequest.StartGripperFailureDialogCommon2:
                        {
                            Status = SystemStatusChangeEventType.Error;
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                                Title = Properties.Resources.ErrorTitle,
                                Description =Properties.Resources.ErrorTrayInterlockMovementError_Message,
                                NegativeButtonLabel = GetCancelLabel(e),
                                IsNegativeButtonVisible = true,
                                IsPositiveButtonVisible = false
                            };
                            break;
                        }
                    case ClientAttentionRequest.MoveLoadTrayRetryMessage:
                    {
                        Status = SystemStatusChangeEventType.Error;
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = Properties.Resources.ErrorTitle,
                            PositiveButtonLabel = "Retry",
                            Description =Properties.Resources.ErrorTrayInterlockMovementError_Message,
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsNegativeButtonVisible = true
                        };
                        break;
                    }
                    case ClientAttentionRequest.MoveLoadTrayOkMessage:
                    {
                        Status = SystemStatusChangeEventType.Error;
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = Properties.Resources.ErrorTitle,
                            PositiveButtonLabel = "OK",
                            Description = Properties.Resources.ErrorTrayInterlockMovementError_Message,
                            IsNegativeButtonVisible = false
                        };
                        break;
                    }
                    // Unknown movement errors still offer Retry. This name does contain "Error",
                    // so under automation the request counts as blocking and switches automation
                    // off before the box is shown.
                    case ClientAttentionRequest.StartGripperFailureDialogUnknownError:
                        Status = SystemStatusChangeEventType.Error;
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png", 
                            Title = Properties.Resources.ErrorTitle,
                            PositiveButtonLabel = "Retry",
                            NegativeButtonLabel = GetCancelLabel(e),
                            Description = Properties.Resources.ErrorUnknownMovementError_Message,
                            IsNegativeButtonVisible = true
                        };
                        break;

                    // Three load-plate-cartridge requests build the same strip-cartridge box with
                    // only an "Open Tray" label set. The negative button is left as
                    // MessageBoxViewModel configures it.
                    case ClientAttentionRequest.LoadPlateCartridgeTest:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = Properties.Resources.StripCartridgeTitle,
                            PositiveButtonLabel = "Open Tray",
                            Description = Properties.Resources.StripCartridgeMessage
                        };
                        break;
                    case ClientAttentionRequest.LoadPlateCartridge:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = Properties.Resources.StripCartridgeTitle,
                            PositiveButtonLabel = "Open Tray",
                            Description = Properties.Resources.StripCartridgeMessage
                        };
                        break;
                    case ClientAttentionRequest.LoadPlateCartridgeCustom:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png", 
                            Title = Properties.Resources.StripCartridgeTitle,
                            PositiveButtonLabel = "Open Tray",
                            Description = Properties.Resources.StripCartridgeMessage
                        };
                        break;
                    // Assay completion here shows nothing and only sets Status to Ready.
                    // AssayComplete2 and AssayComplete3 further down handle completion together
                    // with the lid.
                    case ClientAttentionRequest.AssayComplete:
                        Status = SystemStatusChangeEventType.Ready;
                        break;
                    // Closes any open message boxes through the DialogService, then shows the
                    // door-closing timer dialog and disposes it once its show call returns.
                    // AutomationIsBlockingError treats ExitDialog as blocking, so under automation
                    // it first switches automation off.
                    case ClientAttentionRequest.ExitDialog:
                        {
                            base.DialogService.CloseMessageBoxWindows();
                            // The null test stops a second timer from being created while the
                            // first is being shown.
                            if (_timerView == null)
                            {
                                _timerView = new DoorClosingTimerViewModel();
                                _timerView.ExecuteShowWidgetDialog(StatusWidgetElement);
                                if (_timerView != null) _timerView.Dispose();
                                _timerView = null;
                            }
                            break;
                        }
                    // Tells the user to reopen the door after the timer closed. There is no cancel
                    // button.
                    case ClientAttentionRequest.ReOpenDoorTimerClosed:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png", 
                            Title = Properties.Resources.OpenDoorTitle,
                            Description = Properties.Resources.ReopenDoorMessage,
                            IsNegativeButtonVisible = false
                        };
                        break;
                    // Like AssayComplete: no dialog, and Status becomes Ready.
                    case ClientAttentionRequest.DoorHasNotbeenReOpened:
                        Status = SystemStatusChangeEventType.Ready;
                        break;
                    // Only a title is set. Description and positive button are left to
                    // MessageBoxViewModel, and the negative button is hidden.
                    case ClientAttentionRequest.CartridgeExpired:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png", 
                            Title = Properties.Resources.CartridgeLastUseTitle,
                            IsNegativeButtonVisible = false
                        };
                        break;
                    // Lets the user continue with an expired cartridge or cancel, showing the
                    // request's ExtraMessage as extra description. ExpiredPlate below offers
                    // "Ignore" in the same layout.
                    case ClientAttentionRequest.ExpiredCartridge:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = Properties.Resources.CartridgeExpiredTitle,
                            Description = Properties.Resources.CartridgeIsExpiredMessage, 
                            IsNegativeButtonVisible = true,
                            NegativeButtonLabel = GetCancelLabel(e),
                            PositiveButtonLabel = "Continue",
                            ExtraDescription = e.ExtraMessage
                        };
                        break;

                    case ClientAttentionRequest.ExpiredPlate:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = Properties.Resources.PlateExpiredTitle,
                            Description = Properties.Resources.PlateIsExpiredMessage, 
                            IsNegativeButtonVisible = true,
                            NegativeButtonLabel = GetCancelLabel(e),
                            PositiveButtonLabel = "Ignore",
                            ExtraDescription = e.ExtraMessage
                            
                        };
                        break;

                    case ClientAttentionRequest.LoadPlatePositioningException:
                        // Shows the dedicated plate orientation dialog, using the resolve, show,
                        // dispose and clear pattern of the dialog fields.
                        if (_plateOrientationErrorViewModel == null)
                        {
                            _plateOrientationErrorViewModel = ServiceLocator.Current.GetInstance<PlateOrientationErrorViewModel>();
                            _plateOrientationErrorViewModel.IsModal = true;
                            _plateOrientationErrorViewModel.ExecuteShowWidgetDialog(StatusWidgetElement);
                            if (_plateOrientationErrorViewModel != null)
                            {
                                _plateOrientationErrorViewModel.Dispose();
                                _plateOrientationErrorViewModel = null;
                            }
                        }
                        // Because of the ?. operator, there is no audit entry and no error when
                        // ComplianceService has no IProvideAuditTrail provider. Every audit write
                        // in this method uses the same form.
                        ComplianceService.Get<IProvideAuditTrail>()?.AddAuditTrailEntry("User closed Plate Orientation Error dialog");
                        break;

                    // Door-closing notice with both buttons hidden, so the user cannot answer it.
                    // The close cases below call ExecuteCloseWidgetDialog on the widget element.
                    case ClientAttentionRequest.DoorClosing:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = Properties.Resources.DoorClosingTitle,
                            Description = Properties.Resources.DoorClosingWaitMessage, 
                            IsNegativeButtonVisible = false,
                            IsPositiveButtonVisible = false
                        };
                        break;
                    // Four request names lead to the same button-less close-cover box. The door
                    // group and the cover-and-door group below work the same way with their own
                    // text.
                    case ClientAttentionRequest.CloseCover: case ClientAttentionRequest.Request_Close_Cover: case ClientAttentionRequest.Listen3:
                    case ClientAttentionRequest.CoverIsNotClosed:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = "Close Cover",
                            Description = "Please close the cover to prevent temperature loss",
                            IsNegativeButtonVisible = false,
                            IsPositiveButtonVisible = false
                        };
                        break;
                    case ClientAttentionRequest.CloseDoor: case ClientAttentionRequest.Request_Close_Door: case ClientAttentionRequest.CloseDoorToPreventTemperatureLoss: case ClientAttentionRequest.Listen2:
                    case ClientAttentionRequest.DoorIsNotClosed:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = "Close Door",
                            Description = "Please close the door to prevent temperature loss",
                            IsNegativeButtonVisible = false,
                            IsPositiveButtonVisible = false
                        };
                        break;
                    case ClientAttentionRequest.CloseCoverAndDoor: case ClientAttentionRequest.Request_Close_Cover_And_Door: case ClientAttentionRequest.Listen:
                    case ClientAttentionRequest.DoorCoverIsNotClosed:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = "Close Cover and Door",
                            Description = "Please close the door and the cover to prevent temperature loss",
                            IsNegativeButtonVisible = false,
                            IsPositiveButtonVisible = false
                        };
                        break;

                    // Door-closed style requests restore Status from _deviceStatus and close the
                    // open prompt. A new MessageBoxViewModel for the request is created only to
                    // call ExecuteCloseWidgetDialog on StatusWidgetElement, and messageWindow is
                    // nulled at once, so nothing is shown after the switch.
                    case ClientAttentionRequest.CloseCoverAndCloseDoorRequired2: case ClientAttentionRequest.DoorClosed: case ClientAttentionRequest.Desab3: case ClientAttentionRequest.Bad_Cover_With_Tray:
                    case ClientAttentionRequest.RequestDoorClosingOperation:
                        Status = _deviceStatus;
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest);
                        messageWindow.ExecuteCloseWidgetDialog(StatusWidgetElement);
                        messageWindow = null;
                        ComplianceService.Get<IProvideAuditTrail>()?.AddAuditTrailEntry("System closed Request Close Door dialog");
                        break;
                    // The same close step for cover-closed requests, without the Status restore.
                    case ClientAttentionRequest.ClosedCover: case ClientAttentionRequest.Desab: case ClientAttentionRequest.Bad_Door_With_Carousel:
                    case ClientAttentionRequest.RequestCoverClosingOperation:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest);
                        messageWindow.ExecuteCloseWidgetDialog(StatusWidgetElement);
                        messageWindow = null;
                        ComplianceService.Get<IProvideAuditTrail>()?.AddAuditTrailEntry("System closed Request Close Cover dialog");
                        break;
                    // The same close step for cover-and-door requests, also without the Status
                    // restore.
                    case ClientAttentionRequest.CloseCoverAndCloseDoorRequired: case ClientAttentionRequest.Desab2: case ClientAttentionRequest.Bad_Door_With_Tray:
                    case ClientAttentionRequest.RequestDoorCloverClosingOperation:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest);
                        messageWindow.ExecuteCloseWidgetDialog(StatusWidgetElement);
                        messageWindow = null;
                        ComplianceService.Get<IProvideAuditTrail>()?.AddAuditTrailEntry("System closed Request Close Cover And Door dialog");
                        break;

                    case ClientAttentionRequest.BarCodeOpenClosedError:
                        // Opens only when neither the cartridge barcode info dialog nor a
                        // cartridge barcode failure dialog is in progress. The audit entry is
                        // written only when this dialog was shown.
                        if (_cartridgeBarcodeInfoViewModel == null && _cartridgeBarcodeFailureActionViewModel == null)
                        {
                            _cartridgeBarcodeFailureActionViewModel =
                                ServiceLocator.Current.GetInstance<CartridgeBarcodeFailureActionViewModel>();
                            _cartridgeBarcodeFailureActionViewModel.IsModal = true;
                            _cartridgeBarcodeFailureActionViewModel.ExecuteShowWidgetDialog(StatusWidgetElement);
                            if (_cartridgeBarcodeFailureActionViewModel != null)
                                _cartridgeBarcodeFailureActionViewModel.Dispose();
                            _cartridgeBarcodeFailureActionViewModel = null;
                            ComplianceService.Get<IProvideAuditTrail>()?.AddAuditTrailEntry("User closed Cartridge Barcode Failure dialog");
                        }
                        break;

                    case ClientAttentionRequest.PlateBarCodeOpenClosedError:
                        // The plate counterpart: it waits for both the plate barcode info dialog
                        // and any earlier plate failure dialog to be gone.
                        if (_plateBarCodeInfoViewModel == null && _plateBarcodeFailureActionViewModel == null)
                        {
                            _plateBarcodeFailureActionViewModel =
                                ServiceLocator.Current.GetInstance<PlateBarcodeFailureActionViewModel>();
                            _plateBarcodeFailureActionViewModel.IsModal = true;
                            _plateBarcodeFailureActionViewModel.ExecuteShowWidgetDialog(StatusWidgetElement);
                            if (_plateBarcodeFailureActionViewModel != null)
                                _plateBarcodeFailureActionViewModel.Dispose();
                            _plateBarcodeFailureActionViewModel = null;
                            ComplianceService.Get<IProvideAuditTrail>()?.AddAuditTrailEntry("User closed No Plate Barcode error dialog");
                        }
                        break;

                    // Cartridge barcode read failure: a warning trace, Status set to Error, and a
                    // Retry box with no icon. The negative button is made visible, but its label
                    // is left to MessageBoxViewModel, unlike BarCodeReadError2 below.
                    case ClientAttentionRequest.BarCodeReadError:

                        TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}",
                            e.ClientAttentionRequest, e.MessageText);

                        Status = SystemStatusChangeEventType.Error;
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Title = "Cartridge Error",
                            PositiveButtonLabel = "Retry",
                            IsNegativeButtonVisible = true
                        };
                        break;
                    case ClientAttentionRequest.BarCodeReadError2:
                        TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}",
                            e.ClientAttentionRequest, e.MessageText);

                        Status = SystemStatusChangeEventType.Error;
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Title = "Cartridge Error",
                            PositiveButtonLabel = "Retry",
                            IsNegativeButtonVisible = true,
                            NegativeButtonLabel = GetCancelLabel(e)
                        };
                        break;

                    // Plate barcode failure. Status becomes Error before the trace, the reverse
                    // order of the cartridge cases, with the same result.
                    case ClientAttentionRequest.PlateBarCodeReadError:
                        Status = SystemStatusChangeEventType.Error;
                        TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}",
                            e.ClientAttentionRequest, e.MessageText);

                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Title = "Plate Error",
                            PositiveButtonLabel = "Retry",
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsNegativeButtonVisible = true
                        };
                        break;

                    case ClientAttentionRequest.BarCodeReadErrorAndImOK:
                        TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}", e.ClientAttentionRequest,
                            e.MessageText);
                        Status = SystemStatusChangeEventType.Error;
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Title = "Cartridge Error",
                            PositiveButtonLabel = "I'm Ready",
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsNegativeButtonVisible = true
                        };
                        break;

                    case ClientAttentionRequest.BarCodeReadErrorAndImOK2:
                        TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}", e.ClientAttentionRequest,
                            e.MessageText);
                        Status = SystemStatusChangeEventType.Error;
                        // Besides Status, this case and several that follow overwrite StepName
                        // with a short fixed text such as "Barcode", "Grippers" or "Load Error".
                        // It stays until a status event sets a new step text.
                        StepName = "Barcode";
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Title = "Barcode Error",
                            PositiveButtonLabel = "Retry",
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsNegativeButtonVisible = true
                        };
                        break;

                    // Four gripper barcode read error requests build the same Retry box titled
                    // "Gripper Error".
                    case ClientAttentionRequest.GripperBarcodeReadError:
                        TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}", e.ClientAttentionRequest,
                            e.MessageText);
                        Status = SystemStatusChangeEventType.Error;
                        StepName = "Grippers";
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Title = "Gripper Error",
                            PositiveButtonLabel = "Retry",
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsNegativeButtonVisible = true
                        };
                        break;

                    case ClientAttentionRequest.GripperBarcodeReadError2:
                        TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}", e.ClientAttentionRequest,
                            e.MessageText);
                        Status = SystemStatusChangeEventType.Error;
                        StepName = "Grippers";
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Title = "Gripper Error",
                            PositiveButtonLabel = "Retry",
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsNegativeButtonVisible = true
                        };
                        break;

                    case ClientAttentionRequest.GripperBarcodeReadError4:
                        TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}", e.ClientAttentionRequest,
                          e.MessageText);
                        Status = SystemStatusChangeEventType.Error;
                        StepName = "Grippers";
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Title = "Gripper Error",
                            PositiveButtonLabel = "Retry",
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsNegativeButtonVisible = true
                        };
                        break;

                    case ClientAttentionRequest.GripperBarcodeReadError3:
                        TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}", e.ClientAttentionRequest,
                        e.MessageText);
                        Status = SystemStatusChangeEventType.Error;
                        StepName = "Grippers";
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Title = "Gripper Error",
                            PositiveButtonLabel = "Retry",
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsNegativeButtonVisible = true
                        };
                        break;
                    // Communication failure: cancel only, no Retry.
                    case ClientAttentionRequest.GripperCommunicationsError:
                    {
                        TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}", e.ClientAttentionRequest, e.MessageText);
                        Status = SystemStatusChangeEventType.Error;
                        StepName = "Communication";
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Title = "Communication Error", 
                            IsPositiveButtonVisible = false, 
                            IsNegativeButtonVisible = true 
                        };
                        break;
                    }
                    // Unknown errors. The first two show only the negative button, the second
                    // relabelled "Ok". The 2a variant shows the positive button and leaves the
                    // negative one as MessageBoxViewModel sets it.
                    case ClientAttentionRequest.GripperCommunicationsError1:
                        {
                            TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}", e.ClientAttentionRequest, e.MessageText);
                            Status = SystemStatusChangeEventType.Error;
                            StepName = "Error";
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Title = "Unknown Error",
                                IsPositiveButtonVisible = false,
                                IsNegativeButtonVisible = true
                            };
                            break;
                        }
                    case ClientAttentionRequest.GripperCommunicationsError2:
                        {
                            TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}", e.ClientAttentionRequest, e.MessageText);
                            Status = SystemStatusChangeEventType.Error;
                            StepName = "Error";
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Title = "Unknown Error",
                                NegativeButtonLabel = "Ok",
                                IsPositiveButtonVisible = false,
                                IsNegativeButtonVisible = true
                            };
                            break;
                        }
                    case ClientAttentionRequest.GripperCommunicationsError2a:
                        {
                            TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}", e.ClientAttentionRequest, e.MessageText);
                            Status = SystemStatusChangeEventType.Error;
                            StepName = "Error";
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Title = "Unknown Error",
                                IsPositiveButtonVisible = true
                            };
                            break;
                        }
                    // Lid configuration and firmware errors: the positive button only, with its
                    // default label.
                    case ClientAttentionRequest.ConfigurationForLidError:
                    {
                        TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}", e.ClientAttentionRequest, e.MessageText);
                        Status = SystemStatusChangeEventType.Error;
                        StepName = "Error";
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Title = "Configuration Error",
                            IsPositiveButtonVisible = true
                        };
                        break;
                    }
                    case ClientAttentionRequest.FirmwareErrorForLid:
                        {
                            TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}", e.ClientAttentionRequest, e.MessageText);
                            Status = SystemStatusChangeEventType.Error;
                            StepName = "Error";
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Title = "Firmware Error",
                                IsPositiveButtonVisible = true
                            };
                            break;
                        }
                    // Cartridge load error offering "Open Tray" and a negative button with the
                    // default label.
                    case ClientAttentionRequest.BarCodeReadErrorLoad2:
                        {
                            TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}", e.ClientAttentionRequest, e.MessageText);
                            Status = SystemStatusChangeEventType.Error;
                            StepName = "Load Error";
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Title = "Cartridge Error",
                                PositiveButtonLabel = "Open Tray",
                                IsNegativeButtonVisible = true,
                                IsPositiveButtonVisible = true
                            };
                            break;
                        }
                    // Second-stage load errors let the user continue or cancel. The four gripper
                    // variants below are titled "Plate".
                    case ClientAttentionRequest.BarCodeReadError2Load2:
                        {
                            TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}", e.ClientAttentionRequest,
                                e.MessageText);
                            Status = SystemStatusChangeEventType.Error;
                            StepName = "Load Error";
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Title = "Cartridge",
                                PositiveButtonLabel = "Continue",
                                NegativeButtonLabel = GetCancelLabel(e),
                                IsNegativeButtonVisible = true
                            };
                            break;
                        }
                    // Abort notice with a single "OK" button. Status and StepName become Error and
                    // "Abort".
                    case ClientAttentionRequest.ActionAbortMessage:
                        {
                            TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}", e.ClientAttentionRequest,
                                e.MessageText);
                            Status = SystemStatusChangeEventType.Error;
                            StepName = "Abort";
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Title = "Action",
                                PositiveButtonLabel = "OK",
                                IsNegativeButtonVisible = false
                            };
                            break;
                        }
                    case ClientAttentionRequest.GripperBarcodeReadError1Load2:
                        {
                            TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}", e.ClientAttentionRequest,
                                e.MessageText);
                            Status = SystemStatusChangeEventType.Error;
                            StepName = "Load Error";
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Title = "Plate",
                                PositiveButtonLabel = "Continue",
                                NegativeButtonLabel = GetCancelLabel(e),
                                IsNegativeButtonVisible = true
                            };
                            break;
                        }
                    case ClientAttentionRequest.GripperBarcodeReadError2Load2:
                        {
                            TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}", e.ClientAttentionRequest,
                                e.MessageText);
                            Status = SystemStatusChangeEventType.Error;
                            StepName = "Load Error";
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Title = "Plate",
                                PositiveButtonLabel = "Continue",
                                NegativeButtonLabel = GetCancelLabel(e),
                                IsNegativeButtonVisible = true
                            };
                            break;
                        }
                    case ClientAttentionRequest.GripperBarcodeReadError3Load2:
                        {
                            TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}", e.ClientAttentionRequest,
                                e.MessageText);
                            Status = SystemStatusChangeEventType.Error;
                            StepName = "Load Error";
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Title = "Plate",
                                PositiveButtonLabel = "Continue",
                                NegativeButtonLabel = GetCancelLabel(e),
                                IsNegativeButtonVisible = true
                            };
                            break;
                        }
                    case ClientAttentionRequest.GripperBarcodeReadError4Load2:
                        {
                            TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}", e.ClientAttentionRequest,
                                e.MessageText);
                            Status = SystemStatusChangeEventType.Error;
                            StepName = "Load Error";
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Title = "Plate",
                                PositiveButtonLabel = "Continue",
                                NegativeButtonLabel = GetCancelLabel(e),
                                IsNegativeButtonVisible = true
                            };
                            break;
                        }
                    // The only barcode error case that leaves Status untouched. It offers cancel
                    // only.
                    case ClientAttentionRequest.BarCodeOpenClosedErrorLoad2:
                        TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}", e.ClientAttentionRequest,
                            e.MessageText);
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Title = "Cartridge Error",
                            IsPositiveButtonVisible = false,
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsNegativeButtonVisible = true
                        };
                        break;

                    // Plate error boxes with cancel only and no Retry. The two verify cases below
                    // reuse the same title and layout.
                    case ClientAttentionRequest.PlateBarCodeReadError2:
                        Status = SystemStatusChangeEventType.Error;
                        TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}", e.ClientAttentionRequest,
                            e.MessageText);
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Title = "Plate Error",
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsNegativeButtonVisible = true
                        };
                        break;

                    case ClientAttentionRequest.BarCodeVerifyCartridgeError:
                        Status = SystemStatusChangeEventType.Error;
                        TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}", e.ClientAttentionRequest,
                            e.MessageText);

                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Title = "Plate Error",
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsNegativeButtonVisible = true
                        };
                        break;

                    case ClientAttentionRequest.BarCodeVerifyPlateError:
                        Status = SystemStatusChangeEventType.Error;
                        TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}", e.ClientAttentionRequest,
                            e.MessageText);

                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Title = "Plate Error",
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsNegativeButtonVisible = true
                        };
                        break;


                    // Calibration warning: the request message goes into ExtraDescription under an
                    // empty description, with Continue, cancel and the tech-support hint. The name
                    // lacks "Error", so while automation runs this request is dropped before
                    // reaching here.
                    case ClientAttentionRequest.StartCalibrationWarningDialog:
                        {
                            Status = SystemStatusChangeEventType.Error;
                            TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}", e.ClientAttentionRequest, e.MessageText);
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                                Title = "Calibration Warning",
                                Description = "", 
                                ExtraDescription =  e.MessageText,
                                NegativeButtonLabel = GetCancelLabel(e), 
                                IsNegativeButtonVisible = true,
                                PositiveButtonLabel = "Continue", 
                                DisplayTechSupport = true
                            };
                            break;
                        }

                    // Calibration failure: cancel only, with the message in ExtraDescription. This
                    // name lacks "Error" as well, so AutomationIsBlockingError does not count it
                    // as blocking.
                    case ClientAttentionRequest.StartCalibrationFailureDialog:
                    {
                        Status = SystemStatusChangeEventType.Error;
                        TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}", e.ClientAttentionRequest, e.MessageText);
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = "Calibration Failure", 
                            ExtraDescription = e.MessageText,
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsNegativeButtonVisible = true,
                            IsPositiveButtonVisible = false 
                        };
                        break;
                    }


                    // Completion with a choice. Status becomes ProtocolFinished and StepName
                    // becomes "Ready", then the dedicated completion dialog is shown. After it
                    // closes, the user's WantToOpen answer is republished on
                    // ClientAttentionRequestedEvent_BG as either OpenTrayLidFromComplete or
                    // DoCloseLidFromComplete. That publish also reaches this handler, where
                    // neither value has a case, so only the trace runs there.
                    case ClientAttentionRequest.AssayComplete2:
                    {
                        Status = SystemStatusChangeEventType.ProtocolFinished;
                        StepName = "Ready";
                        TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}", e.ClientAttentionRequest, e.MessageText);
                        if (_assayCompleteActionViewModel == null)
                        {
                            _assayCompleteActionViewModel =
                                ServiceLocator.Current.GetInstance<AssayCompleteActionViewModel>();
                            _assayCompleteActionViewModel.IsModal = true;
                            _assayCompleteActionViewModel.ExecuteShowWidgetDialog(StatusWidgetElement);

                            if (_assayCompleteActionViewModel != null)
                            {
                                // WantToOpen is read before Dispose, because the view model is
                                // released right after the publish.
                                EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Publish(
                                    new ClientAttentionRequestedEventArgs(
                                        _assayCompleteActionViewModel.WantToOpen
                                            ? ClientAttentionRequest.OpenTrayLidFromComplete
                                            : ClientAttentionRequest.DoCloseLidFromComplete));
                                _assayCompleteActionViewModel.Dispose();
                                _assayCompleteActionViewModel = null;
                            }
                            ComplianceService.Get<IProvideAuditTrail>()?.AddAuditTrailEntry("User closed Assay Completion dialog");
                        }
                        break;
                    }

                    // Closes the lid directly instead of through the dialog
                    case ClientAttentionRequest.AssayComplete3:
                    {
                        // With no dialog, the close-lid request is published at once, the same
                        // request AssayComplete2 publishes when the user chooses not to open.
                        Status = SystemStatusChangeEventType.ProtocolFinished;
                        StepName = "Ready";
                        TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; {0}-{1}", e.ClientAttentionRequest, e.MessageText);

                        EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Publish(
                            new ClientAttentionRequestedEventArgs(ClientAttentionRequest.DoCloseLidFromComplete));

                        break;
                    }

                    // Marks the run finished with StepName "Ready" and shows nothing.
                    case ClientAttentionRequest.UserLoadNow:
                        Status = SystemStatusChangeEventType.ProtocolFinished;
                        StepName = "Ready";
                        break;
                    // Closes the open plate-load prompt with the same throwaway close step as the
                    // door and cover cases, but without an audit entry.
                    case ClientAttentionRequest.RequestPlateLoadCloseWindow:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest);
                        messageWindow.ExecuteCloseWidgetDialog(StatusWidgetElement);
                        messageWindow = null;
                        break;

                    // Four requests share the home-tray prompt, where the user can only confirm.
                    case ClientAttentionRequest.ClickOKToHomeTray: case ClientAttentionRequest.Request_Click_OK_Before_Home: case ClientAttentionRequest.UnableToHome:
                    case ClientAttentionRequest.TransportingPlates:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png",
                            Title = "Home Tray",
                            Description = "Please Press Ok when it is safe to home the tray.",
                            IsNegativeButtonVisible = false
                        };
                        break;

                    // A close step like RequestPlateLoadCloseWindow, for the transporting-plates
                    // request.
                    case ClientAttentionRequest.TransportingPlatesCloseWindow:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest);
                        messageWindow.ExecuteCloseWidgetDialog(StatusWidgetElement);
                        messageWindow = null;
                        break;

                    // Interrupt prompt with three answers: "Eject Plate", "Skip Pause" on the
                    // second positive button, and a cancel label from GetCancelLabel.
                    case ClientAttentionRequest.InterruptCartridgeRequest:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png", 
                            Title = Properties.Resources.InterruptRequestTitle,
                            PositiveButtonLabel = "Eject Plate",
                            Positive2ButtonLabel = "Skip Pause",
                            NegativeButtonLabel = GetCancelLabel(e),
                            IsPositive2ButtonVisible = true,
                            Description = Properties.Resources.InterruptRequestMessage,
                            IsNegativeButtonVisible = true
                        };
                        break;
                    // Asks whether to pause the assay. The cancel label is a fixed "Cancel" here
                    // instead of GetCancelLabel.
                    case ClientAttentionRequest.InterruptCartridgePauseRequest:
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png", 
                            Title = Properties.Resources.InterruptRequestTitle,
                            PositiveButtonLabel = "Pause Assay",
                            NegativeButtonLabel = "Cancel",
                            Description = Properties.Resources.InterruptRequestMessage,
                            IsNegativeButtonVisible = true
                           
                        };
                        break;
                    // Assay paused: Status becomes Pause, and the box offers "Resume" and shows a
                    // timer. The negative button is visible with its default label. The variant
                    // numbered 1 below shows the second timer and the description warning instead.
                    case ClientAttentionRequest.InterruptCartridgeRequestProcessing:
                        Status = SystemStatusChangeEventType.Pause;

                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png", 
                            Title = Properties.Resources.AssayIsPausedTitle,
                            PositiveButtonLabel = "Resume",
                            Description = Properties.Resources.InterruptRequestMessage,
                            IsNegativeButtonVisible = true,
                            DisplayTimer = true
                            
                        };
                        break;

                    case ClientAttentionRequest.InterruptCartridgeRequestProcessing1:
                        Status = SystemStatusChangeEventType.Pause;

                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png", 
                            Title = Properties.Resources.AssayIsPausedTitle,
                            PositiveButtonLabel = "Resume",
                            Description = Properties.Resources.InterruptRequestMessage,
                            IsNegativeButtonVisible = true,
                            DisplayTimer2 = true,
                            DescriptionWarning = true
                        };
                        break;

                    // Paused for a manual plate swap, with the utility-plate and cell-plate images
                    // chosen by well count.
                    case ClientAttentionRequest.InterruptCartridgeRequestManual:
                        {
                            Status = SystemStatusChangeEventType.Pause;
                            string removeUtilityPlateImageManual = "Runtime remove utility plate.png";
                            if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                            {
                                removeUtilityPlateImageManual = "Runtime remove utility plate 24Flex.png";
                            }
                            string loadCellPlateImageManual = "Runtime load cell plate.png";
                            if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                            {
                                loadCellPlateImageManual = "Runtime load cell plate 24Flex.png";
                            }
                            messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                            {
                                Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png", 
                                Title = Properties.Resources.PlateRequestTitle,
                                PositiveButtonLabel = "Load Cell Plate",
                                Description = Properties.Resources.InterruptRequestMessage,
                                IsNegativeButtonVisible = true,
                                Image1Name = removeUtilityPlateImageManual,
                                Image2Name = loadCellPlateImageManual
                            };
                            break;
                        }

                    // Paused with a choice between loading a utility plate and skipping the pause.
                    case ClientAttentionRequest.InterruptCartridgeRequestManual1:
                        Status = SystemStatusChangeEventType.Pause;
                        messageWindow = new MessageBoxViewModel(e.ClientAttentionRequest)
                        {
                            Icon = "/XFE.Presentation.Styles;component/Images/24well-icon.png", 
                            Title = Properties.Resources.InterruptRequestTitle,
                            PositiveButtonLabel = "Load Utility Plate",
                            IsNegativeButtonVisible = true,
                            Positive2ButtonLabel = "Skip Pause",
                            IsPositive2ButtonVisible = true
                        };
                        break;

                    // Paused while the user enters a plate barcode in the dedicated dialog. While
                    // that dialog is in progress, a PlateBarCodeOpenClosedError request shows
                    // nothing because of its own null tests.
                    case ClientAttentionRequest.InterruptCartridgeRequestManualBarcode:
                        Status = SystemStatusChangeEventType.Pause;
                        if (_plateBarCodeInfoViewModel == null)
                        {
                            _plateBarCodeInfoViewModel =
                                ServiceLocator.Current.GetInstance<RequestPlateBarCodeInfoViewModel>();
                            _plateBarCodeInfoViewModel.IsModal = true;
                            _plateBarCodeInfoViewModel.ExecuteShowWidgetDialog(StatusWidgetElement);
                            if (_plateBarCodeInfoViewModel != null) _plateBarCodeInfoViewModel.Dispose();
                            _plateBarCodeInfoViewModel = null;
                            ComplianceService.Get<IProvideAuditTrail>()?.AddAuditTrailEntry("User closed Request Plate Barcode Info dialog");
                        }
                        break;

                    // The cartridge counterpart: while this dialog is in progress,
                    // BarCodeOpenClosedError opens nothing.
                    case ClientAttentionRequest.InterruptCartridgeRequestManualBarcode1:
                        Status = SystemStatusChangeEventType.Pause;
                        if (_cartridgeBarcodeInfoViewModel == null)
                        {
                            _cartridgeBarcodeInfoViewModel =
                                ServiceLocator.Current.GetInstance<RequestCartridgeBarcodeInfoViewModel>();
                            _cartridgeBarcodeInfoViewModel.IsModal = true;
                            _cartridgeBarcodeInfoViewModel.ExecuteShowWidgetDialog(StatusWidgetElement);
                            if (_cartridgeBarcodeInfoViewModel != null) _cartridgeBarcodeInfoViewModel.Dispose();
                            _cartridgeBarcodeInfoViewModel = null;
                            ComplianceService.Get<IProvideAuditTrail>()?.AddAuditTrailEntry("User closed Request Cartridge Barcode Info dialog");
                        }
                        break;

                    case ClientAttentionRequest.InterruptCartridgeRequestManualBarcode2:
                        Status = SystemStatusChangeEventType.Pause;
                        if (_kitBarcodeInfoViewModel == null)
                        {
                            _kitBarcodeInfoViewModel =
                                ServiceLocator.Current.GetInstance<RequestKitBarcodeInfoWindowViewModel>();
                            _kitBarcodeInfoViewModel.IsModal = true;
                            // Fill is called only when ExtraMessage has at least one character,
                            // preloading the dialog with it. With an empty string, the dialog
                            // opens without that step.
                            if (e.ExtraMessage.Length > 0)
                            {
                                _kitBarcodeInfoViewModel.Fill(e.ExtraMessage);
                            }
                            _kitBarcodeInfoViewModel.ExecuteShowWidgetDialog(StatusWidgetElement);
                            if (_kitBarcodeInfoViewModel != null) _kitBarcodeInfoViewModel.Dispose();
                            _kitBarcodeInfoViewModel = null;
                            ComplianceService.Get<IProvideAuditTrail>()?.AddAuditTrailEntry("User closed Request Kit Barcode Info dialog");
                        }
                        break;
                    case ClientAttentionRequest.ControllerMustbeRebooted:
                        Status = SystemStatusChangeEventType.Pause;
                        if (_controllerMustBeRebootedViewModel == null)
                        {
                            _controllerMustBeRebootedViewModel =
                                ServiceLocator.Current.GetInstance<ControllerMustBeRebootedViewModel>();
                            _controllerMustBeRebootedViewModel.IsModal = true;
                            _controllerMustBeRebootedViewModel.ExecuteShowWidgetDialog(StatusWidgetElement);
                            // The audit entry records SelectectedRebootOption, so it is written
                            // after the dialog closes but before the view model is disposed and
                            // released.
                            ComplianceService.Get<IProvideAuditTrail>()?.AddAuditTrailEntry("User closed Controller Must Be Rebooted dialog, answering " + _controllerMustBeRebootedViewModel?.SelectectedRebootOption);
                            _controllerMustBeRebootedViewModel?.Dispose();
                            _controllerMustBeRebootedViewModel = null;
                        }
                        break;
                    // Two request names open the service log. InitializeInfo runs before the
                    // dialog is shown.
                    case ClientAttentionRequest.ShowServiceLog:
                    case ClientAttentionRequest.ViewServiceLog2:
                        Status = SystemStatusChangeEventType.Pause;
                        if (_serviceLogWindowViewModel == null)
                        {
                            _serviceLogWindowViewModel =
                                ServiceLocator.Current.GetInstance<ServiceLogWindowViewModel>();
                            _serviceLogWindowViewModel.IsModal = true;
                            _serviceLogWindowViewModel.InitializeInfo();
                            _serviceLogWindowViewModel.ExecuteShowWidgetDialog(StatusWidgetElement);
                            if (_serviceLogWindowViewModel != null) _serviceLogWindowViewModel.Dispose();
                            _serviceLogWindowViewModel = null;
                            ComplianceService.Get<IProvideAuditTrail>()?.AddAuditTrailEntry("User closed Service Log dialog");
                        }
                        break;
                    // Seven request names share the tray temperature alarm dialog. Unlike most
                    // error cases, this one sets no Status.
                    case ClientAttentionRequest.FatalError: case ClientAttentionRequest.InvalidTempDetected: case ClientAttentionRequest.TemperatureError: case ClientAttentionRequest.SetOverlayInfo: case ClientAttentionRequest.Request_Temperature_Out_Of_Range: case ClientAttentionRequest.TemperatureOutofRange:
                    case ClientAttentionRequest.TemperatureAlarm:
                        if (_trayTemperatureAlarmStatusViewModel == null)
                        {
                            _trayTemperatureAlarmStatusViewModel =
                                ServiceLocator.Current.GetInstance<TrayTemperatureAlarmStatusViewModel>();
                            _trayTemperatureAlarmStatusViewModel.IsModal = true;
                            _trayTemperatureAlarmStatusViewModel.ExecuteShowWidgetDialog(StatusWidgetElement);
                            if (_trayTemperatureAlarmStatusViewModel != null)
                                _trayTemperatureAlarmStatusViewModel.Dispose();
                            _trayTemperatureAlarmStatusViewModel = null;

                            ComplianceService.Get<IProvideAuditTrail>()?.AddAuditTrailEntry("User closed Tray Temperature Alarm dialog");
                        }
                        break;

                    case ClientAttentionRequest.ShowReportGeneratorUpdateDialog:
                        // Runs only for the to-service event type and only when it carries data.
                        // The data is taken as a ReportGeneratorMassUpdatePackage, its Updates
                        // become the update candidates, and the yes and no commands are passed
                        // through as callbacks.
                        eServicesEventArgs = e as ClientAttentionToServiceRequestedEventArgs;
                        if (eServicesEventArgs != null && eServicesEventArgs.Data != null)
                        {
                            ReportGeneratorMassUpdatePackage updates =
                                eServicesEventArgs.Data as ReportGeneratorMassUpdatePackage;
                            _rgUpdateViewModel = new ReportGeneratorUpdateViewModel
                            {
                                UpdateCandidates = updates.Updates,
                                YesCallback = eServicesEventArgs.YesCommand,
                                NoCallback = eServicesEventArgs.NoCommand,
                                MessageText = eServicesEventArgs.MessageText
                            };
                            ReportGeneratorUpdateDialog rgDialog = new ReportGeneratorUpdateDialog();
                            // The view model asks for its window to close through ClosingRequest.
                            // The handler captures rgDialog, so each request's window closes
                            // itself.
                            _rgUpdateViewModel.ClosingRequest +=
                                (sender, args) => { rgDialog.Close(); };
                            rgDialog.DataContext = _rgUpdateViewModel;
                            // Owned by the application's main window and centred on it. ShowDialog
                            // blocks until the window closes, and only then is the audit entry
                            // written.
                            rgDialog.Owner = Application.Current.MainWindow;
                            rgDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                            rgDialog.ShowDialog();
                            ComplianceService.Get<IProvideAuditTrail>()?.AddAuditTrailEntry("User or system has closed Report Generator Update dialog");
                        }
                        break;
                    case ClientAttentionRequest.DataTransferInitiated:
                    case ClientAttentionRequest.RebootRequested:
                        // The content service asks before it deploys content found on a drive or the web, and
                        // before it reboots for deployed content; the callback of the answer given gets the package.
                        eServicesEventArgs = e as ClientAttentionToServiceRequestedEventArgs;
                        // Only the to-service event type can carry an answer back; other args
                        // reach no dialog. The DialogService question uses the request's own
                        // button labels and falls back to "Yes" and "No" when they are null.
                        if (eServicesEventArgs != null)
                        {
                            // The answer picks YesCommand or NoCommand, which is then invoked with
                            // the request's Data. A missing command is skipped by the ?. call.
                            bool yes = DialogService.Question("Content Update", eServicesEventArgs.MessageText, eServicesEventArgs.PositiveButtonLabel ?? "Yes", eServicesEventArgs.NegativeButtonLabel ?? "No");
                            (yes ? eServicesEventArgs.YesCommand : eServicesEventArgs.NoCommand)?.Invoke(eServicesEventArgs.Data);
                        }
                        break;
                    default:
                        break;
                }

                // Shared tail for every case that built a message box.
                if (messageWindow != null)
                {
                    if (_timerView != null)
                    {
                        // An open door-closing timer is closed first, and that closing is audited.
                        _timerView.ExecuteCloseWidgetDialog(null);
                        ComplianceService.Get<IProvideAuditTrail>()?.AddAuditTrailEntry("System closed Timer dialog automatically");
                    }

                    // if in test mode, assign the owner to the active usage window
                    if (e.IsTestMessage && messageWindow != null)
                    {
                        // Test messages are owned by the service proxy's first usage window. The
                        // as cast yields null when that object is not a Window.
                        messageWindow.Owner = ServiceProxy.FirstUsageWindow as Window;
                    }

                    // Shown over StatusWidgetElement. The audit entry below is written when this
                    // call returns and records the box's Title and its own Status property, which
                    // belongs to the MessageBoxViewModel, not to this view model.
                    messageWindow?.ExecuteShowWidgetDialog(StatusWidgetElement);
                    ComplianceService.Get<IProvideAuditTrail>()?.AddAuditTrailEntry(string.Format("User closed {0} dialog, from {1}", messageWindow?.Title, messageWindow?.Status));
                    // Cleared so that the next handler run starts without a box.
                    messageWindow = null;

                }
                
            }
            catch (Exception ex)
            {
                // Any exception inside the try, from a dialog or a service call, goes to
                // ExceptionHelper, and the handler ends without showing further dialogs.
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Chooses the cancel button text. A test message, checked first, gets "Cancel Test".
        /// Otherwise the service proxy is resolved from the ServiceLocator on each call: "Cancel
        /// Assay" while it reports a running protocol, and "Cancel" when it does not.
        /// </summary>
        private string GetCancelLabel(ClientAttentionRequestedEventArgs e)
        {
            if (e.IsTestMessage)
                return "Cancel Test";

            IXFEServiceProxy svc = ServiceLocator.Current.GetInstance<IXFEServiceProxy>();
            if (svc.IsProtocolRunning)
                return "Cancel Assay";
            return "Cancel";
        }

        /// <summary>
        /// Decides which requests still reach the user while automation runs. A request is blocking
        /// when its enum name contains "Error" (a case-sensitive comparison) or when it is
        /// ExitDialog. StartCalibrationWarningDialog is excluded by name. For example,
        /// BarCodeReadError and GripperCommunicationsError2 are blocking, while
        /// StartGripperFailureDialog and LoadPlatePositioningException are not. Each blocking
        /// result is traced as an error.
        /// </summary>
        private bool AutomationIsBlockingError(ClientAttentionRequestedEventArgs e) {
            bool isBlocking = false;
            var attentionRequest = e.ClientAttentionRequest;
            // An enum value with no name of its own turns into digits through ToString, so this
            // test never counts it as blocking.
            if (attentionRequest.ToString().Contains("Error") && attentionRequest != ClientAttentionRequest.StartCalibrationWarningDialog) { 
                isBlocking = true;
            }
            if (attentionRequest == ClientAttentionRequest.ExitDialog) {
                isBlocking = true;
            }
            if (isBlocking) { 
                TraceHelper.WriteError("AutomationIsBlockingError; Client Attention Automation Error: {0}-{1}", attentionRequest, e.MessageText);
            }
            return isBlocking;
        }

        /// <summary>
        /// Appends a StatusUpdate to StatusMessages on the dispatcher thread. When called from
        /// another thread, it queues itself with the same arguments and returns, so the entry
        /// appears once the dispatcher reaches it. Calls queued at the same priority keep their
        /// order. Application.Current must exist for either path.
        /// </summary>
        private void AddUpdateMessage(string id, string message)
        {
            // CheckAccess is false off the dispatcher thread. The queued call re-enters this
            // method, where the check then passes.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                // Queued at Normal priority, in the priority-first form Mono's WindowsBase implements.
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => AddUpdateMessage(id, message)));
            }
            else
            {
                // TimeStamp is the elapsed time since _startTime in seconds, rounded to three
                // decimals and formatted in the current culture. For example, 12345.6789 ms gives
                // 12.3456789 s, which rounds to 12.346 and is shown as "12.346", or as "12,346"
                // under a culture that uses a decimal comma.
                StatusMessages.Add(new StatusUpdate()
                {
                    Id = id,
                    Message = message,
                    TimeStamp = Math.Round((DateTime.Now - _startTime).TotalMilliseconds / 1000, 3).ToString(CultureInfo.CurrentCulture)
                });
            }
        }

        /// <summary>
        /// Inserts a space before each capital letter that directly follows a lowercase one, so
        /// "UnLoadPlate" becomes "Un Load Plate". A capital after another capital or after a digit
        /// is not split, so "QCPlate" and "Load2Plate" stay unchanged.
        /// </summary>
        private string SplitCamelCase(string input)
        {
            return Regex.Replace(input, "(?<=[a-z])([A-Z])", " $1", RegexOptions.Compiled);
        }
        #endregion Private Methods

        #region Public Properties
        /// <summary>
        /// The widget name shown is the current step text. The StepName setter raises the Name
        /// change itself.
        /// </summary>
        public override string Name
        {
            get { return StepName; }
        }

        private string _stepName;
        public string StepName
        {
            get { return _stepName; }
            // An unchanged value returns early. A real change notifies both StepName and Name,
            // because Name reads StepName.
            set
            {
                if (_stepName == value) 
                    return;

                _stepName = value;
                RaisePropertyChanged(() => StepName);
                RaisePropertyChanged(() => Name);
            }
        }

        private SystemStatusChangeEventType _status;
        public SystemStatusChangeEventType Status
        {
            get { return _status; }
            // Equal values are ignored. A change notifies Status and StatusIcon; StatusIcon does
            // not read Status directly, so this only prompts the view to read it again.
            set
            {
                if (_status == value) 
                    return;

                _status = value;
                RaisePropertyChanged(() => Status);
                RaisePropertyChanged(() => StatusIcon);
            }
        }

        /// <summary>
        /// Computes the status label from the inherited connection flags and the temperature state.
        /// Connected and not connecting gives "Ready", any state with IsSystemConnecting gives
        /// "Starting Up", and neither connected nor connecting gives "Disconnected". A "Ready"
        /// result becomes "Temp Warning" once a reading has arrived and lies outside the configured
        /// band.
        /// </summary>
        public string StatusIcon
        {
            get
            {
                // Set as starting...
                string status = "Starting Up";

                // Then, at each line, if this statement is true, it sets the value, if false, it leaves it alone.
                // Finally, it displays what we want...
                if (IsSystemConnected && !IsSystemConnecting)
                    status = "Ready";
                else if (IsSystemConnected && IsSystemConnecting)
                    status = "Starting Up";
                else if (!IsSystemConnected && IsSystemConnecting)
                    status = "Starting Up";
                else if (IsSystemConnected && !IsSystemConnecting && !IsBarCodeConnected)
                    status = "Starting Up";
                else if (!IsSystemConnected && !IsSystemConnecting)
                    status = "Disconnected";
                else if (IsSystemConnected && !IsSystemConnecting && IsBarCodeConnected)
                    status = "Ready";

                // The warning needs both a value outside the band and IsTemperatureInitialized, so
                // the 0 held before the first non-zero reading never triggers it. "Starting Up"
                // and "Disconnected" are never replaced. With target 37 and drift 0.5, a reading
                // of 38.0 turns "Ready" into "Temp Warning".
                if (status == ("Ready") && IsTemperatureNotInRange && IsTemperatureInitialized)
                    status = "Temp Warning";

                return status;
            }
        }


        /// <summary>
        /// Set by the first non-zero temperature reading and never cleared in this class. The
        /// property has no setter, so CurrentTemp raises its change notification itself.
        /// </summary>
        private bool _isTempInitialized = false;
        public bool IsTemperatureInitialized
        {
            get { return _isTempInitialized; }
        }

        /// <summary>
        /// Out of range means strictly below target minus drift or strictly above target plus
        /// drift; the bounds themselves count as in range. With target 37 and drift 0.5, 36.5 and
        /// 37.5 are in range, while 36.4 and 37.6 are not. The test uses the rounded value stored
        /// by CurrentTemp, so a reading of 37.54 is stored as 37.5 and passes.
        /// </summary>
        public bool IsTemperatureNotInRange
        {
            get { return _currentTemp < TrayTargetTemperature - TrayTargetTemperatureDrift || _currentTemp > TrayTargetTemperature + TrayTargetTemperatureDrift; }
        }

        private double _currentTemp;
        public double CurrentTemp
        {
            get { return _currentTemp; }
            set
            {
                // A zero reading leaves IsTemperatureInitialized as it was, but it is still stored
                // below and counts as out of range for any band that excludes 0.
                if (value != 0)
                {
                    _isTempInitialized = true;
                    RaisePropertyChanged(() => IsTemperatureInitialized);
                }

                // Stored with one decimal, using Math.Round's default round-half-to-even. For
                // example, 37.25 is stored as 37.2 and 36.75 as 36.8.
                _currentTemp = Math.Round(value, 1);
                RaisePropertyChanged(() => CurrentTemp);
                // These notifications are raised before ReloadProperties. A target or drift
                // changed in configuration is therefore reflected in IsTemperatureNotInRange and
                // StatusIcon from the following reading on, while the reload itself raises the
                // target and drift notifications.
                RaisePropertyChanged(() => IsTemperatureNotInRange);
                RaisePropertyChanged(() => StatusIcon);

                // Like the rest of this setter, this runs on the thread that published the
                // temperature event.
                ReloadProperties();
            }
        }

        private double _trayTargetTemperature;
        public double TrayTargetTemperature
        {
            get { return _trayTargetTemperature; }
            // No equality check: every assignment, including each configuration reload, raises a
            // change notification. IsTemperatureNotInRange is not notified again from here.
            set
            {
                _trayTargetTemperature = value;
                RaisePropertyChanged(() => TrayTargetTemperature);
            }
        }

        private double _trayTargetTemperatureDrift;
        public double TrayTargetTemperatureDrift
        {
            get { return _trayTargetTemperatureDrift; }
            // Same behaviour as TrayTargetTemperature: every assignment notifies, and the range
            // flag is not notified again.
            set
            {
                _trayTargetTemperatureDrift = value;
                RaisePropertyChanged(() => TrayTargetTemperatureDrift);
            }
        }

        private bool _isSimulatedDevice;
        /// <summary>
        /// Reads come from XfeSettings.IsSimulationMode. An assignment stores the value into
        /// _isSimulatedDevice and raises a change notification when it differs from the stored
        /// value.
        /// </summary>
        public bool IsSimulatedDevice
        {
            get { return XfeSettings.IsSimulationMode; }
            set
            {
                if (_isSimulatedDevice == value) 
                    return;

                _isSimulatedDevice = value;
                RaisePropertyChanged(() => IsSimulatedDevice);
            }
        }

        private LEDColor _statusLEDColor;
        public LEDColor StatusLEDColor
        {
            get { return _statusLEDColor; }
            // No equality check: every LED color event raises a notification.
            set
            {
                _statusLEDColor = value;
                RaisePropertyChanged(() => StatusLEDColor);
            }
        }

        /// <summary>
        /// The element passed to every ExecuteShowWidgetDialog and ExecuteCloseWidgetDialog call in
        /// this class. It is assigned from outside and is null until then.
        /// </summary>
        public FrameworkElement StatusWidgetElement { get; set; }
        /// <summary>
        /// Created once in the constructor and only appended to by AddUpdateMessage. Nothing in
        /// this class removes entries.
        /// </summary>
        public ObservableCollection<StatusUpdate> StatusMessages { get; private set; }
        #endregion Public Properties

        #region Private Methods
        /// <summary>
        /// Traces every automation state message. On InitializedState it also publishes the current
        /// Status on SystemStatusSendEvent. That value can be a temporary one, such as Error, Pause
        /// or AutomationModeChange, left by the handlers above.
        /// </summary>
        private void OnAutomationStateChangeEvent(AutomationStateChangeEventArgs args)
        {
            TraceHelper.WriteInfo("OnAutomationStateChangeEvent; " + args.Message);

            if (args.Status == AutomationStateChangeEventType.InitializedState) { 
                this.EventAggregator.GetEvent<SystemStatusSendEvent>().Publish(this.Status);
            }

        }
        #endregion Private Methods
    }
}
