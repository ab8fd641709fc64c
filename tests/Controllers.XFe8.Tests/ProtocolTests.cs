using System;
using System.Collections.Generic;
using System.Linq;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure.Events;
using Xunit;

namespace Controllers.XFe8.Tests
{
    /// <summary>
    /// One run of a protocol made for the test, started as the program starts an assay: calibrate
    /// (with no equilibration and the plate read at the cartridge load), then an injection from port A
    /// with one measurement after it. The simulator's timing is real (about a minute).
    /// </summary>
    public sealed class ProtocolRun : IDisposable
    {
        public ProtocolRun()
        {
            Simulator = new Simulator().Connect();
            Simulator.Events.GetEvent<ProtocolItemChangeEvent_BG>().Subscribe(item => { lock (Items) Items.Add(item.ProtocolIndex); }, true);
            Assay = AssayHelper.CreateNewAssay(Simulator.Manager.CurrentInstrument, true);
            CalibrationInstruction calibrate = (CalibrationInstruction)Assay.Protocol.Instructions[0];
            calibrate.EqualibrateAfterCalibrate = false;
            calibrate.LoadPlateAfterCalibration = false;
            AssayHelper.AddInjectionInstruction(Assay, "Injection A", PortLocations.A, 1, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.FromSeconds(1));
            Simulator.Manager.StartAssay(Assay);
            Ended = Simulator.Until(() => Simulator.Asked(ClientAttentionRequest.End_Assay_Fully, ClientAttentionRequest.End_Assay_After_Error), 240);
        }

        internal Simulator Simulator { get; }
        public XfeAssay Assay { get; }
        public bool Ended { get; }
        public List<ProtocolSubInstruction> Items { get; } = new List<ProtocolSubInstruction>();

        public void Dispose() => Simulator.Dispose();
    }

    public class ProtocolTests : IClassFixture<ProtocolRun>
    {
        private readonly ProtocolRun _run;

        public ProtocolTests(ProtocolRun run)
        {
            _run = run;
        }

        [Fact]
        public void CalibrationFindsTheDarkOffsetsAndSendsTheCalibrationToTheAssay()
        {
            Assert.True(_run.Ended);
            Assert.Equal(new[] { ProtocolSubInstruction.OffsetCalibrate, ProtocolSubInstruction.CoarseCalibrate, ProtocolSubInstruction.FineCalibrate, ProtocolSubInstruction.GainCalibrate },
                _run.Items.SkipWhile(i => i != ProtocolSubInstruction.OffsetCalibrate).Take(4).ToArray());
            // The dark offsets are searched until the dark reading is at the dark target (1000);
            // the LED targets come from the cartridge barcode.
            AnalyteCalibration o2 = _run.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"];
            AnalyteCalibration pH = _run.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"];
            Assert.All(o2.DarkValues.Concat(pH.DarkValues), dark => Assert.Equal(1000, dark));
            Assert.Equal(12500, o2.TargetEmissionValue);
            Assert.Equal(30000, pH.TargetEmissionValue);
        }

        [Fact]
        public void ProtocolInjectsMeasuresAndReportsItsItems()
        {
            Assert.True(_run.Ended);
            Assert.True(_run.Simulator.Asked(ClientAttentionRequest.End_Assay_Success));
            int inject = _run.Items.IndexOf(ProtocolSubInstruction.Inject);
            Assert.True(inject > _run.Items.IndexOf(ProtocolSubInstruction.EndCalibrate));
            Assert.True(_run.Items.IndexOf(ProtocolSubInstruction.Measure) > inject);
            Assert.Equal(ProtocolSubInstruction.UnloadCartridge, _run.Items.Last());

            PlateTickDataSet tick = Assert.Single(_run.Assay.AssayDataSet.PlateTickDataSets);
            Assert.Equal(new[] { "O2", "pH" }, tick.AnalyteDataSetsByAnalyteName.Keys.OrderBy(k => k).ToArray());
            Assert.All(tick.AnalyteDataSetsByAnalyteName.Values, analyte => Assert.Equal(8, analyte.CorrectedEmissionValues.Count));
        }
    }

    public class LoadPlateTests
    {
        [Fact]
        public void CalibrationWithThePlateLoadedAfterItRunsToTheEndOfTheAssay()
        {
            // A new assay loads the cell plate after calibrating (LoadPlateAfterCalibration): the
            // operator is asked to place the plate on the thermal tray, and the run goes on once the
            // tray is there.
            using (Simulator simulator = new Simulator().Connect())
            {
                var items = new List<ProtocolSubInstruction>();
                simulator.Events.GetEvent<ProtocolItemChangeEvent_BG>().Subscribe(item => { lock (items) items.Add(item.ProtocolIndex); }, true);
                XfeAssay assay = AssayHelper.CreateNewAssay(simulator.Manager.CurrentInstrument, true);
                ((CalibrationInstruction)assay.Protocol.Instructions[0]).EqualibrateAfterCalibrate = false;

                simulator.Manager.StartAssay(assay);

                Assert.True(Simulator.Until(() => simulator.Asked(ClientAttentionRequest.End_Assay_Fully, ClientAttentionRequest.End_Assay_After_Error), 240));
                Assert.True(simulator.Asked(ClientAttentionRequest.End_Assay_Success));
                Assert.True(simulator.Asked(ClientAttentionRequest.PlaceCellPlateOnTray));
                Assert.True(items.IndexOf(ProtocolSubInstruction.LoadPlate) > items.IndexOf(ProtocolSubInstruction.EndCalibrate));
            }
        }
    }
}
