/*
 * Lists XfpH configuration keys, whose ToString names are used as configuration-service setting
 * keys.
 */
namespace Xfe.Instruments.XFph
{
    public enum XfpHSettings
    {
        MinimumSupportedOxygenXfpH,
        DefaultO2PercentXfpH,
        HypoxiaLoopCountXfpH,
        HypoxiaMixTimeXfpH,
        HypoxiaWaitTimeXfpH,
        HypoxiaMeasureTimeXfpH
    }
}
