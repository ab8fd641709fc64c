using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.Services.Configuration.Tests;
using XFeAutomationService;
using Xunit;

namespace XFe.AutomationService.Tests
{
    public class AutomationServiceTests
    {
        [Fact]
        public void WithoutALicenceTheAutomationServiceRefusesToStart()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (ComposedProgram program = new ComposedProgram(typeof(XfeAutomationService).Assembly))
                {
                    IXfeAutomationService automation = program.Get<IXfeAutomationService>();

                    Assert.False(automation.Start());
                    Assert.False(automation.IsRunning);
                }
            });
        }
    }
}
