namespace XFECore
{
    public class CXFEInjectionInfo: IXFE_InjectionInfo
    {
        double  _InjectionTime;
        int     _Port;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="InjectionTime">time that the injection took place or will take place, 
        /// is seconds since start of the Experiment</param>
        public CXFEInjectionInfo(double InjectionTime = 0.0, int Port = -1)
        {
            _InjectionTime = InjectionTime;
            _Port = Port;
        }

        public double InjectionTime
        {
            get { return _InjectionTime; }
            set { _InjectionTime = value; }
        }

        public int Port
        {
            get { return _Port; }
            set { _Port = value; }
        }
    }
}
