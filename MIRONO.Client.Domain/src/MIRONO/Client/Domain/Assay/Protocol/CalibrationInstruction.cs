namespace MIRONO.Client.Domain.Assay.Protocol
{
    /// <summary>
    /// This CalibrationInstruction includes the "EquilibrateAfterCalibrate" option.
    /// </summary>
    public class CalibrationInstruction : MeasurementPeriod
    {
        private bool _equalibrateAfterCalibrate;
        private bool _loadPlateAfterCalibration;
        private bool _getTargetsFromBarcode;
        private bool _skipPrecalibration;
        private int _precalibrationDuration;

        /// <summary>
        /// The copy constructor copies each field by hand. A new property must be added here, or
        /// copies will drop it. The pause lists are not copied, so the copy starts with empty
        /// lists.
        /// </summary>
        public CalibrationInstruction(CalibrationInstruction Instruction)
        {
            this.EqualibrateAfterCalibrate = Instruction.EqualibrateAfterCalibrate;
            this.GetTargetsFromBarcode = Instruction.GetTargetsFromBarcode;
            this.LoadPlateAfterCalibration = Instruction.LoadPlateAfterCalibration;
            this.SkipPrecalibration = Instruction.SkipPrecalibration;
            this.LoopCount = Instruction.LoopCount;
            this.MeasureTime = Instruction.MeasureTime;
            this.WaitTime = Instruction.WaitTime;
            this.MixTime = Instruction.MixTime;
            this.IsEnabled = Instruction.IsEnabled;
            this.IsLocked = Instruction.IsLocked;
            this.InstructionName = Instruction.InstructionName;
            this.PrecalibrationDuration = Instruction.PrecalibrationDuration;
            this.Position = Instruction.Position;
        }

        /// <summary>
        /// The parameterless constructor is needed for XML deserialization.
        /// </summary>
        public CalibrationInstruction()
        {

        }

        public bool EqualibrateAfterCalibrate
        {
            get { return _equalibrateAfterCalibrate; }
            set { _equalibrateAfterCalibrate = value; }
        }

        /// <summary>
        /// If false after calibrate, go back to the instruction after this one.
        /// </summary>
        public bool LoadPlateAfterCalibration
        {
            get { return _loadPlateAfterCalibration; }
            set { _loadPlateAfterCalibration = value; }
        }

        public bool GetTargetsFromBarcode
        {
            get { return _getTargetsFromBarcode; }
            set { _getTargetsFromBarcode = value; }
        }

        /// <summary>
        /// Flag to signify whether to run calibration or skip calibration.
        /// False means run the calibration, True means skip calibration.
        /// </summary>
        public bool SkipPrecalibration
        {
            get { return _skipPrecalibration; }
            set { _skipPrecalibration = value; }
        }

        /// <summary>
        /// Duration in seconds which the precalibration, which is run before
        /// the regular calibration, should execute.
        /// </summary>
        public int PrecalibrationDuration
        {
            get { return _precalibrationDuration; }
            set { _precalibrationDuration = value; }
        }
    }
}
