using System;
using Xunit;

namespace XFe.Program.Tests
{
    /// <summary>
    /// Each instrument the program can choose, simulated (the shipped configuration), from the program's start on a
    /// fresh configuration.
    /// </summary>
    public class SimulatorTests
    {
        /// <summary>The session on each simulator, a second run cancelled from the monitor or from a prompt's Cancel; then a second start on its data folder.</summary>
        [Theory]
        [InlineData("ControllerXFe_96")]
        [InlineData("ControllerXFe_8")]
        [InlineData("ControllerXFe_24")]
        [InlineData("ControllerXFe_96P")]
        [InlineData("ControllerXFe_24P")]
        public void TheSimulatedInstrumentConnectsCalibratesAndRunsAShortProtocol(string controller) =>
            TheProgram.Run(SimulatorRun.Run, SimulatorRun.SecondStart, "ControllerName=" + controller);

        /// <summary>A simulator on a fresh configuration takes the serial number of its model's simulated instrument (its first digits name the model).</summary>
        [Theory]
        [InlineData("ControllerXFe_96", "00410000")]
        [InlineData("ControllerXFe_96P", "00450000")]
        [InlineData("ControllerXFe_8", "00440000")]
        [InlineData("ControllerXFe_24", "00420000")]
        [InlineData("ControllerXFe_24P", "00460000")]
        public void TheSimulatedInstrumentConnectsWithTheSerialNumberOfItsModel(string controller, string serial) =>
            TheProgram.Run(new Connects(serial).Body, "ControllerName=" + controller);

        [Serializable]
        private sealed class Connects
        {
            private readonly string _serial;

            public Connects(string serial) => _serial = serial;

            public void Body() => Assert.Equal(_serial, SimulatorRun.Connect().InstrumentSerial);
        }
    }
}
