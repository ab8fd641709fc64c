/*
 * Holds the timing settings for the preparation an instrument runs before calibration: a wait
 * after loading, a number of mix-and-wait cycles with their mix and wait lengths, and a wait for
 * temperature adjustment after loading. The values are plain settable integers. Nothing here runs
 * the steps or checks ranges, so zero or negative values pass through unchanged.
 */
using MIRONO.Infrastructure.Instrument.Controller;

namespace XFECore
{
    // Calibration Preparatory steps on instrument.
    // These are processes that the instrument will go through on calibration
    // preperation to warm up the values and make sure everything is stable.

    public class CXFECalibrationPreSteps: MIRONO.Infrastructure.Instrument.Controller.IXFECalibrationPreSteps
    {
        int _WaitAfterLoading;
        int _NumMixWaitCycles;
        int _MixTime;
        int _WaitTime;
        int _WaitAfterLoadingTempAdjustment;

        //Constructor
        public CXFECalibrationPreSteps()
        {
            // Defaults when nothing is supplied: one cycle with MixTime 60 and WaitTime 120,
            // WaitAfterLoading 600, and the temperature-adjustment wait written as 30 * 60, which
            // evaluates to 1800.
            _WaitAfterLoading = 600;
            _NumMixWaitCycles = 1;
            _MixTime = 60;
            _WaitTime = 120;
            _WaitAfterLoadingTempAdjustment = 30 * 60;
        }
        public CXFECalibrationPreSteps(int WaitAfterLoading, int NumMixWaitCycles, int MixTime, int WaitTime, int WaitAfterLoadingTempAdjustment )
        {
            _WaitAfterLoading = WaitAfterLoading;
            _NumMixWaitCycles = NumMixWaitCycles;
            _MixTime = MixTime;
            _WaitTime = WaitTime;
            _WaitAfterLoadingTempAdjustment = WaitAfterLoadingTempAdjustment;
        }
        public CXFECalibrationPreSteps(IXFECalibrationPreSteps CalibrationPreSteps)
        {
            // Given null, the copy constructor returns early and every field keeps the C# default
            // of 0, not the values the parameterless constructor sets.
            if(CalibrationPreSteps == null)
            {
                return;
            }
            _WaitAfterLoading = CalibrationPreSteps.WaitAfterLoading;
            _NumMixWaitCycles = CalibrationPreSteps.NumMixWaitCycles;
            _MixTime = CalibrationPreSteps.MixTime;
            _WaitTime = CalibrationPreSteps.WaitTime;
            _WaitAfterLoadingTempAdjustment = CalibrationPreSteps.WaitAfterLoadingTempAdjustment;
        }

        //Accessors
        public int WaitAfterLoading
        {
            get { return _WaitAfterLoading; }
            set { _WaitAfterLoading = value; }
        }
        public int NumMixWaitCycles
        {
            get { return _NumMixWaitCycles; }
            set { _NumMixWaitCycles = value; }
        }
        public int MixTime
        {
            get { return _MixTime; }
            set { _MixTime = value; }
        }
        public int WaitTime
        {
            get { return _WaitTime; }
            set { _WaitTime = value; }
        }
        public int WaitAfterLoadingTempAdjustment
        {
            get { return _WaitAfterLoadingTempAdjustment; }
            set { _WaitAfterLoadingTempAdjustment = value; }
        }
    };
}
