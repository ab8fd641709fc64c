using System.Windows;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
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
    }
}
