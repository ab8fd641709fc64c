/*
 * Holds one compound at one concentration for titration data and keeps the numeric concentration,
 * its unit and two derived strings consistent for display. The full constructor converts a molar
 * value into M through FindConversionFactor. BuildConcentrationString then renders the number, and
 * DisplayName joins name, string and unit. Setting Concentration or ConcentrationUnit directly
 * does not refresh ConcentrationString or DisplayName; BuildDisplayName or the two Fix methods
 * must run for that. The four control flags share one rule: at most one is true at a time. Change
 * notifications go through the Prism NotificationObject base class.
 */
using Microsoft.Practices.Prism.ViewModel;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Media;

namespace MIRONO.Client.Domain.Assay.Titration
{
    /// <summary>
    /// Class to hold compound concentration information
    /// </summary>
    public class CompoundConcentration : NotificationObject, INotifyPropertyChanged
    {
        /// <summary>
        /// Basic constructor
        /// </summary>
        public CompoundConcentration()
        {
        }

        /// <summary>
        /// Constructor providing corrected information about concentration and unit.
        /// Expected to be user for the base cocncentration in a data set.
        ///    
        /// </summary>
        /// <param name="iD">Compound ID</param>
        /// <param name="name">Compound  name</param>
        /// <param name="color">Compound  color</param>
        /// <param name="concentration">Compound concentration</param>
        /// <param name="concentrationUnit">Compound concentration unit</param>
        public CompoundConcentration(int iD, String name, byte[] color, double concentration, String concentrationUnit)
        {
            this.ID = iD;
            this.CompoundName = name;
            // Factor that turns the given unit into M; for a unit outside pM, nM, µM, mM and M it
            // is 1, so such values are stored as given.
            double conversionFactor = FindConversionFactor(concentrationUnit, "M");
            // Needs at least three bytes, read as red, green and blue; any further bytes are
            // ignored.
            this.ConcentrationColor = Color.FromRgb(color[0], color[1], color[2]);
            // Multiplying as Decimal keeps products such as 250 × 0.000000001 exact before a
            // single rounding back to double; the double-to-Decimal cast throws OverflowException
            // for NaN, infinity or values beyond the Decimal range.
            Decimal conc = (Decimal)concentration * (Decimal)conversionFactor;
            this.Concentration = (double)conc;

            // Only molar units were converted above, so only they are renamed to M: 250 nM is
            // stored as 2.5e-7 with unit M, while any other unit keeps its text and value.
            if(CompoundConcentration.IsMolarUnit(concentrationUnit))
            {
                this.ConcentrationUnit = "M";
            }
            else
            {
                this.ConcentrationUnit = concentrationUnit;
            }
            this.ConcentrationString = BuildConcentrationString();
            // DisplayName is assigned here, so the lazy build in its getter does not run for
            // objects made by this constructor.
            this.DisplayName = name + " " + this.ConcentrationString + " " + this.ConcentrationUnit;
            // Each flag setter acts only when the value changes, so on a new object these leave
            // all four flags false and raise no notifications.
            this.IsRotenoneControl = false;
            this.IsNegativeControl = false;
            this.IsPositiveControl = false;
            this.IsVehicleControl = false;
        }

        /// <summary>
        /// Build the consentration string
        /// </summary>
        /// <returns>Concentration string</returns>
        private String BuildConcentrationString()
        {
            // Renders Concentration with '.' as the decimal separator whatever the culture. Values
            // whose four-decimal form begins with 0.000 get short scientific notation, and the
            // rest get fixed notation. FixConcentrationMismatch parses this result back with the
            // invariant culture.
            String localConcString = "";

            // Ensure that the concentration is normalized (Everything converted to M)
            // Construct the concentration string
            localConcString = String.Format("{0:0.0000}", this.Concentration);
            // The four-decimal probe above uses the current culture, so its separator is swapped
            // for '.' before the prefix test; "0,0005" becomes "0.0005".
            String localSeparator = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator.ToString();
            localConcString = localConcString.Replace(localSeparator, ".");
            // Matches values rendered as 0.0000 to 0.0009, zero included; negative values start
            // with '-' and always take the fixed branch.
            if (localConcString.Substring(0, 5) == "0.000")
            {
                // Invariant "e2" writes a signed exponent of at least three digits, so 0.0005
                // gives "5.00e-004".
                localConcString = this.Concentration.ToString("e2", CultureInfo.InvariantCulture);
                String[] split = localConcString.Split('e');
                String expPart = split[1];
                // Strips the sign and leading zeros but keeps at least one character: "-004"
                // becomes "4", and the "+000" of zero becomes "0".
                while((expPart.StartsWith("0") || expPart.StartsWith("-") || expPart.StartsWith("+")) && expPart.Length > 1)
                {
                    expPart = expPart.Substring(1);
                }
                // Only a concentration of zero reaches this branch with a zero exponent, and it is
                // shown as the bare mantissa "0.00".
                if(expPart == "0")
                {
                    localConcString = split[0];
                }
                else if(split[1].StartsWith("-"))
                {
                    // The sign is read from split[1] because expPart has lost it, so 0.0005 ends
                    // as "5.00e-4".
                    localConcString = split[0] + "e-" + expPart;
                }
                else if (split[1].StartsWith("+"))
                {
                    localConcString = split[0] + "e+" + expPart;
                }
                else
                {
                    localConcString = split[0] + "e" + expPart;
                }
            }
            else
            {
                // Below 0.1, three to five decimals are kept: 0.0123456 gives "0.01235" and 0.001
                // gives "0.001". From 0.1 up exactly three are shown, so 2.5 gives "2.500".
                localConcString = this.Concentration.ToString(this.Concentration < 0.1 ? "0.000##" : "F3", CultureInfo.InvariantCulture);
            }

            return localConcString;
        }

