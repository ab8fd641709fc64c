/*
 * Controls an instrument controller. Capability flags such as CanRaiseProbes sit beside the
 * matching actions for probes, cartridge, tray, door, heater and barcode input. Assays can be
 * checked for compatibility, started, paused, continued, stopped or cancelled. The running
 * protocol can be edited one instruction at a time. It reports tray temperature with its validity
 * and alarm, instrument type and serial, and connection, offline and initializing states, and it
 * is disposable.
 */
using MIRONO.Infrastructure.Instrument.Controller;
using System;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    /// <summary>
    /// Interface for a Controller software control
    /// </summary>
    public interface IControllerServiceProxy: System.IDisposable
    {
        bool IsRunning { get; }
        bool CanRaiseProbes { get; }
        bool CanLowerProbes { get; }
        bool IsProtocolRunning { get; }
        bool BarcodeConnected { get; }
        bool BarcodeWandConnected { get; }
        bool IsEOFirmwareValid { get; }
        bool CanLoadCartridge { get; }
        bool CanStripCartridge { get; }
        bool CanTrayGoIn { get; }
        bool CanTrayGoOut { get; }
        bool IsConnectedToInstrument { get; }
        void Start();
        bool IsAssayCompatible(IXfeAssay assay);
        void StartAssay(IXfeAssay assay);
        void StopAssay();
        void PauseAssay();
        /// <summary>
        /// ContinueCondition is optional and defaults to 0.
        /// </summary>
        void ContinueAssay(int ContinueCondition = 0);
        void CancelAssay();
        void IgnoreErrorInAssay();
        void Terminate();
        void RaiseProbes();
        void LowerProbes();
        void StripCartridge();
        void LoadCartridge();
        void TrayIn();
        void TrayOut();
        void StopProbes();
        void StopTray();
        void ResetDoorTimer();
        void CloseDoorNow();
        void TurnOffHeater();
        void EnableManualBarcodeInput();
        /// <summary>
        /// Both barcode steps return a bool result, unlike the void tray and probe actions.
        /// </summary>
        bool OpenTrayForBarcode(bool open);
        bool SetBarcodeAndContinue(string userBarcode);
        bool IsTrayOpen { get; }
        void SetAmberLED(bool status);
        void ResetTempOORAlarm();
        bool TempOORAlarmStatus { get; }
        /// <summary>
        /// Accompanies CurrentTrayTemperature, which is a plain double with no invalid marker of
        /// its own.
        /// </summary>
        bool IsCurrentTemperatureValid { get; }
        double CurrentTrayTemperature { get; }
        InstrumentTypeID CurrentInstrumentType { get; }
        string InstrumentSerial { get; }
        /// <summary>
        /// Instruction edits are addressed by protocol position; the Can checks for delete, insert
        /// and modify pair with the actions below them.
        /// </summary>
        bool CanDeleteInstruction(int InstructionPosition);
        bool DeleteInstruction(int InstructionPosition);
        bool CanInsertInstruction(int InstructionPosition);
        bool InsertInstruction(int InstructionPosition, object NewInstruction);
        bool CanModifyInstruction(int InstructionPosition);
        /// <summary>
        /// Unlike the other edits, this one takes no position and changes only the equilibrate
        /// setting.
        /// </summary>
        bool ModifyCalibrateInstruction(bool NewEquilibrate);
        bool ModifyInstructionName(int Position, string NewName);
        bool ModifyInstructionNumCycles(int Position, int NewNumCycles);
        bool ModifyInstructionMixDuration(int Position, TimeSpan NewTime);
        bool ModifyInstructionWaitDuration(int Position, TimeSpan NewTime);
        bool ModifyInstructionMeasureDuration(int Position, TimeSpan NewTime);
        bool ModifyDoMeasureOfInjectionInstruction(int Position, bool NewMDoMeasure);
        /// <summary>
        /// New ports, instructions and commands are passed as object, so their concrete types are
        /// not fixed here.
        /// </summary>
        bool ModifyPortsOfInjectionInstruction(int InstructionPosition, System.Collections.Generic.List<object> NewPorts);
        /// <summary>
        /// ComandPosition indexes a command within the custom cycle instruction at Position.
        /// </summary>
        bool InsertCommandInCustomCycleInstruction(int Position, int ComandPosition, object NewCommand);
        bool DeleteCommandInCustomCycleInstruction(int Position, int ComandPosition);
        bool MoveCommandInCustomCycleInstruction(int Position, int ComandPosition, int NewCommandPosition);
        bool ModifyCommandInCustomCycleInstruction(int Position, int ComandPosition, TimeSpan NewDuration);
        bool IsCellPlateLoaded();
        int GetCurrentInstructionPosition();
        bool IsOffline { get; }
        bool IsInitializing { get; }
    }

}
