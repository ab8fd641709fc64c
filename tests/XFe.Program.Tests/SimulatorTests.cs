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
        /// <summary>The session on each simulator; a second run is cancelled from the monitor on the XFe96, XFe24 and XFe24P (see the README for the others).</summary>
        [Theory]
        [InlineData("ControllerXFe_96", true)]
        [InlineData("ControllerXFe_8", false)]
        [InlineData("ControllerXFe_24", true)]
        [InlineData("ControllerXFe_96P", false)]
        [InlineData("ControllerXFe_24P", true)]
        public void TheSimulatedInstrumentConnectsCalibratesAndRunsAShortProtocol(string controller, bool cancel) =>
            TheProgram.Run(new Session(cancel).Body, "ControllerName=" + controller);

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
        private sealed class Session
        {
            private readonly bool _cancel;

            public Session(bool cancel) => _cancel = cancel;

            public void Body() => SimulatorRun.Run(_cancel);
        }

        [Serializable]
        private sealed class Connects
        {
            private readonly string _serial;

            public Connects(string serial) => _serial = serial;

            public void Body() => Assert.Equal(_serial, SimulatorRun.Connect().InstrumentSerial);
        }
    }
}