        /// <summary>
        /// Build the consentration string
        /// </summary>
        /// <returns>Concentration string</returns>
        private String BuildLocalConcentrationString()
        {
            // Uses the same decision rules as BuildConcentrationString, but the scientific and
            // fixed results are formatted in the current culture. The returned text therefore
            // carries that culture's decimal separator, and only the prefix test works on the '.'
            // form.
            String localConcString = "";

            // Ensure that the concentration is normalized (Everything converted to M)
            // Construct the concentration string
            localConcString = String.Format("{0:0.0000}", this.Concentration);
            String localSeparator = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator.ToString();
            localConcString = localConcString.Replace(localSeparator, ".");
            if (localConcString.Substring(0, 5) == "0.000")
            {
                // Current-culture "e2" still writes a lowercase 'e', so the split below finds the
                // exponent, while the mantissa keeps the local separator.
                localConcString = this.Concentration.ToString("e2");
                String[] split = localConcString.Split('e');
                String expPart = split[1];
                while ((expPart.StartsWith("0") || expPart.StartsWith("-") || expPart.StartsWith("+")) && expPart.Length > 1)
                {
                    expPart = expPart.Substring(1);
                }
                if (expPart == "0")
                {
                    localConcString = split[0];
                }
                else if (split[1].StartsWith("-"))
                {
                    localConcString = split[0] + "e-" + expPart;
                }
                else if (split[1].StartsWith("+"))
                {
                    localConcString = split[0] + "e+" + expPart;
                }
                else
                {
                    localConcString = split[0] + "e" + expPart;
                }
            }
            else
            {
                localConcString = this.Concentration.ToString(this.Concentration < 0.1 ? "0.000##" : "F3");
            }

            return localConcString;
        }

        /// <summary>
        /// Build the display name from compound name, concentration, and concentration unit.
        /// </summary>
        public void BuildDisplayName()
        {
            // Rebuilds both strings from the stored Concentration and ConcentrationUnit without
            // converting the value; after a direct change to either property the strings stay
            // stale until this runs.
            double conversionFactor = FindConversionFactor(this.ConcentrationUnit, "M");
            this.ConcentrationString = BuildConcentrationString();
            this.DisplayName = this.CompoundName + " " + this.ConcentrationString + " " + this.ConcentrationUnit;
        }

        public string GetBigEDisplayName()
        {
            // Gives the same text as the built display name but with an uppercase exponent marker,
            // such as "Cmp 5.00E-4 M". ConcentrationString stays null on an object from the basic
            // constructor until something builds it, for example a first read of DisplayName.
            return this.CompoundName + " " + this.ConcentrationString.Replace('e', 'E') + " " + this.ConcentrationUnit;
        }

        /// <summary>
        /// Converts the data to normal units based on current percieved units (not what the object states)
        /// Example case: The object says it is in nM mode but the concentrationstring is written in uM 
        /// This will correct the object offpoints so that tis data is in line with the correct concentration
        /// </summary>
        /// <returns>a display name with the incorrect dat for logging purposes</returns>
        public string FixConcentrationInfo()
        {
            //NEVER GO TO M TAKE OUT THE MicroM gives issues
            if (this.ConcentrationUnit == "M")
            {
                return DisplayName;
            }
            // failedName records the value before conversion with three decimals and '.' as
            // separator, for example "Cmp 250.000 nM", and it is what the method returns.
            string failedName = CompoundName + " " + string.Format("{0:0.000}", this.Concentration) + " " + this.ConcentrationUnit;
            String localSeparator = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator.ToString();
            failedName = failedName.Replace(localSeparator, ".");
            // Performs the same conversion as the constructor, so 250 nM becomes 2.5e-7 M; a
            // non-molar unit gets factor 1, which keeps its value and only rebuilds the strings.
            double conversionFactor = FindConversionFactor(this.ConcentrationUnit, "M");
            Decimal conc = (Decimal)this.Concentration * (Decimal)conversionFactor;
            this.Concentration = (double)conc;
            if (IsMolarUnit(this.ConcentrationUnit))
                this.ConcentrationUnit = "M";
            this.ConcentrationString = BuildConcentrationString();
            this.DisplayName = CompoundName + " " + this.ConcentrationString + " " + this.ConcentrationUnit;
            return failedName;
        }

