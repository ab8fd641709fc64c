using System;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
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

        /// <summary>
        /// A simulator on a fresh configuration takes the serial number of its model's simulated instrument (its first digits name the
        /// model). An instrument whose memory holds the first-use flag (the XFe96P's) has the shell show its first-use view once,
        /// after it connects, and the flag is then cleared.
        /// </summary>
        [Theory]
        [InlineData("ControllerXFe_96", "00410000", false)]
        [InlineData("ControllerXFe_96P", "00450000", true)]
        [InlineData("ControllerXFe_8", "00440000", false)]
        [InlineData("ControllerXFe_24", "00420000", false)]
        [InlineData("ControllerXFe_24P", "00460000", false)]
        public void TheSimulatedInstrumentConnectsWithTheSerialNumberOfItsModel(string controller, string serial, bool firstUse) =>
            TheProgram.Run(new Connects(serial, firstUse).Body, "ControllerName=" + controller);

        [Serializable]
        private sealed class Connects
        {
            private readonly string _serial;
            private readonly bool _firstUse;

            public Connects(string serial, bool firstUse)
            {
                _serial = serial;
                _firstUse = firstUse;
            }

            public void Body()
            {
                Assert.Equal(_serial, SimulatorRun.Connect(_firstUse ? FirstUseInMemory : (Action)null).InstrumentSerial);
                Assert.Equal(_firstUse ? 1 : 0, TheProgram.FirstUseViews);
                Assert.False(TheProgram.Get<IConfigurationService>().Get<bool>(ConfigurationSetting.IsFirstUse));
            }

            /// <summary>
            /// The XFe96P's memory as the instrument comes new: its measurement settings (the atmospheric pressure it keeps) and the
            /// first-use flag, written with the controller's own writer before the program connects.
            /// </summary>
            private static void FirstUseInMemory()
            {
                IInstrumentController instrument = TheProgram.Get<IAppAndInstrumentLocator>().GetController("ControllerXFe_96PSim");
                instrument.SaveSettingToEEPROM("AtmosphericPressure", TheProgram.Get<IConfigurationService>().Get<double>(ConfigurationSetting.AtmosphericPressure));
                instrument.SaveSettingToEEPROM("FirstUse", true);
            }
        }
    }
}
