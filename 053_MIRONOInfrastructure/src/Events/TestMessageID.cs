namespace MIRONO.Infrastructure.Events
{
    /// <summary>
    /// Identifies the operator prompts shown during self-tests. Values follow declaration order, so
    /// append new identifiers at the end instead of inserting.
    /// </summary>
    public enum TestMessageID
    {
        LEDAndFiberTest_Description1,
        LEDAndFiberTest_Description2,
        LEDAndFiberTest_Description3,
        LEDAndFiberTest_Confirmation1,
        LEDAndFiberTest_Confirmation2,
        LEDAndFiberTest_Confirmation3,
        LEDAndFiberTest_Confirmation4,
        InjectionTest_ConfirmationA,
        InjectionTest_ConfirmationB,
        InjectionTest_ConfirmationC,
        InjectionTest_ConfirmationD,
        InjectionTest_LoadCartridge,
        LightLeakTest_RemoveCartridge,
        LightLeakTest_ReplaceCartridge,
        BarcodeTest_UnloadPlate,
        BarcodeTest_LoadCartridge,
        BarcodeTest_ReplaceCartridge,
        BarcodeTest_UnloadTray,
        CalibrationTest_UnloadCartridge,
        CalibrationTest_LoadCartridge,
        General_UnloadPlateAndCartridge,
        General_LoadCartridge,
        General_LoadHydratedCartridge,
        General_LoadCartridgeAndCalibrant,
        General_CartridgeAlreadyLoaded,
        Maintenance_PutCleaningPlate,
        Maintenance_RemoveCleaningPlate,
        Motor_PutLidOnPlate,
        Motor_BlockDoor,
        Motor_RemoveLidOnPlate,
        Motor_StopBlockDoor,
        LCDTest1,
        LCDTest2,
        LCDTest3,
        LCDTest4,
        StatusLEDConfirmation1,
        StatusLEDConfirmation2,
        StatusLEDConfirmation3,
        LifeTestLoadMessage,
        LifeTestUnLoadMessage,
        /// <summary>
        /// Kept last so earlier identifiers keep their values.
        /// </summary>
        General_Abortmessage
    }
}
