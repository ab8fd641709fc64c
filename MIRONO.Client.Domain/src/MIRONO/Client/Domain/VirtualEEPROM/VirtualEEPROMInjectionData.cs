/*
 * Holds three injection settings behind plain properties: two whole-number values and a pressure
 * kept as a double, all starting at zero and none checked.
 */
namespace MIRONO.Client.Domain.VirtualEEPROM
{
    public class VirtualEEPROMInjectionData
    {
        private int _injectionDuration;
        private int _injectionTimeout;
        private double _injectionPressure;


        public int InjectionDuration
        {
            get { return _injectionDuration; }
            set { _injectionDuration = value; }
        }
        public int InjectionTimeout
        {
            get { return _injectionTimeout; }
            set { _injectionTimeout = value; }
        }
        public double InjectionPressure
        {
            get { return _injectionPressure; }
            set { _injectionPressure = value; }
        }

    }
}
