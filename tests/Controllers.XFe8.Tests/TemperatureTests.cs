/*
 * Checks tray heating and temperature alarms on an XFe8 simulator started with the heater on and a
 * target of 37 degrees. MonitorTemperature takes a reading that is published once and kept by the
 * manager. MonitorInstrument compares the tray with the monitoring range and raises at most one
 * TemperatureOutOfRange request until ResetTemperatureAlarm is called.
 */
using System.Collections.Generic;
using System.Linq;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using Xunit;

namespace Controllers.XFe8.Tests
{
    public class TemperatureTests
    {
        /// <summary>The tray heater on at 37 degrees, and the temperature monitoring with the same target.</summary>
        private static Simulator Heated()
        {
            return new Simulator(settings => settings
                .With(ConfigurationSetting.TrayTargetTemperature, 37).With(ConfigurationSetting.HeaterOn, true)).Connect();
        }

        [Fact]
        public void TrayIsHeldAtTheConfiguredTarget()
        {
            using (Simulator sim = Heated())
            {
                List<double> published = new List<double>();
                // Subscribed just before the reading, so exactly one published value is expected.
                sim.Events.GetEvent<TemperatureChangeEvent_BG>().Subscribe(published.Add, true);

                double reading = sim.Controller.MonitorTemperature();

                Assert.Equal(37, sim.Manager.GetCurrentSetTemperature());
                Assert.InRange(reading, 37, 38);
                Assert.Equal(reading, sim.Manager.GetCurrentTrayTemperature());
                Assert.Equal(new[] { reading }, published.ToArray());
            }
        }

        [Fact]
        public void TemperatureOutOfTheMonitoredRangeRaisesOneAlarmUntilItIsReset()
        {
            using (Simulator sim = Heated())
            {
                // A reading is taken first so the later checks have a tray temperature of about 37
                // to compare.
                sim.Controller.MonitorTemperature();
                // The monitoring range is set to 30 +/- 0.5 while the tray reads 37.
                sim.Manager.SetTemperatureMonitoringInfo(true, true, 0.5, 30);

                sim.Controller.MonitorInstrument();
                sim.Controller.MonitorInstrument();
                // Two checks outside 29.5 to 30.5 still count as one alarm; only the reset lets
                // the next check raise another.
                Assert.Equal(1, Alarms(sim));

                sim.Manager.ResetTemperatureAlarm();
                sim.Controller.MonitorInstrument();
                Assert.Equal(2, Alarms(sim));
            }
        }

        private static int Alarms(Simulator sim)
        {
            // Requests is locked because it may be filled from another thread while it is counted.
            lock (sim.Requests)
                return sim.Requests.Count(r => r.ClientAttentionRequest == ClientAttentionRequest.TemperatureOutOfRange);
        }
    }
}
