/*
 * Holds five integer timing and cycle settings for the steps run before calibration; the
 * constructor fills them in and public setters can change them.
 */
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Helpers;

namespace XFECore
{
    public class CXFECalibrationPreSteps : IXFECalibrationPreSteps
    {
        /// <summary>
        /// WaitAfterLoadingTempAdjustment comes last in the parameter list although its property
        /// sits beside WaitAfterLoading, so positional callers must follow this order.
        /// </summary>
        public CXFECalibrationPreSteps(int WaitAfterLoading, int NumMixWaitCycles, int MixTime, int WaitTime, int WaitAfterLoadingTempAdjustment)
        {
            this.WaitAfterLoading = WaitAfterLoading;
            this.NumMixWaitCycles = NumMixWaitCycles;
            this.MixTime = MixTime;
            this.WaitTime = WaitTime;
            this.WaitAfterLoadingTempAdjustment = WaitAfterLoadingTempAdjustment;
        }
        public int WaitAfterLoading { get; set; }
        public int WaitAfterLoadingTempAdjustment { get; set; }
        public int NumMixWaitCycles { get; set; }
        public int MixTime { get; set; }
        public int WaitTime { get; set; }
    }
}
