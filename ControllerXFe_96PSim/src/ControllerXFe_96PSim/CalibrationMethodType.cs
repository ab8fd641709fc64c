namespace ControllerXFe_96PSim
{
    /// <summary>
    /// The calibration method recorded in an assay: the controller base records 1 for the original
    /// method and 2 for the new one; the XFe96P board's own calibration comes after them.
    /// </summary>
    public enum CalibrationMethodType
    {
        XFe96PCal = 3
    }
}
