/*
 * Names the steps and requests of the automated assay workflow, from loading a cartridge with a
 * calibrant or supporting plate, through calibration, cell plate loading, cartridge stripping and
 * removal, to good or bad completion and closing. It also names instrument events such as tray,
 * oven, sample, cartridge and abort handling.
 */
namespace MIRONO.Infrastructure.Events.AutomationService
{
    public enum AutomationTransition
    {
        /// <summary>
        /// The first 28 members take the implicit values 0 to 27 in declaration order, so their
        /// position sets their number.
        /// </summary>
        RequestStatusChangedToBusy,
        LoadCartridgeAndCalibrantPlate,
        Waiting,
        LoadCartridgeAndSupportingPlate,
        LoadCartridgeComplete,
        Calibrating,
        CalibrationComplete,
        WarningCartridgeIsExpired,
        RequestDisplayCalibrationErrors,
        ReadyToLoadCellPlateAcknowledgement,
        LoadCellPlate,
        LoadCellPlateComplete,
        RequestSendGoodAssayNotification,
        RequestSendBadAssayNotification,
        ReadyToStripCartridgeAcknowledgement,   //One cartridge per PlateRead (or per day when AssayDataExport is Daily)
        ReadyToStripCartridgeAndUtilityPlateAcknowledgement,    //Two cartridges in XFe96
        ReadyToStripCartridgeAndActivityPlateAcknowledgement,
        RemoveUsedPlateAndCartridge,        //One cartridge per PlateRead (or per day when AssayDataExport is Daily)
        RemoveUtilityPlateAndCartridge,     //Two cartridges in XFe96
        RemoveUsedActivityPlateAndCartridge,
        UnloadCartridgeComplete,
        RequestStatusChangedToReady,
        RequestGoodAssayCompletion,
        RequestBadAssayCompletion, // will write an XFe96.....fail_ folder that contains the error log.
        RequestCloseCompletedAssay,
        WarningPlateIsExpired,
        RequestDisplayCalibrationMissing,
        RequestDisplayExceptionMessage,
        /// <summary>
        /// AbortAssay = 28 follows directly after RequestDisplayExceptionMessage, which is
        /// implicitly 27. This keeps all 73 values from 0 to 72 distinct. Adding or moving a member
        /// above this line shifts the implicit values and makes one of them equal an explicit value
        /// below.
        /// </summary>
        AbortAssay = 28,
        AcknowledgeDisabled = 29,
        AssayAborted = 30,
        AssayComplete = 31,
        AssayCompleted = 32,
        AssayCompletedWithErrors = 33,
        AssayDone = 34,
        AssayLoaded = 35,
        AssayStop = 36,
        CalibrationDone = 37,
        CalibrationLoaded = 38,
        CancelAssay = 39,
        CartridgeReadyRemove = 40,
        CartridgeRemoved = 41,
        CartridgeUnloaded = 42,
        CellPlateToInstrument = 43,
        CloseCompletedAssay = 44,
        Cooled = 45,
        DelayTimerElapsed = 46,
        EmergencyStop = 47,
        HostListed = 48,
        InjectSample = 49,
        LatentImageProcessing = 50,
        MoveCartridgeToInstrument = 51,
        MovingPlateToFinalPosition = 52,
        OvenTempDisabled = 53,
        OvenTempReached = 54,
        PrepareInjector = 55,
        PrepareSample = 56,
        QuerySample = 57,
        ReadCartridge = 58,
        ResumeAssay = 59,
        SampleListed = 60,
        SecondaryScan = 61,
        SelectSample = 62,
        Start = 63,
        StartAnalysis = 64,
        StartAssays = 65,
        StartOvenProgram = 66,
        StoreCartridge = 67,
        SystemStatus = 68,
        TrayClosed = 69,
        TrayOpened = 70,
        WaitForSecondaryScan = 71,
        WaitingToReadCartridge = 72
    }
}
