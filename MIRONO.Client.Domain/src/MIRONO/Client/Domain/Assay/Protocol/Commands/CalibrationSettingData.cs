/*
 * One calibration setting change for an analyte: which setting, the analyte name and an integer
 * value. A new instance starts with NotDefined, an empty analyte name and 0, so Analyte is not
 * null unless a caller sets it to null.
 */
namespace MIRONO.Client.Domain.Assay.Protocol.Commands
{
    public class CalibrationSettingData
    {
        private CalibrationSetting _command;
        private string _analyte;
        private int _value;

        public CalibrationSettingData()
        {
            _command = CalibrationSetting.NotDefined;
            _analyte = "";
            _value = 0;
        }

        public CalibrationSetting Command
        {
            get { return _command; }
            set { _command = value; }
        }

        public string Analyte
        {
            get { return _analyte; }
            set { _analyte = value; }
        }

        public int Value
        {
            get { return _value; }
            set { _value = value; }
        }
    }
}
