namespace MIRONO.Infrastructure.Events.AutomationService
{
    /// <summary>
    /// Steps reported to automation during a run. Values follow declaration order, so append new
    /// transitions at the end.
    /// </summary>
    public enum AutomationTransition
    {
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
        /// <summary>
        /// Used when a second cartridge is involved, which the XFe96 flow requires.
        /// </summary>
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
        RequestDisplayExceptionMessage
    }
}
