using System;
using System.Collections.Generic;
using DataQCTestBase;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;

namespace Diagnostics.Tests
{
    /// <summary>The measured data a data-QC test reads: ticks a minute apart from 10 min, rate spans, levels and rates.</summary>
    public static class QCData
    {
        /// <summary>Adds the ticks and one rate span for each run of ticksPerRate ticks.</summary>
        public static XfeAssay Ticks(XfeAssay assay, int rates, int ticksPerRate)
        {
            for (int rate = 0; rate < rates; rate++)
                assay.AssayDataSet.RateSpans.Add(new RateSpan(rate * ticksPerRate, (rate + 1) * ticksPerRate - 1, false));
            for (int tick = 0; tick < rates * ticksPerRate; tick++)
                assay.AssayDataSet.PlateTickDataSets.Add(new PlateTickDataSet { TimeStamp = TimeSpan.FromMinutes(10 + tick) });
            return assay;
        }

        /// <summary>Each well's O2 level at each tick (pH 7.4), keyed by well index.</summary>
        public static DataQCCalculator Levels(XfeAssay assay, Dictionary<int, double[]> o2)
        {
            var calculator = new DataQCCalculator { Assay = assay };
            foreach (var well in o2)
                for (int tick = 0; tick < well.Value.Length; tick++)
                    calculator.Leveldata.Add(new LevelData { Well = well.Key, Tick = tick, O2 = well.Value[tick], Ph = 7.4, TimeStamp = TimeSpan.FromMinutes(10 + tick) });
            return calculator;
        }

        /// <summary>Each plate well's OCR and ECAR in each measurement period (from 1), in well order.</summary>
        public static void Rates(DataQCCalculator calculator, params double[][] ocrByPeriod)
        {
            for (int period = 0; period < ocrByPeriod.Length; period++)
                for (int well = 0; well < ocrByPeriod[period].Length; well++)
                    calculator.WellData.Add(new WellData { WellIndex = well, MeasurementPeriod = period + 1, OCR = ocrByPeriod[period][well], ECAR = ocrByPeriod[period][well] / 10 });
        }
    }
}
