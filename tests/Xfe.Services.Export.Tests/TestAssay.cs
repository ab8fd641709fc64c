// Test data: an eight-well assay with raw O2/pH ticks made so that its ECAR and pH are known by hand (the export
// tests' assay; the program tests export it too).
using System;
using System.Collections.Generic;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Groups;

namespace Xfe.Services.Export.Tests
{
    /// <summary>
    /// An XF 8-well plate (8 rows, 1 column): well A background, B-D "Control", E-H "Treated"; two rates of five ticks,
    /// one tick a minute. pH falls by MilliPhSlope[w] milli-pH a minute in rate 1 and twice that in rate 2, so ECAR is
    /// MilliPhSlope[w] * rate; O2 falls the same way at O2Slope[w] mmHg a minute.
    /// </summary>
    internal static class TestAssay
    {
        public const int Wells = 8;
        public const double PhCalibrationEmission = 20000;
        public const double PhGain = 100;     // counts per milli-pH
        public static readonly double[] MilliPhSlope = { 2, 10, 20, 30, 5, 15, 25, 35 };
        public static readonly double[] O2Slope = { 1, 3, 4, 5, 6, 7, 8, 9 };

        // OCR in pmol/min for a fall of 1 mmHg a minute in 2.0 of plate volume at 37 degrees and 760 mmHg:
        // 2.0 * 1e6 * 55.5556 / (51771.057551 * 760), the O2 calculator's FinalO2RateCalculation.
        public const double OcrPerMmHgPerMinute = 2.8239490813;

        public static double MilliPhDrop(int well, int tick) => MilliPhSlope[well] * (tick / 5 + 1) * (tick % 5);

        public static XfeAssay Make(int rows = Wells)
        {
            var assay = new XfeAssay { Name = "Export <test>", ProjectName = "Flux", Plate = new Plate("XF8", rows, 1), DefaultCalibrationPH = 7.4 };
            assay.LastRunOn = new DateTime(2021, 3, 5, 10, 30, 0);
            var groups = new[]
            {
                new WellGroup { GroupName = "Background", Ordinal = 1, IsBackground = true },
                new WellGroup { GroupName = "Control", Ordinal = 2 },
                new WellGroup { GroupName = "Treated", Ordinal = 3 },
            };
            assay.Groups.AddRange(groups);
            for (int w = 0; w < rows; w++)
            {
                assay.Plate.Wells[w].ParentGroup = groups[w == 0 ? 0 : w < 4 ? 1 : 2];
            }

            AssayDataSet data = assay.AssayDataSet;
            data.AnalyteCalibrationsByAnalyteName.Add("O2", Calibration("O2", 10000, 0, rows));
            data.AnalyteCalibrationsByAnalyteName.Add("pH", Calibration("pH", PhCalibrationEmission, PhGain, rows));
            data.O2DataModifiers.O2CalculationMethod = O2CalculationMethod.O2KsvO2;
            data.O2DataModifiers.Ksv = 0.02;
            data.O2DataModifiers.PlateVolume = 2.0;
            data.O2DataModifiers.RateModifier = new RateDataModifier { Technique = RateTechnique.TwoPoint, Average = 1 };
            data.pHDataModifiers.RateModifier = new RateDataModifier { Technique = RateTechnique.TwoPoint, Average = 1 };
            data.RateSpans.Add(new RateSpan(0, 4, false));
            data.RateSpans.Add(new RateSpan(5, 9, false));

            // pH = 7.4 - (calibration emission - F) / gain / 1000; O2 by Stern-Volmer from an emission at 150 mmHg less the
            // drop, with the ambient pO2 of 151.69002413 mmHg at 37 degrees and 760 mmHg.
            double f0 = 10000 * (1 + 0.02 * 151.69002413);
            for (int tick = 0; tick < 10; tick++)
            {
                int t = tick;
                var plateTick = new PlateTickDataSet { TimeStamp = TimeSpan.FromMinutes(tick), TrayTemperature = 37, EnvironmentalTemperature = 25 };
                plateTick.AnalyteDataSetsByAnalyteName.Add("O2", Reading("O2", tick, rows, w => f0 / (1 + 0.02 * (150 - O2Slope[w] * (t / 5 + 1) * (t % 5)))));
                plateTick.AnalyteDataSetsByAnalyteName.Add("pH", Reading("pH", tick, rows, w => PhCalibrationEmission - PhGain * MilliPhDrop(w, t)));
                data.PlateTickDataSets.Add(plateTick);
            }
            return assay;
        }

        private static AnalyteCalibration Calibration(string analyte, double emission, double gain, int rows)
        {
            var calibration = new AnalyteCalibration { AnalyteName = analyte, TargetEmissionValue = emission, GainEquation = new GainEquation { C4 = gain } };
            for (int r = 0; r < rows; r++)
            {
                calibration.LedStatusValues.Add(new List<CalibrationQuality> { CalibrationQuality.Good });
                calibration.CalibrationEmissionValues.Add(new List<double> { emission });
                calibration.LedValues.Add(new List<int> { 100 + r });
                calibration.GainValues.Add(new List<int> { 7 });
                calibration.IntialReferenceDeltaValues.Add(new List<int> { 3 });
            }
            return calibration;
        }

        private static AnalyteDataSet Reading(string analyte, int tick, int rows, Func<int, double> emission)
        {
            List<int> counts = Enumerable.Repeat(1000, rows).ToList();
            return new AnalyteDataSet(analyte, TimeSpan.FromMinutes(tick), Enumerable.Repeat(TimeSpan.FromMinutes(tick), rows).ToList(), rows, 37, true,
                counts, counts, counts, counts, Enumerable.Repeat(1.0, rows).ToList(), Enumerable.Range(0, rows).Select(emission).ToList());
        }
    }
}
