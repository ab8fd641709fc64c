/*
 * Finds, stages and launches software updates for whichever ShSoftware entry matches the running
 * application. After MEF supplies the event aggregator and configuration service,
 * OnImportsSatisfied calls Initialize. Initialize picks MainApplication and its running version,
 * prunes stale files in the staging folder, and builds a web listener (when downloads are enabled)
 * plus a local staged listener. Start then either reports an update that is already staged or
 * subscribes to the listeners; a newer version that a listener finds is saved to
 * UpdateDirectory/UpgradeCode/UpdaterFilename and marked with a semaphore file. UpdatePending
 * reads those two files, and RunUpdate hands the staged installer to the product's update runner.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Practices.Prism.Events;
using Xfe.Infrastructure.Update;
using Mirono.Services.Update;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.Services.Update
{
    /// <summary>
    /// Service that runs in xfeDesktop and checks regularly to see if any updates to our software
    /// products have become available.
    /// </summary>
    [Export(typeof (IXfeUpdateService))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class XfeUpdateService : IXfeUpdateService, IPartImportsSatisfiedNotification
    {
        #region Constants

        /// <summary>
        /// Name of our products we expect to query update servers for.
        /// Needs to match actual product's installer Product Name property.
        /// </summary>
        private const string ControllerInstallerProductName = "Wave Controller";
        /// <summary>
        /// Chosen when not running on a device; like the other names, it is matched
        /// case-insensitively against UpdateProduct.Name in ShSoftware, and a name with no matching
        /// entry makes First throw during initialization.
        /// </summary>
        private const string DesktopInstallerProductName = "Wave Desktop";
        private const string XFpInstallerProductName = "RenteRia XFp";

        /// <summary>
        /// Cartridge.ConsumableTypeId for the XFp plate.  Obtained (painstakingly) from ConsumableInfo.xml
        /// </summary>
        public const string XFpControllerName = "ControllerXFe_8";

        /// <summary>
        /// The name of the manifest file we create when we save an update candidate.
        /// </summary>
        private const string UpdateManifest = "release.xml";

        /// <summary>
        /// The name of the file we create to semaphore an update candidate.
        /// </summary>
        private const string Semaphore = "semaphore.ini";

        /// <summary>
        /// Registration file in XfeSettings.DataDirectory that ConvertRegistration reads once and
        /// then deletes.
        /// </summary>
        private const string RegistrationFileName = "Registration.xml";
        private const string InstrumentConfigurationFileName = "InstrumentConfiguration.xml";

        #endregion
        #region Properties

        /// <summary>
        /// Collection of clients that listen for updates; they will use any installations of us in ShSoftware
        /// as found via <see cref="UpdateRequestData"/> to determine whether there is an update.
        /// </summary>
        public IList<IListenForUpdates> UpdateListeners { get; private set; }

        /// <summary>
        /// Derived from system configuration
        /// </summary>
        public UpdateRequestData RequestData { get; private set; }

        /// <summary>
        /// The version we think we should update to, according to the latest manifest
        /// we've pulled as of the time we last evaluated the saved rewrite.
        /// </summary>
        public Version UpdateCandidateVersion { get; private set; }

        /// <summary>
        /// The product we are supposed to update, because this particular application is wrapped by it.
        /// e.g.:  this may be Wave Controller, Wave Desktop or XF Desktop.
        /// </summary>
        public UpdateProduct MainApplication { get; private set; }

        /// <summary>
        /// Telegraphs that the updater is busy doing something.
        /// </summary>
        public bool Busy { get; private set; }

        /// <summary>
        /// We use this to throttle the number of file I/O operations we perform during updates.
        /// </summary>
        public bool UpdateRunning { get; private set; }

        /// <summary>
        /// TRUE if we believe an update is awaiting the next shutdown of XF.
        /// </summary>
        public bool UpdatePending
        {
            get
            {
                try
                {
                    // Both files must sit in the product's staging folder,
                    // UpdateDirectory/UpgradeCode. The semaphore is written only after a listener
                    // reports a successful save, so an installer on its own does not count as
                    // pending.
                    string updaterpath = Path.Combine(XfeSettings.UpdateDirectory, MainApplication.UpgradeCode,
                        MainApplication.UpdaterFilename);
                    string semaphore = Path.Combine(XfeSettings.UpdateDirectory, MainApplication.UpgradeCode, Semaphore);
                    if (File.Exists(updaterpath) && File.Exists(semaphore))
                    {
                        // Once an installer has passed the version and product check, the result
                        // is cached in _updatefilesready. Later calls only recheck that the two
                        // files exist, and nothing in this class resets the cache.
                        if (!_updatefilesready)
                        {
                            try
                            {
                                // Reading the version also sets UpdateCandidateVersion as a side
                                // effect. A null or badly formatted FileVersion makes the Version
                                // constructor throw, and the catch reports no pending update.
                                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(updaterpath);
                                UpdateCandidateVersion = new Version(fvi.FileVersion);
                                _updatefilesready = InstallerIndicatesUpdate(fvi);
                                return _updatefilesready;
                            }
                            catch (Exception)
                            {
                                return false;
                            }
                        }
                        return true;
                    }
                    return false;
                }
                catch (Exception err)
                {
                    // Reached, for example, when MainApplication is null because initialization
                    // was skipped, so callers get false instead of an exception.
                    TraceHelper.WriteError("UpdatePending; While determining whether an update is pending: " + err.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Set by the worker thread at the end of its first run, so threads started by later Start
        /// calls that run after that point do nothing.
        /// </summary>
        private bool _started;

        /// <summary>
        /// Caches a positive installer check for UpdatePending; it stays false until an installer
        /// is proven newer and built for MainApplication.
        /// </summary>
        private bool _updatefilesready;

        #endregion

        #region Methods

        /// <summary>
        /// Launches the staged installer only when UpdatePending holds and RequestData exists.
        /// RequestData is assigned only in BuildUpdateRequestData, so nothing runs if Initialize
        /// was skipped. UpdateRunning is raised before the runner is called and is not lowered
        /// here.
        /// </summary>
        public void RunUpdate()
        {
            if (UpdatePending && RequestData != null)
            {
                TraceHelper.WriteInfo("RunUpdate; Running updater.");
                UpdateRunning = true;
                MainApplication.UpdateRunner.RunUpdate(Path.Combine(XfeSettings.UpdateDirectory,
                    MainApplication.UpgradeCode,
                    MainApplication.UpdaterFilename));
            }
        }

        public void Start()
        {
            // The check and the listener startup run on a new thread, so the caller is not blocked
            // by the file checks in UpdatePending or by listeners starting up.
            var thr = new Thread(() =>
            {
                if (!_started)
                {
                    // A staged update takes priority. It is announced through UpdateSaved with the
                    // staged installer path and UpdateCandidateVersion, and no listener is
                    // subscribed or started for this session.
                    if (UpdatePending)
                    {
                        EventAggregator.GetEvent<UpdateSaved>().Publish(new UpdateEventArgs
                        {
                            UpdateVersion = UpdateCandidateVersion,
                            Error = null,
                            Path = Path.Combine(XfeSettings.UpdateDirectory, MainApplication.UpgradeCode,
                                MainApplication.UpdaterFilename)
                        });
                        TraceHelper.WriteInfo(
                            "Start; Update Service discovered a waiting software update. No update listening will be run this session.");
                    }
                    else
                    {
                        foreach (IListenForUpdates listener in UpdateListeners)
                        {
                            // Each listener is wired up on its own, so one that throws while
                            // subscribing or in StartListening is logged and skipped without
                            // stopping the rest.
                            try
                            {
                                listener.FoundUpdate += ListenerOnFoundUpdate;
                                listener.SavedUpdate += ListenerOnSavedUpdate;
                                listener.StartListening();
                            }
                            catch (Exception err)
                            {
                                TraceHelper.WriteError(string.Format("XfeUpdateService.Start; Couldn't start listener {0}: {1}", listener.GetType().Name, err.Message));
                            }
                        }
                        TraceHelper.WriteInfo("Start; Update Service now listening for updates.");
                    }
                    _started = true;
                }
            });
            // prevent multithreaded instantiation from reentering this method on separate threads
            lock (_startlock)
            {
                thr.Start();
            }
        }

        public void Stop()
        {
            // Reverses Start for every listener. Handlers are detached before StopListening so
            // that no further found or saved events reach this service; failures are logged per
            // listener and the loop continues.
            foreach (IListenForUpdates listener in UpdateListeners)
            {
                try
                {
                    listener.FoundUpdate -= ListenerOnFoundUpdate;
                    listener.SavedUpdate -= ListenerOnSavedUpdate;
                    listener.StopListening();
                }
                catch (Exception err)
                {
                    TraceHelper.WriteError(string.Format("XfeUpdateService.Start; couldn't stop listener {0}: {1}",
                        listener.GetType().Name, err.Message));
                }
            }
            TraceHelper.WriteInfo("Start; Update Service no longer listening for updates.");
        }

        /// <summary>
        /// Called by update listeners when they are saving an update.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="updateEventArgs"></param>
        private void ListenerOnSavedUpdate(object sender, UpdateEventArgs updateEventArgs)
        {
            // On a successful save where the payload file exists, an empty semaphore file is
            // created next to it. That file, together with the installer, is what makes
            // UpdatePending true.
            if (updateEventArgs.Error == null)
            {
                if (File.Exists(updateEventArgs.Path))
                {
                    // File.Create truncates any existing semaphore. Only the file's presence
                    // matters, so the stream is disposed at once.
                    using ((Stream) File.Create(Path.Combine(Path.GetDirectoryName(updateEventArgs.Path), Semaphore)))
                    {
                        // closes itself when it goes out of scope
                    }
                }
            }
            else
            {
                TraceHelper.WriteError(string.Format(
                    "ListenerOnSavedUpdate; Update listener {0} attempted to save the update candidate but encountered an error: {1}",
                    sender.GetType().Name, updateEventArgs.Error.Message));
            }
            // UpdateSaved is published in every case, errors included, so subscribers see failures
            // too. For a successful save to MainApplication's staging path, the semaphore already
            // exists by this point, so a subscriber that checks UpdatePending finds it true.
            EventAggregator.GetEvent<UpdateSaved>().Publish(updateEventArgs);
        }

        /// <summary>
        /// Called by update listeners when they find a product with an update.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="updateEventArgs">Determined by whether web updates are activated, maybe more.</param>
        private void ListenerOnFoundUpdate(object sender, UpdateEventArgs updateEventArgs)
        {
            if (updateEventArgs.Error == null)
            {
                if (updateEventArgs.Product != null)
                {
                    if (updateEventArgs.UpdateVersion > updateEventArgs.Product.CurrentVersion)
                    {
                        // The sender must itself be a listener because it is asked to save the
                        // payload; any other sender is ignored without a log entry.
                        var listener = sender as IListenForUpdates;
                        if (listener != null)
                        {
                            // path into the staging area, at which the payload will be saved:
                            string staged = Path.Combine(XfeSettings.UpdateDirectory,
                                updateEventArgs.Product.UpgradeCode,
                                updateEventArgs.Product.UpdaterFilename);
                            // The staging path comes from the reported product's UpgradeCode and
                            // UpdaterFilename, the same location that UpdatePending,
                            // CleanOldAssets and RunUpdate use for MainApplication. The candidate
                            // version is recorded and UpdateFound is published before SaveUpdate
                            // is called.
                            UpdateCandidateVersion = updateEventArgs.UpdateVersion;
                            EventAggregator.GetEvent<UpdateFound>().Publish(updateEventArgs);
                            listener.SaveUpdate(staged);
                        }
                    }
                    else
                    {
                        TraceHelper.WriteDebug(string.Format(
                            "ListenerOnSavedUpdate; Update listener {0} found an update candidate at {1}, but it is out of date and will not be run.",
                            sender.GetType().Name, updateEventArgs.Path));
                    }
                }
                else
                {
                    TraceHelper.WriteDebug(string.Format("ListenerOnSavedUpdate; {0} didn't send a Product to evaluate for update.",
                        sender == null ? null : sender.GetType().Name));
                }
            }
            else
            {
                //A disconnection from the network is reported as a 'Name cannot be resolved because it is not a valid string' exception
                //This occurs virtually continuously on a kiosk disconnected from ethernet, spamming the logs.
                //Exclude, specifically, WebException type exceptions from being logged.
                if (!(updateEventArgs.Error is WebException))
                {
                    TraceHelper.WriteError(string.Format("ListenerOnSavedUpdate; While {0} was processing update candidate: {1}",
                    sender.GetType().Name, updateEventArgs.Error.Message));
                }
            }
        }

        #endregion

        #region Infrastructural importations

        /// <summary>
        /// Supplied by MEF before OnImportsSatisfied runs; it is used to publish UpdateFound and
        /// UpdateSaved.
        /// </summary>
        [Import]
        public IEventAggregator EventAggregator { get; set; }

        /// <summary>
        /// Also set by MEF. It is read for DisableXfeUpdate and DownloadSoftwareUpdates and written
        /// by ConvertRegistration.
        /// </summary>
        [Import]
        public IConfigurationService ConfigurationService { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Begins evaluating client data to determine for which installations of our software to listen for updates.
        /// </summary>
        private void Initialize()
        {
            // Runs only from OnImportsSatisfied, and only when DisableXfeUpdate is false. Order
            // matters: BuildUpdateRequestData must come first because CleanOldAssets and both
            // listeners depend on MainApplication and its CurrentVersion.
            UpdateRunning = false;

            // Obtain the information we'll need to:
            // (a) determine whether our app needs updating as well as
            // (b) how to request updates.
            BuildUpdateRequestData();

            // Check to see if there's a discarded, but newer, update waiting for the application (and so clean up).
            CleanOldAssets();

            // The list is created here, so listeners exist only after initialization. The web
            // listener, when present, comes first, and the local staged listener is always added.
            UpdateListeners = new List<IListenForUpdates>();

            // Are we allowed (and configured) to fetch software updates from the web?
            IListenForUpdates webUpdater = PrepareWebUpdater();
            if (webUpdater != null)
            {
                // Each listener is given only MainApplication, so just that one product is
                // watched.
                webUpdater.AddProduct(MainApplication);
                UpdateListeners.Add(webUpdater);
            }
            else
            {
                TraceHelper.WriteInfo("Initialize; Update Service didn't add a web listener.");
            }

            // We also listen for local upgrades that may be installed (and any local update required to recover)
            IListenForUpdates localUpdater = UpdateListenerFactory.GetUpdateListener(UpdateListenerType.LocalStaged, this);
            localUpdater.AddProduct(MainApplication);
            UpdateListeners.Add(localUpdater);

            TraceHelper.WriteInfo("Initialize; Update service completed initialization.");
        }

        /// <summary>
        /// Prepares the information we use to query installation servers for updates,
        /// and stores it in RequestData.
        /// </summary>
        /// <see cref="RequestData"/>
        private void BuildUpdateRequestData()
        {
            // We're going to need a little bit of information, particularly for (re)activation.
            RequestData = new UpdateRequestData();

            // We get our version information from the executing assembly, in the VS environment, xfeUpdateService
            // itself is the executing assembly.  However, this doesn't work with local shadowing.  To resolve this,
            // we instead use whichever application launches us; this will be the desktop application whether we're
            // running locally (as a DLL under the desktop) or remotely (as an out-of-process service).
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo((Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly()).Location);

            // The product depends on where the code runs: on a device, on whether
            // XfeSettings.ControllerName equals XFpControllerName ignoring case; elsewhere, the
            // desktop entry. RequestData is created just above with its default constructor, and
            // RunUpdate only tests that it is non-null.
            if (XfeSettings.IsRunningOnDevice)
            {
                // the update product we will check for upgrades depends on whether the attached controller is an XFp plate:
                if (XfeSettings.ControllerName.Equals(XFpControllerName, StringComparison.OrdinalIgnoreCase))
                {
                    // First throws InvalidOperationException when no entry matches. That exception
                    // escapes Initialize and is logged by OnImportsSatisfied, which leaves the
                    // service without listeners.
                    MainApplication = ShSoftware.First(p => p.Name.Equals(XFpInstallerProductName, StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    MainApplication = ShSoftware.First(p => p.Name.Equals(ControllerInstallerProductName, StringComparison.OrdinalIgnoreCase));
                }
            }
            else
            {
                MainApplication = ShSoftware.First(p => p.Name.Equals(DesktopInstallerProductName, StringComparison.OrdinalIgnoreCase));
            }
            //create a version that has more precision than the information in the FileVersion property (just 3 fields)
            MainApplication.CurrentVersion = new Version(fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart);

            // CurrentVersion was written onto the shared static ShSoftware entry, so every holder
            // of that UpdateProduct sees the running version, which is built from all four
            // file-version parts of the entry (or calling) assembly.
            TraceHelper.WriteInfo(string.Format(
                "BuildUpdateRequestData; Update Service will check for updates to {0} having a version more recent than the running {1}",
                MainApplication.Name, MainApplication.CurrentVersion));
        }

        /// <summary>
        /// Enumerates the settings we need to query remote update servers for updates, and passes
        /// that information along to a web update listener.  If updates aren't enabled, we return null.
        /// </summary>
        /// <returns></returns>
        private IListenForUpdates PrepareWebUpdater()
        {
            // New registration page. Check if the old registration file needs to be converted
            // to new format
            ConvertRegistration();

            // ConvertRegistration runs first so that a legacy registration file can rewrite
            // DownloadSoftwareUpdates before it is read here. A false setting returns null, and
            // Initialize then adds no web listener.
            if (ConfigurationService.Get<bool>(ConfigurationSetting.DownloadSoftwareUpdates))
            {
                return UpdateListenerFactory.GetUpdateListener(UpdateListenerType.WebAPI, this);
            }
            TraceHelper.WriteInfo("PrepareWebUpdater; Downloading of software updates is disabled by the user.");
            return null;
        }

        /// <summary>
        /// Converts an old format registration file to new format
        /// </summary>
        private void ConvertRegistration()
        {
            var ConfigDir = XfeSettings.DataDirectory;
            var Filename = Path.Combine(ConfigDir, RegistrationFileName);

            // Only proceed if Registration.xml exists
            if (!File.Exists(Filename))
            {
                return;
            }

            // optout starts true, so a registration file without an optout attribute disables
            // downloads. In short: no attribute, or "true", sets the setting to False; "false", an
            // empty value or an unparseable value sets it to True.
            var optout = true;

            try
            {
                var xd = XDocument.Load(Filename);
                // A root without the optout attribute skips the block below and keeps optout true;
                // a file with no root element throws here and is caught below.
                var attr = xd.Root.Attribute("optout");

                // optout attribute is added by new registration form
                if (attr != null)
                {
                    // optout exists in registration, which means user strongly
                    // allows to either download or not update in the future.
                    if (!string.IsNullOrEmpty(attr.Value))
                    {
                        // See if registration file has it right otherwise fixx it
                        if (bool.TryParse(attr.Value, out optout))
                        {
                            TraceHelper.WriteInfo($"ConvertRegistration; optout was set in registration. Setting DownloadSoftwareUpdates to {!optout}");
                        }
                        else
                        {
                            TraceHelper.WriteInfo("ConvertRegistration; optout could not be parsed. Removing obsolete registration file and setting DownloadSoftwareUpdates to True");
                            optout = false;
                        }
                    }
                    else
                    {
                        // should never be here but just in case
                        TraceHelper.WriteInfo(
                            "ConvertRegistration; Registration lacks optout tag. Removing obsolete registration file. Setting DownloadSoftwareUpdates to True");
                        optout = false;
                    }
                }

                if (optout)
                {
                    // User declined to check for software updates. Set
                    // DownloadSoftwareUpdates configuration setting to false
                    // and delete the registration file
                    TraceHelper.WriteInfo("ConvertRegistration; User explicitly declined auto-update. Setting update option to false in configuration and removing obsolete registration file.");
                    this.ConfigurationService.Set(ConfigurationSetting.DownloadSoftwareUpdates, bool.FalseString);
                }
                else
                {
                    this.ConfigurationService.Set(ConfigurationSetting.DownloadSoftwareUpdates, bool.TrueString);
                }

                // The file is deleted only after a successful read and setting update, so the
                // conversion happens once. If loading or Set throws, the delete is skipped and the
                // next initialization tries again.
                File.Delete(Filename);
            }
            catch (Exception err)
            {
                // Errors are only logged; DownloadSoftwareUpdates keeps whatever value it had, and
                // PrepareWebUpdater reads that value next.
                TraceHelper.WriteError(string.Format("ConvertRegistration; Error while reading {1} in {2}: {0}.",
                    err.Message, RegistrationFileName, XfeSettings.DataDirectory));
            }
        }

        /// <summary>
        /// Performs a periodic cleanup on update candidates whose version are no longer applicable, 
        /// as well as update manifests that that does not contain an actual update candidate.
        /// </summary>
        private void CleanOldAssets()
        {
            // Update manifests first.  These may exist with or without the updater itself, so we test on the manifest.
            string manifestpath = Path.Combine(XfeSettings.UpdateDirectory, MainApplication.UpgradeCode, UpdateManifest);
            string updaterpath = Path.Combine(XfeSettings.UpdateDirectory, MainApplication.UpgradeCode,
                MainApplication.UpdaterFilename);
            string semaphorepath = Path.Combine(XfeSettings.UpdateDirectory, MainApplication.UpgradeCode, Semaphore);

            // A manifest is kept only if it loads, names a version newer than the running one, and
            // has an installer beside it; failing any of these tests deletes it. When the version
            // test passes, XmlManifestIndicatesUpdate also updates UpdateCandidateVersion.
            if (File.Exists(manifestpath))
            {
                XDocument manifestdoc = null;
                try
                {
                    manifestdoc = XDocument.Load(manifestpath);
                }
                catch (Exception err)
                {
                    TraceHelper.WriteError("CleanOldAssets; Could not read update manifest: " + err.Message);
                }
                // does the manifest indicate an upgrade?
                if (manifestdoc == null || !XmlManifestIndicatesUpdate(manifestdoc) || !File.Exists(updaterpath))
                {
                    try
                    {
                        TraceHelper.WriteInfo("CleanOldAssets; Removing outdated update manifest.");
                        Busy = true;
                        File.Delete(manifestpath);
                    }
                    catch (Exception err)
                    {
                        // A failed delete is passed to ExceptionHelper and does not stop the
                        // installer check below.
                        ExceptionHelper.HandleException(err);
                    }
                }
            }
            // then update candidates:
            if (File.Exists(updaterpath))
            {
                // The installer is judged by InstallerIndicatesUpdate, which needs a newer
                // four-part file version and a ProductName exactly equal to MainApplication.Name.
                // A stale or foreign installer is removed along with its manifest and semaphore,
                // so UpdatePending cannot report it later.
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(updaterpath);
                if (!InstallerIndicatesUpdate(fvi))
                {
                    TraceHelper.WriteInfo("CleanOldAssets; Removing outdated application installer.");
                    try
                    {
                        Busy = true;
                        File.Delete(updaterpath);

                        //possibly we need to cleanup what manifest if exists - who knows :)
                        if (File.Exists(manifestpath))
                        {
                            File.Delete(manifestpath);
                        }
                        //if my pointer is still lit, need to let that go too, that wouldn't get turned off.
                        if (File.Exists(semaphorepath))
                        {
                            File.Delete(semaphorepath);
                        }
                    }
                    catch (Exception err)
                    {
                        ExceptionHelper.HandleException(err);
                    }
                    finally
                    {
						Busy = true;
                    }
                }
                else
                {
                    TraceHelper.WriteInfo("CleanOldAssets; There is an update candidate waiting.");
                }
            }
            else // no updater?  oh well.  remove any lingering, non-utility, semaphore file:
            {
                // Without an installer a semaphore means nothing, because UpdatePending needs both
                // files.
                if (File.Exists(semaphorepath))
                {
                    TraceHelper.WriteInfo("CleanOldAssets; Removing orphaned update semaphore file.");
                    try
                    {
                        Busy = true;
                        File.Delete(semaphorepath);
                    }
                    catch (Exception err)
                    {
                        ExceptionHelper.HandleException(err);
                    }
                }
            }
            // Busy is cleared once the manifest, installer and semaphore checks have all finished.
            Busy = false;
        }

        /// <summary>
        /// Determines whether the application version of us that we have (a) can be updated and (b) has a newer global version in
        /// the manifest.  If so, this sets <see cref="UpdateCandidateVersion"/> to the newer version, and returns TRUE.
        /// </summary>
        /// <param name="manifestdoc"></param>
        /// <returns></returns>
        private bool XmlManifestIndicatesUpdate(XDocument manifestdoc)
        {
            // Returns false when the manifest has no version element or has unparseable
            // attributes. A newer version also becomes UpdateCandidateVersion, so this check
            // changes state.
            Version appver = GetVersionFromManifest(manifestdoc);
            if (appver == null)
            {
                return false;
            }
            if (appver > MainApplication.CurrentVersion)
            {
                UpdateCandidateVersion = appver;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Obtains the version (any, not ours necessarily) from the specified manifest.  Public and static as we use
        /// this in other places (unit tests)
        /// </summary>
        /// <param name="manifestdoc"></param>
        /// <returns></returns>
        public static Version GetVersionFromManifest(XDocument manifestdoc)
        {
            try
            {
                // Only a version element directly under the root is read; without one the result
                // is null, which callers treat as no update.
                XElement version = manifestdoc.Root.Element("version");
                if (version != null)
                {
                    XAttribute maj = version.Attribute("major");
                    XAttribute min = version.Attribute("minor");
                    XAttribute rev = version.Attribute("revision");
                    XAttribute bld = version.Attribute("build");
                    // Missing attributes count as 0 and are passed to the four-part constructor in
                    // the order major, minor, revision, build; for example, major="3" and
                    // minor="2" alone give 3.2.0.0. A non-numeric or negative value throws, which
                    // is logged and returns null.
                    int major = maj == null ? 0 : int.Parse(maj.Value);
                    int minor = min == null ? 0 : int.Parse(min.Value);
                    int revision = rev == null ? 0 : int.Parse(rev.Value);
                    int build = bld == null ? 0 : int.Parse(bld.Value);
                    return new Version(major, minor, revision, build);
                }
                return null;
            }
            catch (Exception err)
            {
                TraceHelper.WriteError(string.Format("GetVersionFromManifest; Exception While attempting to determine version from manifest: {0}", err.Message));
                return null;
            }
        }

        /// <summary>
        /// Goes a bit beyond, but not too far beyond, comparing the installer (payload) with the running version to determine
        /// whether we should think of this as an update candidate.  We really need to know whether the available product is newer
        /// than what we're running and whether or not we even produced the product.  It wouldn't do to learn that there's a Wave
        /// Controller that's more recent than the Wave Desktop we have, so long as we confirm that Wave Desktop is running and that
        /// we can also determine that the Wave Controller is some more recent version with a higher level of precision than merely,
        /// say, 3.1.1.
        /// </summary>
        /// <param name="fvi"></param>
        /// <returns></returns>
        private bool InstallerIndicatesUpdate(FileVersionInfo fvi)
        {
            // begin building a four-member version for our file version, creating it from the three-member version nodes of the assembly
            // this is necessary because we'll compare it with the running version, and we need to have a more precise level of comparison than the
            // 3-member FileVersion afforded in the assembly
            return new Version(fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart) > MainApplication.CurrentVersion // assembly Product Version stores major.minor.build
                && string.Compare(MainApplication.Name, fvi.ProductName, StringComparison.Ordinal) == 0; // product name from the msi presumably matches the assembly product name
        }
        #endregion

        #region ShSoftware products

        /// <summary>
        /// The product suite for each of our applications.
        /// </summary>
        public static readonly IList<UpdateProduct> ShSoftware = new List<UpdateProduct>
        {
            new UpdateProduct("Wave Controller", "F4DDFA65-74A6-40C0-87B9-723DD7BE64E2", "setup.exe", new ControllerUpdateRunner(), null),
            new UpdateProduct("Wave Desktop", "EE793898-25F2-41FE-96D3-CD7AAF5E29DE", "setup.exe", new DesktopUpdateRunner(), null),
            new UpdateProduct("RenteRia XFp", "7B1B413A-A5DE-4EE0-931A-55E9019DFC25", "setup.exe", new KioskUpdateRunner(), null)
        };

        #endregion

        #region Disposable

        private bool _disposed;

        /// <summary>
        /// Standard dispose pattern: Dispose(true), then suppress finalization. Listeners are not
        /// stopped here; Stop does that.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
            }
        }

        #endregion

        #region Start lock

        /// <summary>
        /// Start holds this lock only while launching its worker thread, not while that thread
        /// runs.
        /// </summary>
        private object _startlock = new object();

        #endregion

        /// <summary>
        /// Called by MEF when imports for this object are satisfied.
        /// </summary>
        public void OnImportsSatisfied()
        {
            try
            {
                // When DisableXfeUpdate is set, Initialize is skipped, leaving MainApplication,
                // RequestData and UpdateListeners null. UpdatePending then returns false and
                // RunUpdate does nothing.
                if (ConfigurationService.Get<bool>(ConfigurationSetting.DisableXfeUpdate))
                {
                    return;
                }
                
                // start the instance running that will listen for updates
                Initialize();
            }
            catch (Exception err)
            {
                // Any failure in Initialize, such as no matching ShSoftware entry, is logged and
                // swallowed so that MEF composition continues; the service may then be only partly
                // set up.
                TraceHelper.WriteError("OnImportsSatisfied; Exception While initializing XfeUpdateService: " + err.Message);
            }
        }
    }
}
