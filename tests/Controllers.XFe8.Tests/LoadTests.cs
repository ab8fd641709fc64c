using Xunit;

namespace Controllers.XFe8.Tests
{
    public class LoadTests
    {
        [Fact]
        public void CartridgeIsLoadedAndStripped()
        {
            using (Simulator sim = new Simulator().Connect())
            {
                Assert.False(sim.Manager.LoadCartridge());
                Assert.True(Simulator.Until(() => sim.Manager.IsCartridgeLoaded() && !sim.Manager.IsControllerBusy()), "loaded");
                Assert.False(sim.Manager.StripCartridge());
                Assert.True(Simulator.Until(() => !sim.Manager.IsCartridgeLoaded() && !sim.Manager.IsControllerBusy()), "stripped");
            }
        }
    }
}
