using System.Xml.Serialization;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Client.Domain.Assay.Protocol.Commands;


namespace MIRONO.Client.Domain.Assay.Protocol
{
    /// <summary>
    /// Common state for protocol steps. DeepClone is a plain memberwise copy, so subclasses that
    /// hold reference-typed members must override it.
    /// </summary>
    public abstract class InstructionBase : IInstructionBase
    {
        private int _ordinal;
        private string _instructionName;
        private int _position;
        private bool _isLocked;
        private bool _isEnabled;
        private bool _isHidden;

        public int Ordinal
        {
            get { return _ordinal; }
            set { _ordinal = value; }
        }

        /// <summary>
        /// The name of an instruction as displayed in the XF Editor (user editable)
        /// </summary>
        public string InstructionName
        {
            get { return _instructionName; }
            set { _instructionName = value; }
        }

        /// <summary>
        /// The position of the instruction; is also the index of the observableCollection in which the instruction is contained.
        /// </summary>
        public int Position
        {
            get { return _position; }
            set { _position = value; }
        }

        /// <summary>
        /// True if an instruction contains locked/pre-defined commands in which a user cannot modify; False otherwise
        /// </summary>
        public bool IsLocked
        {
            get { return _isLocked; }
            set { _isLocked = value; }
        }

        /// <summary>
        /// This property is used to indicate the instruction is enabled ( True IF included as part of the cycle; False otherwise)
        /// </summary>
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value; }
        }

        /// <summary>
        /// This property is used to hide the editing user control in the XF Editor.
        /// </summary>
        public bool IsHidden
        {
            get { return _isHidden; }
            set { _isHidden = value; }
        }

        /// <summary>
        /// Shallow copy: strings and value fields are copied, but any list or object member stays
        /// shared with the source.
        /// </summary>
        public virtual object DeepClone()
        {
            return this.MemberwiseClone();
        }
    }
}
