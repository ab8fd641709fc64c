/*
 * Holds an atmospheric pressure as a double and a first-use flag, both plain properties that
 * default to zero and false.
 */
namespace MIRONO.Client.Domain.VirtualEEPROM
{
    public class VirtualEEPROMMeasurementData
    {

        private double _atmosphericPressure;
        private bool _firstUse;

        
        public double AtmosphericPressure
        {
            get { return _atmosphericPressure; }
            set { _atmosphericPressure = value; }
        }

        public bool FirstUse
        {
            get { return _firstUse; }
            set { _firstUse = value; }
        }

    }
}
