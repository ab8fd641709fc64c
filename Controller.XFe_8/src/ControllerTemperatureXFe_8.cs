/*
 * Controls the XFe_8 tray and manifold heaters and keeps their settings in step across the
 * configuration service, the instrument configuration data and a virtual EEPROM held by
 * ControllerMonitoringXFe_8. InitTemperatures pushes the stored settings into the properties and,
 * on firmware 0.5 or later, replaces two old default values. The manifold target is not stored
 * directly: it is the tray set temperature plus an offset, and that offset is what gets saved and,
 * on firmware 0.49 or later, written to the board as a float. Setting the tray heater status also
 * switches the manifold heater when the ManifoldHeaterOn setting is true, and the manifold can
 * only switch on while the tray is on. ReadAllSettingsFromEEPROM and SaveAllSettingsToEEPROM copy
 * six named settings between the configuration and the virtual EEPROM through
 * ReadSettingFromEEPROM and SaveSettingToEEPROM.
 */
using ControllerBase;
using System;
using System.Globalization;

namespace Controller.XFe_8
{
    public class ControllerTemperatureXFe_8 : ControllerTemperatureBase
    {
        /// <summary>
        /// Last manifold heater state the setter accepted; it starts false and is never read back
        /// from the board, so the getter reports what was last sent, or only recorded on firmware
        /// below 0.49.
        /// </summary>
        private bool _ManifoldHeaterStatus;

        private readonly MIRONO.Infrastructure.Interfaces.Services.IConfigurationService _configurationService;

        /// <summary>
        /// Uses an as cast, so if the configuration data is of another type this yields null and
        /// the TemperatureSettings accesses below throw.
        /// </summary>
        private MIRONO.Client.Domain.Instrument.XfeConfigurationData InstrumentConfigurationData
        {
            get
            {
                return _configurationService.InstrumentConfigurationData as MIRONO.Client.Domain.Instrument.XfeConfigurationData;
            }
        }

        /// <summary>
        /// While true, SaveSettingToEEPROM calls SaveVirtualEEPROMToXDrive after every single
        /// setting it writes.
        /// </summary>
        private bool _autosave = true;

        #region Construction


        /// <summary>
        /// Keeps its own reference to the configuration service for typed settings and instrument
        /// data; the manifold heater is recorded as off until a setter changes it.
        /// </summary>
        public ControllerTemperatureXFe_8(MIRONO.Infrastructure.Instrument.Controller.IControllerMonitoring InstrMon,
                                          MIRONO.Infrastructure.Interfaces.Services.IConfigurationService configurationService,
                                          Microsoft.Practices.Prism.Events.IEventAggregator eventAggregator)
                                          : base(InstrMon, configurationService, eventAggregator)
        {
            _configurationService = configurationService;

            _ManifoldHeaterStatus = false;
        }
        #endregion

        /// <summary>
        /// Returns true only when one of the two firmware-dependent replacements below changed a
        /// stored value.
        /// </summary>
        public override bool InitTemperatures()
        {
            bool bFirmwareUpdated = false;

            // Assigning through the property setter saves the configuration again and, on firmware
            // 0.49 or later, sends the stored offset to the board, so board and configuration
            // start with the same value.
            this.ManifoldHeaterOffset = InstrumentConfigurationData.TemperatureSettings.manifoldTargetOffset;

            //Verifica se firmware atualizado, para setar setpoint default de tolerancia de 40.0
            if (_configurationService.Get<double>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.TrayTargetTemperatureTolerance) == 39.0)
                if (this.ControllerMonitoring.XFECommunication.FirmwareRevision >= 0.5)
                {
                    // Example: a stored tolerance of exactly 39.0 with firmware 0.5 becomes 40 and
                    // the method returns true; with firmware 0.49 the 39.0 is kept.
                    bFirmwareUpdated = true;
                    _configurationService.Set(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.TrayTargetTemperatureTolerance, "40", "");
                }

            //Verifica se ManifoldTargetOffset = -1 (aplica 0.0 default, caso firmware seja >= 0.5)
            if ((InstrumentConfigurationData.TemperatureSettings.manifoldTargetOffset == -1) && (this.ControllerMonitoring.XFECommunication.FirmwareRevision >= 0.5))
            {
                // An offset of -1 marks an unset value; it is replaced by 0.0 and the setter
                // saves it and writes it to the board.
                bFirmwareUpdated = true;
                InstrumentConfigurationData.TemperatureSettings.manifoldTargetOffset = 0.0;
                this.ManifoldHeaterOffset = 0.0;
            }

