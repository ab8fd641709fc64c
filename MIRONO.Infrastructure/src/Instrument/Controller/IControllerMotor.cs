/*
 * Motor-controller contract in which every move is expressed per MotorAxis and per named
 * MotorPosition, with positions and offsets held as long step counts. Callers read and set named
 * positions and offsets, move an axis by a step count or to an absolute position, home or stop the
 * axes, and poll status or wait while an axis moves. Positions can be persisted to a file path, to
 * a service, or to EEPROM, each keyed by axis and position. Door-timer, agitation and
 * stall-sensing settings sit alongside the motion members.
 */
namespace MIRONO.Infrastructure.Instrument.Controller
{
    using Client.Domain;
    using Interfaces;

    public interface IControllerMotor
    {
        IInstrumentType InstrumentType { get; set; }

        bool ApplyBottomMixOffsetFromPlate { get; set; }

        bool ForceStop { get; set; }

        bool AutomaticClosing { get; set; }

        bool AgitateStatus { get; set; }

        /// <summary>
        /// Get-only, so code holding this interface can read a motion error but cannot clear it
        /// through this contract.
        /// </summary>
        bool MotionError { get; }

        bool AutoSave { get; set; }

        bool XStallSensing { get; set; }

        bool ZStallSensing { get; set; }

        bool DoWaitWhileMoving { get; set; }

        bool HomZBeforeMovingX { get; set; }

        bool ForceStallCurrentReduction { get; set; }

        MotorType MotorType { get; set; }

        bool NeedToCheckTray { get; set;}

        double MinimumFirmware { get; set; }

        long GetMaximumPosition(MotorAxis axis);

        /// <summary>
        /// Current X Motor Position Value in Steps
        /// </summary>
        long XMotorPositionValue { get; set; }

        /// <summary>
        /// Current Z Motor Position Value in Steps
        /// </summary>
        long ZMotorPositionValue { get; set; }

        /// <summary>
        /// Absolute Z Position of the plate
        /// </summary>
        long CurrentPlateHeightOffset { get; set; }

        /// <summary>
        /// Absolute Z Position of the Bottom Mix
        /// </summary>
        long CurrentBottomMixOffset { get; set; }

        /// <summary>
        /// Current Z Position of the Cartridge
        /// </summary>
        long CurrentCartridgeOffset { get; set; }

        long AgitationStrokeLength { get; set; }

        long AgitationDwellTime { get; set; }

        long AgitationSpeed { get; set; }

        /// <summary>
        /// Number of minutes to open thermal tray
        /// </summary>
        int MaximumDoorOpenTime { get; set; }

        /// <summary>
        /// Number of TMC2130 drivers used for Z stall sensing (5 or 10)
        /// </summary>
        int ZStallDACCount { get; set; }

        /// <summary>
        /// Number of TMC2130 drivers used for Z operations (5 or 10)
        /// </summary>
        int ZOperationDACCount { get; set; }

        /// <summary>
        /// Current X position
        /// </summary>
        MotorPosition XMotorPosition { get; set; }

        /// <summary>
        /// Current Z Position
        /// </summary>
        MotorPosition ZMotorPosition { get; set; }

        bool IsMotorMoving(MotorAxis Axis);

        bool HomeAxis(MotorAxis Axis);

        bool StopMotors();

        void AutomaticCloseDoor();

        MotorStatus GetMotorStatus(MotorAxis Axis);

        void StartOpenDoorTimer();

        void EndOpenDoorTimer();

        byte GetMotorStatusByte(MotorAxis Axis);

        bool WaitWhileMoving(MotorAxis Axis);

        /// <summary>
        /// Position values and offsets are read through separate calls keyed by the same axis and
        /// position pair.
        /// </summary>
        long GetMotorPositionValue(MotorAxis Axis, MotorPosition Position);
        long GetMotorPositionOffsetValue(MotorAxis Axis, MotorPosition Position);

        void SetMotorPositionValue(MotorAxis Axis, MotorPosition Position, long Value, bool Save = true);
        void SetMotorPositionOffsetValue(MotorAxis Axis, MotorPosition Position, long Value, bool Save = true);

        bool SavePositionsToFile(string FilePath);

        /// <summary>
        /// MAxis defaults to AXIS_None and AgitateOnly defaults to false, so a plain call passes
        /// only the file path.
        /// </summary>
        bool LoadPositionsFromFile(string FilePath, MotorAxis MAxis = MotorAxis.AXIS_None, bool AgitateOnly = false);

        void SavePositionToService();

        void ResetDoorTimer();

        bool InitDefaultsForInstrument(int ZStallCurrent, int ZOperationCurrent);

        bool InitXDefaultPositions(int home, int load, int measure, int barcode, int maximum);

        /// <summary>
        /// Positions are taken as int here but are stored and read back as long elsewhere in this
        /// contract, so a value beyond int range cannot be seeded through these initialisers.
        /// </summary>
        bool InitZDefaultPositions(int home, int load, int measure, int barcode, int strip, int inject, int wait, int bottomMix, int main, int maximum);

        /// <summary>
        /// The offset initialisers take four X values and eight Z values. They leave out maximum
        /// and, for Z, main, which InitXDefaultPositions and InitZDefaultPositions do take.
        /// </summary>
        bool InitXDefaultPositionsOffsets(int home, int load, int measure, int barcode);

        bool InitZDefaultPositionsOffsets(int home, int load, int measure, int barcode, int strip, int inject, int wait, int bottomMix);

        bool InitAgitatorDefaultsForInstrument(int dwell, int speed, int strokeLength);

        /// <summary>
        /// Direction, step count and target position are passed together, so the caller supplies
        /// both the relative move and its absolute end point.
        /// </summary>
        bool MoveMotorNumSteps(MotorAxis Axis, long Direction, long NumSteps, long PositionToGo);

        void CloseDoorNow();

        bool MoveToPosition(MotorAxis Axis, long Position);

        long MotorPositionToValue(MotorAxis Axis, MotorPosition Position);

        /// <summary>
        /// Untyped string-keyed accessor: values come back as object and must be cast by the
        /// caller, and the axis argument is optional.
        /// </summary>
        object GetSpecialProperty(string PropertyName, MotorAxis Axis = MotorAxis.AXIS_None);

        void SetSpecialProperty(string PropertyName, object Value, MotorAxis Axis = MotorAxis.AXIS_None);

        bool IsEEPROMEmpty();

        void SaveAllSettingsToEEPROM();

        void ReadAllSettingsFromEEPROM();

        /// <summary>
        /// Named EEPROM settings are typed as object, while positions and offsets have their own
        /// long-typed EEPROM calls keyed by axis and position.
        /// </summary>
        object ReadSettingFromEEPROM(string Name);

        void SaveSettingToEEPROM(string Name, object Value);

        void SavePositionToEEPROM(MotorAxis Axis, MotorPosition Position, long Value);

        long ReadPositionFromEEPROM(MotorAxis Axis, MotorPosition Position);

        void SaveOffsetToEEPROM(MotorAxis Axis, MotorPosition Position, long Value);

        long ReadOffsetFromEEPROM(MotorAxis Axis, MotorPosition Position);
    }
}
