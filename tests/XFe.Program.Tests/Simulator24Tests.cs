using MIRONO.Infrastructure.Interfaces.Services;
using Xunit;

namespace XFe.Program.Tests
{
    /// <summary>The XFe24 and XFe24P simulators, chosen by the configuration, from the program's start on a fresh configuration.</summary>
    public class Simulator24Tests
    {
        [Fact]
        public void TheXFe24SimulatorConnectsWithTheSerialNumberOfASimulatedXFe24() => TheProgram.Run(XFe24, "ControllerName=ControllerXFe_24");

        [Fact]
        public void TheXFe24PSimulatorConnectsWithTheSerialNumberOfASimulatedXFe24P() => TheProgram.Run(XFe24P, "ControllerName=ControllerXFe_24P");

        private static void XFe24()
        {
            SimulatorRun.RunThrough();
            // 42 is the serial number prefix of the XFe24.
            Assert.Equal("00420000", TheProgram.Get<IXFEServiceProxy>().InstrumentSerial);
        }

        private static void XFe24P()
        {
            SimulatorRun.RunThrough();
            // 46 is the serial number prefix of the XFe24P.
            Assert.Equal("00460000", TheProgram.Get<IXFEServiceProxy>().InstrumentSerial);
        }
    }
}
