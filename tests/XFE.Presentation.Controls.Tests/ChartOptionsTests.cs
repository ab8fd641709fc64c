/*
 * Checks the logarithmic scale of the kinetic chart options: with doses from 1 to 50, XMin is the
 * low dose 1 and XMax is 500, one decade above the high dose of 50.
 */
using MIRONO.Presentation.Controls.LineChart;
using Xunit;

namespace XFE.Presentation.Controls.Tests
{
    public class ChartOptionsTests
    {
        private readonly ControlsProgram _program = new ControlsProgram();

        [Fact]
        public void ChoosingTheLogarithmicScaleSpansTheDoseAxisFromTheLowestDoseToADecadeAboveTheHighest()
        {
            var options = new KineticChartOptionsViewModelBase { HighDose = 50, LowDose = 1 };

            // The axis limits are recomputed when the scale mode is assigned, so both doses are
            // set beforehand in the initializer.
            options.SelectedScaleMode = "Logarithmic";

            Assert.Equal(500, options.XMax);
            Assert.Equal(1, options.XMin);
        }
    }
}
