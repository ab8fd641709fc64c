/*
 * Unit tests of the controller base library, grouped by area: byte packing in BitHelper, loop and
 * item status, calibration flags, raw tick data, result texts, configuration defaults, the
 * simulated motor and barcode, and the controller manager's start-up. Most classes build their
 * subject directly. The motor tests go through FakeConfigurationService, whose Register makes it
 * the process-wide ServiceLocator provider, so later code that resolves IConfigurationService gets
 * that in-memory instance. The fake answers every setting with the type's default and drops every
 * write; its only real state is its XfeConfigurationData.
 */
using System;
using System.Collections.Generic;
using CommonServiceLocator;
using ControllerBase;
using ControllerBase.Services;
using ElvaVio.Util;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Instrument;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using XFECore;
using XfeInstrumentBase;
using Xunit;

namespace ControllerBase.Tests
{
    public class BitHelperTests
    {
        [Fact]
        public void ProtocolChangeWordCarriesInstructionAndLoop()
        {
            // XFeControllerBase packs (instruction, loop) with MakeWord; the manager unpacks it.
            short word = BitHelper.MakeWord(5, 3);
            // The first argument is the low byte and the second the high byte: (5, 3) gives
            // 0x0305.
            Assert.Equal(0x0305, word);
            Assert.Equal(3, BitHelper.HiByte(word));
            Assert.Equal(5, BitHelper.LoByte(word));
        }

        [Fact]
        public void ReplyBytesThreeAndTwoFormTheValue()
        {
            byte[] reply = { 0, 0, 0x01, 0x2C };
            // MakeLong also takes the low byte first: reply[3] is 0x2C and reply[2] is 0x01, which
            // gives 0x012C, or 300.
            Assert.Equal(300L, BitHelper.MakeLong(reply[3], reply[2]));
            // The three bytes, again low byte first, form 0xFFFFF6; read as 24-bit two's
            // complement that is -10, not 16777206.
            Assert.Equal(-10L, BitHelper.MakeSignedLong(0xF6, 0xFF, 0xFF));
        }

        [Fact]
        public void PortBitsOneToFour()
        {
            // Bit numbers start at zero with the lowest bit: setting bits 1 and 3 gives 0x02 |
            // 0x08 = 0x0A.
            byte answer = BitHelper.SetBit(BitHelper.SetBit(0, 1, true), 3, true);
            Assert.Equal(0x0A, answer);
            Assert.True(BitHelper.IsBitSet(answer, 3));
            Assert.False(BitHelper.IsBitSet(answer, 2));
            Assert.Equal(0x02, BitHelper.SetBit(answer, 3, false));
        }
    }

    public class ProtocolStatusTests
    {
        [Fact]
        public void LoopReportsItsLastPassThenRefusesMore()
        {
            CControllerLoopStatus loop = new CControllerLoopStatus(2, 3);
            // With these arguments the loop allows three passes: the first two return false, the
            // third returns true, and a fourth throws.
            Assert.False(loop.IncrementLoopCount());
            Assert.False(loop.IncrementLoopCount());
            Assert.True(loop.IncrementLoopCount());
            Assert.Throws<LoopIterationExceededException>(() => loop.IncrementLoopCount());
        }

        [Fact]
        public void ItemStatusOfASubInstructionCarriesItsCode()
        {
            CControllerProtocolItemStatus status = new CControllerProtocolItemStatus(
                ProtocolSubInstruction.Inject, TimeSpan.FromMinutes(1), DateTime.Now, 4, "Inject", 0, "A, C");
            // For a sub-instruction, ProtocolIndex is the enum's integer value.
            Assert.Equal((int)ProtocolSubInstruction.Inject, status.ProtocolIndex);
        }
    }

    public class CalibrationTests
    {
        [Fact]
        public void AnalyteIsCalibratedOnceDarkAndLedStagesAreDone()
        {
            CXFECalibration calibration = new CXFECalibration(new[] { "O2", "pH" }, 24, 12);
            // The lookup ignores case, so "o2" finds the entry built for "O2".
            IXFECalibrationData o2 = calibration.GetCalibrationData("o2");
            o2.DarkCalibrationDone = true;
            // Only the dark stage is done here, and that is not enough; the LED stage must also be
            // done.
            Assert.False(calibration.GetCalibrationDone("O2"));
            o2.LEDCalibrationDone = true;
            Assert.True(calibration.GetCalibrationDone("O2"));
            // An analyte that was never listed gives false rather than throwing.
            Assert.False(calibration.GetCalibrationDone("CO2"));
        }

        [Fact]
        public void ResetFlagsTouchesOnlyTheListedAnalytes()
        {
            CXFECalibration calibration = new CXFECalibration(new[] { "O2", "pH" }, 24, 12);
            foreach (string analyte in new[] { "O2", "pH" })
            {
                calibration.GetCalibrationData(analyte).DarkCalibrationDone = true;
                calibration.GetCalibrationData(analyte).LEDCalibrationDone = true;
            }
            // With these flags, pH loses its done state while O2, which is not in the list, keeps
            // its state.
            calibration.ResetFlags(new List<string> { "pH" }, true, true, false);
            Assert.True(calibration.GetCalibrationDone("O2"));
            Assert.False(calibration.GetCalibrationDone("pH"));
        }
    }

