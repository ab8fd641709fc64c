/*
 * Defines enums for temperature status, the kind of protocol change, and the aspect of a protocol
 * that a modification touches.
 */
using MIRONO.Client.Domain;

public enum TemperatureStatus
{
    Normal = 0,
    OutOfRange,
    BackInRange,
    Iddle,
};

/// <summary>
/// Delete has the value zero, so a default-initialized ProtocolChangeType reads as Delete.
/// </summary>
public enum ProtocolChangeType
{
    Delete = 0,
    Insert,
    Modify,
};

public enum ModificationType
{
    Name,
    MixDuration,
    WaitDuration,
    MeasureDuration,
    NumCycle,
    Equilibrate,
    DoMeasure,
    ChangePorts,
    InsertCommand,
    DeleteCommand,
    MoveCommand,
    ModifyCommand,
    InsertPause
};
