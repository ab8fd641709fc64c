using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Modules.Preferences.ViewModel;
using MIRONO.Presentation.Controls.TestResult;
using Xfe.Services.Configuration.Tests;
using Xunit;

namespace MIRONO.Modules.Preferences.Tests
{
    /// <summary>The diagnostic view: its system check lists the program's tests and runs them through the test service.</summary>
    public class DiagnosticTests
    {
        public DiagnosticTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
        }

        [Fact]
        public void TheSystemCheck_ListsTheDiagnosticTests_AndRunsTheCheckedOnes()
        {
            // The WPF types of the diagnostic pages resolve once the helper is registered in the
            // program's domain, before the body that names them is compiled.
            ComposedProgram.RunInstalled(() =>
            {
                Xfe.Tests.Shared.MonoWpfTypes.Register();
                RunTheSystemCheck();
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunTheSystemCheck()
        {
            using (var program = new PreferencesProgram())
            {
                // No instrument here: the tests write no report files.
                program.Configuration.Set(ConfigurationSetting.ApplicationSimulationMode, "True");
                var diagnostics = program.ViewModel<DiagnosticRootViewModel>();
                var system = program.OnUi(() => diagnostics.Options.OfType<SystemDiagnosticViewModel>().Single());
                Assert.Same(system, program.OnUi(() => diagnostics.CurrentOption));

                // On connection the controller manager gives the tests the controller; then the
                // proxy announces the started services (the page's licence and power mode).
                program.Get<ITestServiceProvider>().InitializeTests(StandIns.Controller.Object);
                program.OnUi(() => program.Events.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesStarted)));

                var listed = program.OnUi(() => system.OverallSystemTests.Tests.ToList());
                Assert.Equal(new[] { "Well Count Test" }, listed.Select(t => t.Test.TestName));
                Assert.True(listed.Single().IsChecked);
                Assert.Equal(1, program.OnUi(() => system.NumTestsSelected));

                var runEnded = new ManualResetEventSlim();
                program.Events.GetEvent<TestStatusChangedEventBackground>().Subscribe(change =>
                {
                    if (change.Status == TestStatusChangeEventType.MultiEnd)
                        runEnded.Set();
                }, ThreadOption.PublisherThread, true);
                program.OnUi(() =>
                {
                    Assert.True(system.StartTestCommand.CanExecute(null));
                    system.StartTestCommand.Execute(null);
                    Assert.True(system.AreTestsRunning);
                });
                Assert.True(runEnded.Wait(TimeSpan.FromSeconds(30)));

                var test = program.OnUi(() => system.OverallSystemTests.Tests.Single());
                Assert.Equal(TestStatus.Passed, test.Status);
                Assert.True(test.IsComplete);
                Assert.Equal(TestStatus.Passed, program.OnUi(() => system.OverallSystemTests.Status));
                Assert.False(program.OnUi(() => system.AreTestsRunning));
                Assert.False(system.TestsFailed);
                Assert.False(program.Get<ITestServiceProvider>().RunningTests);
            }
        }
    }
}
