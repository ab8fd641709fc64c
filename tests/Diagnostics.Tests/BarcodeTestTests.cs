/*
 * Tests the barcode diagnostic against a simulator and against mocks. The cases are a clean read,
 * a plate barcode that does not decode, a refused start with a cartridge loaded, and a failed tray
 * load. The Harness helper records every value written to the X axis's Three position, the read
 * position the test sets and later restores. It also returns an empty plate barcode, so the mocked
 * runs see the plate as unread.
 */
using System.Collections.Generic;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using Moq;
using Xunit;

namespace Diagnostics.Tests
{
    public class BarcodeTestTests
    {
        static DiagnosticHarness Harness(List<long> positions)
        {
            var harness = new DiagnosticHarness();
            harness.Controller.SetupGet(c => c.InstrumentSerialNumber).Returns("SN1");
            // 1200 is the stored read position the test is expected to write back when it ends.
            harness.Motor.Setup(m => m.GetMotorPositionValue(MotorAxis.X, MotorPosition.Three)).Returns(1200L);
            harness.Motor.Setup(m => m.GetMotorPositionValue(MotorAxis.X, MotorPosition.One)).Returns(5000L);
            // Records each written value in order, so a test can check the set-then-restore
            // sequence.
            harness.Motor.Setup(m => m.SetMotorPositionValue(MotorAxis.X, MotorPosition.Three, It.IsAny<long>(), true))
                .Callback<MotorAxis, MotorPosition, long, bool>((a, p, v, s) => positions.Add(v));
            harness.Barcode.SetupGet(b => b.CurrentCartridgeBarcode).Returns("C1234567890");
            // An empty plate barcode is what makes the mocked runs report undecoded plates.
            harness.Barcode.SetupGet(b => b.CurrentPlateBarcode).Returns("");
            harness.Barcode.SetupGet(b => b.CaptureTime).Returns(0.4);
            return harness;
        }

        [Fact]
        public void Run_OnTheSimulatorDecodesTheCartridgeAndThePlate()
        {
            var harness = DiagnosticHarness.OnSimulator();
            var test = harness.Compose<BarcodeTest.BarcodeTest>();
            var motor = harness.Instrument.ControllerMotor;
            // Captured before the run, so the restored value can be compared with the simulator's
            // own.
            long readPosition = motor.GetMotorPositionValue(MotorAxis.X, MotorPosition.Three);

            Assert.Equal(TestResult.Passed, harness.Run(test));

            Assert.Equal("ConsumableTest0", harness.OrderId);
            Assert.Equal("No failure detected.", test.ResultDescription);
            Assert.Equal(new List<string> { harness.Instrument.ControllerBarcode.CurrentCartridgeBarcode },
                DiagnosticHarness.Field<List<string>>(test, "_cartridgeBarcode"));
            Assert.Equal(new List<string> { harness.Instrument.ControllerBarcode.CurrentPlateBarcode },
                DiagnosticHarness.Field<List<string>>(test, "_plateBarcode"));
            // On the simulator the plate barcode does decode, which is why this run passes.
            Assert.NotEqual("", harness.Instrument.ControllerBarcode.CurrentPlateBarcode);
            Assert.Equal(readPosition, motor.GetMotorPositionValue(MotorAxis.X, MotorPosition.Three));
        }

        [Fact]
        public void Run_ReadsBothBarcodesAtTheChosenPositionAndFailsOnThePlateThatDoesNotDecode()
        {
            var positions = new List<long>();
            var harness = Harness(positions);
            var test = harness.Compose<BarcodeTest.BarcodeTest>();
            test.InitializeTest(harness.Controller.Object, false);
            // Set after InitializeTest and accepted, so the run reads at 1500.
            Assert.True(test.ModifyParameter("BarcodePosition", 1500L));

            Assert.Equal(TestResult.Failed, harness.Run(test));

            Assert.Equal("Some plate barcodes were not decoded.", test.ResultDescription);
            harness.Barcode.Verify(b => b.ReadCartridgeBarcode(false, false));
            // The image file name carries the serial number set up in the helper.
            harness.Barcode.Verify(b => b.SnapBarcodeImage(It.Is<string>(f => f.Contains("SN1_PlateBarcodeImage_"))), Times.Once());
            // The chosen 1500 is written first, and the stored 1200 is restored afterwards.
            Assert.Equal(new List<long> { 1500, 1200 }, positions);
            harness.Controller.Verify(c => c.DoLoadCartridge(false, true, false, true, false, "", ClientAttentionRequest.CartridgeLoadMessage,
                false, true, true, "", false));
        }

        [Fact]
        public void Run_RefusesToStartWithACartridgeLoaded()
        {
            var harness = Harness(new List<long>());
            // A detected cartridge stops the run before any barcode read.
            harness.Controller.SetupGet(c => c.CartridgeDetected).Returns(true);
            var test = harness.Compose<BarcodeTest.BarcodeTest>();

            Assert.Equal(TestResult.Failed, harness.Run(test));

            Assert.Equal("A cartridge is loaded.", test.ResultDescription);
            harness.Barcode.Verify(b => b.ReadCartridgeBarcode(It.IsAny<bool>(), It.IsAny<bool>()), Times.Never());
        }

        [Fact]
        public void Run_AbortsWhenTheTrayCannotBeLoadedAndPutsTheReadPositionBack()
        {
            var positions = new List<long>();
            var harness = Harness(positions);
            // A true return from DoLoadPlate counts as a load error.
            harness.Controller.Setup(c => c.DoLoadPlate(false, It.IsAny<string>(), It.IsAny<ClientAttentionRequest>(), false)).Returns(true);
            var test = harness.Compose<BarcodeTest.BarcodeTest>();

            Assert.Equal(TestResult.Aborted, harness.Run(test));

            Assert.Equal("Error during during Load", test.ResultDescription);
            // With no parameter change, the written read position equals the stored 1200, and it
            // is still restored after the abort.
            Assert.Equal(new List<long> { 1200, 1200 }, positions);
            harness.Barcode.Verify(b => b.ReadCartridgeBarcode(It.IsAny<bool>(), It.IsAny<bool>()), Times.Never());
        }
    }
}
