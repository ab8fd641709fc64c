/*
 * View model for a protocol step that repeats a mix, wait and measure cycle LoopCount times,
 * reading and writing a MeasurementInstruction. A setter that lengthens the step first multiplies
 * the added time by the relevant count and asks the base's CanAddThisDuration whether the assay
 * can take it. If not, it shows a warning and keeps the old value. Otherwise it writes the model,
 * rebuilds the command list and raises change notices for the dependent properties. Validation and
 * the warning text compare times with the recommended minimums of the assay's instrument, found
 * through the service locator.
 */
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Assay.Protocol.Commands;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;

using System;
using System.Xml.Serialization;
using System.ComponentModel;
using Xfe.View.Base.ViewModel.Protocol;
using Xfe.View.Base.ViewModel.Protocol.Commands;
using System.Collections.Generic;
using CommonServiceLocator;
using System.Linq;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.View.Design.ViewModel.AssayDesign.Protocol
{
    public class MeasureInstructionViewModel : ProtocolInstructionBaseViewModel, IDataErrorInfo, MIRONO.Infrastructure.Interfaces.Assay.IMeasureInstructionViewModel
    {
        /// <summary>
        /// Every property reads and writes this model, so it must be assigned before any setter
        /// runs.
        /// </summary>
        private readonly MeasurementInstruction _measureModel;
        private string _warningText;
        private bool _IsCycleEditorExpanded;

        /// <summary>
        /// These flags let the first assignment of MixTime or MeasureTime pass the equality check.
        /// The constructor's MixTime assignment with an unchanged value therefore still rebuilds
        /// commands and raises notices.
        /// </summary>
        private bool FirstMixSet = true;
        private bool FirstMeasureSet = true;
        public MeasureInstructionViewModel(IXfeAssay IXfeAssay, MeasurementInstruction instruction)
        : base(IXfeAssay, instruction)
        {

            this._measureModel = instruction;
            this.MixTime = instruction.MixTime;

            Icon = @"/XFE.Presentation.Styles;component/Images/measure-Icon-64.png";

            LoadCommands();

            IsEditable = !instruction.IsLocked;

            // A step whose three times are all zero is made read-only, whatever its lock state.
            if (instruction.MeasureTime.TotalSeconds ==0)
            {
                if (instruction.MixTime.TotalSeconds == 0)
                {
                    if (instruction.WaitTime.TotalSeconds == 0)
                    {
                        IsEditable = false;
                    }
                }
            }

            IInstrumentType instrument = null;

            // The first instrument whose Id matches the assay's instrument is used.
            foreach (var inst in ServiceLocator.Current.GetInstance<IAppAndInstrumentLocator>().Instruments)
            {
                if (inst.Id == Assay.Instrument)
                {
                    instrument = inst;
                    break;
                }
            }

            // With no matching instrument, no warning text is set and the minimum measure time is
            // not applied.
            if(instrument == null)
            {
                return;
            }

            var recMixTime = instrument.RecommendedMinMixTime.TotalMinutes;
            var recMeasureTime = instrument.RecommendedMinMeasureTime.TotalMinutes;

            // Equal minimums give one combined sentence. For example, 3 and 3 minutes both print
            // as "3.00".
            if (recMeasureTime == recMixTime)
            {
                WarningText = "Note: Data Quality may be compromised at Mix and/or Measure times below " + recMixTime.ToString("F2") + " minutes.";
            }
            else
            {
                WarningText = "Note: Data Quality may be compromised at Measurement time below " + recMeasureTime.ToString("F2") + " minutes and/or Mix time below " + recMixTime.ToString("F2") + " minutes.";
            }

            
            // Sets the minimum, then restores the current value. If the first set passes the
            // duration check, the second is a decrease and needs no check, so MeasureTime ends
            // unchanged but change notices fire twice. If the duration check fails, a warning
            // shows, and the restore returns early because the value is unchanged and the
            // first-set flag is already cleared.
            if(this.MeasureTime.TotalMinutes < recMeasureTime)
            {
                var currentTime = MeasureTime;
                MeasureTime = instrument.RecommendedMinMeasureTime;
                this.MeasureTime = currentTime;
            }
        }



        /// <summary>
        /// Copy constructor that builds a fresh MeasurementInstruction and fills it through the
        /// property setters. Their range and duration checks apply, so a refused value leaves the
        /// model default in the copy.
        /// </summary>
        public MeasureInstructionViewModel(MeasureInstructionViewModel obj)
        : base(obj)
        {
            var LibInst = obj._measureModel;

            if (LibInst != null)
            {
                this._measureModel = new MeasurementInstruction();
                // The cycle count is copied before the times, so each time increase is checked
                // multiplied by the copied count.
                this.MeasurementCycleCount = LibInst.LoopCount;
                this.WaitTime = LibInst.WaitTime;
                this.MeasureTime = LibInst.MeasureTime;
                this.MixTime = LibInst.MixTime;
            }


            // Hands the new model to the base's Instruction property.
            this.Instruction = _measureModel; ;
            this.InstructionName = LibInst.InstructionName;
            Icon = @"/XFE.Presentation.Styles;component/Images/measure-Icon-64.png";

            LoadCommands();

            IsEditable = !obj.IsLocked;

            if (LibInst.MeasureTime.TotalSeconds == 0)
            {
                if (LibInst.MixTime.TotalSeconds == 0)
                {
                    if (LibInst.WaitTime.TotalSeconds == 0)
                    {
                        IsEditable = false;
                    }
                }
            }
        }



        /// <summary>
        /// Delegates entirely to the model's own total.
        /// </summary>
        public TimeSpan TotalMeasureTime
        {
            get
            {
                return _measureModel.GetTotalDuration();
            }
        }

        public TimeSpan MixTime
        {
            get
            {
                return _measureModel.MixTime;
            }

            set
            {
                if (_measureModel.MixTime == value && !FirstMixSet)
                    return;

                FirstMixSet = false;

                // Only increases are checked, and a decrease is always accepted. The extra time is
                // the per-cycle change times LoopCount. For example, raising mix from 2 to 3
                // minutes over 4 cycles asks for 4 more minutes.
                if(value > _measureModel.MixTime)
                {
                    TimeSpan deltaTime = new TimeSpan();

                    for (int i =0; i < this._measureModel.LoopCount; i++)
                    {
                        deltaTime += (value - _measureModel.MixTime);
                    }

                    if (!CanAddThisDuration(deltaTime))
                    {
                        DialogService.ShowWarning("Assay Error", DurationErrorString, "Ok");
                        return;
                    }
                }
                

                // The model is updated before RefreshCommands, so the rebuilt commands carry the
                // new duration.
                _measureModel.MixTime = value;
                RaisePropertyChanged(() => MixTime);
                RefreshCommands();

                RaisePropertyChanged(() => Commands);
                RaisePropertyChanged(() => Duration);

                RaisePropertyChanged(() => Description);
                
            }
        }

        public TimeSpan WaitTime
        {
            get
            {
                return _measureModel.WaitTime;
            }

            set
            {
                // Unlike MixTime and MeasureTime there is no first-set flag, so assigning the
                // current value never raises notices.
                if (_measureModel.WaitTime == value)
                    return;

                if (value > _measureModel.WaitTime)
                {
                    TimeSpan deltaTime = new TimeSpan();

                    for (int i = 0; i < this._measureModel.LoopCount; i++)
                    {
                        deltaTime += (value - _measureModel.WaitTime);
                    }

                    if (!CanAddThisDuration(deltaTime))
                    {
                        DialogService.ShowWarning("Assay Error", DurationErrorString, "Ok");
                        return;
                    }
                }

                _measureModel.WaitTime = value;
                RefreshCommands();

                RaisePropertyChanged(() => WaitTime);
                RaisePropertyChanged(() => Commands);
                RaisePropertyChanged(() => Duration);

                RaisePropertyChanged(() => Description);

            }
        }

        public TimeSpan MeasureTime
        {
            get
            {
                return _measureModel.MeasureTime;
            }

            set
            {
                if (_measureModel.MeasureTime == value && !FirstMeasureSet)
                    return;

                FirstMeasureSet = false;

                if (value > _measureModel.MeasureTime)
                {
                    TimeSpan deltaTime = new TimeSpan();

                    for (int i = 0; i < this._measureModel.LoopCount; i++)
                    {
                        deltaTime += (value - _measureModel.MeasureTime);
                    }

                    if (!CanAddThisDuration(deltaTime))
                    {
                        DialogService.ShowWarning("Assay Error", DurationErrorString, "Ok");
                        return;
                    }
                }

                _measureModel.MeasureTime = value;
                RefreshCommands();

                RaisePropertyChanged(() => MeasureTime);
                RaisePropertyChanged(() => Commands);
                RaisePropertyChanged(() => Duration);

                RaisePropertyChanged(() => Description);

            }
        }

        public int MeasurementCycleCount
        {
            get
            {
                return _measureModel.LoopCount;
            }

            set
            {
                // An unchanged count or a count outside 1..MaxCycleCount is ignored silently, with
                // no warning.
                if (_measureModel.LoopCount == value || value <= 0 || value > MaxCycleCount)
                    return;

                if (value > _measureModel.LoopCount)
                {
                    TimeSpan deltaTime = new TimeSpan();

                    // Each added cycle costs a full mix, wait and measure. For example, going from
                    // 2 to 5 cycles with 1, 0 and 2 minutes asks for 9 minutes.
                    for (int i = 0; i < (value - _measureModel.LoopCount); i++)
                    {
                        deltaTime += (_measureModel.MixTime + _measureModel.WaitTime + _measureModel.MeasureTime);
                    }

                    if (!CanAddThisDuration(deltaTime))
                    {
                        DialogService.ShowWarning("Assay Error", DurationErrorString, "Ok");
                        return;
                    }
                }

                _measureModel.LoopCount = value;
                RefreshCommands();

                RaisePropertyChanged(() => MeasurementCycleCount);
                RaisePropertyChanged(() => Commands);
                RaisePropertyChanged(() => Duration);

                RaisePropertyChanged(() => Description);

            }
            
        }

        public string WarningText
        {
            get
            {
                return _warningText;
            }
            set
            {
                _warningText = value;
                RaisePropertyChanged(() => WarningText);
            }
        }

        /// <summary>
        /// The times are inserted with TimeSpan's default format, such as 00:03:00, and the last
        /// value is the cycle count.
        /// </summary>
        public override string Description
        {
            get
            {
                return String.Format("Mix for {0} minutes, then wait {1} minutes, then measure for {2} minutes. Repeat {3} times."
                            ,this.MixTime
                            ,this.WaitTime
                            ,this.MeasureTime
                            ,this.MeasurementCycleCount);
            }
        }

        /// <summary>
        /// UI-only state; it is not stored in the model.
        /// </summary>
        public bool IsCycleEditorExpanded
        {
            get
            {
                return _IsCycleEditorExpanded;
            }
            set
            {
                _IsCycleEditorExpanded = value;
                RaisePropertyChanged(() => IsCycleEditorExpanded);
            }
        }

        /// <summary>
        /// IDataErrorInfo error for one property, where an empty string means valid. Unknown
        /// property names, and every name when no instrument matches, return empty.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                var retVal = string.Empty;
                IInstrumentType instrument = null;

                foreach (var inst in ServiceLocator.Current.GetInstance<IAppAndInstrumentLocator>().Instruments)
                {
                    if (inst.Id == Assay.Instrument)
                    {
                        instrument = inst;
                        break;
                    }
                }

                if (instrument == null)
                {
                    return retVal;
                }

                var recMixTime = instrument.RecommendedMinMixTime.TotalMinutes;
                var recMeasureTime = instrument.RecommendedMinMeasureTime.TotalMinutes;


                switch (columnName)
                {
                    case "MeasurementCycleCount":
                        if (this.MeasurementCycleCount <= 0)
                        {
                            retVal = "MeasurementCycleCount must be greater than 0";
                        }
                        break;

                    case "MeasureTime":
                        // The test is strictly less-than, so a time equal to the minimum is valid.
                        if (MeasureTime.TotalMinutes < recMeasureTime)
                        {
                            retVal = "MeasureTime must be greater than " + recMeasureTime.ToString("F2") + " minutes";
                        }
                        break;

                    case "MixTime":
                        if (MixTime.TotalMinutes < recMixTime)
                        {

                            retVal = "MixTime must be greater than " + recMixTime.ToString("F2") + " minutes";

                        }
                        break;
                }

                return retVal;
            }
        }

        public override void Refresh()
        {
            RefreshCommands();
        }

        /// <summary>
        /// Rebuilds the commands while keeping run state. It records which index positions have
        /// occurred and which is active, regenerates the list, then reapplies those flags by index.
        /// </summary>
        public override void RefreshCommands()
        {
            List<int> occurs = new List<int>();

            // LoadCommands makes three commands per cycle, and LoopCount may already hold the new
            // value. Only that many old entries are read, so entries for removed cycles are
            // ignored.
            int CommandCount = this._measureModel.LoopCount * 3;

            int count = 0;
            int activeIndex = -1;

            foreach (ICommandViewModelBase comm in Commands)
            {
                if (count < CommandCount)
                {
                    if (comm.HasOccured)
                    {
                        occurs.Add(comm.IndexPosition);
                    }

                    if (comm.IsActive)
                    {
                        // If several commands are active, the last one scanned wins.
                        activeIndex = comm.IndexPosition;
                    }
                    count++;
                }
            }

            // Restoring by list index depends on LoadCommands giving each command an IndexPosition
            // equal to its place in the list.
            LoadCommands();

            foreach (int occur in occurs)
            {
                // Positions past the end of the rebuilt list are dropped.
                if(occur < Commands.Count)
                    Commands[occur].HasOccured = true;
            }

            if (activeIndex >= 0)
                Commands[activeIndex].IsActive = true;
        }


        /// <summary>
        /// Clears the list and adds a mix, wait, measure triple per cycle at positions 3i, 3i+1 and
        /// 3i+2, each with the model's current duration. A LoopCount of zero leaves the list empty.
        /// </summary>
        private void LoadCommands()
        {
            Commands.Clear();

            for (int i = 0; i < _measureModel.LoopCount; i++)
            {
                 Commands.Add(new MixCommandViewModel(new MixCommand { Duration = _measureModel.MixTime, IndexPosition = 3 * i }, assayInstrument, Assay));
                 Commands.Add(new WaitCommandViewModel(new WaitCommand { Duration = _measureModel.WaitTime, IndexPosition = 3 * i + 1 }, assayInstrument, Assay));
                 Commands.Add(new MeasureCommandViewModel(new MeasureCommand { Duration = _measureModel.MeasureTime, IndexPosition = 3 * i + 2 }, assayInstrument, Assay));
            }

        }
    }
}
