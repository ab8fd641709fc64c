/*
 * Controls a 24-well analyzer through the shared IInstrumentController. It extends
 * ControllerXFe_24Sim with its own subsystem objects, settings that mirror the instrument's
 * EEPROM, serial-number handling, calibration, measurement and firmware loading. InitInterfaces
 * must run first: it builds ControllerMonitoring and the other subsystems, and nearly every method
 * casts ControllerMonitoring or ControllerEO to the 24P types. Connect then reconciles each
 * subsystem's EEPROM with the configuration, restores or migrates the serial number, and loads
 * measurement and equilibration settings before it reports the connection. ExecuteCalibrate runs
 * autozero, two coarse AutoLED passes around ExecuteReferenceGainAdjust, and FineAutoLED, and it
 * publishes a protocol item before and after each step. Measure reads dark levels once per board,
 * then loops over row-by-row ADC readings, building ticks that it hands to CurrentData and to tick
 * listeners.
 */
#region

using System;
using System.Reflection;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using Xfe.Instrument.Controller.Enums;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using XFECore;
using Xfe.Instrument.Controller.Exceptions;
using Controller.XFe_24Sim;
using ControllerXFe_24P;
using System.Globalization;


#endregion

namespace ControllerXFe_24PSim
{
	/// <summary>
	/// MEF exports one shared instance under IInstrumentController, so every importer works with
	/// the same controller object and the same in-memory setting fields declared below.
	/// </summary>
	[Export(typeof(IInstrumentController))]
	[PartCreationPolicy(CreationPolicy.Shared)]
	public class ControllerXFe_24PSim : Controller.XFe_24Sim.ControllerXFe_24Sim, IInstrumentController
	{
		#region Private Variables
		/// <summary>
		/// The serial parts start empty. Until the InstrumentSerialNumberEEPROM setter fills them,
		/// the combined serial that its getter validates is an empty string.
		/// </summary>
		private string _serialPart1 = "";
		private string _serialPart2 = "";
		private string _serialPart3 = "";
		/// <summary>
		/// These fields hold the stored settings for as long as this object lives.
		/// ReadSettingFromEEPROM and SaveSettingToEEPROM reach them only through string names.
		/// Numeric fields start at 0, and the Load methods read 0 as "never written", so they push
		/// configuration values in instead of reading these.
		/// </summary>
		private int _equilibrateCycleCountEEPROM;
		private int _equilibrateMixTimeEEPROM;
		private int _equilibrateWaitTimeEEPROM;
		/// <summary>
		/// This is the only flag here that starts as true. LoadEquilibrationSettings reads it back
		/// only when InitialEquilibrateCycleCount is already above 0.
		/// </summary>
		private bool _equilibrateONEEPROM = true;

		private int _initialEquilibrateCycleCountEEPROM;
		private int _initialEquilibrateMixTimeEEPROM;
		private int _initialEquilibrateWaitTimeEEPROM;

		/// <summary>
		/// This starts at 0.0, so the first LoadMeasurementSettingsFromEEProm call pushes
		/// DefaultAtmPressure and FirstUse from the configuration instead of reading them.
		/// </summary>
		private double _atmosphericPressureEEPROM;
		private bool _firstUseEEPROM;

		/// <summary>
		/// MaximumLEDExcitation also works as the marker for the calibration block. While it is 0
		/// or less, LoadCalibrationSettings writes every calibration value from the configuration
		/// instead of reading these fields.
		/// </summary>
		private int _darkTargetEEPROM;
		private int _maximumLEDExcitationEEPROM;
		private double _calibrationToleranceEEPROM;
		private double _finalValidityPercentageEEPROM;
		private int _numCalibrationPointEEPROM;

		/// <summary>
		/// Autozero limits are kept as long here but are narrowed to int when
		/// LoadCalibrationSettings passes them to SetDefaultOffsetTarget.
		/// </summary>
		private long _autozeroDefaultEEPROM;
		private long _autozeroMinimumEEPROM;
		private long _autozeroMaximumEEPROM;

		private int _preCalibrationCycleCountTimeEEPROM;
		private int _preCalibrationMixTimeEEPROM;
		private int _preCalibrationWaitTimeEEPROM;
		private int _preCalibrationWaitAfterTempAdjustmentLoadTimeEEPROM;
		private int _waitAfterLoadingDurationEEPROM;

		/// <summary>
		/// This is the last status colour requested through StatusLEDOn. It starts at the default
		/// LEDColor value, and StatusLEDOn returns it when ControllerMonitoring is null or when an
		/// exception is swallowed.
		/// </summary>
		private LEDColor _currentLED;
		#endregion
		#region EEPROM Accessors 
		/// <summary>
		/// Every Load call gets the same force flag and returns whether the configuration changed.
		/// When forced, every block is pushed from the configuration into storage instead of being
		/// read. The four Load methods in this class return false on every path, so they never
		/// trigger the configuration save at the end.
		/// </summary>
		public override void ReadAllSettingsFromEEPROM(bool forceEEPROMUpdate)
		{
			bool SaveConfigFile = false;

			// Blocks are handled in the order equilibration, measurement, calibration, power. Each
			// block checks its own empty marker (InitialEquilibrateCycleCount,
			// AtmosphericPressure, MaximumLEDExcitation, GreenLEDPower), so in one call a block
			// can be read while another is pushed.
			if (LoadEquilibrationSettings(forceEEPROMUpdate))
				SaveConfigFile = true;

			if (LoadMeasurementSettingsFromEEProm(forceEEPROMUpdate))
				SaveConfigFile = true;

			if (LoadCalibrationSettings(forceEEPROMUpdate))
				SaveConfigFile = true;

			if (LoadPowerSettings(forceEEPROMUpdate))
				SaveConfigFile = true;

			if (SaveConfigFile == true)
				_configurationService.SaveInstrumentConfigurationData();
		}
		/// <summary>
		/// This pushes the current values of all four blocks in the same order as
		/// ReadAllSettingsFromEEPROM. SaveCalibrationSettings and SavePowerSettings run with their
		/// default true, so each runs its base save and also writes its EEPROM fields.
		/// </summary>
		public override void SaveAllSettingsToEEPROM()
		{
			SaveEquilibrationSettingsToEEPROM();
			SaveMeasurementSettingsToEEPROM();
			SaveCalibrationSettings();
			SavePowerSettings();
		}

		//Set/Get/Method EEPROM value based on name
		public override object ReadSettingFromEEPROM(string Name)
		{
			// Unknown names return the boxed int 0. Callers cast the result directly, so a name
			// typo combined with a cast to double, long or bool throws InvalidCastException.
			switch (Name)
			{
				// The three LED powers live in the monitoring object rather than in fields of this
				// class. "GreenLEDPower" is the name that LoadPowerSettings and SavePowerSettings
				// use for the BlueLEDPower property, so no separate green value is kept.
				case "GreenLEDPower":
					return ((ControllerMonitoringXFe_24PSim)ControllerMonitoring).ReadLEDPowerFromEEPROM(LEDColor.Green);
				case "AmberLEDPower":
					return ((ControllerMonitoringXFe_24PSim)ControllerMonitoring).ReadLEDPowerFromEEPROM(LEDColor.Amber);
				case "RedLEDPower":
					return ((ControllerMonitoringXFe_24PSim)ControllerMonitoring).ReadLEDPowerFromEEPROM(LEDColor.Red);
				// Every other name returns the boxed value of its property, as int, double, long
				// or bool to match the property's type. Callers must unbox with exactly that type.
				case "DarkTarget":
					return DarkTarget_EEPROM;
				case "MaximumLEDExcitation":
					return MaximumLED_EEPROM;
				case "CalibrationTolerance":
					return CalibrationTolerance_EEPROM;
				case "FinalValidityPercentage":
					return FinalValidityPrct_EEPROM;
				case "NumCalibrationPoint":
					return NumCalibrationPoint_EEPROM;
				case "AutozeroDefault":
					return AutoZeroDefault_EEPROM;
				case "AutozeroMin":
					return AutoZeroMinimum_EEPROM;
				case "AutozeroMax":
					return AutoZeroMaximum_EEPROM;
				case "PreCalibrationCycleCountTime":
					return PreCalibrationCycleCount_EEPROM;
				case "PreCalibrationMixTime":
					return PreCalibrationMixTime_EEPROM;
				case "PreCalibrationWaitTime":
					return PreCalibrationWaitTime_EEPROM;
				case "PreCalibrationWaitAfterTempAdjustmentLoadTime":
					return PreCalibrationWaitAfterTempAdjustmentLoadTime_EEPROM;
				case "WaitAfterLoadingDuration":
					return WaitAfterLoadingDuration_EEPROM;
				case "AtmosphericPressure":
					return AtmosphericPressure_EEPROM;
				case "EquilibrateON":
					return EquilibrateON_EEPROM;
				case "EquilibrateCycleCount":
					return EquilibrateCycleCount_EEPROM;
				case "EquilibrateMixTime":
					return EquilibrateMixTime_EEPROM;
				case "EquilibrateWaitTime":
					return EquilibrateWaitTime_EEPROM;
				case "InitialEquilibrateCycleCount":
					return InitialEquilibrateCycleCount_EEPROM;
				case "InitialEquilibrateMixTime":
					return InitialEquilibrateMixTime_EEPROM;
				case "InitialEquilibrateWaitTime":
					return InitialEquilibrateWaitTime_EEPROM;
				case "FirstUse":
					return FirstUse_EEPROM;
				// The switch compares strings exactly, so a name that differs only in case, such
				// as "darktarget", also lands here and returns 0.
				default:
					return 0;
			}
		}
		/// <summary>
		/// The value must be boxed as exactly the target type. For example, passing an int for
		/// "AutozeroDefault" throws on the (long) unbox. Unknown names are ignored.
		/// </summary>
		public override void SaveSettingToEEPROM(string Name, object Value)
		{
			// Each case writes one in-memory field or, for the LED powers, a property on the
			// monitoring object. Nothing here writes the configuration file.
			switch (Name)
			{
				case "GreenLEDPower":
					((ControllerMonitoringXFe_24PSim)ControllerMonitoring).WriteLEDPowerToEEPROM(LEDColor.Green, (int)Value);
					break;
				case "AmberLEDPower":
					((ControllerMonitoringXFe_24PSim)ControllerMonitoring).WriteLEDPowerToEEPROM(LEDColor.Amber, (int)Value);
					break;
				case "RedLEDPower":
					((ControllerMonitoringXFe_24PSim)ControllerMonitoring).WriteLEDPowerToEEPROM(LEDColor.Red, (int)Value);
					break;
				case "DarkTarget":
					DarkTarget_EEPROM = (int)Value;
					break;
				case "MaximumLEDExcitation":
					MaximumLED_EEPROM = (int)Value;
					break;
				case "CalibrationTolerance":
					CalibrationTolerance_EEPROM = (double)Value;
					break;
				case "FinalValidityPercentage":
					FinalValidityPrct_EEPROM = (double)Value;
					break;
				case "NumCalibrationPoint":
					NumCalibrationPoint_EEPROM = (int)Value;
					break;
				case "AutozeroDefault":
					AutoZeroDefault_EEPROM = (long)Value;
					break;
				case "AutozeroMin":
					AutoZeroMinimum_EEPROM = (long)Value;
					break;
				case "AutozeroMax":
					AutoZeroMaximum_EEPROM = (long)Value;
					break;
				case "PreCalibrationCycleCountTime":
					PreCalibrationCycleCount_EEPROM = (int)Value;
					break;
				case "PreCalibrationMixTime":
					PreCalibrationMixTime_EEPROM = (int)Value;
					break;
				case "PreCalibrationWaitTime":
					PreCalibrationWaitTime_EEPROM = (int)Value;
					break;
				case "PreCalibrationWaitAfterTempAdjustmentLoadTime":
					PreCalibrationWaitAfterTempAdjustmentLoadTime_EEPROM = (int)Value;
					break;
				case "WaitAfterLoadingDuration":
					WaitAfterLoadingDuration_EEPROM = (int)Value;
					break;
				case "AtmosphericPressure":
					AtmosphericPressure_EEPROM = (double)Value;
					break;
				case "EquilibrateON":
					EquilibrateON_EEPROM = (bool)Value;
					break;
				case "EquilibrateCycleCount":
					EquilibrateCycleCount_EEPROM = (int)Value;
					break;
				case "EquilibrateMixTime":
					EquilibrateMixTime_EEPROM = (int)Value;
					break;
				case "EquilibrateWaitTime":
					EquilibrateWaitTime_EEPROM = (int)Value;
					break;
				case "InitialEquilibrateCycleCount":
					InitialEquilibrateCycleCount_EEPROM = (int)Value;
					break;
				case "InitialEquilibrateMixTime":
					InitialEquilibrateMixTime_EEPROM = (int)Value;
					break;
				case "InitialEquilibrateWaitTime":
					InitialEquilibrateWaitTime_EEPROM = (int)Value;
					break;
				case "FirstUse":
					FirstUse_EEPROM = (bool)Value;
					break;

			}
		}



		//Getters an Setters Used to simplify code (Accessors to Values in EEPROM)
		public override string InstrumentSerialNumberEEPROM
		{
			// Each read rebuilds the serial from the three parts and runs IsSerialNumberValid on
			// it. When Connect reads this property several times in a row, each read validates the
			// parts again.
			get
			{
				string part1 = InstrumentSerialPart1;
				string part2 = InstrumentSerialPart2;
				string part3 = InstrumentSerialPart3;
				// A set followed by a get does not always give back the same string. Setting
				// "1234" stores "000", "1" and "234", which read back as "0001234" before
				// validation.
				string serialNumber = part1 + part2 + part3;


				// An invalid combined serial is also cleared in storage, so every later read
				// returns "".
				if (!IsSerialNumberValid(serialNumber, false))
				{
					// Clearing goes through the setter. An empty string has length 0, so the parts
					// become "000", "000" and "". The next read combines them into "000000" and
					// validates that string.
					InstrumentSerialNumberEEPROM = "";
					return "";
				}
				else
					return serialNumber;
			}
			set
			{
				// Splits the serial into three parts of up to 3 characters from the right.
				// "12345678" becomes "12", "345", "678", and "1234" becomes "000", "1", "234".
				// Strings longer than 9 characters change nothing.
				if (value.Length <= 3)
				{
					// 987
					InstrumentSerialPart3 = value;
					InstrumentSerialPart2 = "000";
					InstrumentSerialPart1 = "000";
				}
				else if (value.Length <= 6)
				{
					// 654987
					InstrumentSerialPart3 = value.Substring(value.Length - 3, 3);
					// The middle part takes whatever comes before the last three characters. For 5
					// characters it is only two long, so "12345" gives "000", "12" and "345".
					InstrumentSerialPart2 = value.Substring(0, value.Length - 3);
					InstrumentSerialPart1 = "000";
				}
				else if (value.Length <= 9)
				{
					// 321654987
					InstrumentSerialPart3 = value.Substring(value.Length - 3, 3);
					InstrumentSerialPart2 = value.Substring(value.Length - 6, 3);
					// The first part holds 1 to 3 characters in the same way, so "1234567" gives
					// "1", "234" and "567".
					InstrumentSerialPart1 = value.Substring(0, value.Length - 6);
				}
			}
		}
		/// <summary>
		/// These three accessors store the parts as given, without padding or validation. Only the
		/// InstrumentSerialNumberEEPROM setter adds the "000" padding.
		/// </summary>
		public string InstrumentSerialPart1
		{
			get { return _serialPart1; }
			set { _serialPart1 = value; }
		}
		public string InstrumentSerialPart2
		{
			get { return _serialPart2; }
			set { _serialPart2 = value; }
		}
		public string InstrumentSerialPart3
		{
			get { return _serialPart3; }
			set { _serialPart3 = value; }
		}

