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
        // Names the controller base (007) uses.
        AddNewKitToProtocol = 28,
        AssayIdentifier = 29,
        CloseDoor = 30,
        Instruction = 31,
        Interrupt = 32,
        LoadCartridge = 33,
        Open = 34,
        ReadKitBarcode = 35,
        ReadPlateBarcode = 36,
        ReadPlateType = 37,
        Session = 38,
        Calibration = Calibrate,
        HOME = Home,
        PreCalibration = PreCalibrate,
        Temperature = TemperatureChange,
        // Names the controller base (007) uses.
        StartProtocol_Index = 39,
    };

    public enum ScrollViewerEventType { ScrollToTop, ScrollToBottom };

    public enum ComplianceConnectionEventType { None, LoggedIn, LoggedOut, Timeout, Error, ConfigurationLoaded, ConnectionConfigurationSettingsCompleted = ConfigurationLoaded,
        LogIn = LoggedIn, LogOut = LoggedOut, COMPLIANCE_SERVICES_CONNECTED = LoggedIn };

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
        BarcodeNotDecoded,
        // Names the controller base (007) uses.
        BarcodeCartridgeRead = CartridgeBarcodeDecoded,
        BarcodePlateRead = PlateBarcodeDecoded,
        HaveImage = BarcodeImageCaptured,
        TimedOut = BarcodeTimeout,
    }

    public enum BarcodeSourceType { Internal, External, None, Driver = 3, ExplorerModel = 4 };

    /// <summary>
    /// In30Minutes is 0, so default(RebootRequestType) means In30Minutes, not Now.
    /// </summary>
    public enum RebootRequestType { In30Minutes, AfterAssay, Tomorrow, InOneWeek, Now, SnoozeSixHours = 5, AssayEnd = AfterAssay, RebootNow = Now, Snooze24Hours = Tomorrow, SnoozeOneWeek = InOneWeek }

    public enum DriveEventType { Added, Removed };

    public enum LoadFirmwareChangeType { Start, Loading, End, AskPowerCycle, Error, Warning, Abort, LoadCompleted, CONFIG_NOT_PRESENT = 8, FlashStartedFromHex = 9, IsOlder = 10, Reset = 11, Cancelled = Abort, Fail = Error, Failure = Error, Progress = Loading, StartLoading = Start, Success = LoadCompleted };

    /// <summary>
    /// Success is 0, so an uninitialized LoadFirmwareErrorType reads as success.
    /// </summary>
    public enum LoadFirmwareErrorType { Success, Communication, Compatibility, Transmission, SameOrOlderRevision };

    public enum ControllerActionStatusType { ActionStart, ActionEnd, ActionProgress, Finished = ActionEnd, Progress = ActionProgress, Started = ActionStart }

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
        // Names the controller base (007) uses.
        AskForBarcode = 143,
        AskForPlateBarcode = 144,
        AssayEnded = 145,
        AssayFailed = 146,
        AssayPassed = 147,
        BarcodeAlreadyUsed = 148,
        BarcodeCleanPlate = 149,
        BarcodeCouldNotRead = 150,
        BarcodeDataBlockInvalidParameter = 151,
        BarcodeExpired = 152,
        BarcodeNotPaired = 153,
        BarcodeScanNotOk = 154,
        BarcodeTransferNotOk = 155,
        BarcodeUsageCountExceeded = 156,
        CLEAN_TRAY = 157,
        CalibrationNeeded_FullRecalib = 158,
        Calibration_Error = 159,
        CantMergeCalibrationData = 160,
        CartPlatePairingFail = 161,
        CartridgeCollectMotorFailure = 162,
        CartridgeDetectedDuringStrip = 163,
        CartridgeExpired = 164,
        CartridgeNotDetected = 165,
        CartridgeNotRemovedFromTray = 166,
        CartridgeNotSeated = 167,
        CartridgePlateMismatch = 168,
        CartridgePresent = 169,
        CartridgeRemovalRequest = 170,
        ClientDsconnected = 171,
        CodeTargetNotFound = 172,
        Comment = 173,
        Confirm = 174,
        ConfirmRetryAbort = 175,
        ControllerBusy = 176,
        ControllerException = 177,
        ControllerNotBusy = 178,
        ControllerReboot = 179,
        CriticalError = 180,
        DeleteCartridgeEjectPlateAndCartridge = 181,
        DeleteCartridgeTakePlateAssayOnHold = 182,
        DialogNo = 183,
        DontUnderstand = 184,
        DoorNotClosing = 185,
        ERR_AFTER_LOAD_PLATE = 186,
        ERR_BAD_STOP = 187,
        ERR_BEFORE_LOAD_PLATE = 188,
        ERR_MOVE_GRIPPER_JAMMED = 189,
        ERR_MOVE_GRIPPER_NOT_READY = 190,
        ERR_MOVE_TRAY_EJECT = 191,
        ERR_MOVE_TRAY_LOAD = 192,
        ERR_MOVE_TRAY_MOVING_GRIPPER = 193,
        End_Assay_After_Error = 194,
        End_Assay_Error = 195,
        End_Assay_Fully = 196,
        End_Assay_Success = 197,
        EnterCartridgeScannedBarcode = 198,
        ErrorNoMagnet = 199,
        ExpiredCartridge = 200,
        FatalError = 201,
        FirmwareUpdateDone = 202,
        GenericError = 203,
        HomeError = 204,
        InvalidBarcode = 205,
        InvalidBarcodePleaseReloadtheCartridgewithoutthelidAndretryLoadCartridgeOperation = 206,
        InvalidBarcodePleaseUseAppropriateCartridge = 207,
        InvalidCartridgeBarcode = 208,
        InvalidInstrumentBarcode = 209,
        InvalidInstrumentBarcodeBinUnavailable = 210,
        InvalidPlateBarcode = 211,
        InvalidTempDetected = 212,
        KeyTargetNoTFound = 213,
        LCartridgeBarcodeImageProcessingError = 214,
        LastReadForceRetry = 215,
        LegacyCalibrationdatafilenotfound = 216,
        LoadActivityPlate = 217,
        LoadCartridgeAndPlate = 218,
        LoadCartridgeBarcodeReadFail = 219,
        LoadCartridgeGenericError = 220,
        LoadPlate = 221,
        LoadPlateErrorNoClick = 222,
        LoadPlateProblemNotDefined = 223,
        LoadPlateTimeOut = 224,
        LoadSensorAndCartridgeToTray = 225,
        MissingClampPlaceRetryRequest = 226,
        MissingClampPressRetryRequest = 227,
        MotorAInMotion = 228,
        MotorAStalled = 229,
        MotorBNearLimit1 = 230,
        MotorInfoAutoClosing = 231,
        MotorWarningAutoClosed = 232,
        MotorWarningAutoClosing = 233,
        MotorWarningNotification = 234,
        MotorsTimeOut = 235,
        MoveError = 236,
        MoveFailure = 237,
        MoveSensorYFailure = 238,
        MoveinterruptedbyOperationsOpendoor = 239,
        OKCancelRequest = 240,
        OffsetError = 241,
        PROMPT_USER_ACTION_16 = 242,
        PROMPT_USER_ACTION_2 = 243,
        PROMPT_USER_ACTION_22 = 244,
        PROMPT_USER_ACTION_4 = 245,
        PROMPT_USER_ACTION_4_23 = 246,
        PlaceActivityPlateOnTray = 247,
        PlaceCellPlateOnTray = 248,
        PlaceConsumableForDisable = 249,
        PlateBentOrBrokenRequest = 250,
        PlateBentOrBrokenRetryRequest = 251,
        PlateEjectRequest = 252,
        PlateExpired = 253,
        PlateExpired_Run_Ok_Cancel = 254,
        PlateIncorrectOrientationRetryRequest = 255,
        PlateInstrumentSpaceRequest = 256,
        PlateInstrumentSpaceRetryRequest = 257,
        PlateLoadRequest = 258,
        PlateLoaded_AttentionRequestClear = 259,
        PlateMismatchew = 260,
        PlateNotCurrentCycle = 261,
        PlateOrientationFail = 262,
        PlateOrientationMismatch = 263,
        PleaseFindActivityCompletedPlate = 264,
        PleaseFindCellPlateCompletedPlate = 265,
        PleaseFindCompletedPlate = 266,
        REGULAR = 267,
        ReadyToLoadCartridgeandPlates = 268,
        RemoveCartridge = 269,
        RemoveUsedActivityPlate = 270,
        RemoveUsedPlate = 271,
        RemoveUtilityPlate = 272,
        ReplaceCellPlateOKCancelRequest = 273,
        RescanBarcodenoimagereceived = 274,
        ResumeAssayOKCancelRequest = 275,
        ResumeTimeOut = 276,
        STRIP_CARTRIDGE = 277,
        ServiceRequired = 278,
        ServiceRequiredWarning = 279,
        SomeofthefieldsarenotreadableRetryordoManualEntry = 280,
        StackLeverSensorFailure = 281,
        StartAssayError_NoCartridgeLoaded = 282,
        StartAssayWarning_CartridgeAlreadyLoaded = 283,
        StripHomePositionFailure = 284,
        StrippingBrokenPack = 285,
        StrippingOther = 286,
        SwitchingBetweenXfeandTraditionalCalibratios = 287,
        ThermalTrayPositionProblem = 288,
        ToManyCartridgesOnTray = 289,
        TrayDoorOpenDuringRun = 290,
        TypeInvalid = 291,
        UnableToReadCartridgeBarcode = 292,
        UnabletoDetectCartridgeBarcodeReloadtheCartridgewithoutthelidAndretryLoadCartridgeOperation = 293,
        Unknown = 294,
        UnknownCartridgeOnTray = 295,
        UnloadCartridgeUtilityPlateMissing = 296,
        UnloadPlateFromTray = 297,
        UserActionRequest = 298,
        UtilityPlateRequest = 299,
        WRN_LOAD_PLATE_NO_BARCODE = 300,
        W_XFE_APPLICATION_CARTRIDGE_PLATE_NOT_SUPPORTED = 301,
        W_XFE_APPLICATION_INTERRUPT = 302,
        W_XFE_APPLICATION_JUST_REMOVED_PLATE_BAD_ORIENTATION = 303,
        W_XFE_APPLICATION_JUST_REMOVED_PLATE_DIFFRENCT = 304,
        W_XFE_APPLICATION_LOAD_PLATE_USER = 305,
        W_XFE_APPLICATION_PLATE_BARCODE_ERROR = 306,
        W_XFE_APPLICATION_PLATE_RETURN_TIMEOUT_WARNING = 307,
        W_XFE_APPLICATION_PLATE_TYPE_ERROR = 308,
        W_XFE_APPLICATION_PLEASE_CHECK = 309,
        W_XFE_APPLICATION_PLEASE_CHECK_ORIENTATION = 310,
        W_XFE_APPLICATION_PLEASE_CHECK_PLATE = 311,
        W_XFE_APPLICATION_PLEASE_CHECK_PLATE_DEF = 312,
        W_XFE_APPLICATION_PLEASE_CORRECT_PLATE_BC = 313,
        W_XFE_APPLICATION_PLEASE_INSERT_PLATE = 314,
        W_XFE_APPLICATION_PLEASE_REMOVE_CARTRIDGE = 315,
        W_XFE_APPLICATION_PLEASE_REPLACE_CARTRIDGE = 316,
        W_XFE_APPLICATION_REMOVE_CARRIER_PLATE = 317,
        W_XFE_APPLICATION_UNKNOWN_ERROR = 318,
        W_XFE_APPLICATION_UNREADABLE_PLATE_U = 319,
        W_XFE_APPLICATION_UNRECOGNIZED_PLATE = 320,
        W_XFE_APPLICATION_WARNING_LAST_TIME_FOR_CARTRIDGE = 321,
        W_XFE_APPLICATION_WARNING_PLATE_CARTRIDGE_TYPE_NOT_SUPPORTED = 322,
        XMotorMoveFailureFromErrorSignal = 323,
        ZMotorMoveFailureFromErrorSignal = 324,
        ZMotorParkInFailure = 325,
        ZMotorParkOutFailureEjectCartridge = 326,
        ZMotorParkOutFailureLoadCartridge = 327,
        AttentionNone = None,
        NULL_REQUEST = None,
        // Names the controller base (007) uses.
        AssayDataProblemModal = 328,
        AssayProgress = 329,
        ContinueHarvest = 330,
        ContinueInjector = 331,
        ContinueInjectorApply = 332,
        ContinueInjectorRemove = 333,
        LoadAssayPackage = 334,
        LoadCartridgeAssayPackage = 335,
        PrepareForReadyToRun = 336,
        PrepareForRunCollect = 337,
        PrepareForRunRun = 338,
        ProcessCompleteAssayType1AndAssayType2Plate = 339,
        ProcessCompleteCartridgeAssayPlate = 340,
        ValidateAssayResults = 341,
    }
}
