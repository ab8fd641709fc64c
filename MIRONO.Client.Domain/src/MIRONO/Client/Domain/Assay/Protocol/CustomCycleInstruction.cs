/*
 * Holds the ordered instrument commands of one custom cycle, and stores copies rather than the
 * caller's command objects. The copy constructor and InsertCommand both test each command against
 * the same eight command types and build a new command through that type's copy constructor. The
 * XmlElement attributes on InstrumentCommands list those same eight types so XmlSerializer can
 * write and read the mixed list. A new command type is copied, inserted and serialized alike only
 * if it appears in all three places.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using MIRONO.Client.Domain.Assay.Protocol.Commands;

namespace MIRONO.Client.Domain.Assay.Protocol
{
    /// <summary>
    /// Instruction for a custom run time protocol exec.
    /// </summary>
    public class CustomCycleInstruction : InstructionBase
    {
        private List<InstrumentCommandBase> _instrumentCommands;

        /// <summary>
        /// Starts with an empty command list, so InstrumentCommands is not null after construction
        /// unless the setter is later given null.
        /// </summary>
        public CustomCycleInstruction()
        {
            InstrumentCommands = new List<InstrumentCommandBase>();
        }

        /// <summary>
        /// Copies the four base members shown here and rebuilds the command list from copies, so
        /// edits to the new instruction's commands leave the source's commands unchanged; other
        /// base members keep the values a new instance gets.
        /// </summary>
        public CustomCycleInstruction(CustomCycleInstruction Measurement)
        {
            this.IsEnabled = Measurement.IsEnabled;
            this.IsLocked = Measurement.IsLocked;
            this.InstructionName = Measurement.InstructionName;
            this.InstrumentCommands = new List<InstrumentCommandBase>();
            this.Position = Measurement.Position;

            // The first type test a command passes picks the copy constructor, and source order is
            // kept; a command of an untested type, or a null entry, is not added, so the copy can
            // be shorter than the source.
            foreach (InstrumentCommandBase command in Measurement.InstrumentCommands)
            {
                if (command is MeasureCommand)
                    this.InstrumentCommands.Add(new MeasureCommand(command as MeasureCommand));
                else if (command is MixCommand)
                    this.InstrumentCommands.Add(new MixCommand(command as MixCommand));
                else if (command is WaitCommand)
                    this.InstrumentCommands.Add(new WaitCommand(command as WaitCommand));
                else if (command is TemperatureCommand)
                    this.InstrumentCommands.Add(new TemperatureCommand(command as TemperatureCommand));
                else if (command is CalculationCommand)
                    this.InstrumentCommands.Add(new CalculationCommand(command as CalculationCommand));
                else if (command is ChangeCalibrationSettingCommand)
                    this.InstrumentCommands.Add(new ChangeCalibrationSettingCommand(command as ChangeCalibrationSettingCommand));
                else if (command is EquilibrateCommand)
                    this.InstrumentCommands.Add(new EquilibrateCommand(command as EquilibrateCommand));
                else if (command is InterruptCommand)
                    this.InstrumentCommands.Add(new InterruptCommand(command as InterruptCommand));
            }
        }

        /// <summary>
        /// With these attributes XmlSerializer writes the items inline, with no wrapping element,
        /// each as an element named after its command type, and maps those names back to types when
        /// reading; it rejects an item whose runtime type isn't listed here.
        /// </summary>
        [XmlElement(typeof(MixCommand)),
            XmlElement(typeof(WaitCommand)),
            XmlElement(typeof(MeasureCommand)),
            XmlElement(typeof(CalculationCommand)),
            XmlElement(typeof(InterruptCommand)),
            XmlElement(typeof(TemperatureCommand)),
            XmlElement(typeof(ChangeCalibrationSettingCommand)),
            XmlElement(typeof(EquilibrateCommand))]
        public List<InstrumentCommandBase> InstrumentCommands
        {
            get { return _instrumentCommands; }
            set { _instrumentCommands = value; }
        }

        /// <summary>
        /// Stores a copy of NewCommand at index Position. A Position at or beyond the count
        /// appends: with three commands, Position 5 puts the copy at index 3, while Position 1
        /// inserts it at index 1 and shifts the old entries at 1 and 2 up by one. A negative
        /// Position reaches List.Insert, which throws ArgumentOutOfRangeException. A command
        /// matching no branch, including null, is ignored.
        /// </summary>
        public void InsertCommand(int Position, InstrumentCommandBase NewCommand)
        {
            if (NewCommand is MixCommand)
            {
                // Copying first means later changes to the caller's command don't alter this
                // protocol; every branch below repeats the same copy-then-place steps for its own
                // type.
                MixCommand newComm = new MixCommand(NewCommand as MixCommand);
                if (Position >= this.InstrumentCommands.Count)
                {
                    this.InstrumentCommands.Add(newComm);
                }
                else
                {
                    this.InstrumentCommands.Insert(Position, newComm);
                }
            }
            else if (NewCommand is WaitCommand)
            {
                WaitCommand newComm = new WaitCommand(NewCommand as WaitCommand);
                if (Position >= this.InstrumentCommands.Count)
                {
                    this.InstrumentCommands.Add(newComm);
                }
                else
                {
                    this.InstrumentCommands.Insert(Position, newComm);
                }
            }
            else if (NewCommand is MeasureCommand)
            {
                MeasureCommand newComm = new MeasureCommand(NewCommand as MeasureCommand);
                if (Position >= this.InstrumentCommands.Count)
                {
                    this.InstrumentCommands.Add(newComm);
                }
                else
                {
                    this.InstrumentCommands.Insert(Position, newComm);
                }
            }
            else if (NewCommand is InterruptCommand)
            {
                InterruptCommand newComm = new InterruptCommand(NewCommand as InterruptCommand);
                if (Position >= this.InstrumentCommands.Count)
                {
                    this.InstrumentCommands.Add(newComm);
                }
                else
                {
                    this.InstrumentCommands.Insert(Position, newComm);
                }
            }
            else if (NewCommand is CalculationCommand)
            {
                CalculationCommand newComm = new CalculationCommand(NewCommand as CalculationCommand);
                if (Position >= this.InstrumentCommands.Count)
                {
                    this.InstrumentCommands.Add(newComm);
                }
                else
                {
                    this.InstrumentCommands.Insert(Position, newComm);
                }
            }
            else if (NewCommand is TemperatureCommand)
            {
                TemperatureCommand newComm = new TemperatureCommand(NewCommand as TemperatureCommand);
                if (Position >= this.InstrumentCommands.Count)
                {
                    this.InstrumentCommands.Add(newComm);
                }
                else
                {
                    this.InstrumentCommands.Insert(Position, newComm);
                }
            }
            else if (NewCommand is ChangeCalibrationSettingCommand)
            {
                ChangeCalibrationSettingCommand newComm = new ChangeCalibrationSettingCommand(NewCommand as ChangeCalibrationSettingCommand);
                if (Position >= this.InstrumentCommands.Count)
                {
                    this.InstrumentCommands.Add(newComm);
                }
                else
                {
                    this.InstrumentCommands.Insert(Position, newComm);
                }
            }
            else if (NewCommand is EquilibrateCommand)
            {
                EquilibrateCommand newComm = new EquilibrateCommand(NewCommand as EquilibrateCommand);
                if (Position >= this.InstrumentCommands.Count)
                {
                    this.InstrumentCommands.Add(newComm);
                }
                else
                {
                    this.InstrumentCommands.Insert(Position, newComm);
                }
            }
        }
    }
}
