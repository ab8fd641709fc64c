/*
 * Mutable holder for calibration settings, each a private field behind a plain get/set property.
 * Nothing is checked or derived: every value starts at zero and any value is accepted. Range
 * rules, such as AutoZeroMin not exceeding AutoZeroMax, must therefore be kept by whoever fills or
 * reads the object.
 */
namespace MIRONO.Client.Domain.VirtualEEPROM
{
    public class VirtualEEPROMCalibrationData
    {

        private int _darkTarget;
        private int _maximumLED;
        /// <summary>
        /// Tolerance and the validity percentage are doubles; the other settings are whole numbers.
        /// </summary>
        private double _calibrationTolerance;
        private double _finalValidityPrct;
        private int _numCalibrationPoint;
        /// <summary>
        /// The three auto-zero values are long, unlike the int settings around them, so values
        /// beyond int range fit here.
        /// </summary>
        private long _autoZeroDefault;
        private long _autoZeroMin;
        private long _autoZeroMax;
        private int _preCalibCycleCount;
        private int _preCalibMixTime;
        private int _preCalibWaitTime;
        private int _preCalibWaitAfterTempAdjust;
        private int _waitAfterLoadDuration;

        public int DarkTarget
        {
            get { return _darkTarget;}
            set { _darkTarget = value;}
        }
        public int MaximumLED
        {
            get { return _maximumLED; }
            set { _maximumLED = value; }
        }
        public double CalibrationTolerance
        {
            get { return _calibrationTolerance; }
            set { _calibrationTolerance = value; }
        }
        public double FinalValidityPrct
        {
            get { return _finalValidityPrct; }
            set { _finalValidityPrct = value;}
        }
        public int NumCalibrationPoint
        {
            get { return _numCalibrationPoint; }
            set { _numCalibrationPoint = value;}
        }
        public long AutoZeroDefault
        {
            get { return _autoZeroDefault; }
            set { _autoZeroDefault = value; }
        }

        public long AutoZeroMin
        {
            get { return _autoZeroMin; }
            set { _autoZeroMin = value; }
        }
        public long AutoZeroMax
        {
            get { return _autoZeroMax; }
            set { _autoZeroMax = value; }
        }
        public int PreCalibCycleCount
        {
            get { return _preCalibCycleCount; }
            set { _preCalibCycleCount = value; }
        }
        public int PreCalibMixTime
        {
            get { return _preCalibMixTime; }
            set { _preCalibMixTime = value; }
        }
        /// <summary>
        /// This property is spelled PreCalibWaittime, with a lower-case t, while its field is
        /// _preCalibWaitTime. Code that refers to it by name must use the property's spelling.
        /// </summary>
        public int PreCalibWaittime
        {
            get { return _preCalibWaitTime; }
            set { _preCalibWaitTime = value; }
        }
        public int PreCalibWaitAfterTempAdjust
        {
            get { return _preCalibWaitAfterTempAdjust; }
            set { _preCalibWaitAfterTempAdjust = value; }
        }
        public int WaitAfterLoadDuration
        {
            get { return _waitAfterLoadDuration; }
            set { _waitAfterLoadDuration = value; }
        }
    }
}
