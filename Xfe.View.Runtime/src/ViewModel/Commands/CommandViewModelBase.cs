/*
 * Holds the state that every protocol-step view model shares: the wrapped instrument command, the
 * instrument type that supplies limits, and the selection, occurrence, activity and layout flags a
 * view binds to. Each setter compares before storing and raises a change notification only when
 * the value differs, so repeated writes do not refresh bindings. Subclasses supply Description and
 * may override Duration, which by default is zero and ignores writes.
 */
using System;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Presentation.Controls;
using MIRONO.Client.Domain.Assay;

namespace Xfe.View.Runtime.ViewModel.Commands
{
    public abstract class CommandViewModelBase : ViewModelBase, ICommandViewModelBase, IDisposable
    {
        private readonly IInstrumentCommandBase _command;
        private readonly IInstrumentType _assayInstrument;

        private bool _canSelect;
        private bool _isSelected;
        private bool _hasOccured;
        private bool _isActive;
        private double _columnPosition;

        public XfeAssay Assay { get; set; }

        /// <summary>
        /// The command may be null here, and ColumnPosition then starts at 0. IndexPosition reads
        /// the command directly, so it needs a non-null command.
        /// </summary>
        protected CommandViewModelBase(IInstrumentCommandBase command, IInstrumentType assayInstrument, IXfeAssay assay = null)
        {
            _command = command;
            _assayInstrument = assayInstrument;
            _columnPosition = _command == null ? 0 : _command.IndexPosition;
            Name = "I changed this to CommandName (jqd)";
            // Any assay that is not an XfeAssay leaves Assay null.
            Assay = assay as XfeAssay;
        }

        protected IInstrumentType Instrument { get { return _assayInstrument; } }

        public IInstrumentCommandBase Command { get { return _command; } }

        public bool CanSelect
        {
            get { return _canSelect; }

            set
            {
                if (value == _canSelect)
                    return;
                
                _canSelect = value;
                RaisePropertyChanged(() => CanSelect);
            }
        }
        
        public bool IsSelected
        {
            get { return _isSelected; }

            set
            {
                if (value == _isSelected)
                    return;

                _isSelected = value;
                RaisePropertyChanged(() => IsSelected);
            }
        }
       
        public bool HasOccured
        {
            get { return _hasOccured; }

            set
            {
                if (_hasOccured == value)
                    return;

                _hasOccured = value;
                RaisePropertyChanged(() => HasOccured);
            }
        }

        public bool IsActive
        {
            get { return _isActive; }

            set
            {
                if (_isActive == value)
                    return;

                _isActive = value;
                RaisePropertyChanged(() => IsActive);
            }
        }

        public abstract string Description { get; }

        public virtual TimeSpan Duration
        {
            get { return TimeSpan.FromSeconds(0); }
            // Writes are discarded, so subclasses that do not override Duration always report
            // zero.
            set { }
        }

        /// <summary>
        /// Reads and writes go straight to the wrapped command, so anything else holding that
        /// command shares this position.
        /// </summary>
        public int IndexPosition
        {
            get { return _command.IndexPosition; }

            set
            {
                if (_command.IndexPosition == value)
                    return;

                _command.IndexPosition = value;
                RaisePropertyChanged(() => IndexPosition);
            }
        }

        /// <summary>
        /// This is seeded once from the command's index and kept separately afterwards, so later
        /// IndexPosition changes do not move it.
        /// </summary>
        public double ColumnPosition { get { return _columnPosition; } set { if (_columnPosition == value) { return; } _columnPosition = value; RaisePropertyChanged(() => ColumnPosition); } }
    }
}
