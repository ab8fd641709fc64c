using System;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Client.Domain.Assay.Protocol.Commands
{
    /// <summary>
    /// Shared timing and state for commands. Duration goes to XML only through DurationString.
    /// </summary>
    public abstract class InstrumentCommandBase : IInstrumentCommandBase
    {
        /// <summary>
        /// The index of the command in the total LLF
        /// </summary>
        public int IndexPosition { get; set; }

        /// <summary>
        /// The id of the command
        /// </summary>
        public int CommandId { get; set; }

        /// <summary>
        /// To be used to store any data related to the command. String can later be parsed
        /// </summary>
        public string Data { get; set; }

        /// <summary>
        /// True if the instrument has executed the command 
        /// </summary>
        public bool HasOccured { get; set; }

        /// <summary>
        /// True if instrument is currently in the middle of this command. Only one command should have this set to true at any one time
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// This command's duration
        /// </summary>
        [XmlIgnore]
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// The instrument's DateTime when the command was started.
        /// </summary>
        [XmlIgnore]
        public DateTime StartingTime { get; set; }

        /// <summary>
        /// Used for tracking the amount of time left until the command will be completed
        /// </summary>
        [XmlIgnore]
        public TimeSpan TimeLeft
        {
            // Before the command has occurred, the full Duration is reported. After it has
            // started, the elapsed time is worked out from local DateTime.Now, clamped at zero.
            // For example, a Duration of 5 min started 2 min ago gives 3 min.
            get
            {
                if (!HasOccured) return Duration;
                var now = DateTime.Now;
                var delta = now - StartingTime;
                if (delta > Duration) return TimeSpan.FromSeconds(0);
                return Duration - delta;
            }
        }

        /// <summary>
        /// XmlSerializer cannot write TimeSpan, so it is stored as an xs:duration string, for
        /// example PT5M for five minutes.
        /// </summary>
        [Browsable(false)]
        [XmlElement(DataType = "duration", ElementName = "Duration")]
        public string DurationString
        {
            get { return XmlConvert.ToString(Duration); }
            // A null or empty value becomes TimeSpan.Zero; a value that is not a valid duration
            // throws FormatException.
            set { Duration = String.IsNullOrEmpty(value) ? TimeSpan.Zero : XmlConvert.ToTimeSpan(value); }
        }
    }
}
