using MIRONO.Infrastructure.Interfaces;
using Xunit;

namespace Controllers.XFe8.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void SimulatorConnectsAndReportsItsVersions()
        {
            using (Simulator sim = new Simulator().Connect())
            {
                Assert.True(sim.Manager.IsConnectedToInstrument());
                Assert.Equal("ControllerXFe_8Sim", sim.Controller.Name);
                XFeVersionInfo versions = new XFeVersionInfo();
                sim.Manager.FillVersionInfo(versions);
                Assert.NotNull(versions.MainBoard);
            }
        }
    }
}
