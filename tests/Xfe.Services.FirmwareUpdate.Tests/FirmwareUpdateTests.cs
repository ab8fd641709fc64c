/*
 * Runs the firmware update service through MEF composition, with a mocked instrument proxy, a real
 * Prism EventAggregator and temporary folders, and drives it only by publishing events. The
 * constructor names a per-test update folder in the XFE_FIRMWARE_TEST_UPDATES environment variable
 * and records every UpdateFound and UpdateSaved event. A ServicesStarted status makes the service
 * subscribe to drive events, and a DriveEvent then hands it a folder to search. UpdateSaved sets a
 * signal the tests wait on, because copying happens off the test thread. Acceptance is read from
 * the copy and its SEMAPHORE file in the update folder, UpdatePending and the proxy's LoadFirmware
 * call. Refusal means all of these stay empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using Xfe.Services.FirmwareUpdate;
using Xunit;

namespace Xfe.Services.FirmwareUpdate.Tests
{
    /// <summary>
    /// The firmware update service as the program composes it (MEF) on an XFe96 (App.config), with an
    /// instrument proxy whose boards report their versions as the controllers do (F2), a folder standing
    /// for the USB drive and a fresh update folder.
    /// </summary>
    public sealed class FirmwareUpdateTests : IDisposable
    {
        private const string BaseBoard = XfeFirmwareUpdateService.XFeBaseBoardProductNumber;
        private const string EOBoard = XfeFirmwareUpdateService.XFeEOBoardProductNumber;

        /// <summary>
        /// A unique root per test instance, since xUnit builds one instance per test, so tests
        /// never share drive or update folders; Dispose deletes it.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "xfe-firmware-" + Guid.NewGuid().ToString("N"));
        private readonly string _usb;
        private readonly string _updates;
        private readonly EventAggregator _events = new EventAggregator();
        private readonly Mock<IXFEServiceProxy> _proxy = new Mock<IXFEServiceProxy>();
        private readonly CompositionContainer _container;
        private readonly IXfeFirmwareUpdateService _service;
        /// <summary>
        /// These are filled from event handlers that may run on other threads, hence the lock
        /// around each Add. _savedSignal lets a test block until the first UpdateSaved.
        /// </summary>
        private readonly List<UpdateEventArgs> _found = new List<UpdateEventArgs>();
        private readonly List<UpdateEventArgs> _saved = new List<UpdateEventArgs>();
        private readonly ManualResetEventSlim _savedSignal = new ManualResetEventSlim();

        public FirmwareUpdateTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            // Invariant culture makes the F2-formatted board versions below use a dot as decimal
            // separator, whatever the machine's culture.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            _usb = Directory.CreateDirectory(Path.Combine(_root, "usb")).FullName;
            // The update folder is named but not created, so any folder found there later was made
            // by the service.
            _updates = Path.Combine(_root, "updates");
            Environment.SetEnvironmentVariable("XFE_FIRMWARE_TEST_UPDATES", _updates);

            var versions = new Mock<IXFeVersionInfo>();
            // The main board reports 1.23 and the one EO board 1.10. File versions on the drive
            // are judged against these: v1pt24 is newer, v1pt23 and v1pt09 are not.
            versions.Setup(v => v.MainBoard).Returns(1.23.ToString("F2"));
            versions.Setup(v => v.EOBoards).Returns(new List<string> { 1.10.ToString("F2") });
            _proxy.Setup(p => p.IsConnectedToInstrument).Returns(true);
            _proxy.Setup(p => p.XFEVersionInfo).Returns(versions.Object);

            // Passing true keeps a strong reference to each handler. Prism otherwise holds
            // subscribers weakly, and these lambdas could be collected and stop receiving events.
            _events.GetEvent<UpdateFound>().Subscribe(e => { lock (_found) _found.Add(e); }, true);
            _events.GetEvent<UpdateSaved>().Subscribe(e => { lock (_saved) _saved.Add(e); _savedSignal.Set(); }, true);

            // The catalog holds only XfeFirmwareUpdateService. Its imports are met by the batch:
            // the proxy, the event aggregator and a mocked configuration service.
            _container = new CompositionContainer(new TypeCatalog(typeof(XfeFirmwareUpdateService)));
            var batch = new CompositionBatch();
            batch.AddExportedValue<IXFEServiceProxy>(_proxy.Object);
            batch.AddExportedValue<IEventAggregator>(_events);
            batch.AddExportedValue(new Mock<IConfigurationService>().Object);
            _container.Compose(batch);
            // Asking for the export is what creates the service, and that must happen before any
            // event is published to it.
            _service = _container.GetExportedValue<IXfeFirmwareUpdateService>();
        }

        public void Dispose()
        {
            _container.Dispose();
            // Deletion is best effort: an IOException from a file still in use does not fail the
            // test at cleanup.
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        [Fact]
        public void NewerFirmwareOnDriveIsSavedAndHandedToTheInstrument()
        {
            // A base-board file named v1pt24, that is version 1.24 against the board's 1.23.
            File.WriteAllText(Path.Combine(_usb, BaseBoard + "_v1pt24.s19"), "S00600004844521B");
            StartOnInstrument();

            InsertDrive(_usb);

            // The copy finishes on another thread, so the test waits up to ten seconds for
            // UpdateSaved before inspecting the folder.
            Assert.True(_savedSignal.Wait(10000));
            string saved = Path.Combine(_updates, BaseBoard, BaseBoard + "_v1pt24.s19");
            Assert.Equal(saved, _saved.Single().Path);
            Assert.Equal("S00600004844521B", File.ReadAllText(saved));
            // Acceptance also leaves the SEMAPHORE file in the board's update folder. The
            // failed-load test shows that it is removed together with the update.
            Assert.True(File.Exists(Path.Combine(_updates, BaseBoard, XfeFirmwareUpdateService.SEMAPHORE)));
            // The found version carries 1pt24 from the file name as Version(0, 0, 1, 24).
            Assert.Equal(new Version(0, 0, 1, 24), _found.Single().UpdateVersion);
            Assert.True(_service.UpdatePending);

            _service.RunUpdate();

            // LoadFirmware must receive the saved copy, not the file on the drive. Comparing full
            // paths ignores differences in how the path is spelled.
            _proxy.Verify(p => p.LoadFirmware(It.Is<string>(f => Path.GetFullPath(f) == Path.GetFullPath(saved))), Times.Once);
        }

        [Fact]
        public void ADiscMountedAsTheUpdateIsFoundLeavesTheCopyToTheUsbDrive()
        {
            File.WriteAllText(Path.Combine(_usb, BaseBoard + "_v1pt24.s19"), "S00600004844521B");
            string disc = Directory.CreateDirectory(Path.Combine(_root, "disc")).FullName;
            // The drive listener reports each mount from a WMI thread of its own: this one, a disc, comes as the update is found, before it is copied.
            _events.GetEvent<UpdateFound>().Subscribe(e => _events.GetEvent<DriveEvent>().Publish(new XfeDriveEventArgs { DriveName = disc, DriveType = DriveType.CDRom, EventType = DriveEventType.Added }), true);
            StartOnInstrument();

            InsertDrive(_usb);

            // A disc mounted while the update is being handled must not disturb it: the copy from
            // the USB folder completes with no error and the right contents.
            Assert.True(_savedSignal.Wait(10000));
            Assert.Null(_saved.Single().Error);
            Assert.Equal("S00600004844521B", File.ReadAllText(Path.Combine(_updates, BaseBoard, BaseBoard + "_v1pt24.s19")));
        }

        [Fact]
        public void SameOrOlderFirmwareIsRefused()
        {
            // Both files are named as updates, but 1.23 equals the main board and 1.09 is below
            // the EO board's 1.10.
            File.WriteAllText(Path.Combine(_usb, BaseBoard + "_v1pt23.s19"), "S0");
            File.WriteAllText(Path.Combine(_usb, EOBoard + "_v1pt09_a_b.s19"), "S0");
            StartOnInstrument();

            InsertDrive(_usb);

            AssertNothingTaken();
        }

        [Fact]
        public void FirmwareOfABoardTheInstrumentLacksIsRefused()
        {
            // The XFp motor board, on an XFe96.
            File.WriteAllText(Path.Combine(_usb, XfeFirmwareUpdateService.XFpMotorBoardProductNumber + "_v9pt99.hex"), ":00");
            StartOnInstrument();

            InsertDrive(_usb);

            AssertNothingTaken();
        }

        [Fact]
        public void ADriveThatIsGoneFindsNothing()
        {
            StartOnInstrument();

            // A path that was never created: the drive event for it must be handled without
            // finding anything and without throwing on the publishing thread.
            InsertDrive(Path.Combine(_root, "gone"));

            AssertNothingTaken();
        }

        [Fact]
        public void UpdateWaitingAtStartIsOfferedAndNoDriveIsWatched()
        {
            Directory.CreateDirectory(Path.Combine(_updates, BaseBoard));
            File.WriteAllText(Path.Combine(_updates, BaseBoard, BaseBoard + "_v1pt24.s19"), "S0");

            // An update already in the update folder at startup is offered as soon as
            // ServicesStarted is published, and its UpdateSaved is what the test waits for.
            _events.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesStarted));

            Assert.True(_savedSignal.Wait(10000));
            // With an update waiting, the service does not start the drive listener, so DriveEvent
            // has no subscriber.
            Assert.Equal(0, Subscribers(_events.GetEvent<DriveEvent>()));
        }

        [Fact]
        public void FirmwareTheBoardFailsToLoadIsDeleted()
        {
            string update = Path.Combine(_updates, BaseBoard, BaseBoard + "_v1pt24.s19");
            Directory.CreateDirectory(Path.GetDirectoryName(update));
            File.WriteAllText(update, "S0");
            // The update and its semaphore are both in place before startup, so RunUpdate has a
            // pending update to load.
            File.WriteAllText(Path.Combine(_updates, BaseBoard, XfeFirmwareUpdateService.SEMAPHORE), "");
            _events.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesStarted));
            _service.RunUpdate();

            // A Failed load for the online board makes the service delete the update and its
            // semaphore and clear UpdatePending. This happens off the test thread, hence the spin
            // wait.
            _events.GetEvent<FirmwareLoadEvent>().Publish(new LoadFirmwareChange(LoadFirmwareChangeType.Failed, BoardAddress.Online, 0));

            Assert.True(SpinWait.SpinUntil(() => !File.Exists(update), 10000));
            Assert.False(File.Exists(Path.Combine(_updates, BaseBoard, XfeFirmwareUpdateService.SEMAPHORE)));
            Assert.False(_service.UpdatePending);
        }

        /// <summary>What the instrument proxy publishes once the boards' versions are read (XFEServiceProxy.StartServices); the service starts its drive listener on it, and listens once its thread has subscribed.</summary>
        private void StartOnInstrument()
        {
            _events.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesStarted));
            // Publishing alone does not make the listener ready. Spinning until DriveEvent has a
            // subscriber ensures the drive event published next is not lost.
            Assert.True(SpinWait.SpinUntil(() => Subscribers(_events.GetEvent<DriveEvent>()) > 0, 10000));
        }

        /// <summary>The drive listener's message for a removable drive that was plugged in.</summary>
        private void InsertDrive(string drive)
        {
            _events.GetEvent<DriveEvent>().Publish(new XfeDriveEventArgs { DriveName = drive, DriveType = DriveType.Removable, EventType = DriveEventType.Added });
        }

        /// <summary>The listener checks a drive on the publisher's thread, so a refusal is final once the publish returns.</summary>
        private void AssertNothingTaken()
        {
            Assert.Empty(_found);
            // The update folder may be absent or may exist empty; either counts as nothing taken.
            Assert.False(Directory.Exists(_updates) && Directory.EnumerateFileSystemEntries(_updates).Any());
            Assert.False(_service.UpdatePending);
            _proxy.Verify(p => p.LoadFirmware(It.IsAny<string>()), Times.Never);
        }

        private static int Subscribers(EventBase e)
        {
            // Prism keeps subscriptions in the non-public Subscriptions property of EventBase.
            // Reading it by reflection gives their count, so this depends on that property's name.
            return ((ICollection)typeof(EventBase).GetProperty("Subscriptions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(e)).Count;
        }
    }
}
