namespace ControllerBase
{
    /// <summary>
    /// The analytes the controller calibrates, named as the calibration data and protocol name them.
    /// </summary>
    public enum ANALYTES
    {
        O2,
        pH
    }
}
