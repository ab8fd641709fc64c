namespace Controller.XFe_8Sim
{
    /// <summary>
    /// Info codes of the firmware load events the simulator publishes, the same numbers the
    /// controller base uses: 1 for a cancelled load, 4 for a file that is not newer.
    /// </summary>
    public enum EventErrors
    {
        LoadingCancelled = 1,
        FirmwareNotNewer = 4
    }

    /// <summary>
    /// How the next LED value of a well was found during the first LED calibration; -1 marks a well
    /// with no value yet. The numbers are the ones the XFe8 controller records at the same steps.
    /// </summary>
    public enum CxfeFirstCalibrationReturnValues
    {
        EquationSlopeNotComputed = -2,
        LedEquationCalculatedAndValidBecauseLastLosValueEqualsLastLosValue = -3
    }
}
