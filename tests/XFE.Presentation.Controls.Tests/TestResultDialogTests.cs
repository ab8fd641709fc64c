/*
 * Checks TestResultMessageWindowViewModel's two response commands per result type. For NoFailures
 * the positive answer continues and closes the dialog. For Failed neither answer does anything, so
 * Continue stays false and the dialog stays open. For Cancelled the negative answer continues and
 * closes. For NoFailures the negative answer saves a report instead.
 */
using System;
using System.IO;
using System.Windows;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls.TestResult;
using Moq;
using Xunit;

namespace XFE.Presentation.Controls.Tests
{
    public class TestResultDialogTests
    {
        private readonly ControlsProgram _program = new ControlsProgram();

        [Fact]
        public void APassedResultAnsweredOkContinuesAndClosesTheDialog()
        {
            var dialog = new TestResultMessageWindowViewModel(TestResultType.NoFailures);

            dialog.PositiveResponseCommand.Execute(null);

            Assert.True(dialog.Continue);
            // Closing must happen exactly once for the single response.
            _program.Dialogs.Verify(d => d.CloseDialog<ITestResultWindow>(It.IsAny<Window>()), Times.Once());
        }

        [Fact]
        public void AResultTheDialogHasNoAnswerForKeepsItOpen()
        {
            var dialog = new TestResultMessageWindowViewModel(TestResultType.Failed);

            dialog.PositiveResponseCommand.Execute(null);
            dialog.NegativeResponseCommand.Execute(null);

            Assert.False(dialog.Continue);
            _program.Dialogs.Verify(d => d.CloseDialog<ITestResultWindow>(It.IsAny<Window>()), Times.Never());
        }

        [Fact]
        public void ACancelledRunAnsweredWithTheSecondButtonAlsoContinues()
        {
            var dialog = new TestResultMessageWindowViewModel(TestResultType.Cancelled);

            dialog.NegativeResponseCommand.Execute(null);

            Assert.True(dialog.Continue);
            _program.Dialogs.Verify(d => d.CloseDialog<ITestResultWindow>(It.IsAny<Window>()), Times.Once());
        }

        [Fact]
        public void SavingAPassedResultWritesTheReportTheDialogSaysItSaved()
        {
            // A random folder under the temp path keeps each run's report apart from other runs.
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The program's data folder, which the program makes as it starts.
            Directory.CreateDirectory(Path.Combine(root, "XFe", "Application"));
            // The report location follows this variable, as the file expected under root shows.
            Environment.SetEnvironmentVariable("XFE_CONTROLS_TESTS", root);
            var instrument = new Mock<IInstrumentController>();
            instrument.Setup(i => i.InstrumentSerialNumber).Returns("SN1");
            // The serial number comes from the controller returned by the instrument locator and
            // ends the report file name.
            _program.Instruments.Setup(l => l.GetController(It.IsAny<string>())).Returns(instrument.Object);
            var dialog = new TestResultMessageWindowViewModel(TestResultType.NoFailures);

            dialog.NegativeResponseCommand.Execute(null);

            Assert.StartsWith("Results Saved", dialog.Message);
            // Exactly one matching zip must exist, e.g. "System Tests Report_<stamp>_SN1.zip".
            Assert.Single(Directory.GetFiles(Path.Combine(root, "XFe"), "System Tests Report_*_SN1.zip"));
        }
    }
}
