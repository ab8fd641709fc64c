/*
 * Offers the same monitoring surface as ControllerMonitoringBase without sending any request to a
 * device or checking Connected. Board and auxiliary status return their three-byte arrays, which
 * stay zero. Sensors and voltage counts return 0, and the door state is whatever was last assigned
 * to DoorStatus. Busy changes and controller actions are still raised and published exactly as in
 * the hardware monitor, so listeners see the same notifications. The voltage-range helpers repeat
 * the hardware monitor's logic over the virtual defaults.
 */
using System;
using MIRONO.Client.Domain;
using Xfe.Instrument.Controller.Enums;
using Xfe.Instrument.Controller.Exceptions;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using Microsoft.Practices.Prism.Events;

namespace ControllerBase
{
	public abstract class ControllerMonitoringSimulationBase : IControllerMonitoring
	{
		private double _minimumFirmware;

		private IControllerCommunication _controllerCommunication;

		/// <summary>
		/// Never written after construction, so GetBoardStatus and LastBoardStatus always give
		/// zeros unless a caller writes into the returned array.
		/// </summary>
		private byte[] _currentStatus;

		private byte[] _auxStatus;

		private bool _Busy;

        /// <summary>
        /// Backs DoorStatus; starts false and changes only through the setter.
        /// </summary>
        private bool _simulationDoorStatus;

		public IEventAggregator EventAggregator { get; private set; }

		protected ControllerMonitoringSimulationBase(IControllerCommunication InstComm, IEventAggregator eventAggregator)
		{
			// Assigned through the property setter; no member here checks the connection.
			this.XFECommunication = InstComm;
			this._currentStatus = new byte[3];
			this._auxStatus = new byte[3];
			this._Busy = false;
            this._simulationDoorStatus = false;
			EventAggregator = eventAggregator;
		}

		public double MinimumFirmware
		{
			get
			{
				return this._minimumFirmware;
			}
			set
			{
				this._minimumFirmware = value;
			}
		}

		public IControllerCommunication XFECommunication
		{
			get
			{
				return this._controllerCommunication;
			}
			set
			{
				this._controllerCommunication = value;
			}
		}

		public bool Busy
		{
			get
			{
				return this._Busy;
			}
			// Raises ControllerBusyStatusChangedEvent only on an actual change, as in the hardware
			// monitor.
			set
			{
				if (_Busy != value)
				{
					this._Busy = value;
					doControllerBusyStatusChanged(_Busy);
				}
			}
		}

		/// <summary>
		/// Index must be 0 to 2 or the array access throws.
		/// </summary>
		public byte LastBoardStatus(int index)
		{
			return this._currentStatus[index];
		}

		public byte StatusSensors
		{
			get
			{
				return 0;
			}
		}

		/// <summary>
		/// Returns the internal array itself; a caller writing into it changes what LastBoardStatus
		/// reports.
		/// </summary>
		public byte[] GetBoardStatus()
		{
			return _currentStatus;
		}

		public byte LastAuxilaryStatus(int index)
		{
			return this._auxStatus[index];
		}

		public byte[] GetAuxilaryStatus()
		{
			return _auxStatus;
		}

		public bool DoorStatus
		{
			get
			{
                return this._simulationDoorStatus;
			}
			// Unlike the hardware monitor, the setter takes effect, so callers set the door state
			// that later reads return.
			set
			{
                this._simulationDoorStatus = value;
			}
		}

		/// <summary>
		/// Non-virtual here, while ControllerMonitoringBase lets subclasses override the cover
		/// properties.
		/// </summary>
		public bool CoverStatus
		{
			get
			{
                return false;
			}
		}

		public bool CoverStatus1
		{
			get
			{
                return false;
			}
		}

		public bool CoverStatus2
		{
			get
			{
                return false;
			}
		}

