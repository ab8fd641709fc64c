/*
 * Base for the condition types, holding a lock flag, a Guid id and a display name. It has a no-op
 * Dispose and a member-by-member DeepClone that subclasses extend.
 */
using System;

namespace MIRONO.Client.Domain.Assay.Groups.Conditions
{
    /// <summary>
    /// base class used representing a condition that is applied to a plate, a group or a well.  
    /// </summary>
    public class ConditionBase: IDisposable
    {
        #region Private fields

        private bool _isLocked;
        private Guid _id;
        private string _conditionName;

        #endregion

        #region Constructors

        public ConditionBase()
        {
            // Each new instance gets a fresh Guid, but DeepClone copies this field, so a clone has
            // the same Id as its source.
            Id = System.Guid.NewGuid();
        }

        #endregion


        #region Public Properties and Methods

        public virtual void Dispose()
        {
        }

        public bool IsLocked
        {
            get { return _isLocked; }
            set { _isLocked = value; }
        }

        public Guid Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string ConditionName
        {
            get { return _conditionName; }
            set { _conditionName = value; }
        }

        /// <summary>
        /// Returns null when no name has been set.
        /// </summary>
        public override string ToString()
        {
            return ConditionName;
        }

        /// <summary>
        /// Copies field by field; subclasses replace their reference-type members after calling
        /// this.
        /// </summary>
        public virtual object DeepClone()
        {
            return (ConditionBase)this.MemberwiseClone();
        }

        #endregion
    }
}
