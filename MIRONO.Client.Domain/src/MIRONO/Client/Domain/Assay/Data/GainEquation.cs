/*
 * Stores four double coefficients, C1 to C4, behind plain get and set properties, each 0 until
 * set. The class itself does no calculation with them.
 */
namespace MIRONO.Client.Domain.Assay.Data
{
    public class GainEquation
    {

        /// <summary>
        /// Any property can be read or written separately, with no checks on range or order.
        /// </summary>
        double _c1;
        double _c2;
        double _c3;
        double _c4;

        public double C1
        {
            get
            {
                return _c1;
            }
            set
            {
                _c1 = value;
            }
        }

        public double C2
        {
            get
            {
                return _c2;
            }
            set
            {
                _c2 = value;
            }
        }

        public double C3
        {
            get {
                return _c3;
            }
            set
            {
                _c3 = value;
            }
        }

        public double C4
        {
            get
            {
                return _c4;
            }
            set
            {
                _c4 = value;
            }
        }
    }
}
