/*
 * Prism event reporting test progress. The payload names a test and its current action, gives a
 * position within a range, and says whether the step succeeded. All of these values are fixed by
 * the constructor.
 */
using System;
using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
	public class TestProgressChange
	{
		public TestProgressChange(Guid id, string actionName, int position, int range,bool stepSuccess)
		{
			this.Range = range;
			Position = position;
			this.TestId = id;
			this.ActionName = actionName;
			this.StepSuccess = stepSuccess;
		}

		public TestStatusChangeEventType Status { get; private set; }
		public int Position { get; private set; }
		public int Range { get; private set; }
		public Guid TestId { get; private set; }
		public string ActionName { get; private set; }
		public bool StepSuccess { get; private set; }
	}

	public class TestProgressEventBackground : CompositePresentationEvent<TestProgressChange>
	{
	}
}
