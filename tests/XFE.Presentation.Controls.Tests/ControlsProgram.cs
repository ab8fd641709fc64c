/*
 * Installs a dictionary-backed service locator so that view models under test resolve the shared
 * event aggregator and the four mocks. Test classes hold one instance as a field, and xUnit builds
 * a new class instance for each test, so every test replaces the global provider with fresh mocks
 * and no setups leak between tests.
 */
using System;
using System.Collections.Generic;
using CommonServiceLocator;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;

namespace XFE.Presentation.Controls.Tests
{
    /// <summary>
    /// What the controls' view models find through the service locator in the program: the event
    /// aggregator, the dialog service, the service proxy, the instrument locator and the security service (the last four as
    /// mocks).
    /// </summary>
    internal sealed class ControlsProgram
    {
        public ControlsProgram()
        {
            // The WPF type registration must come before any view model is built.
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            var services = new Dictionary<Type, object>
            {
                { typeof(IEventAggregator), Events },
                { typeof(IDialogService), Dialogs.Object },
                { typeof(IXFEServiceProxy), ServiceProxy.Object },
                { typeof(IAppAndInstrumentLocator), Instruments.Object },
                { typeof(ISecurityService), Security.Object },
            };
            // A process-wide setting, so the most recently constructed ControlsProgram decides
            // what every lookup returns.
            ServiceLocator.SetLocatorProvider(() => new Locator(services));
        }

        public EventAggregator Events { get; } = new EventAggregator();

        public Mock<IDialogService> Dialogs { get; } = new Mock<IDialogService>();

        public Mock<IXFEServiceProxy> ServiceProxy { get; } = new Mock<IXFEServiceProxy>();

        public Mock<IAppAndInstrumentLocator> Instruments { get; } = new Mock<IAppAndInstrumentLocator>();

        public Mock<ISecurityService> Security { get; } = new Mock<ISecurityService>();

        private sealed class Locator : ServiceLocatorImplBase
        {
            private readonly Dictionary<Type, object> _services;

            public Locator(Dictionary<Type, object> services) => _services = services;

            /// <summary>
            /// The key is ignored; asking for an unregistered type throws from the dictionary
            /// indexer.
            /// </summary>
            protected override object DoGetInstance(Type serviceType, string key) => _services[serviceType];

            /// <summary>
            /// Always yields exactly the one registered instance for the type.
            /// </summary>
            protected override IEnumerable<object> DoGetAllInstances(Type serviceType) => new[] { _services[serviceType] };
        }
    }
}
