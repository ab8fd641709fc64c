/*
 * Keeps reference search records for one LED as gain, reference and success lists.
 */
using System.Collections.Generic;

public class CalibrationReferenceSearchData
{
    public int LED;
    public List<long> Gain;
    public List<long> References;
    public List<bool> Success;

    /// <summary>
    /// LED takes id, and each list begins empty.
    /// </summary>
    public CalibrationReferenceSearchData(int id)
    {
        LED = id;
        Gain = new List<long>();
        References = new List<long>();
        Success = new List<bool>();
    }
}
