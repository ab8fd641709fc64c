/*
 * Declares the background test status event and two payloads. One is a status change for one test,
 * with a message, wait progress and an integer. The other holds the result arguments used by the
 * test results display event.
 */
using System;
using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
	public class TestStatusChange
	{
		/// <summary>
		/// Used for status changes without wait progress: the message is empty and both wait times
		/// are zero.
		/// </summary>
		public TestStatusChange(Guid id, TestStatusChangeEventType status , int data)
		{
			Status = status;
			Message = String.Empty;
			Id = id;
            TotalWaitTime = TimeSpan.FromMinutes(0);
            WaitTimeDone = TimeSpan.FromMinutes(0);
			Data = data;
		}

		/// <summary>
		/// Used when reporting wait progress. Data is always zero on this path.
		/// </summary>
		public TestStatusChange(Guid id, TestStatusChangeEventType status, string message,
            TimeSpan waitTimeDone, TimeSpan totalWaitTime)
		{
			Status = status;
			Message = message;
			Id = id;
			TotalWaitTime = totalWaitTime;
			WaitTimeDone = waitTimeDone;
			this.Data = 0;
		}

		public TestStatusChangeEventType Status { get; private set; }
		public string Message { get; private set; }
		public Guid Id { get; private set; }
		public TimeSpan TotalWaitTime { get; private set; }
		public TimeSpan WaitTimeDone { get; private set; }
		public int Data { get; private set; }
	}

	public class DisplayTestsResultsArgs
	{
		public DisplayTestsResultsArgs(TestResultType type, int numTestToSave)
		{
			Type = type;
			this.NumTestToSave = numTestToSave;
		}
		
		public TestResultType Type { get; private set; }
		public int NumTestToSave { get; private set; }
	}

	public class TestStatusChangedEventBackground : CompositePresentationEvent<TestStatusChange>
	{
	}
}
