/*
 * Declares a read-only view of one QC plate test. It holds identifying data such as barcode,
 * serial, lot, operator and date, along with measured values, ranges and pass flags. Most queries
 * take a string Key, and per-well queries also take an int well index, so one result covers
 * several keyed measurements. The pH gain values are the only settable members, and each is paired
 * with a read-only success flag.
 */
using System;
using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface INBDataQCTestResult
    {
        string QCPlateBarcode { get; }

        string InstrumentSerial { get; }

        string KitLotNumber { get; }

        string Operator { get; }

        DateTime TestDate { get; }

        string ResultFileName { get; }

        List<int> BackgroundWells { get; }

        double TargetActivity(string Key);

        double RateRange(string Key);

        double RateRangeMin(string Key);

        double RateRangeMax(string Key);

        double WellRateRangeMin(string Key);

        double WellRateRangeMax(string Key);

        double CVRange(string key);

        double LevelRange(string Key);

        double LevelRangePos(string Key);

        double LevelRangeNeg(string Key);

        double PlateRate(string Key);

        double PlateCV(string Key);

        /// <summary>
        /// WellRate and WellLevel take the key plus a well index, and the matching success checks
        /// use the same pair.
        /// </summary>
        double WellRate(string Key, int Well);

        double WellLevel(string Key, int Well);

        bool TestSuccess { get; }

        bool PlateRateSuccess(string Key);

        bool PlateCVSuccess(string Key);

        bool PlateWellRateSuccess(string Key);

        bool PlateWellLevelSuccess(string Key);

        bool WellRateSuccess(string Key, int Well);

        bool WellLevelSuccess(string Key, int well);

        int NumBadWellsRate(string Key);

        int NumBadWellsLevel(string Key);

        /// <summary>
        /// Unlike the other bad-well counts, this one takes no key.
        /// </summary>
        int NumCombinedBadWellsLevel();

        bool WellCalibrationQuality(string Key, int well);

        double pHGainMinimum { get; set; }

        double pHGain { get; set; }

        bool pHGainSuccess { get;}

        double pHGainCVRange { get; set; }

        double pHGainCV { get; set; }

        bool pHGainCVSuccess { get; }

        double pHGainTarget { get; set; }

    }
}