        /// <summary>
        /// Converts the data to match the current display string
        /// </summary>
        /// <returns>a display name with the incorrect dat for logging purposes</returns>
        public string FixConcentrationMismatch()
        {
            if (this.ConcentrationUnit != "M")
            {
                return DisplayName;
            }
            // Parses the displayed text back with the invariant culture, matching how
            // BuildConcentrationString writes it; a Concentration of 0.00051234 displays as
            // "5.12e-4" and parses to 0.000512.
            double parsedString = Convert.ToDouble(this.ConcentrationString, CultureInfo.InvariantCulture);
            // Exact equality means the stored value already equals its rounded display, so nothing
            // changes and the plain DisplayName comes back.
            if (parsedString == this.Concentration)
            {
                return DisplayName;
            }
            // Snaps Concentration to the displayed precision, then rebuilds both strings from the
            // snapped value.
            this.Concentration = parsedString;
            this.ConcentrationString = BuildConcentrationString();
            this.DisplayName = CompoundName + " " + this.ConcentrationString + " " + this.ConcentrationUnit;
            // Unlike the early returns, this return gives the new text with an uppercase exponent
            // marker, as GetBigEDisplayName does.
            return (CompoundName + " " + this.ConcentrationString.Replace('e', 'E') + " " + this.ConcentrationUnit);
        }

        /// <summary>
        /// Compound ID property
        /// </summary>
        public int ID
        {
            get;
            set;
        }

        /// <summary>
        /// Compound Name property
        /// </summary>
        public String CompoundName
        {
            get;
            set;
        }

        private String _displayName;
        /// <summary>
        /// Display Name Property
        /// </summary>
        public String DisplayName
        {
            get
            {
                // Builds lazily when nothing has been set, as for objects from the basic
                // constructor; the built text always contains two spaces, so it is not empty
                // afterwards unless set empty again. Building here also raises change
                // notifications for ConcentrationString and DisplayName from inside the getter.
                if(string.IsNullOrEmpty(_displayName))
                {
                    BuildDisplayName();
                }

                return _displayName;
            }
            set
            {
                _displayName = value;
                base.RaisePropertyChanged(() => DisplayName);
            }
        }

