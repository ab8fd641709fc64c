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
                int ticks = 0;
                program.Events.GetEvent<NewTickEvent_BG>().Subscribe(d => ticks++, true);
                var assay = (XfeAssay)program.Instrument.CreateAssay();
                AssayHelper.AddInjectionInstruction(assay, "Port A", PortLocations.A, 1, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.FromSeconds(3));
                ((CalibrationInstruction)assay.Protocol.Instructions[0]).LoadPlateAfterCalibration = false;
                var t0 = DateTime.Now;
                c.CurrentAssay = assay;
                c.DoProtocol(assay.Protocol.Instructions.Cast<object>().ToList(), true, new List<string> { "O2" }, false);
                string s = " | proto " + (DateTime.Now - t0).TotalSeconds + "s items=" + string.Join(",", items) + " ticks=" + ticks + " req=" + string.Join(",", program.Requests);
                Assert.True(false, s);
            }
        }
    }
}
