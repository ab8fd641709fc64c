/*
 * Holds equilibration settings as plain get/set properties: a cycle count, mix time and wait time,
 * a second such trio prefixed Initial, and an on/off flag. Everything starts at zero or false, and
 * no value is checked.
 */
namespace MIRONO.Client.Domain.VirtualEEPROM
{
    public class VirtualEEPROMEquilibrationData
    {

        private int _equilibrateCycleCount;
        private int _equilibrateMixTime;
        private int _equilibrateWaitTime;
        /// <summary>
        /// The Initial trio is stored apart from the other trio; setting one never changes the
        /// other.
        /// </summary>
        private int _initialEquilibrateCycleCount;
        private int _initialEquilibrateMixTime;
        private int _initialEquilibrateWaitTime;
        /// <summary>
        /// This flag defaults to false and is independent of the counts and times, which keep their
        /// values whether it is on or off.
        /// </summary>
        private bool _equilibrateON;

        public int EquilibrateCycleCount
        {
            get { return _equilibrateCycleCount;}
            set {_equilibrateCycleCount= value;}
        }
        public int EquilibrateMixTime
        {
            get { return _equilibrateMixTime; }
            set { _equilibrateMixTime = value; }
        }
        public int EquilibrateWaitTime
        {
            get { return _equilibrateWaitTime; }
            set { _equilibrateWaitTime = value; }
        }
        public int InitialEquilibrateCycleCount
        {
            get { return _initialEquilibrateCycleCount; }
            set { _initialEquilibrateCycleCount = value; }
        }
        public int InitialEquilibrateMixTime
        {
            get { return _initialEquilibrateMixTime; }
            set { _initialEquilibrateMixTime = value; }
        }
        public int InitialEquilibrateWaitTime
        {
            get { return _initialEquilibrateWaitTime; }
            set { _initialEquilibrateWaitTime = value; }
        }
        public bool EquilibrateON
        {
            get { return _equilibrateON; }
            set { _equilibrateON = value; }
        }


    }
}
