/*
 * Wraps a 24-series board controller, adding LED power values that persist on the board, a fixed
 * per-channel voltage scaling with limits, power-fault flag decoding, and PIC24 revision and
 * part-number queries. Each board operation sends a 4-byte command through
 * XFECommunication.SendAndGet to the SYRINGE_PRESSURE_TECH_DO board and decodes bytes 2 and 3 of
 * the 4-byte reply. The LED power setters write the inherited value first and then the persistent
 * copy through WriteLEDPowerToEEPROM. The fault and voltage overrides depend on the base class for
 * the raw board status and ADC counts. Most queries check the connection first and throw a
 * CONTROLLER_NOT_PRESENT exception if it is down.
 */
using System;
using Controller.XFe_24;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Client.Domain.Instrument;
using ElvaVio.Util;

namespace ControllerXFe_24P
{
	public class ControllerMonitoringXFe_24P : ControllerMonitoringXFe_24
	{
		/// <summary>
		/// Hands the communication object and event aggregator to the base class, along with three
		/// fixed values of 90 that this class never reads.
		/// </summary>
		public ControllerMonitoringXFe_24P(IControllerCommunication InstrComm, Microsoft.Practices.Prism.Events.IEventAggregator eventAggregator)
			: base(InstrComm, eventAggregator, 90, 90, 90)
		{ }

		/// <summary>
		/// The value goes to the inherited property first and then to the board's persistent store.
		/// If the second write throws, the inherited value has already changed. The Amber and Red
		/// overrides below follow the same order.
		/// </summary>
		public override int BlueLEDPower
		{
			get { return base.BlueLEDPower; }
			set
			{
				base.BlueLEDPower = value;
				WriteLEDPowerToEEPROM(LEDColor.BLUE, value);
			}
		}

		public override int AmberLEDPower
		{
			get { return base.AmberLEDPower; }
			set
			{
				base.AmberLEDPower = value;
				WriteLEDPowerToEEPROM(LEDColor.AMBER, value);
			}
		}

		public override int RedLEDPower
		{
			get { return base.RedLEDPower; }
			set
			{
				base.RedLEDPower = value;
				WriteLEDPowerToEEPROM(LEDColor.RED, value);
			}
		}

		/// <summary>
		/// Maps a colour to its persistent getter. BLUE and GREEN both read GreenLEDPower_EEPROM.
		/// Any colour not listed returns 0 without contacting the board.
		/// </summary>
		public int ReadLEDPowerFromEEPROM(LEDColor color)
		{
			switch (color) {
				case LEDColor.BLUE:
				case LEDColor.GREEN:
					return GreenLEDPower_EEPROM;
				case LEDColor.RED:
					return RedLEDPower_EEPROM;
				case LEDColor.AMBER:
					return AmberLEDPower_EEPROM;
			}
			return 0;
		}

		/// <summary>
		/// Uses the same colour mapping as ReadLEDPowerFromEEPROM, so a BLUE write stores into
		/// GreenLEDPower_EEPROM. Unlisted colours are ignored.
		/// </summary>
		public void WriteLEDPowerToEEPROM(LEDColor color, int Value)
		{
			switch (color) {
				case LEDColor.BLUE:
				case LEDColor.GREEN:
					GreenLEDPower_EEPROM = Value;
					break;
				case LEDColor.RED:
					RedLEDPower_EEPROM = Value;
					break;
				case LEDColor.AMBER:
					AmberLEDPower_EEPROM = Value;
					break;
			}
		}

