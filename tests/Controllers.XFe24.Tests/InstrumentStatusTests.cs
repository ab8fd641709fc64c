/*
 * Exercises the status reporting of a connected XFe24 simulator: tray temperature readings and
 * alarms, tray and probe carousel events, the LCD and status light, and assay compatibility. Tests
 * that watch events subscribe with concurrent queues before connecting, because connecting itself
 * publishes state. Alarms are counted from the attention requests recorded in program.Requests.
 */
using System.Collections.Concurrent;
using System.Linq;
using Controller.XFe_24Sim;
using ControllerBase;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Events;
using Xunit;

namespace Controllers.XFe24.Tests
{
    public class InstrumentStatusTests
    {
        [Fact]
        public void TheTrayTemperatureIsReadAndSetAndLeavingItsRangeRaisesOneAlarmUntilReset()
        {
            using (var program = new Program24().Connected())
            {
                var manager = program.Manager;
                // Monitoring is on with 1 C drift around 37 C, so readings from 36 to 38 C count
                // as in range.
                manager.SetTemperatureMonitoringInfo(true, true, 1.0, 37.0);

                // The manager's monitoring pass reads the tray.
                double reading = program.Controller.MonitorTemperature();
                Assert.InRange(reading, 37.0, 38.0);
                // Exact equality shows the manager reports the very value the controller just
                // read.
                Assert.Equal(reading, manager.GetCurrentTrayTemperature());
                Assert.True(manager.IsCurrentTemperatureValid());

                // A new target of 30 C with 1 C drift: the next check of a running step finds the
                // tray out of range and asks for attention once.
                manager.SetTemperatureMonitoringInfo(true, true, 1.0, 30.0);
                // With the range now 29 to 31 C, the tray at about 37 C fails the check and
                // MonitorInstrument returns false.
                Assert.False(program.Controller.MonitorInstrument(true));
                Assert.Equal(30.0, manager.GetCurrentSetTemperature());
                // A second out-of-range check must not add a request; Single proves only one was
                // raised.
                program.Controller.MonitorInstrument(true);
                Assert.Single(program.Requests.Where(request => request == ClientAttentionRequest.Request_Temperature_Out_Of_Range));

                // Once the alarm is acknowledged the reading counts as invalid, and the next check
                // out of range raises it again.
                manager.ResetTemperatureAlarm();
                Assert.False(manager.IsCurrentTemperatureValid());
                program.Controller.MonitorInstrument(true);
                // After the reset, the same out-of-range check raises the request again, so the
                // count becomes 2.
                Assert.Equal(2, program.Requests.Count(request => request == ClientAttentionRequest.Request_Temperature_Out_Of_Range));
            }
        }

        [Fact]
        public void TheTrayAndTheProbesReportTheirStateAndTheCartridge()
        {
            using (var program = new Program24())
            {
                // A ConcurrentQueue collects the events so that handler enqueues and the test's
                // reads need no lock.
                var status = new ConcurrentQueue<DeviceStatusChange>();
                // Subscribed before connecting, because the connect publishes the tray and probe
                // carousel states checked below.
                program.Events.GetEvent<DeviceStatusChangeEvent_BG>().Subscribe(status.Enqueue, true);
                program.Connected();

                // Right after connecting, the tray's position is reported as unknown.
                Assert.Contains(status, change => change.Axis == MotorAxis.Tray && change.Status == DeviceStatusChangeEventType.Event_Instrument_Tray_Unknown_Position);
                Assert.Contains(status, change => change.Axis == MotorAxis.ProbeCarousel);

                // With SeperatedThread false the load is expected to finish before the call
                // returns, so its events are already queued for the asserts.
                program.Controller.DoLoadCartridge(true, false, SeperatedThread: false);
                Assert.Contains(status, change => change.Axis == MotorAxis.ProbeCarousel && change.Status == DeviceStatusChangeEventType.CARTRIDGELOADED);
                Assert.Contains(status, change => change.Axis == MotorAxis.Tray && change.Status == DeviceStatusChangeEventType.TrayMoving);

                program.Controller.DoStripCartridge(SeperatedThread: false);
                // Only the loaded and not-loaded events of the probe carousel are considered, and
                // the latest one must be not loaded, so the earlier loaded event does not matter.
                Assert.Equal(DeviceStatusChangeEventType.CARTRIDGENOTLOADED, status.Last(change => change.Axis == MotorAxis.ProbeCarousel
                    && (change.Status == DeviceStatusChangeEventType.CARTRIDGELOADED || change.Status == DeviceStatusChangeEventType.CARTRIDGENOTLOADED)).Status);
            }
        }

        [Fact]
        public void TheLcdShowsReadyAndTheStatusLightFollowsTheRequestedState()
        {
            using (var program = new Program24())
            {
                var lights = new ConcurrentQueue<LEDColor>();
                // Subscribed before connecting so the idle colour set during connect is captured.
                program.Events.GetEvent<StatusLEDColorChangeEvent>().Subscribe(lights.Enqueue, true);
                program.Connected();
                // The cast relies on the simulator's own monitoring type, whose BlueLED and
                // AmberLED flags show which lamp is lit.
                var monitoring = (ControllerMonitoringXFe_24Sim)program.Controller.ControllerMonitoring;

                Assert.Equal("Ready", ((ControllerLCDSimulationBase)program.Controller.ControllerLCD).Row1Text);
                Assert.Equal(LEDColor.IDLE, lights.Last());
                Assert.True(monitoring.BlueLED);

                // A warning lights the amber light; the earlier state is handed back to restore it.
                LEDColor before = program.Manager.SetStatusLED(LEDColor.WARNING);
                Assert.Equal(LEDColor.IDLE, before);
                // WARNING switches amber on and blue off, and publishes WARNING as the newest
                // colour.
                Assert.True(monitoring.AmberLED);
                Assert.False(monitoring.BlueLED);
                Assert.Equal(LEDColor.WARNING, lights.Last());

                // Handing back the returned IDLE turns blue on and amber off again.
                program.Manager.SetStatusLED(before);
                Assert.True(monitoring.BlueLED);
                Assert.False(monitoring.AmberLED);
            }
        }

        [Fact]
        public void OnlyAnAssayLaidOutForTheXFe24PlateIsCompatible()
        {
            using (var program = new Program24().Connected())
            {
                // CreateAssay builds a default assay for the connected instrument, and its plate
                // passes the check as created.
                var assay = (XfeAssay)program.Instrument.CreateAssay();
                Assert.True(program.Manager.IsAssayCompatible(assay));

                // A 96-well layout (8 rows of 12).
                assay.Plate.RowCount = 8;
                assay.Plate.ColumnCount = 12;
                // Only the row and column counts changed, so the plate dimensions alone make the
                // same assay incompatible.
                Assert.False(program.Manager.IsAssayCompatible(assay));
            }
        }
    }
}
