namespace MIRONO.Infrastructure.Events
{
    public enum SelectAction { Add, Remove };
    public enum SaveAssayEventType { Save, SaveAs, SaveAsTemplate, Delete }
    public enum AnalysisTabButtonEventType { Save, SaveAs, Normalize, Modify, SendToSummary, Export, AddView, ViewNavigation, DataQC, ExportDataQC };
    public enum RibbonTabType { Analysis, Design, QCAssayDesign }

    /// <summary>
    /// Values are implicit. StartAssay is 0 and Error is 8, so the order of members fixes their
    /// numbers.
    /// </summary>
    public enum AssayStateChangeType { StartAssay, CancelAssay, RunAssay, CalibrationComplete, PauseAssay, RestartAssay, AnalysisAssay, RunCompleted, Error}

    /// <summary>
    /// The QC navigation members come after Close and take the values following it, not a separate
    /// range.
    /// </summary>
    public enum DesignTabButtonEventType { Save, SaveAs, GroupDefinitionNavigation, PlateMapNavigation, ProtocolNavigation, ReviewAndRunNavigation, Close, 
      //specific to QCAssayView
      QCAssayStep1Navigation, QCAssayStep2Navigation, QCAssayStep3Navigation };
    public enum NBQCChartChangeType { PanMode, ZoomMode, ResetZoom, ChangeRect, Zoom }

    public enum LoginEvent { LoggedOn, TimedOut, LoggedOff };

    /// <summary>
    /// None is 0, so an unset instruction reads as None. Members are numbered by position, and the
    /// calibration and kit steps follow TemperatureChange.
    /// </summary>
    public enum ProtocolSubInstruction { None, LoopStart, Inject, Mix, Wait, Measure, LoopEnd, Calibrate, Equilibrate, LoadProbes, LoadPlate, Pause, UnloadCartridge, Home, ManualBarcodeInput, Calculation, TemperatureAlarm, TemperatureChange,
        PreCalibrate, EndCalibrate, CoarseCalibrate, FineCalibrate, OffsetCalibrate, GainCalibrate, EndAssay, UnloadPlate, KitValidation,
        KitUsageIncrease,
    };

    public enum ScrollViewerEventType { ScrollToTop, ScrollToBottom };

    public enum ComplianceConnectionEventType { None, LoggedIn, LoggedOut, Timeout, Error, ConfigurationLoaded, };

    /// <summary>
    /// Connected is pinned at 0, and the others follow in declaration order.
    /// </summary>
    public enum BarcodeEventType
    {
        Connected = 0,
        Disconnected,
        BarcodeListChange,
        CartridgeBarcodeDecoded,
        PlateBarcodeDecoded,
        BarcodeTimeout,
        BarcodeImageCaptured,
        KitBarcodeDecoded,
        BarcodeNotDecoded
    }

    public enum BarcodeSourceType { Internal, External, None };

    /// <summary>
    /// In30Minutes is 0, so default(RebootRequestType) means In30Minutes, not Now.
    /// </summary>
    public enum RebootRequestType { In30Minutes, AfterAssay, Tomorrow, InOneWeek, Now }

    public enum DriveEventType { Added, Removed };

    public enum LoadFirmwareChangeType { Start, Loading, End, AskPowerCycle, Error, Warning, Abort, LoadCompleted };

    /// <summary>
    /// Success is 0, so an uninitialized LoadFirmwareErrorType reads as success.
    /// </summary>
    public enum LoadFirmwareErrorType { Success, Communication, Compatibility, Transmission, SameOrOlderRevision };

    public enum ControllerActionStatusType { ActionStart, ActionEnd, ActionProgress }

    /// <summary>
    /// None is 0, so a default value means no request. Every other member is numbered by position,
    /// so the group comments only mark intent. Inserting anywhere shifts every later value.
    /// </summary>
    public enum ClientAttentionRequest
    {
        //"Normal" status
        None = 0,

        //Actions that Need user's intervention
        LoadCartridgeAndCalibrantPlate,
        LoadCellPlate,
        LoadUtilityPlate,
        LoadUtilityPlateOnly,
        LoadCartridgeAndSupportingPlate,
        LoadCartridgeAndSupportingPlate2,
        LoadInjectionTestCartridge,
        LoadUnspottedCartridge,
        LoadCleaningPlate,
        LoadCartridgeAndCellPlate,

        /// <summary>
        /// The four LoadValidCartridgeBarcode variants differ only in the situation named in their
        /// comments. Each needs its own value.
        /// </summary>
        LoadValidCartridgeBarcode,      //this the whole loadValidCartridge WIZARD. Because we have plugged a barcode wand ...
        LoadValidCartridgeBarcode2,     //this the whole loadValidCartridge WIZARD. Because we have unplugged a barcode wand ...
        LoadValidCartridgeBarcode3,     //this the whole loadValidCartridge WIZARD (after a load failure). Because we have plugged a barcode wand ...
        LoadValidCartridgeBarcode4,     //this the whole loadValidCartridge WIZARD (after a load failure). Because we have unplugged a barcode wand ...

        LoadValidPlateBarcode,

        RemoveUsedPlateAndCartridge,
        RemoveUtilityPlateAndCartridge,
        RemoveUnspottedCartridge,
        RemoveCleaningPlate,
        RemoveTrayContent,
        RemoveCartridgeFromPlate,
        RemoveUsedActivityPlateAndCartridge,