		/// <summary>
		/// Reads or writes one 16-bit value on the board. The getter and the setter each use their
		/// own command bytes in positions 0 and 1 of the request.
		/// </summary>
		public int GreenLEDPower_EEPROM
		{
			get 
			{
				// On firmware below 0.34 the getter returns 0 and the setter does nothing. This
				// check runs before the connection check, so a disconnected board with old
				// firmware raises no error here.
				if (XFECommunication.FirmwareRevision < 0.34) {
					return 0;
				}
				if (!XFECommunication.Connected) {
					XFECommunication.PublishError("GreenLEDPower_EEPROM; Lost communication");
					throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (GetGreenLEDPower_EEPROM)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.CONTROLLER_NOT_PRESENT);
				}
				byte[] data = { 0xA3, 0x99, 0, 0 };
				byte[] rcvbuffer = new byte[4];
				try {
					XFECommunication.SendAndGet(BoardAddress.SYRINGE_PRESSURE_TECH_DO, data, rcvbuffer, true);
				}
				catch {
					// Any exception from SendAndGet is replaced by this one after the error is
					// published, so the caller does not see the original exception. The return
					// value of SendAndGet is not checked.
					XFECommunication.PublishError("GreenLEDPower_EEPROM; Communication Error");
					throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error  (Get GreenLEDPower_EEPROM)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.PICWarning);
				}
				// Combines reply bytes 3 and 2 into the result. These are the same two positions
				// the setter fills with the value.
				return (int)BitHelper.MakeLong(rcvbuffer[3], rcvbuffer[2]);
			}
			set
			{
				if (XFECommunication.FirmwareRevision < 0.34) {
					return ;
				}
				if (!XFECommunication.Connected) {
					XFECommunication.PublishError("GreenLEDPower_EEPROM; Lost communication");
					throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (SetGreenLEDPower_EEPROM)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.CONTROLLER_NOT_PRESENT);
				}
				byte[] data = { 0xA3, 0x98, 0, 0 };
				byte[] rcvbuffer = new byte[4];
				// The value is cast to short before it is split, so only its low 16 bits reach the
				// board. For example, 70000 is sent as 4464.
				int pwr = (int)value;
				data[2] = BitHelper.HiByte((short)pwr);
				data[3] = BitHelper.LoByte((short)pwr);
				try {
					XFECommunication.SendAndGet(BoardAddress.SYRINGE_PRESSURE_TECH_DO, data, rcvbuffer, true);
				}
				catch {
					XFECommunication.PublishError("GreenLEDPower_EEPROM; Communication Error");
					throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error  (Set GreenLEDPower_EEPROM)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.PICWarning);
				}
			}
		}

		/// <summary>
		/// Uses the same protocol and checks as GreenLEDPower_EEPROM, with its own command bytes.
		/// </summary>
		public int RedLEDPower_EEPROM
		{
			get
			{
				if (XFECommunication.FirmwareRevision < 0.34) {
					return 0;
				}
				if (!XFECommunication.Connected) {
					XFECommunication.PublishError("RedLEDPower_EEPROM; Lost communication");
					throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (GetRedLEDPower_EEPROM)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.CONTROLLER_NOT_PRESENT);
				}
				byte[] data = { 0xA3, 0x9D, 0, 0 };
				byte[] rcvbuffer = new byte[4];
				try {
					XFECommunication.SendAndGet(BoardAddress.SYRINGE_PRESSURE_TECH_DO, data, rcvbuffer, true);
				}
				catch {
					XFECommunication.PublishError("RedLEDPower_EEPROM; Communication Error");
					throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error  (Get RedLEDPower_EEPROM)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.PICWarning);
				}
				return (int)BitHelper.MakeLong(rcvbuffer[3], rcvbuffer[2]);
			}
			set
			{
				if (XFECommunication.FirmwareRevision < 0.34) {
					return ;
				}
				if (!XFECommunication.Connected) {
					XFECommunication.PublishError("RedLEDPower_EEPROM; Lost communication");
					throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (SetRedLEDPower_EEPROM)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.CONTROLLER_NOT_PRESENT);
				}
				byte[] data = { 0xA3, 0x9C, 0, 0 };
				byte[] rcvbuffer = new byte[4];
				int pwr = (int)value;
				data[2] = BitHelper.HiByte((short)pwr);
				data[3] = BitHelper.LoByte((short)pwr);
				try {
					XFECommunication.SendAndGet(BoardAddress.SYRINGE_PRESSURE_TECH_DO, data, rcvbuffer, true);
				}
				catch {
					XFECommunication.PublishError("RedLEDPower_EEPROM; Communication Error");
					throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error  (Set RedLEDPower_EEPROM)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.PICWarning);
				}
			}
		}

		/// <summary>
		/// Uses the same protocol and checks as GreenLEDPower_EEPROM, with its own command bytes.
		/// </summary>
		public int AmberLEDPower_EEPROM
		{
			get
			{
				if (XFECommunication.FirmwareRevision < 0.34) {
					return 0;
				}
				if (!XFECommunication.Connected) {
					XFECommunication.PublishError("AmberLEDPower_EEPROM; Lost communication");
					throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (GetAmberLEDPower_EEPROM)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.CONTROLLER_NOT_PRESENT);
				}
				byte[] data = { 0xA3, 0x9B, 0, 0 };
				byte[] rcvbuffer = new byte[4];
				try {
					XFECommunication.SendAndGet(BoardAddress.SYRINGE_PRESSURE_TECH_DO, data, rcvbuffer, true);
				}
				catch {
					XFECommunication.PublishError("AmberLEDPower_EEPROM; Communication Error");
					throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error  (Get AmberLEDPower_EEPROM)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.PICWarning);
				}
				return (int)BitHelper.MakeLong(rcvbuffer[3], rcvbuffer[2]);
			}
			set
			{
				if (XFECommunication.FirmwareRevision < 0.34) {
					return ;
				}
				if (!XFECommunication.Connected) {
					XFECommunication.PublishError("AmberLEDPower_EEPROM; Lost communication");
					throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (SetAmberLEDPower_EEPROM)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.CONTROLLER_NOT_PRESENT);
				}
				byte[] data = { 0xA3, 0x9A, 0, 0 };
				byte[] rcvbuffer = new byte[4];
				int pwr = (int)value;
				data[2] = BitHelper.HiByte((short)pwr);
				data[3] = BitHelper.LoByte((short)pwr);
				try {
					XFECommunication.SendAndGet(BoardAddress.SYRINGE_PRESSURE_TECH_DO, data, rcvbuffer, true);
				}
				catch {
					XFECommunication.PublishError("AmberLEDPower_EEPROM; Communication Error");
					throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error  (Set AmberLEDPower_EEPROM)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.PICWarning);
				}

			}
		}

		/// <summary>
		/// Returns six flags whose indexes match the channel numbers of GetUnderVoltageDescription.
		/// They come from bits 0, 1, 3, 4, 5 and 6 of status byte 2. Bits 2 and 7 of that byte are
		/// skipped here and read by CheckOverloadVoltageStatus.
		/// </summary>
		public override bool[] CheckUnderVoltageStatus()
		{
			bool[] undervoltageStatus = new bool[6] { false, false, false, false, false, false };

			// Called before any LastBoardStatus read, so every flag comes from the same status
			// fetch.
			GetBoardStatus();
			undervoltageStatus[0] = BitStatus(0, LastBoardStatus(2));
			undervoltageStatus[1] = BitStatus(1, LastBoardStatus(2));
			undervoltageStatus[2] = BitStatus(3, LastBoardStatus(2));
			undervoltageStatus[3] = BitStatus(4, LastBoardStatus(2));
			undervoltageStatus[4] = BitStatus(5, LastBoardStatus(2));
			undervoltageStatus[5] = BitStatus(6, LastBoardStatus(2));

			return undervoltageStatus;
		}

		/// <summary>
		/// Returns three flags matching the GetOverloadDescription channels: bit 4 of status byte
		/// 1, then bits 2 and 7 of status byte 2.
		/// </summary>
		public override bool[] CheckOverloadVoltageStatus()
		{
			bool[] overloadStatus = new bool[3] { false, false, false };

			GetBoardStatus();
			overloadStatus[0] = BitStatus(4, LastBoardStatus(1));
			overloadStatus[1] = BitStatus(2, LastBoardStatus(2));
			overloadStatus[2] = BitStatus(7, LastBoardStatus(2));
			return overloadStatus;
		}

		/// <summary>
		/// Channel numbers here are indexes into the CheckUnderVoltageStatus array. Any other
		/// number gives an empty string.
		/// </summary>
		public override string GetUnderVoltageDescription(int channel)
		{
			switch (channel)
			{
				case (0):
					return "V24 Manifold heater";
				case (1):
					return "V24 T-fused E-heater";
				case (2):
					return "V12 backplane";
				case (3):
					return "V LED";
				case (4):
					return "V24 T-fused T-heater";
				case (5):
					return "V24 drive";
				default:
					return "";
			}
		}

		/// <summary>
		/// Channel numbers here are indexes into the CheckOverloadVoltageStatus array. Any other
		/// number gives an empty string.
		/// </summary>
		public override string GetOverloadDescription(int channel)
		{

			switch (channel)
			{
				case (0):
					return "Stripper";
				case (1):
					return "Tray Heater";
				case (2):
					return "Gripper";
				default:
					return "";
			}
		}

		/// <summary>
		/// Names the ADC channels that GetVoltage scales. Channel 13 and any number outside 0 to 15
		/// give an empty string.
		/// </summary>
		public override string GetVoltageDescription(int channel)
		{
			switch (channel)
			{
				case (0):
					return "Pressure Sensor";
				case (1):
					return "Fused 24V Tray heater";
				case (2):
					return "5V ADC Reference";
				case (3):
					return "5V Digital supply";
				case (4):
					return "5V Analog supply";
				case (5):
					return "24V Manifold Heater";
				case (6):
					return "Fused 12V LED";
				case (7):
					return "Fused 24V Tray heater";
				case (8):
					return "Un-fused 12V Raw";
				case (9):
					return "Fused 12V Raw";
				case (10):
					return "Fused 12V to 5V Regulator";
				case (11):
					return "24V Manif. heater (Fuse Byp.)";
				case (12):
					return "Fused 24V Drive";
				case (13):
					return "";
				case (14):
					return "3.3V Digital supply";
				case (15):
					return "0.238 Reference";
				default:
					return "";
			}
		}
	
		/// <summary>
		/// Multiplies the raw count from the base class by a fixed factor shared by each channel
		/// group. Channels 0 and 13 return the count unscaled. Any unlisted channel returns 0,
		/// although the count is still read.
		/// </summary>
		public override double GetVoltage(int Channel)
		{
			double theVolts = 0;

			if (!XFECommunication.Connected)
				throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (GetVoltage)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.CONTROLLER_NOT_PRESENT);

			// The connection check above runs first, so a lost link throws before any count is
			// requested.
			short count = base.GetVoltageCount(Channel);
			switch (Channel) {
				case 0:		// Pressure Sensor
				case 13:	//ADC Main
					theVolts = count;
					break;
				case 1:	// Fused 24V Tray heater
				case 5:	// 24V Manifold Heater
				case 7:	// Fused 24 V Tray Heater (calib board)
				case 11:// 24V Manifold Heater (Fuse Bypassd)
				case 12:// Fused 24V Drive
					// For example, a count of 800 on channel 5 gives 800 × 29.21 = 23368, which
					// lies inside that channel's limits.
					theVolts = count * 29.21;
					break;
				case 2: // Fused 5V ADC Reference
				case 3: // 5V Digital supply
				case 4: // 5V Analog supply
					theVolts = count * 6.1;
					break;
				case 6: // Fused 12V LED
				case 8:	// Un-fused 12 Raw
				case 9:	// Fused 12V Raw
				case 10:// Fused 12V to 5V Regulator
					theVolts = count * 14.68;
					break;
				case 14:// ADC 3.3 V digital
					theVolts = count * 4.888;
					break;
				case 15:// ADC 0.238 Ref
					theVolts = count * 0.07629395;
					break;
			}

			return theVolts;
		}
	
		/// <summary>
		/// Channels 0 and 13 and any unlisted number keep the lower limit of 0.
		/// </summary>
		public override double GetVoltageMinimum(int Channel)
		{
			double theVolts = 0;

			switch (Channel) {
				case 1:	// Fused 24V Tray heater
				case 5:	// 24V Manifold Heater
				case 7:	// Fused 24 V Tray Heater (calib board)
				case 11:// 24V Manifold Heater (Fuse Bypassd)
				case 12:// Fused 24V Drive
					// Dividing by the GetVoltage factor shows the pattern: 22637.75 / 29.21,
					// 4727.5 / 6.1 and 11377.0 / 14.68 all equal a count of 775. Channel 14's
					// limit, 3128.32 / 4.888, equals 640.
					theVolts = 22637.75;
					break;
				case 2: // Fused 5V ADC Reference
				case 3: // 5V Digital supply
				case 4: // 5V Analog supply
					theVolts = 4727.5;
					break;
				case 6: // Fused 12V LED
				case 8:	// Un-fused 12 Raw
				case 9:	// Fused 12V Raw
				case 10:// Fused 12V to 5V Regulator
					theVolts = 11377.0;
					break;
				case 14:// ADC 3.3 V digital
					theVolts = 3128.32;
					break;
				case 15:// ADC 0.238 Ref
					theVolts = 215.072;
					break;
			}

			return theVolts;
		}
	
		/// <summary>
		/// The upper limits follow the same pattern. For the 24 V, 5 V and 12 V groups each one
		/// equals a count of 865 times the GetVoltage factor, and for channel 14 it equals 710 ×
		/// 4.888.
		/// </summary>
		public override double GetVoltageMaximum(int Channel)
		{
			// Channels that are not listed keep this very large value.
			double theVolts = 10000000000;

			switch (Channel) {
				case 1:	// Fused 24V Tray heater
				case 5:	// 24V Manifold Heater
				case 7:	// Fused 24 V Tray Heater (calib board)
				case 11:// 24V Manifold Heater (Fuse Bypassd)
				case 12:// Fused 24V Drive
					theVolts = 25266.65;
					break;
				case 2: // Fused 5V ADC Reference
				case 3: // 5V Digital supply
				case 4: // 5V Analog supply
					theVolts = 5276.5;
					break;
				case 6: // Fused 12V LED
				case 8:	// Un-fused 12 Raw
				case 9:	// Fused 12V Raw
				case 10:// Fused 12V to 5V Regulator
					theVolts = 12698.2;
					break;
				case 14:// ADC 3.3 V digital
					theVolts = 3470.48;
					break;
				case 15:// ADC 0.238 Ref
					theVolts = 263.952;
					break;
			}
			return theVolts;
		}


		/// <summary>
		/// Read the PIC24 firmware revision from the board.
		/// </summary>
		public double Pic24Revision
		{
			// Unlike the persistent LED properties, this checks the connection before the firmware
			// revision, so a disconnected board throws even on old firmware.
			get
			{
				double fRevision = 0.0;

				
				if (!XFECommunication.Connected)
					throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Get FirmwareRevision)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.CONTROLLER_NOT_PRESENT);

				// Returns 0 when the firmware is below 0.34, without sending a command.
				if (XFECommunication.FirmwareRevision < 0.34) {
					// pic24 firmware before revision 3.4 (pump) do not support this command
					return fRevision;
				}

				byte[] txBuffer = new byte[4] { 0xAA, 0, 0, 0 };
				byte[] rxBuffer = new byte[4];
				try
				{
					// A true result from SendAndGet, or any exception it throws, is treated as a
					// failed exchange and yields 0.
					if (XFECommunication.SendAndGet(BoardAddress.SYRINGE_PRESSURE_TECH_DO, txBuffer, rxBuffer, false))
					{
						return fRevision;
					}
				}
				catch
				{
					return fRevision;
				}

				double major = (double)rxBuffer[2];
				double minor = (double)rxBuffer[3];

				// Reply byte 2 is the major number and byte 3 the minor number. The minor number
				// is divided by the first power of ten above it: 3 and 4 give 3.4, 3 and 25 give
				// 3.25, and 3 and 150 give 3.15. Because a byte never exceeds 255, the last branch
				// covers every remaining value.
				if (minor < 10.0)
				{
					fRevision = major + minor / 10.0;
				}
				else if (minor >= 10 && minor < 100)
				{
					fRevision = major + minor / 100.0;
				}
				else if (minor >= 100 && minor < 1000)
				{
					fRevision = major + minor / 1000.0;
				}
				return fRevision;
			}
		}

	
		public override object GetSpecialProperty(string PropertyName)
		{
			// Names are compared in lower case, so "PIC24Revision" matches too. A null name throws
			// before the base class is reached.
			switch (PropertyName.ToLower())
			{
				case "pic24revision":
					return Pic24Revision;
				case "pic24partnumber":
					return GetPIC24PartNumber();
				default:
					return base.GetSpecialProperty(PropertyName);
			}
		}


		/// <summary>
		/// Has no cases of its own and forwards every name to the base class.
		/// </summary>
		public override void SetSpecialProperty(string PropertyName, object value)
		{
			switch (PropertyName.ToLower())
			{
				default:
					base.SetSpecialProperty(PropertyName, value);
					break;
			}

		}

		
		/// <summary>
		/// Returns an empty string if the exchange fails or SendAndGet returns true. It still
		/// throws if the connection is already down.
		/// </summary>
		public string GetPIC24PartNumber()
		{
			string PartNumber = "";

			if (!XFECommunication.Connected)
				throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (GetPIC24PartNumber)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.CONTROLLER_NOT_PRESENT);

			byte[] txBuffer = new byte[4] { 0xB7, 0, 0, 0 };
			byte[] rxBuffer = new byte[4];
			try
			{
				if (XFECommunication.SendAndGet(BoardAddress.SYRINGE_PRESSURE_TECH_DO, txBuffer, rxBuffer, false))
				{
					return PartNumber;
				}
			}
			catch
			{
				return PartNumber;
			}

			// Appends reply bytes 2 and 3 to the fixed prefix, each as one character, so the
			// result is always the prefix plus exactly two characters.
			PartNumber = "S7850-801";
			PartNumber += ((char)rxBuffer[2]).ToString();
			PartNumber += ((char)rxBuffer[3]).ToString();
			
			return PartNumber;
		}
	}

}
