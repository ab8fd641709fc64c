/*
 * Presents a calibration instruction as a fixed, non-editable protocol step. Its command list
 * holds a precalibration command, plus an equilibrate command when the instruction's equilibrate
 * flag is set. That flag controls Description, Duration and the list contents. Changing the flag
 * goes through RefreshCommands, which rebuilds the list and carries run progress over by position.
 */
namespace Xfe.View.Runtime.ViewModel.Instructions
{
    using System;
    using System.Linq;
    using MIRONO.Client.Domain.Assay.Protocol;
    using MIRONO.Client.Domain.Assay.Protocol.Commands;
    using MIRONO.Infrastructure.Interfaces;
    using MIRONO.Infrastructure.Interfaces.Assay;
    using Xfe.View.Runtime.ViewModel.Commands;

    public class CalibrationInstructionViewModel : ProtocolInstructionBaseViewModel, ICalibrationInstructionViewModel
    {
        #region Members
        /// <summary>
        /// Holds the same instruction object that is passed to the base, so the flag setter writes
        /// directly into that model.
        /// </summary>
        private readonly CalibrationInstruction _calibrationModel;
        #endregion

        #region Constructors

        public CalibrationInstructionViewModel(IXfeAssay xfeAssay, CalibrationInstruction instruction)
            : base(xfeAssay, instruction)
        {
            // Must be assigned before LoadCommands runs, because LoadCommands reads the flag and
            // the timings from this field.
            _calibrationModel = instruction;

            Icon = "Calibrate_Icon_Dark";
            Name = "Initialization";
            InstructionName = Name;

            IsEditable = false;
            // Commands are built at construction so the step count and Duration reflect the
            // equilibration flag from the start.
            LoadCommands();
        }
        #endregion Constructors

        #region Properties

        public override string Description
        {
            get
            {
                return EqualibrateAfterCalibrate ? "Perform calibration followed by equilibration" : "Calibrate instrument";
            }
        }

        public bool EqualibrateAfterCalibrate
        {
            get { return _calibrationModel.EqualibrateAfterCalibrate; }
            set
            {
                // An unchanged value returns early, so nothing is rebuilt and no notifications are
                // raised.
                if (_calibrationModel.EqualibrateAfterCalibrate == value) return;
                _calibrationModel.EqualibrateAfterCalibrate = value;
                // Commands are rebuilt before Duration and TotalProtocolTime are raised, so
                // listeners read the new list.
                RefreshCommands();
                RaisePropertyChanged(() => EqualibrateAfterCalibrate);
                RaisePropertyChanged(() => Duration);
                RaisePropertyChanged(() => TotalProtocolTime);
            }
        }

        public override TimeSpan Duration
        {
            get
            {
                // Without equilibration the step reports zero duration, so precalibration time is
                // not counted in the protocol total.
                return EqualibrateAfterCalibrate ? base.Duration : TimeSpan.FromSeconds(0);
            }
        }

        #endregion Properties

        #region Methods

        public override void RefreshCommands()
        {
            // Progress is recorded by index position, because LoadCommands replaces every command
            // object.
            var executedCommandsIndexes = Commands.Where(cmd => cmd.HasOccured).Select(cmd => cmd.IndexPosition).ToList();

            // The value -1 means no command was active, and the range check after the rebuild
            // skips it.
            var activeCmdIndex = -1;
            var activeCmd = Commands.FirstOrDefault(c => c.IsActive);
            if (activeCmd != null)
            {
                activeCmdIndex = activeCmd.IndexPosition;
            }

            LoadCommands();
            foreach (var index in executedCommandsIndexes)
            {
                // Turning equilibration off shrinks the list, so indexes past its end are dropped.
                if (index >= Commands.Count) continue;
                Commands[index].HasOccured = true;
            }

            // Both bounds are checked because the saved position may lie past the end of a list
            // that has shrunk.
            if (activeCmdIndex >= 0 && activeCmdIndex < Commands.Count)
            {
                Commands[activeCmdIndex].IsActive = true;
            }
        }

        private void LoadCommands()
        {
            // Clear discards the old command view models, so RefreshCommands must capture progress
            // before calling this.
            Commands.Clear();

            // PrecalibrationDuration is read as seconds, and this command is always added first in
            // both layouts.
            var precalibrationCommand = new PreCalibrationCommand
            {
                Duration = TimeSpan.FromSeconds(_calibrationModel.PrecalibrationDuration)
            };

            Commands.Add(new PreCalibrationCommandViewModel(precalibrationCommand, assayInstrument));

            if (_calibrationModel.EqualibrateAfterCalibrate)
            {
                // Duration is LoopCount times the summed mix, wait and measure minutes. For
                // example, 3 loops × (3 + 2 + 3) gives 24 minutes, and a LoopCount of 0 gives
                // zero.
                var equilibrateCommand = new EquilibrateCommand
                {
                    Duration = TimeSpan.FromMinutes(_calibrationModel.LoopCount * (_calibrationModel.MixTime + _calibrationModel.WaitTime + _calibrationModel.MeasureTime).TotalMinutes)
                };

                Commands.Add(new EquilibrateCommandViewModel(equilibrateCommand, assayInstrument));
            }
        }
        #endregion Methods
    }
}
