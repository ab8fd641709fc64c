/*
 * Sources for NBQC values, numbered 0 to 7: averages, CVs, pH gain and calculated pH gain.
 */
namespace MIRONO.Infrastructure.Model
{
    public enum NBQCSourceType
    {
        AverageRate = 0,
        CV = 1,
        pHGain = 2,
        pHGainCV = 3,
        OCRAverage = 4,
        OCRCV = 5,
        PHGainCalculatedAverage = 6,
        PHGainCalculatedCV = 7
    }
}
