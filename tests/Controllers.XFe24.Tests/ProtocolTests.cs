/*
 * Runs a whole protocol on a connected XFe24 simulator and checks the published step sequence and
 * the measurement data. DoProtocol, with CurrentAssay set beforehand, expands each instruction
 * into sub-steps. It publishes each sub-step through ProtocolItemChangeEvent_BG and each
 * measurement through NewTickEvent_BG, and finishes by requesting End_Assay_Success.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure.Events;
using XFECore;
using Xunit;

namespace Controllers.XFe24.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void AProtocolOfCalibrationMixWaitMeasureAndInjectionRunsToItsEndWithItsMeasurements()
        {
            using (var program = new Program24().Connected())
            {
                var steps = new ConcurrentQueue<ProtocolSubInstruction>();
                // Only the ProtocolIndex of each change is kept, which gives the order of the
                // sub-steps.
                program.Events.GetEvent<ProtocolItemChangeEvent_BG>().Subscribe(change => steps.Enqueue(change.ProtocolIndex), true);
                var ticks = new ConcurrentQueue<TickEventData>();
                program.Events.GetEvent<NewTickEvent_BG>().Subscribe(ticks.Enqueue, true);

                // Calibrate on the calibrant plate, then one cycle of mix, wait and measure, then an
                // injection from port A followed by a measurement.
                var assay = (XfeAssay)program.Instrument.CreateAssay();
                // Cleared first so that only the three instructions below run, not the default
                // protocol from CreateAssay.
                assay.Protocol.Instructions.Clear();
                assay.Protocol.Instructions.Add(new CalibrationInstruction { Position = 1, InstructionName = "Calibrate", IsEnabled = true });
                AssayHelper.AddMeasurementInstruction(assay, "Baseline", 1, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), false, true);
                AssayHelper.AddInjectionInstruction(assay, "Port A", PortLocations.A, 1, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.FromSeconds(2));
                // Set before DoProtocol, which receives only the instruction list and the analyte
                // list with O2.
                program.Controller.CurrentAssay = assay;

                program.Controller.DoProtocol(assay.Protocol.Instructions.Cast<object>().ToList(), true, new List<string> { "O2" }, false);

                Assert.True(program.Requested(ClientAttentionRequest.End_Assay_Success));
                // Everything published before the first LoopStart, including the calibration, is
                // dropped, so the comparison begins with the measurement cycle.
                var run = steps.SkipWhile(step => step != ProtocolSubInstruction.LoopStart).ToList();
                // The injection's loop has no Mix or Wait because its mix and wait times are zero,
                // while the baseline's 1 s and 1 s give both; UnloadCartridge closes the run.
                Assert.Equal(new List<ProtocolSubInstruction>
                {
                    ProtocolSubInstruction.LoopStart, ProtocolSubInstruction.Mix, ProtocolSubInstruction.Wait, ProtocolSubInstruction.Measure,
                    ProtocolSubInstruction.LoopEnd, ProtocolSubInstruction.Inject, ProtocolSubInstruction.LoopStart, ProtocolSubInstruction.Measure,
                    ProtocolSubInstruction.LoopEnd, ProtocolSubInstruction.UnloadCartridge
                }, run);
                // Each measurement brings O2 readings of all 24 wells.
                var measured = ticks.Where(tick => !tick.CalibrationTick).Select(tick => ((CXFE_PlateTickData)tick.Data).GetTickData("O2")).ToList();
                // Calibration ticks are excluded, and one measurement per loop gives at least two
                // ticks: the baseline and the one after injection.
                Assert.True(measured.Count >= 2);
                // A well counts as measured when its Emission_ON value is above zero, and all 24
                // must be.
                Assert.All(measured, o2 => Assert.Equal(24, o2.Emission_ON.Count(emission => emission > 0)));
            }
        }
    }
}
