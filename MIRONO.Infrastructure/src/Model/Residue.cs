/*
 * An XML-serializable holder of three space-separated number lists that are parsed into arrays on
 * demand. The rPwrI list can be read from either the rPwrI or the rPwrl element name, because both
 * setters write the same rPwrIstr field and both ignore null. Only the rPwrI form is written out,
 * since the legacy getter always returns null.
 */
namespace MIRONO.Infrastructure.Model
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Xml.Serialization;

    public class Residue
    {
        [XmlElement("arrI")]
        public string arrIstr { get; set; }
      
        [XmlElement("peeI")]
        public string peeIstr { get; set; }
     
        /// <summary>
        /// Kept out of XML so that it is serialized only through rPwrIstrCorrect.
        /// </summary>
        [XmlIgnore]
        public string rPwrIstr { get; set; }
     
      
        [XmlElement("rPwrI")]
        public string rPwrIstrCorrect
        {
            get { return rPwrIstr; }
            set
            {
                if (value == null)
                    return;
                rPwrIstr = value; 
            }
        }

        /// <summary>
        /// Accepts the older element name on input only.
        /// </summary>
        [XmlElement("rPwrl")]
        public string rPwrlstrLegacy
        {
            get { return null; }
            set
            {
                if (value == null)
                    return;
                rPwrIstr = value;
            }
        }

        public double[] arrI
        {
            get 
            {
                // Each read splits on single spaces and parses with the invariant culture, so "1.5
                // 2" gives [1.5, 2]. A null string, an empty string or doubled spaces all make
                // this throw.
                return (from n in arrIstr.Split(' ') select double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
            }
        }

        public double[] peeI
        {
            get
            {
                return (from n in peeIstr.Split(' ') select double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
            }
        }

        public int[] rPwrI
        {
            get
            {
                // Unlike arrI and peeI, a missing list returns null instead of throwing; "3 4"
                // gives [3, 4].
                if (rPwrIstr != null)
                    return (from n in rPwrIstr.Split(' ') select int.Parse(n, CultureInfo.InvariantCulture)).ToArray();
                else
                    return null;
            }
        }
    }
}