            var tempSetting = _configurationService.Get<double>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.TrayTargetTemperature);
            // The overridden setter throws when the board is disconnected, so InitTemperatures
            // stops here before any heater state is touched.
            this.TrayHeaterSetTemperature = tempSetting;

            //No firmware xfe8, o manifold sempre deve estar ligado ou sempre desligado
            if (_configurationService.Get<bool>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.ManifoldHeaterOn) == false)
            {
                // Only switching off is forced here; if _ManifoldHeaterStatus is already false the
                // setter returns at once, and switching on is left to the TrayHeaterStatus setter
                // below.
                ManifoldHeaterStatus = false;
            }

            // Reading ManifoldHeaterSetTemperature for the log throws if the board is
            // disconnected.
            MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("InitTemperatures; {0} {1} {2}", _configurationService.Get<bool>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.HeaterOn).ToString(), this.ManifoldHeaterSetTemperature.ToString(), this.TrayHeaterSetTemperature.ToString());

            // Setting the tray status also drives the manifold heater through the TrayHeaterStatus
            // setter when ManifoldHeaterOn is true, so this comes after the offset and set
            // temperature are in place.
            if (_configurationService.Get<bool>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.HeaterOn))
                TrayHeaterStatus = true;
            else
                TrayHeaterStatus = false;

            return bFirmwareUpdated;
        }

        /// <summary>
        /// Throws when disconnected; on firmware 0.49 or later it reports bit 2 of the second board
        /// status byte, and on older firmware it always reports false.
        /// </summary>
        public bool ManifoldOverTemp
        {
            get
            {
                if (this.ControllerMonitoring.XFECommunication.Connected == false)
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Get TrayOverTemp)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.ErrorUnexpectedly);

                if (this.ControllerMonitoring.XFECommunication.FirmwareRevision >= 0.49)
                {
                    // The allocated array is replaced by the array GetBoardStatus returns, whose
                    // second byte holds the tested flag.
                    byte[] data = new byte[3];
                    data = this.ControllerMonitoring.GetBoardStatus();
                    return this.ControllerMonitoring.BitStatus(2, data[1]);
                }
                return false;
            }
        }

        /// <summary>
        /// On firmware 0.49 or later the getter reads the offset back from the board as a float at
        /// 0x28; otherwise it returns the saved configuration value.
        /// </summary>
        public double ManifoldHeaterOffset
        {
            get
            {
                if (this.ControllerMonitoring.XFECommunication.FirmwareRevision >= 0.49)
                    return (double)this.ControllerMonitoring.XFECommunication.FetchOutboundIEEE754Float(0x28);
                else
                    return InstrumentConfigurationData.TemperatureSettings.manifoldTargetOffset;
            }
            // The configuration is saved before the board write, so on older firmware the offset
            // still persists; the float cast can lose precision, e.g. 0.1 reads back from the
            // board as about 0.100000001.
            set
            {
                //Salva configuração do manifold
                InstrumentConfigurationData.TemperatureSettings.manifoldTargetOffset = value;

                _configurationService.SaveInstrumentConfigurationData();

                //Envia configuração do manifold, caso firmware seja >= 0.49
                if (this.ControllerMonitoring.XFECommunication.FirmwareRevision >= 0.49)
                    this.ControllerMonitoring.XFECommunication.StoreInboundIEEE754Float(0x28, (float)value);
            }
        }

        /// <summary>
        /// The setter throws when disconnected, ignores a value equal to the current one, ignores a
        /// request to switch on while the tray heater is off, then sends the command on firmware
        /// 0.49 or later and records the value; below 0.49 the value is only recorded.
        /// </summary>
        public bool ManifoldHeaterStatus
        {
            get
            {
                return _ManifoldHeaterStatus;
            }
            set
            {
                if (this.ControllerMonitoring.XFECommunication.Connected == false)
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Set ManifoldHeaterStatus)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.ErrorUnexpectedly);

                //Caso o status seja igual, sai sem enviar
                if (_ManifoldHeaterStatus == value)
                    return;

                //Liga o manifold, apenas se o Tray está ligado
                if ((value == true) && ((this.TrayHeaterStatus == false)))
                    return;

                //Caso firmware seja >= 0.49
                if (this.ControllerMonitoring.XFECommunication.FirmwareRevision >= 0.49)
                {
                    // Four-byte command: first byte 0x86, second byte 1 for on or 0 for off, the
                    // rest zero.
                    byte[] data = { 0x86, 0x00, 0x00 ,0x00};

                    if (value == true)
                        data[1] = 0x01;
                    else
                        data[1] = 0x00;

                    // Any send failure becomes an XFEApplicationException, and
                    // _ManifoldHeaterStatus keeps its old value because the assignment below is
                    // never reached.
                    try
                    {
                        this.ControllerMonitoring.XFECommunication.Send(MIRONO.Client.Domain.BoardAddress.TemperatureKeypadBoard, data);
                    }
                    catch
                    {
                        throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error (Set ManifoldHeaterStatus)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.ErrorCommunicating);
                    }
                }

                _ManifoldHeaterStatus = value;
            }
        }

        /// <summary>
        /// Adds only a connection check ahead of the base setter; the getter returns the base value
        /// unchanged.
        /// </summary>
        public override double TrayHeaterSetTemperature
        {
            get
            {
                return base.TrayHeaterSetTemperature;
            }
            set
            {
                if (this.ControllerMonitoring.XFECommunication.Connected == false)
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Set TrayHeaterSetTemperature)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.ErrorUnexpectedly);

                base.TrayHeaterSetTemperature = value;
            }
        }

        /// <summary>
        /// The base status is set before the connection check, so on a lost connection the base
        /// already holds the new value when the exception is thrown.
        /// </summary>
        public override bool TrayHeaterStatus
        {
            get
            {
                return base.TrayHeaterStatus;
            }
            set
            {
                base.TrayHeaterStatus = value;

                if (this.ControllerMonitoring.XFECommunication.Connected == false)
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Set TrayHeaterSetTemperature)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.ErrorUnexpectedly);

                //Seta ou reseta manifold seguindo o mesmo status do tray, somente no xfe8, e somente se o controle de manifold ON está ON
                if (_configurationService.Get<bool>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.ManifoldHeaterOn) == true)
                {
                    // Example: tray off sends manifold off; tray on sends manifold on, which the
                    // ManifoldHeaterStatus setter allows because the tray status read there is
                    // already true.
                    ManifoldHeaterStatus = value;
                }
            }
        }

        /// <summary>
        /// Derived, not stored: tray 30.0 with offset 2.5 gives 32.5, and setting 35.0 with tray
        /// 30.0 stores an offset of 5.0; a later change to the tray set temperature moves the
        /// manifold target by the same amount.
        /// </summary>
        public double ManifoldHeaterSetTemperature
        {
            get
            {
                if (this.ControllerMonitoring.XFECommunication.Connected == false)
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Get ManifoldHeaterSetTemperature)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.ErrorUnexpectedly);

                return this.TrayHeaterSetTemperature + this.ManifoldHeaterOffset;
            }
            set
            {
                //Seta o offset do manifold ao setar a temperatura com variação
                this.ManifoldHeaterOffset = value - this.TrayHeaterSetTemperature;
            }
        }

        /// <summary>
        /// Reads the live value as a float at 0x3E, with no connection or firmware check, unlike
        /// the other manifold properties.
        /// </summary>
        public double CurrentManifoldTemperature
        {
            get
            {
                // Lê temperatura do manifold
                return (double)this.ControllerMonitoring.XFECommunication.FetchOutboundIEEE754Float(0x3E);
            }
        }

        #region ISpecialProperty Implementation
        /// <summary>
        /// Names match case-insensitively through ToLower; an unknown name returns a boxed int 0
        /// rather than a bool or double, and a null name throws.
        /// </summary>
        override public object GetSpecialProperty(string PropertyName)
        {
            switch (PropertyName.ToLower())
            {
                case "manifoldheaterstatus":
                    return this.ManifoldHeaterStatus;
                case "manifoldheateroffset":
                    return this.ManifoldHeaterOffset;
                case "currentmanifoldtemperature":
                    return this.CurrentManifoldTemperature;
                case "manifoldheatersettemperature":
                    return this.ManifoldHeaterSetTemperature;
                case "manifoldovertemp":
                    return this.ManifoldOverTemp;
            }

            return 0;
        }

        /// <summary>
        /// Only the status and offset can be set; other names, including the read-only ones, are
        /// ignored. Value must be boxed as exactly bool or double, e.g. a boxed int for the offset
        /// throws InvalidCastException.
        /// </summary>
        override public void SetSpecialProperty(string PropertyName, object Value)
        {
            switch (PropertyName.ToLower())
            {
                case "manifoldheaterstatus":
                    {
                        this.ManifoldHeaterStatus = (bool)Value;
                        break;
                    }
                case "manifoldheateroffset":
                    {
                        this.ManifoldHeaterOffset = (double)Value;
                        break;
                    }
            }
        }
        #endregion

        #region Temperature Settings
        /// <summary>
        /// Reports empty when no virtual EEPROM is available or its stored tray target temperature
        /// is 0; if anything throws, the error is published and the method returns false.
        /// </summary>
        public override bool IsEEPROMEmpty()
        {
            try
            {
                // The special property must come back as a boxed bool; anything else throws and
                // ends in the not-empty result.
                if (!(bool)this.ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable"))
                    return true;

                /*
                 * Verifica se o Tray All está zerado. Se estiver, retorna o EEPROM como Empty
                 * */
                if ((this.ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.TemperatureData.TrayTargetTemperature == 0)
                    return true;
            }
            catch (Exception ex)
            {
                this.ControllerMonitoring.XFECommunication.PublishError("ControllerTemperatureXFe_8 (IsEEPROMEmpty) Exception {0} ", ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Copies six values from the virtual EEPROM into the configuration, writing them with
        /// invariant culture so that 37.5 is stored as "37.5", not "37,5". An exception stops the
        /// copy partway: earlier settings stay set, but SaveInstrumentConfigurationData is not
        /// reached.
        /// </summary>
        public override void ReadAllSettingsFromEEPROM()
        {
            try
            {
                // If a read fails, ReadSettingFromEEPROM returns a boxed int 0, and this double
                // cast then throws and ends the copy.
                double TrayTargetTemperature = (double)this.ReadSettingFromEEPROM("TrayTargetTemperature");
                _configurationService.Set(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.TrayTargetTemperature, TrayTargetTemperature.ToString(CultureInfo.InvariantCulture), "");

                double ManifoldTargetOffset = (double)this.ReadSettingFromEEPROM("ManifoldTargetOffset");
                // The offset goes into the instrument configuration data, not a setting, and is
                // not sent to the board here.
                InstrumentConfigurationData.TemperatureSettings.manifoldTargetOffset = ManifoldTargetOffset;

                bool HeaterON = (bool)this.ReadSettingFromEEPROM("HeaterON");
                _configurationService.Set(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.HeaterOn, HeaterON.ToString(CultureInfo.InvariantCulture), "");

                bool ManifoldHeaterON = (bool)this.ReadSettingFromEEPROM("ManifoldHeaterON");
                _configurationService.Set(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.ManifoldHeaterOn, ManifoldHeaterON.ToString(CultureInfo.InvariantCulture), "");

                double TrayTargetTemperatureDrift = (double)this.ReadSettingFromEEPROM("TrayTargetTemperatureDrift");
                // F1 keeps one decimal, e.g. 1.26 is stored as "1.3".
                var strTrayTargetTemperatureDrift = TrayTargetTemperatureDrift.ToString("F1", CultureInfo.InvariantCulture);
                _configurationService.Set(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.TrayTargetTemperatureDrift, strTrayTargetTemperatureDrift, "");

                bool TrayTargetTemperatureDriftON = (bool)this.ReadSettingFromEEPROM("TrayTargetTemperatureDriftON");
                _configurationService.Set(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.TrayTargetTemperatureDriftOn, TrayTargetTemperatureDriftON.ToString(CultureInfo.InvariantCulture), "");

                // Persists the instrument configuration data, which holds the offset written
                // above.
                _configurationService.SaveInstrumentConfigurationData();
            }
            catch (Exception ex)
            {
                this.ControllerMonitoring.XFECommunication.PublishError("ControllerTemperatureXFe_8 (ReadAllSettingsFromEEPROM) Exception {0} ", ex.Message);
            }
        }

        /// <summary>
        /// Writes the six settings in the same order ReadAllSettingsFromEEPROM reads them. Each
        /// SaveSettingToEEPROM call catches its own errors, so one failed setting does not stop the
        /// rest, and with _autosave true each call also saves the virtual EEPROM before the final
        /// save below.
        /// </summary>
        public override void SaveAllSettingsToEEPROM()
        {
            try
            {
                this.SaveSettingToEEPROM("TrayTargetTemperature", _configurationService.Get<double>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.TrayTargetTemperature));
                this.SaveSettingToEEPROM("ManifoldTargetOffset", InstrumentConfigurationData.TemperatureSettings.manifoldTargetOffset);
                this.SaveSettingToEEPROM("HeaterON", _configurationService.Get<bool>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.HeaterOn));
                this.SaveSettingToEEPROM("ManifoldHeaterON", _configurationService.Get<bool>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.ManifoldHeaterOn));
                this.SaveSettingToEEPROM("TrayTargetTemperatureDrift", _configurationService.Get<double>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.TrayTargetTemperatureDrift));
                this.SaveSettingToEEPROM("TrayTargetTemperatureDriftON", _configurationService.Get<bool>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.TrayTargetTemperatureDriftOn));
                _autosave = true;

                (this.ControllerMonitoring as ControllerMonitoringXFe_8).SaveVirtualEEPROMToXDrive();
            }
            catch (Exception ex)
            {
                this.ControllerMonitoring.XFECommunication.PublishError("ControllerTemperatureXFe_8 (SaveAllSettingsToEEPROM) Exception {0} ", ex.Message);
            }
        }

        /// <summary>
        /// Names match exactly and are case-sensitive; an unknown name or a caught exception gives
        /// a boxed int 0, which callers casting to double or bool cannot unbox.
        /// </summary>
        public override object ReadSettingFromEEPROM(string Name)
        {
            try
            {
                switch (Name)
                {
                    case "TrayTargetTemperature":
                        return (this.ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.TemperatureData.TrayTargetTemperature;
                    case "ManifoldTargetOffset":
                        return (this.ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.TemperatureData.ManifoldTargetOffset;
                    case "HeaterON":
                        return (this.ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.TemperatureData.HeaterON;
                    case "ManifoldHeaterON":
                        return (this.ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.TemperatureData.ManifoldHeaterON;
                    case "TrayTargetTemperatureDrift":
                        return (this.ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.TemperatureData.TrayTargetTemperatureDrift;
                    case "TrayTargetTemperatureDriftON":
                        return (this.ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.TemperatureData.TrayTargetTemperatureDriftON;
                }
            }
            catch (Exception ex)
            {
                this.ControllerMonitoring.XFECommunication.PublishError("ControllerTemperatureXFe_8 (ReadSettingFromEEPROM) Exception {0} ", ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// Value must be boxed as exactly double or bool to match the setting. An unknown name
        /// changes nothing, but the virtual EEPROM is still saved when _autosave is true.
        /// </summary>
        public override void SaveSettingToEEPROM(string Name, object Value)
        {
            try
            {
                switch (Name)
                {
                    case "TrayTargetTemperature":
                        (this.ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.TemperatureData.TrayTargetTemperature = (double)Value;
                        break;
                    case "ManifoldTargetOffset":
                        (this.ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.TemperatureData.ManifoldTargetOffset = (double)Value;
                        break;
                    case "HeaterON":
                        (this.ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.TemperatureData.HeaterON = (bool)Value;
                        break;
                    case "ManifoldHeaterON":
                        (this.ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.TemperatureData.ManifoldHeaterON = (bool)Value;
                        break;
                    case "TrayTargetTemperatureDrift":
                        (this.ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.TemperatureData.TrayTargetTemperatureDrift = (double)Value;
                        break;
                    case "TrayTargetTemperatureDriftON":
                        (this.ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.TemperatureData.TrayTargetTemperatureDriftON = (bool)Value;
                        break;
                }

                if (_autosave)
                {
                    (this.ControllerMonitoring as ControllerMonitoringXFe_8).SaveVirtualEEPROMToXDrive();
                }
            }
            catch (Exception ex)
            {
                this.ControllerMonitoring.XFECommunication.PublishError("ControllerTemperatureXFe_8 (SaveSettingToEEPROM) Exception {0} ", ex.Message);
            }
        }
        #endregion
    }
}
