/*
 * Coordinates firmware updates for the instrument's boards: it picks the product list for the
 * controller, records each board's running version, and wires up a USB listener whose found and
 * saved reports it turns into UpdateFound and UpdateSaved events. Start-up is chained: MEF calls
 * OnImportsSatisfied, which, unless instrument control is disabled, has Initialize subscribe
 * DoInitialize to system status changes. The first ServicesStarted status then builds the list and
 * the listener and calls Start. A saved image sits in UpdateDirectory under a folder named by the
 * product's UpgradeCode, with a semaphore.ini beside it. UpdatePending and RunUpdate look there
 * for files with the product's extension, and RunUpdate hands the first match to that product's
 * FirmwareUpdateRunner. If an image is already waiting at Start, no listening happens that
 * session.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.Infrastructure.Update;
using Xfe.Services.Update;

namespace Xfe.Services.FirmwareUpdate
{
    /// <summary>
    /// XFE Firmware Update Service:
    /// - Manages the Update Listeners
    /// - notifies the system when a firmware update has been found and make it available
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IXfeFirmwareUpdateService))]
    public class XfeFirmwareUpdateService : IXfeFirmwareUpdateService, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Board codes used as UpgradeCode values; they are matched against the leading part of
        /// image file names and decide which version field GetBoardVersion and
        /// SetCurrentFirmwareVersion read.
        /// </summary>
        public const string XFpBaseBoardProductNumber = "102276-251";
        public const string XFpMotorBoardProductNumber = "102276-253";
        public const string XFpEOBoardProductNumber = "102869-251";
        public const string XFeBaseBoardProductNumber = "101565-251";
        public const string XFeEOBoardProductNumber = "101567-251";
        /// <summary>
        /// Product list for this controller; only BuildUpdateRequestData sets it, and only on a
        /// device, so it stays null on the desktop and UpdatePending then reports false.
        /// </summary>
        private IList<UpdateProduct> Firmware { get; set; }

        /// <summary>
        /// Static lists whose UpdateProduct objects are the same instances the listener and this
        /// service both work on, so a CurrentVersion written in one place is seen by the other; the
        /// third argument is the file extension searched for in the update folder.
        /// </summary>
        public static IList<UpdateProduct> XfpFirmware = new List<UpdateProduct>
        {
            new UpdateProduct("XFp Base board", XFpBaseBoardProductNumber, "s19",
                new FirmwareUpdateRunner(), null),
            new UpdateProduct("XFp Motor Board", XFpMotorBoardProductNumber, "hex",
                new FirmwareUpdateRunner(), null),
            new UpdateProduct("XFp EO board", XFpEOBoardProductNumber, "s19",
                new FirmwareUpdateRunner(), null)
        };

        public static IList<UpdateProduct> XfeFirmware = new List<UpdateProduct>
        {
            new UpdateProduct("XFe EO Board", XFeEOBoardProductNumber, "s19",
                new FirmwareUpdateRunner(), null),
            new UpdateProduct("XFe Base board", XFeBaseBoardProductNumber, "s19",
                new FirmwareUpdateRunner(), null)
        };

        /// <summary>
        /// Managed extension point; these update listeners find firmware updates and put it somewhere safe for
        /// the update service to find it.
        /// </summary>
        public IList<IListenForUpdates> UpdateListeners { get; private set; }

        /// <summary>
        /// Only XFpControllerName is compared in this code, and that comparison chooses between the
        /// XFp and XFe product lists.
        /// </summary>
        public static string XFpControllerName = "ControllerXFe_8";
        public static string XFe24ControllerName = "ControllerXFe_24";
        public static string XFe96ControllerName = "ControllerXFe_96";

        /// <summary>
        /// Connection to the instrument; every version lookup first checks that it is present and
        /// connected.
        /// </summary>
        [Import]
        public IXFEServiceProxy ServiceProxy { get; set; }

        /// <summary>
        /// Event Aggregator for publishing changes in update status
        /// </summary>
        [Import]
        public IEventAggregator EventAggregator { get; set; }

        [Import]
        public IConfigurationService ConfigurationService { get; set; }

        /// <summary>
        /// Are we currently updating? Not relevant to this service; if we were, we wouldn't be running!
        /// </summary>
        public bool UpdateRunning => false;

        /// <summary>
        /// Is the service busy?
        /// </summary>
        public bool Busy { get; private set; }

        /// <summary>
        /// True, if ready to update.
        /// </summary>
        public bool UpdatePending
        {
            // True only on a device connected to the instrument where at least one product folder
            // holds a file with that product's extension, e.g. a .hex file under UpdateDirectory
            // in the folder 102276-253 for the motor board; every read goes to the file system.
            get
            {
                if (!XfeSettings.IsRunningOnDevice) return false;
                if ((ServiceProxy == null) || !ServiceProxy.IsConnectedToInstrument) return false;
                if (Firmware == null) return false;
                foreach (var product in Firmware)
                {
                    var updatefilepath = Path.Combine(XfeSettings.UpdateDirectory, product.UpgradeCode);
                    if (Directory.Exists(updatefilepath) &&
                        Directory.GetFiles(updatefilepath, string.Format("*.{0}", product.UpdaterFilename)).Length > 0)
                        return true;
                }
                return false;
            }
        }

        public UpdateRequestData RequestData { get; set; }
        public Version UpdateCandidateVersion { get; set; }

        /// <summary>
        /// Perform the updating with the update runner of the first product that has a waiting update.
        /// </summary>
        public void RunUpdate()
        {
            // Uses the same test as UpdatePending, so products are tried in list order and only
            // the first one with a waiting file is updated.
            UpdateProduct product = Firmware.FirstOrDefault(x => Directory.Exists(Path.Combine(XfeSettings.UpdateDirectory, x.UpgradeCode)) && Directory.GetFiles(Path.Combine(XfeSettings.UpdateDirectory, x.UpgradeCode), string.Format("*.{0}", x.UpdaterFilename)).Length > 0);
            if (product != null)
            {
                // The runner receives a folder plus a wildcard pattern, which it splits back into
                // a directory and a search pattern.
                product.UpdateRunner.RunUpdate(string.Format("{0}\\*.{1}",Path.Combine(XfeSettings.UpdateDirectory, product.UpgradeCode), product.UpdaterFilename));
            }
        }

        /// <summary>
        /// Start listening for firmware updates.
        /// </summary>
        public void Start()
        {
            // Runs on a worker thread so that the status-event handler calling Start is not held
            // up by the file checks.
            var worker = new Thread(() =>
            {
                // A waiting image is announced with the same UpdateSaved event a fresh save
                // publishes, carrying UpdateCandidateVersion and no path, and in that case the
                // listeners are never attached.
                try
                {
                    // For now, just one listener hookup
                    if (UpdatePending)
                    {
                        // If we start and there is an update waiting, immediately invite ourselves to be updated as appropriate
                        // and do nothing else.
                        EventAggregator.GetEvent<UpdateSaved>()
                            .Publish(new UpdateEventArgs
                            {
                                UpdateVersion = UpdateCandidateVersion,
                                Error = null,
                                Path = null
                            });
                        TraceHelper.WriteInfo(
                            "Start; Firmware Update Service discovered a waiting firmware update. No update listening will be run this session.");
                    }
                    else
                    {
                        // Handlers are attached before StartListening, so no report raised once
                        // listening begins is missed; a listener that fails is logged and the
                        // others still start.
                        foreach (var listener in UpdateListeners)
                            try
                            {
                                listener.FoundUpdate += ListenerOnFoundUpdate;
                                listener.SavedUpdate += ListenerOnSavedUpdate;
                                listener.StartListening();
                            }
                            catch (Exception ex)
                            {
                                TraceHelper.WriteError(
                                    string.Format(
                                        "Start; Firmware Update Service couldn't start listener {0}: {1}",
                                        listener.GetType().Name, ex));
                            }
                        TraceHelper.WriteInfo("Start; Firmware Update Service now listening for updates.");
                    }
                }
                catch (Exception ex)
                {
                    TraceHelper.WriteError("Start; Exception While attempting to start Firmware Update Service: {0}",
                        ex);
                }
            });
            worker.Start();

        }

        /// <summary>
        /// Reached when a listener finishes a copy. On success a zero-length semaphore.ini is
        /// created, or truncated if it exists, and the runner deletes it again after a failed load.
        /// UpdateSaved is published in every case, so subscribers must check Error.
        /// </summary>
        private void ListenerOnSavedUpdate(object sender, UpdateEventArgs updateEventArgs)
        {
            if (updateEventArgs.Error == null)
            {
                // If the file is absent despite no error, no semaphore is written, but the event
                // still goes out below.
                if (File.Exists(updateEventArgs.Path))
                {
                    // create/update semaphore.ini next to the saved update.
                    using (File.Create(Path.Combine(Path.GetDirectoryName(updateEventArgs.Path), SEMAPHORE)))
                    {
                    }
                }
            }
            else
            {
                TraceHelper.WriteError(string.Format(
            "ListenerOnSavedUpdate; Update listener {0} attempted to save the update candidate but encountered an error: {1}",
            sender.GetType().Name,
            updateEventArgs.Error));
            }

            EventAggregator.GetEvent<UpdateSaved>().Publish(updateEventArgs);
        }

        /// <summary>
        /// Reached when a listener reports a candidate. The report must carry no error, a product,
        /// and a version strictly above that product's CurrentVersion. The target path is then
        /// UpdateDirectory, then the UpgradeCode folder, then the reported file name. UpdateFound
        /// is published and the listener is told to save there.
        /// </summary>
        private void ListenerOnFoundUpdate(object sender, UpdateEventArgs updateEventArgs)
        {
            if (updateEventArgs.Error == null)
            {
                if (updateEventArgs.Product != null)
                {
                    if (updateEventArgs.UpdateVersion > updateEventArgs.Product.CurrentVersion)
                    {
                        // Only senders that are update listeners can be asked to save; any other
                        // sender is ignored without a log entry.
                        if (sender is IListenForUpdates listener)
                        {
                            var updatefilepath =
                                Path.Combine(XfeSettings.UpdateDirectory, updateEventArgs.Product.UpgradeCode,
                                    Path.GetFileName(updateEventArgs.Path));
                            // Kept on the service and sent with UpdateSaved when Start finds a
                            // waiting image.
                            UpdateCandidateVersion = updateEventArgs.UpdateVersion;

                            // Notify the system that an update was found.
                            EventAggregator.GetEvent<UpdateFound>().Publish(updateEventArgs);

                            // SaveUpdate returns at once; the copy result comes back later through
                            // ListenerOnSavedUpdate.
                            listener.SaveUpdate(updatefilepath);
                        }
                    }
                    else
                    {
                        TraceHelper.WriteDebug(
                            "ListenerOnFoundUpdate; Update listener {0} found an update candidate at {1}, but it is out of date and will not be run.",
                            new object[] {sender.GetType().Name, updateEventArgs.Path});
                    }
                }
                else
                {
                    TraceHelper.WriteError(
                        "ListenerOnFoundUpdate; UpdateListener {0} didn't send a Product to evaluate for update.");
                }
            }
            else
            {
                TraceHelper.WriteError(
                    "ListenerOnFoundUpdate; Update listener {0} found an update candidate but encountered an error processing it: {1}",
                    new object[] {sender.GetType().Name, updateEventArgs.Error});
            }
        }

        /// <summary>
        /// Stop listening for firmware updates.
        /// </summary>
        public void Stop()
        {
            // Detaches both handlers and stops each listener; a failure on one listener is logged
            // and the rest are still stopped.
            foreach (var listener in UpdateListeners)
                try
                {
                    listener.FoundUpdate -= ListenerOnFoundUpdate;
                    listener.SavedUpdate -= ListenerOnSavedUpdate;
                    listener.StopListening();
                }
                catch (Exception ex)
                {
                    TraceHelper.WriteError(string.Format("Stop; couldn't stop listener {0}: {1}",
                        listener.GetType().Name, ex));
                }
            TraceHelper.WriteInfo("Stop; Update Service no longer listening for updates.");
        }

        /// <summary>
        /// Off the device nothing is subscribed, so DoInitialize and Start never run.
        /// </summary>
        private void Initialize()
        {
            if (XfeSettings.IsRunningOnDevice)
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(DoInitialize);
        }

        /// <summary>
        /// Acts only on the ServicesStarted status and only once, because a listener list that
        /// already has entries ends the call early; in simulation mode it does nothing.
        /// </summary>
        private void DoInitialize(SystemStatusChange se)
        {
            try
            {
                if (XfeSettings.IsSimulationMode) return;

                if (se.Status != SystemStatusChangeEventType.ServicesStarted) return;

                // Only do this the first time!
                if (UpdateListeners != null && UpdateListeners.Any()) return;

                UpdateListeners = new List<IListenForUpdates>();
                // Must come before the loop below, because it sets Firmware, which the loop walks.
                BuildUpdateRequestData();
                // The listener receives this service, which its cast to IXfeFirmwareUpdateService
                // depends on.
                IListenForUpdates listenerUSB = new UsbFirmwareListener(this);

                // Each product's runner is given this service so its RunUpdate can reach the event
                // aggregator and service proxy. The board version is then read and the product
                // registered with the listener. An exception skips the remaining steps for that
                // product only.
                foreach (var up in Firmware)
                {
                    try
                    {
                        ((FirmwareUpdateRunner) up.UpdateRunner).UpdateService = this;
                        SetCurrentFirmwareVersion(up);
                        listenerUSB.AddProduct(up);
                    }
                    catch (Exception)
                    {
                        TraceHelper.WriteError(
                            "DoInitialize; Exception While adding product {0} to firmware update listener",
                            new object[] {0});
                    }
                }

                // Adding the listener makes the list non-empty, which is what stops a second
                // DoInitialize from running.
                UpdateListeners.Add(listenerUSB);

                Start();
            }
            catch (Exception exception)
            {
                TraceHelper.WriteError("DoInitialize; Exception While Initializing Firmware Update Listener: {0}",
                    exception);
            }
        }

        private void BuildUpdateRequestData()
        {
            // A new, empty request data object is created on every call.
            RequestData = new UpdateRequestData();

            if (XfeSettings.IsRunningOnDevice)
            {
                // StartsWith is used here, so any controller name beginning with the XFp name
                // selects the XFp list.
                Firmware = XfeSettings.ControllerName.StartsWith(XFpControllerName, StringComparison.OrdinalIgnoreCase) 
                    ? XfpFirmware 
                    : XfeFirmware;
            }
            else
            {
                TraceHelper.WriteWarning(
                    "BuildUpdateRequestData; Firmware Update Service deactivated for desktop mode.");
            }
        }

        /// <summary>
        /// Leaves CurrentVersion untouched when the instrument is absent. Base boards read
        /// MainBoard, EO boards read the first EOBoards entry and the motor board reads MotorBoard;
        /// any other code is left unchanged.
        /// </summary>
        private void SetCurrentFirmwareVersion(UpdateProduct up)
        {
            if ((ServiceProxy == null) || !ServiceProxy.IsConnectedToInstrument) return;
            var vi = ServiceProxy.XFEVersionInfo;
            if (up.UpgradeCode == XFpBaseBoardProductNumber || up.UpgradeCode == XFeBaseBoardProductNumber)
            {
                up.CurrentVersion = StringToVersion(vi.MainBoard);
            }
            else if (up.UpgradeCode == XFeEOBoardProductNumber || up.UpgradeCode == XFpEOBoardProductNumber)
            {
                up.CurrentVersion = StringToVersion(vi.EOBoards[0]);
            }
            else if (up.UpgradeCode == XFpMotorBoardProductNumber)
            {
                up.CurrentVersion = StringToVersion(vi.MotorBoard);
            }
        }

        public static Version StringToVersion(string val)
        {
            // An empty string gives 0.0 with build and revision undefined, which compares lower
            // than any version built below, so any parsed image counts as newer than a board
            // reporting nothing.
            if (string.Empty == val) return new Version();
            var words = val.Split(Convert.ToChar(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator));
            return new Version(0, 0, words.Length > 1 ? Int32.Parse(words[0]) : 0,
                Int32.Parse(words[words.Length > 1 ? 1 : 0]));
        }

        /// <summary>
        /// Uses the same code-to-field mapping as SetCurrentFirmwareVersion but returns the raw
        /// string; an unknown code returns an empty string, which StringToVersion turns into 0.0.
        /// </summary>
        public static string GetBoardVersion(UpdateProduct target, IXFeVersionInfo vi)
        {
            string v = string.Empty;
            switch (target.UpgradeCode)
            {
                case XFpBaseBoardProductNumber:
                    {
                        v = vi.MainBoard;
                        break;
                    }
                case XFpMotorBoardProductNumber:
                    {
                        v = vi.MotorBoard;
                        break;
                    }
                case XFpEOBoardProductNumber:
                    {
                        v = vi.EOBoards[0];
                        break;
                    }
                case XFeBaseBoardProductNumber:
                    {
                        v = vi.MainBoard;
                        break;
                    }
                case XFeEOBoardProductNumber:
                    {
                        v = vi.EOBoards[0];
                        break;
                    }
            }
            return v;
        }

        /// <summary>
        /// The runner builds this same file name when it deletes the semaphore after a failed load.
        /// </summary>
        public const string SEMAPHORE = "semaphore.ini";
        private const string UpdateManifest = "release.xml";
        private const string RegistrationFileName = "Registration.xml";
        private const string InstrumentConfigurationFileName = "InstrumentConfiguration.xml";

        /// <summary>
        /// MEF calls this once all imports are set. When the configuration marks instrument control
        /// as disabled, nothing is initialized and the service stays idle; any exception, including
        /// one from reading the setting, is logged.
        /// </summary>
        public void OnImportsSatisfied()
        {
            try
            {
                if (ConfigurationService.Get<bool>(ConfigurationSetting.IsInstrumentCntlDisabled)) return;
                Initialize();
            }
            catch (Exception ex)
            {
                TraceHelper.WriteError(string.Format("OnImportsSatisfied; Exception While initializing Firmware Update Service: {0}", ex));
            }
        }
    }
}
