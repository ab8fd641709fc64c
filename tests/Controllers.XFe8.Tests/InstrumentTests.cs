/*
 * Checks on a connected XFe8 simulator that status light changes are published only when asked
 * for. It also checks that starting a measurement-only protocol with no cartridge loaded ends in
 * an error before any data is recorded.
 */
using System;
using System.Collections.Generic;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Events;
using Xunit;

namespace Controllers.XFe8.Tests
{
    public class InstrumentTests
    {
        [Fact]
        public void StatusLedColourIsPublished()
        {
            using (Simulator sim = new Simulator().Connect())
            {
                List<LEDColor> published = new List<LEDColor>();
                sim.Events.GetEvent<StatusLEDColorChangeEvent>().Subscribe(published.Add, true);

                sim.Manager.SetStatusLED(LEDColor.Green);
                // Passing false sets Red without publishing it, so the list holds only Green.
                sim.Manager.SetStatusLED(LEDColor.Red, false);

                Assert.Equal(new[] { LEDColor.Green }, published.ToArray());
            }
        }

        [Fact]
        public void ProtocolWithoutCalibrationIsRefusedWhenNoCartridgeIsLoaded()
        {
            using (Simulator sim = new Simulator().Connect())
            {
                XfeAssay assay = AssayHelper.CreateNewAssay(sim.Manager.CurrentInstrument, true);
                assay.Protocol.Instructions.Clear();
                AssayHelper.AddMeasurementInstruction(assay, "Baseline", 1, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.FromSeconds(1));

                // StartAssay returns before the run ends, so the test polls with Simulator.Until
                // for the end-after-error request.
                sim.Manager.StartAssay(assay);

                Assert.True(Simulator.Until(() => sim.Asked(ClientAttentionRequest.End_Assay_After_Error)));
                Assert.True(sim.Asked(ClientAttentionRequest.StartAssayError_NoCartridgeLoaded));
                // No tick data sets means no measurement ran.
                Assert.Empty(assay.AssayDataSet.PlateTickDataSets);
            }
        }
    }
}
