/*
 * Base for instructions that loop over timed wait, mix and measure steps and that carry lists of
 * pause settings. The three TimeSpan values are left out of XML and written through string proxies
 * in xs:duration form, so a stored file holds text such as PT1M30S for 90 seconds. DeepClone gives
 * each copy its own pause lists.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;

namespace MIRONO.Client.Domain.Assay.Protocol
{
    public abstract class MeasurementPeriod : InstructionBase
    {
        private int _loopCount;
        private System.TimeSpan _waitTime;
        private System.TimeSpan _mixTime;
        private System.TimeSpan _measureTime;
        private List<int> _pauseTimes;
        private List<int> _pauseBeforeCycles;
        private List<bool> _equilibrateAfterPauses;

        /// <summary>
        /// The pause lists start empty, so code reading them right after construction finds empty
        /// lists rather than null.
        /// </summary>
        public MeasurementPeriod()
        {
            _pauseBeforeCycles = new List<int>();
            _equilibrateAfterPauses = new List<bool>();
            _pauseTimes = new List<int>();
        }

        public int LoopCount
        {
            get { return _loopCount; }
            set { _loopCount = value; }
        }

        public List<int> PauseBeforeCycles
        {
            get { return _pauseBeforeCycles; }
            set { _pauseBeforeCycles = value; }
        }

        public List<bool> EquilibrateAfterPauses
        {
            get { return _equilibrateAfterPauses; }
            set { _equilibrateAfterPauses = value; }
        }

        public List<int> PauseTimes
        {
            get { return _pauseTimes; }
            set { _pauseTimes = value; }
        }

        /// <summary>
        /// Excluded from XML; WaitString carries this value instead.
        /// </summary>
        [XmlIgnore]
        public System.TimeSpan WaitTime
        {
            get
            { return _waitTime; }
            set { _waitTime = value; }
        }
        /// <summary>
        /// Hidden from property grids and used as the XML form of WaitTime. The element name is
        /// this exact string, so changing its spelling changes which element stored files are read
        /// from.
        /// </summary>
        [Browsable(false)]
        [XmlElement(DataType = @"duration", ElementName = @"WaitTIme")]
        public string WaitString
        {
            // XmlConvert writes the xs:duration form, so 30 seconds becomes PT30S; in the setter,
            // non-empty text that is not a valid duration makes XmlConvert.ToTimeSpan throw
            // FormatException.
            get { return XmlConvert.ToString(this.WaitTime); }
            // if serialized string is empty, set time to zero instead of throwing exception about conversion
            set { this.WaitTime = (string.IsNullOrEmpty(value) ? System.TimeSpan.Zero : XmlConvert.ToTimeSpan(value)); }
        }

        [XmlIgnore]
        public System.TimeSpan MixTime
        {
            get { return _mixTime; }
            set { _mixTime = value; }
        }
        [Browsable(false)]
        [XmlElement(DataType = @"duration", ElementName = @"MixTime")]
        public string MixString
        {
            get { return XmlConvert.ToString(this.MixTime); }
            // if serialized string is empty, set time to zero instead of throwing exception about conversion
            set { this.MixTime = string.IsNullOrEmpty(value) ? System.TimeSpan.Zero : XmlConvert.ToTimeSpan(value); }
        }

        [XmlIgnore]
        public System.TimeSpan MeasureTime
        {
            get { return _measureTime; }
            set { _measureTime = value; }
        }
        [Browsable(false)]
        [XmlElement(DataType = @"duration", ElementName = @"MeasureTime")]
        public string MeasureString
        {
            get
            {
                return XmlConvert.ToString(this.MeasureTime);
            }
            set
            {
                this.MeasureTime = string.IsNullOrEmpty(value) ? System.TimeSpan.Zero : XmlConvert.ToTimeSpan(value);
            }
        }

        /// <summary>
        /// MemberwiseClone copies the loop count, the three TimeSpans and every other field, and
        /// keeps the runtime type, so cloning a CalibrationInstruction yields a
        /// CalibrationInstruction with its flags and precalibration duration. The three lists would
        /// otherwise be shared, so each is replaced by a new list with the same elements; because
        /// those are ints and bools, copy and source can then be edited independently.
        /// </summary>
        public override object DeepClone()
        {
            var copy = (MeasurementPeriod)MemberwiseClone();
            copy.PauseTimes = new List<int>(PauseTimes);
            copy.PauseBeforeCycles = new List<int>(PauseBeforeCycles);
            copy.EquilibrateAfterPauses = new List<bool>(EquilibrateAfterPauses);

            return copy;
        }
    }
}
