/*
 * Checks the injection test. It asks for a cartridge, sets the instrument's injection pressure and
 * duration to the test parameters and injects the enabled ports. It then asks the operator which
 * ports injected, strips the cartridge and puts the instrument's own settings back. The DoInject
 * mock records the ports together with the pressure and duration in force at that moment, so one
 * entry shows both what was injected and the settings used. The operator's answer arrives through
 * TestNeedUserActionEvent, subscribed on the publisher thread so that ContinueTest runs inside the
 * request.
 */
using System.Collections.Generic;
using System.Threading;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using Moq;
using Xunit;

namespace Diagnostics.Tests
{
    public class InjectionTestTests
    {
        readonly DiagnosticHarness harness = new DiagnosticHarness();
        readonly Mock<IControllerInjection> injection = new Mock<IControllerInjection>();
        readonly List<string> injected = new List<string>();

        public InjectionTestTests()
        {
            harness.Controller.SetupGet(c => c.ControllerInjection).Returns(injection.Object);
            // The instrument's own settings are 3.0 PSI and 100 ms, and the facts expect both back
            // after the run.
            injection.SetupProperty(i => i.InjectionPressure, 3.0);
            injection.SetupProperty(i => i.InjectionDuration, 100);
            harness.Controller.Setup(c => c.DoInject(It.IsAny<List<int>>(), true))
                .Callback<List<int>, bool>((ports, t) => injected.Add(string.Join(",", ports) + " at " + injection.Object.InjectionPressure + " PSI for " + injection.Object.InjectionDuration + " ms"));
        }

        InjectionTest.InjectionTest Compose()
        {
            var test = harness.Compose<InjectionTest.InjectionTest>();
            test.InitializeTest(harness.Instrument, false);
            // With port D off, only ports 0 to 2 are injected, at the 4 PSI and 200 ms set next.
            Assert.True(test.ModifyParameter("PortD", false));
            Assert.True(test.ModifyParameter("Pressure", 4.0));
            Assert.True(test.ModifyParameter("Time", 200));
            return test;
        }

        [Fact]
        public void Run_InjectsTheChosenPortsAndFailsThePortTheOperatorSawNotInject()
        {
            var test = Compose();
            var questions = new List<string>();
            // The operator marks ports A and C (bits 1 and 3) as injected, not B.
            harness.Events.GetEvent<TestNeedUserActionEvent>().Subscribe(request =>
            {
                questions.Add(request.Message);
                // 0x0A has its second and fourth bits set, which matches true for the first and
                // third ports in _GoodInjection.
                test.ContinueTest(TestAnswer.OK, (byte)0x0A);
            }, Microsoft.Practices.Prism.Events.ThreadOption.PublisherThread, true);

            Assert.Equal(TestResult.Failed, harness.Run(test));

            Assert.Equal("ConsumableTest3", harness.OrderId);
            Assert.Equal("Test Failed.", test.ResultDescription);
            Assert.Equal(new List<string> { "0,1,2 at 4 PSI for 200 ms" }, injected);
            Assert.Equal(new List<bool> { true, false, true, false }, DiagnosticHarness.Field<List<bool>>(test, "_GoodInjection"));
            Assert.Equal(new List<string> { "Please confirm all ports were injected properly." }, questions);
            harness.Controller.Verify(c => c.DoLoadCartridge(false, false, false, true, false, It.Is<string>(m => m.StartsWith("Please place the cartridge")),
                ClientAttentionRequest.PlaceCartridge, true, true, true, "", false));
            harness.Controller.Verify(c => c.DoStripCartridge(false, true, true, It.IsAny<string>(), ClientAttentionRequest.EjectBothCartridgeAndPlate, false, true, false));
            // The instrument's own injection settings are back.
            Assert.Equal(3.0, injection.Object.InjectionPressure);
            Assert.Equal(100, injection.Object.InjectionDuration);
        }

        [Fact]
        public void Run_InjectsWithTheLoadedCartridgeTheOperatorChoosesToUse()
        {
            harness.Controller.SetupGet(c => c.CartridgeDetected).Returns(true);
            var test = Compose();
            harness.Events.GetEvent<TestNeedUserActionEvent>().Subscribe(request =>
                test.ContinueTest(request.Type == TestAnswerType.YesNo ? TestAnswer.Yes : TestAnswer.OK, (byte)0x0E),
                Microsoft.Practices.Prism.Events.ThreadOption.PublisherThread, true);

            Assert.Equal(TestResult.Passed, harness.Run(test));

            // Only the unload at the end of the test: the cartridge in use is not taken out first.
            harness.Controller.Verify(c => c.DoStripCartridge(false, true, true, It.IsAny<string>(), ClientAttentionRequest.EjectBothCartridgeAndPlate, false, true, false), Times.Once());
        }

        [Fact]
        public void Run_FailsWhenTheInjectionReportsAnError()
        {
            // DoInject returning true is what the test reports as an injection error, and the
            // cartridge is still stripped afterwards.
            harness.Controller.Setup(c => c.DoInject(It.IsAny<List<int>>(), true)).Returns(true);
            var test = Compose();

            Assert.Equal(TestResult.Failed, harness.Run(test));

            Assert.Equal("Error during injection.", test.ResultDescription);
            harness.Controller.Verify(c => c.DoStripCartridge(false, true, true, It.IsAny<string>(), ClientAttentionRequest.EjectBothCartridgeAndPlate, false, true, false));
            // The duration is polled for up to two seconds rather than read once, and the pressure
            // is then expected back too.
            Assert.True(SpinWait.SpinUntil(() => injection.Object.InjectionDuration == 100, 2000));
            Assert.Equal(3.0, injection.Object.InjectionPressure);
        }
    }
}
