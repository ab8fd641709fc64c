/*
 * Keeps the search records for one LED in six separate lists, each created empty for its own
 * instance.
 */
using System.Collections.Generic;

public class CalibrationLEDSearchData
{
    public int LED;
    public List<long> Powers;
    public List<long> Emissions;
    public List<long> References;
    public List<int> Positions;
    public List<int> Types;
    public List<string> Messages;

    /// <summary>
    /// Copies id into LED and gives every list a fresh instance, so callers can append at once.
    /// </summary>
    public CalibrationLEDSearchData(int id)
    {
        LED = id;
        Powers = new List<long>();
        Emissions = new List<long>();
        References = new List<long>();
        Positions = new List<int>();
        Types = new List<int>();
        Messages = new List<string>();
    }
}
