namespace MIRONO.Client.Domain.Assay.Protocol.Commands
{
    /// <summary>
    /// Analyte Calibration command that is performed at some point in an AnalyteCalibration Instruction
    /// </summary>
    public class CalibrationCommand : InstrumentCommandBase
    {
        /// <summary>
        /// Copies only Duration and IndexPosition. CommandId, Data and the run-state flags are left
        /// at their defaults.
        /// </summary>
        public CalibrationCommand(CalibrationCommand Command)
        {
            Duration = Command.Duration;
            IndexPosition = Command.IndexPosition;
        }

        public CalibrationCommand()
        {
        }
    }
}
