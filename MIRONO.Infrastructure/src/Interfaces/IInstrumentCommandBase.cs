/*
 * An instrument command with an id, a data string and an order position, plus its timing
 * (duration, start time, read-only time left) and flags for having occurred and being active.
 */
using System;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface IInstrumentCommandBase
    {
        int IndexPosition { get; set; }
        int CommandId { get; }
        string Data { get; }

        TimeSpan Duration { get; set; }
        DateTime StartingTime { get; set; }
        TimeSpan TimeLeft { get; }
        bool HasOccured { get; set; }
        bool IsActive { get; set; }
    }
}
