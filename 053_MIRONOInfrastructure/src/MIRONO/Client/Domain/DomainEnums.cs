namespace MIRONO.Client.Domain
{
    public enum ADCType { ADC_LowGain, ADC_HighGain }

    /// <summary>
    /// Values start at 1, so 0 or default(Analytes) is not a named member.
    /// </summary>
    public enum Analytes { O2 = 1, PH = 2, CO2 = 3 }

    public enum AssayType { Experimental, Screening, Titration, QC }

    /// <summary>
    /// Numbering starts at 1, so 0 is not a defined barcode type.
    /// </summary>
    public enum BarcodeType { BC_CODE128 = 1, BC_PDF417 = 2, BC_DATAMATRIX = 3 }

    /// <summary>
    /// BA_ALL is 0 and BA_Host jumps to 9. BA_Unknown at -1 is not the default, because
    /// default(BoardAddress) is BA_ALL.
    /// </summary>
    public enum BoardAddress
    {
        BA_Unknown = -1,
        BA_ALL = 0,
        BA_1 = 1,
        BA_2 = 2,
        BA_3 = 3,
        BA_Host = 9
    }

    public enum CalculatedResultType { Unknown, Private, Level, Rate, PpRate }

    public enum CalculationType { None, O2, Co2, pH, Ocr, Ecar, Ppr, Per, OcrVEcar }

    /// <summary>
    /// Success is 2001, matching the success code of the load and move result enums. All failure
    /// codes follow up to 2020.
    /// </summary>
    public enum CalibrationCompletionCode
    {
        Success = 2001,
        UserAbort = 2002,
        AutoZeroError1 = 2003,
        AutoZeroError2 = 2004,
        AutoZeroError3 = 2005,
        AutoZeroError4 = 2006,
        AutoZeroError5 = 2007,
        AutoZeroError6 = 2008,
        AutoZeroError7 = 2009,
        AutoZeroError8 = 2010,
        AutoZeroFailure = 2011,
        AutoZeroBadChannel = 2012,
        AutoLEDError1 = 2013,
        AutoLEDError2 = 2014,
        AutoLEDError3 = 2015,
        AutoLEDError4 = 2016,
        AutoLEDError5 = 2017,
        AutoLEDFailure = 2018,
        DoMeasureError = 2019,
        UnexpectedException = 2020
    }

    /// <summary>
    /// Unknown is -1 and Good is 0, so default(CalibrationQuality) reads as Good, not Unknown.
    /// </summary>
    public enum CalibrationQuality
    {
        Unknown = -1,
        Good = 0,
        Warning,
        Bad,
        Searching1,
        Searching2
    }

    public enum CalibrationStep { Offset, LED, Measure, Reference }

    public enum ComplianceProvider { None, OpenLabECMXT }

    public enum ConnectionDescriptor { Barcode, MainBoard }

    /// <summary>
    /// EOC_None is -1, so default(EOConfiguration) is EOC_96_pH, not None.
    /// </summary>
    public enum EOConfiguration
    {
        EOC_None = -1,
        EOC_96_pH = 0,
        EOC_96_O2,
        EOC_24_2,
        EOC_24_3
    }

    public enum ErrorType { None, StandardDeviation, StandardMean }

    public enum EventType { System, Template, Result, Manual }

    public enum Flag { Off, On }

    /// <summary>
    /// Values start at 1, so 0 is not a named geometry.
    /// </summary>
    public enum Geometries { TwentyFour = 1, NinetySix = 2, Height = 3 }

    public enum HeatMapOptions { Off, Group, Plate }

    public enum ImageIconType { None, Available, Imported, Disconnected, Unknown }

    public enum ImagePlateState { HeatMapOff, HeatMapPlate, HeatMapPlateImages, HeatMapGroup, HeatMapGroupImages }

    public enum InstrumentTypes { TwentyFour, TwentyFourPlus, NinetySix, Height, HeightPlus }

    public enum LEDColor { None, Green, Amber, Red, Blue }

    public enum LicenseType { None, Valid, Demo }

    public enum MotorAxis { AXIS_None, AXIS_X, AXIS_Z }

    /// <summary>
    /// POS_Unknown is -1, so an unset position reads as POS_Home. Members after POS_Home are
    /// numbered by position.
    /// </summary>
    public enum MotorPosition
    {
        POS_Unknown = -1,
        POS_Home = 0,
        POS_Load,
        POS_Measure,
        POS_Barcode,
        POS_Strip,
        POS_Inject,
        POS_Wait,
        POS_BottomMix,
        POS_DetectCartridge,
        POS_FastHome,
        POS_Main
    }

    /// <summary>
    /// MOTOR_Moving is 0, so default(MotorStatus) reads as moving, not MOTOR_Unknown.
    /// </summary>
    public enum MotorStatus
    {
        MOTOR_Moving = 0,
        MOTOR_Stalled,
        MOTOR_Ctrl_Error,
        MOTOR_Interlock_Error,
        MOTOR_AtHome,
        MOTOR_Busy,
        MOTOR_OK,
        MOTOR_Unknown,
        MOTOR_Stopped
    }

    /// <summary>
    /// MOTOR_NotSet is -1, so default(MotorType) is MOTOR_XFe_OldMotor_OldPIC24, not NotSet.
    /// </summary>
    public enum MotorType
    {
        MOTOR_NotSet = -1,
        MOTOR_XFe_OldMotor_OldPIC24 = 0,
        MOTOR_XFe_OldMotor_NewPIC24,
        MOTOR_XFe_NewMotor_NewPIC24,
        MOTOR_XFe_Old,
        MOTOR_XFp
    }

    /// <summary>
    /// The values are sparse: 0, 7, 8 and 9. Casting any other integer gives an unnamed value.
    /// </summary>
    public enum O2CalculationMethod
    {
        FixGain = 0,
        DirectKSV = 7,
        AKOS = 8,
        Leap = 9
    }

    public enum PPRTechnique { BcVariable, BcFix }

    /// <summary>
    /// Login is 0, and every other permission is numbered by position in this long list. Inserting
    /// or reordering changes the number of everything after it.
    /// </summary>
    public enum Permission
    {
        Login = 0,
        ShowTemplates,
        TemperatureWidget,
        HeaterWidget,
        EnableReviewRunMenu,
        RunAssay,
        TemplateEditing,
        AuditTrailViewing,
        ShowResults,
        ShowCatalog,
        ImportTemplateCommand,
        DuplicateTemplateCommand,
        ExportTemplateCommand,
        RemoveTemplateCommand,
        Browse,
        AddLibraryItem,
        SaveLibraryItemChanges,
        CancelLibraryItemChanges,
        RequestNavigation,
        OpenEventViewer,
        OpenLocalFolder,
        EnableDesignSaveMenu,
        EnableDesignSaveAsMenu,
        EnableGroupDefinitionMenu,
        EnablePlateMapMenu,
        EnableProtocolMenu,
        GenerateGroups,
        AddGroup,
        CollapseExpandAll,
        MoveDown,
        MoveUp,
        NewCondition,
        ShowGraphOptionsDialog,
        DistributeGroups,
        AddMix,
        AddWait,
        AddMeasure,
        AddInterrupt,
        MoveItemDown,
        MoveItemUp,
        RemoveItem,
        DuplicateItem,
        AddProtocolItem,
        RemoveProtocolItem,
        MoveLeft,
        MoveRight,
        SelectPort,
        SelectPretreatmentCommand,
        RemoveReagant,
        SavePretreatmentCommand,
        SelectPreTreatmentReagent,
        SelectMediumCommand,
        SaveLibraryMediumCommand,
        AddMedia,
        RemoveMedia,
        SelectBioMaterial,
        SaveBioMaterial,
        SelectReagent,
        BeginRemoveInjectionDetail,
        ImportConfirmCommand,
        CopyImportExamplesCommand,
        LaunchTitrationSetupCommand,
        CancelImportCommand,
        ImportAssayCSVCommand,
        CancelTitrationSetupCommand,
        ClearAll,
        SelectAllWells,
        ToggleWell,
        OpenOtherInjectionsCommand,
        AddOtherInjectionsCommand,
        SelectReagentA,
        SelectReagentB,
        SelectReagentC,
        SelectReagentD,
        CloseOtherInjectionsCommand,
        CreateWizardTitrateCommand,
        CreateWizardControlCommand,
        DeleteAllGroupsCommand,
        DeleteCompoundCommand,
        DuplicateCondition,
        CancelRunningAssay,
        PauseRunningAssay,
        ShowProtocolPopup,
        ShowOptionsDialog,
        EnableDataQCMenu,
        ShowInstructionEditPopup,
        AddVisualization,
        DiagnosticView,
        TrayWidget,
        ProbeWidget,
        ShowOptions,
        ShowDiagnostic,
        ShowAdvancedOptions,
        ChangeAnalysisViewMenu,
        EnableSaveMenu,
        EnableSaveAsMenu,
        EnableModifyMenu,
        EnableNormalizeMenu,
        EnableAddMenu,
        EnableExportMenu,
        EnableSendToSummaryMenu,
        RunUtilityProgram,
        RunDesktopProgram,
        UpdateApplication,
        ShowPdf,
        RemoveCondition,
        SelectRow,
        SelectColumn,
        StartDrag,
        DragSelection,
        DragDeselection,
        SelectionMode,
        SelectWell,
        CancelAssay,
        SaveAssay,
        SaveAssayAs,
        SaveAssayAsTemplate,
        CloseItem,
        EnableInstruction,
        EditInstruction,
        ModifyInstruction,
        SelectAll,
        RefreshCalculation,
        ToggleNormalization,
        ShowGroupOptionsDialog,
        SendToSummary,
        DuplicateTab,
        Save,
        SaveAs,
        RenameVisualization,
        Edit,
        AddCellLine,
        FocusLost,
        GridLoaded,
        SaveNormalization,
        UpdateNormalizationValues,
        ShowRuntimeOptionsDialog,
        StartRemoteAssistance,
        ShutdownSystem,
        ResetSystem,
        SettingsView,
        HelpView,
        DesignAssay,
        LeaveKioskMode,
        RestoreKioskMode,
        TrayOut,
        TrayIn,
        ProbeDown,
        ProbeUp,
        CartridgeOut,
        CartridgeIn,
        SendSystemFiles,
        EmailSystemFiles,
        GoHome,
        GoBack,
        PlateEdit,
        ProtocolEdit,
        ReviewEdit,
        CloseRemoteMonitoring,
        NextWindow,
        PreviousWindow,
        ShowHelp,
        CloseHelp,
        Cancel,
        Quit,
        ReturnHome,
        ReturnToTemplates,
        ViewHelp,
        ClearAllSelections,
        DisplayHeatMapOptions,
        CreateAssay,
        Home,
        Copy,
        Paste,
        Duplicate,
        Cut,
        Undo,
        ShowHeatMapOptionsDialog,
        AddContent,
        RemoveContent,
        DuplicateContent,
        DuplicateGroup,
        SetToNegativeControlGroup,
        SetToPositiveControlGroup,
        SetToVehicleControlGroup,
        SetToRotenoneControlGroup,
        RemoveControlGroup,
        ApplyInjectionToAllGroup,
        ApplyBioMaterialToAllGroup,
        ApplyRunningMediaToAllGroup,
        ApplyPretreatmentToAllGroup,
        RemoveGroup,
        AutoNameGroup,
        RemoveAllGroups,
        StartSelectGroup,
        DragComplete,
        ToggleEditLock,
        CloseView,
        ScanKit,
        TestBarcodeWand
    }

    /// <summary>
    /// Values start at 1, so 0 is not a named port configuration.
    /// </summary>
    public enum PortConfiguration { TwoPort = 1, FourPort = 2 }

    /// <summary>
    /// None is 0. The commands are numbered by position, so Interrupt is 23.
    /// </summary>
    public enum ProtocolCommand
    {
        None = 0,
        Start,
        Measure,
        Mix,
        LoopStart,
        LoopEnd,
        Wash,
        Inject,
        HomeProbe,
        TimeDelay,
        LoadPlate,
        Calibrate,
        LoadProbes,
        StripProbes,
        TimeDelayLoadCalibrant,
        TimeDelayLowerProbes,
        MixCalibrant,
        WaitCalibration,
        WaitCalCheck,
        WashCalibration,
        TimeDelayAfterCalibMix,
        MediaChange,
        Equilibrate,
        Interrupt
    }

    public enum RateTechnique { LineFit, Delta, TwoPoints }

    public enum ResultsSortMode { Recent, Name, Instrument }

    public enum RoleType { Undefined, None, Admin, Operator, Applications }

    public enum SourceType { Unknown, Well, Group }

    public enum TemplateSortMode { Name, Date }

    public enum TemplateViewMode { Icon, List }

    public enum TitrateSource { None, Injected, Pretreated }

    /// <summary>
    /// Indices run from 0 to 5 in declaration order. Reordering changes the index each name maps
    /// to.
    /// </summary>
    public enum UnderVoltageIndex
    {
        UVI_EnvHEater = 0,
        UVI_24V_Heater,
        UVI_12V_Backplane,
        UVI_LED,
        UVI_24V_TrayHeater,
        UVI_24V_Drive
    }

    /// <summary>
    /// None is 0 and Unknown is 1, so they are distinct. The rest follow by position.
    /// </summary>
    public enum UnitOfMeasure
    {
        None = 0,
        Unknown,
        Second,
        Minute,
        Hour,
        Microliter,
        Milliliter,
        Farenheit,
        Celsius,
        Moles,
        Millimoles,
        Micomoles,
        Nanomoles,
        Picomoles,
        Femtomoles,
        MicrogramPerMilliliter,
        Psi,
        Kilopascal,
        MicromolesPerMinute,
        PicomolesPerMinute,
        NanomolesPerMinute,
        PicomolesPerMpH,
        pH,
        mpH,
        mpHPerMinute,
        mmHg,
        mmHgPerMinute
    }

    /// <summary>
    /// Channels run from 0 to 15 by position, with VC_NotUsed at 13. Keep the order so each name
    /// keeps its index.
    /// </summary>
    public enum VoltageChannel
    {
        VC_Compressor = 0,
        VC_ThermalyFused24V_TrayHeater,
        VC_5V_ADC_Reference,
        VC_5V_Digital,
        VC_5V_Analog,
        VC_ThermalyFused24V_EnvHeater,
        VC_Fused12V_LED,
        VC_Fused24V_TrayHEater,
        VC_UnFused12V_Raw,
        VC_Fused12V_Raw,
        VC_Fused12VTo5V_Regulator,
        VC_Fused24V_EnvHeater,
        VC_Fused24V_Drive,
        VC_NotUsed,
        VC_3_3V_Digital,
        VC_0238_Reference
    }

    public enum XAxisType { Linear, Logarithmic }
}
