using System;
using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
    public class FlagStateUpdateEvent : CompositePresentationEvent<FlagStateUpdateArgs>
    {
    }

    /// <summary>
    /// Immutable after construction, so every subscriber sees the same flag value.
    /// </summary>
    public class FlagStateUpdateArgs
    {
        public bool FlagOn { get; private set; }

        public FlagStateUpdateArgs(bool flagOn)
        {
            FlagOn = flagOn;
        }
    }

    /// <summary>
    /// provides notification to slection of Protocol Item was updated
    /// </summary>
    public class ProtocolItemEditEvent : CompositePresentationEvent<ProtocolEditEventArgs>
    {
		
    }

    /// <summary>
    /// Carries both the old and the new cycle count, so subscribers can work out the change without
    /// keeping their own state.
    /// </summary>
    public class ProtocolEditEventArgs
    {
        public int OldCycleCount { get; set; }
        public int NewCycleCount { get; set; }
		public int ProtocolIndex { get; set; }
		public double TimeDelta { get; set; }
	}

    /// <summary>
    /// Inset event
    /// </summary>
    public class ProtocolItemInsertInterruptEvent : CompositePresentationEvent<ProtocolInsertInterruptEventArgs>
    {
    }

    /// <summary>
    /// Subscribers read the position from ProtocolIndex and LoopPosition.
    /// </summary>
    public class ProtocolInsertInterruptEventArgs
    {
		/// <summary>
		/// Relevant only to interrupt insertion. Indicates the position in the interrupt to insert this step at.
		/// For any other cases, this will be zero.
		/// </summary>
        public int ProtocolIndex { get; set; }
        public int LoopPosition { get; set; }
		public double TimeDelta { get; set; }
    }

    public class ProtocolIsInterruptedEvent : CompositePresentationEvent<ProtocolIsInterruptedEventArgs>
		{
    }

    /// <summary>
    /// Only the time delta is sent; the interrupted step is not identified.
    /// </summary>
    public class ProtocolIsInterruptedEventArgs
    {
		public double TimeDelta { get; set; }
	}

    /// <summary>
    /// Remove event
    /// </summary>
    public class ProtocolItemRemoveInterruptEvent : CompositePresentationEvent<ProtocolItemRemoveInterruptEventArgs>
    {
    }

    /// <summary>
    /// Holds the same position fields as the insert payload, so a removal can target the step an
    /// insert created.
    /// </summary>
    public class ProtocolItemRemoveInterruptEventArgs
    {
        public int ProtocolIndex { get; set; }
        public int LoopPosition { get; set; }
    }

    /// <summary>
    /// Time change event.  Sent when the protocol total time changes.
    /// </summary>
    public class ProtocolTimeChangeEvent : CompositePresentationEvent<ProtocolTimeChangeEventArgs>
    {
    }
    
    public class ProtocolTimeChangeEventArgs
    {
        /// <summary>
        /// Holds a magnitude only; a 90 second cut is sent as 00:01:30 with IsAddition false.
        /// </summary>
        public TimeSpan TimeChange { get; set; }   // How much time changed by
        public bool IsAddition { get; set; }       // Whether the time was an addition or subtraction
    }
}
