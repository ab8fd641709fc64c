/*
 * Measurement period that also records whether to measure after and pause before the injection, a
 * measurement lock flag and the ports involved. Both the copy constructor and DeepClone give the
 * new instruction its own list of ports.
 */
using System.Collections.Generic;
using System.Xml.Serialization;


namespace MIRONO.Client.Domain.Assay.Protocol
{
    public class InjectionInstruction : MeasurementPeriod
    {
        private bool _measureAfterInjection;
        private bool _isMeasurementLocked;
        private List<PortLocations> _associatedPorts;
        private bool _pauseBeforeInjection;

        public InjectionInstruction()
        {
            AssociatedPorts = new List<PortLocations>();
        }

        /// <summary>
        /// IsMeasurementLocked, Ordinal and IsHidden are not copied and keep their defaults. A null
        /// AssociatedPorts on the source makes AddRange throw ArgumentNullException.
        /// </summary>
        public InjectionInstruction(InjectionInstruction measurement)
        {
            LoopCount = measurement.LoopCount;
            MeasureTime = measurement.MeasureTime;
            WaitTime = measurement.WaitTime;
            MixTime = measurement.MixTime;
            IsEnabled = measurement.IsEnabled;
            IsLocked = measurement.IsLocked;
            InstructionName = measurement.InstructionName;
            PauseBeforeCycles = measurement.PauseBeforeCycles;
            EquilibrateAfterPauses = measurement.EquilibrateAfterPauses;
            PauseTimes = measurement.PauseTimes;
            MeasureAfterInjection = measurement.MeasureAfterInjection;

            PauseBeforeInjection = measurement.PauseBeforeInjection;
            Position = measurement.Position;
            AssociatedPorts = new List<PortLocations>();
            // The cast is to the property's own type and changes nothing; AddRange copies the
            // entries into the new list.
            AssociatedPorts.AddRange((List<PortLocations>)measurement.AssociatedPorts);

        }

        public bool MeasureAfterInjection
        {
            get { return _measureAfterInjection; }
            set { _measureAfterInjection = value; }
        }

        public bool PauseBeforeInjection
        {
            get { return _pauseBeforeInjection; }
            set { _pauseBeforeInjection = value; }
        }

        public bool IsMeasurementLocked
        {
            get { return _isMeasurementLocked; }
            set { _isMeasurementLocked = value; }
        }

        public List<PortLocations> AssociatedPorts
        {
            get { return _associatedPorts; }
            set { _associatedPorts = value; }
        }

        public override object DeepClone()
        {
            var injection = (InjectionInstruction)base.DeepClone();
            // A new list built from the original lets ports be added or removed on the clone
            // without touching the source. A null list throws ArgumentNullException.
            injection.AssociatedPorts = new List<PortLocations>(AssociatedPorts);
            return injection;
        }
    }
}
