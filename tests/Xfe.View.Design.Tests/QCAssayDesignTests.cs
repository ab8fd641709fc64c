/*
 * Drives the QC assay design wizard through a DesignFrameProgram made new for each test. Each test
 * opens the frame for the QC kit and takes the step view models as the frame adds them. The tests
 * check how the tabs move, what happens when another assay closes, the review's run rules and the
 * first step's pictures. A command is executed and its result read in one OnUi call, so the read
 * sees what the command did on the UI thread.
 */
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;
using Xfe.View.Design.ViewModel;
using Xfe.View.Design.ViewModel.QCAssay;
using Xunit;

namespace Xfe.View.Design.Tests
{
    /// <summary>The QC assay design: its frame as the diagnostics open it for the QC kit, and the rules of its three steps.</summary>
    public class QCAssayDesignTests : System.IDisposable
    {
        /// <summary>
        /// xunit makes a new instance for each test, so each test gets its own container, mocks and
        /// folder, and Dispose closes whatever assays the file service still holds.
        /// </summary>
        private readonly DesignFrameProgram _program = new DesignFrameProgram();

        public void Dispose() => _program.Dispose();

        [Fact]
        public void TheWizardGoesForwardAndBackThroughItsStepsAndIsNotSavedAsATemplate()
        {
            var frame = OpenQCAssay();
            var step1 = _program.DesignPart<QCAssayStep1ViewModel>();
            var step2 = _program.DesignPart<QCAssayStep2ViewModel>();
            var review = _program.DesignPart<QCAssayDesignSummaryViewModel>();

            // Next on step 1 moves to tab 1 and Next on step 2 moves to tab 2, the review. Each
            // Back then steps one tab down again, ending at 0.
            Assert.Equal(1, _program.OnUi(() => { step1.NextCommand.Execute(null); return frame.SelectedTab; }));
            Assert.Equal(2, _program.OnUi(() => { step2.NextCommand.Execute(null); return frame.SelectedTab; }));
            Assert.Equal(1, _program.OnUi(() => { review.BackCommand.Execute(null); return frame.SelectedTab; }));
            Assert.Equal(0, _program.OnUi(() => { step2.BackCommand.Execute(null); return frame.SelectedTab; }));

            // Even after moving through every step, the frame does not let the QC assay be saved
            // as a template.
            Assert.False(frame.SaveAssayAsTemplateCommand.CanExecute(null));
        }

        [Fact]
        public void ClosingTheTabOfAnotherAssayLeavesTheWizardWithItsAssay()
        {
            var frame = OpenQCAssay();
            var step1 = _program.DesignPart<QCAssayStep1ViewModel>();

            // The close event names an empty id, another file and the Analyze tab, so it belongs
            // to no assay of this frame; the wizard must still move on afterwards.
            _program.Events.GetEvent<AssayCloseEvent>().Publish(new AssayCloseArgs(System.Guid.Empty, "Other.asyt", RibbonTabType.Analyze));

            Assert.Equal(1, _program.OnUi(() => { step1.NextCommand.Execute(null); return frame.SelectedTab; }));
        }

        [Fact]
        public void TheReviewRunsOnlyOnceTheOperatorTheKitAndTheInstrumentSettingsAreGiven()
        {
            // This is set before the open, so the review sees a connected instrument from the
            // start.
            _program.Proxy.SetupGet(p => p.IsConnectedToInstrument).Returns(true);
            OpenQCAssay();
            var review = _program.DesignPart<QCAssayDesignSummaryViewModel>();

            // With no fields filled in, and no pressure or temperature set up, the review will not
            // run and lists these six messages in this order.
            Assert.False(_program.OnUi(() => review.RunAssayCommand.CanExecute(null)));
            Assert.Equal(new[]
            {
                "The First Name of the operator cannot be empty",
                "The Last Name of the operator cannot be empty",
                "The Assay Kit Lot Number cannot be empty",
                "The OCR Range cannot be 0",
                "The Atmospheric Pressure must be set to 760.0 mmHg.",
                "The Temperature must be set to 37.0°C"
            }, review.ErrorMessages);

            // Moq setups made after the open still answer later calls, so the review finds 760.0
            // and 37.0 by the time the fields below are set.
            _program.Configuration.Setup(c => c.Get<double>(ConfigurationSetting.AtmosphericPressure)).Returns(760.0);
            _program.Proxy.SetupGet(p => p.CurrentSetTemperature).Returns(37.0);
            _program.OnUi(() =>
            {
                review.FirstName = "Ada";
                review.LastName = "Byron";
                review.AssayKitLotNumber = "20240117";
                review.OCRActivity = 152.5;
            });

            Assert.Empty(review.ErrorMessages);
            Assert.True(_program.OnUi(() => review.RunAssayCommand.CanExecute(null)));
            // The OCR range typed into the review is kept on the assay as its OCRExpectedActivity
            // extra parameter.
            Assert.Equal(152.5, review.Assay.ExtraParameters.Single(p => p.Name == "OCRExpectedActivity").Value);
        }

        [Fact]
        public void TheFirstStepShowsTheFlexPicturesAndInstructionsForA24WellXFInstrument()
        {
            // Both values are set before the open, so step 1 reads an XF instrument with 24 wells
            // and picks the Flex picture and text.
            _program.Proxy.SetupGet(p => p.CurrentInstrumentType).Returns(InstrumentTypeID.XF);
            _program.Instrument.SetupGet(i => i.NumberOfWells).Returns(24);
            OpenQCAssay();
            var step1 = _program.DesignPart<QCAssayStep1ViewModel>();

            Assert.True(step1.IsFlex);
            Assert.Equal("Wave Controller-Illustration-remove from mylar pouch flex.png", step1.ImageName2);
            Assert.StartsWith("Pre-warm the provided Running Solution", step1.Message1);
        }

        /// <summary>
        /// Opens the frame in the Content region with a create request for the QC kit, and returns
        /// only once the frame holds its assay.
        /// </summary>
        private QCAssayDesignFrameViewModelBase OpenQCAssay() =>
            _program.Open<IQCAssayDesignFrameViewModel, QCAssayDesignFrameViewModelBase>(typeof(IQCAssayDesignFrameView), Regions.Content,
                _program.CreateRequest(DesignFrameProgram.QCKit));
    }
}
