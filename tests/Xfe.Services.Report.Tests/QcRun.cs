// Test data for the report tests: one plate QC run made here, with its limits, plate values and per-well values set by the test.
using System;
using System.Collections.Generic;
using System.Linq;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.Services.Report.Tests
{
    /// <summary>A QC run over a plate of the given wells; every well passes until a test marks it otherwise.</summary>
    internal sealed class QcRun : INBDataQCTestResult
    {
        /// <summary>
        /// Sizes every per-well array to the given well count and starts them passing: with 3 wells
        /// the OCR rates are 200, 201 and 202, both levels are zero, and all five flag arrays hold
        /// true.
        /// </summary>
        public QcRun(int wells)
        {
            OcrRate = Enumerable.Range(0, wells).Select(i => 200.0 + i).ToArray();
            O2Level = new double[wells];
            PhLevel = new double[wells];
            O2Calibrated = Enumerable.Repeat(true, wells).ToArray();
            PhCalibrated = Enumerable.Repeat(true, wells).ToArray();
            O2LevelOk = Enumerable.Repeat(true, wells).ToArray();
            PhLevelOk = Enumerable.Repeat(true, wells).ToArray();
            OcrRateOk = Enumerable.Repeat(true, wells).ToArray();
        }

        /// <summary>
        /// Public fields so a test can set single wells before rendering; indexes are well numbers,
        /// so a well at or past the count given to the constructor throws.
        /// </summary>
        public double[] OcrRate, O2Level, PhLevel;
        public bool[] O2Calibrated, PhCalibrated, O2LevelOk, PhLevelOk, OcrRateOk;
        public bool PlateO2LevelOk = true, PlatePhLevelOk = true;

        public string QCPlateBarcode { get; set; } = "C1234506023V";
        public string InstrumentSerial { get; set; } = "45001234";
        public string KitLotNumber { get; set; } = "1023";
        public string Operator { get; set; } = "Tester";
        public DateTime TestDate { get; set; } = new DateTime(2024, 3, 1);
        public string ResultFileName { get; set; } = "QC run 7";
        public List<int> BackgroundWells { get; set; } = new List<int>();
        public bool TestSuccess { get; set; } = true;

        /// <summary>
        /// Limits are fixed and ignore the key; 160 and 240 sit 20 percent either side of the
        /// target 200.
        /// </summary>
        public double TargetActivity(string Key) => 200;
        public double RateRange(string Key) => 20;
        public double RateRangeMin(string Key) => 160;
        public double RateRangeMax(string Key) => 240;
        public double WellRateRangeMin(string Key) => 100;
        public double WellRateRangeMax(string Key) => 300;
        public double CVRange(string key) => 10;
        public double LevelRange(string Key) => 20;
        public double LevelRangePos(string Key) => 0.2;
        public double LevelRangeNeg(string Key) => 0.3;
        /// <summary>
        /// Plate results are constants, not computed from OcrRate, so changing well rates leaves
        /// them as they are.
        /// </summary>
        public double PlateRate(string Key) => 211.96;
        public double PlateCV(string Key) => 4.04;

        public double WellRate(string Key, int Well) => OcrRate[Well];
        /// <summary>
        /// Any key other than "O2", including null, reads the pH arrays; the same split holds for
        /// the other per-analyte members below.
        /// </summary>
        public double WellLevel(string Key, int Well) => Key == "O2" ? O2Level[Well] : PhLevel[Well];
        public bool PlateRateSuccess(string Key) => true;
        public bool PlateCVSuccess(string Key) => false;
        public bool PlateWellRateSuccess(string Key) => true;
        public bool PlateWellLevelSuccess(string Key) => Key == "O2" ? PlateO2LevelOk : PlatePhLevelOk;
        public bool WellRateSuccess(string Key, int Well) => OcrRateOk[Well];
        public bool WellLevelSuccess(string Key, int well) => Key == "O2" ? O2LevelOk[well] : PhLevelOk[well];
        public bool WellCalibrationQuality(string Key, int well) => Key == "O2" ? O2Calibrated[well] : PhCalibrated[well];
        /// <summary>
        /// Ignores the key: the count of false entries in OcrRateOk.
        /// </summary>
        public int NumBadWellsRate(string Key) => OcrRateOk.Count(ok => !ok);
        public int NumBadWellsLevel(string Key) => (Key == "O2" ? O2LevelOk : PhLevelOk).Count(ok => !ok);
        /// <summary>
        /// Counts wells failing either level: O2 failing well 1 and pH failing wells 1 and 2 gives
        /// 2.
        /// </summary>
        public int NumCombinedBadWellsLevel() => O2LevelOk.Zip(PhLevelOk, (o, p) => o && p).Count(ok => !ok);

        public double pHGainMinimum { get; set; } = 13;
        public double pHGain { get; set; } = 15.25;
        /// <summary>
        /// Strictly greater, so a gain equal to the minimum fails; the defaults give 15.25 &gt; 13,
        /// true.
        /// </summary>
        public bool pHGainSuccess => pHGain > pHGainMinimum;
        public double pHGainCVRange { get; set; } = 10;
        public double pHGainCV { get; set; } = 3.5;
        /// <summary>
        /// Inclusive, unlike the gain check: a CV equal to the range still passes.
        /// </summary>
        public bool pHGainCVSuccess => pHGainCV <= pHGainCVRange;
        public double pHGainTarget { get; set; } = 15;
    }
}