		#region Equilibration
		public bool LoadEquilibrationSettings(bool forceEEPROMUpdate)
		{
			// A stored value of 0 or less means the EEPROM was never written. The configuration
			// values are then pushed in, otherwise the EEPROM values overwrite the configuration.
			// This always returns false, so ReadAllSettingsFromEEPROM never saves the
			// configuration file because of it.
			if ((int)ReadSettingFromEEPROM("InitialEquilibrateCycleCount") <= 0 || forceEEPROMUpdate == true)
			{
				MIRONO.Infrastructure.Diagnostics.AuditTrailManager.AddAuditTrailEntry(new MIRONO.Infrastructure.Diagnostics.AuditTrailEntry()
				{
					TimeStamp = DateTime.Now,
					Component = "EEPROM",
					Description = string.Format("No Equilibration settings in EEPROM. Sending Equilibration settings from the Config file to the EEPROM."),
					Queue = false
				});
				SaveEquilibrationSettingsToEEPROM();
			}
			else
			{
				// Each stored value is copied into the configuration as an invariant-culture
				// string, with an empty third argument. This method does not call
				// SaveInstrumentConfigurationData itself, so the configuration file is not written
				// here.
				int storedValue = (int)ReadSettingFromEEPROM("InitialEquilibrateCycleCount");
				ConfigurationService.Set(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.InitialEquilibrateCount24P, storedValue.ToString(CultureInfo.InvariantCulture), "");
				storedValue = (int)ReadSettingFromEEPROM("InitialEquilibrateMixTime");
				ConfigurationService.Set(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.InitialEquilibrateMixTime24P, storedValue.ToString(CultureInfo.InvariantCulture), "");
				storedValue = (int)ReadSettingFromEEPROM("InitialEquilibrateWaitTime");
				ConfigurationService.Set(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.InitialEquilibrateWaitTime24P, storedValue.ToString(CultureInfo.InvariantCulture), "");
				storedValue = (int)ReadSettingFromEEPROM("EquilibrateCycleCount");
				ConfigurationService.Set(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.EquilibrateCount24P, storedValue.ToString(CultureInfo.InvariantCulture), "");
				storedValue = (int)ReadSettingFromEEPROM("EquilibrateMixTime");
				ConfigurationService.Set(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.EquilibrateMixTime24P, storedValue.ToString(CultureInfo.InvariantCulture), "");
				storedValue = (int)ReadSettingFromEEPROM("EquilibrateWaitTime");
				ConfigurationService.Set(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.EquilibrateWaitTime24P, storedValue.ToString(CultureInfo.InvariantCulture), "");

				// bool.ToString with the invariant culture gives "True" or "False", the same text
				// Connect and LoadPowerSettings write for other flags.
				bool equilibrateOn = (bool)ReadSettingFromEEPROM("EquilibrateON");
				ConfigurationService.Set(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.EquilibrateON24P, equilibrateOn.ToString(CultureInfo.InvariantCulture), "");
			}

			return false;
		}
		/// <summary>
		/// The configuration values are read as int or bool, so each boxed value matches the unbox
		/// in SaveSettingToEEPROM. If the configuration holds 0 for InitialEquilibrateCycleCount,
		/// the block still looks empty, and the next LoadEquilibrationSettings pushes the
		/// configuration again.
		/// </summary>
		public void SaveEquilibrationSettingsToEEPROM()
		{
			SaveSettingToEEPROM("InitialEquilibrateCycleCount", ConfigurationService.Get<int>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.InitialEquilibrateCount24P));
			SaveSettingToEEPROM("InitialEquilibrateMixTime", ConfigurationService.Get<int>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.InitialEquilibrateMixTime24P));
			SaveSettingToEEPROM("InitialEquilibrateWaitTime", ConfigurationService.Get<int>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.InitialEquilibrateWaitTime24P));

			SaveSettingToEEPROM("EquilibrateCycleCount", ConfigurationService.Get<int>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.EquilibrateCount24P));
			SaveSettingToEEPROM("EquilibrateMixTime", ConfigurationService.Get<int>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.EquilibrateMixTime24P));
			SaveSettingToEEPROM("EquilibrateWaitTime", ConfigurationService.Get<int>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.EquilibrateWaitTime24P));
			SaveSettingToEEPROM("EquilibrateON", ConfigurationService.Get<bool>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.EquilibrateON24P));
		}

		/// <summary>
		/// These are plain accessors over the equilibration fields. The names used with
		/// ReadSettingFromEEPROM and SaveSettingToEEPROM leave out the "_EEPROM" suffix, so
		/// "EquilibrateMixTime" reaches EquilibrateMixTime_EEPROM.
		/// </summary>
		public int EquilibrateMixTime_EEPROM
		{
			get { return _equilibrateMixTimeEEPROM; }
			set { _equilibrateMixTimeEEPROM = value; }
		}

		public int EquilibrateWaitTime_EEPROM
		{
			get { return _equilibrateWaitTimeEEPROM; }
			set { _equilibrateWaitTimeEEPROM = value; }
		}

		public int EquilibrateCycleCount_EEPROM
		{
			get { return _equilibrateCycleCountEEPROM; }
			set { _equilibrateCycleCountEEPROM = value; }
		}

		public int InitialEquilibrateCycleCount_EEPROM
		{
			get { return _initialEquilibrateCycleCountEEPROM; }
			set { _initialEquilibrateCycleCountEEPROM = value; }
		}

		public int InitialEquilibrateMixTime_EEPROM
		{
			get { return _initialEquilibrateMixTimeEEPROM; }
			set { _initialEquilibrateMixTimeEEPROM = value; }
		}

		public int InitialEquilibrateWaitTime_EEPROM
		{
			get { return _initialEquilibrateWaitTimeEEPROM; }
			set { _initialEquilibrateWaitTimeEEPROM = value; }
		}

		public bool EquilibrateON_EEPROM
		{
			get { return _equilibrateONEEPROM; }
			set { _equilibrateONEEPROM = value; }
		}
		#endregion
		/// <summary>
		/// This loads the measurement block with the same read-or-push rule as the equilibration
		/// load. An AtmosphericPressure of 0.0 or below marks the block as empty. The method
		/// returns false on both paths.
		/// </summary>
		public bool LoadMeasurementSettingsFromEEProm(bool forceEEPROMUpdate)
		{
			if ((double)ReadSettingFromEEPROM("AtmosphericPressure") <= 0.0 || forceEEPROMUpdate == true)
			{
				MIRONO.Infrastructure.Diagnostics.AuditTrailManager.AddAuditTrailEntry(new MIRONO.Infrastructure.Diagnostics.AuditTrailEntry()
				{
					TimeStamp = DateTime.Now,
					Component = "EEPROM",
					Description = string.Format("No Measurement settings in EEPROM. Sending Measurement settings from the Config file to the EEPROM."),
					Queue = false
				});
				SaveMeasurementSettingsToEEPROM();
			}
			else
			{
				// The stored pressure replaces DefaultAtmPressure directly, while FirstUse goes
				// into the configuration as "True" or "False". The stored FirstUse is read only
				// while the stored pressure is above 0.
				DefaultAtmPressure = (double)ReadSettingFromEEPROM("AtmosphericPressure");
				bool firstUse=(bool)ReadSettingFromEEPROM("FirstUse");
				ConfigurationService.Set(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.FirstUse, firstUse.ToString(CultureInfo.InvariantCulture), "");

			}
			return false;
		}
		/// <summary>
		/// DefaultAtmPressure is passed boxed as it is, so the (double) unbox in
		/// SaveSettingToEEPROM succeeds only if that property is a double. FirstUse is read from
		/// the configuration as a bool.
		/// </summary>
		public void SaveMeasurementSettingsToEEPROM()
		{
			SaveSettingToEEPROM("AtmosphericPressure", DefaultAtmPressure);
			SaveSettingToEEPROM("FirstUse", ConfigurationService.Get<bool>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.FirstUse));
			
		}
		
		/// <summary>
		/// This starts as false. Only SaveMeasurementSettingsToEEPROM, or a by-name call to
		/// SaveSettingToEEPROM, changes it.
		/// </summary>
		public bool FirstUse_EEPROM
		{
			get { return _firstUseEEPROM; }
			set { _firstUseEEPROM = value; }


		}



		public double AtmosphericPressure_EEPROM
		{
			get { return _atmosphericPressureEEPROM; }
			set { _atmosphericPressureEEPROM = value; }
		}

		/// <summary>
		/// The bad-flag reset runs before the empty check. The method then either pushes the
		/// configured powers into storage or copies the stored powers into ControllerMonitoring. It
		/// returns false on every path, so ReadAllSettingsFromEEPROM never saves the configuration
		/// because of it.
		/// </summary>
		public override bool LoadPowerSettings(bool forceEEPROMUpdate)
		{
			// A bad LED-power flag resets all three powers to 90 and saves them before the EEPROM
			// check below, then clears the flag.
			if (ConfigurationService.Get<bool>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.Factory_255_YellowLED24P))
			{
				// blueLEDPower is reset together with amber and red. In this class the blue LED's
				// stored name is "GreenLEDPower".
				InstrumentConfigurationData.PowerSettings.amberLEDPower = 90;
				InstrumentConfigurationData.PowerSettings.blueLEDPower = 90;
				InstrumentConfigurationData.PowerSettings.redLEDPower = 90;
				SavePowerSettings();
				ConfigurationService.Set(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.Factory_255_YellowLED24P, false.ToString(CultureInfo.InvariantCulture), "");
				ConfigurationService.SaveInstrumentConfigurationData();
			}

			// A GreenLEDPower of 0 or below marks the power block as empty. The base load then
			// runs with false. SavePowerSettings then runs with its default true, so it runs the
			// base save and writes the three monitoring powers to storage.
			if ((int)ReadSettingFromEEPROM("GreenLEDPower") <= 0 || forceEEPROMUpdate == true)
			{
				MIRONO.Infrastructure.Diagnostics.AuditTrailManager.AddAuditTrailEntry(new MIRONO.Infrastructure.Diagnostics.AuditTrailEntry()
				{
					TimeStamp = DateTime.Now,
					Component = "EEPROM",
					Description = string.Format("No Power settings in EEPROM. Sending Power settings from the Config file to the EEPROM."),
					Queue = false
				});
				base.LoadPowerSettings(false);
				SavePowerSettings();
			}
			else
			{
				((ControllerMonitoringXFe_24PSim)ControllerMonitoring).AmberLEDPower = (int)ReadSettingFromEEPROM("AmberLEDPower");
				((ControllerMonitoringXFe_24PSim)ControllerMonitoring).BlueLEDPower = (int)ReadSettingFromEEPROM("GreenLEDPower");
				((ControllerMonitoringXFe_24PSim)ControllerMonitoring).RedLEDPower = (int)ReadSettingFromEEPROM("RedLEDPower");
				// Passing false runs only the base save, so the powers just read are not written
				// back to storage. The blue power comes from the name "GreenLEDPower".
				SavePowerSettings(false);
			}
			return false;
		}
		/// <summary>
		/// The base save runs first with the same flag. The three writes below happen only when the
		/// flag is true. They go in the order amber, blue (stored as "GreenLEDPower"), red, and
		/// each monitoring value must box as int for the unbox in SaveSettingToEEPROM.
		/// </summary>
		public override void SavePowerSettings(bool saveToEEPROM = true)
		{
			base.SavePowerSettings(saveToEEPROM);
			if (saveToEEPROM)
			{
				SaveSettingToEEPROM("AmberLEDPower", ((ControllerMonitoringXFe_24PSim)ControllerMonitoring).AmberLEDPower);
				SaveSettingToEEPROM("GreenLEDPower", ((ControllerMonitoringXFe_24PSim)ControllerMonitoring).BlueLEDPower);
				SaveSettingToEEPROM("RedLEDPower", ((ControllerMonitoringXFe_24PSim)ControllerMonitoring).RedLEDPower);
			}
		}

		/// <summary>
		/// This pushes the configured calibration values into storage when MaximumLEDExcitation is
		/// 0 or below, or when the update is forced. Otherwise it applies the stored values to the
		/// controller, CalibrationConfig and PreCalibrationStepsSettings. It returns false on every
		/// path.
		/// </summary>
		public override bool LoadCalibrationSettings(bool forceEEPROMUpdate,bool saveIfNeeded=false)
		{
			if ((int)ReadSettingFromEEPROM("MaximumLEDExcitation") <= 0 || forceEEPROMUpdate == true)
			{
				MIRONO.Infrastructure.Diagnostics.AuditTrailManager.AddAuditTrailEntry(new MIRONO.Infrastructure.Diagnostics.AuditTrailEntry()
				{
					TimeStamp = DateTime.Now,
					Component = "EEPROM",
					Description = string.Format("No Calibration settings in EEPROM. Sending Calibration settings from the Config file to the EEPROM."),
					Queue = false
				});
				// In the push path the base load runs first with false. SaveCalibrationSettings
				// then runs with its default true and writes every calibration field, so the empty
				// marker takes the value of CalibrationMaximumLED.
				base.LoadCalibrationSettings(false);
				SaveCalibrationSettings();
			}
			else
			{
				// The dark target restored here is the single value saved from the "O2" offset
				// target, and SetDarkOffsetTarget applies it. Every name read below matches one
				// that SaveCalibrationSettings writes.
				SetDarkOffsetTarget((int)ReadSettingFromEEPROM("DarkTarget"));
				CalibrationMaximumLED = (int)ReadSettingFromEEPROM("MaximumLEDExcitation");
				CalibrationValidityPercentage = (double)ReadSettingFromEEPROM("CalibrationTolerance");
				CalibrationConfig.FinalValidityPercentage = (double)ReadSettingFromEEPROM("FinalValidityPercentage");
				CalibrationConfig.NumCalibrationPoints = (int)ReadSettingFromEEPROM("NumCalibrationPoint");

				// All three autozero names unbox as long, so these reads depend on the values
				// having been stored as long.
				long autozeroDefault = (long)ReadSettingFromEEPROM("AutozeroDefault");
				long autozeroMin = (long)ReadSettingFromEEPROM("AutozeroMin");
				long autozeroMax = (long)ReadSettingFromEEPROM("AutozeroMax");
				// The autozero limits are stored as long but narrowed to int here. Values outside
				// the int range would wrap.
				SetDefaultOffsetTarget((int)autozeroDefault, (int)autozeroMin, (int)autozeroMax);

				PreCalibrationStepsSettings.NumMixWaitCycles = (int)ReadSettingFromEEPROM("PreCalibrationCycleCountTime");
				PreCalibrationStepsSettings.MixTime = (int)ReadSettingFromEEPROM("PreCalibrationMixTime");
				PreCalibrationStepsSettings.WaitTime = (int)ReadSettingFromEEPROM("PreCalibrationWaitTime");
				PreCalibrationStepsSettings.WaitAfterLoadingTempAdjustment = (int)ReadSettingFromEEPROM("PreCalibrationWaitAfterTempAdjustmentLoadTime");
				PreCalibrationStepsSettings.WaitAfterLoading = (int)ReadSettingFromEEPROM("WaitAfterLoadingDuration");

				// Passing false still runs the base save but skips writing the EEPROM fields, so
				// the values just read stay as they are in storage.
				SaveCalibrationSettings(false);
			}
			return false;
		}

		public override void SaveCalibrationSettings(bool saveToEEPROM = true)
		{
			// The base save always runs with true, whatever saveToEEPROM is. The flag only
			// controls the writes to the EEPROM fields below.
			base.SaveCalibrationSettings(true);
			if (saveToEEPROM)
			{
				// Only the "O2" dark offset target is stored, narrowed to int.
				// LoadCalibrationSettings restores that one value through SetDarkOffsetTarget for
				// every analyte.
				int darkTarget = (int)GetDarkOffsetTarget("O2");
				SaveSettingToEEPROM("DarkTarget", darkTarget);
				SaveSettingToEEPROM("MaximumLEDExcitation", CalibrationMaximumLED);
				SaveSettingToEEPROM("CalibrationTolerance", CalibrationValidityPercentage);

				SaveSettingToEEPROM("FinalValidityPercentage", CalibrationConfig.FinalValidityPercentage);
				SaveSettingToEEPROM("NumCalibrationPoint", CalibrationConfig.NumCalibrationPoints);

				// These three are unboxed as long in SaveSettingToEEPROM, so CalibrationConfig's
				// autozero values must box as long. Connect reads the same properties and narrows
				// them to int for the autozero engine.
				SaveSettingToEEPROM("AutozeroDefault", CalibrationConfig.AutozeroDefault);
				SaveSettingToEEPROM("AutozeroMin", CalibrationConfig.AutozeroMin);
				SaveSettingToEEPROM("AutozeroMax", CalibrationConfig.AutozeroMax);

				// The five pre-calibration timings are written under names that
				// LoadCalibrationSettings reads back into the same PreCalibrationStepsSettings
				// members.
				SaveSettingToEEPROM("PreCalibrationCycleCountTime", PreCalibrationStepsSettings.NumMixWaitCycles);
				SaveSettingToEEPROM("PreCalibrationMixTime", PreCalibrationStepsSettings.MixTime);
				SaveSettingToEEPROM("PreCalibrationWaitTime", PreCalibrationStepsSettings.WaitTime);
				SaveSettingToEEPROM("PreCalibrationWaitAfterTempAdjustmentLoadTime", PreCalibrationStepsSettings.WaitAfterLoadingTempAdjustment);
				SaveSettingToEEPROM("WaitAfterLoadingDuration", PreCalibrationStepsSettings.WaitAfterLoading);

			}
		}

		/// <summary>
		/// These are plain accessors for the calibration fields. The string names differ from the
		/// property names: "MaximumLEDExcitation" maps to MaximumLED_EEPROM and
		/// "FinalValidityPercentage" maps to FinalValidityPrct_EEPROM. Renaming a setting means
		/// updating both switch statements.
		/// </summary>
		public int MaximumLED_EEPROM
		{
			get { return _maximumLEDExcitationEEPROM; }
			set { _maximumLEDExcitationEEPROM = value; }
		}
		public int DarkTarget_EEPROM
		{
			get { return _darkTargetEEPROM; }
			set { _darkTargetEEPROM = value; }
		}
		public int NumCalibrationPoint_EEPROM
		{
			get { return _numCalibrationPointEEPROM; }
			set { _numCalibrationPointEEPROM = value; }
		}
		public long AutoZeroDefault_EEPROM
		{
			get { return _autozeroDefaultEEPROM; }
			set { _autozeroDefaultEEPROM = value; }
		}

		public long AutoZeroMinimum_EEPROM
		{
			get { return  _autozeroMinimumEEPROM; }
			set { _autozeroMinimumEEPROM = value; }
		}
		public long AutoZeroMaximum_EEPROM
		{
			get { return _autozeroMaximumEEPROM; }
			set { _autozeroMaximumEEPROM = value; }
		}
		public int PreCalibrationCycleCount_EEPROM
		{
			get { return _preCalibrationCycleCountTimeEEPROM; }
			set { _preCalibrationCycleCountTimeEEPROM = value; }
		}

		public int PreCalibrationMixTime_EEPROM
		{
			get { return _preCalibrationMixTimeEEPROM; }
			set { _preCalibrationMixTimeEEPROM = value; }
		}

		public int PreCalibrationWaitTime_EEPROM
		{
			get { return _preCalibrationWaitTimeEEPROM; }
			set { _preCalibrationWaitTimeEEPROM = value; }
		}

		public int PreCalibrationWaitAfterTempAdjustmentLoadTime_EEPROM
		{
			get { return _preCalibrationWaitAfterTempAdjustmentLoadTimeEEPROM; }
			set { _preCalibrationWaitAfterTempAdjustmentLoadTimeEEPROM = value; }
		}

		public int WaitAfterLoadingDuration_EEPROM
		{
			get { return _waitAfterLoadingDurationEEPROM; }
			set { _waitAfterLoadingDurationEEPROM = value; }
		}

		public double CalibrationTolerance_EEPROM
		{
			get { return _calibrationToleranceEEPROM; }
			set { _calibrationToleranceEEPROM = value; }
		}

		public double FinalValidityPrct_EEPROM
		{
			get { return _finalValidityPercentageEEPROM; }
			set { _finalValidityPercentageEEPROM = value; }
		}
		#endregion


		/// <summary>
		/// These hold the engines that the base connect installed once Connect replaces them with
		/// the 24P engines. When SwitchToXFeCalibrationEngine is set, ExecuteCalibrate swaps them
		/// back in for the duration of its base call.
		/// </summary>
		private IAutoZeroCalibrationEngine _OldAutozeroCalibrationEngine;
		private IAutoLEDCalibrationEngine _OldAutoLEDCalibrationEngine;

		public XFe24PAutozeroCalibrationEngine _AutozeroCalibrationEngine;
		public XFe24PAutoLEDCalibrationEngine _AutoLEDCalibrationEngine;

		/// <summary>
		/// InitInterfaces and OnBarcodeEvent write this flag, and OnBarcodeEvent runs on a
		/// background thread. BarcodeWandConnected reads it.
		/// </summary>
		private bool _barcodeWandConnected;

		private IDialogService _dialogService;
		/// <summary>
		/// The dialog service is fetched from the ServiceLocator on first use, and the setter can
		/// put another one in place. Connect's invalid-serial and power-cycle dialogs fetch
		/// IDialogService directly instead of using this property.
		/// </summary>
		protected IDialogService DialogService
		{
			get { return _dialogService ?? (_dialogService = ServiceLocator.Current.GetInstance<IDialogService>()); }
			set { _dialogService = value; }
		}
		/// <summary>
		/// Only the name is set here. The subsystem objects are created later by InitInterfaces.
		/// </summary>
		public ControllerXFe_24PSim()
			: base()
		{
			Name = "ControllerXFe_24PSim";
		}


		/// <summary>
		/// The setter disposes the engine it already holds before storing the new one. Each Connect
		/// that uses the new calibration method therefore disposes the engine kept by the previous
		/// Connect.
		/// </summary>
		public IAutoZeroCalibrationEngine OldAutoZeroCalibrationEngine
		{
			get
			{
				return _OldAutozeroCalibrationEngine;
			}

			set
			{
				if (_OldAutozeroCalibrationEngine != null)
					_OldAutozeroCalibrationEngine.Dispose();

				_OldAutozeroCalibrationEngine = value;
			}
		}

		/// <summary>
		/// This follows the same dispose-then-replace rule as OldAutoZeroCalibrationEngine, for the
		/// LED engine.
		/// </summary>
		public IAutoLEDCalibrationEngine OldAutoLEDCalibrationEngine
		{
			get
			{
				return _OldAutoLEDCalibrationEngine;
			}

			set
			{
				if (_OldAutoLEDCalibrationEngine != null)
					_OldAutoLEDCalibrationEngine.Dispose();

				_OldAutoLEDCalibrationEngine = value;
			}
		}



		/// <summary>
		/// This forwards unchanged to the base, including the serial-check flag.
		/// </summary>
		public override bool AfterConnect(bool CheckSerialNumber = true)
		{
			
			
			return base.AfterConnect(CheckSerialNumber);
		}
		public override bool Connect(IInstrumentType Instrument, bool CheckSerialNumber = true)
		{
			// The serial check is disabled for the base connect. It runs at the end, after the
			// serial number has been reconciled with the EEPROM.
			if (base.Connect(Instrument, false))
			{
				// Create calibration engine objects here so the dependants
				// are not set to null.

				if (CalibrationConfig.UseNewCalibrationMethod)
				{
					// The engines installed by the base connect are kept rather than dropped, so
					// ExecuteCalibrate can swap them back in. The new autozero engine gets the
					// autozero minimum, maximum, default and dark target narrowed to int. The new
					// LED engine gets the whole CalibrationConfig.
					OldAutoZeroCalibrationEngine = AutoZeroCalibrationEngine;
					OldAutoLEDCalibrationEngine = AutoLEDCalibrationEngine;

					AutoZeroCalibrationEngine = new XFe24PAutozeroCalibrationEngine(
						  ControllerEO
						, ControllerMonitoring
						, ControllerLCD
						, Calibration
						, (int)CalibrationConfig.AutozeroMin
						, (int)CalibrationConfig.AutozeroMax
						, (int)CalibrationConfig.AutozeroDefault
						, (int)CalibrationConfig.DarkTarget
						, EventAggregator);
					AutoLEDCalibrationEngine = new XFe24PAutoLEDCalibrationEngine(
						 ControllerEO
						, ControllerMonitoring
						, ControllerLCD
						, Calibration
						, true
						, 6
						, CalibrationConfig
						, EventAggregator);

				}

				// A bad-config flag is cleared at once, but it still forces each subsystem to
				// overwrite its EEPROM from the configuration. At the end it exits the process so
				// the instrument can be power-cycled.
				bool badConfig = ConfigurationService.Get<bool>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.EEPromUpdateMode);
				if (badConfig)
				{
					ConfigurationService.Set(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.EEPromUpdateMode, "False", "");
					ConfigurationService.SaveInstrumentConfigurationData();
				}

				// Motor, temperature and injection follow the same rule, in that order. Each reads
				// from its EEPROM when the EEPROM is not empty and update mode is off. Otherwise
				// it writes an audit entry and pushes its configuration values into the EEPROM.
				// Temperature also writes trace lines on both paths.
				if (!ControllerMotor.IsEEPROMEmpty() && badConfig == false)
				{
					ControllerMotor.ReadAllSettingsFromEEPROM();
				}
				else
				{
					MIRONO.Infrastructure.Diagnostics.AuditTrailManager.AddAuditTrailEntry(new MIRONO.Infrastructure.Diagnostics.AuditTrailEntry()
					{
						TimeStamp = DateTime.Now,
						Component = "EEPROM",
						Description = string.Format("No Motor settings in EEPROM. Sending Motor settings from the Config file to the EEPROM."),
						Queue = false
					});
					ControllerMotor.SaveAllSettingsToEEPROM();
				}

				if (!ControllerTemperature.IsEEPROMEmpty() && badConfig == false)
				{
					TraceHelper.WriteInfo("Connect; --> Reading Temperature settings from the EEPROM.");

					ControllerTemperature.ReadAllSettingsFromEEPROM();
				}
				else
				{
					TraceHelper.WriteInfo("Connect; No Temperature settings in EEPROM. Sending Temperature settings from the Config file to the EEPROM.");
					MIRONO.Infrastructure.Diagnostics.AuditTrailManager.AddAuditTrailEntry(new MIRONO.Infrastructure.Diagnostics.AuditTrailEntry()
					{
						TimeStamp = DateTime.Now,
						Component = "EEPROM",
						Description = string.Format("No Temperature settings in EEPROM. Sending Temperature settings from the Config file to the EEPROM."),
						Queue = false
					});
					ControllerTemperature.SaveAllSettingsToEEPROM();
				}

				if (!ControllerInjection.IsEEPROMEmpty() && badConfig == false)
				{
					ControllerInjection.ReadAllSettingsFromEEPROM();
				}
				else
				{
					MIRONO.Infrastructure.Diagnostics.AuditTrailManager.AddAuditTrailEntry(new MIRONO.Infrastructure.Diagnostics.AuditTrailEntry()
					{
						TimeStamp = DateTime.Now,
						Component = "EEPROM",
						Description = string.Format("No Injection settings in EEPROM. Sending Injection settings from the Config file to the EEPROM."),
						Queue = false
					});
					ControllerInjection.SaveAllSettingsToEEPROM();
				}

				string serialNumberOriginal = ConfigurationService.Get<string>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.InstrumentNewSerialNumber);
				// A non-empty stored original serial (saved before a firmware load) is written
				// back to the EEPROM and then cleared, so it is restored only once.
				if (serialNumberOriginal != "")
				{
					MIRONO.Infrastructure.Diagnostics.AuditTrailManager.AddAuditTrailEntry(new MIRONO.Infrastructure.Diagnostics.AuditTrailEntry()
					{
						TimeStamp = DateTime.Now,
						Component = "EEPROM",
						Description = string.Format("Resetting the original Serial number to the EEPROM."),
						Queue = false
					});
					// The setter splits the saved serial into the three parts, so the empty-serial
					// check below already sees the restored value.
					InstrumentSerialNumberEEPROM = serialNumberOriginal;
					serialNumberOriginal = "";
					ConfigurationService.Set(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.InstrumentNewSerialNumber, serialNumberOriginal.ToString(CultureInfo.InvariantCulture), "");
					ConfigurationService.SaveInstrumentConfigurationData();
				}

				// The getter clears an invalid serial and returns "", so an invalid EEPROM serial
				// also takes this branch and is replaced by the configured one. When the EEPROM
				// serial is valid, or both serials are empty, the else branch copies the EEPROM
				// serial into InstrumentSerialNumber.
				if (InstrumentSerialNumberEEPROM == "" && InstrumentSerialNumber != "")
				{
					MIRONO.Infrastructure.Diagnostics.AuditTrailManager.AddAuditTrailEntry(new MIRONO.Infrastructure.Diagnostics.AuditTrailEntry()
					{
						TimeStamp = DateTime.Now,
						Component = "EEPROM",
						Description = string.Format("No Instrument Serial in EEPROM. Sending Instrument Serial from the Config file to the EEPROM."),
						Queue = false
					});

					bool wasOldFormat = false;
					// A 6-character serial whose first two characters are both non-zero is treated
					// as old format and padded to 8 with "00", so "123456" becomes "00123456".
					// After saving, the process is killed so the user restarts.
					if (InstrumentSerialNumber.Length == 6)
					{
						// old format
						if ((InstrumentSerialNumber[0] != '0') && (InstrumentSerialNumber[1] != '0'))
						{
							InstrumentSerialNumber = "00" + InstrumentSerialNumber;
							wasOldFormat = true;
						}
					}
					// Writing through the setter splits the serial. An 8-character serial such as
					// "00123456" becomes "00", "123" and "456".
					InstrumentSerialNumberEEPROM = InstrumentSerialNumber;
					if (wasOldFormat)
					{
						// GetProcessesByName returns every process that shares this process's
						// name. The first entry of that array is the one killed.
						Process[] processes = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
						DialogService.ShowMessage("Old Format for Serial number was detected. Format has been updated, please restart Wave.", "OK");
						processes[0].Kill();
					}
				}
				else
				{
					// When both serials are empty, this branch copies an empty string into
					// InstrumentSerialNumber.
					bool wasOldFormat = false;
					string serialNumber=InstrumentSerialNumberEEPROM;
					if (serialNumber.Length == 6)
					{
						// old format
						if ((serialNumber[0] != '0') && (serialNumber[1] != '0'))
						{
							serialNumber = "00" + serialNumber;
							InstrumentSerialNumberEEPROM = serialNumber;
							wasOldFormat = true;
						}
					}

					// The value is read again through the getter, so a padded serial written just
					// above is what gets copied, and an invalid one comes back as an empty string.
					InstrumentSerialNumber = InstrumentSerialNumberEEPROM;
					if (wasOldFormat)
					{
						Process[] processes = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
						DialogService.ShowMessage("Old Format for Serial number was detected. Format has been updated, please restart Wave.", "OK");
						processes[0].Kill();
					}
				}

				// An empty EEPROM serial kills the process only when it is named "XFE". Other
				// hosts continue.
				if (InstrumentSerialNumberEEPROM.Length == 0)
				{
					string proc = Process.GetCurrentProcess().ProcessName;
					if (proc == "XFE")
					{
						DialogService.ShowError("Serial number error", "The Serial number has not been set on the instrument. Please contact Agilent Cell Analysis Technical Support.");
						Process.GetProcessesByName(proc)[0].Kill();
					}
				}

				// Measurement and equilibration settings are loaded after the serial handling.
				// When badConfig is set they are forced from the configuration into the EEPROM.
				LoadMeasurementSettingsFromEEProm(badConfig);
				LoadEquilibrationSettings(badConfig);




				// IsSerialNumberValid is called here with null instead of a serial string. On
				// failure the instrument is reported as disconnected, the status shows amber
				// instead of blue, and Connect returns false, which also skips the bad-config exit
				// below.
				if (CheckSerialNumber && !IsSerialNumberValid(null, false))
				{
					ServiceLocator.Current.GetInstance<IDialogService>().ShowError("Invalid Serial Number", "" +
						"The serial number assigned to this analyzer is not a valid serial number. Please contact Agilent Cell Analysis Technical Support.");
					doConnectionStatus(ConnectionDescriptor.Instrument, false);
					((ControllerMonitoringXFe_24PSim)ControllerMonitoring).BlueLED = false;
					((ControllerMonitoringXFe_24PSim)ControllerMonitoring).AmberLED = true;
					return false;
				}
				// The connection is logged and reported as successful before the bad-config exit,
				// so listeners see a connected instrument just before that exit ends the process.
				doConnectionStatus(ConnectionDescriptor.Instrument, true);
				((ControllerMonitoringXFe_24PSim)ControllerMonitoring).BlueLED = true;
				((ControllerMonitoringXFe_24PSim)ControllerMonitoring).AmberLED = false;

				// Environment.Exit ends the process, so the return after it is not reached.
				if (badConfig)
				{
					ServiceLocator.Current.GetInstance<IDialogService>().ShowWarning("Power Cycle needed", "After the application has shutdown, please cycle the power OFF/ ON on the instrument and restart the Wave software.", "Ok");
					Environment.Exit(1);
					return false;
				}

				return true;
			}

			return false;
		}

		/// <summary>
		/// The current serial is saved as InstrumentNewSerialNumber before the load, so the next
		/// Connect writes it back to the EEPROM and then clears the setting. Any exception is
		/// published and the action is ended with code 5 instead of being rethrown.
		/// </summary>
		public override void ExecuteLoadFirmwareOnBoard(object Info)
		{
			try
			{
				string serialNumber = InstrumentSerialNumber;
				_configurationService.Set(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.InstrumentNewSerialNumber, serialNumber.ToString(CultureInfo.InvariantCulture), "");
				_configurationService.SaveInstrumentConfigurationData();
				base.ExecuteLoadFirmwareOnBoard(Info);
			}
			catch (Exception ex)
			{
				ControllerCommunication.PublishError("ControllerBase Exception Caught in ExecuteLoadFirmware 24P  {0} {1}", new object[] { ex.Message, ex.InnerException });
				EndAction(false, 5);
			}
		}

		public override LEDColor StatusLEDOn(LEDColor color, bool publishEvent = true)
		{
			try
			{
				TraceHelper.WriteInfo("StatusLEDOn; Setting LED STATUS Color " + color.ToString());
				if (ControllerMonitoring == null)
					return _currentLED;

				// On success the method returns the colour that was set before this call. When
				// ControllerMonitoring is null, nothing changes, no event is published, and the
				// current colour is returned.
				LEDColor OldValue = _currentLED;

				// Clears every lit status LED other than the requested one, then lights that one.
				// Green and Blue both drive the blue LED. Exceptions are swallowed and the current
				// colour is returned.
				if (((ControllerMonitoringXFe_24PSim)ControllerMonitoring).AmberLED && color != LEDColor.Amber)
				{
					((ControllerMonitoringXFe_24PSim)ControllerMonitoring).AmberLED = false;
				}
				if (((ControllerMonitoringXFe_24PSim)ControllerMonitoring).BlueLED && color != LEDColor.Blue)
				{
					((ControllerMonitoringXFe_24PSim)ControllerMonitoring).BlueLED = false;
				}
				if (((ControllerMonitoringXFe_24PSim)ControllerMonitoring).RedLED && color != LEDColor.Red)
				{
					((ControllerMonitoringXFe_24PSim)ControllerMonitoring).RedLED = false;
				}
				// For Green, the check above first switches the blue LED off, because Green is not
				// Blue, and this switch turns it on again. A colour with no case here only turns
				// the other LEDs off.
				switch (color)
				{
					case LEDColor.Amber: ((ControllerMonitoringXFe_24PSim)ControllerMonitoring).AmberLED = true; break;
					case LEDColor.Green:
					case LEDColor.Blue:
						((ControllerMonitoringXFe_24PSim)ControllerMonitoring).BlueLED = true; break;
					case LEDColor.Red: ((ControllerMonitoringXFe_24PSim)ControllerMonitoring).RedLED = true; break;

				}


				// The requested colour is recorded even when it has no case above, and the event
				// carries that same colour.
				_currentLED = color;
				if (publishEvent)
					EventAggregator.GetEvent<MIRONO.Infrastructure.Events.StatusLEDColorChangeEvent>().Publish(_currentLED);
				return OldValue;
			}
			catch { }
			return _currentLED;
		}

		/// <summary>
		/// ControllerMonitoring is built first because the injection, motor, temperature, loader
		/// and EO controllers are constructed with it. The casts throughout this class assume the
		/// exact types created here. ControllerCommunication is used here but is not created here.
		/// </summary>
		public override void InitInterfaces()
		{

			ControllerMonitoring = new ControllerMonitoringXFe_24PSim(ControllerCommunication, EventAggregator);
			ControllerLCD = new Controller.XFe_24Sim.ControllerLCDXFe_24Sim();
			ControllerInjection = new ControllerInjectionXFe_24PSim(ControllerMonitoring, ConfigurationService);
			// 32-bit systems use the older barcode controller, while 64-bit systems use the Win10
			// one.
			if (Environment.Is64BitOperatingSystem == false)
			{
				ControllerBarcode = new Controller.XFe_24Sim.ControllerBarcodeXFe_24Sim(ConfigurationService, EventAggregator);
			}
			else
				ControllerBarcode = new Controller.XFe_24Sim.ControllerBarcodeXFeWin10_24(ControllerMonitoring, ConfigurationService, EventAggregator, PlateService, "PL-3307-B100R");
			ControllerMotor = new ControllerMotorXFe_24PSim(ControllerMonitoring, ConfigurationService);
			ControllerTemperature = new ControllerTemperatureXFe_24PSim(ControllerMonitoring, ConfigurationService, EventAggregator);
			ControllerLoader = new ControllerLoaderXFe_24PSim(ControllerMonitoring, EventAggregator);
			ControllerEO = new ControllerEOXFe_24PSim(ControllerMonitoring, ConfigurationService);


			// Recording of controller traffic follows the RecordController setting, which is read
			// once here.
			ControllerCommunication.RecordToFile = _configurationService.Get<bool>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.RecordController);

			// The wand is initialised and checked once here. After that, connections and
			// disconnections arrive through OnBarcodeEvent.
			ControllerWandBarcode = new ControllerBarcodeWandXFe_24PSim(EventAggregator, PlateService);
			ControllerWandBarcode.Init();

			if (ControllerWandBarcode.Connected)
			{
				// Indicate that the barcode wand is connected.  This
				// controller always listens for the wand to connect
				// as it is connected on an entirely different serial
				// port than the rest of the analyzer.
				_barcodeWandConnected = true;

			}

			// The handler runs on a background thread and ignores events from other wand models.
			EventAggregator.GetEvent<MIRONO.Infrastructure.Events.BarcodeEvent>().Subscribe(OnBarcodeEvent, Microsoft.Practices.Prism.Events.ThreadOption.BackgroundThread);


		}
		
		#region Cal
		/// <summary>
		/// This is a fixed descriptor, and no state is consulted.
		/// </summary>
		public override InstrumentDescriptor Descriptor
		{
			get
			{
				return InstrumentDescriptor.XFe24P;
			}
		}



		/// <summary>
		/// This runs either the base calibration with the old engines or the full 24P sequence,
		/// depending on SwitchToXFeCalibrationEngine. In the 24P sequence, each failure ends the
		/// action and may report completion. It then throws when ThrowError is set, or otherwise
		/// waits on a client dialog and returns.
		/// </summary>
		public override void ExecuteCalibrate(object BoardToCalibrate)
		{
			// EndCurrentAction is reset at the start, so the later !EndCurrentAction checks react
			// only to an end requested during this run.
			EndCurrentAction = false;
			// The older engine path swaps the old engines in only for the base call, then restores
			// the new ones. If the base call throws, the old engines stay installed.
			if (SwitchToXFeCalibrationEngine)
			{
				IAutoZeroCalibrationEngine currentAutoZeroEngine = AutoZeroCalibrationEngine;
				IAutoLEDCalibrationEngine currentAutoLEDEngine = AutoLEDCalibrationEngine;
				AutoZeroCalibrationEngine = OldAutoZeroCalibrationEngine;
				AutoLEDCalibrationEngine = OldAutoLEDCalibrationEngine;
				TraceHelper.WriteInfo("ExecuteCalibrate; Calling ExecuteCalibrate in ControllerXfe_24");
				base.ExecuteCalibrate(BoardToCalibrate);
				AutoZeroCalibrationEngine = currentAutoZeroEngine;
				AutoLEDCalibrationEngine = currentAutoLEDEngine;
			}
			else
			{
				// BoardToCalibrate must be a CalibrationInfo. Any other object makes this cast
				// throw before any state changes.
				CalibrationInfo calibrationInfo = (CalibrationInfo)BoardToCalibrate;

				// The first call with UseNewCalibration false only sets the flag and returns
				// without calibrating. The caller is expected to call again.
				if (calibrationInfo.UseNewCalibration == false)
				{
					calibrationInfo.UseNewCalibration = true;
					return;
				}
				else
				{
					#region NEW CALIBRATION

					// The current assay is cleared before any calibration values are written into
					// it further down.
					AssayHelper.ClearAssay(_currentAssay, true, false);

					IList<string> boardsToCalibrate = calibrationInfo.AnalytesToCalibrate;

					StartAction("Calibrate");
					Calibrating = true;

					Calibration.ResetFlags(boardsToCalibrate, true, true);
					// CalibrationDate is stamped once here. It is reused as the experiment start
					// time and as the start of the total duration saved at the end.
					Calibration.CalibrationDate = DateTime.Now;

					CurrentData.ExperimentStartTime = Calibration.CalibrationDate;
					CurrentData.InstrumentSerialNumber = this.InstrumentSerialNumber;
					// The cartridge barcode, type, serial and lot, and the instrument serial, are
					// recorded on the Calibration object along with the date.
					Calibration.CartridgeBarcode = ControllerBarcode.CurrentCartridgeBarcode;

					Calibration.CartridgeType = ControllerBarcode.GetCartridgeType(null);
					Calibration.CartridgeSerial = ControllerBarcode.GetCartridgeSerial();
					Calibration.CartridgeLot = ControllerBarcode.GetCartridgeLot();
					Calibration.InstrumentSerial = this.InstrumentSerialNumber;

					bool modifyKsv = false;
					double trayTemperature = ControllerTemperature.TrayHeaterSetTemperature;
					double tolerance = ConfigurationService.Get<double>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.TemperatureTolerance);
					// Any tray setpoint other than exactly 37 turns on the Ksv temperature
					// correction. The comparison is exact, so 37.0001 also counts.
					if (trayTemperature != 37)
					{
						modifyKsv = true;
					}
					_currentAssay.AssayDataSet.O2DataModifiers.DoKsvTempCorrection = modifyKsv;
					_currentAssay.AssayDataSet.EnvironmentDataModifiers.Temperature = trayTemperature;
					_currentAssay.AssayDataSet.EnvironmentDataModifiers.TemperatureTolerance = tolerance;
					_currentAssay.AssayDataSet.CalibrationMethod = 2;
					// startCalibrationAction times the "Duration" text in the completion events.
					// CalibrationDate times the total that is stored in the configuration.
					DateTime startCalibrationAction = DateTime.Now;
					((ControllerEOXFe_24PSim)ControllerEO).SynchronizeTimeEO(BoardAddress.BothBoards);
					// In simulation mode each analyte's LED target is written back to itself
					// before calibration.
					if (ControllerCommunication.SimulationMode)
					{
						foreach (string analyte in boardsToCalibrate)
						{
							SetLEDTarget(analyte, GetLEDTarget(analyte));
						}
					}

					// Turn off LED's in preparation for autozero.
					ControllerEO.AllLEDOff();

					// When LoadCartridge is set, the cartridge load runs inside this calibration
					// action, using the barcode-read flag from calibrationInfo.
					if (calibrationInfo.LoadCartridge == true)
					{
						LoadCartridgeInfo info = new LoadCartridgeInfo(calibrationInfo.ReadBarcode, true, true, false, "", ClientAttentionRequest.Blocking, true, false, true);
						ExecuteLoadCartridge(info);
					}

					// This is set to true whether or not the load above ran.
					CalibrantPlateLoaded = true;

					#region Check Monitor
					// MonitorInstrument returning true means a fault. Each step below ends the
					// action, reports the failure, and then either throws or waits on a dialog,
					// depending on ThrowError.
					if (MonitorInstrument(false))
					{
						ControllerCommunication.PublishError("ControllerXFe_24P.Calibrate; MonitorInstrument returned true.");

						EndAction(false, 10);
						Calibrating = false;
						if (!RunningProtocol)
						{
							TimeSpan eTime_L = DateTime.Now - startCalibrationAction;
							doControllerCalibrationCompleted(false, CalibrationCompletionCode.CartridgeTypeDifferent, "Duration : " + eTime_L.TotalMinutes.ToString("F2") + "min", false);
						}
						if (calibrationInfo.ThrowError == true)
						{
							throw new XFEApplicationException("Load Cartridge failure", XFEApplicationExceptionType.CartridgeTooOld);
						}
						WaitForUserAction("", false, ClientAttentionRequest.ClientDialog, "Load Cartridge failure", true);
						return;
					}
					#endregion

					if (calibrationInfo.DoPreCalibration)
					{
						// A true result from ExecutePreCalibration is treated as failure.
						if (ExecutePreCalibration(calibrationInfo))
						{
							// Pre Calibration failed.
							EndAction(false, 10);
							Calibrating = false;
							if (!RunningProtocol)
							{
								TimeSpan eTime_L = DateTime.Now - startCalibrationAction;
								doControllerCalibrationCompleted(false, CalibrationCompletionCode.CartridgeTypeDifferent, "Duration : " + eTime_L.TotalMinutes.ToString("F2") + "min", false);
							}
							if (calibrationInfo.ThrowError)
							{
								throw new XFEApplicationException("AutoZero failure", XFEApplicationExceptionType.AutoZeroFailure);
							}
							WaitForUserAction("", false, ClientAttentionRequest.ClientDialog, "Autozero Failure", true);
							return;
						}
					}

					// X always moves to the calibration position, while Z moves only when DoLed is
					// set. MonitorInstrument is checked after each move. These two checks report
					// completion only when AddToCurrentAssay is set, unlike the first check, which
					// reports when no protocol is running.
					ControllerMotor.XMotorPosition = MotorPosition.Calibration;

					// Wait for robotics to finish moving.
					if (MonitorInstrument(false))
					{
						ControllerCommunication.PublishError("ControllerXFe_24PSim.Calibrate; MonitorInstrument returned true.");

						EndAction(false, 10);
						Calibrating = false;
						TimeSpan eTime_L = DateTime.Now - startCalibrationAction;
						if (calibrationInfo.AddToCurrentAssay)
						{
							SendCalibrationToCurrentAssay(false);
							doControllerCalibrationCompleted(false, CalibrationCompletionCode.CartridgeTypeDifferent, "Duration : " + eTime_L.TotalMinutes.ToString("F2") + "min", false);
						}
						if (calibrationInfo.ThrowError == true)
						{
							throw new XFEApplicationException("AutoZero failure", XFEApplicationExceptionType.AutoZeroFailure);
						}
						WaitForUserAction("", false, ClientAttentionRequest.ClientDialog, "Autozero Failure", true);
						return;
					}
					if (calibrationInfo.DoLed)
						ControllerMotor.ZMotorPosition = MotorPosition.Calibration;

					// Wait for robotics to finish moving.
					if (MonitorInstrument(false))
					{
						ControllerCommunication.PublishError("ControllerXFe_24PSim.Calibrate; MonitorInstrument returned true.");

						EndAction(false, 11);
						TimeSpan eTime_L = DateTime.Now - startCalibrationAction;
						Calibrating = false;

						if (calibrationInfo.AddToCurrentAssay)
						{
							SendCalibrationToCurrentAssay(false);
							doControllerCalibrationCompleted(false, CalibrationCompletionCode.CartridgeTypeDifferent,
									"Duration : " + eTime_L.TotalMinutes.ToString("F2"),
									false);
						}
						if (calibrationInfo.ThrowError == true)
						{
							throw new XFEApplicationException("AutoZero failure", XFEApplicationExceptionType.AutoZeroFailure);
						}
						WaitForUserAction("", false, ClientAttentionRequest.ClientDialog, "Autozero Failure", true);
						return;
					}

					// protocolTime is measured from the protocol start, not from the calibration
					// start. Step timings published below are relative to the whole protocol.
					DateTime preLEDStartTime = System.DateTime.Now;
					TimeSpan protocolTime = preLEDStartTime - _protocolStartTime;
					Thread.Sleep(50);
					// The start temperature is read, and on failure read once more after 50 ms.
					// The retry has no handler of its own, so a second failure leaves
					// ExecuteCalibrate as an exception. The validity and point settings are
					// recorded only when the first attempt succeeds.
					try
					{
						Calibration.Temperature = ControllerTemperature.CurrentSampleTrayTemperature;
						if (calibrationInfo.AddToCurrentAssay)
						{
							_currentAssay.AssayDataSet.CalibrationStartTemperature = Calibration.Temperature;
							_currentAssay.AssayDataSet.CalibrationValidityPercentage = CalibrationConfig.ValidityPercentage;
							_currentAssay.AssayDataSet.CalibrationFinalValidityPercentage = CalibrationConfig.FinalValidityPercentage;
							_currentAssay.AssayDataSet.CalibrationNumPoints = CalibrationConfig.NumCalibrationPoints;
						}
					}
					catch (Exception )
					{
						Thread.Sleep(50);
						Calibration.Temperature = ControllerTemperature.CurrentSampleTrayTemperature;
						if (calibrationInfo.AddToCurrentAssay)
						{
							_currentAssay.AssayDataSet.CalibrationStartTemperature = Calibration.Temperature;
						}
					}

					// Autozero announces a protocol item sized as channels per analyte times
					// available analytes, then runs with the current tray temperature.
					// UseNewCalibration is always true here, because the false case returned
					// earlier.
					if (calibrationInfo.DoOffset)
					{
						TraceHelper.WriteInfo("ExecuteCalibrate; DOING CALIBRATION OFFSET");
						// Run the Autozero until complete.
						try
						{
							CControllerProtocolItemStatus nextProtocolItem = new CControllerProtocolItemStatus((int)ProtocolSubInstruction.CalOffset, protocolTime, preLEDStartTime,
								_calibrationCommandIndex, "OffsetCalibrate", ControllerEO.NumChannelsPerAnalyte * ControllerEO.GetAvailableAnalytes().Count, "");
							doControllerNextProtocolItem(nextProtocolItem, true);

							AutoZeroCalibrationEngine.CreateDebugFile = CreateCalibrationDebugFile;
							CalibrationCompletionCode retVal = AutoZeroCalibrationEngine.DoAutozero(ControllerTemperature.CurrentSampleTrayTemperature, boardsToCalibrate, calibrationInfo.ManualOffsetCalibration, null, calibrationInfo.UseNewCalibration);

							// Any code other than Successful is passed on in the completion event
							// and named in the message text.
							if (retVal != CalibrationCompletionCode.Successful)
							{
								ControllerCommunication.PublishError("ControllerXFe_24PSim.Calibrate; Autozero returned an error {0}", new object[] { retVal });
								EndAction(false, 12);
								Calibrating = false;
								TimeSpan eTime_L = DateTime.Now - startCalibrationAction;
								if (calibrationInfo.AddToCurrentAssay)
								{
									SendCalibrationToCurrentAssay(false);
									doControllerCalibrationCompleted(false, retVal,
										"Autozero returned an error. Duration : " + eTime_L.TotalMinutes.ToString("F2") + "min",
										false);
								}

								string message = "Critical error during the Dark Offset Calibration: " +
								retVal.ToString() + ". The assay cannot continue.";

								if (calibrationInfo.ThrowError == true)
								{
									throw new XFEApplicationException(message, XFEApplicationExceptionType.AutoZeroFailure);
								}
								WaitForUserAction("", false, ClientAttentionRequest.ClientDialog, message, true);
								return;
							}

						}
						catch (Exception ex)
						{
							ControllerCommunication.PublishError("ControllerXFe_24PSim.Calibrate; Exception Caught. Ending Assay  {0} {1}", new object[] { ex.Message, ex.InnerException });
							EndAction(false, 13);
							Calibrating = false;
							TimeSpan eTime_L = DateTime.Now - startCalibrationAction;
							if (calibrationInfo.AddToCurrentAssay)
							{
								SendCalibrationToCurrentAssay(false);
								doControllerCalibrationCompleted(false, CalibrationCompletionCode.AutozeroGeneralFailure,
									"Autozero Error thrown. Duration : " + eTime_L.TotalMinutes.ToString("F2"),
									false);
							}

							if (calibrationInfo.ThrowError == true)
							{
								throw new XFEApplicationException(ex.Message, XFEApplicationExceptionType.AutoZeroFailure);
							}
							WaitForUserAction("", false, ClientAttentionRequest.ClientDialog, ex.Message, true);
							return;
						}
						// This is reached only when DoAutozero returned Successful. Every failure
						// above returns or throws first.
						doControllerProtocolItemCompleted(ProtocolSubInstruction.CalOffset, "Success", -1);

					}

					// The LED sequence is: coarse AutoLED, reference gain, a second coarse AutoLED
					// with the new gains, then fine. Each AutoLED run writes its start values back
					// to the configuration, so the next run starts from them.
					if (calibrationInfo.DoLed)
					{
						try
						{
							CControllerProtocolItemStatus nextProtocolItem = new CControllerProtocolItemStatus((int)ProtocolSubInstruction.CalCoarse, protocolTime, preLEDStartTime,
								_calibrationCommandIndex, "CoarseCalibrate", ControllerEO.NumWellsPerAnalyte * ControllerEO.GetAvailableAnalytes().Count, "");
							doControllerNextProtocolItem(nextProtocolItem, true);

							TraceHelper.WriteInfo("ExecuteCalibrate; DOING CALIBRATION LED");

							AutoLEDCalibrationEngine.CreateDebugFile = _createCalibrationDebugFile;
							AutoLEDCalibrationEngine.O2StartDefault = InstrumentConfigurationData.Calibration.O2StartLEDValue;
							AutoLEDCalibrationEngine.pHStartDefault = InstrumentConfigurationData.Calibration.pHStartLEDValue;
							// If the action was already ended, AutoLED is skipped and this preset
							// non-success code makes the step fail.
							CalibrationCompletionCode completionCode1 = CalibrationCompletionCode.CartridgeTypeDifferent;
							if (!EndCurrentAction)
							{
								completionCode1 = AutoLEDCalibrationEngine.DoAutoLED(boardsToCalibrate, calibrationInfo.ManualLEDCalibration, calibrationInfo.AcceptSaturation, calibrationInfo.UseNewCalibration);

								InstrumentConfigurationData.Calibration.O2StartLEDValue = AutoLEDCalibrationEngine.O2StartDefault;
								InstrumentConfigurationData.Calibration.pHStartLEDValue = AutoLEDCalibrationEngine.pHStartDefault;
								InstrumentType.SaveCalibrationSettings();
							}
							if (completionCode1 != CalibrationCompletionCode.Successful)
							{
								ControllerCommunication.PublishError("ControllerXFe_24PSim.Calibrate; AutoLED returned an error");
								ControllerEO.AllLEDOff();
								EndAction(false, 14);
								Calibrating = false;
								TimeSpan eTime_L = DateTime.Now - startCalibrationAction;
								if (calibrationInfo.AddToCurrentAssay)
								{
									SendCalibrationToCurrentAssay(false);
									doControllerCalibrationCompleted(false, completionCode1,
										   "AutoLED returned an error. Duration : " + eTime_L.TotalMinutes.ToString("F2") + "min",
										   false);
								}
								if (calibrationInfo.ThrowError == true)
								{
									throw new XFEApplicationException("AutoLED failure", XFEApplicationExceptionType.AutoLEDFailure);
								}
								WaitForUserAction("", false, ClientAttentionRequest.ClientDialog, "Autoled Failure", true);
								return;
							}
						}
						catch (Exception ex)
						{
							ControllerCommunication.PublishError("ControllerXFe_24PSim.Calibrate; AutoLED Error thrown");
							ControllerEO.AllLEDOff();
							EndAction(false, 15);
							Calibrating = false;
							TimeSpan eTime_L = DateTime.Now - startCalibrationAction;
							if (calibrationInfo.AddToCurrentAssay)
							{
								SendCalibrationToCurrentAssay(false);
								doControllerCalibrationCompleted(false, CalibrationCompletionCode.LedCalibrationFailed_Other,
									   "AutoLED Error thrown. Duration : " + eTime_L.TotalMinutes.ToString("F2"),
									   false);
							}
							if (calibrationInfo.ThrowError == true)
							{
								throw new XFEApplicationException(ex.Message, XFEApplicationExceptionType.AutoLEDFailure);
							}
							WaitForUserAction("", false, ClientAttentionRequest.ClientDialog, ex.Message, true);
							return;
						}
						doControllerProtocolItemCompleted(ProtocolSubInstruction.CalCoarse, "Success", -1);
						// protocolTime is recomputed after each step, so each protocol item
						// carries the time elapsed since the protocol started.
						protocolTime = DateTime.Now - _protocolStartTime;


						// The gain step is announced with a count of 0.
						CControllerProtocolItemStatus nextProtocolItemA = new CControllerProtocolItemStatus((int)ProtocolSubInstruction.CalGain, protocolTime, System.DateTime.Now,
							_calibrationCommandIndex, "GainCalibrate", 0, "");
						doControllerNextProtocolItem(nextProtocolItemA, true);


						TraceHelper.WriteInfo("ExecuteCalibrate; DOING LED REFERENCE GAIN");
						// The reference gain uses AnalytesToCalibrate from calibrationInfo, the
						// same list held in boardsToCalibrate.
						ExecuteReferenceGainAdjust(calibrationInfo.AnalytesToCalibrate);
						doControllerProtocolItemCompleted(ProtocolSubInstruction.CalGain, "Success", -1);
						protocolTime = DateTime.Now - _protocolStartTime;

						try
						{
							CControllerProtocolItemStatus nextProtocolItemC = new CControllerProtocolItemStatus((int)ProtocolSubInstruction.CalCoarse, protocolTime, preLEDStartTime,
								_calibrationCommandIndex, "CoarseCalibrate", ControllerEO.NumWellsPerAnalyte * ControllerEO.GetAvailableAnalytes().Count, "");
							doControllerNextProtocolItem(nextProtocolItemC, true);

							TraceHelper.WriteInfo("ExecuteCalibrate; DOING CALIBRATION LED");

							AutoLEDCalibrationEngine.CreateDebugFile = _createCalibrationDebugFile;
							AutoLEDCalibrationEngine.O2StartDefault = InstrumentConfigurationData.Calibration.O2StartLEDValue;
							AutoLEDCalibrationEngine.pHStartDefault = InstrumentConfigurationData.Calibration.pHStartLEDValue;
							CalibrationCompletionCode completionCode2 = CalibrationCompletionCode.CartridgeTypeDifferent;
							if (!EndCurrentAction)
							{
								completionCode2 = AutoLEDCalibrationEngine.DoAutoLED(boardsToCalibrate, calibrationInfo.ManualLEDCalibration, calibrationInfo.AcceptSaturation, calibrationInfo.UseNewCalibration);

								InstrumentConfigurationData.Calibration.O2StartLEDValue = AutoLEDCalibrationEngine.O2StartDefault;
								InstrumentConfigurationData.Calibration.pHStartLEDValue = AutoLEDCalibrationEngine.pHStartDefault;
								InstrumentType.SaveCalibrationSettings();
							}
							if (completionCode2 != CalibrationCompletionCode.Successful)
							{
								ControllerCommunication.PublishError("ControllerXFe_24PSim.Calibrate; AutoLED returned an error");
								ControllerEO.AllLEDOff();
								EndAction(false, 14);
								Calibrating = false;
								TimeSpan eTime_L = DateTime.Now - startCalibrationAction;
								if (calibrationInfo.AddToCurrentAssay)
								{
									SendCalibrationToCurrentAssay(false);
									doControllerCalibrationCompleted(false, completionCode2,
										   "AutoLED returned an error. Duration : " + eTime_L.TotalMinutes.ToString("F2") + "min",
										   false);
								}
								if (calibrationInfo.ThrowError == true)
								{
									throw new XFEApplicationException("AutoLED failure", XFEApplicationExceptionType.AutoLEDFailure);
								}
								WaitForUserAction("", false, ClientAttentionRequest.ClientDialog, "Autoled Failure", true);
								return;
							}
						}
						catch (Exception ex)
						{
							ControllerCommunication.PublishError("ControllerXFe_24PSim.Calibrate; AutoLED Error thrown");
							ControllerEO.AllLEDOff();
							EndAction(false, 15);
							Calibrating = false;
							TimeSpan eTime_L = DateTime.Now - startCalibrationAction;
							if (calibrationInfo.AddToCurrentAssay)
							{
								SendCalibrationToCurrentAssay(false);
								doControllerCalibrationCompleted(false, CalibrationCompletionCode.LedCalibrationFailed_Other,
									   "AutoLED Error thrown. Duration : " + eTime_L.TotalMinutes.ToString("F2"),
									   false);
							}
							if (calibrationInfo.ThrowError == true)
							{
								throw new XFEApplicationException(ex.Message, XFEApplicationExceptionType.AutoLEDFailure);
							}
							WaitForUserAction("", false, ClientAttentionRequest.ClientDialog, ex.Message, true);
							return;
						}
						doControllerProtocolItemCompleted(ProtocolSubInstruction.CalCoarse, "Success", -1);


						protocolTime = DateTime.Now - _protocolStartTime;
						// Fine-calibration parameters are 10 and 800. The duration from this
						// object is reported as the expected length of the step.
						MeasureInfo thisMeasureInfo = new MeasureInfo(boardsToCalibrate, 10, 800, false, true, false);

						CControllerProtocolItemStatus secondProtocolItem = new CControllerProtocolItemStatus((int)ProtocolSubInstruction.CalFine, protocolTime,
							System.DateTime.Now, _calibrationCommandIndex, "FineCalibrate", (int)thisMeasureInfo.Duration, "");
						doControllerNextProtocolItem(secondProtocolItem, true);

						TraceHelper.WriteInfo("ExecuteCalibrate; DOING FINE CALIBRATION LED");
						try
						{
							DateTime startTime = DateTime.Now;
							// The fine step's duration is measured around ExecuteFineCalibrate and
							// stored on the LED engine.
							ExecuteFineCalibrate(thisMeasureInfo);
							DateTime endTime = DateTime.Now;
							AutoLEDCalibrationEngine.CalibFineDuration = endTime - startTime;
						}
						catch (Exception ex)
						{
							ControllerCommunication.PublishError("ControllerXFe_24PSim.Calibrate; Exception Caught. Ending Assay  {0} {1}", new object[] { ex.Message, ex.InnerException });
							TimeSpan eTime_L = DateTime.Now - startCalibrationAction;
							ControllerEO.AllLEDOff();
							EndAction(false, 16);
							Calibrating = false;
							if (calibrationInfo.AddToCurrentAssay)
							{
								SendCalibrationToCurrentAssay(false);
								doControllerCalibrationCompleted(false, CalibrationCompletionCode.FineCalibrationFailed,
									"DoMeasure Error thrown. Duration : " + eTime_L.TotalMinutes.ToString("F2") + "min",
									false);
							}
							if (calibrationInfo.ThrowError == true)
							{
								throw new XFEApplicationException(ex.Message, XFEApplicationExceptionType.AutoLEDFailure);
							}
							WaitForUserAction("", false, ClientAttentionRequest.ClientDialog, ex.Message, true);
							return;
						}
						doControllerProtocolItemCompleted(ProtocolSubInstruction.CalFine, "Success", -1);
					}
					// The LEDs are switched off on the success path too, whether or not the LED
					// steps ran.
					ControllerEO.AllLEDOff();
					// The total calibration time is measured from the calibration start, which
					// already includes any pre-calibration.
					TimeSpan inst_Cal_Dur = DateTime.Now - Calibration.CalibrationDate;
					if (calibrationInfo.AddToCurrentAssay)
					{
						// The duration is stored in minutes as an invariant-culture string, so 12
						// min 30 s becomes "12.5". The configuration file is saved straight away.
						_configurationService.Set(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.DurationOfLastCalibrationUsed24P, inst_Cal_Dur.TotalMinutes.ToString(CultureInfo.InvariantCulture), "");
						_configurationService.SaveInstrumentConfigurationData();
						SendCalibrationToCurrentAssay(true);
						try
						{
							// The end temperature uses the same single-retry pattern as the start
							// temperature.
							_currentAssay.AssayDataSet.CalibrationEndTemperature = ControllerTemperature.CurrentSampleTrayTemperature;
						} catch (System.Exception)
						{
							Thread.Sleep(50);
							_currentAssay.AssayDataSet.CalibrationEndTemperature = ControllerTemperature.CurrentSampleTrayTemperature;
						}
						TimeSpan eTime_L = DateTime.Now - startCalibrationAction;
						doControllerCalibrationCompleted(true, CalibrationCompletionCode.Successful,
							"Duration : " + eTime_L.TotalMinutes.ToString("F2") + "min",
							false, this.Calibration);
					}
					// On success, Calibrating is cleared and the action is ended with code -1 even
					// when AddToCurrentAssay is false.
					Calibrating = false;

					EndAction(true, -1);
					#endregion
				}

			}
		}
		/// <summary>
		/// This runs the fine step as its own "Fine Cal." action. It moves X and then Z to the
		/// calibration position, checks MonitorInstrument after each move, then runs FineAutoLED. A
		/// monitor fault ends the action with code 66 or 67 and returns normally. A FineAutoLED
		/// failure becomes an exception, which the catch logs and rethrows only when
		/// ReportInstrumentControlerAndApplicationExceptions returns false.
		/// </summary>
		private void ExecuteFineCalibrate(MeasureInfo MeasureData)
		{
			try
			{
				StartAction("Fine Cal.");
				ControllerMotor.XMotorPosition = MotorPosition.Calibration;

				// Wait for the transfer to finish.
				if (MonitorInstrument(false))
				{
					ControllerCommunication.PublishError("ControllerXFe_24PSim.ExecuteFineCalibrate; MonitorInstrument returned true.");
					EndAction(false, 66);
					return;
				}

				ControllerMotor.ZMotorPosition = MotorPosition.Calibration;
				// Wait for the transfer to finish.
				if (MonitorInstrument(false))
				{
					ControllerCommunication.PublishError("ControllerXFe_24PSim.ExecuteFineCalibrate; MonitorInstrument returned true.");
					EndAction(false, 67);
					return;
				}

				List<string> boardsToCalibrate = MeasureData.AnalytesToMeasure;

				if (FineAutoLED(boardsToCalibrate) != CalibrationCompletionCode.Successful)
				{
					throw new Exception("Fine Cal. Failure");
				}

				EndAction(true, -1);
			}
			catch (Exception ex)
			{
				ControllerCommunication.PublishError("ControllerXFe_24PSim.ExecuteFineCalibrate; Exception Caught. Ending Assay  {0} {1}", new object[] { ex.Message, ex.InnerException });
				EndAction(false, 5);
				bool Rethrow = ReportInstrumentControlerAndApplicationExceptions(ex);
				ControllerEO.AllLEDOff();
				ReportLocalApplicationException("Fine Calibration failure (FineAutoLED)", XFEApplicationExceptionType.MeasurementError);
				if (Rethrow == false)
				{
					throw ex;
				}
			}
		}
		/// <summary>
		/// This runs the board-side fine LED search for each mapped analyte and copies the results
		/// into the calibration data. Every exception is caught and turned into FineAutoLEDFailed,
		/// so callers get a code rather than an exception.
		/// </summary>
		public CalibrationCompletionCode FineAutoLED(List<string> Boards)
		{
			try
			{
				ControllerBase.ActionEngine actionEngine = new ControllerBase.ActionEngine("Fine Cal.", ControllerMonitoring, ControllerLCD);
				// Nothing ever signals this wait handle, so each WaitOne below waits its full
				// timeout and acts as a fixed delay.
				EventWaitHandle eventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
				int LaserPulseWidth = 30;
				TraceHelper.WriteInfo("FineAutoLED; FineAutoLED Started");
				List<string> boardsToCalibrate = Boards;
				// adcValues holds 12 entries, so the channel count per analyte must stay at 12 or
				// below for the dark-reading loops.
				int binCount = ControllerEO.NumChannelsPerAnalyte;
				int boardCount = boardsToCalibrate.Count;
				int maxChannelsPerAnalyte = 4;
				int numLEDRows = 6;
				int numRowsPerAnalyte = 6;
				int number_wells_on_board = numRowsPerAnalyte * maxChannelsPerAnalyte;

				List<long> zeroWells = new List<long>();
				// A template of 24 zeros (6 rows by 4 channels), used to pre-size the per-board
				// intensity and current lists.
				for (int o = 0; o < number_wells_on_board; o++)
				{
					zeroWells.Add(0L);
				}

				long[] adcValues = new long[12];

				List<string> using_boards = new List<string>();
				foreach (string board in boardsToCalibrate)
				{
					if (ControllerEO.MapBoard(board) != BoardAddress.NotDefined)
					{
						using_boards.Add(board);
					}
				}

				// The plate tick store is sized for 24 wells. Only boards that map to a real
				// address are included, so an unknown analyte is skipped rather than failing.
				XFECore.CXFE_PlateTickData ticksData = new XFECore.CXFE_PlateTickData(24, using_boards);
				actionEngine.StartActionProgressMode("Calib. Meas.", boardCount * ControllerEO.NumWellsPerAnalyte);

				#region Calculate Dark
				// For each board, the low-gain dark readings go to Reference_OFF and the high-gain
				// ones go to Emission_OFF. Only the first four channel readings are spread over
				// the 24 slots.
				foreach (string board in using_boards)
				{
					BoardAddress actual_board = ControllerEO.MapBoard(board);
					for (int j = 0; j < binCount; j++)
					{
						int channel = ControllerEO.MapChannelOnBoard(board, j);
						adcValues[j] = ((ControllerEOXFe_24PSim)ControllerEO).GetLowGainDark_ADC(actual_board, channel);
					}
					for (int k = 0; k < maxChannelsPerAnalyte; k++)
					{
						for (int l = 0; l < numRowsPerAnalyte; l++)
						{
							// One dark reading per channel is copied into all 6 row slots of that
							// column, because the dark level is taken per channel, not per well.
							ticksData.GetTickData(board).Reference_OFF[k * numRowsPerAnalyte + l] = (int)adcValues[k];
						}
					}
					for (int j = 0; j < binCount; j++)
					{
						int channel = ControllerEO.MapChannelOnBoard(board, j);
						adcValues[j] = ((ControllerEOXFe_24PSim)ControllerEO).GetHighGainDark_ADC(actual_board, channel);
					}
					for (int k = 0; k < maxChannelsPerAnalyte; k++)
					{
						for (int l = 0; l < numRowsPerAnalyte; l++)
						{
							ticksData.GetTickData(board).Emission_OFF[k * numRowsPerAnalyte + l] = (int)adcValues[k];
						}
					}
				}
				#endregion

				#region Fine Calibration Per Board
				// Boards are calibrated one after another. Each board's search is polled to
				// completion before the next board starts.
				foreach (string boardName in using_boards)
				{
					BoardAddress actual_board = ControllerEO.MapBoard(boardName);
					// Each board's own LED target drives its search and is recorded as its
					// EmissionTarget.
					long LEDTarget = GetLEDTarget(boardName);
					int RequestedGainValue = 2;
					int LEDStepSize = 40;
					// The step size and count threshold depend on the analyte: O2 uses 15 and
					// 1500, pH uses 60 and 8000, and anything else uses 40 and 5000. The
					// comparison is case-insensitive through ToUpper.
					if (string.Equals(boardName.ToUpper(), "O2"))
					{
						LEDStepSize = 15;
					}
					else if (string.Equals(boardName.ToUpper(), "PH"))
					{
						LEDStepSize = 60;
					}
					long Difference = 0;
					long counts = 5000;
					if (string.Equals(boardName.ToUpper(), "O2"))
					{
						counts = 1500;
					}
					else if (string.Equals(boardName.ToUpper(), "PH"))
					{
						counts = 8000;
					}
					long tolerance = 350;
					// The acceptable difference is 15% of the LED target, using integer
					// arithmetic. A target of 20000 gives 3000.
					long DiffWant = 15 * LEDTarget / 100;
					Calibration.GetCalibrationData(boardName).EmissionTarget = (int)LEDTarget;

					// Both lists start as copies of the 24 zeros, so they can be written by index
					// below.
					List<long> latest_intensity = new List<long>(number_wells_on_board);
					latest_intensity.AddRange(zeroWells);
					List<long> latest_current = new List<long>(number_wells_on_board);
					latest_current.AddRange(zeroWells);
					List<bool> TF_Found = new List<bool>(number_wells_on_board);
					// The board is told which analyte to capture, then given every search
					// parameter in one call, and only then started. The same order is repeated for
					// each board.
					long HighIntensity = 50000;

					((ControllerEOXFe_24PSim)ControllerEO).SetAnalyteToCapture(actual_board, boardName);
					((ControllerEOXFe_24PSim)ControllerEO).SetCalibrationParameters(actual_board, LEDTarget, RequestedGainValue, LaserPulseWidth, (int)DiffWant, LEDStepSize, Difference, counts, HighIntensity, tolerance);
					((ControllerEOXFe_24PSim)ControllerEO).StartFineAutoLED(actual_board);

					bool IsDone = false;
					// This polls the EO board every 800 ms until bit 1 of status byte 2 clears. A
					// monitor fault cancels both boards and throws, so this loop never ends
					// silently while the instrument is in fault.
					while (IsDone == false)
					{
						if (MonitorInstrument(true))
						{
							ControllerCommunication.PublishError("ControllerXFe_24PSim.FineAutoLED; MonitorInstrument returned true");
							((ControllerEOXFe_24PSim)ControllerEO).CancelProcedure(BoardAddress.BothBoards);
							throw new XFEApplicationException("Fine Cal. Failure", XFEApplicationExceptionType.MeasurementError);
						}
						eventWaitHandle.Reset();
						eventWaitHandle.WaitOne(800);

						byte[] statusBytes = ControllerEO.GetArgusBoardStatus(actual_board);
						if (!ControllerMonitoring.BitStatus(1, statusBytes[2]))
						{
							IsDone = true;
						}
					}

					// All 24 wells are first marked found. The row results below overwrite the
					// flag per channel from the bitmask.
					for (int w = 0; w < 24; w++)
					{
						TF_Found.Add(true);
					}

					//Get the LED row result byte array
					for (int row = 0; row < numLEDRows; row++)
					{
						byte[] rowResult = ((ControllerEOXFe_24PSim)ControllerEO).GetLEDRowResult(actual_board, row);
						for (int channel = 0; channel < binCount; channel++)
						{
							// This index uses a stride of 6 rows, matching the column-major tick
							// layout (column * 6 + row).
							int index = channel * 6 + row;
							int number_in_bit = ControllerEO.MapChannelOnBoard(boardName, channel);
							// Channels 0 to 3 are read from result byte 1, bits 3 down to 0.
							// Channels 4 to 11 are read from byte 0, using bit 11 - channel, so
							// channel 4 maps to bit 7.
							if (number_in_bit <= 3)
							{
								// Mapped channel 0 reads bit 3 of byte 1, and mapped channel 3
								// reads bit 0 of byte 1. Mapped channel 11 reads bit 0 of byte 0.
								int bit = 3 - number_in_bit;
								TF_Found[index] = ControllerMonitoring.BitStatus(bit, rowResult[1]);
							}
							else
							{
								int bit = 11 - number_in_bit;
								TF_Found[index] = ControllerMonitoring.BitStatus(bit, rowResult[0]);
							}
						}
					}

					// Readings are taken one row at a time. For each of the four columns, low gain
					// goes into Reference_ON, high gain into Emission_ON, and then the LED DAC
					// value is read.
					long[] ledDacValues = new long[12];
					for (int row = 0; row < numRowsPerAnalyte; row++)
					{
						for (int col = 0; col < maxChannelsPerAnalyte; col++)
						{
							IXfePoint2D well = ControllerEO.MapAnalyteOnBoard(boardName, col, row);
							adcValues[col] = ((ControllerEOXFe_24PSim)ControllerEO).GetLowGain_ADC(actual_board, well.Row, well.Column);
						}
						for (int col = 0; col < maxChannelsPerAnalyte; col++)
						{
							ticksData.GetTickData(boardName).Reference_ON[col * numRowsPerAnalyte + row] = (int)adcValues[col];
						}
						for (int col = 0; col < maxChannelsPerAnalyte; col++)
						{
							IXfePoint2D well = ControllerEO.MapAnalyteOnBoard(boardName, col, row);
							adcValues[col] = ((ControllerEOXFe_24PSim)ControllerEO).GetHighGain_ADC(actual_board, well.Row, well.Column);
						}
						for (int col = 0; col < maxChannelsPerAnalyte; col++)
						{
							ticksData.GetTickData(boardName).Emission_ON[col * numRowsPerAnalyte + row] = (int)adcValues[col];
						}
						for (int col = 0; col < maxChannelsPerAnalyte; col++)
						{
							IXfePoint2D well = ControllerEO.MapAnalyteOnBoard(boardName, col, row);
							ledDacValues[col] = ((ControllerEOXFe_24PSim)ControllerEO).GetLED_DAC(actual_board, well.Row, well.Column);
						}
						for (int col = 0; col < maxChannelsPerAnalyte; col++)
						{
							int index = col * numRowsPerAnalyte + row;
							latest_current[index] = ledDacValues[col];
							latest_intensity[index] = ticksData.GetTickData(boardName).Emission_ON[index];
							// The LED value stored is the DAC value read back for the well. The
							// quality follows that well's bit from the row result.
							Calibration.GetCalibrationData(boardName).LEDValues[index] = (int)latest_current[index];
							if (TF_Found[index])
							{
								Calibration.GetCalibrationData(boardName).LEDCalibrationQuality[index] = CalibrationQuality.Good;
							}
							else
							{
								Calibration.GetCalibrationData(boardName).LEDCalibrationQuality[index] = CalibrationQuality.Bad;
							}
							// Only wells whose bit reported success get emission and
							// reference-delta values. Bad wells keep whatever those arrays already
							// held.
							if (Calibration.GetCalibrationData(boardName).LEDCalibrationQuality[index] != CalibrationQuality.Bad)
							{
								long ledValue = Calibration.GetCalibrationData(boardName).LEDValues[index];
								long emission = ticksData.GetTickData(boardName).EmissionDelta(index);
								doCalibrationLEDSearch(boardName, index, ledValue, emission, ticksData.GetTickData(boardName).Reference_ON[index], -1, 1);
								Calibration.GetCalibrationData(boardName).Emissions[index] = (int)emission;
								long referenceDelta = ticksData.GetTickData(boardName).ReferenceDelta(index);
								Calibration.GetCalibrationData(boardName).InitialReferenceDeltas[index] = (int)referenceDelta;
							}
							actionEngine.SetActionProgress(boardName);
						}
					}

					// The board is marked done even if some wells are Bad. The per-well quality
					// carries that detail.
					Calibration.GetCalibrationData(boardName).LEDCalibrationDone = true;
					TraceHelper.WriteDebug("FineAutoLED; Fine Calibration Completion END: " + boardName);
				}
				#endregion

				TraceHelper.WriteInfo("FineAutoLED; COMPLETED");
				EndAction(true, -1);
				return CalibrationCompletionCode.Successful;
			}
			catch (Exception ex)
			{
				ControllerCommunication.PublishError("ControllerXFe_24PSim.FineAutoLED; Exception Caught. Ending Assay  {0} {1}", new object[] { ex.Message, ex.InnerException });
				MIRONO.Infrastructure.Diagnostics.ExceptionHelper.HandleException(ex);
				EndAction(false, 41);
				return CalibrationCompletionCode.FineAutoLEDFailed;
			}
		}
		/// <summary>
		/// This sets the reference gain per well in one of two ways. With
		/// SwitchToXFeCalibrationEngine, it gives each analyte a fixed gain and records the LED-on
		/// minus dark reference delta at that gain. Otherwise it searches the gain step by step for
		/// each well. Both paths write GainValues using the row-major index of this method.
		/// </summary>
		public override void ExecuteReferenceGainAdjust(List<string> AnalytesToCalibrate)
		{
			ControllerBase.ActionEngine actionEngine;
			int number_boards;
			int number_rows;

			// The fixed-gain path makes four passes per analyte. It first reads gain and
			// reference, then takes LED-on reads column by column, then takes dark reads after
			// setting the fixed gains, and finally takes LED-on reads again to form the deltas.
			if (SwitchToXFeCalibrationEngine)
			{
				EventWaitHandle eventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
				actionEngine = new ControllerBase.ActionEngine("Ref. Gain", ControllerMonitoring, ControllerLCD);
				number_boards = AnalytesToCalibrate.Count;
				number_rows = ControllerEO.NumRowsPerAnalyte;
				actionEngine.StartActionProgressMode("Ref. Gain", number_boards * number_rows);

				foreach (string boardName in AnalytesToCalibrate)
				{
					//Turn off all LED's to ensure we start from a "dark" state.
					ControllerEO.AllLEDOff(boardName, false);

					var wells_values = new List<int>();
					var board = ControllerEO.MapBoard(boardName);

					var referenceCounts = new List<long>();

					for (int i = 0; i < ControllerEO.NumColumnsPerAnalyte; i++)
					{
						actionEngine.SetActionProgress(boardName);
						for (int j = 0; j < ControllerEO.NumRowsPerAnalyte; j++)
						{
							int thisChannel = ControllerEO.MapChannelOnBoard(boardName, j, i);
							ControllerEO.GetReferenceGain(board, thisChannel);
							referenceCounts.Add(ControllerEO.GetReferencePINDiodeData(board, thisChannel));
						}
					}


					// Each column is lit with the LEDValues from calibration, one column at a
					// time. Each well is switched off after it is read.
					for (int i = 0; i < ControllerEO.NumColumnsPerAnalyte; i++)
					{

						actionEngine.SetActionProgress(boardName);
						for (int j = 0; j < ControllerEO.NumRowsPerAnalyte; j++)
						{
							IXfePoint2D thisAnalyte = ControllerEO.MapAnalyteOnBoard(boardName, j, i);
							// In this engine, calibration arrays are indexed row-major as row *
							// columns + column, unlike the column-major tick layout used
							// elsewhere.
							int adjusted_index = j * ControllerEO.NumColumnsPerAnalyte + i;
							ControllerEO.SetLEDValue(board, thisAnalyte.Row, thisAnalyte.Column, Calibration.GetCalibrationData(boardName).LEDValues[adjusted_index]);
							ControllerEO.SetLEDStatus(board, thisAnalyte.Row, thisAnalyte.Column, true);
						}
						// Waits 800 ms after switching a column of LEDs on, so the reference PIN
						// diodes can settle before reading.
						eventWaitHandle.Reset();
						eventWaitHandle.WaitOne(800);
						for (int j = 0; j < ControllerEO.NumRowsPerAnalyte; j++)
						{
							IXfePoint2D thisAnalyte = ControllerEO.MapAnalyteOnBoard(boardName, j, i);
							int thisChannel = ControllerEO.MapChannelOnBoard(boardName, j, i);

							int gainCheck = ControllerEO.GetReferenceGain(board, thisChannel);
							int adjusted_index = j * ControllerEO.NumColumnsPerAnalyte + i;
							long PINDiodeRef = ControllerEO.GetReferencePINDiodeData(board, thisChannel);
							ControllerEO.SetLEDStatus(board, thisAnalyte.Row, thisAnalyte.Column, false);

							// The reference gain is fixed per well rather than searched: 4 for
							// "pH" (case-sensitive) and 8 for every other analyte. wells_values is
							// filled in the same column-then-row order as the loop, which is the
							// order the later index lookups depend on.
							if (boardName == "pH")
							{
								wells_values.Add(4);
							}
							else
							{
								wells_values.Add(8);
							}
							doCalibrationReferenceGainSearch(boardName, adjusted_index, gainCheck, (int)PINDiodeRef, false);
						}
					}
					referenceCounts.Clear();
					ControllerEO.AllLEDOff(boardName, false);

					// The dark readings are taken with every LED off and each fixed gain already
					// set, and the delta below subtracts them.
					for (int i = 0; i < ControllerEO.NumColumnsPerAnalyte; i++)
					{
						actionEngine.SetActionProgress(boardName);
						for (int j = 0; j < ControllerEO.NumRowsPerAnalyte; j++)
						{
							int channel = ControllerEO.MapChannelOnBoard(boardName, j, i);
							int adjusted_index = j * ControllerEO.NumColumnsPerAnalyte + i;
							ControllerEO.SetReferenceGain(board, channel, wells_values[adjusted_index], false);

							// Waits 400 ms after each gain change, before the dark reference
							// reading that is later subtracted to form InitialReferenceDeltas.
							eventWaitHandle.Reset();
							eventWaitHandle.WaitOne(400);
							referenceCounts.Add(ControllerEO.GetReferencePINDiodeData(board, channel));
						}
					}


					for (int i = 0; i < ControllerEO.NumColumnsPerAnalyte; i++)
					{
						actionEngine.SetActionProgress(boardName);
						for (int j = 0; j < ControllerEO.NumRowsPerAnalyte; j++)
						{
							IXfePoint2D thisAnalyte = ControllerEO.MapAnalyteOnBoard(boardName, j, i);
							int channel = ControllerEO.MapChannelOnBoard(boardName, j, i);
							int adjusted_index = j * ControllerEO.NumColumnsPerAnalyte + i;

							ControllerEO.SetReferenceGain(board, channel, wells_values[adjusted_index], false);
							ControllerEO.SetLEDValue(board, thisAnalyte.Row, thisAnalyte.Column, Calibration.GetCalibrationData(boardName).LEDValues[adjusted_index]);
							ControllerEO.SetLEDStatus(board, thisAnalyte.Row, thisAnalyte.Column, true);
						}
						eventWaitHandle.Reset();
						eventWaitHandle.WaitOne(800);
						for (int j = 0; j < ControllerEO.NumRowsPerAnalyte; j++)
						{
							IXfePoint2D thisAnalyte = ControllerEO.MapAnalyteOnBoard(boardName, j, i);
							int thisChannel = ControllerEO.MapChannelOnBoard(boardName, j, i);
							// With 4 columns and 6 rows, row 3 of column 2 has adjusted_index 3 *
							// 4 + 2 = 14. Its dark reading is referenceCounts[2 * 6 + 3], that is
							// entry 15, which matches the column-then-row order in which the list
							// was filled.
							int adjusted_index = j * ControllerEO.NumColumnsPerAnalyte + i;
							long refer = ControllerEO.GetReferencePINDiodeData(board, thisChannel);
							ControllerEO.SetLEDStatus(board, thisAnalyte.Row, thisAnalyte.Column, false);
							doCalibrationReferenceGainSearch(boardName, adjusted_index,
								wells_values[adjusted_index],
								(int)refer,
								true);
							// The initial reference delta is the reading with the LED on minus the
							// dark reading taken at the same gain and index.
							Calibration.GetCalibrationData(boardName).InitialReferenceDeltas[adjusted_index] = (int)(refer - referenceCounts[i * ControllerEO.NumRowsPerAnalyte + j]);
							Calibration.GetCalibrationData(boardName).GainValues[adjusted_index] = wells_values[adjusted_index];

							if (CreateCalibrationDebugFile)
							{
								TraceHelper.WriteInfo("ExecuteReferenceGainAdjust; " + boardName + " gain for well : " + adjusted_index.ToString() + " is : " + wells_values[adjusted_index].ToString());
							}
						}
					}

				}
				return;
			}

			// The step-by-step search path runs when SwitchToXFeCalibrationEngine is false.
			actionEngine = new ControllerBase.ActionEngine("Ref. Gain", ControllerMonitoring, ControllerLCD);

			number_boards = AnalytesToCalibrate.Count;
			// The progress total assumes 4 columns per analyte. The loop below advances progress
			// once per column, not once per row.
			number_rows = ControllerEO.NumRowsPerAnalyte * 4;

			actionEngine.StartActionProgressMode("Ref. Gain", number_boards * number_rows);

			foreach (string boardName in AnalytesToCalibrate)
			{
				BoardAddress board = ControllerEO.MapBoard(boardName);

				for (int i = 0; i < ControllerEO.NumColumnsPerAnalyte; i++)
				{
					actionEngine.SetActionProgress(boardName);
					for (int j = 0; j < ControllerEO.NumRowsPerAnalyte; j++)
					{
						int gainStep;
						// Both values start at 0 for every well, so each well's search begins from
						// the lowest gain step.
						int gainValue = gainStep = 0;

						IXfePoint2D thisAnalyte = ControllerEO.MapAnalyteOnBoard(boardName, j, i);
						int adjusted_index = j * ControllerEO.NumColumnsPerAnalyte + i;
						bool found = false;

						// Each pass takes a dark reading, lights the well, takes a lit reading and
						// switches the well off again. For example, differences of 600, 800 and
						// 5000 counts move the gain from 0 to 1 to 2 and accept 2, which is what
						// GainValues keeps.
						while (!found)
						{
							//Measure without LED on
							long dark_count = ControllerEO.GetReferencePINDiodeData(board, thisAnalyte.Column);

							//Turn on the LED
							ControllerEO.SetLEDStatus(board, thisAnalyte.Row, thisAnalyte.Column, true);

							//Measure with LED on the row
							long light_count = ControllerEO.GetReferencePINDiodeData(board, thisAnalyte.Column);

							//Turn off the LED
							ControllerEO.SetLEDStatus(board, thisAnalyte.Row, thisAnalyte.Column, false);

							//Compute the difference
							long count_difference = light_count - dark_count;
							bool accepted = false;

							// This is a stepwise gain search. Below 1000 counts the gain is
							// raised, following 0→1→2→4→…→64. Above 25000 counts it is lowered one
							// step. If the signal is still too dim at 64, or still too bright at
							// 0, the search stops without accepting that level. gainStep only
							// follows gainValue while the level is not yet accepted.
							if (count_difference < 1000) // Signal detector counts are to dim, raise accordingly
							{
								switch (gainStep)
								{
									case 0:
										gainValue = 1;
										break;
									case 1:
										gainValue = 2;
										break;
									case 2:
										gainValue = 4;
										break;
									case 4:
										gainValue = 8;
										break;
									case 8:
										gainValue = 16;
										break;
									case 16:
										gainValue = 32;
										break;
									case 32:
										gainValue = 64;
										break;
									case 64:
										found = true;
										break;
								}
							}
							else if (count_difference > 25000) // Signal detector counts are to bright.
							{
								switch (gainStep)
								{
									case 0:
										found = true;
										break;
									case 1:
										gainValue = 0;
										break;
									case 2:
										gainValue = 1;
										break;
									case 4:
										gainValue = 2;
										break;
									case 8:
										gainValue = 4;
										break;
									case 16:
										gainValue = 8;
										break;
									case 32:
										gainValue = 16;
										break;
									case 64:
										gainValue = 32;
										break;
								}
							}
							else
							{
								// Accept the level.
								found = true;
								accepted = true;
							}

							// Every pass reports the gain and the lit count, including passes
							// whose level is not accepted.
							doCalibrationReferenceGainSearch(boardName, adjusted_index, gainValue, (int)light_count, true);
							if (!accepted)
							{
								gainStep = gainValue;
							}
							Calibration.GetCalibrationData(boardName).GainValues[adjusted_index] = gainValue;

							if (CreateCalibrationDebugFile)
							{
								TraceHelper.WriteInfo("ExecuteReferenceGainAdjust; " + boardName + " gain for well : " + adjusted_index.ToString() + " is : " + gainValue.ToString());
							}
						}
					}
				}
				// EndAction runs once per analyte, inside the board loop.
				EndAction(true, -1);
			}
		}

		#region Measurement
		/// <summary>
		/// This either hands off to the base measure or runs the 24P measure, depending on
		/// SwitchToXFeCalibrationEngine. The 24P path checks the door and cover, takes dark
		/// readings per board, sends the dwell time, then collects ticks until the stop rule is
		/// met.
		/// </summary>
		public override bool Measure(MeasureInfo MeasureData)
		{
			try
			{
				if (SwitchToXFeCalibrationEngine)
				{
					base.Measure(MeasureData);
				}
				else {
					TraceHelper.WriteInfo("Measure;");
					ControllerBase.ActionEngine actionEngine = new ControllerBase.ActionEngine("Measure", ControllerMonitoring, ControllerLCD);
					EventWaitHandle eventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

					TraceHelper.WriteInfo("Measure; Measure was called");
					DateTime startTime = DateTime.Now;
					long[] adc_counts = new long[12];
					int maxChannelsPerAnalyte = 4;
					int numRowsPerAnalyte = 6;
					int numReadings = 6;// one time for each row in the entire array
					long SecondsSince = 0;

					//Synchronize time at the beginning of the measure
					((ControllerEOXFe_24PSim)ControllerEO).SynchronizeTimeEO(BoardAddress.BothBoards);

					// VisibleMeasure is passed as the first-time flag to every doControllerNewTick
					// call in this run.
					bool measure1_OR_2_first_time_through = MeasureData.VisibleMeasure;

					List<string> using_boards = new List<string>();
					//count the number of boards taking measurements
					foreach (string board in MeasureData.AnalytesToMeasure)
					{
						if (ControllerEO.MapBoard(board) != BoardAddress.NotDefined)
						{
							using_boards.Add(board);
						}
					}

					//Build tick data store
					XFECore.CXFE_PlateTickData allTickData = new XFECore.CXFE_PlateTickData(24, using_boards);
					int numberOfBoards = using_boards.Count;

					// Under 30 s the progress bar counts one step per second per board. At 30 s or
					// more it runs in indeterminate mode, and the remaining time is shown as text
					// instead.
					if (MeasureData.Duration < 30)
					{
						actionEngine.StartActionProgressMode("Measuring", numberOfBoards * (int)MeasureData.Duration);
					}
					else
					{
						actionEngine.StartActionProgressMode("Measuring", 0);
					}

					// The door and cover are checked before each board's dark readings, and again
					// before every board and row in the polling loop.
					foreach (string board in using_boards)
					{
						if (ControllerMonitoring.DoorStatus == true)
						{
							ControllerCommunication.PublishError("ControllerXFe_24PSim.MeasureSingleBoard; Door was open");
							throw new XFEApplicationException("Door is Open.", XFEApplicationExceptionType.MeasurementError);
						}
						if (((ControllerMonitoringXFe_24PSim)ControllerMonitoring).CoverStatus == true)
						{
							ControllerCommunication.PublishError("ControllerXFe_24PSim.MeasureSingleBoard; Cover was open");
							throw new XFEApplicationException("Cover is Open.", XFEApplicationExceptionType.MeasurementError);
						}

						BoardAddress actual_board = ControllerEO.MapBoard(board);

						TraceHelper.WriteDebug("Measure; Measure : " + board);
						// Each board gets a fresh 24-well tick set before its dark readings are
						// stored into it.
						XFECore.CXFENewTickData newBoardTickData = new XFECore.CXFENewTickData(board, 24);
						allTickData.SetTickData(newBoardTickData);

						//Make an ADC reading so that any current on the board is known to be 0 to start measuring
						((ControllerEOXFe_24Sim)ControllerEO).DoArgusADC(actual_board, ADCType.LowGain);

						((ControllerEOXFe_24Sim)ControllerEO).WaitWhileBoardBusy(actual_board);

						((ControllerEOXFe_24Sim)ControllerEO).GetADC(actual_board, adc_counts);

						//Capture these low-gain dark counts as reference-off
						for (int j = 0; j < maxChannelsPerAnalyte; j++)
						{
							for (int k = 0; k < numRowsPerAnalyte; k++)
							{
								IXfePoint2D thisAnalyte = ControllerEO.MapAnalyteOnBoard(board, j, k);
								allTickData.GetTickData(board).Reference_OFF[j * numRowsPerAnalyte + k] = (Int32)adc_counts[thisAnalyte.Column];
							}
						}

						((ControllerEOXFe_24Sim)ControllerEO).DoArgusADC(actual_board, ADCType.HighGain);

						((ControllerEOXFe_24Sim)ControllerEO).WaitWhileBoardBusy(actual_board);

						((ControllerEOXFe_24Sim)ControllerEO).GetADC(actual_board, adc_counts);

						//Capture these high-gain dark counts as emission-off
						for (int j = 0; j < maxChannelsPerAnalyte; j++)
						{
							for (int k = 0; k < numRowsPerAnalyte; k++)
							{
								IXfePoint2D thisAnalyte = ControllerEO.MapAnalyteOnBoard(board, j, k);
								allTickData.GetTickData(board).Emission_OFF[j * numRowsPerAnalyte + k] = (Int32)adc_counts[thisAnalyte.Column];
							}

						}
					}

					// storageCount counts the ticks stored. For durations under 30 s it decides
					// when polling stops.
					long storageCount = 0;
					bool keepPolling = true;
					bool FirstLoop = true;


					long duration = MeasureData.Duration;
					// Measurement period in seconds. For a duration of 30 s or more the bin count
					// is Ceiling(duration / 1.134), so 120 s gives Ceiling(105.8) = 106 bins. The
					// wait at the end of each loop casts this to int, so it sleeps 1000 ms, not
					// 1134 ms.
					decimal tickPeriod = 1.134m;

					long numBins = 0;

					if (MeasureData.Duration < 30)
					{
						numBins = duration;
					}
					else
					{
						numBins = (long)Math.Ceiling(duration / tickPeriod);
					}

					// The dwell time is sent to each board once, before polling starts.
					foreach (string board in using_boards)
					{
						BoardAddress actual_board = ControllerEO.MapBoard(board);
						int dwellTime = MeasureData.DwellTime;

						((ControllerEOXFe_24PSim)ControllerEO).SetMeasureParametersEOBoard(actual_board, dwellTime);
					}

					while (keepPolling)
					{
						// Each tick reads the sample tray and environment temperatures once, and
						// every board's data in that tick carries the same pair.
						XFECore.CXFE_PlateTickData nextTick = new XFECore.CXFE_PlateTickData(24, using_boards);
						nextTick.Temperature = ControllerTemperature.CurrentSampleTrayTemperature;
						nextTick.EnvTemperature = ControllerTemperature.CurrentEnvTemperature;
						foreach (string board in using_boards)
						{
							BoardAddress actual_board = ControllerEO.MapBoard(board);
							((ControllerEOXFe_24PSim)ControllerEO).SetAnalyteToCapture(actual_board, board);

							XFECore.CXFENewTickData newBoardTickData = new XFECore.CXFENewTickData(board, 24);
							newBoardTickData.Temperature = nextTick.Temperature;
							newBoardTickData.EnvTemperature = nextTick.EnvTemperature;
							TraceHelper.WriteDebug("Measure; Measure : " + board + " Step 3");
							nextTick.SetTickData(newBoardTickData);

							// The dark (OFF) arrays measured once before polling are shared by
							// reference with every tick. Anything that writes into a tick's OFF
							// array changes the baseline for all of them.
							nextTick.GetTickData(board).Reference_OFF = allTickData.GetTickData(board).Reference_OFF;
							nextTick.GetTickData(board).Emission_OFF = allTickData.GetTickData(board).Emission_OFF;
						}
						if (MonitorInstrument(true))
						{
							ControllerCommunication.PublishError("ControllerXFe_24PSim.MeasureMultiBoard; MonitorInstrument returned true");
							String monitoringResult = "Unknown error";
							// MonitoringError values 1, 2 and 3 get their own messages. Any other
							// value gives "Unknown error".
							switch (MonitoringError)
							{
								case 1: monitoringResult = "Communication lost with instrument.";
									break;
								case 2: monitoringResult = "Assay was canceled.";
									break;
								case 3: monitoringResult = "Motor error during measure.";
									break;

							}
							throw new XFEApplicationException(monitoringResult, XFEApplicationExceptionType.MeasurementError);
						}


						// Elapsed time is truncated to whole seconds, so 29.9 s counts as 29.
						TimeSpan Difference = DateTime.Now - startTime;
						SecondsSince = (long)Difference.TotalSeconds;

						int rowNum;

						// Short measurements stop after a fixed number of ticks, with storageCount
						// reaching numBins - 1. Long ones stop on elapsed wall-clock seconds, so
						// their tick count depends on how long each loop takes.
						if (MeasureData.Duration < 30)
						{
							// A duration of 10 gives numBins 10 and exactly 10 ticks. The check
							// runs before each acquisition, and the pass that turns keepPolling
							// off still acquires, so storageCount ends at 10.
							if (storageCount < (numBins - 1))
							{
								keepPolling = true;
							}
							else
							{
								keepPolling = false;
							}
						}
						else
						{
							if (SecondsSince < MeasureData.Duration)
							{
								keepPolling = true;
							}
							else
							{
								keepPolling = false;
							}
						}

						// Once SecondsSince passes Duration this goes negative. It is flipped
						// positive so the hh:mm:ss text never shows a minus sign. For example,
						// 3725 s gives 01:02:05.
						long NextCollectionTime = MeasureData.Duration - SecondsSince;
						if (NextCollectionTime < 0)
						{
							NextCollectionTime *= -1;
						}
						long hours = (NextCollectionTime) / 3600;
						long minutes = (NextCollectionTime - (hours * 3600)) / 60;
						long seconds = (NextCollectionTime - (hours * 3600) - (minutes * 60));
						string textTime;
						string hoursStr;

						if (hours < 10)
						{
							hoursStr = "0" + hours.ToString() + ":";
						}
						else
						{
							hoursStr = hours.ToString() + ":";
						}
						string minutesStr;
						if (minutes < 10)
						{
							minutesStr = "0" + minutes.ToString() + ":";
						}
						else
						{
							minutesStr = minutes.ToString() + ":";
						}
						string secondsStr;
						if (seconds < 10)
						{
							secondsStr = "0" + seconds.ToString();
						}
						else
						{
							secondsStr = seconds.ToString();
						}
						textTime = hoursStr + minutesStr + secondsStr;

						// Exactly 30 s falls into neither text branch. It gets the bare progress
						// call even though numBins was computed with the long-measurement formula.
						if (MeasureData.Duration > 30)
							actionEngine.SetActionProgress(textTime, "");
						else
						{
							actionEngine.SetActionProgress("");
						}
						{

							// The loop waits one second before reading the rows and waits again
							// after the tick is stored.
							eventWaitHandle.Reset();
							eventWaitHandle.WaitOne(1000);

							// Rows are read in order from 0 to 5, and within each row every board
							// is read in turn, so the boards interleave row by row.
							for (rowNum = 0; rowNum < numReadings; rowNum++)
							{
								foreach (string board in using_boards)
								{
									if (ControllerMonitoring.DoorStatus == true)
									{
										ControllerCommunication.PublishError("ControllerXFe_24PSim.MeasureMultiBoard; Door was open");
										throw new XFEApplicationException("Door is open.", XFEApplicationExceptionType.MeasurementError);
									}
									if (((ControllerMonitoringXFe_24PSim)ControllerMonitoring).CoverStatus == true)
									{
										ControllerCommunication.PublishError("ControllerXFe_24PSim.MeasureMultiBoard; Cover was open");
										throw new XFEApplicationException("Cover is open.", XFEApplicationExceptionType.MeasurementError);
									}


									BoardAddress actual_board = ControllerEO.MapBoard(board);
									//To start single byte transfer of row
									if (rowNum == 0)
									{
										((ControllerEOXFe_24PSim)ControllerEO).AcquireRowSamples(actual_board, rowNum);
									}

									//Start next reading or row and transfer results
									int nextRowNumber = 0;
									// The next row's acquisition starts before the current row's
									// ADC values are read, so acquisition overlaps readout. Row 0
									// is started on its own because no earlier row kicked it off.
									if (rowNum < (numReadings - 1))
									{
										nextRowNumber = ControllerEO.MapAnalyteOnBoard(board, 0, rowNum + 1).Row;
										((ControllerEOXFe_24PSim)ControllerEO).AcquireRowSamples(actual_board, nextRowNumber);
									}

									// CreationTime is set at row 0 for each board in turn, so the
									// last board's row-0 time is the one kept.
									DateTime rowTime = DateTime.Now;
									if (rowNum == 0)
									{
										nextTick.CreationTime = rowTime;
									}
									for (int colNum = 0; colNum < maxChannelsPerAnalyte; colNum++)
									{
										// Tick arrays are laid out column-major. The index is
										// column * 6 + row, so well (col 2, row 3) is index 15.
										nextTick.GetTickData(board).CreationTimes[colNum * numRowsPerAnalyte + rowNum] = rowTime;
									}
									//Get Low
									for (int i = 0; i < maxChannelsPerAnalyte; i++)
									{
										IXfePoint2D thisAnalyte = ControllerEO.MapAnalyteOnBoard(board, i, rowNum);
										adc_counts[i] = ((ControllerEOXFe_24PSim)ControllerEO).GetLowGain_ADC(
											actual_board,
											thisAnalyte.Row, thisAnalyte.Column);
									}
									for (int i = 0; i < maxChannelsPerAnalyte; i++)
									{
										nextTick.GetTickData(board).Reference_ON[i * numRowsPerAnalyte + rowNum] = (Int32)adc_counts[i];
									}
									//Get High
									for (int i = 0; i < maxChannelsPerAnalyte; i++)
									{
										IXfePoint2D thisAnalyte = ControllerEO.MapAnalyteOnBoard(board, i, rowNum);
										adc_counts[i] = ((ControllerEOXFe_24PSim)ControllerEO).GetHighGain_ADC(
											actual_board,
											thisAnalyte.Row, thisAnalyte.Column);
									}
									for (int i = 0; i < maxChannelsPerAnalyte; i++)
									{
										nextTick.GetTickData(board).Emission_ON[i * numRowsPerAnalyte + rowNum] = (Int32)adc_counts[i];
										int idx = i * numRowsPerAnalyte + rowNum;
										double emission_on = nextTick.GetTickData(board).Emission_ON[idx];
										double emission_off = nextTick.GetTickData(board).Emission_OFF[idx];
										double reference_delta = nextTick.GetTickData(board).ReferenceDelta(idx);
										// When a calibration exists and the reference delta is
										// non-zero, emission is scaled by the initial delta
										// divided by the current delta. This cancels drift in LED
										// output. For example, with ON 1200, OFF 200, initial
										// delta 500 and current delta 400, the corrected value is
										// 1000 * 1.25 = 1250. A zero delta falls back to the raw
										// difference to avoid dividing by zero.
										if (Calibration.GetCalibrationDone(board) && reference_delta != 0)
										{
											// The initial delta comes from the current assay's
											// calibration for this analyte, indexed by column
											// first and then row.
											double InitialReferenceDelta_Now = ((XfeAssay)CurrentAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[board].IntialReferenceDeltaValues[i][rowNum];
											nextTick.GetTickData(board).CorrectedEmission[idx] = (emission_on - emission_off) * (InitialReferenceDelta_Now / reference_delta);
										}
										else
										{

											nextTick.GetTickData(board).CorrectedEmission[idx] = emission_on - emission_off;
										}
									}
									TraceHelper.WriteDebug("Measure; Measure Completed : " + board);
								}
							}

							// The tick is added to CurrentData before listeners are told through
							// doControllerNewTick, and both get the same first-loop flag.
							storageCount++;
							this.CurrentData.AddTick(nextTick, FirstLoop);

							doControllerNewTick(nextTick, FirstLoop, false, measure1_OR_2_first_time_through);
							// Only the first tick of a run marks the previous measurement as not
							// valid.
							if (FirstLoop)
							{
								_LastMeasureIsValid = false;
							}

							eventWaitHandle.Reset();
							eventWaitHandle.WaitOne((int)(tickPeriod) * 1000);
							FirstLoop = false;
						}
					}
					

					TraceHelper.WriteInfo("Measure; Completed");
					//Clear action progress text
					EndAction(true, -1);
				}
			}
			catch (Exception ex)
			{
				ControllerCommunication.PublishError("ControllerXFe_24PSim.MeasureMultiBoard; Exception Caught. Ending Assay  {0} {1}", new object[] { ex.Message, ex.InnerException });
				MIRONO.Infrastructure.Diagnostics.ExceptionHelper.HandleException(ex);
				EndAction(false, 41);
				// The exception is rethrown after logging and ending the action, so callers always
				// see the failure. The false return below is reached only on success.
				throw ex;
			}
			return false;
		}
		/// <summary>
		/// This uses the same path as Measure.
		/// </summary>
		public override bool Measure2(MeasureInfo MeasureData)
		{
			return Measure(MeasureData);
		}
		#endregion
		#endregion
		#region Version Info
		/// <summary>
		///  This adds the EO board version to the VersionInfo.
		/// </summary>
		/// <param name="vInfo"></param>
		public virtual void FillVersionInfo(XFeVersionInfo vInfo)
		{
			// Nothing is filled when the instrument is not connected. Otherwise the base fills the
			// version info, the PIC24 revision is added with two decimals (1.5 becomes "1.50"),
			// and the configuration is saved.
			if (ControllerCommunication.Connected == false)
				return;

			base.FillVersionInfo(vInfo);
			vInfo.Pic24Version = ((ControllerMonitoringXFe_24PSim)ControllerMonitoring).Pic24Revision.ToString("F2");
			ConfigurationService.SaveInstrumentConfigurationData();

		}
		#endregion
		#region FW_Load
		/// <summary>
		/// Gets the revision from the S19 file (filename).  This is used for load firmware.
		/// </summary>
		/// <param name="FileName"></param>
		/// <returns></returns>
		public override double GetRevisionFromS19File(string FileName)
		{
			return base.GetRevisionFromS19File(FileName);
		}
		public override string GetPartNumberFromS19FileName(string FileName)
		{
			string fileOnly = Path.GetFileName(FileName);
			// The part number is the first 11 characters of the file name, or "" for names under
			// 14 characters.
			if (fileOnly.Length < 14)
				return "";
			else
				return fileOnly.Substring(0, 11);
		}
		public override double GetRevisionFromS19FileName(string FileName)
		{

			string fileOnly = Path.GetFileName(FileName);
			//CEN3008181V0.35.HEX
			if (fileOnly.Length < 21)
				return 0;

			// Version digits are taken at fixed offsets, for example "CEN3008181V0.35.HEX". Names
			// shorter than 21 characters give 0. A non-digit at these offsets makes int.Parse
			// throw.
			int wholeNumber = int.Parse(fileOnly.Substring(13, 1));

			int decimalNumber = int.Parse(fileOnly.Substring(16, 2));

			// The result is the digit at offset 13 plus the two digits at offsets 16 and 17
			// divided by 100. A 1 and a 05 give 1 + 5 / 100.0 = 1.05.
			return wholeNumber + (decimalNumber / 100.0);
		}
		public override bool IsFirmwareCompatible(string FileName, BoardAddress Board)
		{
			// File names under 14 characters give an empty part, which fails only the board A and
			// B check, so such a file is accepted for the IMon board. The .HEX test ignores case
			// because of ToUpper.
			string part = GetPartNumberFromS19FileName(FileName);

			bool Hex = false;
			if (FileName.ToUpper().EndsWith(".HEX"))
			{
				Hex = true;
			}
			TraceHelper.WriteDebug("IsFirmwareCompatible; PartNumber = {0}", FileName);

			// Boards A and B accept only part S7850-80103. Parts 80101 and 80102 are for the IMon
			// board only, and 80102 also requires a .HEX file.
			if (!String.Equals(part, "S7850-80103")
				&& (Board == BoardAddress.BoardA || Board == BoardAddress.BoardB))
			{
				return false;
			}
			if (String.Equals(part, "S7850-80101") 
				&& (Board != BoardAddress.BoardIMon)) {
				return false;
			}
			if (String.Equals(part, "S7850-80102") 
				&& (Board != BoardAddress.BoardIMon)){
				return false;
			}
			if (String.Equals(part, "S7850-80102") && (!Hex))
			{
				// need new boot loader
				return false;
			}
			return true;
		}
		/// <summary>
		/// This always reports the EO firmware as compatible.
		/// </summary>
		public override bool IsEOFirmwareCompatible(bool SendMessage = false)
		{
			TraceHelper.WriteDebug("IsEOFirmwareCompatible; Called ");
			return true;
		}
		/// <summary>
		/// This checks the connection, compatibility and revision before loading. Lost
		/// communication publishes a Cancelled change and throws. Every other early exit publishes
		/// a change and returns true.
		/// </summary>
		public override bool LoadFirmwareOnBoard(BoardAddress Board, string FileName, bool ForcePowerCycle = false, bool askForUserInput = true)
		{

			TraceHelper.WriteInfo("LoadFirmwareOnBoard; Board = {0}, File = {1} force = {2}", Board.ToString(), FileName, ForcePowerCycle.ToString());
			TraceHelper.WriteInfo("LoadFirmwareOnBoard; LoadFirmwareOnBoard Board = {0}, File = {1} force = {2}", Board.ToString(), FileName, ForcePowerCycle.ToString());
			int oldbaudrate = this.ControllerCommunication.BaudRate;
			MIRONO.Infrastructure.Events.FirmwareLoadEvent firmwareEvent = this.EventAggregator.GetEvent<MIRONO.Infrastructure.Events.FirmwareLoadEvent>();

			if (!ControllerCommunication.Connected)
			{
				MIRONO.Infrastructure.Events.LoadFirmwareChange change = new MIRONO.Infrastructure.Events.LoadFirmwareChange(
					MIRONO.Infrastructure.Events.LoadFirmwareChangeType.Cancelled, Board, (int)MIRONO.Infrastructure.Events.LoadFirmwareInfo.isComunicationLost);
				firmwareEvent.Publish(change);
				throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunications);
			}
			// The new revision is parsed from the file name, so a name under 21 characters gives
			// 0. A revision of 0 is never newer than a board revision above 0.
			double newRevision = GetRevisionFromS19FileName(FileName);
			if (this.IsFirmwareCompatible(FileName, Board) == false)
			{
				if (askForUserInput)
				{
					this.RequestDisplayError("Load Firmware Failure", "Revision is not compatible.", MIRONO.Infrastructure.Events.ClientAttentionRequest.GenericError, LEDColor.Red);
				}
				MIRONO.Infrastructure.Events.LoadFirmwareChange change = new MIRONO.Infrastructure.Events.LoadFirmwareChange(MIRONO.Infrastructure.Events.LoadFirmwareChangeType.Cancelled,
					Board, (int)MIRONO.Infrastructure.Events.LoadFirmwareInfo.isIncompatibleFirmware);
				firmwareEvent.Publish(change);
				// Returning true here means the load was not done: incompatible, declined, aborted
				// or prepare failed. Only the final return carries the LoadFirmware result.
				return true;
			}
			bool Hex = false;
			if (FileName.ToUpper().EndsWith(".HEX"))
			{
				Hex = true;

			}

			// For .HEX files, the PIC24 revision returned by the monitoring object must box as a
			// double for this unbox to work.
			double boardRevision = 0;

			if (Hex == true)
			{
				boardRevision = (double)ControllerMonitoring.GetSpecialProperty("Pic24Revision");
			}
			else
			{
				boardRevision = ControllerCommunication.FirmwareRevision;
			}

			// The IMon board compares against the PIC24 revision for .HEX files and against the
			// main firmware revision otherwise. EO boards compare against their own revision.
			// Equal or older firmware asks the user, and aborts when no input is allowed.
			if (Board == BoardAddress.BoardIMon)
			{
				if (newRevision <= boardRevision)
				{
					MIRONO.Infrastructure.Events.LoadFirmwareChange change = new MIRONO.Infrastructure.Events.LoadFirmwareChange(MIRONO.Infrastructure.Events.LoadFirmwareChangeType.IsOlder,
						Board, (int)MIRONO.Infrastructure.Events.LoadFirmwareInfo.askingForLoadingTheSame);

					firmwareEvent.Publish(change);
					if (askForUserInput)
					{
						this.WaitForUserAction("Firmware is not newer. Load it anyway?", true, MIRONO.Infrastructure.Events.ClientAttentionRequest.FirmwareUpdateDone, "", true);
						// After the prompt, if EndCurrentAction is set, the load is skipped with a
						// Success change whose Info is 1. Otherwise execution falls through to the
						// load.
						if (EndCurrentAction == true)
						{
							change.Type = MIRONO.Infrastructure.Events.LoadFirmwareChangeType.Success;
							change.Info = 1;
							firmwareEvent.Publish(change);
							return true;
						}
						
					} else
					{
						change.Type = MIRONO.Infrastructure.Events.LoadFirmwareChangeType.Abort;
						change.Info = 1;
						firmwareEvent.Publish(change);
						return true;
					}


				}
			}
			else
			{
				if (newRevision <= ControllerCommunication.GetEOFirmwareRevision(Board))
				{
					MIRONO.Infrastructure.Events.LoadFirmwareChange change = new MIRONO.Infrastructure.Events.LoadFirmwareChange(MIRONO.Infrastructure.Events.LoadFirmwareChangeType.IsOlder, Board, (int)MIRONO.Infrastructure.Events.LoadFirmwareInfo.askingForLoadingTheSame);

					firmwareEvent.Publish(change);
					if (askForUserInput)
					{
						this.WaitForUserAction("Firmware is not newer. Load it anyway?", true, MIRONO.Infrastructure.Events.ClientAttentionRequest.FirmwareUpdateDone, "", true);
						if (EndCurrentAction == true)
						{
							change.Type = MIRONO.Infrastructure.Events.LoadFirmwareChangeType.Success;
							change.Info = 1;
							firmwareEvent.Publish(change);
							return true;
						}
					} else
					{
						change.Type = MIRONO.Infrastructure.Events.LoadFirmwareChangeType.Abort;
						change.Info = 1;
						firmwareEvent.Publish(change);
						return true;
					}

				}
			}

			// A true result from PrepareLoadFirmwareOnBoard is treated as failure and published as
			// Cancelled with the lost-communication info.
			if (ControllerLoader.PrepareLoadFirmwareOnBoard(Board, FileName))
			{
				MIRONO.Infrastructure.Events.LoadFirmwareChange change = new MIRONO.Infrastructure.Events.LoadFirmwareChange(MIRONO.Infrastructure.Events.LoadFirmwareChangeType.Cancelled, Board, (int)MIRONO.Infrastructure.Events.LoadFirmwareInfo.isComunicationLost);
				firmwareEvent.Publish(change);
				return true;
			}
			// Non-HEX images load at 9600 baud. The previous rate is restored afterwards, with
			// settle delays of 1 s and 2 s.
			if (Hex == false)
			{
				// Switch to the default baudrate for loading
				ControllerCommunication.Disconnect();
				ControllerCommunication.BaudRate = 9600;
				ControllerCommunication.Connect();

				System.Threading.Thread.Sleep(1000);

			}

			var retVal = false;
			TraceHelper.WriteInfo("LoadFirmwareOnBoard; Calling LoadFirmware");
			retVal = ControllerLoader.LoadFirmware(Board, FileName, ForcePowerCycle);


			// Restore the baudrate for further communication
			if (Hex == false)
			{
				ControllerCommunication.Disconnect();
				ControllerCommunication.BaudRate = oldbaudrate;
				ControllerCommunication.Connect();
				System.Threading.Thread.Sleep(2000);

			}

			return retVal;
		}
		/// <summary>
		/// The base result is kept, and the extra check can only turn a pass into a fail, never the
		/// reverse.
		/// </summary>
		public override bool IsCartridgeTooOld(DateTime expirationDate)
		{
			bool expired = base.IsCartridgeTooOld(expirationDate);

			//YYYY MM DD
			DateTime earliestCart = new DateTime(2024, 7, 18);

			// A cartridge counts as too old when its expiration date is before the fixed earliest
			// date, even if the base check accepts it.
			if (!expired && expirationDate < earliestCart)
			{
				MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("IsCartridgeTooOld; Cartridge is too old for instrument");
				expired = true;
			}

			return expired;
		}


		#endregion

		#region Barcode Wand

		/// <summary>
		/// This reflects the last wand connect or disconnect event, or the check in InitInterfaces
		/// if no event has arrived yet.
		/// </summary>
		public override bool BarcodeWandConnected
		{
			get
			{
				return _barcodeWandConnected;
			}
		}
		/// <summary>
		/// This forwards to the wand controller's ListenToWand, so ControllerWandBarcode must be a
		/// ControllerBarcodeWandXFe_24PSim.
		/// </summary>
		public override bool BarcodeWandEnabled
		{
			get
			{
					return ((ControllerBarcodeWandXFe_24PSim)ControllerWandBarcode).ListenToWand;
			}
			set
			{
				((ControllerBarcodeWandXFe_24PSim)ControllerWandBarcode).ListenToWand = value;
			}
		}


		/// <summary>
		/// Events from other wand models return early. Event types other than connect and
		/// disconnect leave the flag as it is.
		/// </summary>
		private void OnBarcodeEvent(BarcodeEventArgs barcodeEventArgs)
		{
			if (barcodeEventArgs.Model != ((ControllerBarcodeWandXFe_24PSim)ControllerWandBarcode).Model)
				return;
			switch (barcodeEventArgs.EventType)
			{
				case BarcodeEventType.WandConnected:
					_barcodeWandConnected = true;
					break;

				case BarcodeEventType.WandDisconnected:
					_barcodeWandConnected = false;
					break;
			}
		}
		#endregion
		#region Audit

		/// <summary>
		/// This builds one log line and writes it both to the instrument audit log as a System
		/// entry and to the trace. Only a successful instrument connection adds the main,
		/// per-EO-board and PIC24 firmware revisions.
		/// </summary>
		public override void doConnectionStatus(ConnectionDescriptor Connection, bool Success)
		{
			// The version comes from the file version info of the executing assembly.
			string VersionString = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductVersion;

			string LogString;

			if (Connection == ConnectionDescriptor.Instrument)
			{
				LogString = "doConnectionStatus; " + Connection.ToString() + " Version: " + VersionString + " Serial: " + this.InstrumentSerialNumber;
				if (Success == true)
				{
					LogString = LogString + " Firmware: " + this.ControllerCommunication.FirmwareRevision.ToString();
					// EO boards are addressed from 1, so board i uses the address i + 1.
					for (int i = 0; i < ControllerEO.NumEOBoards; i++)
					{
						LogString = LogString + " EOBoard" + (i + 1).ToString() + " Firmware: " + ControllerCommunication.GetEOFirmwareRevision((BoardAddress)(i + 1)).ToString();
					}
					LogString = LogString + " PIC 24: " + ((ControllerMonitoringXFe_24PSim)ControllerMonitoring).Pic24Revision.ToString("F2");
					LogString = LogString + " Success = " + Success.ToString();
				}
				else
					LogString = LogString + " " + Success.ToString();
			}
			else
			{
				LogString = "doConnectionStatus; " + Connection.ToString() + " " + Success.ToString();
			}
			ControllerCommunication.AddEntryToAuditLog(AuditLogEntryType.System, LogString);
			MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo(LogString);
		}

		#endregion
	}
}
