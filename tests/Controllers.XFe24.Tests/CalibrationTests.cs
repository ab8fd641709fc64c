using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Events;
using Xunit;

namespace Controllers.XFe24.Tests
{
    public class CalibrationTests
    {
        [Fact]
        public void TheO2SensorsAreCalibratedIntoTheCurrentAssay()
        {
            using (var program = new Program24().Connected())
            {
                var completed = new ConcurrentQueue<bool>();
                program.Events.GetEvent<ControllerCalibrationCompletedEvent_BG>().Subscribe(data => completed.Enqueue(data.Success), true);
                var steps = new ConcurrentQueue<ProtocolSubInstruction>();
                program.Events.GetEvent<ProtocolItemChangeEvent_BG>().Subscribe(change => steps.Enqueue(change.ProtocolIndex), true);

                // Offset and LED calibration after loading the cartridge, as the diagnostics call it.
                Assert.False(program.Controller.DoCalibration(new List<string> { "O2" }, true, true, true, true, SeperatedThread: false));

                Assert.Equal(new List<bool> { true }, completed.ToList());
                Assert.Equal(new List<ProtocolSubInstruction> { ProtocolSubInstruction.OffsetCalibrate, ProtocolSubInstruction.CoarseCalibrate, ProtocolSubInstruction.FineCalibrate,
                    ProtocolSubInstruction.GainCalibrate, ProtocolSubInstruction.EndCalibrate },
                    steps.SkipWhile(step => step != ProtocolSubInstruction.OffsetCalibrate).ToList());
                var o2 = ((XfeAssay)program.Controller.CurrentAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"];
                // The dark readings of the four O2 channels reached the configured dark target, and
                // the LED of each of the 24 wells brings its emission to the O2 target.
                Assert.Equal(new List<int> { 1000, 1000, 1000, 1000 }, o2.DarkValues.Take(4).ToList());
                Assert.Equal(24, o2.CalibrationEmissionValues.SelectMany(row => row).Count(emission => emission == o2.TargetEmissionValue));
            }
        }
    }
}
