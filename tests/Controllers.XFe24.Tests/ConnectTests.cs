using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Xunit;

namespace Controllers.XFe24.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void TheSimulatorOfTheXFe24ConnectsAndReportsItsVersionsAndConfiguration()
        {
            using (var program = new Program24())
            {
                program.Manager.Connect();

                Assert.True(program.Manager.IsConnectedToInstrument());
                Assert.Equal("ControllerXFe_24Sim", program.Controller.Name);
                var versions = new XFeVersionInfo();
                program.Manager.FillVersionInfo(versions);
                Assert.Equal(program.Controller.InstrumentSerialNumber, versions.InstrumentSerial);
                Assert.Single(versions.EOBoards);
            }
        }
    }
}
