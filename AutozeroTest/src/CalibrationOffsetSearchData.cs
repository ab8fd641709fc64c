/*
 * Holds a channel number and two lists of long values, offsets and emissions, which the
 * constructor creates empty.
 */
using System.Collections.Generic;

public class CalibrationOffsetSearchData
{
    public int Channel;
    public List<long> Offsets;
    public List<long> Emissions;
    public CalibrationOffsetSearchData(int id)
    {
        Channel = id;
        Offsets = new List<long>();
        Emissions = new List<long>();
    }
}
