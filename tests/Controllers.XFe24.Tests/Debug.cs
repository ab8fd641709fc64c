using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;
using MIRONO.Infrastructure.Events;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
namespace Controllers.XFe24.Tests
{
    public class DebugTests
    {
        [Fact]
        public void Dbg()
        {
            MIRONO.Infrastructure.Diagnostics.TraceHelper.LogFileName = "/tmp/xfe24dbg.log"; MIRONO.Infrastructure.Diagnostics.TraceHelper.Initialize();
            using (var program = new Program24())
            {
                program.Connected();
                var c = program.Controller;
                var items = new List<string>();
                program.Events.GetEvent<ProtocolItemChangeEvent_BG>().Subscribe(d => items.Add(d.ProtocolIndex + "/" + d.Instruction + "/" + d.LoopStatus), true);
                var ticks = new List<TickEventData>();
                program.Events.GetEvent<NewTickEvent_BG>().Subscribe(d => ticks.Add(d), true);
                var assay = (XfeAssay)program.Instrument.CreateAssay();
                assay.Protocol.Instructions.Clear();
                assay.Protocol.Instructions.Add(new CalibrationInstruction { Position = 1, InstructionName = "Calibrate", IsEnabled = true, LoopCount = 0 });
                AssayHelper.AddMeasurementInstruction(assay, "Baseline", 1, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), false, true);
                AssayHelper.AddInjectionInstruction(assay, "Port A", PortLocations.A, 1, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.FromSeconds(2));
                var t0 = DateTime.Now;
                c.CurrentAssay = assay;
                c.DoProtocol(assay.Protocol.Instructions.Cast<object>().ToList(), true, new List<string> { "O2" }, false);
                string s = " | proto " + (DateTime.Now - t0).TotalSeconds + "s items=" + string.Join(",", items) + " ticks=" + string.Join(",", ticks.Select(t => t.CalibrationTick + ":" + t.Data?.GetType().Name)) + " req=" + string.Join(",", program.Requests) + " raw=" + assay.AssayDataSet;
                Assert.True(false, s);
            }
        }
    }
}
