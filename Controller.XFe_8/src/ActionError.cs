namespace Controller.XFe_8
{
    /// <summary>
    /// Error numbers EndAction reports when a load, eject or strip action of the XFe8 fails. The
    /// numbers are the ones the XFe8 simulator passes at the same steps.
    /// </summary>
    public enum ActionError
    {
        NoConnection = 1,
        MotorMovement = 2,
        GeneralCartridgeProblem = 3,
        CannotStripCartridge = 4,
        CantLoadCliniatIsDetected = 27,
        CantMoveCartridgeToLoad = 40,
        CantMoveTrayToLoad = 45,
        CantMoveProbesToMeasure = 47,
        CartridgeGripperZHome = 49,
        CartridgeIsntInCliniat = 50,
        CantLoadCartridgeOnTray = 51,
        CantLoadCartridgeOnPlate = 52,
        CantLoadPlateInPos = 53,
        CantMovePlateToLoad = 57,
        CannotLoadPlate = 58,
        CantMoveTrayToStrip = 60,
        CantMoveProbesToStrip = 61,
        CantEjectTrayAfterStrip = 64,
        CartridgePresentWhenLoadingPlate = 83,
        CreateError = 98,
        UnloadCartridgeFailed = 99,
        BarcodeNotCompatible = 276,
        Cancel = 280,
        InstrumentMonitoring = 990
    }
}
