/*
 * Checks how the XFe24 controllers are found and connected through the Program24 test host.
 * Program24 holds the manager, locator, configuration, events and recorded dialogs, and each test
 * disposes it when done. The main test connects through the manager and compares what it reports
 * with the simulated controller's own firmware revision and stored configuration. The other tests
 * either drive a controller directly or build a manager by hand, to show which stored serials and
 * instrument lists make connecting fail.
 */
using System.Collections.Generic;
using System.Linq;
using Controller.XFe_24Sim;
using ControllerBase.Services;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Xunit;

namespace Controllers.XFe24.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void TheXFe24SimulatorIsFoundConnectsAndReportsItsVersionsAndConfiguration()
        {
            using (var program = new Program24())
            {
                program.Manager.Connect();

                Assert.True(program.Manager.IsConnectedToInstrument());
                Assert.Equal("ControllerXFe_24Sim", program.Controller.Name);
                Assert.Equal(InstrumentTypeID.Xfe24, program.Manager.CurrentInstrumentType);
                // The default stored serial, which must reach both the manager and the version
                // info unchanged.
                Assert.Equal("00420000", program.Manager.InstrumentSerial);
                // FillVersionInfo writes into the object it is given instead of returning one, so
                // a fresh XFeVersionInfo is passed in and read afterwards.
                var versions = new XFeVersionInfo();
                program.Manager.FillVersionInfo(versions);
                Assert.Equal("00420000", versions.InstrumentSerial);
                // This model reports exactly one EO board entry.
                Assert.Single(versions.EOBoards);
                // The version info holds the firmware revision as text with two decimals, so a
                // revision of 0.7 reads "0.70", while the configuration keeps the number itself.
                Assert.Equal(program.Controller.ControllerCommunication.FirmwareRevision.ToString("F2"), versions.MainBoard);
                Assert.Equal(program.Controller.ControllerCommunication.FirmwareRevision, program.Configuration.Data.VersionsSettings.MainBoard);
            }
        }

        [Fact]
        public void TheProgramFindsEachXFe24ControllerByTheNameTheManagerAsksFor()
        {
            using (var program = new Program24())
            {
                // The names the manager maps the attached instrument to, and in simulation those plus "Sim".
                foreach (string name in new[] { "ControllerXFe_24", "ControllerXfe_24P", "ControllerXFe_24Sim", "ControllerXFe_24PSim" })
                    Assert.Equal(name.ToLower(), program.Locator.GetController(name).Name.ToLower());
                // A name that only begins with a known controller name is refused with
                // XfeMissingControllerException, so the lookup matches whole names and not
                // prefixes.
                Assert.Throws<XfeMissingControllerException>(() => program.Locator.GetController("ControllerXFe_24PSimulator"));
            }
        }

        [Fact]
        public void TheXFe24PSimulatorConnectsWithTheXFe24PInstrumentType()
        {
            // 46 is the serial number prefix of the XFe24P.
            using (var program = new Program24(settings => settings.Data.InstrumentManifest.serialNumber = "00460000"))
            {
                // As the manager does for the XFe24P in simulation.
                IInstrumentController controller = program.Locator.GetController("ControllerXFe_24PSim");
                // Any user prompt during this test is answered by calling ContinueAction(false) on
                // the controller under test.
                program.User = request => controller.ContinueAction(false);
                // Single throws if the locator offers no X24flex instrument type or more than one,
                // so exactly one is required here.
                IInstrumentType xfe24P = program.Locator.Instruments.Single(instrument => instrument.Device == InstrumentTypeID.X24flex);
                // Only the calibration configuration, settings, locator, events, audit log and
                // test service are supplied; every other dependency is null and the last flag is
                // false.
                controller.InitController(xfe24P.CalibrationConfiguration, program.Configuration, null, null, null, null, program.Locator,
                    null, program.Events, null, program.AuditLog.Service, program.Tests.Service, null, false);

                Assert.True(controller.Connect(xfe24P, true));
                Assert.True(controller.AfterConnect(true));
                // Connecting with the X24flex type gives the XFp24 descriptor and keeps the stored
                // serial with its 46 prefix.
                Assert.Equal(InstrumentDescriptor.XFp24Controller, controller.Descriptor);
                Assert.Equal("00460000", controller.InstrumentSerialNumber);
            }
        }

        [Fact]
        public void AStoredSerialNumberOfAnotherModelIsRefused()
        {
            // 41 is the serial number prefix of the XFe96.
            using (var program = new Program24(settings => settings.Data.InstrumentManifest.serialNumber = "00410000"))
            {
                program.Manager.Connect();

                // The manager refuses without throwing, and the refusal shows up only as an error
                // dialog call recorded in Dialogs.Calls.
                Assert.False(program.Manager.IsConnectedToInstrument());
                Assert.Contains("ShowError", program.Dialogs.Calls);
            }
        }

        [Fact]
        public void WithoutAnXFe24InstrumentTypeTheSimulatorIsRefused()
        {
            // The only instrument type offered answers its Device getter with Xfe96.
            var xfe96 = new Recorded<IInstrumentType>().On("get_Device", args => InstrumentTypeID.Xfe96);
            var locator = new AppAndInstrumentLocator
            {
                Controllers = new List<IInstrumentController> { new ControllerXFe_24Sim() },
                Instruments = new List<IInstrumentType> { xfe96.Service }
            };

            // The constructor already checks the locator: an XFe24 simulator controller with no
            // XFe24 instrument type throws XfeMissingInstrumentException, even though every other
            // argument is null.
            Assert.Throws<XfeMissingInstrumentException>(() =>
                new XfeNewControllerManager(null, null, null, null, null, null, null, null, null, null, locator, null, null, null));
        }
    }
}
