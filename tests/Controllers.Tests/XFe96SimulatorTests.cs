using System;
using System.Collections.Generic;
using Controller.XFe_96Sim;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Xunit;

namespace Controllers.Tests
{
    /// <summary>
    /// The jobs of the XFe96 analyzer, run on its simulator as the controller manager finds it.
    /// </summary>
    public class XFe96SimulatorTests
    {
        public XFe96SimulatorTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
        }

        [Fact]
        public void ConnectsAndReportsVersionsAndConfiguration()
        {
            using (var analyzer = new SimulatedAnalyzer().Connected())
            {
                Assert.True(analyzer.Manager.IsConnectedToInstrument());
                Assert.Equal("ControllerXFe_96Sim", analyzer.Controller.Name);
                Assert.Equal(96, analyzer.Manager.CurrentInstrument.NumberOfWells);

                var versions = new XFeVersionInfo();
                analyzer.Manager.FillVersionInfo(versions);
                Assert.Equal("00410000", versions.InstrumentSerial);
                Assert.Equal(new[] { "0.71", "0.71" }, versions.EOBoards);
            }
        }

        [Fact]
        public void LoadsAndEjectsCartridgeAndPlate()
        {
            using (var analyzer = new SimulatedAnalyzer().Connected())
            {
                var controller = analyzer.Controller;
                controller.CurrentAssay = analyzer.Manager.CurrentInstrument.CreateAssay();

                Assert.False(controller.DoLoadCartridge(true, false, false, false));
                Assert.Equal(XFELoadCartridgeResultType.Success, controller.LastLoadCartridgeResult);
                Assert.True(controller.CartridgeDetected);

                controller.DoLoadPlate(false);
                Assert.Equal(XFELoadPlateResultType.PlateLoaded, controller.LastLoadPlateResult);
                Assert.True(controller.PlateOnTray);
                controller.DoEjectPlate(false);
                Assert.False(controller.PlateOnTray);

                controller.DoStripCartridge(false, false);
                Assert.Equal(XFEStripCartridgeResultType.Success, controller.LastStripCartridgeResult);
                Assert.False(controller.CartridgeDetected);
            }
        }

        [Fact]
        public void ReadsAndDecodesTheBarcodes()
        {
            using (var analyzer = new SimulatedAnalyzer().Connected())
            {
                var barcode = analyzer.Controller.ControllerBarcode;
                Assert.True(analyzer.Manager.IsConnectedToBarcode());

                string cartridge = barcode.ReadCartridgeBarcode();
                string plate = barcode.ReadPlateBarcode();

                Assert.Equal(cartridge, barcode.CurrentCartridgeBarcode);
                Assert.Equal(plate, barcode.CurrentPlateBarcode);
                Assert.Equal("V", barcode.GetPlateType());
            }
        }

        [Fact]
        public void CalibratesTheSensors()
        {
            using (var analyzer = new SimulatedAnalyzer().Connected())
            {
                var controller = analyzer.Controller;
                controller.CurrentAssay = analyzer.Manager.CurrentInstrument.CreateAssay();
                var completed = new List<ProtocolSubInstruction>();
                ((ControllerBase.XFeControllerBase)controller).ControllerProtocolItemCompletedEvent += (s, e) => completed.Add(e.ProtocolIndex);

                controller.DoCalibration(new List<string> { "O2", "pH" }, true, true, true, true, false, false, false, true, false, false);

                Assert.Equal(new[] { ProtocolSubInstruction.OffsetCalibrate, ProtocolSubInstruction.CoarseCalibrate, ProtocolSubInstruction.FineCalibrate, ProtocolSubInstruction.GainCalibrate }, completed);
            }
        }

        [Fact]
        public void SetsAndReadsTheTrayTemperatureAndRaisesItsAlarm()
        {
            using (var analyzer = new SimulatedAnalyzer().Connected())
            {
                var controller = analyzer.Controller;
                Assert.InRange(controller.MonitorTemperature(), 37.0, 38.0);
                Assert.False(analyzer.WasRequested(ClientAttentionRequest.TemperatureOutOfRange));

                // A new target reaches the heater while the tray still reads the old temperature.
                analyzer.Manager.SetTemperatureMonitoringInfo(true, true, 1.0, 32.0);
                controller.MonitorInstrument(true);

                Assert.Equal(32.0, analyzer.Manager.GetCurrentSetTemperature());
                Assert.True(analyzer.WasRequested(ClientAttentionRequest.TemperatureOutOfRange));
                Assert.False(controller.IsCurrentTemperatureValid());
            }
        }

        [Fact]
        public void MonitorsTheDoorTrayAndProbes()
        {
            using (var analyzer = new SimulatedAnalyzer())
            {
                var states = new List<DeviceStatusChangeEventType>();
                analyzer.Events.GetEvent<DeviceStatusChangeEvent_BG>().Subscribe(e => states.Add(e.Status), true);
                analyzer.Connected();
                Assert.Contains(DeviceStatusChangeEventType.XfeMotorEvent_MotorAtPosition, states);
                Assert.Contains(DeviceStatusChangeEventType.XfeMotorEvent_Probes_MotorAtPosition, states);

                var controller = analyzer.Controller;
                var monitoring = (ControllerMonitoringXFe_96Sim)controller.ControllerMonitoring;
                monitoring.DoorStatus = true;
                Assert.True(controller.MonitorDoor());
                Assert.True(analyzer.WasRequested(ClientAttentionRequest.CloseDoor));
                Assert.True(monitoring.AmberLED);
                Assert.False(controller.MonitorDoor());

                monitoring.DoorStatus = false;
                Assert.True(controller.MonitorDoor());
                Assert.True(monitoring.BlueLED);
            }
        }

        [Fact]
        public void DrivesTheStatusLedAndTheDisplay()
        {
            using (var analyzer = new SimulatedAnalyzer().Connected())
            {
                var colors = new List<LEDColor>();
                analyzer.Events.GetEvent<StatusLEDColorChangeEvent>().Subscribe(c => colors.Add(c), true);
                var monitoring = (ControllerMonitoringXFe_96Sim)analyzer.Controller.ControllerMonitoring;
                Assert.Equal("Ready", analyzer.Controller.ControllerLCD.Row1Text);

                Assert.Equal(LEDColor.Blue, analyzer.Manager.SetStatusLED(LEDColor.Red));

                Assert.True(monitoring.RedLED);
                Assert.False(monitoring.BlueLED);
                Assert.Equal(new[] { LEDColor.Red }, colors);
            }
        }

        [Fact]
        public void WithoutTheInstrumentTypeTheControllerIsNotStarted()
        {
            var missing = Assert.Throws<XfeMissingInstrumentException>(() => new SimulatedAnalyzer(false));
            Assert.Equal("none", missing.Message);
        }
    }
}
