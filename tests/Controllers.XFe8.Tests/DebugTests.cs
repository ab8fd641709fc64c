using System;
using System.IO;
using Xunit;
using MIRONO.Infrastructure.Interfaces;
namespace Controllers.XFe8.Tests
{
    public class DebugTests
    {
        [Fact]
        public void Dbg()
        {
            using (Simulator sim = new Simulator().Connect())
            {
                XFeVersionInfo v = new XFeVersionInfo();
                sim.Manager.FillVersionInfo(v);
                throw new Exception($"X={Directory.Exists(@"X:\")} main={v.MainBoard} eo={string.Join(",", v.EOBoards)} motor={v.MotorBoard} mbb={v.MainBoardBootBlock} serial={v.InstrumentSerial} busy={sim.Manager.IsControllerBusy()} temp={sim.Manager.GetCurrentTrayTemperature()} set={sim.Manager.GetCurrentSetTemperature()} cart={sim.Manager.IsCartridgeLoaded()} bc={sim.Manager.IsBarcodeConnected()}");
            }
        }
    }
}
