using MIRONO.Client.Domain;

using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
	/// <summary>
	/// Shared constants for device status.
	/// </summary>
	public class DeviceStatusChangeConstants
	{
		public const int TrayStatusMax = 2000;
		public const int ProbeStatusMax = 3000;
		public const int CartridgeStatusMax = 4000;
	}

	public class DeviceStatusChange
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="DeviceStatusChange"/> class.
		/// </summary>
		/// <param name="axis">The axis.</param>
		/// <param name="status">The status.</param>
		public DeviceStatusChange(MotorAxis axis, DeviceStatusChangeEventType status)
		{
			Status = status;
			Message = string.Empty;
			Axis = axis;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DeviceStatusChange"/> class.
		/// </summary>
		/// <param name="axis">The axis.</param>
		/// <param name="status">The status.</param>
		/// <param name="message">The message.</param>
		public DeviceStatusChange(MotorAxis axis, DeviceStatusChangeEventType status, string message)
		{
			Status = status;
			Message = message;
			Axis = axis;
		}

		/// <summary>
		/// Gets the status.
		/// </summary>
		/// <value>The status.</value>
		public DeviceStatusChangeEventType Status { get; private set; }
		/// <summary>
		/// Gets the message.
		/// </summary>
		/// <value>The message.</value>
		public string Message { get; private set; }
		/// <summary>
		/// Gets the axis.
		/// </summary>
		/// <value>The axis.</value>
		public MotorAxis Axis { get; private set; }
	}

	/// <summary>
	/// Event Motor Status
	/// </summary>
	public class DeviceStatusChangeEvent_BG : CompositePresentationEvent<DeviceStatusChange>
	{
	}
}
