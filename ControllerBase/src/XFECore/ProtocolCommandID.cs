/*
 * Enumerates protocol command identifiers with explicit values from 0 to 23, so each number stays
 * fixed even if members are reordered.
 */
namespace XFECore
{
    public enum ProtocolCommandID
    {
        /// <summary>
        /// A default ProtocolCommandID is PC_Start, not PC_None, because PC_Start holds the value
        /// zero.
        /// </summary>
        PC_Start = 0,
        PC_Measure = 1,
        PC_Mix = 2,
        PC_LoopStart = 3,
        PC_LoopEnd = 4,
        PC_Wash = 5,
        PC_Inject = 6,
        PC_HomeProbe = 7,
        PC_TimeDelay = 8,
        PC_LoadPlate = 9,
        PC_Calibrate = 10,
        PC_LoadProbes = 11,
        PC_StripProbes = 12,
        PC_None = 13,
        PC_TimeDelayLoadCalibrant = 14,
        PC_TimeDelayLowerProbes = 15,
        PC_MixCalibrant = 16,
        PC_WaitCalibration = 17,
        PC_WaitCalCheck = 18,
        PC_WashCalibration = 19,
        PC_TimeDelayAfterCalibMix = 20,
        PC_MediaChange = 21,
        PC_Equilibrate = 22,
        PC_Interrupt = 23,
    };

}
