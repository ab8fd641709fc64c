/*
 * Groups the motor, calibration, measurement, equilibration, injection and temperature settings
 * together with an instrument serial number. The constructor builds one empty instance of each
 * group, so a new object can be filled section by section without null checks.
 */
namespace MIRONO.Client.Domain.VirtualEEPROM
{
    public class VirtualEEPROMData
    {
        private VirtualEEPROMMotorData  _motorData;
        private VirtualEEPROMCalibrationData _calibData;
        private VirtualEEPROMMeasurementData _measData;
        private VirtualEEPROMEquilibrationData _equilibrateData;
        private VirtualEEPROMInjectionData _injectionData;
        private VirtualEEPROMTemperatureData _temperatureData;

        /// <summary>
        /// Initialised so the serial number is non-null before it is first set.
        /// </summary>
        private string _instumentSerialNumber = "";

        public VirtualEEPROMData()
        {
            _motorData = new VirtualEEPROMMotorData();
            _calibData = new VirtualEEPROMCalibrationData();
            _measData = new VirtualEEPROMMeasurementData();
            _equilibrateData = new VirtualEEPROMEquilibrationData();
            _injectionData = new VirtualEEPROMInjectionData();
            _temperatureData = new VirtualEEPROMTemperatureData();
        }

        public string InstrumentSerialNumber
        {
            get { return _instumentSerialNumber; }
            set { _instumentSerialNumber = value; }
        }

        public VirtualEEPROMMotorData MotorData
        {
            get{ return _motorData;}
            // Each setter replaces the whole group and accepts null, so after a set the non-null
            // state left by the constructor no longer holds.
            set{_motorData = value;}
        }

        public VirtualEEPROMCalibrationData CalibData
        {
            get { return _calibData; }
            set {_calibData = value; }
        }

        public VirtualEEPROMMeasurementData MeasurementData
        {
            get { return _measData; }
            set { _measData = value; }
        }
        public VirtualEEPROMEquilibrationData EquilibrationData
        {
            get { return _equilibrateData; }
             set { _equilibrateData = value; }
        }
        public VirtualEEPROMInjectionData InjectionData
        {
            get { return _injectionData; }
             set { _injectionData = value; }
        }
        public VirtualEEPROMTemperatureData TemperatureData
        {
            get { return _temperatureData; }
            set { _temperatureData = value; }
        }

    }
}
