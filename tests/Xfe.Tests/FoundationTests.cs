/*
 * Tests domain pieces apart from the importers. An assay is saved with XfeAssaySerializer to a
 * memory stream and read back, and a stream of junk bytes reads as no assay. A tick index is
 * mapped to its rate span. A millimolar dose is turned into molar when titration data is read. The
 * Prism event aggregator delivers, filters, unsubscribes and calls a subscriber off the publisher
 * thread. The domain test constructors register the Mono WPF types first; the event tests do
 * without.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Assay.Titration;
using MIRONO.Infrastructure.Events;
using Xunit;

namespace Xfe.Tests
{
    public class AssaySerializerTests
    {
        public AssaySerializerTests()
        {
            Shared.MonoWpfTypes.Register();
        }

        /// <summary>
        /// Builds a 4 × 6 plate with well 7 in Control, a measurement and an injection instruction,
        /// one rate span covering ticks 0 to 2, and one tick holding a 24-well O2 data set.
        /// </summary>
        private static XfeAssay MakeAssay()
        {
            XfeAssay assay = new XfeAssay { Name = "Mito stress", Plate = new Plate("XF24", 4, 6) };
            WellGroup control = new WellGroup { GroupName = "Control" };
            assay.Groups.Add(control);
            assay.Plate.Wells[7].ParentGroup = control;
            AssayHelper.AddMeasurementInstruction(assay, "Baseline", 3, TimeSpan.FromMinutes(3), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(3));
            AssayHelper.AddInjectionInstruction(assay, "Oligomycin", PortLocations.A, 3, TimeSpan.FromMinutes(3), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(3));
            assay.AssayDataSet.RateSpans.Add(new RateSpan(0, 2, false));
            // The timestamps are 24 copies of 90 s. The last list gives well i the value i × 1.5,
            // so well 23 reads back as 34.5.
            AnalyteDataSet o2 = new AnalyteDataSet("O2", TimeSpan.FromMinutes(1), Enumerable.Repeat(TimeSpan.FromSeconds(90), 24).ToList(), 24, 37.0, true,
                Enumerable.Range(0, 24).ToList(), Enumerable.Range(0, 24).ToList(), Enumerable.Range(0, 24).ToList(), Enumerable.Range(0, 24).ToList(),
                Enumerable.Repeat(0.0, 24).ToList(), Enumerable.Range(0, 24).Select(i => i * 1.5).ToList());
            PlateTickDataSet tick = new PlateTickDataSet { TimeStamp = TimeSpan.FromMinutes(1), TrayTemperature = 37.0 };
            tick.AnalyteDataSetsByAnalyteName.Add("O2", o2);
            assay.AssayDataSet.PlateTickDataSets.Add(tick);
            return assay;
        }

        [Fact]
        public void AnAssayWithPlateGroupsProtocolAndDataIsSavedAndReadBack()
        {
            XfeAssay assay = MakeAssay();
            using (MemoryStream stream = new MemoryStream())
            {
                XfeAssaySerializer.Serialize(stream, assay);
                Assert.True(stream.Length > 0);
                // Rewinds the stream; otherwise Deserialize would start reading at the end of what
                // was just written.
                stream.Position = 0;
                XfeAssay read = XfeAssaySerializer.Deserialize(stream);

                Assert.NotNull(read);
                Assert.Equal("Mito stress", read.Name);
                Assert.Equal(24, read.Plate.Wells.Count);
                Assert.Equal("Control", read.Groups.Single().GroupName);
                // The group survives through the well's ParentGroup reference, not only in the
                // Groups list.
                Assert.Equal("Control", read.Plate.Wells[7].ParentGroup.GroupName);
                Assert.Equal(new[] { "Baseline", "Oligomycin" }, read.Protocol.Instructions.Select(i => i.InstructionName));
                Assert.Equal(2, read.AssayDataSet.RateSpans.Single().EndTickIndex);
                AnalyteDataSet o2 = read.AssayDataSet.PlateTickDataSets.Single().AnalyteDataSetsByAnalyteName["O2"];
                Assert.Equal(TimeSpan.FromSeconds(90), o2.TimeStamps[23]);
                Assert.Equal(34.5, o2.CorrectedEmissionValues[23]);
            }
        }

        [Fact]
        public void AStreamThatHoldsNoAssayReadsAsNoAssay()
        {
            using (MemoryStream stream = new MemoryStream(new byte[] { 1, 2, 3, 4 }))
            {
                // Four arbitrary bytes hold no assay, and Deserialize returns null rather than
                // throwing.
                Assert.Null(XfeAssaySerializer.Deserialize(stream));
            }
        }

        [Fact]
        public void TicksAreFoundInTheirRateSpan()
        {
            AssayDataSet data = new AssayDataSet();
            data.RateSpans.Add(new RateSpan(0, 2, false));
            data.RateSpans.Add(new RateSpan(3, 5, false));
            int index;
            // Tick 4 lies in the span 3–5, so the index is 1. Tick 2 is the last tick of span 0–2,
            // which shows the end index is inclusive.
            data.GetRateSpanIndexByTickIndex(4, out index);
            Assert.Equal(1, index);
            data.GetRateSpanIndexByTickIndex(2, out index);
            Assert.Equal(0, index);
        }
    }

    public class CompoundConcentrationTests
    {
        public CompoundConcentrationTests()
        {
            Shared.MonoWpfTypes.Register();
        }

        /// <summary>A 1.5 mM dose is named and read back at 1.5 mM, as the file manager reads a titration it opens.</summary>
        [Fact]
        public void AMillimolarDoseKeepsItsConcentrationWhenTheTitrationIsRead()
        {
            CompoundConcentration dose = new CompoundConcentration(1, "Cpd", new byte[] { 255, 0, 0 }, 1.5, "mM");
            XfeAssay assay = new XfeAssay { Plate = new Plate("XF24", 4, 6) };
            // The group takes the dose's display name as it is before the titration is read.
            assay.Groups.Add(new WellGroup { GroupName = dose.DisplayName });
            TitrateCompound compound = new TitrateCompound { CompoundName = "Cpd" };
            compound.TitrateConcentrations.Add(dose);
            assay.TitrateCompounds = new ObservableCollection<TitrateCompound> { compound };
            // Reads the titration, converting 1.5 mM to 1.5 × 0.001 = 0.0015 M in both the display
            // name and the compound's highest concentration.
            AssayHelper.ReadTitrationData(assay);
            Assert.Equal("Cpd 0.0015 M", dose.DisplayName);
            Assert.Equal(0.0015, compound.HighestConcentration);
        }
    }

    public class EventAggregatorTests
    {
        [Fact]
        public void AnEventOfTheProgramIsPublishedAndReceived()
        {
            IEventAggregator aggregator = new EventAggregator();
            AssayNameChangeEventArgs received = null;
            // The true argument keeps the lambda referenced strongly, so it cannot be collected
            // before Publish.
            aggregator.GetEvent<AssayNameChangeEvent>().Subscribe(e => received = e, true);

            aggregator.GetEvent<AssayNameChangeEvent>().Publish(new AssayNameChangeEventArgs { OldName = "a", NewName = "b" });

            Assert.Equal("b", received.NewName);
        }

        [Fact]
        public void AFilteredOrRemovedSubscriberIsNotCalledAndABackgroundOneIsCalledOffThePublisherThread()
        {
            IEventAggregator aggregator = new EventAggregator();
            AssayNameChangeEvent nameChange = aggregator.GetEvent<AssayNameChangeEvent>();
            int filtered = 0, removed = 0;
            // The filter lets through only NewName "match"; the "other" event that is published
            // passes no filter, so this counter stays 0.
            nameChange.Subscribe(e => filtered++, ThreadOption.PublisherThread, true, e => e.NewName == "match");
            SubscriptionToken token = nameChange.Subscribe(e => removed++, true);
            // Removing the subscription by its token means the second counter must also stay 0.
            nameChange.Unsubscribe(token);
            int backgroundThread = -1;
            ManualResetEventSlim done = new ManualResetEventSlim();
            // This subscriber runs on a background thread, records that thread's id and signals
            // the event once it has run.
            nameChange.Subscribe(e => { backgroundThread = Thread.CurrentThread.ManagedThreadId; done.Set(); }, ThreadOption.BackgroundThread, true);

            nameChange.Publish(new AssayNameChangeEventArgs { NewName = "other" });

            // Waits up to 5 s for the background subscriber. The publisher-thread subscribers have
            // already run during Publish, so the counters can be checked after this wait.
            Assert.True(done.Wait(5000));
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, backgroundThread);
            Assert.Equal(0, filtered);
            Assert.Equal(0, removed);
        }
    }
}
