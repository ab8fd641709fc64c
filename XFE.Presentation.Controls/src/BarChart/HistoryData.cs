/*
 * Holds one history record (file name, unit, name, date, value, error and two success flags) as
 * plain read/write properties. The one computed member is QCPlateInfo, which pulls a plate barcode
 * out of FileName, decodes it with BarcodeDecoder and formats serial, lot, optional mold ID and
 * expiration date into one display string.
 */
using System;
using MIRONO.Infrastructure;

namespace MIRONO.Presentation.Controls.BarChart
{
    public class HistoryData
    {
        private string _fileName;
        private string _dataUnit;
        private string _dataName;
        private string _date;
        private double _data;
        private double _dataError;
        private bool _globalSuccess;
        private string _qcPlateInfo;
        private bool _dataSuccess;

        public string FileName
        {
            get
            {
                return _fileName;
            }

            set
            {
                _fileName = value;
            }
        }

        public string DataUnit
        {
            get
            {
                return _dataUnit;
            }

            set
            {
                _dataUnit = value;
            }
        }

        public string DataName
        {
            get
            {
                return _dataName;
            }

            set
            {
                _dataName = value;
            }
        }
        
        public string Date
        {
            get
            {
                return _date;
            }

            set
            {
                _date = value;
            }
        }

        public double Data
        {
            get
            {
                return _data;
            }

            set
            {
                _data = value;
            }
        }

        public double DataError
        {
            get
            {
                return _dataError;
            }

            set
            {
                _dataError = value;
            }
        }

        public bool GlobalSuccess
        {
            get
            {
                return _globalSuccess;
            }

            set
            {
                _globalSuccess = value;
            }
        }

        public string QCPlateInfo
        {

            // The getter builds its text from FileName on every read and does not return what the
            // setter stores.
            get
            {
                // Dash-filled fallback returned whenever no valid plate barcode can be found in
                // the file name.
                string lotInfo = "Serial#: - ; Lot#: - ; Exp. Date: -";
                if (this.FileName.Length == 0)
                {
                    return lotInfo;
                }
                // The barcode is expected to begin with "Q" right after the first "_Q" match; with
                // no match the fallback is returned.
                int index = this.FileName.IndexOf("_Q");
                if (index < 0)
                {
                    return lotInfo;
                }
                // Starts just after the underscore and drops the last five characters of the name.
                // For a 20-character name with "_Q" at index 8, the start is 9 and the length is
                // 20 - 8 - 6 = 6, so characters 9 to 14 are taken.
                string barcode = this.FileName.Substring(index + 1, this.FileName.Length - index - 6);
                if (!BarcodeDecoder.IsValidPlateBarcode(barcode))
                {
                    return lotInfo;
                }

                string serial = BarcodeDecoder.GetPlateSerial(barcode);
                string lot = BarcodeDecoder.GetPlateLot(barcode);
                string moldId = BarcodeDecoder.GetPlateMoldID(barcode);
                // ToShortDateString formats with the current culture, so the date text depends on
                // the machine's regional settings.
                string expDate = BarcodeDecoder.GetExpirationDate(barcode, false).ToShortDateString();

                // The mold ID segment is added only when the decoder returns a non-empty value,
                // and it follows the lot after a space rather than a semicolon.
                if (moldId.Length == 0)
                {
                    return "Serial#: " + serial + "; Lot#: " + lot + "; Exp. Date: " + expDate;
                }
                else
                {
                    return "Serial#: " + serial + "; Lot#: " + lot + " Mold ID: " + moldId + "; Exp. Date: " + expDate;
                }
            }

            set
            {
                _qcPlateInfo = value;
            }
        }

        public bool DataSuccess
        {
            get
            {
                 return _dataSuccess;
            }

            set
            {
                 _dataSuccess = value;
            }
        }
    }
}
