// The simulated monitoring board of the XFe24P, standing in for its non-volatile LED powers and its PIC24.
using Controller.XFe_24Sim;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Instrument.Controller;

namespace ControllerXFe_24PSim
{
    /// <summary>
    /// Simulated monitoring of the XFe24P: that of the XFe24 simulator, with the LED powers kept
    /// in fields that stand for the board's EEPROM and the revision of its PIC24.
    /// </summary>
    public class ControllerMonitoringXFe_24PSim : ControllerMonitoringXFe_24Sim
    {
        private int _greenLEDPowerEEPROM;
        private int _redLEDPowerEEPROM;
        private int _amberLEDPowerEEPROM;

        public ControllerMonitoringXFe_24PSim(IControllerCommunication InstrComm, IEventAggregator eventAggregator)
            : base(InstrComm, eventAggregator, 90, 90, 90)
        {
        }

        /// <summary>
        /// Blue and green share one stored slot; any other color reads 0.
        /// </summary>
        public int ReadLEDPowerFromEEPROM(LEDColor color)
        {
            switch (color)
            {
                case LEDColor.Blue:
                case LEDColor.Green:
                    return _greenLEDPowerEEPROM;
                case LEDColor.Red:
                    return _redLEDPowerEEPROM;
                case LEDColor.Amber:
                    return _amberLEDPowerEEPROM;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Blue and green write the same slot; any other color is ignored.
        /// </summary>
        public void WriteLEDPowerToEEPROM(LEDColor color, int Value)
        {
            switch (color)
            {
                case LEDColor.Blue:
                case LEDColor.Green:
                    _greenLEDPowerEEPROM = Value;
                    break;
                case LEDColor.Red:
                    _redLEDPowerEEPROM = Value;
                    break;
                case LEDColor.Amber:
                    _amberLEDPowerEEPROM = Value;
                    break;
            }
        }

        public double Pic24Revision
        {
            get { return 1.0; }
        }

        public override object GetSpecialProperty(string PropertyName)
        {
            if (PropertyName.ToLower() == "pic24revision")
                return Pic24Revision;
            return base.GetSpecialProperty(PropertyName);
        }
    }
}
