namespace MIRONO.Infrastructure.Events.AutomationService
{
    /// <summary>
    /// Ready is zero and therefore the default state; the Running entries order the steps of a run.
    /// </summary>
    public enum XFeState
    {
        Ready,
        Load,
        Running,
        RunningWaitingForReadyToLoadCartridgeAndCalibrantPlate,
        RunningWaitingForLoadCartridgeAndSupportingPlate,
        RunningLoadCartridgeAndCalibrantPlate,
        RunningCalibration,
        RunningCalibrationComplete,
        RunningWaitingForReadyToLoadCellPlate,
        RunningWaitingForLoadCellPlate,
        RunningLoadCellPlate,
        RunningComplete,
        RunningWaitingForReadyToStripCartridge,
        RunningWaitingForStripCartridge,
        RunningStripCartridge,
        ReadyRunComplete,
        AssayCancelled
    }
}
