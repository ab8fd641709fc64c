using Xunit;

namespace XFe.Program.Tests
{
    /// <summary>
    /// Each instrument the program can choose, simulated (the shipped configuration), through one working
    /// session from the program's start.
    /// </summary>
    public class SimulatorTests
    {
        [Theory]
        [InlineData("ControllerXFe_96")]
        public void TheSimulatedInstrumentConnectsCalibratesAndRunsAShortProtocol(string controller) =>
            TheProgram.Run(SimulatorRun.Run, "ControllerName=" + controller);
    }
}
