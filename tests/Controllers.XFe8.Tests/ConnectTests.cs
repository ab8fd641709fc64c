/*
 * Connects the XFe8 simulator through the Simulator test host and checks what the manager reports:
 * controller name, instrument type, versions and serial. Further tests check that a serial of
 * another analyzer is refused, that a firmware file is accepted as compatible, and that a missing
 * XFp instrument type raises an error. Connect returns the Simulator, so the call chains straight
 * into the using block that disposes it.
 */
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using Xunit;

namespace Controllers.XFe8.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void SimulatorIsFoundByNameConnectsAndReportsItsVersions()
        {
            using (Simulator sim = new Simulator().Connect())
            {
                Assert.Equal("ControllerXFe_8Sim", sim.Controller.Name);
                Assert.True(sim.Manager.IsConnectedToInstrument());
                Assert.Equal(InstrumentTypeID.X8, sim.Manager.CurrentInstrumentType);

                XFeVersionInfo versions = new XFeVersionInfo();
                sim.Manager.FillVersionInfo(versions);
                // Board versions are reported as text with two decimals, and there is one EO
                // board.
                Assert.Equal("0.71", versions.MainBoard);
                Assert.Equal(new[] { "0.71" }, versions.EOBoards.ToArray());
                Assert.Equal("1.00", versions.MotorBoard);
                Assert.Equal("00440001", versions.InstrumentSerial);
            }
        }

        [Fact]
        public void SerialOfAnotherAnalyzerIsRefused()
        {
            // 41 is the XFe96's serial prefix; the XFp's are 43 and 44.
            using (Simulator sim = new Simulator(serial: "00410001").Connect())
            {
                Assert.False(sim.Manager.IsConnectedToInstrument());
                // The refusal is seen only through the mocked dialog service, verified for an
                // error titled "Invalid Serial Number".
                sim.Dialogs.Verify(d => d.ShowError("Invalid Serial Number", It.IsAny<string>()));
            }
        }

        [Fact]
        public void MainBoardFirmwareOfItsSecondPartNumberIsCompatible()
        {
            using (Simulator sim = new Simulator().Connect())
            {
                // The file name begins with the part number, then the revision (here 9.99).
                Assert.True(sim.Controller.IsFirmwareCompatible("102276-253_v9.099.s19", BoardAddress.Main));
            }
        }

        [Fact]
        public void MissingXFpInstrumentIsReported()
        {
            // Building the Simulator without an instrument type already throws, so no Connect is
            // needed.
            Assert.Throws<XfeMissingInstrumentException>(() => new Simulator(withInstrument: false));
        }
    }
}
