/*
 * Each test composes the update service with its configuration, chooses whether updates come from
 * the web, and then hands it an installer. The installer arrives either on a drive the test
 * announces through a drive event, or from a local update server. Outcomes are read from the
 * events the service publishes, from the staged files and from the runner that stands in for the
 * product's. The constructor swaps one entry of the shared static ShSoftware table and makes a
 * fresh folder the current directory; Dispose restores both. Compose must come before Watch, and
 * Watch before Start, so that no event is missed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.Infrastructure.Update;
using Xfe.Services.Configuration.Tests;
using Xfe.Services.Update;
using Xunit;

namespace Mirono.Services.Update.Tests
{
    /// <summary>
    /// The update service as the program composes it (MEF, with the configuration service), on the
    /// desktop program (Wave Desktop) whose folders lie below a folder of the test's own. The runner
    /// of the product is the test's: it notes the installer it is handed and neither starts it nor
    /// shuts the program.
    /// </summary>
    public sealed class UpdateServiceTests : IDisposable
    {
        /// <summary>
        /// Must equal a name in ShSoftware: otherwise FindIndex gives -1 and indexing the table at
        /// -1 fails in the constructor.
        /// </summary>
        private const string Product = "Wave Desktop";
        /// <summary>
        /// Upper bound for every wait below; a wait that runs out returns false, so the assertion
        /// fails instead of the test hanging.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

        private readonly string _root;
        private readonly string _directory;
        private readonly int _index;
        private readonly UpdateProduct _original;
        /// <summary>
        /// Reaches the service through the patched ShSoftware entry; Started stays null until the
        /// service hands it a path.
        /// </summary>
        private readonly HandOver _runner = new HandOver();
        /// <summary>
        /// Set by Compose and null before it, hence the null-conditional calls in Dispose.
        /// </summary>
        private ComposedProgram _program;
        private XfeUpdateService _service;

        public UpdateServiceTests()
        {
            // The Mono copies of the WPF types must be registered before the composed parts that
            // name them are loaded.
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            // Under Mono the first URL encoding (the web listener's request) would look up a custom encoder in
            // the web configuration, which takes the place of the program's appSettings for good.
            System.Web.Util.HttpEncoder.Current = new System.Web.Util.HttpEncoder();
            // A random folder per test instance keeps staged installers and semaphores of one test
            // from being seen by another.
            _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            Environment.SetEnvironmentVariable("XFE_UPDATE_TEST_ROOT", _root);
            // Saved so Dispose can restore it; while the test runs, relative paths resolve under
            // the root.
            _directory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = _root;
            // ToList is only used to find the index; the write below goes into ShSoftware itself.
            _index = XfeUpdateService.ShSoftware.ToList().FindIndex(p => p.Name == Product);
            _original = XfeUpdateService.ShSoftware[_index];
            // Upgrade code and updater filename are kept, so Staged and Semaphore, built from the
            // original's upgrade code, stay the service's paths; only the runner changes.
            XfeUpdateService.ShSoftware[_index] = new UpdateProduct(Product, _original.UpgradeCode, _original.UpdaterFilename, _runner);
        }

        /// <summary>
        /// The service is stopped before its program is disposed. The original entry is put back so
        /// the next constructor finds it, and the directory is restored before the root is deleted.
        /// An IOException from a file still held is ignored.
        /// </summary>
        public void Dispose()
        {
            _service?.Stop();
            _program?.Dispose();
            XfeUpdateService.ShSoftware[_index] = _original;
            Environment.CurrentDirectory = _directory;
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        /// <summary>
        /// Each call makes a new program and overwrites _program and _service, so a test that
        /// composes twice disposes the first program itself. The setting is written before the
        /// service is resolved.
        /// </summary>
        private XfeUpdateService Compose(bool downloadFromWeb)
        {
            _program = new ComposedProgram(typeof(XfeUpdateService).Assembly);
            _program.Get<IConfigurationService>().Set(ConfigurationSetting.DownloadSoftwareUpdates, downloadFromWeb.ToString());
            _service = (XfeUpdateService)_program.Get<IXfeUpdateService>();
            return _service;
        }

        /// <summary>
        /// Update directory, then upgrade code, then setup.exe; the staging test expects the
        /// service to copy there.
        /// </summary>
        private string Staged => Path.Combine(XfeSettings.UpdateDirectory, _original.UpgradeCode, "setup.exe");

        private string Semaphore => Path.Combine(XfeSettings.UpdateDirectory, _original.UpgradeCode, "semaphore.ini");

        private static Version Newer(Version v) => new Version(v.Major + 1, 0, 0, 0);

        private static Version Older(Version v) => v.Major > 0 ? new Version(v.Major - 1, 9, 9, 9) : new Version(0, 0, 0, 0);

        /// <summary>
        /// Subscribes with keepSubscriberReferenceAlive set, since Prism otherwise holds
        /// subscribers weakly and the lambda could be collected. Each event is appended to seen and
        /// sets the returned signal, so a test reads seen[0] only after the wait succeeds.
        /// </summary>
        private ManualResetEventSlim Watch<TEvent>(List<UpdateEventArgs> seen) where TEvent : CompositePresentationEvent<UpdateEventArgs>, new()
        {
            var raised = new ManualResetEventSlim();
            _service.EventAggregator.GetEvent<TEvent>().Subscribe(e => { seen.Add(e); raised.Set(); }, true);
            return raised;
        }

        /// <summary>Starts the service and plugs in a drive once its USB listener listens, as the drive listener (071) reports one.</summary>
        private void StartAndPlugIn(string drive)
        {
            _service.Start();
            var driveEvent = _service.EventAggregator.GetEvent<DriveEvent>();
            // Prism keeps an event's subscribers in EventBase's non-public Subscriptions; reading
            // it through reflection tells when the service's drive listener has subscribed.
            var subscriptions = typeof(EventBase).GetProperty("Subscriptions", BindingFlags.Instance | BindingFlags.NonPublic);
            // Publishing before that subscription exists would reach no one, and the drive would
            // never be examined.
            Assert.True(SpinWait.SpinUntil(() => ((System.Collections.ICollection)subscriptions.GetValue(driveEvent)).Count > 0, Wait));
            driveEvent.Publish(new XfeDriveEventArgs { DriveName = drive, DriveType = DriveType.Removable, EventType = DriveEventType.DriveAdded });
        }

        /// <summary>Starts the service and waits until its web listener has read the manifest and judged it.</summary>
        private void StartAndCheckWeb(UpdateServer server)
        {
            // Start returns before the web listener is done: first wait until the manifest has
            // been served, then until no listener is Busy. Only then can a test conclude that
            // nothing was found.
            _service.Start();
            Assert.True(server.ManifestServed.Wait(Wait));
            Assert.True(SpinWait.SpinUntil(() => !_service.UpdateListeners.Any(l => l.Busy), Wait));
        }

        [Fact]
        public void AnInstallerOnAUsbDrive_NewerThanTheProgram_IsStaged_AndHandedToTheRunner()
        {
            // With downloads off, only the drive route can deliver an installer.
            var service = Compose(false);
            var newer = Newer(service.MainApplication.CurrentVersion);
            var drive = Path.Combine(_root, "usb");
            var installer = Installer.Write(drive, Product, newer);
            var saved = new List<UpdateEventArgs>();
            var savedRaised = Watch<UpdateSaved>(saved);

            StartAndPlugIn(drive);

            Assert.True(savedRaised.Wait(Wait));
            Assert.Null(saved[0].Error);
            Assert.Equal(Staged, saved[0].Path);
            // Equal bytes show the staged file is a copy of the drive's installer.
            Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(Staged));
            Assert.True(service.UpdatePending);
            Assert.Equal(newer, service.UpdateCandidateVersion);

            // The runner only notes the path; nothing is started and the program keeps running.
            service.RunUpdate();

            Assert.Equal(Staged, _runner.Started);
            Assert.True(service.UpdateRunning);
        }

        [Fact]
        public void ADiscMountedAsTheUsbInstallerIsFound_LeavesTheCopyToTheUsbDrive()
        {
            var service = Compose(false);
            var drive = Path.Combine(_root, "usb");
            var installer = Installer.Write(drive, Product, Newer(service.MainApplication.CurrentVersion));
            var disc = Directory.CreateDirectory(Path.Combine(_root, "disc")).FullName;
            var saved = new List<UpdateEventArgs>();
            var savedRaised = Watch<UpdateSaved>(saved);
            // The drive listener reports each mount from a thread of its own: a disc, as the installer is found.
            service.EventAggregator.GetEvent<UpdateFound>().Subscribe(e => service.EventAggregator.GetEvent<DriveEvent>().Publish(
                new XfeDriveEventArgs { DriveName = disc, DriveType = DriveType.CDRom, EventType = DriveEventType.DriveAdded }), true);

            StartAndPlugIn(drive);

            // The disc mounted while the installer was found does not change the outcome: the
            // staged bytes still match the drive's installer.
            Assert.True(savedRaised.Wait(Wait));
            Assert.Null(saved[0].Error);
            Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(Staged));
        }

        [Fact]
        public void AnUpdateOnTheMakersServer_NewerThanTheProgram_IsDownloadedAndStaged()
        {
            var service = Compose(true);
            var current = service.MainApplication.CurrentVersion;
            var newer = Newer(current);
            using (var server = new UpdateServer())
            {
                // The manifest names the product and its latest version; the web route reads this
                // before downloading.
                server.Manifest = $"<products><product name=\"{Product}\" latest=\"{newer}\" /></products>";
                server.Installer = File.ReadAllBytes(Installer.Write(Path.Combine(_root, "server"), Product, newer));
                var found = new List<UpdateEventArgs>();
                Watch<UpdateFound>(found);
                var saved = new List<UpdateEventArgs>();
                var savedRaised = Watch<UpdateSaved>(saved);

                service.Start();

                Assert.True(savedRaised.Wait(Wait));
                Assert.Equal(newer, found.Single().UpdateVersion);
                Assert.Equal(Staged, saved[0].Path);
                Assert.Equal(server.Installer, File.ReadAllBytes(Staged));
                // The download request carries the product name, with its space encoded as +, and
                // the running version, e.g. v=3.2.1.0.
                Assert.Contains("n=Wave+Desktop&v=" + current, server.Request);
                Assert.True(service.UpdatePending);
            }
        }

        [Fact]
        public void ADownloadTheServerRefuses_IsSavedWithItsError_AndIsNotPending()
        {
            var service = Compose(true);
            using (var server = new UpdateServer())
            {
                server.Manifest = $"<products><product name=\"{Product}\" latest=\"{Newer(service.MainApplication.CurrentVersion)}\" /></products>";
                // The manifest is still served, but the installer request answers 500; the save
                // event then carries an error.
                server.InstallerStatus = 500;
                var saved = new List<UpdateEventArgs>();
                var savedRaised = Watch<UpdateSaved>(saved);

                service.Start();

                Assert.True(savedRaised.Wait(Wait));
                Assert.NotNull(saved[0].Error);
                Assert.False(service.UpdatePending);
            }
        }

        [Fact]
        public void AnOlderInstallerOnAUsbDrive_IsNotOffered()
        {
            var service = Compose(false);
            var drive = Path.Combine(_root, "usb");
            // One major version below the running one.
            Installer.Write(drive, Product, Older(service.MainApplication.CurrentVersion));
            var found = new List<UpdateEventArgs>();
            Watch<UpdateFound>(found);

            StartAndPlugIn(drive);

            Assert.Empty(found);
            Assert.False(File.Exists(Staged));
        }

        [Fact]
        public void ABadPackageOnAUsbDrive_IsNotOffered()
        {
            var service = Compose(false);
            var drive = Directory.CreateDirectory(Path.Combine(_root, "usb")).FullName;
            // A file named setup.exe whose bytes are text, not a program.
            File.WriteAllText(Path.Combine(drive, "setup.exe"), "not a program");
            var found = new List<UpdateEventArgs>();
            Watch<UpdateFound>(found);

            StartAndPlugIn(drive);

            Assert.Empty(found);
            Assert.False(File.Exists(Staged));
            Assert.False(service.UpdatePending);
        }

        [Fact]
        public void TheServerOffering_TheRunningVersion_IsNoUpdate_AndNothingIsDownloaded()
        {
            var service = Compose(true);
            using (var server = new UpdateServer())
            {
                // Latest equals the running version, so there is nothing to fetch.
                server.Manifest = $"<products><product name=\"{Product}\" latest=\"{service.MainApplication.CurrentVersion}\" /></products>";
                var found = new List<UpdateEventArgs>();
                Watch<UpdateFound>(found);

                StartAndCheckWeb(server);

                Assert.Empty(found);
                // No download request reached the server.
                Assert.Null(server.Request);
                Assert.False(File.Exists(Staged));
            }
        }

        [Fact]
        public void AManifestWithoutTheProduct_IsAnError_AndNothingIsDownloaded()
        {
            var service = Compose(true);
            using (var server = new UpdateServer())
            {
                // Only another product is listed, so the running product has no entry.
                server.Manifest = $"<products><product name=\"Wave Controller\" latest=\"{Newer(service.MainApplication.CurrentVersion)}\" /></products>";
                var found = new List<UpdateEventArgs>();
                Watch<UpdateFound>(found);

                StartAndCheckWeb(server);

                Assert.Empty(found);
                Assert.Null(server.Request);
            }
        }

        [Fact]
        public void ADownloadThatIsNotTheProductsInstaller_IsNotPending()
        {
            var service = Compose(true);
            var newer = Newer(service.MainApplication.CurrentVersion);
            using (var server = new UpdateServer())
            {
                server.Manifest = $"<products><product name=\"{Product}\" latest=\"{newer}\" /></products>";
                // The installer is written for another product name: it is downloaded and staged,
                // but not accepted as pending.
                server.Installer = File.ReadAllBytes(Installer.Write(Path.Combine(_root, "server"), "Wave Controller", newer));
                var saved = new List<UpdateEventArgs>();
                var savedRaised = Watch<UpdateSaved>(saved);

                service.Start();

                Assert.True(savedRaised.Wait(Wait));
                Assert.True(File.Exists(Staged));
                Assert.False(service.UpdatePending);
                service.RunUpdate();
                // RunUpdate does not reach the runner when nothing is pending.
                Assert.Null(_runner.Started);
            }
        }

        [Fact]
        public void AStagedInstallerNoNewerThanTheProgram_IsRemovedWithItsSemaphore_WhenTheServiceStarts()
        {
            // The first composition only yields the running version; that program is disposed
            // before the staging folder is filled.
            var version = Compose(false).MainApplication.CurrentVersion;
            _program.Dispose();
            Installer.Write(Path.GetDirectoryName(Staged), Product, Older(version));
            File.WriteAllText(Semaphore, string.Empty);

            // The stale installer and semaphore are already gone after composition, before Start
            // is called.
            var service = Compose(false);

            Assert.False(File.Exists(Staged));
            Assert.False(File.Exists(Semaphore));
            Assert.False(service.UpdatePending);
        }

        [Fact]
        public void AStagedNewerInstaller_IsOfferedAtStart_WithoutListening()
        {
            // As above, but with a newer installer staged and downloads off.
            var version = Compose(false).MainApplication.CurrentVersion;
            _program.Dispose();
            Installer.Write(Path.GetDirectoryName(Staged), Product, Newer(version));
            File.WriteAllText(Semaphore, string.Empty);
            var service = Compose(false);
            var saved = new List<UpdateEventArgs>();
            var savedRaised = Watch<UpdateSaved>(saved);

            // Start reports the staged installer with no drive plugged in and no server.
            service.Start();

            Assert.True(savedRaised.Wait(Wait));
            Assert.Equal(Staged, saved[0].Path);
            Assert.Equal(Newer(version), saved[0].UpdateVersion);
        }

        /// <summary>The product's runner in a test: notes the installer handed over, starts nothing.</summary>
        private sealed class HandOver : IRunUpdates
        {
            /// <summary>
            /// Null until RunUpdate is called; the tests compare it with Staged.
            /// </summary>
            public string Started { get; private set; }

            public void RunUpdate(string targetpath) => Started = targetpath;
        }
    }
}
