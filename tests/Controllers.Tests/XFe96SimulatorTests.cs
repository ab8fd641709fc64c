using System;
using System.Collections.Generic;
using Controller.XFe_96Sim;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Xunit;

namespace Controllers.Tests
{
    /// <summary>
    /// The jobs of the XFe96 analyzer, run on its simulator as the controller manager finds it.
    /// </summary>
    public class XFe96SimulatorTests
    {
        public XFe96SimulatorTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
        }

        [Fact]
        public void ConnectsAndReportsVersionsAndConfiguration()
        {
            using (var analyzer = new SimulatedAnalyzer().Connected())
            {
                Assert.True(analyzer.Manager.IsConnectedToInstrument());
                Assert.Equal("ControllerXFe_96Sim", analyzer.Controller.Name);
                Assert.Equal(96, analyzer.Manager.CurrentInstrument.NumberOfWells);

                var versions = new XFeVersionInfo();
                analyzer.Manager.FillVersionInfo(versions);
                Assert.Equal("00410000", versions.InstrumentSerial);
                Assert.Equal(new[] { "0.71", "0.71" }, versions.EOBoards);
            }
        }
    }
}
