/*
 * Keeps the offset search records for one channel as offsets, emissions, messages and
 * CalibrationQuality values in separate lists.
 */
using MIRONO.Client.Domain;
using System.Collections.Generic;

public class CalibrationOffsetSearchData
{
    public int Channel;
    public List<long> Offsets;
    public List<long> Emissions;
    public List<string> Messages;
    public List<CalibrationQuality> Qualities;

    /// <summary>
    /// Sets Channel from id and starts all four lists empty.
    /// </summary>
    public CalibrationOffsetSearchData(int id)
    {
        Channel = id;
        Offsets = new List<long>();
        Emissions = new List<long>();
        Messages = new List<string>();
        Qualities = new List<CalibrationQuality>();
    }
}
