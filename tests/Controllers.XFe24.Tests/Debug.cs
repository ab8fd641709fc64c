using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using MIRONO.Infrastructure.Events;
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
                var cal = new List<bool>();
                program.Events.GetEvent<ControllerCalibrationCompletedEvent_BG>().Subscribe(d => cal.Add(d.Success), true);
                var items = new List<string>();
                program.Events.GetEvent<ProtocolItemChangeEvent_BG>().Subscribe(d => items.Add(d.ProtocolIndex + "/" + d.Instruction + "/" + d.LoopStatus), true);
                int ticks = 0;
                program.Events.GetEvent<NewTickEvent_BG>().Subscribe(d => ticks++, true);
                var t0 = DateTime.Now;
                bool failed = c.DoCalibration(new List<string> { "O2", "pH" }, true, true, true, true, false, false, SeperatedThread: false);
                string s = "cal failed=" + failed + " events=" + string.Join(",", cal) + " " + (DateTime.Now - t0).TotalSeconds + "s req=" + string.Join(",", program.Requests);
                var assay = (XfeAssay)program.Instrument.CreateAssay();
                t0 = DateTime.Now;
                c.CurrentAssay = assay;
                c.DoProtocol(assay.Protocol.Instructions.Cast<object>().ToList(), true, null, false);
                s += " | proto " + (DateTime.Now - t0).TotalSeconds + "s items=" + string.Join(",", items) + " ticks=" + ticks + " req=" + string.Join(",", program.Requests);
                Assert.True(false, s);
            }
        }
    }
}
