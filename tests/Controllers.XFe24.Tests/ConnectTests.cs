using System.Collections.Generic;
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
                Assert.Equal("00420000", program.Manager.InstrumentSerial);
                var versions = new XFeVersionInfo();
                program.Manager.FillVersionInfo(versions);
                Assert.Equal("00420000", versions.InstrumentSerial);
                Assert.Single(versions.EOBoards);
                Assert.Equal(program.Controller.ControllerCommunication.FirmwareRevision.ToString("F2"), versions.MainBoard);
                Assert.Equal(program.Controller.ControllerCommunication.FirmwareRevision, program.Configuration.Data.VersionsSettings.MainBoard);
            }
        }

        [Fact]
        public void AStoredSerialNumberOfAnotherModelIsRefused()
        {
            // 41 is the serial number prefix of the XFe96.
            using (var program = new Program24(settings => settings.Data.InstrumentManifest.serialNumber = "00410000"))
            {
                program.Manager.Connect();

                Assert.False(program.Manager.IsConnectedToInstrument());
                Assert.Contains("ShowError", program.Dialogs.Calls);
            }
        }

        [Fact]
        public void WithoutAnXFe24InstrumentTypeTheSimulatorIsRefused()
        {
            var xfe96 = new Recorded<IInstrumentType>().On("get_Device", args => InstrumentTypeID.Xfe96);
            var locator = new AppAndInstrumentLocator
            {
                Controllers = new List<IInstrumentController> { new ControllerXFe_24Sim() },
                Instruments = new List<IInstrumentType> { xfe96.Service }
            };

            Assert.Throws<XfeMissingInstrumentException>(() =>
                new XfeNewControllerManager(null, null, null, null, null, null, null, null, null, null, locator, null, null, null));
        }
    }
}
