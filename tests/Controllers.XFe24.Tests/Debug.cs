using Xunit;
using MIRONO.Infrastructure.Events;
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
                program.Manager.Connect();
                var c = program.Controller;
                bool failed = c.DoLoadCartridge(true, false, SeperatedThread: false, NeedUser: true);
                string s = "load failed=" + failed + " res=" + c.LastLoadCartridgeResult + " det=" + c.CartridgeDetected + " req=" + string.Join(",", program.Requests);
                bool sfailed = c.DoStripCartridge(SeperatedThread: false, NeedUser: true);
                s += " | strip failed=" + sfailed + " res=" + c.LastStripCartridgeResult + " det=" + c.CartridgeDetected + " req=" + string.Join(",", program.Requests);
                Assert.True(false, s);
            }
        }
    }
}
