/*
 * Drives BarcodeWandTestViewModel through the ControlsProgram service locator. StartTest marks the
 * wand as connected on the mocked proxy before it builds the view model, and Publish raises
 * BarcodeEvent on the shared aggregator as a scan or an unplug would. The handler works off the
 * test thread, so each case first spins for up to five seconds on a title or flag before it reads
 * the icons.
 */
using System.Threading;
using System.Windows;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Presentation.Controls.Barcode;
using Moq;
using Xunit;

namespace XFE.Presentation.Controls.Tests
{
    public class BarcodeWandTestTests
    {
        private readonly ControlsProgram _program = new ControlsProgram();

        private BarcodeWandTestViewModel StartTest()
        {
            // Must be set before the constructor runs, since construction is what enables the
            // wand, as the first test verifies.
            _program.ServiceProxy.SetupGet(p => p.BarcodeWandConnected).Returns(true);
            return new BarcodeWandTestViewModel();
        }

        private void Publish(BarcodeEventType type, string barcode = null)
        {
            _program.Events.GetEvent<BarcodeEvent>().Publish(new BarcodeEventArgs { EventType = type, Barcode = barcode });
        }

        [Fact]
        public void ScanningTheBarcodeOnScreenIsReportedAsAMatch()
        {
            BarcodeWandTestViewModel test = StartTest();
            _program.ServiceProxy.VerifySet(p => p.BarcodeWandEnabled = true);
            Assert.True(test.ScanIcon);

            // The test expects this exact string to count as a match; the next test expects the
            // same string without its final character to count as a mismatch.
            Publish(BarcodeEventType.BarcodeRead, "103015-100 16885650B");

            Assert.True(SpinWait.SpinUntil(() => test.MessageTitle == "Barcode Decoded and Matched", 5000));
            Assert.True(test.Decoded);
            Assert.True(test.OKIcon);
            Assert.False(test.ErrorIcon);
        }

        [Fact]
        public void AnyOtherBarcodeIsAMismatchUntilReset()
        {
            BarcodeWandTestViewModel test = StartTest();

            Publish(BarcodeEventType.BarcodeRead, "103015-100 16885650");

            Assert.True(SpinWait.SpinUntil(() => test.DecodedNoMatch, 5000));
            Assert.True(test.ErrorIcon);
            Assert.False(test.OKIcon);

            // Reset clears the mismatch and brings back the scan icon.
            test.ResetCommand.Execute(null);
            Assert.True(test.ScanIcon);
        }

        [Fact]
        public void AWandThatIsUnpluggedShowsTheErrorAndCannotBeReset()
        {
            BarcodeWandTestViewModel test = StartTest();

            Publish(BarcodeEventType.BarcodeWandDisconnected);

            // The handler runs on a background thread and sets the title after the connection flag.
            Assert.True(SpinWait.SpinUntil(() => test.MessageTitle == "Barcode Wand Not Connected", 5000));
            Assert.False(test.Connected);
            Assert.True(test.ErrorIcon);
            // The reset command stays disabled while the wand is reported disconnected.
            Assert.False(test.ResetCommand.CanExecute(null));
        }

        [Fact]
        public void ClosingTheTestTurnsTheWandOffAndClosesItsWindow()
        {
            BarcodeWandTestViewModel test = StartTest();

            test.CloseWidgetDialogCommand.Execute(null);

            // Closing both switches the wand off on the proxy and asks the dialog service to close
            // the IBarcodeWandTest window.
            _program.ServiceProxy.VerifySet(p => p.BarcodeWandEnabled = false);
            _program.Dialogs.Verify(d => d.CloseDialog<IBarcodeWandTest>(It.IsAny<Window>()));
        }
    }
}
