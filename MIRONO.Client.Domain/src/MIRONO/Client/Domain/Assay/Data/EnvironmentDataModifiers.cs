using System;
using CommonServiceLocator;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Client.Domain.Assay.Data
{
    /// <summary>
    /// Environment values applied to data. The constructor sets defaults; the pressure default
    /// comes from configuration when a service locator is available.
    /// </summary>
    public class EnvironmentDataModifiers
    {

        #region Private Fields

        private double _atmosphericPressure;
        private bool _applyAtmPressureFix;
        private bool _displayAtmPressureFixOption;
        private double _temperature;
        private double _temperatureTolerance;
        private double _o2Percentage;

        #endregion

        public IConfigurationService ConfigurationService
        {
            get { return configurationService; }
        }

        #region Constructors

        /// <summary>
        /// If the service locator is missing or fails, the exception is swallowed and the constant
        /// fallback is used instead.
        /// </summary>
        public EnvironmentDataModifiers()
        {
            //We want to handle the situation in which the constructor is called without access to the service locator.
            configurationService = null;
            try
            {
                configurationService = ServiceLocator.Current.GetInstance<IConfigurationService>();
            }
            catch (Exception)
            {
                configurationService = null;
            }

            if (configurationService != null)
            {
                AtmosphericPressure =
                    ConfigurationService.Get<double>(ConfigurationSetting.ATMOSPHERIC_PRESSURE_DEFAULT);
            }
            else
            {
                // Fallback pressure of 760, the standard sea-level value in mmHg, used when
                // configuration cannot be reached.
                AtmosphericPressure = 760; //if we do not have access to the service damped back to default value.
            }
           

            //Default temperature on system is set to 37oC
            Temperature = 37;

            //Its default temperature tolerance
            TemperatureTolerance = 0.4;

            //Default percent of O2 in the atmoshphere
            O2Percentage = 1;

            //Atmospheric pressure fix option
            ApplyAtmPressureFix = false;

            //Default AP Fix options to true - This is to override any experiment file has been loaded with this property set to false.
            DisplayAtmPressureFixOption = true;
        }

        #endregion Constructors

        #region Public Properties and Methods

        public double AtmosphericPressure
        {
            get { return _atmosphericPressure; }
            set { _atmosphericPressure = value; }
        }

        public bool ApplyAtmPressureFix
        {
            get { return _applyAtmPressureFix; }
            set { _applyAtmPressureFix = value; }
        }

        public bool DisplayAtmPressureFixOption
        {
            get { return _displayAtmPressureFixOption; }
            set { _displayAtmPressureFixOption = value; }
        }
        private IConfigurationService configurationService;

        public double Temperature
        {
            get { return _temperature; }
            set { _temperature = value; }
        }

        public double TemperatureTolerance
        {
            get { return _temperatureTolerance; }
            set { _temperatureTolerance = value; }
        }

        public double O2Percentage
        {
            get { return _o2Percentage; }
            set { _o2Percentage = value; }
        }

        #endregion


    }
    /// <summary>
    /// Plate-level values with no logic; all three default to zero.
    /// </summary>
    public class pHPlateDataModifiers
    {
        public double KVolume { get; set; }
        public int StartTicks { get; set; }
        public int StopTicks { get; set; }

        public pHPlateDataModifiers()
        { }
    } 
}
