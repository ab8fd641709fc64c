/*
 * Exposes the instrument's assay workflow as a single-instance WCF service: clients load
 * templates, start or cancel runs and confirm tray loading and unloading, then poll status and
 * accumulated errors. Client commands are checked against the current AutomationStateMachine
 * state; accepted ones either tell the instrument service to continue through
 * IXFEServiceProxy.ContinueAssay(0) or publish an AutomationStateChangeEvent on the Prism event
 * aggregator. Instrument-side progress comes back through subscribed aggregator events, whose
 * handlers drive state-machine transitions, keep TrayStatus in step and append messages to the
 * shared static ErrorList. Client-attention events are ignored until a system-status event marks
 * the service initialized.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.ServiceModel;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using System.ComponentModel.Composition;
using System.IO;

using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Events.AutomationService;
using MIRONO.Infrastructure.Interfaces.Services;

namespace XFeAutomationService
{
    /// <summary>
    /// InstanceContextMode.Single makes WCF route every client call to one AutomationService
    /// object, so TrayStatus and the lazily resolved services are shared by all clients, just as
    /// the static fields below are.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class AutomationService : IAutomationService
    {
        /// <summary>
        /// The order matters: the state machine must exist before any handler can call Request on
        /// it, and the subscriptions in InitializeEvents must be in place before Initialize
        /// publishes the status request, so that a status event raised in reply can reach the
        /// handlers that set the initialized flag.
        /// </summary>
        public AutomationService()
        {
            stateMachine = new AutomationStateMachine();

            // Start the state machine
            stateMachine.Start(); // this will set the state to Ready

            TraceHelper.WriteInfo("Constructor; Creating AutomationService with initial state of Ready");

            InitializeEvents();

            Initialize();
        }

        /// <summary>
        /// Resolved lazily from the CommonServiceLocator on first read and cached; the setter lets
        /// a caller supply an aggregator before that first read.
        /// </summary>
        protected IEventAggregator EventAggregator
        {
            set { _eventAggregator = value; }
            get { return _eventAggregator ?? (_eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>()); }
        }

        /// <summary>
        /// Returns null instead of resolving when no service locator has been set. Initialize
        /// checks for that null, but the command methods and warning handlers call ContinueAssay on
        /// it directly.
        /// </summary>
        protected IXFEServiceProxy ServiceProxy
        {
            get
            {
                if (ServiceLocator.Current == null)
                    return null;

                return _serviceProxy ?? (_serviceProxy = ServiceLocator.Current.GetInstance<IXFEServiceProxy>());
            }
            set
            {
                _serviceProxy = value;
            }
        }

        /// <summary>
        /// The [Import] lets MEF composition inject the configuration service through the setter;
        /// if nothing was injected, the getter falls back to the service locator on first use and
        /// caches the result.
        /// </summary>
        [Import]
        protected IConfigurationService ConfigurationService
        {
            get { return _configurationService ?? (_configurationService = ServiceLocator.Current.GetInstance<IConfigurationService>()); }
            set { _configurationService = value; }
        }

        #region IAutomationService Members

        /// <summary>
        /// Echoes the argument back in a fixed sentence, e.g. 5 gives "You entered: 5"; it touches
        /// no instrument state.
        /// </summary>
        public string GetData(int value)
        {
            return string.Format("You entered: {0}", value);
        }

        /// <summary>
        /// Joins every accumulated error, each followed by a newline, so a list holding "A" and "B"
        /// yields "A\nB\n" and an empty list yields an empty string. Nothing in this class removes
        /// entries, so each call returns the full history since the list was created.
        /// </summary>
        public string GetErrors()
        {
            string errors = string.Empty;
            foreach (string error in ErrorList)
            {
                errors += error + "\n";
            }
            return errors;
        }
        /// <summary>
        /// Returns the state machine's own Status text and not the enum name of its State.
        /// </summary>
        public string GetStatus()
        {
            return stateMachine.Status;
        }

        /// <summary>
        /// Holds the last tray position this class recorded, set by the load/unload commands, the
        /// warning handlers and the client-attention cases; it is not read from the instrument on
        /// each call.
        /// </summary>
        public TrayStatus TrayStatus { get; set; }

        /// <summary>
        /// Reports the cached TrayStatus as its enum name, e.g. "Closed", without querying the
        /// hardware.
        /// </summary>
        public string GetTrayStatus()
        {
            return TrayStatus.ToString();
        }

        /// <summary>
        /// Unlike the cached property, this asks the instrument proxy for the live tray position
        /// and maps IsTrayOpen false to Closed and true to Opened.
        /// </summary>
        private TrayStatus GetTrayState()
        {
            if (!ServiceProxy.IsTrayOpen)
            {
                return TrayStatus.Closed;
            }
            else
            {
                return TrayStatus.Opened;
            }
        }

        /// <summary>
        /// A tray-open request is accepted in three cases: Paused, MoveCartridgeToInstrument, or
        /// ReadAssay while the cached tray is Closed. So ReadAssay with the tray already Opened is
        /// refused, added to ErrorList and answered with false.
        /// </summary>
        public bool OpenTray()
        {
            if (stateMachine.State == XFeState.Paused || stateMachine.State == XFeState.MoveCartridgeToInstrument ||
               (stateMachine.State == XFeState.ReadAssay && TrayStatus == TrayStatus.Closed))
            {
                TraceHelper.WriteInfo("OpenTray; Automation Service Calling Continue Assay");
                // This only tells the instrument to proceed; neither TrayStatus nor the state
                // machine changes here, and they are updated later when the matching
                // client-attention request, such as ReadCartridgeBarcode, arrives.
                ServiceProxy.ContinueAssay(0);
            }
            else
            {
                string errMsg = string.Format("Open Tray Error!!! Illegal Transition: Current State: {0}, Tray Status: {1}.", stateMachine.State.ToString(), TrayStatus.ToString());
                ErrorList.Add(errMsg);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Accepted only in CartridgeToInstrument. The instrument is told to continue first, then
        /// the state machine takes the TrayClosed transition and the cached tray is marked Closed;
        /// any other state records an error and returns false.
        /// </summary>
        public bool LoadCartridge()
        {
            if (stateMachine.State == XFeState.CartridgeToInstrument)
            {
                // signal the XFeService that we have loaded the Cartridge
                TraceHelper.WriteInfo("LoadCartridge; Automation Service Calling Continue Assay");
                ServiceProxy.ContinueAssay(0);

                //update SM
                stateMachine.Request(AutomationTransition.TrayClosed);
                TrayStatus = TrayStatus.Closed;
            }
            else
            {
                string errMsg = "Load Cartridge Error!!! Illegal Transition: Current State: " + stateMachine.State.ToString();
                ErrorList.Add(errMsg);
                return false;
            }
            return true;
        }

        public bool LoadCellPlate()
        {
            if (stateMachine.State == XFeState.CellPlateToInstrument)
            {
                // signal the XFeService that we have loaded the Cartridge & Cell Plate (and Tips)
                TraceHelper.WriteInfo("LoadCellPlate; Automation Service Calling Continue Assay");
                // Same pattern as LoadCartridge, but the state machine moves on with
                // WaitForSecondaryScan; a later TurnOnHomogenizer protocol event takes it on to
                // SecondaryScan.
                ServiceProxy.ContinueAssay(0);

                //update SM
                stateMachine.Request(AutomationTransition.WaitForSecondaryScan);
                TrayStatus = TrayStatus.Closed;
            }
            else
            {
                string errMsg = "Load Cell Plate Error!!! Illegal Transition: Current State: " + stateMachine.State.ToString();
                ErrorList.Add(errMsg);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Accepted only in ReadyToRemoveCartridge, which the CartridgeReadyRemove attention
        /// request leads to; the instrument continues, the CartridgeUnloaded transition is
        /// requested and the tray is recorded as Closed.
        /// </summary>
        public bool UnloadCartridge()
        {
            if (stateMachine.State == XFeState.ReadyToRemoveCartridge)
            {
                TraceHelper.WriteInfo("UnloadCartridge; Automation Service Calling Continue Assay");
                ServiceProxy.ContinueAssay(0);
                stateMachine.Request(AutomationTransition.CartridgeUnloaded);

                TrayStatus = TrayStatus.Closed;
            }
            else
            {
                string errMsg = "Unload Cartridge Error!!! Illegal Transition: Current State: " + stateMachine.State.ToString();
                ErrorList.Add(errMsg);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Looks for the template in two places: directly in the export folder, and in a subfolder
        /// named from the controller name. Both candidate paths must resolve inside the export
        /// folder, and at least one must exist as a file. On success it publishes a LoadTemplate
        /// request; otherwise it records one fixed error message and returns false.
        /// </summary>
        public bool LoadTemplate(string name)
        {
            string exportFolder = ConfigurationService.Get<string>(ConfigurationSetting.ExportFilePath);
            string filename = Path.Combine(exportFolder, name);

            //also check the path based on controller name
            string controllerName = XfeSettings.ControllerName;
            // The controller name must contain an underscore and have at least three characters
            // before it, or Substring throws. For example "XFE123_a1" gives suffix "a1", suffix2
            // "XFE123" and a subfolder of "123A1", i.e. the last three characters before the
            // underscore plus everything after it, upper-cased.
            string suffix = controllerName.Substring(controllerName.IndexOf("_") + 1);
            string suffix2 = controllerName.Substring(0, controllerName.IndexOf("_"));
            string suffix3 = (suffix2.Substring(suffix2.Length - 3) + suffix).ToUpper();
            string filename2 = Path.Combine(ConfigurationService.Get<string>(ConfigurationSetting.ExportFilePath), suffix3, name);


            //add extension as necessary
            if (!Path.HasExtension(filename))
                filename = filename + ".asyt";

            // A name with no extension gets ".asyt" on both candidates, so "Assay1" becomes
            // "Assay1.asyt", while "Assay1.xml" is kept as given.
            if (!Path.HasExtension(filename2))
                filename2 = filename2 + ".asyt";

            // The template must lie inside the export folder
            if (!IsInsideFolder(exportFolder, filename) || !IsInsideFolder(exportFolder, filename2))
            {
                // Reached when either candidate resolves outside the export folder, for instance a
                // name like "..\\other\\x" that climbs out through "..". It reports the same
                // message as a missing file.
                ErrorList.Add("Load Template Error!!! Template does not exist or can't find template.");
                return false;
            }

            // Verify the file exists
            if (!File.Exists(filename) && !File.Exists(filename2))
            {
                // Only reached when neither candidate exists; finding the file in either location
                // is enough to proceed.
                ErrorList.Add("Load Template Error!!! Template does not exist or can't find template.");
                return false;
            }

            //signal
            var eventType = AutomationStateChangeEventType.LoadTemplate;
            // The event carries the name exactly as the client passed it, not the resolved path or
            // the added extension, so the subscriber must resolve the file itself. Returning true
            // means only that the request was published.
            EventAggregator.GetEvent<AutomationStateChangeEvent>().Publish(new AutomationStateChangeEventArgs(eventType, name,
                                                                                                      "Client requesting to Load Template"));

            return true;
        }

        /// <summary>
        /// A run can only be requested from Ready. The method publishes StartAssayRun and returns
        /// true without waiting, so state changes caused by the run arrive later through the
        /// subscribed events.
        /// </summary>
        public bool Run()
        {
            if (stateMachine.State == XFeState.Ready)
            {
                //update SM
                var eventType = AutomationStateChangeEventType.StartAssayRun;
                EventAggregator.GetEvent<AutomationStateChangeEvent>().Publish(new AutomationStateChangeEventArgs(eventType, string.Empty,
                                                                                                          "Client requesting to Start Assay Run"));
            }
            else
            {
                string errMsg = string.Empty;
                errMsg = string.Format("Run Request Error!!! Illegal Transition: Current State: {0}, Tray Status: {1}.", stateMachine.State.ToString(), TrayStatus.ToString());
                ErrorList.Add(errMsg);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Allowed only while a run is in progress, tested by whether the current state's enum name
        /// contains the text "Running"; any XFeState member whose name includes that substring
        /// qualifies.
        /// </summary>
        public bool CancelAssay()
        {
            if (stateMachine.State.ToString().Contains("Running"))
            {
                //update SM
                var eventType = AutomationStateChangeEventType.CancelAssayRun;
                EventAggregator.GetEvent<AutomationStateChangeEvent>().Publish(new AutomationStateChangeEventArgs(eventType, string.Empty,
                                                                                                          "Client requesting to Cancel Running Assay"));
            }
            else
            {
                string errMsg = string.Empty;
                errMsg = string.Format("Cancel Request Error!!! Illegal Transition: Current State: {0}, Tray Status: {1}.", stateMachine.State.ToString(), TrayStatus.ToString());
                ErrorList.Add(errMsg);
                return false;
            }
            return true;
        }

        #endregion

        #region private members

        /// <summary>
        /// Subscribes the handlers to five aggregator events. Any exception is passed to
        /// ExceptionHelper instead of escaping the constructor, which can leave the service running
        /// with some or no subscriptions.
        /// </summary>
        private void InitializeEvents()
        {
            try
            {
                if (EventAggregator != null)
                {
                    // True makes Prism hold strong references to the handlers, so this service is
                    // not garbage-collected out of the event and keeps receiving events until
                    // UnsubscribeToEvents is called.
                    bool keepSubscriberReferenceAlive = true;
                    //PRISM Commands
                    EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(OnSystemStatusChangeEvent,
                                                             keepSubscriberReferenceAlive);
                    EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Subscribe(OnClientAttentionRequestedEvent,
                                                             keepSubscriberReferenceAlive);
                    // Only protocol-item changes are requested on a background thread; the other
                    // subscriptions use Prism's default delivery on the publisher's thread.
                    EventAggregator.GetEvent<ProtocolItemChangeEvent_BG>().Subscribe(OnProtocolItemChangeEvent,
                                                             ThreadOption.BackgroundThread,
                                                             keepSubscriberReferenceAlive);
                    // The same handler serves both client-attention events, so requests aimed at
                    // the client and at this service are processed identically.
                    EventAggregator.GetEvent<ClientAttentionToServiceRequestedEvent_BG>().Subscribe(OnClientAttentionRequestedEvent,
                                                             keepSubscriberReferenceAlive);
                    EventAggregator.GetEvent<SystemStatusSendEvent>().Subscribe(OnSystemStatusSendEvent,
                                                            keepSubscriberReferenceAlive);

                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Removes every subscription made in InitializeEvents; because they were strong
        /// references, this is the way to stop the handlers from running against this object.
        /// </summary>
        public void UnsubscribeToEvents()
        {
            try
            {
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Unsubscribe(OnSystemStatusChangeEvent);
                EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Unsubscribe(OnClientAttentionRequestedEvent);
                EventAggregator.GetEvent<ProtocolItemChangeEvent_BG>().Unsubscribe(OnProtocolItemChangeEvent);
                EventAggregator.GetEvent<ClientAttentionToServiceRequestedEvent_BG>().Unsubscribe(OnClientAttentionRequestedEvent);
                EventAggregator.GetEvent<SystemStatusSendEvent>().Unsubscribe(OnSystemStatusSendEvent);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Asks the instrument for its status and then sets the cached tray to Closed when the
        /// proxy reports it closed. A missing proxy takes the same branch as an open tray, so "Tray
        /// is Open" is also recorded when no proxy can be resolved, and TrayStatus is then left at
        /// its default value.
        /// </summary>
        private void Initialize()
        {
            //Request System status
            RequestSystemStatus();

            //get tray state
            if (ServiceProxy != null && ServiceProxy.IsTrayOpen == false)
                TrayStatus = TrayStatus.Closed;
            else
            {
                TraceHelper.WriteError("Initialize; Tray is Open upon starting Automation Service");
                ErrorList.Add("Tray is Open upon starting Automation Service");
            }
        }

        /// <summary>
        /// Resolves both paths to absolute form, so "." and ".." segments are collapsed before
        /// comparing; an empty or null base folder is treated as the current directory.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            // The trailing separator keeps a sibling folder sharing the same prefix from matching,
            // e.g. "C:\Export\" is not a prefix of "C:\ExportOld\a.asyt" although "C:\Export"
            // would be.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            // The comparison ignores case, so "C:\EXPORT\a.asyt" counts as inside "c:\export".
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Publishes a RequestSystemStatus event; the answer is expected to come back as a
        /// system-status event handled below, which is what sets the initialized flag.
        /// </summary>
        private void RequestSystemStatus()
        {
            //send event to instrument status to return system status event
            var eventType = AutomationStateChangeEventType.RequestSystemStatus;
            EventAggregator.GetEvent<AutomationStateChangeEvent>().Publish(new AutomationStateChangeEventArgs(eventType, string.Empty, "Service requesting Instrument Status"));

        }

        #region Subscriber methods

        /// <summary>
        /// Translates instrument client-attention requests into state-machine transitions,
        /// TrayStatus updates, automatic continues and ErrorList entries. The request is always
        /// traced first, even when it is then ignored.
        /// </summary>
        private void OnClientAttentionRequestedEvent(ClientAttentionRequestedEventArgs e)
        {

            TraceHelper.WriteInfo("OnClientAttentionRequestedEvent; Client Attention requested to Automation Service: {0}-{1}", e.ClientAttentionRequest, e.MessageText);
                
            // Until a Ready, Completed or Initializing status has set the static flag, every
            // request, including errors, is dropped after being traced.
            if (!initialized) // Imager may send this event before service is init.
            {
                return;
            }

            switch (e.ClientAttentionRequest)
            {
                //start
                case ClientAttentionRequest.ScanCartridgeBarcode:
                    stateMachine.Request(AutomationTransition.Start);
                    break;

                //system status
                case ClientAttentionRequest.SystemStatusMessage:
                    stateMachine.Request(AutomationTransition.SystemStatus);
                    break;

                //primary
                case ClientAttentionRequest.WaitingToReadCartridge:
                    stateMachine.Request(AutomationTransition.WaitingToReadCartridge);
                    break;
                case ClientAttentionRequest.ReadCartridgeBarcode:
                    // Requests the instrument makes while the tray is out set the cached tray to
                    // Opened before the transition, so a later OpenTray in ReadAssay sees the tray
                    // as Opened.
                    TrayStatus = TrayStatus.Opened;
                    stateMachine.Request(AutomationTransition.TrayOpened);
                    break;
                case ClientAttentionRequest.ReadCartridge:
                    TrayStatus = TrayStatus.Opened;
                    stateMachine.Request(AutomationTransition.ReadCartridge);
                    break;
                case ClientAttentionRequest.MoveCartridgeToInstrument:
                    stateMachine.Request(AutomationTransition.MoveCartridgeToInstrument);
                    break;
                case ClientAttentionRequest.CartridgeToInstrument:
                    // CartridgeToInstrument and MoveCartridgeToInstrument both lead to the same
                    // MoveCartridgeToInstrument transition.
                    stateMachine.Request(AutomationTransition.MoveCartridgeToInstrument);
                    break;

                //secondary    
                case ClientAttentionRequest.LoadCellPlateOrTips: //Automation will need to return to customer when image service calls ClientAttentionRequest
                    // Marking the tray Opened here pairs with LoadCellPlate, which sets it back to
                    // Closed once the client confirms the plate is loaded.
                    TrayStatus = TrayStatus.Opened;
                    stateMachine.Request(AutomationTransition.CellPlateToInstrument);
                    break;

                //finish
                case ClientAttentionRequest.AssayCompletedSuccess:
                    TraceHelper.WriteInfo("OnClientAttentionRequestedEvent; !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                    TraceHelper.WriteInfo("OnClientAttentionRequestedEvent; Assay completed Successfully");
                    TraceHelper.WriteInfo("OnClientAttentionRequestedEvent; !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                    stateMachine.Request(AutomationTransition.AssayCompleted);
                    break;
                case ClientAttentionRequest.MovingPlateToFinalPosition:  //COM File Complete
                    stateMachine.Request(AutomationTransition.MovingPlateToFinalPosition);
                    break;
                case ClientAttentionRequest.StoreCartridge:
                    stateMachine.Request(AutomationTransition.StoreCartridge);
                    break;
                case ClientAttentionRequest.LatentImageProcessing:
                    stateMachine.Request(AutomationTransition.LatentImageProcessing);
                    break;
                case ClientAttentionRequest.CartridgeReadyRemove:
                    TrayStatus = TrayStatus.Opened;
                    stateMachine.Request(AutomationTransition.CartridgeReadyRemove);
                    break;
                case ClientAttentionRequest.CartridgeRemoved:
                    TrayStatus = TrayStatus.Opened;
                    stateMachine.Request(AutomationTransition.CartridgeRemoved);
                    break;
                //See below AbortAssay

                //success
                case ClientAttentionRequest.AssayCompled:
                    TraceHelper.WriteInfo("OnClientAttentionRequestedEvent; -----------------------------------------------------------------------");
                    TraceHelper.WriteInfo("OnClientAttentionRequestedEvent; Assay completed Successfully");
                    TraceHelper.WriteInfo("OnClientAttentionRequestedEvent; -----------------------------------------------------------------------");
                    stateMachine.Request(AutomationTransition.CloseCompletedAssay); // Move to AssayComplete state in SM and back to Ready
                    TraceHelper.WriteInfo("Automation Service Closing Completed Assay");
                    // After closing the completed assay, a new AssayCompleted request is published
                    // for other subscribers. This handler is subscribed to that event too, so the
                    // request comes back here and, having no case of its own, reaches the default
                    // branch, where it is traced as not handled.
                    EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Publish(new ClientAttentionRequestedEventArgs(ClientAttentionRequest.AssayCompleted));
                    break;

                //warnings
                case ClientAttentionRequest.LastLoadCartridgeWarning: //IMG is giveing ClientAttentionRequest with text to let customer calibrate.
                    // Expiry and last-use warnings are logged and answered automatically with
                    // ContinueAssay(0), so the run proceeds without a client reply; the cached
                    // tray is recorded as Closed.
                    TrayStatus = TrayStatus.Closed;
                    TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; Warning Last Time for Cartridge: " + e.MessageText);
                    TraceHelper.WriteInfo("OnClientAttentionRequestedEvent; Automation Service Calling Continue Assay");
                    ServiceProxy.ContinueAssay(0);
                    break;
                case ClientAttentionRequest.CartridgeExpiredWarning: //IMG is giveing ClientAttentionRequest with text to let customer calibrate.
                    TrayStatus = TrayStatus.Closed;
                    TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; Warning Cartridge Expired: " + e.MessageText);
                    TraceHelper.WriteInfo("OnClientAttentionRequestedEvent; Automation Service Calling Continue Assay");
                    ServiceProxy.ContinueAssay(0);
                    break;
                case ClientAttentionRequest.LastLoadPlateWarning: //IMG is giveing ClientAttentionRequest with text to let customer calibrate.
                    TrayStatus = TrayStatus.Closed;
                    TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; Warning Plate Expired: " + e.MessageText);
                    TraceHelper.WriteInfo("OnClientAttentionRequestedEvent; Automation Service Calling Continue Assay");
                    ServiceProxy.ContinueAssay(0);
                    break;
                // Temperature warnings are only traced: nothing is added to ErrorList and the
                // assay is not continued from here.
                case ClientAttentionRequest.TemperatureOutOfRangeWarning: //IMG is giveing ClientAttentionRequest with text to let customer calibrate.
                    TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; Temperature Out Of Range Warning: " + e.MessageText);
                    break;

                //errors    
                case ClientAttentionRequest.SystemErrorDataBase:
                    // Each error request adds "Error: " plus the instrument's message text to
                    // ErrorList and changes neither the state machine nor the tray.
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                // SystemErrorFTDevice has no body of its own, so it shares the RobotError handling
                // below.
                case ClientAttentionRequest.SystemErrorFTDevice:
                case ClientAttentionRequest.RobotError:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.SystemErrorExcitationPower:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.SystemErrorFlash:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.SystemErrorExcitationPowerLevels:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.SystemErrorFanPump:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.SystemErrorModulationLevels:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.NoAssayDataToProcess:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.ErrorMovingPlateToFinal:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.CellPlateToInstrumentTimedOut:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.EnvironmentalConditionError:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.ErrorCartridgeStatus:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.AssayAborted_Timeout:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.ErrorAssayStartFailure:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.ErrorCartridgeIntegrity:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.SystemErrorBlockerMotor:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.FileRenameFailed:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.GeneralRuntimeError:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.LoadingTimedOut:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.EmailFileFailed:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.ErrorDeckProcessing:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.ClampMotorTimedOut:
                    ErrorList.Add("Error: " + e.MessageText);
                    break; 
                case ClientAttentionRequest.SystemError_42_1:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.SystemError_42_2:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.ImagerBootError:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                // ImagerBootFinished is handled exactly like the errors around it, so its message
                // is also stored with the "Error: " prefix.
                case ClientAttentionRequest.ImagerBootFinished:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.ImagerBootWarning42:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.ImagerBootErrorNew:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;

                case ClientAttentionRequest.FailedToWriteHistory:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.WriteComHistoryError:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.SystemErrorControllerBoard:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.SystemErrorConfigurationFilesSetup:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.LogWriteFileFailed:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.TimedOutMovingPlate:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.SystemErrorLEDController:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.SystemErrorMotorController:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.SystemErrorCoolingController:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.SystemErrorPowerController:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                case ClientAttentionRequest.SystemErrorPumpController:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;

                //other    
                case ClientAttentionRequest.CalibrationErrors: //these are just warnings.
                    // Calibration problems are both traced as a warning and added to ErrorList,
                    // and the assay is still continued automatically.
                    TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; Calibration Errors: " + e.MessageText);
                    ErrorList.Add("Calibration Errors: " + e.MessageText);
                    TraceHelper.WriteInfo("OnClientAttentionRequestedEvent; Automation Service Calling Continue Assay");
                    ServiceProxy.ContinueAssay(0);
                    break;

                    // An aborted assay adds three banner lines to ErrorList, requests the
                    // AbortAssay transition, then appends the instrument's message text.
                    case ClientAttentionRequest.AssayAborted:  //COM File Complete    
                    ErrorList.Add("OnClientAttentionRequestedEvent; !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                    ErrorList.Add("OnClientAttentionRequestedEvent; Assay did NOT complete Successfully");
                    ErrorList.Add("OnClientAttentionRequestedEvent; !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                    stateMachine.Request(AutomationTransition.AbortAssay);
                    ErrorList.Add("ERROR!!! Request to Cancel Assay!!!! " + e.MessageText);
                    TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; Errors during Assay: " + e.MessageText);
                    break;

                // Same shape as AssayAborted but with the AssayCompletedWithErrors transition, so
                // a client reading GetErrors sees the banner followed by the message.
                case ClientAttentionRequest.AssayCompletedWithErrors:
                    ErrorList.Add("OnClientAttentionRequestedEvent; !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                    ErrorList.Add("OnClientAttentionRequestedEvent; Assay did NOT complete Successfully");  //only called when there are warnings 
                    ErrorList.Add("OnClientAttentionRequestedEvent; !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");

                    stateMachine.Request(AutomationTransition.AssayCompletedWithErrors);
                    ErrorList.Add("ERROR!!! Assay did NOT complete Successfully!!!! " + e.MessageText);
                    TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; Errors during Assay: " + e.MessageText);
                    break;
                case ClientAttentionRequest.SystemErrorMemory:
                    ErrorList.Add("Error: " + e.MessageText);
                    break;
                // The reboot warning stores a fixed message; the event's own MessageText is not
                // recorded.
                case ClientAttentionRequest.ServiceWarningReboot:
                    TraceHelper.WriteWarning("OnClientAttentionRequestedEvent; Service Warning: Controller must be rebooted");
                    ErrorList.Add("Error: Service Warning - Controller must be rebooted");
                    break;

                default: // remove warnings and errors
                    // NoMessage falls here silently; any other request without a case of its own
                    // is only traced.
                    if (e.ClientAttentionRequest != ClientAttentionRequest.NoMessage) // handle warnings and errors
                        TraceHelper.WriteInfo("OnClientAttentionRequestedEvent; Client Attention requested to Automation Service Not Handled!: {0}-{1}", e.ClientAttentionRequest, e.MessageText);
                    break;
            }
        }

        /// <summary>
        /// Runs on a background thread. Only two protocol steps change state, and any exception
        /// from the state machine is passed to ExceptionHelper and not rethrown.
        /// </summary>
        protected void OnProtocolItemChangeEvent(ProtocolItemChange obj)
        {
            try
            {
                TraceHelper.WriteInfo("OnProtocolItemChangeEvent; Protocol Change event requested to Automation Service: Instruction={0} Command={1} Time: {2}", obj.Instruction, obj.ProtocolIndex, obj.TimeSinceStart.TotalMinutes);
                switch (obj.ProtocolIndex)
                {
                    case ProtocolSubInstruction.TurnOnHomogenizer:  //COM File Complete
                        // Turning on the homogenizer marks the tray Closed and moves the state
                        // machine from waiting for the secondary scan into SecondaryScan.
                        TrayStatus = TrayStatus.Closed;
                        stateMachine.Request(AutomationTransition.SecondaryScan);
                        break;
                    case ProtocolSubInstruction.ProtocolComplete:
                        // Only requests AssayComplete; leaving that state relies on a later ready
                        // notification.
                        stateMachine.Request(AutomationTransition.AssayComplete);
                        //after the sm issues AssayComplete id dipublish InstrumenntReady which will update the SM to get out of this state.
                        break;
                    default:
                        TraceHelper.WriteInfo("OnProtocolItemChangeEvent; Un handled protocol instruction: {0}", obj.ProtocolIndex);
                        break;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Records system status changes pushed by the instrument. Only Ready changes this class's
        /// behaviour, by opening the client-attention gate; the listed failure states add to
        /// ErrorList and the rest do nothing.
        /// </summary>
        private void OnSystemStatusChangeEvent(SystemStatusChange obj)
        {
            try
            {
                TraceHelper.WriteInfo("OnSystemStatusChangeEvent; System Status Change event requested to Automation Service: {0} {1}", obj.Status, obj.Message);

                SystemStatusChangeEventType eventType = obj.Status;

                switch (eventType)
                {
                    case SystemStatusChangeEventType.Offline:
                        ErrorList.Add("System Status Changed to: Instrument Offline!");
                        TraceHelper.WriteError("OnSystemStatusChangeEvent; Instrument Offline!");
                        break;
                    case SystemStatusChangeEventType.Ready:
                        // Setting the static flag here lets OnClientAttentionRequestedEvent start
                        // acting on requests.
                        initialized = true;
                        break;
                    case SystemStatusChangeEventType.Error:
                        // For an Error status the event's Message field holds the error code,
                        // which is stored and traced unchanged.
                        String strErrCode = obj.Message; // error code from SystemService getErrors
                        ErrorList.Add("System Status Changed to ERROR! Error Code: " + strErrCode);
                        TraceHelper.WriteError("OnSystemStatusChangeEvent; Error code: {0}", strErrCode);
                        break;
                    case SystemStatusChangeEventType.Cancelled:
                        ErrorList.Add("System Status Changed to: Assay Cancelled");
                        break;
                    case SystemStatusChangeEventType.NotConnected:
                        ErrorList.Add("System Status Changed to: Instrument Not Connected!");
                        TraceHelper.WriteError("OnSystemStatusChangeEvent; Instrument Not Connected!");
                        break;
                    case SystemStatusChangeEventType.BarcodeScannerNotConnected:
                        ErrorList.Add("System Status Changed to: Barcode Not Connected!");
                        TraceHelper.WriteError("OnSystemStatusChangeEvent; Barcode Not Connected!");
                        break;
                        // These statuses are accepted without action, which also keeps them out of
                        // the default "Un handled" trace.
                        case SystemStatusChangeEventType.Running:
                        break;
                    case SystemStatusChangeEventType.Starting:
                        break;
                    case SystemStatusChangeEventType.Booting:
                        break;
                    case SystemStatusChangeEventType.Aborted:
                        break;
                    case SystemStatusChangeEventType.Warning:
                        break;
                    default:
                        TraceHelper.WriteInfo("OnSystemStatusChangeEvent; Un handled system status change: {0}", obj.Status);
                        break;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Handles the status reply to RequestSystemStatus. Besides Ready, the Completed and
        /// Initializing replies also mark the service initialized, while Offline, Error,
        /// NotConnected and BarCodeNotConnected add messages to ErrorList.
        /// </summary>
        private void OnSystemStatusSendEvent(SystemStatusChangeEventType status)
        {
            try
            {
                TraceHelper.WriteInfo("OnSystemStatusSendEvent; System Status Update event sent to Automation Service: {0} ", status);
                switch (status)
                {
                    case SystemStatusChangeEventType.Offline:
                        ErrorList.Add("Error! System is offline");
                        break;
                    case SystemStatusChangeEventType.Running:
                        break;
                    case SystemStatusChangeEventType.Ready:
                        // Any of these three statuses opens the client-attention gate; nothing in
                        // this class sets the flag back to false.
                        initialized = true;
                        break;
                    case SystemStatusChangeEventType.Completed:
                        initialized = true;
                        break;
                    case SystemStatusChangeEventType.Initializing:  
                        initialized = true;
                        break;
                    case SystemStatusChangeEventType.Error:
                        ErrorList.Add("Error! System is not initialized");
                        break;
                    case SystemStatusChangeEventType.NotConnected:
                        ErrorList.Add("System Status is: Instrument Not Connected!");
                        break;
                    case SystemStatusChangeEventType.BarCodeNotConnected:
                            ErrorList.Add("System Status Changed to: Barcode Not Connected!");
                            TraceHelper.WriteError("OnSystemStatusSendEvent; Barcode Not Connected!");
                            break;
                    case SystemStatusChangeEventType.Starting:
                        break;
                    case SystemStatusChangeEventType.Booting:
                        break;
                    case SystemStatusChangeEventType.Aborted:
                        break;
                    case SystemStatusChangeEventType.Warning:
                        break;
                    default:
                        TraceHelper.WriteInfo("OnSystemStatusSendEvent; Un handled system status send event: {0}", status);
                        break;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        /// <summary>
        /// Static and public, so every instance shares one list and other code can read or change
        /// it directly; the ObservableCollection raises change notifications for each Add. Entries
        /// only accumulate here.
        /// </summary>
        public static ObservableCollection<string> ErrorList = new ObservableCollection<string>();
        /// <summary>
        /// Static although assigned in the constructor, so creating another AutomationService
        /// replaces the machine used by every instance.
        /// </summary>
        private static AutomationStateMachine stateMachine;
        /// <summary>
        /// Starts false so that client-attention requests received before the instrument reports
        /// Ready, Completed or Initializing are ignored; being static, it is shared across
        /// instances.
        /// </summary>
        private static bool initialized = false;
        /// <summary>
        /// Backing fields for the lazily resolved properties above; each stays null until its
        /// property is first read or set.
        /// </summary>
        private IEventAggregator _eventAggregator;
        private IXFEServiceProxy _serviceProxy;
        private IConfigurationService _configurationService;
        #endregion
    }
}
