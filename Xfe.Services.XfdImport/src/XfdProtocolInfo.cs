/*
 * Defines the protocol step codes and a step record that pairs a ProtocolCommandID with a time, a
 * speed and two extra long parameters.
 */
namespace Xfe.Services.XfdImport
{
    [System.Serializable]
    public enum ProtocolCommandID
    {
        /// <summary>
        /// A default ProtocolCommand has pcID 0, which is PC_Start, not PC_None (13).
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
        PC_Interrupt = 23
    }

    [System.Serializable]
    public struct ProtocolCommand
    {
        #region Fields

        public ProtocolCommandID pcID;
        public long pcTime;
        public long pcSpeed;
        /// <summary>
        /// pcExtra1 and pcExtra2 have no fixed meaning in this struct, and nothing here records
        /// which commands use them.
        /// </summary>
        public long pcExtra1;
        public long pcExtra2;

        #endregion
    }
}
