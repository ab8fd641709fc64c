using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
	public class SystemStatusChange
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="SystemStatusChange"/> class.
		/// </summary>
		/// <param name="status">The status.</param>
		public SystemStatusChange(SystemStatusChangeEventType status)
		{
			Status = status;
			Message = string.Empty;
            Serial = string.Empty;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SystemStatusChange"/> class.
		/// </summary>
		/// <param name="status">The status.</param>
		/// <param name="message">The message.</param>
		public SystemStatusChange(SystemStatusChangeEventType status, string message, string serial = "")
		{
			Status = status;
			Message = message;
            Serial = serial;
		}

		/// <summary>
		/// Gets the status.
		/// </summary>
		/// <value>The status.</value>
		public SystemStatusChangeEventType Status { get; private set; }
		/// <summary>
		/// Gets the message.
		/// </summary>
		/// <value>The message.</value>
		public string Message { get; private set; }
        public string Serial { get; private set; }
    }

	/// <summary>
	/// Event to system status
	/// </summary>
	public class SystemStatusChangeEvent : CompositePresentationEvent<SystemStatusChange>
	{
	}
}