    public class RawDataTests
    {
        [Fact]
        public void TicksAreGroupedIntoRates()
        {
            CXFERawData data = new CXFERawData(24);
            List<string> analytes = new List<string> { "O2" };
            data.AddTick(new CXFE_PlateTickData(24, analytes));
            data.AddTick(new CXFE_PlateTickData(24, analytes));
            data.AddTick(new CXFE_PlateTickData(24, analytes), true);
            // Ticks 1 and 2 fall into different rates; only the third tick was added with the
            // second argument true.
            Assert.Equal(0, data.RateIndexFromTick(1));
            Assert.Equal(1, data.RateIndexFromTick(2));
            // Tick 3 is past the three ticks added, so it throws instead of giving a rate.
            Assert.Throws<DataDoesNotExistException>(() => data.RateIndexFromTick(3));
        }

        [Fact]
        public void EmissionDeltaIsOnMinusOffAndRefusesABadWell()
        {
            CXFENewTickData tick = new CXFENewTickData("O2", 2);
            tick.Emission_ON = new List<int> { 1200, 900 };
            tick.Emission_OFF = new List<int> { 200, 100 };
            // For well 0 the delta is 1200 - 200 = 1000.
            Assert.Equal(1000, tick.EmissionDelta(0));
            // Only two wells were given to the constructor, so indices start at 0 and end at 1.
            Assert.Throws<InvalidWellIndexException>(() => tick.EmissionDelta(2));
            // The setter checks the list length against the well count; a list of one entry for
            // two wells is refused.
            Assert.Throws<InvalidListSize>(() => tick.Emission_ON = new List<int> { 1 });
        }
    }

    public class ResultDescriptionTests
    {
        [Fact]
        public void MoveResultsSetUnderOneNameReadUnderAnother()
        {
            // PerformeMove reports OK; the description names it Success.
            Assert.Equal("Move successful.", XFEMoveResult.XFEMoveResultDescription(XFEMoveResultType.OK));
        }

        [Fact]
        public void UnknownLoadCartridgeResultIsNamedAsSuch()
        {
            string text = XFELoadCartridgeResult.XFELoadCartridgeResultDescription(XFELoadCartridgeResultType.BarcodeAlreadyUsed);
            // BarcodeAlreadyUsed has no text of its own, so the description falls back to the
            // "<unknown>" prefix.
            Assert.StartsWith("<unknown>", text);
        }
    }

    public class InstrumentConfigurationTests
    {
        private class Configuration24 : InstrumentConfigurationBase
        {
            protected override string DeviceSuffix => "24";
        }

        [Fact]
        public void DefaultsAreStoredUnderTheDeviceSuffix()
        {
            Dictionary<string, ConfigDefault> defaults = new Dictionary<string, ConfigDefault>();
            new Configuration24().LoadDefaults(defaults);
            // The key is the setting's name followed by the suffix, so each device type keeps its
            // own defaults in one shared dictionary.
            Assert.Equal("2", defaults[ConfigurationSetting.DefaultEquilibrateMixTime + "24"].DefaultValue);
            Assert.False(defaults.ContainsKey(ConfigurationSetting.DefaultEquilibrateMixTime.ToString()));
        }

        [Fact]
        public void DefaultsLoadOnlyOnce()
        {
            Dictionary<string, ConfigDefault> defaults = new Dictionary<string, ConfigDefault>();
            Configuration24 configuration = new Configuration24();
            configuration.LoadDefaults(defaults);
            // A second load into the same dictionary throws ArgumentException instead of
            // overwriting the entries.
            Assert.Throws<ArgumentException>(() => configuration.LoadDefaults(defaults));
        }
    }

    public class MotorSimulationTests
    {
        private class Motor : ControllerMotorSimulationBase
        {
            public Motor(IConfigurationService configurationService) : base(null, configurationService)
            {
            }
        }

        private static Motor CreateMotor()
        {
            // Register replaces the global ServiceLocator provider, so the motor and any code that
            // resolves the configuration service use this instance.
            FakeConfigurationService configuration = FakeConfigurationService.Register();
            Motor motor = new Motor(configuration);
            // The X defaults fill the stored positions in argument order; the test below relies on
            // the third value, 1800.
            motor.InitXDefaultPositions(0, 3600, 1800, 900, 4000);
            motor.InitZDefaultPositions(0, 100, 2000, 0, 500, 1500, 1200, 2100, 1900, 2500);
            return motor;
        }

