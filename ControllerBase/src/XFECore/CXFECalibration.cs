/*
 * Holds one cartridge's calibration as per-analyte data in a case-insensitive dictionary,
 * alongside cartridge and instrument fields. The constructor fixes the analyte set and the well
 * and channel counts. SetCalibrationData adds or replaces one analyte's data, Reset rebuilds every
 * analyte's data empty with the stored counts, and ResetFlags clears completion flags for all
 * analytes or chosen ones. DataExist and GetCalibrationDone return false for a null or unknown
 * name, but GetCalibrationData throws.
 */
using System;
using System.Collections.Generic;
using MIRONO.Client.Domain;

namespace XFECore
{
    /// <summary>
    /// Calibration of one cartridge: one CXFECalibrationData per analyte, looked up by analyte
    /// name (case-insensitive).
    /// </summary>
    public class CXFECalibration : IXFE_Calibration
    {
        private readonly Dictionary<string, IXFECalibrationData> _data =
            new Dictionary<string, IXFECalibrationData>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Kept so Reset can rebuild each analyte's data at the sizes given to the constructor.
        /// </summary>
        private readonly int _NumWells;
        private readonly int _NumChannels;

        public CXFECalibration(IEnumerable<string> Analytes, int NumWells, int NumChannels)
        {
            _NumWells = NumWells;
            _NumChannels = NumChannels;
            if (Analytes != null)
            {
                foreach (string analyte in Analytes)
                {
                    // Names that differ only in case, such as "PH" after "pH", share one entry,
                    // and the later one wins.
                    _data[analyte] = new CXFECalibrationData(analyte, NumWells, NumChannels);
                }
            }
        }

        public DateTime CalibrationDate { get; set; }
        public string CartridgeBarcode { get; set; }
        public string CartridgeType { get; set; }
        public string CartridgeSerial { get; set; }
        public string CartridgeLot { get; set; }
        public string InstrumentSerial { get; set; }
        public double Temperature { get; set; }

        public void SetCalibrationData(CXFECalibrationData CalibrationData)
        {
            // Stores a new object built from the argument under its analyte name; an analyte not
            // given to the constructor is added.
            _data[CalibrationData.AnalyteName] = new CXFECalibrationData(CalibrationData);
        }

        /// <summary>
        /// Drops every result: each analyte gets fresh data and the cartridge fields are cleared.
        /// </summary>
        public void Reset()
        {
            // The keys are copied first so the loop does not enumerate the dictionary it writes
            // to; InstrumentSerial is left unchanged.
            foreach (string analyte in new List<string>(_data.Keys))
            {
                _data[analyte] = new CXFECalibrationData(analyte, _NumWells, _NumChannels);
            }
            CalibrationDate = default(DateTime);
            CartridgeBarcode = string.Empty;
            CartridgeType = string.Empty;
            CartridgeSerial = string.Empty;
            CartridgeLot = string.Empty;
            Temperature = 0;
        }

        public void ResetFlags(IList<string> Boards = null, bool AutoZero = true, bool LED = true, bool Quality = false)
        {
            foreach (KeyValuePair<string, IXFECalibrationData> pair in _data)
            {
                // A null Boards selects every analyte; with Boards {"PH"} and the defaults, only
                // pH's dark and LED flags are cleared.
                if (Boards != null && !Contains(Boards, pair.Key))
                {
                    continue;
                }
                if (AutoZero)
                {
                    pair.Value.DarkCalibrationDone = false;
                }
                if (LED)
                {
                    pair.Value.LEDCalibrationDone = false;
                }
                if (Quality)
                {
                    // The entries are overwritten inside the list the data already holds; no new
                    // list is made.
                    List<CalibrationQuality> quality = pair.Value.LEDCalibrationQuality;
                    for (int i = 0; i < quality.Count; i++)
                    {
                        quality[i] = CalibrationQuality.Unknown;
                    }
                }
            }
        }

        public bool DataExist(string AnalyteName)
        {
            // The null check is needed because the dictionary throws on a null key.
            return AnalyteName != null && _data.ContainsKey(AnalyteName);
        }

        public IXFECalibrationData GetCalibrationData(string AnalyteName)
        {
            // Throws for an unknown or null name, so callers should check DataExist first.
            return _data[AnalyteName];
        }

        /// <summary>
        /// An analyte is calibrated once both its dark (offset) and LED stages are done.
        /// </summary>
        public bool GetCalibrationDone(string AnalyteName)
        {
            IXFECalibrationData data;
            return AnalyteName != null && _data.TryGetValue(AnalyteName, out data)
                && data.DarkCalibrationDone && data.LEDCalibrationDone;
        }

        private static bool Contains(IList<string> names, string name)
        {
            foreach (string n in names)
            {
                if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
