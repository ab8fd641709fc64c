/*
 * Media record whose properties are plain field wrappers, with no validation and no change
 * notification. Its display text comes from MediumName. ShallowClone from the base class copies
 * all of these private fields as well.
 */
using System;

namespace MIRONO.Client.Domain.Library
{
    public class XFeMedia:BaseDataModel
    {
  
        private string _lotNumber;
        private string _source;
        private DateTime? _preparationDate;
        private DateTimeOffset? _preparationDateOffset;
        private string _preparedBy;
        private string _supplements;
        /// <summary>
        /// MediumName is the only field ToString reads; leaving it blank makes the record display
        /// as "".
        /// </summary>
        private string _mediumName;
        /// <summary>
        /// The decimal fields have no initializers, so pH, buffer capacity and buffer factor read
        /// as 0 until they are set.
        /// </summary>
        private decimal _ph;
        private decimal _bufferCapacity;
        private decimal _bufferFactor;
        /// <summary>
        /// Defaults to false; nothing in this class reads it.
        /// </summary>
        private bool _bufferFactorLookup;

        public string LotNumber
        {
            get { return _lotNumber; }
            set
            {
                _lotNumber = value;
            }
        }

        public string Source
        {
            get { return _source; }
            set
            {
                _source = value;
            }
        }

        public DateTime? PreparationDate
        {
            get { return _preparationDate; }
            set
            {
                _preparationDate = value;
            }
        }

        public DateTimeOffset? PreparationDateOffset
        {
            get { return _preparationDateOffset; }
            set
            {
                _preparationDateOffset = value;
            }
        }

        public string PreparedBy
        {
            get { return _preparedBy; }
            set
            {
                _preparedBy = value;
            }
        }

        public string Supplements
        {
            get { return _supplements; }
            set
            {
                _supplements = value;
            }
        }

        public string MediumName
        {
            get { return _mediumName; }
            set
            {
                _mediumName = value;
            }

        }

        /// <summary>
        /// Stores any decimal as given; no range check for pH is applied here.
        /// </summary>
        public decimal PH
        {
            get { return _ph; }
            set
            {
                _ph = value;
            }
        }
        public decimal BufferCapacity
        {
            get { return _bufferCapacity; }
            set
            {
                _bufferCapacity = value;
            }
        }

        public decimal BufferFactor
        {
            get { return _bufferFactor; }
            set
            {
                _bufferFactor = value;
            }
        }

        public bool BufferFactorLookup
        {
            get { return _bufferFactorLookup; }
            set
            {
                _bufferFactorLookup = value;
            }
        }

    
        /// <summary>
        /// Null, empty or whitespace-only MediumName displays as "", whatever Name holds.
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrWhiteSpace(MediumName))
                return MediumName;

            return "";
        }

    }
}
