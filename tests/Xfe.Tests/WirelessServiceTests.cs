/*
 * Composes the wireless networking service from its own assembly, with a new event aggregator as
 * the only outside export, and checks that a machine without a wireless interface gets no
 * interface names, no networks, a refused SetInterface and no connection.
 */
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using Mirono.Services.WirelessNetworking;
using Xunit;

namespace Xfe.Tests
{
    public class WirelessServiceTests
    {
        [Fact]
        public void OnAMachineWithoutAWirelessInterfaceTheServiceOffersNoNetworkAndIsNotConnected()
        {
            CompositionContainer container = new CompositionContainer(new AssemblyCatalog(typeof(MironoWirelessService).Assembly));
            // Supplies the IEventAggregator export that parts in the catalog can import.
            container.ComposeExportedValue<IEventAggregator>(new EventAggregator());

            IXfeWirelessService wireless = container.GetExportedValue<IXfeWirelessService>();

            Assert.Empty(wireless.GetInterfaceNames());
            Assert.False(wireless.SetInterface("Wi-Fi"));
            Assert.Empty(wireless.AvailableWirelessNetworks);
            Assert.False(wireless.IsConnected());
        }
    }
}
