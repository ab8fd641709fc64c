/*
 * Checks how a MiroNoTestHeader group aggregates its MironoTest children. Checking a child adds
 * its mocked TestDuration to the group's EstimatedTime, and the group counts as checked only once
 * all its children are. While InternalCheck is set, the group keeps its own checked state but
 * still sums the time.
 */
using System;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls.TestResult;
using Moq;
using Xunit;

namespace XFE.Presentation.Controls.Tests
{
    public class DiagnosticTestGroupTests
    {
        public DiagnosticTestGroupTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
        }

        private static MironoTest AddTest(MiroNoTestHeader group, int minutes)
        {
            // Mock.Of gives the test interface only the duration; the child is built with its
            // group and must also be added to Tests to be counted.
            var test = new MironoTest(group) { Test = Mock.Of<ITestInterface>(t => t.TestDuration == TimeSpan.FromMinutes(minutes)) };
            group.Tests.Add(test);
            return test;
        }

        [Fact]
        public void CheckingTestsAddsTheirTimeToTheGroupAndChecksItWhenAllAre()
        {
            var group = new MiroNoTestHeader { TestName = "Measurement System" };
            MironoTest leak = AddTest(group, 2);
            MironoTest noise = AddTest(group, 3);

            leak.IsChecked = true;
            // Setting the same check twice adds its time only once, so the total stays at 2
            // minutes.
            leak.IsChecked = true;
            Assert.Equal(TimeSpan.FromMinutes(2), group.EstimatedTime);
            Assert.False(group.IsChecked);

            noise.IsChecked = true;
            Assert.Equal(TimeSpan.FromMinutes(5), group.EstimatedTime);
            Assert.True(group.IsChecked);

            leak.IsChecked = false;
            // Unchecking removes that test's time: 5 - 2 = 3 minutes.
            Assert.Equal(TimeSpan.FromMinutes(3), group.EstimatedTime);
            Assert.False(group.IsChecked);
        }

        [Fact]
        public void WhileThePageSetsTheChecksTheGroupKeepsItsOwnState()
        {
            var group = new MiroNoTestHeader { TestName = "Thermal Performance" };
            MironoTest heater = AddTest(group, 4);

            group.InternalCheck = true;
            heater.IsChecked = true;

            // Its only child is checked, yet with InternalCheck set the group does not become
            // checked; the 4 minutes are still counted.
            Assert.False(group.IsChecked);
            Assert.Equal(TimeSpan.FromMinutes(4), group.EstimatedTime);
        }
    }
}
