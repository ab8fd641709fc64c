/*
 * Decodes fixed-position cartridge, plate and kit barcode strings into fields, validity flags and
 * expiration dates, and looks up a buffer factor per lot from a CSV file. Each cartridge and plate
 * getter validates first and returns an empty string or 0.0 on failure, then slices fixed offsets.
 * Cartridge validation parses all four sensor blocks with GetSensorInfo and treats any exception
 * as invalid. GetExpirationDate reads a day of year and a two-digit year from the lot, and
 * IsExpired compares that date with the current time. The lot table is a static dictionary that
 * the first lookup fills when it finds it empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Infrastructure {
    /// <summary>
    /// Decoded fields of one sensor block in a cartridge barcode, filled by GetSensorInfo; a field
    /// left at zero or empty means it was absent or could not be parsed.
    /// </summary>
    public struct BarcodeSensorInfo {
        public String SensorType;
        public double SensorTarget;
        public double SensorVariable0;
        public double SensorVariable1;
        public double SensorVariable2;
        public double SensorVariable3;
        public double SensorOther;
    };
    /// <summary>
    /// All members are static; the only shared state is BufferFactorLookup.
    /// </summary>
    public class BarcodeDecoder {
        /// <summary>
        /// Keyed by lot text exactly as it appears in the CSV's first column; it stays empty until
        /// CreateLookupTable runs and is never cleared.
        /// </summary>
        private static Dictionary<string, double> BufferFactorLookup = new Dictionary<string, double>();

        /// <summary>
        /// Character 0 of a valid cartridge barcode; empty or invalid input gives an empty string.
        /// </summary>
        public static string GetCartridgeType(string CartridgeBarcode) {
            if (String.IsNullOrEmpty(CartridgeBarcode))
                return ("");
            if (!IsValidCartridgeBarcode(CartridgeBarcode))
                return ("");
            return (CartridgeBarcode.Substring(0, 1));
        }

        /// <summary>
        /// Characters 1 to 5 of a valid cartridge barcode.
        /// </summary>
        public static string GetCartridgeSerial(string CartridgeBarcode) {
            if (String.IsNullOrEmpty(CartridgeBarcode))
                return ("");
            if (!IsValidCartridgeBarcode(CartridgeBarcode))
                return ("");
            return (CartridgeBarcode.Substring(1, 5));
        }

        /// <summary>
        /// Characters 6 to 10, which GetExpirationDate reads as a three-digit day of year followed
        /// by a two-digit year.
        /// </summary>
        public static string GetCartridgeLot(string CartridgeBarcode) {
            if (String.IsNullOrEmpty(CartridgeBarcode))
                return ("");
            if (!IsValidCartridgeBarcode(CartridgeBarcode))
                return ("");

            return (CartridgeBarcode.Substring(6, 5));
        }

        /// <summary>
        /// Returns one year after the date coded in the lot (day of year, then year after 2000); an
        /// empty barcode returns the current time.
        /// </summary>
        public static DateTime GetExpirationDate(string Barcode, bool IsCartridge = true) {
            var serial = string.Empty;
            if (String.IsNullOrEmpty(Barcode))
                return DateTime.Now;
            string lot;

            if (IsCartridge) {
                lot = BarcodeDecoder.GetCartridgeLot(Barcode);
            } else {

                lot = BarcodeDecoder.GetPlateLot(Barcode);
                serial = BarcodeDecoder.GetPlateSerial(Barcode);
            }


            DateTime result;
            // A lot containing "E" carries no coded date and expires one year from now.
            if (lot.Contains("E")) {
                result = DateTime.Now;
                result = result.AddDays(365);
                return result;
            }


            var lotString = lot.Substring(0, 3);
            var lotYearString = lot.Substring(3, 2);
            // Int32.Parse is outside the try, so non-numeric lot text throws to the caller.
            var lotDay = Int32.Parse(lotString);
            var lotYear = Int32.Parse(lotYearString);
            // A day outside 1..366 falls back to one year from now.
            if (lotDay < 1 || lotDay > 366) {
                result = DateTime.Now;
                result = result.AddDays(365);
                return result;
            }
            bool isLeapYear = false;
            // The test uses the two-digit year plus one, e.g. lot year 23 checks year 24, whose
            // February has 29 days; together with a day past 59 this switches the added span to
            // 366 days.
            if ((DateTime.DaysInMonth(lotYear + 1, 2) == 29) && lotDay > 59) //check if year is leapyear and we are passed 2/29
            {
                isLeapYear = true;
            }

            lotYear += 2000;
            var lotMonth = 0;
            // Subtracts each month's length until the remainder fits. For day 45 of 2023,
            // January's 31 leaves 14 and February's 28 fits, giving 14 February 2023; the
            // increment before break turns the zero-based index into a month number.
            for (; lotMonth < 12; lotMonth++) {
                var DaysInMonth = DateTime.DaysInMonth(lotYear, lotMonth + 1);
                if (DaysInMonth >= lotDay) {
                    lotMonth++;
                    break;
                } else
                    lotDay -= DaysInMonth;
            }
            // A date the constructor rejects falls back to the current time before the year is
            // added.
            try {
                result = new DateTime(lotYear, lotMonth, lotDay);
            } catch {
                result = DateTime.Now;
            }
            if (isLeapYear) //leap year adds another day to the 365
            {
                result = result.AddDays(366);
            } else
                result = result.AddDays(365);


            // 1 yr after the the lot.
            return result;
        }

        /// <summary>
        /// Returns true for empty input, for input invalid as the chosen kind, or once the current
        /// time reaches the expiration date; validation runs first so GetExpirationDate only sees
        /// well-formed barcodes.
        /// </summary>
        public static bool IsExpired(string CartridgeBarcode, bool IsCartridge = true) {
            if (String.IsNullOrEmpty(CartridgeBarcode))
                return true;
            if (!IsCartridge && BarcodeDecoder.IsValidPlateBarcode(CartridgeBarcode) == false)
                return true;
            if (IsCartridge && BarcodeDecoder.IsValidCartridgeBarcode(CartridgeBarcode) == false)
                return true;
            DateTime expiryDate = BarcodeDecoder.GetExpirationDate(CartridgeBarcode, IsCartridge);
            if (DateTime.Compare(DateTime.Now, expiryDate) >= 0)
                return true;
            return false;
        }

        public static string GetPlateType(string PlateBarcode) {
            if (String.IsNullOrEmpty(PlateBarcode))
                return ("");
            if (!IsValidPlateBarcode(PlateBarcode))
                return ("");
            return (PlateBarcode.Substring(0, 1));
        }

        public static string GetPlateSerial(string PlateBarcode) {
            if (String.IsNullOrEmpty(PlateBarcode))
                return ("");
            if (!IsValidPlateBarcode(PlateBarcode))
                return ("");

            return (PlateBarcode.Substring(1, 5));
        }

        public static string GetPlateLot(string PlateBarcode = null) {
            if (String.IsNullOrEmpty(PlateBarcode))
                return ("");
            if (!IsValidPlateBarcode(PlateBarcode))
                return ("");

            return (PlateBarcode.Substring(6, 5));
        }

        /// <summary>
        /// Characters 11 to 13 read as hundredths, e.g. "250" gives 2.5; only 18-character plates
        /// carry this, so 12-character plates return 0.0.
        /// </summary>
        public static double GetPlateKVolume(string PlateBarcode = null) {
            if (String.IsNullOrEmpty(PlateBarcode))
                return (0.0);
            if (!IsValidPlateBarcode(PlateBarcode))
                return (0.0);

            double result = 0.0;
            if (PlateBarcode.Length < 14)
                return result;

            if (PlateBarcode.Length < 18)
                return result;

            result = System.Convert.ToDouble(PlateBarcode.Substring(11, 3));
            result = result / 100.0;

            return result;
        }

        public static double GetPlateChamberVolume(string PlateBarcode = null) {
            if (String.IsNullOrEmpty(PlateBarcode))
                return (0.0);
            if (!IsValidPlateBarcode(PlateBarcode))
                return (0.0);
            double result = 0.0;
            if (PlateBarcode.Length < 18)
                return result;

            // Characters 14 to 16 with the same hundredths scaling, e.g. "075" gives 0.75.
            result = System.Convert.ToDouble(PlateBarcode.Substring(14, 3));
            result = result / 100.0;

            return result;
        }

        public static string GetPlateOrientation(string PlateBarcode) {
            if (String.IsNullOrEmpty(PlateBarcode))
                return ("");
            if (!IsValidPlateBarcode(PlateBarcode))
                return ("");

            // An 18-character plate always reports "V"; a 12-character plate reports its last
            // letter, which validation limits to K or V.
            if (PlateBarcode.Length == 18)
                return "V";

            return (PlateBarcode.Substring(PlateBarcode.Length - 1, 1));
        }

        public static string GetPlateMoldID(string PlateBarcode) {
            if (String.IsNullOrEmpty(PlateBarcode))
                return ("");
            if (!IsValidPlateBarcode(PlateBarcode))
                return ("");
            // Only 18-character plates have a mold ID, which is their last letter; a final "V"
            // means none and gives an empty string.
            if (PlateBarcode.Length != 18)
                return "";

            string result = PlateBarcode.Substring(PlateBarcode.Length - 1, 1);
            if (result == "V")
                return string.Empty;
            return result;
        }

        /// <summary>
        /// Empty input counts as V while invalid input is Unknown; any orientation letter other
        /// than "V" maps to K.
        /// </summary>
        public static PlateOrientation GetCurrentOrientation(string PlateBarcode) {
            if (String.IsNullOrEmpty(PlateBarcode))
                return PlateOrientation.V;
            if (!IsValidPlateBarcode(PlateBarcode))
                return PlateOrientation.Unknown;

            switch (BarcodeDecoder.GetPlateOrientation(PlateBarcode)) {
                case "V":
                    return PlateOrientation.V;
                case "K":
                    return PlateOrientation.K;
                default:
                    return PlateOrientation.K;
            }
        }

        /// <summary>
        /// Sensor blocks start at index 11, after type, serial and lot. Each block is either a lone
        /// '&amp;' (absent sensor) or a type character, four 6-character values each possibly
        /// replaced by '*', then a 3-digit target or '%'. Blocks before SensorPosition are stepped
        /// over without decoding, and running past the end of the string throws, which
        /// IsValidCartridgeBarcode relies on.
        /// </summary>
        public static BarcodeSensorInfo GetSensorInfo(string CartridgeBarcode, int SensorPosition) {
            BarcodeSensorInfo sensor;
            sensor.SensorType = "";
            sensor.SensorTarget = 0.0;
            sensor.SensorVariable0 = 0.0;
            sensor.SensorVariable1 = 0.0;
            sensor.SensorVariable2 = 0.0;
            sensor.SensorVariable3 = 0.0;
            sensor.SensorOther = 0.0;

            // Positions outside 0..3 and empty input return the all-default struct.
            if (SensorPosition < 0 || SensorPosition > 3)
                return sensor;

            if (String.IsNullOrEmpty(CartridgeBarcode))
                return sensor;

            int index = 11;

            String barcode = (string)CartridgeBarcode.Clone();
            double[] value = new double[4];
            for (int i = 0; i <= SensorPosition; ++i) {
                // An '&' uses one character and leaves this sensor's fields at their defaults.
                if (barcode[index] == '&') {
                    index++;
                    continue;
                }
                if (i == SensorPosition)
                    sensor.SensorType = barcode.Substring(index, 1);
                index++;

                for (int j = 0; j < 4; ++j) {
                    if (barcode[index] == '*') {
                        index++;
                        continue;
                    }
                    if (i == SensorPosition) {
                        // Four digits of mantissa and two digits of power of ten, e.g. "012305"
                        // gives 123 × 10^5 = 12,300,000; unparseable digits give 0.0 rather than
                        // an exception.
                        String valueString = barcode.Substring(index, 6);
                        try {
                            int digits0_3 = System.Convert.ToInt32(valueString.Substring(0, 4));
                            int digits4_5 = System.Convert.ToInt32(valueString.Substring(4, 2));
                            value[j] = digits0_3 * Math.Pow(10, digits4_5);
                        } catch {
                            value[j] = 0.0;
                        }

                    }
                    index += 6;
                }
                // A '%' in place of the target also skips the copy of values below, so that sensor
                // returns only its type.
                if (barcode[index] == '%') {
                    index++;
                    continue;
                }
                if (i == SensorPosition) {
                    String targetString = barcode.Substring(index, 3);
                    try {
                        int integer = System.Convert.ToInt32(targetString);
                        // Three digits counted in hundreds, e.g. "045" gives 4500; a bad target
                        // leaves 0.0.
                        sensor.SensorTarget = integer * 100.0;
                    } catch {  }
                }

                index += 3;

                if (i == SensorPosition) {
                    sensor.SensorVariable1 = value[1];
                    sensor.SensorVariable2 = value[2];
                    sensor.SensorVariable3 = value[3];
                    // For sensor position 2 the first value goes to SensorOther instead of
                    // SensorVariable0.
                    if (SensorPosition == 2) {
                        sensor.SensorOther = value[0];
                    } else
                        sensor.SensorVariable0 = value[0];
                }
            }
            return sensor;
        }

        /// <summary>
        /// Accepts 12 or 18 characters: a letter A–Z, digits, then a final letter that must be K or
        /// V in the 12-character form, e.g. "A1234567890K".
        /// </summary>
        public static bool IsValidPlateBarcode(string PlateBarcode) {
            if (String.IsNullOrEmpty(PlateBarcode))
                return false;
            if (PlateBarcode.Length != 12 && PlateBarcode.Length != 18)
                return false;
            if (PlateBarcode[0] < 'A' || PlateBarcode[0] > 'Z')
                return false;
            if (PlateBarcode[PlateBarcode.Length - 1] < 'A' || PlateBarcode[PlateBarcode.Length - 1] > 'Z')
                return false;
            char[] chars = PlateBarcode.ToCharArray();
            for (int i = 1; i < chars.Length - 1; ++i) {
                if (chars[i] < '0' || chars[i] > '9')
                    return false;
            }
            if (PlateBarcode.Length == 12 && chars[chars.Length - 1] != 'K' && chars[chars.Length - 1] != 'V')
                return false;
            return true;
        }

        /// <summary>
        /// Requires at least 12 characters, then a full parse of all four sensor blocks; any
        /// exception, such as one from reading past the end, makes the barcode invalid.
        /// </summary>
        public static bool IsValidCartridgeBarcode(string CartridgeBarcode) {
            if (String.IsNullOrEmpty(CartridgeBarcode))
                return false;
            if (CartridgeBarcode.Length < 12)
                return false;

            try {
                for (int i = 0; i < 4; ++i)
                    GetSensorInfo(CartridgeBarcode, i);
            } catch { return false; }
            return true;
        }

        /// <summary>
        /// Expects six digits, "-100", a space and eight digits, with an optional trailing letter
        /// (19 or 20 characters), e.g. "123456-100 12345678a". Lowercasing makes the letter check
        /// case-insensitive, and a null argument throws here.
        /// </summary>
        public static bool IsValidKitBarcode(string KitBarcode) {

            KitBarcode = KitBarcode.ToLower();
            if (KitBarcode.Length != 19 && KitBarcode.Length != 20)
                return false;
            if (KitBarcode.Substring(6, 4) != "-100")
                return false;
            if (KitBarcode.Substring(10, 1) != " ")
                return false;
            for (int i = 11; i < 19; i++) {
                if (KitBarcode[i] < '0' || KitBarcode[i] > '9')
                    return false;
            }
            for (int i = 0; i < 6; i++) {
                if (KitBarcode[i] < '0' || KitBarcode[i] > '9')
                    return false;
            }
            if (KitBarcode.Length == 20) {
                if (KitBarcode[19] < 'a' || KitBarcode[19] > 'z')
                    return false;
            }
            return true;
        }

        public static string KitPartNumberFromKitBarcode(string KitBarcode) {
            if (!BarcodeDecoder.IsValidKitBarcode(KitBarcode))
                return ("");

            // Six digits plus "-100", taken from the argument as given, so its case is unchanged.
            return (KitBarcode.Substring(0, 10));
        }

        public static string KitLotNumberFromKitBarcode(string KitBarcode) {
            if (!BarcodeDecoder.IsValidKitBarcode(KitBarcode))
                return ("");

            // Everything after the space at index 10: eight digits, plus the letter for
            // 20-character codes, e.g. "12345678a".
            int firstDigit = 11;
            int lastDigit = KitBarcode.Length;
            int partLength = lastDigit - firstDigit;
            return (KitBarcode.Substring(11, partLength));
        }

        /// <summary>
        /// Reads BFLookupTableComplete.csv from the application base directory, skips row 0 and
        /// loads rows 1 to 311 as lot,factor pairs using invariant-culture number parsing. A
        /// missing file, too few rows or a duplicate lot throws, since Add rejects a key that
        /// already exists.
        /// </summary>
        public static void CreateLookupTable() {
            string rootPath = AppDomain.CurrentDomain.BaseDirectory;
            String filePath = System.IO.Path.Combine(rootPath, "BFLookupTableComplete.csv");
            StreamReader csvFile = new StreamReader(File.OpenRead(filePath));
            int totalLines = 311;
            List<string> lines = new List<string>();
            while (!csvFile.EndOfStream) {
                string line = csvFile.ReadLine();
                lines.Add(line);
            }
            for (int idx = 1; idx <= totalLines; idx++) {
                string[] csvValues = lines[idx].Split(',');
                string lotNum = csvValues[0];
                double bufferFactor = System.Convert.ToDouble(csvValues[1], System.Globalization.CultureInfo.InvariantCulture);
                BufferFactorLookup.Add(lotNum, bufferFactor);
            }
        }

        /// <summary>
        /// Loads the table on first use when it is empty; an unknown lot gives 0.
        /// </summary>
        public static double GetBufferFactorFromLot(string cartridgeBarcodeLot) {

            double bufferFactor = 0;
            if (BufferFactorLookup.Count == 0) {
                CreateLookupTable();
            }
            if (BufferFactorLookup.ContainsKey(cartridgeBarcodeLot)) {
                bufferFactor = BufferFactorLookup[cartridgeBarcodeLot];
            }
            return bufferFactor;
        }
    }
}