		/// <summary>
		/// Bits count from 0 at the least significant end; 36 gives true for bits 2 and 5.
		/// </summary>
		public bool BitStatus(int BitIndex, byte StatusByte)
		{
			if ((((StatusByte >> BitIndex) & 1) == 1))
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Only 255 counts as a NACK.
		/// </summary>
		public bool IsNACK(byte StatusByte)
		{
			byte Value = 255;
			if (StatusByte.Equals(Value))
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Non-virtual and ignores writes, so reads stay false.
		/// </summary>
		public bool StripperStatus
		{
			get
			{
				return false;
			}
			set
			{
			}
		}

        public virtual bool GripperStatus
        {
            get
            {
                return false;
            }
            set
            {
            }
        }

		public virtual bool GripperSensors
		{
			get
			{
				return false;
			}
		}

		public virtual bool GripperOverload
		{
			get
			{
				return false;
			}
		}


		public virtual object GetSpecialProperty(string PropertyName)
		{
			return 0;
		}

		public virtual void SetSpecialProperty(string PropertyName, object Value)
		{

		}


		/// <summary>
		/// Always 0, with no request sent.
		/// </summary>
		public short GetVoltageCount(int Channel)
        {
            short value = 0;
            return value;
        }



		/// <summary>
		/// Check Under Voltage status
		/// </summary>
		/// <returns> <c>true</c> if under voltage error present </returns>
		public virtual bool[] CheckUnderVoltageStatus()
		{
			return new bool[6];
		}

		/// <summary>
		/// Check Over Voltage status
		/// </summary>
		/// <returns> <c>true</c> if over error present </returns>
		public virtual bool[] CheckOverloadVoltageStatus()
		{
			return new bool[3];
		}

        /// <summary>
		/// Get Undervoltage description
		/// </summary>
		/// <returns>The under voltage description of the channel</returns>
        public virtual string GetUnderVoltageDescription(int channel)
        {
            return "";
        }

        public virtual string GetOverloadDescription(int channel)
        {
            return "";
        }

        /// <summary>
		/// Get voltage description
		/// </summary>
		/// <returns>The voltage description of the channel</returns>
        public virtual string GetVoltageDescription(int channel)
        {
            return "";
        }

        public virtual double GetVoltage(int Channel)
		{
			return 0.0;
		}

		public virtual double GetVoltageMinimum(int Channel)
		{
			return 0.0;
		}

		public virtual double GetVoltageMaximum(int Channel)
		{
			return 0.0;
		}

		/// <summary>
		/// Bounds are inclusive; with the default minimum and maximum of 0.0, only exactly 0.0 is
		/// in range.
		/// </summary>
		public bool IsVoltageInRange(int Channel, double Voltage)
		{
			double min = GetVoltageMinimum(Channel);

			double max = GetVoltageMaximum(Channel);

			if ((Voltage >= min) && (Voltage <= max))
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Samples the virtual GetVoltage once and checks that same value.
		/// </summary>
		public double GetVoltage(int Channel, out bool InRange)
		{
			double value = GetVoltage(Channel);

			bool range = IsVoltageInRange(Channel, value);
			InRange = range;
			return value;
		}

		public delegate void ControllerBusyStatusChangedEventHandler(object sender, ControllerBusyStatusChangedEventArgs args);

		/// <summary>
		/// Typed with ControllerMonitoringBase's delegate, so handlers written for the hardware
		/// monitor attach here unchanged.
		/// </summary>
		public event ControllerMonitoringBase.ControllerBusyStatusChangedEventHandler ControllerBusyStatusChangedEvent;

		/// <summary>
		/// Raises synchronously only when a handler is attached.
		/// </summary>
		public void doControllerBusyStatusChanged(bool NewStatus)
		{
			if (ControllerBusyStatusChangedEvent != null)
			{
				ControllerBusyStatusChangedEventArgs args;
				args = new ControllerBusyStatusChangedEventArgs(NewStatus);
				ControllerBusyStatusChangedEvent(this, args);
			}
		}

		public void doControllerActionActionChange(ControllerActionStatusType Type, string description, int data, string message)
		{
            // Publishes on the same ControllerActionChangeEvent_BG event as the hardware monitor;
            // EventAggregator is set by the constructor and must not be null here.
            EventAggregator.GetEvent<ControllerActionChangeEvent_BG>().Publish(new ControllerActionData() { ActionType = Type, Description = description, Data = data, message = message });
            return;
		}
	}
}
