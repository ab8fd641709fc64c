/*
 * Measurement period used as a protocol instruction, with a copy constructor and a parameterless
 * constructor.
 */
using System.Xml.Serialization;

namespace MIRONO.Client.Domain.Assay.Protocol
{
    public class MeasurementInstruction : MeasurementPeriod
    {
        /// <summary>
        /// Copies the timing, pause and instruction settings from the source; Ordinal and IsHidden
        /// keep their defaults.
        /// </summary>
        public MeasurementInstruction(MeasurementInstruction Measurement)
        {
            LoopCount = Measurement.LoopCount;
            MeasureTime = Measurement.MeasureTime;
            WaitTime = Measurement.WaitTime;
            MixTime = Measurement.MixTime;
            IsEnabled = Measurement.IsEnabled;
            IsLocked = Measurement.IsLocked;
            InstructionName = Measurement.InstructionName;
            Position = Measurement.Position;
            PauseBeforeCycles = Measurement.PauseBeforeCycles;
            EquilibrateAfterPauses = Measurement.EquilibrateAfterPauses;
            PauseTimes = Measurement.PauseTimes;

        }

        public MeasurementInstruction()
        {
           
        }

     }
}
