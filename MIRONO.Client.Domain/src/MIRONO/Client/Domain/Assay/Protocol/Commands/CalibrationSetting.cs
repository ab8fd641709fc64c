/*
 * Names calibration settings; EmissionTarget is 0, the enum default, and NotDefined is 6.
 */
namespace MIRONO.Client.Domain.Assay.Protocol.Commands
{
    public enum CalibrationSetting
    {
        EmissionTarget,
        OffsetTarget,
        InitialWait,
        NumMixWaitCycle,
        WaitTime,
        MixTime,
        NotDefined
    }
}