        /// <summary>
        /// The acknowledgement members come after the removal requests in numbering. Moving a block
        /// changes all values after it.
        /// </summary>
        ReadyToLoadCellPlateAcknowledgement,
        ReadyToStripCartridgeAcknowledgement,
        ReadyToStripCartridgeAndUtilityPlateAcknowledgement,
        ReadyToStripCartridgeAndActivityPlateAcknowledgement,

        ConfirmLoadFirmware,
        ConfirmInterruptAssay,
        ConfirmUsePlateWithWrongOrientation,

        WarningUsingCartridgeForLastTime,
        WarningCartridgeIsExpired,              //the kit is Expired for instrument use

        AskToCyclePower,

        //actions that might need user's attention
        RequestCloseCover,
        RequestCloseDoor,
        RequestCloseCoverAndDoor,

        //actions taken behind the scene. These are requests, they are then refused according to current state etc.
        RequestResetDoorClosingTimer,
        RequestReOpenDoor,
        RequestDoWeCloseTempController,
        RequestWaitDoorClosing,
        RequestHomeTray,
        RequestUserInputPlateBarcode,
        RequestUserInputCartridgeBarcode,
        RequestLidOnPlate,
        RequestRemoveLid,
        RequestDisplayCalibrationErrors,
        RequestStatusChangedToBusy,
        RequestStatusChangedToReady,
        RequestGoodAssayCompletion,
        RequestOpenCompletedAssay,
        RequestCloseCompletedAssay,
        RequestBadAssayCompletion,
        RequestSendBadAssayNotification,
        RequestSendGoodAssayNotification,
        RequestBadDataInAssay,
        RequestImportImagesConfirmation,
        RequestPlateTypeOMessage,
        RequestDisplayExceptionMessage,
        RequestUserInputKitBarcode,
        RequestkVolumeChangeWarning,

        //end of a controller action
        EndRequestCloseDoor,
        EndRequestCloseCover,
        EndRequestCloseCoverAndDoor,
        EndRequestWaitDoorClosing,
        EndRequestHomeTray,
        EndRequestCalibrationView,

        //Notification
        NotifyUpdateFirmware,
        TemperatureOutOfRangeAlarm,

        //Errors
        ErrorMonitoringError,
        ErrorGrippersDidNotRelease,
        ErrorLoadCartridgeMovementError,
        ErrorLoadPlateMovementError,
        ErrorTrayMovementError,
        ErrorTrayMovementErrorDuringConnection,
        ErrorTrayDoorMovementError,
        ErrorTrayCoverMovementError,

        ErrorProbesMovementError,
        ErrorProbesMovementErrorUp,
        ErrorProbesMovementErrorDuringConnection,

        ErrorLidOnCartridgeMovementError,
        ErrorLidOnPlateMovementError,

        ErrorProbesInterlockMovementError,
        ErrorProbesInterlockMovementErrorDuringConnection,
        ErrorTrayInterlockMovementError,
        ErrorTrayInterlockMovementErrorDuringConnection,

        ErrorUnknownMovementError,

        ErrorCartridgeIsStillAttached,
        ErrorNoCommunication,
        ErrorGrippersAreNotOpening,
        ErrorGrippersAreNotGrabingTheCartridge,

        ErrorUnknownError,
        ErrorUnknownErrorDuringConnection,

        ErrorFirmwareNotCompatible,

        ErrorCartridgeNotCompatibleWithInstrument,
        ErrorCartridgeNotCompatibleWithAssay,

        ErrorNoBarcodeDecoder,
        ErrorNoCartridgeBarcode,
        ErrorMaximumUsageReached,

        ErrorCartridgeAlreadyLoaded,

        ErrorNoCartridgeDetected,
        ErrorCartridgeTypeNotFound,

        ErrorPlateNotCompatibleWithInstrument,
        ErrorNoPlateBarcode,
        ErrorWrongPlate,
        ErrorNotSamePlate,
        ErrorNotSameOrientation,
        ErrorPlateTypeNotFound,
        ErrorInvalidCleaningPlate,
        ErrorPlateNotCompatibleWithAssay,
        ErrorPlateNotValidForLoad,

        ErrorBarcodeConnectionLost,

        ErrorNeedToSetMotorType,

        ErrorInvalidEOFirmware,

        ErrorAbortWasAsked,

        //PlateCommand messages
        ConfirmContentDelivery,     //end this command (upon request/confirmation)
        ConfirmReboot,              //do reboot this box

        BeforeReadyToInterruptAssay,
        ReadyToInterruptAssay,
        ReadyToEndInterruptAssay,
        LoadCellPlateAfterInterrupt,
        InterruptAssayWillCancel,

        ControllerMustBeRebooted,
        ConfirmRebootNow,               // "run reboot now" confirmation dialog
        DisplayServiceRequired,
        DisplayServiceLog,

        WarningPlateIsExpired,

        RequestDisplayCalibrationMissing,
        DisplayErrorMessage,

        ConfirmCurrentTestAbort,
        ConfirmAllTestsAbort,

        RequestCalibrationCompletion,

        RequestGoodQCAssayCompletion,
        RequestQCAssayCompleted,
        LoadQCAssayPlate,
        ReadyToLoadQCAssayPlateAcknowledgement,
        LoadUtilityPlateForCartridgeEject,
        /// <summary>
        /// The five manual unload requests are distinct consecutive values, so their order matters
        /// to anything that stores or compares the number.
        /// </summary>
        RequestManualunload1,
        RequestManualunload2,
        RequestManualunload3,
        RequestManualunload4,
        RequestManualunload5,
        ErrorCartridgeTooOldForInstrument,
        ConfirmNoFirmwareCalibration,
    }
}
