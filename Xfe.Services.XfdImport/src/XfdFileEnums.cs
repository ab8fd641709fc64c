namespace Xfe.Services.XfdImport
{
    /// <summary>
    /// The software mode an XFD file was written in. The values are those the 24-well reader
    /// compares as numbers: 1, 2 and 4 keep oxygen only, 5 is the full cycle.
    /// </summary>
    public enum XFDSoftwareMode
    {
        smNormalMode = 1,
        smDemoMode = 2,
        smEdaMode = 4,
        smINCELLMode = 5
    }

    /// <summary>
    /// The kind of data a tick or file holds: 0 and 1 hold pH and O2, 2 and 3 O2 (see XFDDataTick).
    /// </summary>
    public enum XFDDataSet
    {
        dsFullCycle = 0,
        dsBoth = 1,
        dsOxygenOnly = 2,
        dsFullCycleOxygen = 3
    }

    /// <summary>
    /// The plate an XFD configuration is meant for; 0, the value of files that store none, is the
    /// 96-well plate.
    /// </summary>
    public enum XFDPlateType
    {
        ptPlate24 = 1
    }

    /// <summary>
    /// The profile an XFD file displays; 0, the value of files that store none, is OCR/ECAR.
    /// </summary>
    public enum XFDProfileType
    {
        ptOCR_ECAR = 0
    }
}
