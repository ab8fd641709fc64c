/*
 * Serializable value types that hold probe-reader calibration and rate-calculation settings: a
 * four-coefficient curve, calibration records in a 24 and a 96 form, rate settings and a barcode
 * sensor record. They have public fields only. The 96 record embeds four MasterCurve values
 * inline. Every series in both calibration records is a List, which is null in a default instance
 * and shared, not duplicated, when the struct is copied.
 */
namespace Xfe.Services.XfdImport
{
    [System.Serializable]
    public struct MasterCurve
    {
        #region Fields

        /// <summary>
        /// All four coefficients are zero in a default instance. Because MasterCurve is a struct,
        /// each embedded copy is independent of the others.
        /// </summary>
        public double mc_C1;
        public double mc_C2;
        public double mc_C3;
        public double mc_C4;

        #endregion
    }

    [System.Serializable]
    public struct CalibrationInfo24
    {
        #region Fields

        /// <summary>
        /// InitDone and CalibrationDone both start false. Nothing here links them to whether the
        /// lists are filled, so a reader cannot rely on the flags alone.
        /// </summary>
        public bool InitDone;
        /// <summary>
        /// Each List must be allocated before use. Assigning this struct to another variable copies
        /// only the list references, so edits through either copy show in both.
        /// </summary>
        public System.Collections.Generic.List<long> InitialReferenceDelta;
        public double CalibrationValue1;
        public double CalibrationValue2;
        public double MasterValue1;
        public double MasterValue2;
        public double CalibrationTemperature;
        public double S1TempCoefficient;
        public double S2TempCoefficient;
        public System.Collections.Generic.List<double> CALCON1;
        public System.Collections.Generic.List<double> CALCON2;
        public double CalibrationDate;
        public bool CalibrationDone;
        public System.Collections.Generic.List<double> FirstRatio;
        public System.Collections.Generic.List<double> SecondRatio;
        public System.Collections.Generic.List<long> CalibrationLedLevels;
        public System.Collections.Generic.List<long> CalibrationAutoZero;
        public double ChamberVolume;
        public System.Collections.Generic.List<double> FactoryGain;
        public long TargetDarkCurrent;
        public double TargetEmission;
        public long NumDataPoint;
        public long StabilizationTime;
        /// <summary>
        /// No list length is tied to another list or to a count field, and nothing keeps
        /// ValidCalibration aligned with the emission, offset or gain series.
        /// </summary>
        public System.Collections.Generic.List<bool> ValidCalibration;
        public string PlateName;
        public System.Collections.Generic.List<double> CalibEmissions2;
        public long CalibrationMethod;
        public System.Collections.Generic.List<double> CalibEmissions1;
        public System.Collections.Generic.List<long> Offset;
        public string CartridgeLot;

        #endregion
    }

    [System.Serializable]
    public struct CalibrationInfo96
    {
        #region Fields

        /// <summary>
        /// NumWells and NumChannels are stored values only. The struct does not keep the lengths of
        /// its List fields consistent with them.
        /// </summary>
        public long NumWells;
        public long NumChannels;
        public bool InitDone;
        public System.Collections.Generic.List<long> InitialReferenceDelta;
        public double CalibrationDate;
        public bool CalibrationDone;
        public System.Collections.Generic.List<long> CalibrationLedLevels;
        public System.Collections.Generic.List<long> CalibrationAutoZero;
        public long TargetDarkCurrent;
        public double TargetEmission;
        public double CalibrationValue;
        public System.Collections.Generic.List<bool> ValidCalibration;
        public string PlateName;
        public System.Collections.Generic.List<double> CalibEmissions;
        public System.Collections.Generic.List<double> CalibGains;
        public System.Collections.Generic.List<long> Offset;
        public string CartridgeLot;
        /// <summary>
        /// These four curves are stored inline and copied with the record, unlike the List fields,
        /// which stay shared between copies.
        /// </summary>
        public MasterCurve m_curve_Gain;
        public MasterCurve m_curve_DirectKsv;
        public MasterCurve m_leak_Correction;
        public MasterCurve m_curve_GainKsv;

        #endregion
    }

    [System.Serializable]
    public struct RateCalculationInfo
    {
        #region Fields

        public long RateAverage;
        public long RateOffset;
        public long RateTechnique;
        public float RateVolume;
        public double RateBufferCapacity;
        public double RateDelta;
        public double LowLevelThreshold;
        /// <summary>
        /// The threshold value and this flag are stored separately, so a threshold can be set while
        /// the flag is false.
        /// </summary>
        public bool ApplyLowLevelThreshold;

        #endregion
    }

    [System.Serializable]
    public struct BarcodeSensorInfo
    {
        #region Fields

        /// <summary>
        /// SensorType is a free string. This struct fixes no meaning for the numbered variables,
        /// the target or the other value.
        /// </summary>
        public string SensorType;
        public double SensorVariable0;
        public double SensorVariable1;
        public double SensorVariable2;
        public double SensorVariable3;
        public double SensorTarget;
        public double SensorOther;

        #endregion
    }
}
