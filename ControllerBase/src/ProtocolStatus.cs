/*
 * Event payloads and status records for a running protocol. CControllerLoopStatus counts passes
 * through one loop and reports the final pass. CControllerProtocolItemStatus describes one
 * executed protocol item and collects loop states attached with AddLoopStatus, and
 * ControllerNextProtocolItemEventArgs carries such a status. The remaining classes take every
 * value in their constructor and expose it read-only: item completion, a loaded plate type, a
 * measurement index to delete, and wells outside a limit for a calculation type.
 */
using System;
using System.Collections.Generic;

using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Events;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using XFECore;

/// <summary>
/// Tracks one loop: StartIndex as given, a Counter starting at zero, and the number of Iterations
/// expected.
/// </summary>
public class CControllerLoopStatus : IControllerLoopStatus
{
     #region Constructors

    public CControllerLoopStatus( int StartIndex, int Iterations)
    {
        _StartIndex = StartIndex;
        _Counter = 0;
        _Iterations = Iterations;
    }
    #endregion

    #region IControllerLoopStatus Members

    public int StartIndex
    {
        get
        {
            return _StartIndex;
        }
    }

    public int Counter
    {
        get
        {
            return _Counter;
        }
    }

    public int Iterations
    {
        get
        {
            return _Iterations;
        }
        // Changing Iterations mid-loop moves the end point; setting it to the current Counter or
        // lower makes the next IncrementLoopCount throw.
        set
        {
            _Iterations = value;
        }
    }

    /// <summary>
    /// Advances Counter and returns true only on the pass that reaches Iterations. With Iterations
    /// = 3 the calls return false, false, true, and a fourth call throws
    /// LoopIterationExceededException; with Iterations of 0 or less the first call already throws.
    /// Counter is never reset here, so counting again needs a new instance or a larger Iterations.
    /// </summary>
    public bool IncrementLoopCount()
    {
        if (_Counter < _Iterations)
        {
            _Counter++;

            if (_Counter == _Iterations)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        else
        {
            throw (new LoopIterationExceededException(null));
        }
    }
    #endregion IControllerLoopStatus Members


    #region Private fields
    private int _StartIndex;
    private int _Counter;
    private int _Iterations;
    #endregion Private fields
}

public class CControllerProtocolItemStatus : IControllerProtocolItemStatus
{
    #region Constructors

    /// <summary>
    /// ProtocolIndex is stored as given, Duration defaults to 0 and Ports to an empty string when
    /// omitted, and the loop list always starts empty.
    /// </summary>
    public CControllerProtocolItemStatus(int ProtocolIndex, TimeSpan TimeSinceStart, DateTime Occurred, int CommandCount, string InstructionName, int Duration = 0, string Ports = "")
    {
        _ProtocolIndex = ProtocolIndex;
        _LoopStatus = new List<IControllerLoopStatus>();
        _TimeSinceStart = TimeSinceStart;
        _Occurred = Occurred;
        _CommandCount = CommandCount;
        _InstructionName = InstructionName;
        _Duration = Duration;
        _Ports= Ports;
    }

    /// <summary>
    /// Overload taking a ProtocolSubInstruction, whose underlying integer value becomes
    /// ProtocolIndex.
    /// </summary>
    public CControllerProtocolItemStatus(ProtocolSubInstruction Instruction, TimeSpan TimeSinceStart, DateTime Occurred, int CommandCount, string InstructionName, int Duration = 0, string Ports = "")
        : this((int)Instruction, TimeSinceStart, Occurred, CommandCount, InstructionName, Duration, Ports)
    {
    }
    #endregion

    #region IControllerProtocolItemStatus Members

    public int ProtocolIndex
    {
        get
        {
            return _ProtocolIndex;
        }
    }

    /// <summary>
    /// Returns the internal list itself, so additions through this property and through
    /// AddLoopStatus change the same collection.
    /// </summary>
    public IList<IControllerLoopStatus> LoopStatus
    {
        get
        {
            return _LoopStatus;
        }
    }

    public TimeSpan TimeSinceStart
    {
        get
        {
            return _TimeSinceStart;
        }
    }

    public DateTime Occurred
    {
        get
        {
            return _Occurred;
        }
    }

    public int CommandCount
    {
        get
        {
            return _CommandCount;
        }
    }
    public string InstructionName
    {
        get
        {
            return _InstructionName;
        }
    }

    public int Duration
    {
        get
        {
            return _Duration;
        }
    }

    public string Ports
    {
        get
        {
            return _Ports;
        }
    }

