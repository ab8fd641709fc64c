/*
 * Defines contracts for tracking protocol progress and declares alarm data and two small event
 * contracts. A protocol item status holds timing and instruction details and a list of loop
 * statuses, which callers extend through AddLoopStatus.
 */
using System.Collections.Generic;
using System;

/// <summary>
/// Mutable value type: assignment copies both fields, so changing a copy leaves the original
/// untouched.
/// </summary>
public struct AlarmData
{
    public DateTime AlarmTime;
    public TemperatureStatus Status;
}

public interface IControllerLoopStatus
{
    int StartIndex { get; }
    int Counter { get; }
    int Iterations { get; }
    bool IncrementLoopCount();
}

public interface IControllerProtocolItemStatus
{
    int ProtocolIndex { get; }
    IList<IControllerLoopStatus> LoopStatus { get; }
    void AddLoopStatus(IControllerLoopStatus LoopStatus);
    TimeSpan TimeSinceStart { get; }
    DateTime Occurred { get; }
    int CommandCount { get; }
    string InstructionName { get; }
    int Duration { get; }
    string Ports { get; }
}

public interface IConnectionStatusEvent
{
    bool Success { get; }
}

public interface IDataOutOfRangeEvent
{
    MIRONO.Client.Domain.CalculationType Type { get; }
    List<MIRONO.Client.Domain.Assay.Well> Wells { get; }
    double Limit { get; }
}
