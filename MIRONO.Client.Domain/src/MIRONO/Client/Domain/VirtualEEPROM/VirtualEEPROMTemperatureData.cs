/*
 * Holds temperature settings: a tray target, a manifold offset and a tray drift as doubles, and
 * on/off flags for the heater, the manifold heater and the drift. Each number is stored apart from
 * its flag, so a drift value is kept even while TrayTargetTemperatureDriftON is false.
 */
namespace MIRONO.Client.Domain.VirtualEEPROM
{
    public class VirtualEEPROMTemperatureData
    {
        private double _trayTargetTemperature;
        /// <summary>
        /// Kept as a separate value; the class never adds it to TrayTargetTemperature.
        /// </summary>
        private double _manifoldTargetOffset;
        private bool _heaterON;
        private bool _manifoldHeaterON;
        private double _trayTargetTemperatureDrift;
        private bool _trayTargetTemperatureDriftON;

        public double TrayTargetTemperature
        {
            get { return _trayTargetTemperature; }
            set { _trayTargetTemperature = value; }
        }
        public double ManifoldTargetOffset
        {
            get { return _manifoldTargetOffset; }
            set { _manifoldTargetOffset = value; }
        }
        public double TrayTargetTemperatureDrift
        {
            get { return _trayTargetTemperatureDrift; }
            set { _trayTargetTemperatureDrift = value; }
        }
        public bool HeaterON
        {
            get { return _heaterON; }
            set { _heaterON = value; }
        }
        public bool ManifoldHeaterON
        {
            get { return _manifoldHeaterON; }
            set { _manifoldHeaterON = value; }
        }
        public bool TrayTargetTemperatureDriftON
        {
            get { return _trayTargetTemperatureDriftON;}
            set { _trayTargetTemperatureDriftON = value;}
        }
    }
}
