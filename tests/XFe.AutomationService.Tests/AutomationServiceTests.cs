/*
 * Checks two refusals of the automation service. When composed as installed without a licence,
 * Start returns false and IsRunning stays false. When built directly against the IdleInstrument
 * locator, CancelAssay with no assay running returns false and records "Cancel Request Error" in
 * GetErrors.
 */
using System;
using System.Collections.Generic;
using CommonServiceLocator;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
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

        [Fact]
        public void CancellingWhenNoAssayRunsReportsTheRefusal()
        {
            // The locator must be in place before the service is constructed, since the service
            // looks its dependencies up through it.
            ServiceLocator.SetLocatorProvider(() => new IdleInstrument());
            var service = new XFeAutomationService.AutomationService();

            Assert.False(service.CancelAssay());
            Assert.Contains("Cancel Request Error", service.GetErrors());
        }

        /// <summary>The event aggregator and an idle instrument with its tray closed, as the service looks them up.</summary>
        private sealed class IdleInstrument : ServiceLocatorImplBase
        {
            private static readonly IEventAggregator Events = new EventAggregator();
            /// <summary>
            /// An unconfigured mock, so every property of the proxy returns its default value.
            /// </summary>
            private static readonly IXFEServiceProxy Proxy = Mock.Of<IXFEServiceProxy>();

            /// <summary>
            /// The aggregator type gets the shared aggregator; any other type, whatever it is, gets
            /// the proxy mock.
            /// </summary>
            protected override object DoGetInstance(Type serviceType, string key) =>
                serviceType == typeof(IEventAggregator) ? Events : (object)Proxy;

            /// <summary>
            /// No multi-instance lookups are served; an empty sequence is returned.
            /// </summary>
            protected override IEnumerable<object> DoGetAllInstances(Type serviceType) => new object[0];
        }
    }
}
