/*
 * Names the hypoxia analyzer's own settings; each name's ToString() is its configuration key.
 */
namespace Xfe.Instruments.Xfe96h
{
    public enum Xfe96hSettings
    {
        MinimumSupportedOxygen96h
        ,DefaultO2Percent96h
        ,HypoxiaLoopCount96h
        ,HypoxiaMixTime96h
        ,HypoxiaWaitTime96h
        ,HypoxiaMeasureTime96h
    }
}