        [Fact]
        public void TrayMovesToTheStoredPositionPlusOffset()
        {
            Motor motor = CreateMotor();
            motor.SetMotorPositionOffsetValue(MotorAxis.AXIS_X, MotorPosition.POS_Measure, 12);
            motor.XMotorPosition = MotorPosition.THERMO_POSITION;
            Assert.Equal(MotorPosition.THERMO_POSITION, motor.XMotorPosition);
            // 1812 is the third X default, 1800, plus the offset of 12 set for POS_Measure.
            Assert.Equal(1812, motor.XMotorPositionValue);
            Assert.False(motor.MotionError);
        }

        [Fact]
        public void StoredPositionsAreNotOverwrittenByDefaults()
        {
            Motor motor = CreateMotor();
            motor.SetMotorPositionValue(MotorAxis.AXIS_X, MotorPosition.POS_Load, 3500);
            // Defaults do not replace a position that is already stored, and false reports that
            // they were not applied.
            Assert.False(motor.InitXDefaultPositions(0, 3600, 1800, 900, 4000));
            // The value is read through MotorAxis.X and MotorPosition.Load, and it is the one
            // stored through AXIS_X and POS_Load.
            Assert.Equal(3500, motor.GetMotorPositionValue(MotorAxis.X, MotorPosition.Load));
        }

        [Fact]
        public void ForcedStopBlocksAMove()
        {
            Motor motor = CreateMotor();
            motor.ZMotorPosition = MotorPosition.POS_Home;
            motor.ForceStop = true;
            // With ForceStop set, the move is refused: MotionError becomes true and the position
            // stays at Home.
            motor.ZMotorPosition = MotorPosition.POS_Measure;
            Assert.True(motor.MotionError);
            Assert.Equal(MotorPosition.POS_Home, motor.ZMotorPosition);
        }
    }

    public class BarcodeSimulationTests
    {
        private class Barcode : ControllerBarcodeSimulationBase
        {
            public Barcode() : base("", "", null, null)
            {
            }
        }

        [Fact]
        public void SensorNumberWithExponentZeroIsItsMantissa()
        {
            // The O2 block (third) of a cartridge code: "+123+0" is 123 * 10^0, "+240-2" is 2.40.
            BarcodeSensorInfo o2 = new Barcode().GetO2SensorInfo("B0008411024&&A+123+0+240-2**125&");
            Assert.Equal(123.0, o2.SensorOther);
            // The precision of 6 compares the numbers rounded to six decimals, because 240 * 10^-2
            // is not exact as a double.
            Assert.Equal(2.40, o2.SensorVariable1, 6);
        }
    }

    public class ControllerManagerTests
    {
        [Fact]
        public void SimulationAsksForTheSimulatorOfTheConfiguredController()
        {
            AppAndInstrumentLocator locator = new AppAndInstrumentLocator
            {
                Controllers = new List<IInstrumentController>(),
                Instruments = new List<IInstrumentType>()
            };
            XfeMissingControllerException missing = Assert.Throws<XfeMissingControllerException>(() =>
                new XfeNewControllerManager(null, null, null, null, null, null, null, null, null, null, locator, null, null, null));
            Assert.Equal("ControllerXFe_24Sim", missing.Message);
        }
    }

    /// <summary>
    /// Configuration of the tests: the instrument configuration data and settings held in memory,
    /// with the audit trail off. It is also what the service locator hands out.
    /// </summary>
    internal class FakeConfigurationService : ServiceLocatorImplBase, IConfigurationService
    {
        /// <summary>
        /// The same data object is returned every time, so anything written to it stays visible to
        /// later reads through this service.
        /// </summary>
        private readonly XfeConfigurationData _data = new XfeConfigurationData();

        public static FakeConfigurationService Register()
        {
            FakeConfigurationService service = new FakeConfigurationService();
            ServiceLocator.SetLocatorProvider(() => service);
            return service;
        }

        protected override object DoGetInstance(Type serviceType, string key)
        {
            // Only IConfigurationService resolves, and it resolves to this instance; every other
            // service type gives null.
            return serviceType == typeof(IConfigurationService) ? this : null;
        }

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
        {
            return new object[0];
        }

        /// <summary>
        /// Every setting reads as default(T), so code under test sees zero, false or null for any
        /// value.
        /// </summary>
        public T Get<T>(ConfigurationSetting setting) { return default(T); }
        public T Get<T>(string setting) { return default(T); }
        public void Set(ConfigurationSetting settting, string settingValue, string description = "") { }
        public void Set(string setting, string settingValue, string description = "") { }
        public void Set(string setting, string settingValue, string description, bool setModified) { }
        public bool IsSettingModified(ConfigurationSetting setting) { return false; }
        public string GetDefault(ConfigurationSetting settting) { return string.Empty; }
        public string GetDefault(string settting) { return string.Empty; }
        public IXfeConfigurationData InstrumentConfigurationData { get { return _data; } }
        public void SaveInstrumentConfigurationData() { }
        public void ReloadInstrumentConfigurationData() { }
        public void Reload() { }
    }
}
