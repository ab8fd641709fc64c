/*
 * Stores the four coefficients C1 to C4 of an analyte's gain equation. Built from a name, it picks
 * a preset set by exact, case-sensitive match on "O2", "pH" or "CO2". Any other name, including
 * null, matches no case and leaves all four coefficients at 0.0.
 */
namespace XFECore
{
    public class CXFEMasterCurve : IXFE_MasterCurve
    {
        double _C1;
        double _C2;
        double _C3;
        double _C4;

        public CXFEMasterCurve(string AnalyteName)
        {
            switch (AnalyteName)
            {
                case "O2":
                    _C1 = 0.0;
                    _C2 = 0.0;
                    _C3 = 0.0025;
                    _C4 = -10.0;
                    break;
                case "pH":
                    _C1 = 0.0;
                    _C2 = 0.0;
                    _C3 = 0.000638;
                    _C4 = 1.79;
                    break;
                case "CO2":
                    _C1 = 0.0;
                    _C2 = 0.0;
                    _C3 = -0.0013;
                    _C4 = 40.24;
                    break;
            }
        }

        /// <summary>
        /// Copies the four coefficients from any curve; a null argument throws
        /// NullReferenceException.
        /// </summary>
        public CXFEMasterCurve(IXFE_MasterCurve MasterCurve)
        {
            _C1 = MasterCurve.C1;
            _C2 = MasterCurve.C2;
            _C3 = MasterCurve.C3;
            _C4 = MasterCurve.C4;
        }

        public double C1
        {
            get { return _C1; } 
            set { _C1 = value; }
        }

        public double C2
        {
            get { return _C2; }
            set { _C2 = value; }
        }

        public double C3
        {
            get { return _C3; }
            set { _C3 = value; }
        }

        public double C4
        {
            get { return _C4; }
            set { _C4 = value; }
        }
    }
}
