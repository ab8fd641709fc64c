/*
 * Queries a controller's CPU board through IControllerCommunication and caches the replies. Each
 * query first checks Connected and throws a LostCommunication exception when disconnected. It then
 * sends a four-byte request whose first byte selects the query, and reads data from the bytes
 * after the first in a four-byte reply. A failed exchange is swallowed and yields zeros or
 * previously cached bytes. GetBoardStatus and GetAuxilaryStatus fill the arrays that
 * LastBoardStatus and LastAuxilaryStatus read, so a Get call must come first. Voltage, cover,
 * gripper and special-property members are virtual defaults returning zero, false or empty that
 * subclasses can override. Busy changes and controller actions are raised as events.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using ElvaVio.Util;
using Xfe.Instrument.Controller.Exceptions;
using Xfe.Instrument.Controller.Enums;
namespace ControllerBase
{
	public abstract class ControllerMonitoringBase : IControllerMonitoring
	{
		/// <summary>
		/// Stored and returned only; nothing in this class compares firmware against it.
		/// </summary>
		private double _minimumFirmware;

		private IControllerCommunication _controllerCommunication;

		/// <summary>
		/// Holds reply bytes 1 to 3 of the last board-status query. GetBoardStatus returns this
		/// same array, so callers share it and each later query overwrites what they hold.
		/// </summary>
		private byte[] _currentStatus;

		/// <summary>
		/// Same layout for the auxiliary query, but it is never cleared before a query, so after a
		/// failed exchange it keeps the previous reply.
		/// </summary>
		private byte[] _auxStatus;

		private bool _Busy;

		public IEventAggregator EventAggregator { get; private set; }

		protected ControllerMonitoringBase(IControllerCommunication InstComm, IEventAggregator eventAggregator)
		{
			this._controllerCommunication = InstComm;
			this._currentStatus = new byte[3];
			this._auxStatus = new byte[3];
			this._Busy = false;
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
			// Raises ControllerBusyStatusChangedEvent only on an actual change; setting true twice
			// in a row notifies once.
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
		/// Reads the cache only, with no communication; index must be 0 to 2 or the array access
		/// throws.
		/// </summary>
		public byte LastBoardStatus(int index)
		{
			return this._currentStatus[index];
		}

		/// <summary>
		/// Returns reply byte 1; any exception from SendAndGet becomes 0, so a caller sees the same
		/// value for a failure as for a real zero.
		/// </summary>
		public byte StatusSensors
		{
			get
			{
				if (!(this._controllerCommunication.Connected))
				{
					throw new XFEInstrumentControllerException("Lost communication (Get StatusSensors)", XFEInstrumentControllerExceptionType.LostCommunication);
				}

				byte[] txBytes = new byte[]
				{
                    132,
                    0,
                    0,
                    0
				};
				byte[] rxBytes = new byte[4];

				try
				{
					this._controllerCommunication.SendAndGet(BoardAddress.CPU, txBytes, rxBytes, true);
					return rxBytes[1];
				}
				catch
				{
					return 0;
				}
			}
		}

		public byte[] GetBoardStatus()
		{
			if (!this._controllerCommunication.Connected)
			{
				throw new XFEInstrumentControllerException("Lost communication (GetBoardStatus)", XFEInstrumentControllerExceptionType.LostCommunication);
			}

			// Cleared first so that a failed exchange returns all zeros instead of the previous
			// reply.
			_currentStatus[0] = 0;
			_currentStatus[1] = 0;
			_currentStatus[2] = 0;

			byte[] txBytes = new byte[]
			{
                129,
                0,
                0,
                0
			};

			byte[] rxBytes = new byte[4];
            
			try
			{
				// Reply byte 0 is not kept; reply bytes 1 to 3 become status bytes 0 to 2.
				this._controllerCommunication.SendAndGet(BoardAddress.CPU, txBytes, rxBytes, true);
				_currentStatus[0] = rxBytes[1];
				_currentStatus[1] = rxBytes[2];
				_currentStatus[2] = rxBytes[3];
			}
			catch
			{
				return _currentStatus;
			}
			return _currentStatus;
		}

		public byte LastAuxilaryStatus(int index)
		{
			return this._auxStatus[index];
		}

		public byte[] GetAuxilaryStatus()
		{
			if (!this._controllerCommunication.Connected)
			{
				throw new XFEInstrumentControllerException("Lost communication (GetAuxilaryStatus)", XFEInstrumentControllerExceptionType.LostCommunication);
			}

			byte[] txBytes = new byte[]
			{
                150,
                0,
                0,
                0
			};
			byte[] rxBytes = new byte[4];
			try
			{
				this._controllerCommunication.SendAndGet(BoardAddress.CPU, txBytes, rxBytes, true);
				_auxStatus[0] = rxBytes[1];
				_auxStatus[1] = rxBytes[2];
				_auxStatus[2] = rxBytes[3];
			}
			catch
			{
				return _auxStatus;
			}
			return _auxStatus;
		}

		public bool DoorStatus
		{
			get
			{
				if (!this.XFECommunication.Connected)
				{
					throw new XFEInstrumentControllerException("Lost communication (Get DoorStatus)", XFEInstrumentControllerExceptionType.LostCommunication);
				}
				// Refreshes the board status on every read, then tests bit 5 of byte 0: a byte of
				// 32 gives true and 223 gives false. After a failed exchange the cleared cache
				// makes this read false.
				GetBoardStatus();
				return BitStatus(5, LastBoardStatus(0));
			}
			set
			{
				// read-only property, nothing to do.
			}
		}

		public virtual bool CoverStatus
		{
			get
			{
				return false;
			}
		}


		public virtual bool CoverStatus1
		{
			get
			{
				return false;
			}
		}


		public virtual bool CoverStatus2
		{
			get
			{
				return false;
			}
		}

		public virtual bool StripperStatus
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


		/// <summary>
		/// Bits count from 0 at the least significant end; for StatusByte 36 (binary 100100),
		/// BitIndex 2 and 5 give true and 3 gives false.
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
		/// Only the value 255 counts as a NACK.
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

		public virtual object GetSpecialProperty(string PropertyName)
		{
			return 0;
		}

		public virtual void SetSpecialProperty(string PropertyName, object Value)
		{
		}

		/// <summary>
		/// Returns 0 for any failed exchange. Unlike the status queries, SendAndGet is passed false
		/// as its last argument here.
		/// </summary>
		public short GetVoltageCount(int Channel)
		{
			short value = 0;
			if (!_controllerCommunication.Connected)
			{
				throw new XFEInstrumentControllerException("Lost communication (GetVoltage)", XFEInstrumentControllerExceptionType.LostCommunication);
			}

			byte[] txBytes = new byte[]
			{
                133,
                0,
                0,
                0
			};

			byte[] rxBytes = new byte[4];

			// Cast to byte, so channel 256 is sent as 0.
			txBytes[3] = (byte)Channel;	// Number of the sensor

			try
			{
				bool ret = _controllerCommunication.SendAndGet(BoardAddress.CPU, txBytes, rxBytes, false);
				// A true result from SendAndGet returns 0 without reading the reply; otherwise
				// reply bytes 3 and 2 are combined by BitHelper.MakeWord in that argument order.
				if (ret == true)
				{
					return value;
				}

				value = BitHelper.MakeWord(rxBytes[3], rxBytes[2]);
			}
			catch
			{
				return value;
			}
			return value;
		}



		/// <summary>
		/// Check Under Voltage status
		/// </summary>
		/// <returns> <c>true</c> if under voltage error present </returns>
		public virtual bool[] CheckUnderVoltageStatus()
		{
			// Default reports six channels, all false.
			return new bool[6];
		}

        public virtual bool[] CheckOverloadVoltageStatus()
		{
			// Default reports three channels, all false.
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
		/// Bounds are inclusive. With the default minimum and maximum of 0.0, only exactly 0.0 is
		/// in range, so the default GetVoltage always reports in range.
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
		/// Calls the virtual GetVoltage once and checks that same value, so an override is sampled
		/// a single time per call.
		/// </summary>
		public double GetVoltage(int Channel, out bool InRange)
		{
			double value = GetVoltage(Channel);

			bool range = IsVoltageInRange(Channel, value);
			InRange = range;
			return value;
		}

		/// <summary>
		/// Get voltage description
		/// </summary>
		/// <returns>The voltage description of the channel</returns>
		public virtual string GetVoltageDescription(int channel)
		{
			return "";
		}

		public delegate void ControllerBusyStatusChangedEventHandler(object sender, ControllerBusyStatusChangedEventArgs args);

		public event ControllerBusyStatusChangedEventHandler ControllerBusyStatusChangedEvent;
		/// <summary>
		/// Raises the event synchronously only when a handler is attached; Busy calls it after
		/// updating the field, so handlers reading Busy see the new value.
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

		public void doControllerActionActionChange(ControllerActionStatusType Type, string description,int data,string message)
		{
			// Publishes on the Prism ControllerActionChangeEvent_BG event; EventAggregator is set
			// by the constructor and must not be null here.
			EventAggregator.GetEvent<ControllerActionChangeEvent_BG>().Publish(new ControllerActionData()
			{
				ActionType = Type,
				Description = description,
				Data = data,
				message = message 
			});
			return;
		}

	}
	/// <summary>
	/// Carries the Busy value as it stands after the change.
	/// </summary>
	public class ControllerBusyStatusChangedEventArgs : EventArgs, IControllerBusyStatusChangedEvent
	{
		private bool _NewStatus;

		public ControllerBusyStatusChangedEventArgs(bool NewStatus)
		{
			this._NewStatus = NewStatus;
		}

		public bool NewStatus
		{
			get
			{
				return _NewStatus;
			}
		}
	}
}
