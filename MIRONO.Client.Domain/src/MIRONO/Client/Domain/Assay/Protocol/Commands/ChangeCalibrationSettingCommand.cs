/*
 * Command carrying a list of calibration setting changes, added one at a time with AddChangeToList
 * and read back through ChangeList.
 */
using System.Collections.Generic;
using MIRONO.Client.Domain.Assay.Protocol.Commands;

namespace MIRONO.Client.Domain.Assay.Protocol.Commands
{
    public class ChangeCalibrationSettingCommand : InstrumentCommandBase
    {

        private List<CalibrationSettingData> _changeList;

        /// <summary>
        /// Builds a new CalibrationSettingData for each entry, so edits to the copy's entries leave
        /// the source's untouched. Of the base properties, only Duration and IndexPosition are
        /// copied.
        /// </summary>
        public ChangeCalibrationSettingCommand(ChangeCalibrationSettingCommand Command)
        {
            int count = Command.ChangeList.Count;
            _changeList = new List<CalibrationSettingData>();
            for (int i = 0; i < count; i++)
            {
                _changeList.Add(new CalibrationSettingData());
                _changeList[i].Analyte = Command.ChangeList[i].Analyte;
                _changeList[i].Command = Command.ChangeList[i].Command;
                _changeList[i].Value = Command.ChangeList[i].Value;
            }
            Duration = Command.Duration;
            IndexPosition = Command.IndexPosition;
        }

        public ChangeCalibrationSettingCommand()
        {
            _changeList = new List<CalibrationSettingData>();
        }

        public void AddChangeToList(string Analyte, CalibrationSetting Command, int Value)
        {
            var item = new CalibrationSettingData();
            item.Analyte = Analyte;
            item.Command = Command;
            item.Value = Value;
            _changeList.Add(item);
        }

        /// <summary>
        /// Returns the live list, so callers can add or remove entries directly.
        /// </summary>
        public List<CalibrationSettingData> ChangeList { get { return _changeList; } }
    }
}
