using System;
using System.Threading;
using MIRONO.Infrastructure.Interfaces.Services;
using Xunit;

namespace XFe.Program.Tests
{
    /// <summary>
    /// The instrument that the configuration chooses, run through from the program's start (inside TheProgram.Run):
    /// the start composes the program and starts the instrument proxy as the shell does; the proxy starts its
    /// services and connects to the controller's simulator without asking the user anything.
    /// </summary>
    internal static class SimulatorRun
    {
        public static void RunThrough()
        {
            TheProgram.Start();
            var proxy = TheProgram.Get<IXFEServiceProxy>();
            DateTime end = DateTime.Now.AddMinutes(2);
            while (!proxy.IsRunning && DateTime.Now < end) Thread.Sleep(100);

            Assert.True(proxy.IsRunning);
            Assert.True(proxy.IsConnectedToInstrument);
            Assert.Empty(TheProgram.Dialogs);
        }
    }
}