        public static bool IsMolarUnit(String concUnit)
        {
            // Exact, case-sensitive match on five strings; text such as "uM" or "nm" counts as
            // non-molar, so the constructor and FixConcentrationInfo neither convert it nor rename
            // it to M.
            if((concUnit == "pM") || (concUnit == "nM") || (concUnit == "µM") || (concUnit == "mM") || (concUnit == "M"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Helper method used to fin dthe conversion factor between 2 given molar units
        /// </summary>
        /// <param name="concUnit">The unit we have the concentration in</param>
        /// <param name="normalUnit">The unit to we want to convert to</param>
        /// <returns>the conversion factor</returns>
        private double FindConversionFactor(String concUnit, String normalUnit)
        {
            // Returns the multiplier that turns a value in concUnit into normalUnit: concUnit nM
            // with normalUnit M gives 0.000000001, so 250 nM becomes 2.5e-7 M. Equal units give 1,
            // and so does any pair the switches do not list, including unknown or null text. The
            // shown callers always pass M as the target.
            double conversionFactor = 1;
            if (concUnit == normalUnit)
            {
                return conversionFactor;
            }
            switch(normalUnit)
            {
                // The outer case is the target unit and the inner case the source; each inner
                // value says how many target units one source unit holds, so one nM is 1000 pM.
                case "pM":
                    switch(concUnit)
                    {
                        case "nM":
                            //1000 * 1
                            conversionFactor = 1000;
                            break;
                        case "µM":
                            //1000 * 1000
                            conversionFactor = 1000000;
                            break;
                        case "mM":
                            //1000 * 1000 * 1000
                            conversionFactor = 1000000000;
                            break;
                    }
                    break;
                case "nM":
                    switch (concUnit)
                    {
                        case "pM":
                            //1 * .001
                            conversionFactor = .001;
                            break;
                        case "µM":
                            // 1000 * 1
                            conversionFactor = 1000;
                            break;
                        case "mM":
                            // 1000 * 1000 * 1
                            conversionFactor = 1000000;
                            break;
                    }
                    break;
                case "µM":
                    switch (concUnit)
                    {
                        case "pM":
                            //1 * 1 * .000001
                            conversionFactor = .000001;
                            break;
                        case "nM":
                            //1 * 1 * .001
                            conversionFactor = .001;
                            break;
                        case "mM":
                            //1000 * 1
                            conversionFactor = 1000;
                            break;
                    }
                    break;
                case "mM":
                    switch (concUnit)
                    {
                        case "pM":
                            // 1 * 1 * 1 * .000000001
                            conversionFactor = .000000001;
                            break;
                        case "nM":
                            //1 * 1 * 1 * .000001
                            conversionFactor = .000001;
                            break;
                        case "µM":
                            // 1 * 1 * 1 * .001
                            conversionFactor = .001;
                            break;
                    }
                    break;
                case "M":
                    switch(concUnit)
                    {
                        case "pM":
                            // 1 / 1000 / 1000 / 1000 / 1000
                            conversionFactor = 0.000000000001;
                            break;
                        case "nM":
                            // 1 / 1000 / 1000 / 1000
                            conversionFactor = 0.000000001;
                            break;
                        case "µM":
                            // 1 / 1000 / 1000
                            conversionFactor = 0.000001;
                            break;
                        case "mM":
                            // 1 / 1000
                            conversionFactor = 0.001;
                            break;
                    }
                    break;
            }
            return conversionFactor;
        }


        private Color _concentrationColor;

        /// <summary>
        /// Concentration Color property
        /// </summary>
        public Color ConcentrationColor
        {
            get { return _concentrationColor; }
            set 
            { 
                _concentrationColor = value;
                base.RaisePropertyChanged(() => ConcentrationColor);
            }
        }

        private double _concentration;
        public double Concentration
        {
            get
            {
                return _concentration;
            }
            set
            {
               _concentration = value;
               base.RaisePropertyChanged(() => Concentration);
            }
        }

        private String _concentrationString;
        public String ConcentrationString
        {
            get
            {
                return _concentrationString;
            }
            set
            {
                _concentrationString = value;
                base.RaisePropertyChanged(() => ConcentrationString);
            }
        }
        public String LocalConcentrationString
        {
            get
            {
                // Recomputed in the current culture on every read, and never announced by a change
                // notification of its own.
                return this.BuildLocalConcentrationString();
            }
        }

        public String ConcentrationUnit
        {
            // A plain auto-property without notification; for molar input the constructor and
            // FixConcentrationInfo leave it as M.
            get;
            set;
        }

        private bool _isPositive;

        public bool IsPositiveControl
        {
            get
            {
                return _isPositive;
            }
            set
            {
                if (_isPositive != value)
                {
                    // Clears the other three flags while _isPositive still holds its old value, so
                    // any nested setter that sets IsPositiveControl to false is stopped by the
                    // guard. Assigning the field before this block would let such a nested call
                    // reset the new value.
                    this.IsVehicleControl = false;
                    this.IsRotenoneControl = false;
                    this.IsNegativeControl = false;
                    _isPositive = value;
                    base.RaisePropertyChanged(() => IsPositiveControl);
                }
            }
        }

        private bool _isNegative;

        public bool IsNegativeControl
        {
            get 
            {
                return _isNegative;
            }
            set
            {
                if (_isNegative != value)
                {
                    // Uses the same clear-then-assign order as IsPositiveControl, keeping at most
                    // one of the four flags true.
                    this.IsVehicleControl = false;
                    this.IsPositiveControl = false;
                    this.IsRotenoneControl = false;
                    _isNegative = value;
                    base.RaisePropertyChanged(() => IsNegativeControl);
                }
            }
        }

        private bool _isVehicle;

        public bool IsVehicleControl
        {
            get
            {
                return _isVehicle;
            }
            set
            {
                if (_isVehicle != value)
                {
                    // Clears the other flags before the field changes, for the same reason as in
                    // IsPositiveControl.
                    this.IsRotenoneControl = false;
                    this.IsPositiveControl = false;
                    this.IsNegativeControl = false;
                    _isVehicle = value;
                    base.RaisePropertyChanged(() => IsVehicleControl);
                }
            }
        }

        private bool _isRotenone;

        public bool IsRotenoneControl
        {
            get
            {
                return _isRotenone;
            }
            set
            {
                if (_isRotenone != value)
                {
                    // Follows the same order as the other flag setters, so setting this flag true
                    // leaves the other three false.
                    this.IsVehicleControl = false;
                    this.IsPositiveControl = false;
                    this.IsNegativeControl = false;
                    _isRotenone = value;
                    base.RaisePropertyChanged(() => IsRotenoneControl);
                }
            }
        }
    }
}