    /// <summary>
    /// Appends without checking for null or duplicates; the list keeps the order of the calls.
    /// </summary>
    public void AddLoopStatus(IControllerLoopStatus LoopStatus)
    {
        _LoopStatus.Add(LoopStatus);
    }
    #endregion IControllerProtocolItemStatus Members

    #region Private fields
    private int _ProtocolIndex;
    private IList<IControllerLoopStatus> _LoopStatus;
    private TimeSpan _TimeSinceStart;
    private DateTime _Occurred;
    private int _CommandCount;
    private string _InstructionName;
    private int _Duration;
    private string _Ports;
    #endregion Private fields

}
public class ControllerNextProtocolItemEventArgs : EventArgs, IControllerNextProtocolItemEvent
{
    public ControllerNextProtocolItemEventArgs(IControllerProtocolItemStatus ProtocolItemStatus)
    {
        _ProtocolItemStatus = ProtocolItemStatus;
    }

    #region IControllerNextProtocolItemEvent Members

    public IControllerProtocolItemStatus ProtocolItemStatus
    {
        get
        {
            return _ProtocolItemStatus;

        }
    }

    #endregion IControllerNextProtocolItemEvent Members

    #region Private fields
    IControllerProtocolItemStatus _ProtocolItemStatus;
    #endregion Private fields
}

public class ControllerProtocolItemCompletedEventArgs : EventArgs, IControllerProtocolItemCompletedEvent
{
    public ControllerProtocolItemCompletedEventArgs(ProtocolSubInstruction instruction, DateTime CompletionTime, string Status)
    {
        _CompletionTime = CompletionTime;
        _Status = Status;
        _Instruction = instruction;
    }

    #region IControllerProtocolItemCompletedEvent Members

    public DateTime CompletionTime
    {
        get
        {
            return _CompletionTime;
        }
    }

    public string Status
    {
        get
        {
            return _Status;
        }
    }

    /// <summary>
    /// Returns the ProtocolSubInstruction passed to the constructor as instruction, not an integer.
    /// </summary>
    public ProtocolSubInstruction ProtocolIndex
    {
        get
        {
            return _Instruction;
        }
    }

    #endregion IControllerProtocolItemCompletedEvent Members

    #region Private fields
    private DateTime _CompletionTime;
    private string _Status;
    private ProtocolSubInstruction _Instruction;
    #endregion Private fields
}

public class XFEPlateLoadedEventArgs : EventArgs, IPlateLoadedEvent
{
    #region Constructors
    public XFEPlateLoadedEventArgs(String PlateType)
    {
        _PlateType = PlateType;
    }
    #endregion Constructors

    #region IPlateLoadedEvent Members

    public string PlateType
    {
        get
        {
            return _PlateType;
        }
    }
    #endregion IPlateLoadedEvent Members

    #region Private fields
    private string _PlateType;
    #endregion Private fields
}
public class ControllerDeleteLastMeasurementEventArgs : EventArgs, IControllerDeleteLastMeasurementEvent
{
    public ControllerDeleteLastMeasurementEventArgs(int MeasureIndex)
    {
        _MeasureIndex = MeasureIndex;
    }

    #region IControllerDeleteLastMeasurementEvent Members

    public int MeasureIndex
    {
        get
        {
            return _MeasureIndex;
        }
    }
    #endregion IControllerDeleteLastMeasurementEvent Members

    #region Private fields
    private int _MeasureIndex;
    #endregion Private fields

}
public class DataOutOfRangeEventArgs : EventArgs, IDataOutOfRangeEvent
{
    /// <summary>
    /// Wells is kept as the caller's list reference, so later changes to that list show through the
    /// Wells property.
    /// </summary>
    public DataOutOfRangeEventArgs(CalculationType Type, List<Well> Wells, double Limit, bool Above)
    {
        _Type = Type;
        _Wells = Wells;
        _Limit = Limit;
        _Above = Above;
    }

    #region IDataOutOfRangeEvent Members

    public CalculationType Type
    {
        get
        {
            return _Type;
        }
    }

    public List<Well> Wells
    {
        get
        {
            return _Wells;
        }
    }

    public double Limit
    {
        get
        {
            return _Limit;
        }
    }

    public bool Above
    {
        get
        {
            return _Above;
        }
    }
    #endregion IDataOutOfRangeEvent Members
    #region Private fields
    private CalculationType _Type;
    private List<Well> _Wells;
    private double _Limit;
    private bool _Above;
    #endregion Private fields

}
