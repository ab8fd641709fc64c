/*
 * Builds a table of raw sensor readings from an assay's tick data, with one row per plate tick and
 * well. Refresh resets the progress counters and runs LoadData on a background task. LoadData
 * walks the ticks from the first rate span onward and, for each tick, calls AddAnalyateDate once
 * for the O2 analyte and once for pH, so both fill the same row. The row list is shared with
 * Dispose through WellLock, and RawData returns a copy of it; change is announced once at the end
 * of the load.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Assay;

namespace Xfe.View.Data.ViewModel
{
    /// <summary>
    /// Exported with a non-shared creation policy, so each import gets its own instance and its own
    /// row list.
    /// </summary>
    [ExportOrderMap("3")]
    [Export(typeof(IVisualizationData))]
    [Export(typeof(RawDataViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class RawDataViewModel : RawDataBaseViewModel, IVisualizationData
    {
        /// <summary>
        /// Rows built by LoadData. Guarded by WellLock and set to null on Dispose, which the load
        /// checks to stop early.
        /// </summary>
        private List<RawDataHeader> _rawData;

        protected RawDataViewModel()
            : base()
        {
            Name = "Raw";
            _rawData = new List<RawDataHeader>();
        }

        /// <summary>
        /// Clears and nulls the rows under the same lock LoadData holds per tick, so a tick merge
        /// in progress finishes before the list goes away.
        /// </summary>
        public override void Dispose()
        {
            lock (WellLock)
            {
                _rawData?.Clear();
                _rawData = null;
            }

            base.Dispose();
        }

        public override bool SkipNormalization => true;

        /// <summary>
        /// Copies the list so callers can enumerate it while the background load keeps adding rows.
        /// </summary>
        public List<RawDataHeader> RawData => new List<RawDataHeader>(_rawData);

        private void LoadData()
        {
            try
            {
                if (Assay.Instrument == AppAndInstrumentLocator.Xfe96PGuid ||
                    Assay.Instrument == AppAndInstrumentLocator.RalriVikGuid ||
                    Assay.Instrument == AppAndInstrumentLocator.Xfe24PGuid ||
                    Assay.Instrument == AppAndInstrumentLocator.Xfe24PHGuid)
                {
                    TemperatureLabel = "Manif. Temperature";
                }
                else
                {
                    TemperatureLabel = "Env. Temperature";
                }

                // index counts every tick from zero, including skipped ones, so a row's Tick is
                // its position in PlateTickDataSets. For example, with a start tick of 2, the
                // third data set is stored as tick 2.
                int index = 0;
                // Ticks before the first rate span's start are left out of the table. An empty
                // RateSpans list throws here, and the catch below passes the error to
                // ExceptionHelper.
                int startTick = AssayDataSet.RateSpans[0].StartTickIndex;
                foreach (PlateTickDataSet plateTickDataSet in AssayDataSet.PlateTickDataSets)
                {
                    if (index >= startTick)
                    {
                        // O2 must run before pH for each tick. The O2 pass creates the row for
                        // each well, and the pH pass then fills the pH columns of that same row.
                        // Both analyte names must be present in the dictionary, or the lookup
                        // throws. Each tick is merged under WellLock, so two loads never merge a
                        // tick at the same time, and a view disposed meanwhile ends the load.
                        lock (WellLock)
                        {
                            if (_rawData == null)
                                return;
                            AddAnalyateDate(plateTickDataSet.AnalyteDataSetsByAnalyteName[CalculationType.O2.ToString()], index, plateTickDataSet, _rawData, true);
                            AddAnalyateDate(plateTickDataSet.AnalyteDataSetsByAnalyteName[CalculationType.pH.ToString()], index, plateTickDataSet, _rawData, false);
                            UpdateRowCount();
                        }
                    }
                    index++;
                }

                // Raised once after all ticks are merged, so bindings read the finished table.
                RaisePropertyChanged(() => RawData);
            }
            catch (System.Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Merges one analyte's readings for one tick into list, one well per position in
        /// CorrectedEmissionValues. The other value arrays are indexed by the same position, so
        /// they must be at least as long, or the indexing throws.
        /// </summary>
        private void AddAnalyateDate(AnalyteDataSet analyteDataSet, int tick, PlateTickDataSet plateTickDataSet, List<RawDataHeader> list, bool o2)
        {
            var index = 0;

            while (index < analyteDataSet.CorrectedEmissionValues.Count)
            {
                // A row is matched on both tick and well text, so the pH pass for a tick finds the
                // row the O2 pass made for the same well.
                var queryData = list.FirstOrDefault(t => t.Tick == tick && t.WellText == GetWellText(index));
                if (queryData == null)
                {
                    // The shared fields come from whichever analyte creates the row, which in
                    // LoadData is O2. The time stamp is cut to whole seconds, so 125.8 s becomes
                    // 125 s.
                    queryData = new RawDataHeader
                    {
                        Tick = tick,
                        AnalyteName = analyteDataSet.AnalyteName,
                        TimeStamp = System.TimeSpan.FromSeconds((int)analyteDataSet.TimeStamp.TotalSeconds),
                        CalibratedWellCount = analyteDataSet.CalibratedWellCount,
                        WellTemperature = analyteDataSet.WellTemperature,
                        EnvironmentalTemperature = plateTickDataSet.EnvironmentalTemperature,
                        Well = index,
                        WellText = GetWellText(index)
                    };

                    list.Add(queryData);
                }

                // o2 picks the column set only; the values are read the same way for either
                // analyte.
                if (o2)
                {
                    queryData.O2IsValid = analyteDataSet.IsValid;
                    queryData.O2LedOnEmissionValues = analyteDataSet.LedOnEmissionValues[index];
                    queryData.O2LedOffEmissionValues = analyteDataSet.LedOffEmissionValues[index];
                    queryData.O2LedOnReferenceValues = analyteDataSet.LedOnReferenceValues[index];
                    queryData.O2LedOffReferenceValues = analyteDataSet.LedOffReferenceValues[index];
                    queryData.O2LedUseValues = analyteDataSet.LedUseValues[index];
                    queryData.O2CorrectedEmissionValues = analyteDataSet.CorrectedEmissionValues[index];
                }
                else
                {
                    queryData.PhIsValid = analyteDataSet.IsValid;
                    queryData.PhLedOnEmissionValues = analyteDataSet.LedOnEmissionValues[index];
                    queryData.PhLedOffEmissionValues = analyteDataSet.LedOffEmissionValues[index];
                    queryData.PhLedOnReferenceValues = analyteDataSet.LedOnReferenceValues[index];
                    queryData.PhLedOffReferenceValues = analyteDataSet.LedOffReferenceValues[index];
                    queryData.PhLedUseValues = analyteDataSet.LedUseValues[index];
                    queryData.PhCorrectedEmissionValues = analyteDataSet.CorrectedEmissionValues[index];
                }

                index++;
            }
        }

        /// <summary>
        /// MaxRows is the total tick count, skipped ticks included. The load runs off the calling
        /// thread, so RawData may be partly filled until the change notification arrives.
        /// </summary>
        public override void Refresh()
        {
            CurrentRow = 0;
            MaxRows = AssayDataSet.PlateTickDataSets.Count;
            Task.Factory.StartNew(LoadData);
        }

        /// <summary>
        /// Explicit interface member that forwards to the inherited Icon.
        /// </summary>
        string IVisualizationData.Icon => Icon;
    }

    /// <summary>
    /// One table row: the shared tick, time and temperature fields, then a separate set of LED and
    /// corrected emission values for O2 and for pH.
    /// </summary>
    public class RawDataHeader
    {
        public int Tick { get; set; }
        public string AnalyteName { get; set; }
        public System.TimeSpan TimeStamp { get; set; }
        public int CalibratedWellCount { get; set; }
        public double WellTemperature { get; set; }
        public double EnvironmentalTemperature { get; set; }

        public int Well { get; set; }
        public string WellText { get; set; }

        public bool O2IsValid { get; set; }
        public int O2LedOnEmissionValues { get; set; }
        public int O2LedOffEmissionValues { get; set; }
        public int O2LedOnReferenceValues { get; set; }
        public int O2LedOffReferenceValues { get; set; }
        public double O2LedUseValues { get; set; }
        public double O2CorrectedEmissionValues { get; set; }

        public bool PhIsValid { get; set; }
        public int PhLedOnEmissionValues { get; set; }
        public int PhLedOffEmissionValues { get; set; }
        public int PhLedOnReferenceValues { get; set; }
        public int PhLedOffReferenceValues { get; set; }
        public double PhLedUseValues { get; set; }
        public double PhCorrectedEmissionValues { get; set; }
    }
}
