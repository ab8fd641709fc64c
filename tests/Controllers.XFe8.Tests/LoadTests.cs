/*
 * Loads and strips cartridges and reads their barcodes on a connected XFe8 simulator through the
 * manager. LoadCartridge and StripCartridge return false while the work completes later. Each test
 * therefore polls with Simulator.Until for the new cartridge state and an idle controller before
 * it reads any result.
 */
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Events;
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
                // Waiting also for an idle controller makes LastLoadCartridgeResult final before
                // it is read.
                Assert.True(Simulator.Until(() => sim.Manager.IsCartridgeLoaded() && !sim.Manager.IsControllerBusy()));
                Assert.Equal(XFELoadCartridgeResultType.Success, sim.Controller.LastLoadCartridgeResult);
                Assert.True(sim.Asked(ClientAttentionRequest.LoadSensorAndCartridgeToTray));

                Assert.False(sim.Manager.StripCartridge());
                Assert.True(Simulator.Until(() => !sim.Manager.IsCartridgeLoaded() && !sim.Manager.IsControllerBusy()));
                Assert.Equal(XFEStripCartridgeResultType.Success, sim.Controller.LastStripCartridgeResult);
            }
        }

        [Fact]
        public void BarcodesOfCartridgeAndPlateAreReadAndDecoded()
        {
            using (Simulator sim = new Simulator().Connect())
            {
                sim.Manager.LoadCartridge();
                Assert.True(Simulator.Until(() => sim.Manager.IsCartridgeLoaded() && !sim.Manager.IsControllerBusy()));
                // Only the beginning of the cartridge barcode is compared, while the plate barcode
                // must match in full; both types are the first letter, F.
                Assert.StartsWith("F6018911014B", sim.Controller.ControllerBarcode.CurrentCartridgeBarcode);
                Assert.Equal("F", sim.Controller.ControllerBarcode.GetCartridgeType());
                Assert.Equal("F6018911014V", sim.Controller.ControllerBarcode.CurrentPlateBarcode);
                Assert.Equal("F", sim.Controller.ControllerBarcode.GetPlateType());
            }
        }

        [Fact]
        public void CancelAtTheExpiredCartridgeWarningEndsTheLoadWithAnError()
        {
            using (Simulator sim = new Simulator().Connect())
            {
                // The simulated cartridge expired in 2015.
                sim.Operator = request => request.ClientAttentionRequest != ClientAttentionRequest.ExpiredCartridge;
                // The operator returns false only for the expired-cartridge warning, which cancels
                // the load at that point.
                sim.Manager.LoadCartridge();
                // The cancelled load is seen as action error code "5" in ActionErrors, which Until
                // polls for.
                Assert.True(Simulator.Until(() => sim.ActionErrors.Contains("5")));
                Assert.True(sim.Asked(ClientAttentionRequest.ExpiredCartridge));
            }
        }
    }
}
