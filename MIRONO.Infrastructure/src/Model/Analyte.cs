/*
 * Wraps a CalculationType and derives display text and level or rate facts from it. Name
 * upper-cases the enum name except for pH, and Description maps each known type to a label with
 * its unit. IsLevel marks O2 and pH, and SelectedRate maps those two level types onto their
 * matching rate types. Every derived property reads TypeOfAnalyte on each call, so setting
 * TypeOfAnalyte changes them all at once, without raising any notification.
 */
namespace MIRONO.Infrastructure.Model
{
    using System;

    using MIRONO.Client.Domain;

    /// <summary>
    /// Analyte is a kind of data type. Applies to eOCR Excution and eOCR History.
    /// </summary>
    public class Analyte
    {
        public Analyte(CalculationType dataType)
        {
            TypeOfAnalyte = dataType;
        }

        public string Name
        {
            get
            {
                // pH is kept as written because upper-casing would turn it into PH; for example,
                // Ocr becomes OCR and O2 stays O2.
                return this.TypeOfAnalyte != CalculationType.pH ? this.TypeOfAnalyte.ToString().ToUpper() : this.TypeOfAnalyte.ToString();
            }
        }

        public string Description
        {
            get
            {
                switch (this.TypeOfAnalyte)
                {
                    case CalculationType.None:
                        return string.Empty;

                    case CalculationType.O2:
                        return "O2 (mmHg)";

                    case CalculationType.pH:
                        return "pH";

                    case CalculationType.Ocr:
                        return "OCR (pmol/min)";

                    case CalculationType.Ecar:
                        return "ECAR (mpH/min)";

                    case CalculationType.Ppr:
                        return "PPR (pmol/min)";

                    case CalculationType.Per:
                        return "PER (pmol/min)";

                    case CalculationType.OcrVEcar:
                        return "OCR (pmol/min) vs ECAR (mph/min)";

                    // Any CalculationType value not listed above throws, so each new enum member
                    // needs its own case here before its Description is read.
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        public bool IsLevel
        {
            get
            {
                return this.TypeOfAnalyte == CalculationType.pH || this.TypeOfAnalyte == CalculationType.O2;
            }
        }

        public CalculationType SelectedRate
        {
            get
            {
                // O2 maps to Ocr and pH maps to Ecar. Every other type maps to itself, None
                // included; for example, Ppr stays Ppr.
                switch (this.TypeOfAnalyte)
                {
                    case CalculationType.O2:
                        return CalculationType.Ocr;
                    case CalculationType.pH:
                        return CalculationType.Ecar;
                    default:
                        return this.TypeOfAnalyte;
                }
            }
        }

        public bool IsAvailable { get; set; }

        public CalculationType TypeOfAnalyte { get; set; }
    }
}
