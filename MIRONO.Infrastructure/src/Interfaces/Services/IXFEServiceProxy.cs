/*
 * Declares the client-side proxy to an instrument. It exposes status flags to query and commands
 * for the probes, cartridge, tray, door, heater and LED. It also covers assay run control, edits
 * to assay instructions by position, and firmware loading. Many commands are paired with a Can*
 * property or method returning bool, so the command can be checked before it is issued. The proxy
 * is IDisposable.
 */
using System;
using System.Collections.Generic;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface IXFEServiceProxy : IDisposable
    {
        double DefaultAtmPressure { get; set; }

        bool IsRunning { get; }

        bool CanRaiseProbes { get; }

        bool CanLowerProbes { get; }

        bool IsProtocolRunning { get; }

        bool BarcodeConnected{ get; }

        bool BarcodeWandConnected { get; }

        bool CanLoadCartridge { get; }

        bool CanStripCartridge { get; }

        bool CanTrayGoIn { get; }

        bool CanTrayGoOut { get; }

        bool IsConnectedToInstrument { get; }

        IXFeVersionInfo XFEVersionInfo { get; }

        bool IsEOFirmwareValid { get; }

        bool IsControllerBusy { get; }

        bool NegativeResponseToActionMessage { get; set; }

        bool PauseMonitoring { get; set; }

        /// <summary>
        /// FirstUsageWindow is typed as object, so any window or view instance fits.
        /// </summary>
        Object FirstUsageWindow { get; set; }
        void Start();

        bool IsAssayCompatible(IXfeAssay assay);

        /// <summary>
        /// IsAssayCompatible returns bool for an assay, so the assay can be checked before
        /// StartAssay, which returns nothing.
        /// </summary>
        void StartAssay(IXfeAssay assay);

        void StopAssay();

        void PauseAssay();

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

        void CloseController();

        void EnableManualBarcodeInput();

        /// <summary>
        /// OpenTrayForBarcode and SetBarcodeAndContinue report success as bool, and the latter
        /// takes a user-entered barcode string.
        /// </summary>
        bool OpenTrayForBarcode(bool open);

        bool SetBarcodeAndContinue(string userBarcode);

        bool IsTrayOpen { get; }

        void SetAmberLED(bool status);

        void ResetTempOORAlarm();

        bool TempOORAlarmStatus { get; }

        bool IsCurrentTemperatureValid { get; }

        double CurrentTrayTemperature { get;}

        double CurrentSetTemperature { get; }

        InstrumentTypeID CurrentInstrumentType { get; }

        IInstrumentType CurrentInstrument { get; }

        string InstrumentSerial { get; }

        bool BarcodeWandEnabled { get; set; }

        //Modify Assay

        bool CanDeleteInstruction(int InstructionPosition);

        /// <summary>
        /// Instructions are addressed by an int position. Each Can* check takes the same position
        /// as the edit it matches.
        /// </summary>
        bool DeleteInstruction(int InstructionPosition);

        bool CanInsertInstruction(int InstructionPosition);

        bool InsertInstruction(int InstructionPosition, Object NewInstruction);

        bool CanModifyInstruction(int InstructionPosition);

        bool ModifyCalibrateInstruction(bool NewEquilibrate);

        bool ModifyInstructionName(int Position, String NewName);

        bool ModifyInstructionNumCycles(int Position, int NewNumCycles);

        bool ModifyInstructionMixDuration(int Position, TimeSpan NewTime);

        bool ModifyInstructionWaitDuration(int Position, TimeSpan NewTime);

        bool ModifyInstructionMeasureDuration(int Position, TimeSpan NewTime);

        bool ModifyDoMeasureOfInjectionInstruction(int Position, bool NewMDoMeasure);

        bool ModifyPortsOfInjectionInstruction(int InstructionPosition, List<Object> NewPorts);

        /// <summary>
        /// Custom cycle commands are addressed by two ints, the instruction position and the
        /// command position within it. The move also takes a destination command position.
        /// </summary>
        bool InsertCommandInCustomCycleInstruction(int Position, int ComandPosition, Object NewCommand);

        bool DeleteCommandInCustomCycleInstruction(int Position, int ComandPosition);

        bool MoveCommandInCustomCycleInstruction(int Position, int ComandPosition, int NewCommandPosition);

        bool ModifyCommandInCustomCycleInstruction(int Position, int ComandPosition, TimeSpan NewDuration);

        bool IsCellPlateLoaded();

        int GetCurrentInstructionPosition();

        bool IsOffline{ get; }

        bool IsInitializing { get; }

        /// <summary>
        /// LoadFirmware returns bool for a file name. ContinueLoadFirmware and CancelLoadFirmware
        /// take no arguments.
        /// </summary>
        bool LoadFirmware(String FileName);

        void ContinueLoadFirmware();

        void CancelLoadFirmware();

        LEDColor StatusLEDColor { get; }

        /// <summary>
        /// Each of the four LED calls takes publishEvent, which defaults to true.
        /// </summary>
        void SetInstrumentStatusLEDToAmber(bool publishEvent = true);

        void SetInstrumentStatusLEDToGreen(bool publishEvent = true);

        void SetInstrumentStatusLEDToRed(bool publishEvent = true);

        void RestoreInstrumentStatusLED(bool publishEvent = true);

        String CaptureTrayPicture();

        void SetFirstUseFlag(bool status);

        void WaitForUserAction(string Message, bool Cancel, ClientAttentionRequest Type, String Qualifier = "", bool Wait = true);

        void DisplayActionMessage(string Message, bool ShowCancel, ClientAttentionRequest RequestedAction);

        void AddEntryToAuditLog(AuditLogEntryType Type, string Details);
    }
}
