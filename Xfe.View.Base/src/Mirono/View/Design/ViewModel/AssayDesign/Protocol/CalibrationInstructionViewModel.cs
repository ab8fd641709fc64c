/*
 * Presents the calibration step of an assay protocol as a fixed, non-editable instruction whose
 * commands are built from the CalibrationInstruction model. LoadCommands rebuilds the command list
 * from the model's timings and its EqualibrateAfterCalibrate option, and RefreshCommands calls it
 * while carrying over the HasOccured marks by index. Switching the option writes it to the model,
 * refreshes the commands and raises notifications for Duration and TotalProtocolTime, because
 * Duration depends on the option.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Assay.Protocol.Commands;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using Xfe.View.Base.ViewModel.Protocol;
using Xfe.View.Base.ViewModel.Protocol.Commands;

#endregion

namespace Mirono.View.Design.ViewModel.AssayDesign.Protocol
{
    public class CalibrationInstructionViewModel : ProtocolInstructionBaseViewModel, ICalibrationInstructionViewModel
    {
        /// <summary>
        /// The same instruction object passed to the base; this view model reads its timings and
        /// reads and writes its option directly.
        /// </summary>
        private readonly CalibrationInstruction _calibrationModel;

        public CalibrationInstructionViewModel(IXfeAssay IXfeAssay, CalibrationInstruction instruction)
            : base(IXfeAssay, instruction)
        {
            // Must be assigned before LoadCommands runs, because LoadCommands reads the timings
            // and the option from it.
            _calibrationModel = instruction;

            Icon                     = "Calibrate_Icon_Dark";
            Name                     = "Initialization";
            InstructionName          = Name;
            IsEditable               = false;
            ItemWidth                = 175;

            LoadCommands();
        }

        public override int ChildIndex => 0;

        public override string Description 
        {
            get {
                    if (EqualibrateAfterCalibrate)
                    {
                        return("Perform calibration followed by equilibration");
                    }
                    return("Calibrate instrument");
                }
        }

        public bool EqualibrateAfterCalibrate
        {
            get { return _calibrationModel.EqualibrateAfterCalibrate; }
            set
            {
                // Setting the same value returns early, so the commands are not rebuilt and no
                // change notifications are raised.
                if (_calibrationModel.EqualibrateAfterCalibrate == value)
                    return;

                _calibrationModel.EqualibrateAfterCalibrate = value;

                // Equilibrate added/deleted, Reload Commands
                RefreshCommands();

                // Duration and TotalProtocolTime are raised as well, because Duration switches
                // between zero and the base value with this option.
                RaisePropertyChanged(() => EqualibrateAfterCalibrate);
                RaisePropertyChanged(() => Duration);
                RaisePropertyChanged(() => TotalProtocolTime);
            }
        }

        public override TimeSpan Duration
        {
            get
            {
                // Without equilibration the step reports zero duration, so the protocol total
                // ignores it.
                if (!EqualibrateAfterCalibrate)
                {
                    return(TimeSpan.FromSeconds(0));
                }
                return base.Duration;
            }
        }

        public override void RefreshCommands()
        {
            // LoadCommands replaces every command view model, which would lose the HasOccured
            // marks. Their index positions are collected first and put back on the new list
            // afterwards.
            var indexList = new List<int>();

            foreach (var command in Commands)
            {
                if (command.HasOccured)
                {
                    indexList.Add(command.IndexPosition);
                }
            }

            // When equilibration is switched on, the new equilibration command at the end has no
            // saved index, so it starts unmarked.
            LoadCommands();

            // Indexes past the new count are dropped, e.g. a completed equilibration at index 2
            // when the option is switched off and only two commands remain.
            foreach (var index in indexList)
            {
                if (index < Commands.Count)
                    Commands[index].HasOccured = true;
            }
        }

        private void LoadCommands()
        {
            // Pre-calibration and calibration are always present, in that order, and equilibration
            // is appended only when the option is on.
            Commands.Clear();

            // The pre-calibration time is stored in the model as seconds.
            var precalibrateCommand = new PreCalibrationCommand
            {
                Duration = TimeSpan.FromSeconds(_calibrationModel.PrecalibrationDuration)
            };

            Commands.Add(new PreCalibrationCommandViewModel(precalibrateCommand, assayInstrument));
            // Calibration gets a fresh, empty command and, unlike the other two, is also given the
            // Assay.
            Commands.Add(new CalibrationCommandViewModel(new CalibrationCommand(), assayInstrument, Assay));

            if (_calibrationModel.EqualibrateAfterCalibrate)
            {
                // The equilibration time is LoopCount times one loop of mix, wait and measure. For
                // example, 3 loops of 3 min mix, 0 min wait and 3 min measure give 3 × 6 = 18
                // minutes.
                var equilibrateCommand = new EquilibrateCommand
                {
                    Duration = TimeSpan.FromMinutes(_calibrationModel.LoopCount * (_calibrationModel.MixTime + _calibrationModel.WaitTime + _calibrationModel.MeasureTime).TotalMinutes)
                };

                Commands.Add(new EquilibrateCommandViewModel(equilibrateCommand, assayInstrument));
            }
        }
    }
}
