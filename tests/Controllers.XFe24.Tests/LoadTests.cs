/*
 * Drives cartridge and plate handling on a connected XFe24 simulator through the controller's Do
 * methods, each of which returns true when the action failed. After each step the tests check the
 * recorded Last result, the tray motor position, the cartridge sensor, the barcodes read and the
 * attention requests raised. The steps run in the order a user would take: load the cartridge,
 * load the plate, eject the plate, then strip the cartridge.
 */
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Events;
using Xunit;

namespace Controllers.XFe24.Tests
{
    public class LoadTests
    {
        [Fact]
        public void ACartridgeAndAPlateAreLoadedAndEjected()
        {
            using (var program = new Program24().Connected())
            {
                var controller = program.Controller;

                // The program's calls return true when the action failed.
                Assert.False(controller.DoLoadCartridge(true, false, SeperatedThread: false));
                // LoadOK marks success; any other value of the result gives the reason a load
                // failed.
                Assert.Equal(XFELoadCartridgeResultType.LoadOK, controller.LastLoadCartridgeResult);
                Assert.True(controller.CartridgeDetected);
                Assert.True(program.Requested(ClientAttentionRequest.LoadCartridgeAndCalibrantPlate));

                Assert.False(controller.DoLoadPlate(false, "Place the plate.", ClientAttentionRequest.LoadCellPlate));
                Assert.Equal(XFELoadPlateResultType.LoadOK, controller.LastLoadPlateResult);
                // A loaded plate leaves the tray at the measuring position, and ejecting brings it
                // back home.
                Assert.Equal(MotorPosition.MEASURE_POS, controller.ControllerMotor.XMotorPosition);

                Assert.False(controller.DoEjectPlate(false, "Remove the plate.", ClientAttentionRequest.RemoveUsedPlateAndCartridge));
                Assert.Equal(MotorPosition.HOME_POS, controller.ControllerMotor.XMotorPosition);

                Assert.False(controller.DoStripCartridge(SeperatedThread: false));
                Assert.Equal(XFEStripCartridgeResultType.StripOK, controller.LastStripCartridgeResult);
                Assert.False(controller.CartridgeDetected);
            }
        }

        [Fact]
        public void TheBarcodesOfTheCartridgeAndThePlateAreRead()
        {
            using (var program = new Program24().Connected())
            {
                var controller = program.Controller;

                controller.DoLoadCartridge(true, false, SeperatedThread: false);
                // Called with an extra true argument, after which the plate barcode below is
                // expected to be set.
                controller.DoLoadPlate(false, "Place the plate.", ClientAttentionRequest.LoadCellPlate, true);

                // The type is the first character of the barcode: for example, plate
                // "J6745600001V" gives "J". The cartridge barcode is also handed to the barcode
                // store, which records an AddBarcode call.
                Assert.Equal("B", controller.ControllerBarcode.GetCartridgeType());
                Assert.Contains("AddBarcode", program.CartridgeBarcodes.Calls);
                Assert.Equal("J6745600001V", controller.ControllerBarcode.CurrentPlateBarcode);
                Assert.Equal("J", controller.ControllerBarcode.GetPlateType());
                // The simulated cartridge's lot has expired: the user is warned and may go on.
                Assert.True(program.Requested(ClientAttentionRequest.ExpiredCartridge));
            }
        }

        [Fact]
        public void ACartridgeOfAnotherInstrumentIsRefusedUntilTheUserCancels()
        {
            // With cartridgeInCatalog false, the simulated cartridge is unknown to this
            // instrument.
            using (var program = new Program24(cartridgeInCatalog: false).Connected())
            {
                var controller = program.Controller;
                // Every prompt is answered by stopping the assay, which is the only way the
                // refused cartridge request ends here.
                program.User = request => program.Manager.StopAssay();

                // True means the load failed, and the sensor then reports no cartridge.
                Assert.True(controller.DoLoadCartridge(true, false, SeperatedThread: false));
                Assert.NotEqual(XFELoadCartridgeResultType.LoadOK, controller.LastLoadCartridgeResult);
                Assert.False(controller.CartridgeDetected);
            }
        }
    }
}
