/*
 * Each test builds its own SimulatedAnalyzer, a MEF container over the XFe96 simulator with a
 * controller manager over it, and drives the controller through one job. The jobs covered are
 * connecting, loading and ejecting consumables, calibrating, running a protocol, reading barcodes,
 * temperature, the door, the status LED and the display. The using block calls Dispose, which
 * stops the manager's monitor task and disposes the container. Most tests call Connected before
 * touching Controller, and set CurrentAssay and call AnswerRequests before any job that prompts
 * the user. Every new analyzer replaces the process-wide ServiceLocator provider with one over its
 * own container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Controller.XFe_96Sim;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using XFECore;
using Xunit;

namespace Controllers.Tests
{
    /// <summary>
    /// The jobs of the XFe96 analyzer, run on its simulator as the controller manager finds it.
    /// </summary>
    public class XFe96SimulatorTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for every test, so the shared registration
        /// runs before each analyzer is built.
        /// </summary>
        public XFe96SimulatorTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
        }

        [Fact]
        public void ConnectsAndReportsVersionsAndConfiguration()
        {
            // Connected returns the same analyzer after Manager.Connect, so the using block still
            // disposes it.
            using (var analyzer = new SimulatedAnalyzer().Connected())
            {
                Assert.True(analyzer.Manager.IsConnectedToInstrument());
                // The name shows the manager picked the simulator controller from the catalog.
                Assert.Equal("ControllerXFe_96Sim", analyzer.Controller.Name);
                Assert.Equal(96, analyzer.Manager.CurrentInstrument.NumberOfWells);
                Assert.True(analyzer.Manager.IsInitialAutozeroValid());

                var versions = new XFeVersionInfo();
                analyzer.Manager.FillVersionInfo(versions);
                // The serial is the one SimulatedAnalyzer wrote into the instrument manifest;
                // FillVersionInfo reads it back from the configuration.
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
                // The load and strip jobs below use the controller's current assay, so it is set
                // before any of them.
                controller.CurrentAssay = analyzer.Manager.CurrentInstrument.CreateAssay();
                // Every attention request, such as "place the cartridge", is answered with
                // ContinueAction(false) on a background thread, so the prompting jobs can go on.
                analyzer.AnswerRequests();

                // Each call returns false when its job was done.
                Assert.False(controller.DoLoadCartridge(true, false, false, false));
                Assert.True(controller.CartridgeDetected);

                Assert.False(controller.DoLoadPlate(false));
                Assert.True(controller.PlateOnTray);
                controller.DoEjectPlate(false);
                Assert.False(controller.PlateOnTray);

                // The strip job's outcome is read from LastStripCartridgeResult, not from a return
                // value.
                controller.DoStripCartridge(false, false);
                Assert.Equal(XFEStripCartridgeResultType.Success, controller.LastStripCartridgeResult);
                Assert.False(controller.CartridgeDetected);
            }
        }

        [Fact]
        public void ACancelledPlateLoadLeavesNoPlateOnTheTray()
        {
            using (var analyzer = new SimulatedAnalyzer().Connected())
            {
                var controller = analyzer.Controller;
                controller.CurrentAssay = analyzer.Manager.CurrentInstrument.CreateAssay();
                // The user presses Cancel when asked to place the plate, a moment after it shows.
                analyzer.Events.GetEvent<ClientAttentionRequestedEvent_BG>().Subscribe(e => { Thread.Sleep(500); controller.ContinueAction(true); }, ThreadOption.BackgroundThread, true,
                    e => e.ClientAttentionRequest == ClientAttentionRequest.PROMPT_USER_ACTION_2);

                // True here means the load was not done, the opposite of the successful load in
                // the test above; the filter means only PROMPT_USER_ACTION_2 is cancelled.
                Assert.True(controller.DoLoadPlate(false));
                Assert.False(controller.PlateOnTray);
            }
        }

        [Fact]
        public void EquilibrateEndsTheActionItStarted()
        {
            using (var analyzer = new SimulatedAnalyzer().Connected())
            {
                var statuses = new List<SystemStatusChangeEventType>();
                // The lock covers publication from the controller's own threads; the true argument
                // keeps the lambda subscribed after its reference is gone.
                analyzer.Events.GetEvent<SystemStatusChangeEvent>().Subscribe(e => { lock (statuses) statuses.Add(e.Status); }, true);

                ((ControllerBase.XFeControllerBase)analyzer.Controller).Equilibrate(1, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1), TimeSpan.Zero);

                // Every AssayActionStarted must be matched by an AssayActionEnded; zero of each
                // would also pass.
                Assert.Equal(statuses.Count(s => s == SystemStatusChangeEventType.AssayActionStarted), statuses.Count(s => s == SystemStatusChangeEventType.AssayActionEnded));
            }
        }

        [Fact]
        public void ReadsAndDecodesTheBarcodes()
        {
            using (var analyzer = new SimulatedAnalyzer().Connected())
            {
                var barcode = analyzer.Controller.ControllerBarcode;
                Assert.True(analyzer.Manager.IsConnectedToBarcode());

                // After each read, the Current barcode properties must hold the value it returned.
                string cartridge = barcode.ReadCartridgeBarcode();
                string plate = barcode.ReadPlateBarcode();

                Assert.Equal(cartridge, barcode.CurrentCartridgeBarcode);
                Assert.Equal(plate, barcode.CurrentPlateBarcode);
                Assert.Equal("V", barcode.GetPlateType());
                Assert.Equal(new DateTime(2021, 9, 10), barcode.GetExpirationDate());
                // The expiry date the simulator's cartridge barcode carries has passed, so the
                // cartridge reads as expired.
                Assert.True(barcode.IsCartridgeExpired());
            }
        }

        [Fact]
        public void CalibratesTheSensors()
        {
            using (var analyzer = new SimulatedAnalyzer().Connected())
            {
                var controller = analyzer.Controller;
                controller.CurrentAssay = analyzer.Manager.CurrentInstrument.CreateAssay();
                analyzer.AnswerRequests();
                var completed = new List<ProtocolSubInstruction>();
                ((ControllerBase.XFeControllerBase)controller).ControllerProtocolItemCompletedEvent += (s, e) => completed.Add(e.ProtocolIndex);

                // Offset, LED and gain of the O2 sensors, with the cartridge loaded first.
                controller.DoCalibration(new List<string> { "O2" }, true, true, true, true, false, false, false, true, false, false);

                // TemperatureAlarm items are dropped so that only the four calibration steps and
                // their order are compared.
                Assert.Equal(new List<ProtocolSubInstruction> { ProtocolSubInstruction.OffsetCalibrate, ProtocolSubInstruction.CoarseCalibrate, ProtocolSubInstruction.FineCalibrate, ProtocolSubInstruction.GainCalibrate },
                    completed.FindAll(i => i != ProtocolSubInstruction.TemperatureAlarm));
                Assert.True(controller.CartridgeDetected);
                var o2 = ((XfeAssay)controller.CurrentAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"];
                // One LED value per well: the row counts summed over all rows give the 96 wells.
                Assert.Equal(96, o2.LedValues.Sum(row => row.Count));
            }
        }

        [Fact]
        public void RunsAProtocolAndReportsItsMeasurementsAndItems()
        {
            using (var analyzer = new SimulatedAnalyzer().Connected())
            {
                var controller = analyzer.Controller;
                var assay = (XfeAssay)analyzer.Manager.CurrentInstrument.CreateAssay();
                controller.CurrentAssay = assay;
                analyzer.AnswerRequests();
                // The cartridge is loaded before the start, since the test at the end of this
                // series shows that a protocol without calibration is refused without one.
                controller.DoLoadCartridge(true, false, false, false);
                // Removing the assay's first instruction drops calibration, so the protocol is
                // only the basal measurement and the port-A injection added next.
                AssayHelper.RemoveInstruction(assay, 0);
                AssayHelper.AddMeasurementInstruction(assay, "Basal", 1, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
                AssayHelper.AddInjectionInstruction(assay, "Oligomycin", PortLocations.A, 1, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.FromSeconds(1));
                var items = new List<ProtocolSubInstruction>();
                analyzer.Events.GetEvent<ProtocolItemChangeEvent_BG>().Subscribe(e => { lock (items) items.Add(e.ProtocolIndex); }, true);
                var ticks = new List<TickEventData>();
                analyzer.Events.GetEvent<NewTickEvent_BG>().Subscribe(e => { lock (ticks) ticks.Add(e); }, true);

                // StartAssay returns while the protocol runs in the background; WaitForTheProtocol
                // waits up to ten seconds for it to begin and up to a minute in all for it to end.
                analyzer.Manager.StartAssay(assay);
                analyzer.WaitForTheProtocol();

                Assert.True(analyzer.WasRequested(ClientAttentionRequest.End_Assay_Success));
                // Mix, Wait and Measure come from the basal step, then Inject and Measure from the
                // injection; other item types are filtered out.
                Assert.Equal(new List<ProtocolSubInstruction> { ProtocolSubInstruction.Mix, ProtocolSubInstruction.Wait, ProtocolSubInstruction.Measure, ProtocolSubInstruction.Inject, ProtocolSubInstruction.Measure },
                    items.FindAll(i => i == ProtocolSubInstruction.Mix || i == ProtocolSubInstruction.Wait || i == ProtocolSubInstruction.Measure || i == ProtocolSubInstruction.Inject));
                // Two ticks, one per Measure, each also stored in the assay's plate tick data.
                Assert.Equal(2, ticks.Count);
                Assert.Equal(2, assay.AssayDataSet.PlateTickDataSets.Count());
                var o2 = ((CXFE_PlateTickData)ticks[1].Data).GetTickData("O2");
                // For well 5, the corrected O2 emission is the LED-on emission minus the LED-off
                // emission.
                Assert.Equal(o2.Emission_ON[5] - o2.Emission_OFF[5], o2.CorrectedEmission[5]);
            }
        }

        [Fact]
        public void AProtocolWithoutCalibrationIsRefusedWhenNoCartridgeIsLoaded()
        {
            using (var analyzer = new SimulatedAnalyzer().Connected())
            {
                // No cartridge is loaded in this test, and the calibration step is removed below.
                var assay = (XfeAssay)analyzer.Manager.CurrentInstrument.CreateAssay();
                // The protocol measures without calibrating first.
                AssayHelper.RemoveInstruction(assay, 0);
                analyzer.AnswerRequests();

                analyzer.Manager.StartAssay(assay);
                analyzer.WaitForTheProtocol();

                Assert.True(analyzer.WasRequested(ClientAttentionRequest.StartAssayError_NoCartridgeLoaded));
                Assert.True(analyzer.WasRequested(ClientAttentionRequest.End_Assay_Error));
                // The refused protocol stored no tick data.
                Assert.Empty(assay.AssayDataSet.PlateTickDataSets);
            }
        }

        [Fact]
        public void SetsAndReadsTheTrayTemperatureAndRaisesItsAlarm()
        {
            using (var analyzer = new SimulatedAnalyzer().Connected())
            {
                var controller = analyzer.Controller;
                // The settings give a target of 37.0 with drift on and a drift of 1.0, and the
                // simulated reading falls within 37 to 38.
                Assert.InRange(controller.MonitorTemperature(), 37.0, 38.0);
                Assert.False(analyzer.WasRequested(ClientAttentionRequest.TemperatureOutOfRange));

                // A new target reaches the heater while the tray still reads the old temperature.
                analyzer.Manager.SetTemperatureMonitoringInfo(true, true, 1.0, 32.0);
                // One monitoring pass: the set temperature is now 32.0 while the tray still reads
                // about 37, a gap of about 5, more than the allowed 1.0, so the alarm is raised.
                controller.MonitorInstrument(true);

                Assert.Equal(32.0, analyzer.Manager.GetCurrentSetTemperature());
                Assert.True(analyzer.WasRequested(ClientAttentionRequest.TemperatureOutOfRange));
                // Acknowledged, the alarm leaves the reading out of range.
                analyzer.Manager.ResetTemperatureAlarm();
                // Resetting the alarm does not change the reading, which is still outside 32 ± 1.
                Assert.False(controller.IsCurrentTemperatureValid());
            }
        }

        [Fact]
        public void MonitorsTheDoorTrayAndProbes()
        {
            // The analyzer is not yet connected, so the subscription below catches the motor
            // events that connecting publishes.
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
                // True when the door state changed; the repeat call with the same state returns
                // false.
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

                // SetStatusLED returns the colour that was shown before, Blue, and publishes the
                // new colour once.
                Assert.Equal(LEDColor.Blue, analyzer.Manager.SetStatusLED(LEDColor.Red));

                Assert.True(monitoring.RedLED);
                Assert.False(monitoring.BlueLED);
                Assert.Equal(new List<LEDColor> { LEDColor.Red }, colors);
            }
        }

        [Fact]
        public void WithoutTheInstrumentTypeTheControllerIsNotStarted()
        {
            // Without the Xfe96 type in the catalog, the SimulatedAnalyzer constructor throws
            // while building the controller manager, with the message "none".
            var missing = Assert.Throws<XfeMissingInstrumentException>(() => new SimulatedAnalyzer(false));
            Assert.Equal("none", missing.Message);
        }
    }
}
