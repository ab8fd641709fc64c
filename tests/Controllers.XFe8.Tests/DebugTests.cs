using System;
using System.IO;
using Xunit;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Diagnostics;
namespace Controllers.XFe8.Tests
{
    public class DebugTests
    {
        [Fact]
        public void Dbg()
        {
            File.Delete("/tmp/xfe8trace.log");
            TraceHelper.LogFileName = "/tmp/xfe8trace.log"; TraceHelper.Initialize();
            using (Simulator sim = new Simulator().Connect())
            {
                sim.Controller.CurrentAssay = new MIRONO.Client.Domain.Assay.XfeAssay { Plate = new MIRONO.Client.Domain.Assay.Plate("XFp", 8, 1) };
                bool r = sim.Controller.DoLoadCartridge(true, false, SeperatedThread: false, NeedUser: false, DoPreload: false);
                string a = $"r={r} res={sim.Controller.LastLoadCartridgeResult} det={sim.Controller.CartridgeDetected} bc={sim.Controller.ControllerBarcode.CurrentCartridgeBarcode}";
                bool s = sim.Controller.DoStripCartridge(SeperatedThread: false, NeedUser: false);
                a += $" s={s} sres={sim.Controller.LastStripCartridgeResult} det={sim.Controller.CartridgeDetected}";
                throw new Exception(a + "\n" + string.Join("\n", sim.Requests.ConvertAll(q => q.ClientAttentionRequest + " " + q.MessageText)));
            }
        }
    }
}
