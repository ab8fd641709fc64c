/*
 * Describes one selectable calculation for the views: a CalculationType, names derived from it,
 * two classifications computed from it, and three status flags. The setters raise a change
 * notification only when the value actually changes. Name, Description, PercentageLabel, IsLevel
 * and Analyte are computed from CalculationType on every read and raise no notification of their
 * own, so views bound to them must re-read them when CalculationType is announced.
 */
namespace MIRONO.Infrastructure.Model
{
    using MIRONO.Client.Domain;
    using MIRONO.Infrastructure.Interfaces.Services;

    using Microsoft.Practices.Prism.ViewModel;

    /// <summary>
    /// A data type the views offer (a rate or a level); the analyte is the sensor it is read from.
    /// </summary>
    public class CalculationDataType : NotificationObject, ICalculationDataType
    {
        private CalculationType _calculationType;
        /// <summary>
        /// Starts as available, so a new instance is offered until something sets it false.
        /// </summary>
        private bool _isAvailable = true;
        private bool _hasErrors;
        private bool _hasWarnings;

        public CalculationType CalculationType
        {
            get { return this._calculationType; }
            set
            {
                // Setting the same value again returns here without a notification, so bound views
                // refresh once per real change.
                if (this._calculationType == value)
                {
                    return;
                }

                this._calculationType = value;
                this.RaisePropertyChanged(() => this.CalculationType);
            }
        }

        public string Name
        {
            // Uses the enum member's name: CalculationType.Ecar gives "Ecar", which in turn gives
            // the PercentageLabel "Ecar (% Baseline)".
            get { return this.CalculationType.ToString(); }
        }

        public string Description
        {
            get { return this.Name; }
        }

        /// <summary>
        /// The axis title when the values are shown as a percentage of the baseline.
        /// </summary>
        public string PercentageLabel
        {
            get { return this.Description + " (% Baseline)"; }
        }

        public string Icon
        {
            // Always empty; no data type carries an icon.
            get { return string.Empty; }
        }

        /// <summary>
        /// Levels are the sensor readings themselves; every other type is derived from them.
        /// </summary>
        public bool IsLevel
        {
            get
            {
                // Any type not listed here, such as Ecar or a rate, counts as derived.
                switch (this.CalculationType)
                {
                    case CalculationType.O2:
                    case CalculationType.pH:
                    case CalculationType.Level:
                    case CalculationType.OxygenLevel:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Oxygen types are read from the O2 sensor; acidification and proton efflux types from
        /// the pH sensor.
        /// </summary>
        public CalculationType Analyte
        {
            get
            {
                // pH maps to itself and O2 falls to the default. Any type not in this list is
                // treated as oxygen, so a new pH-based CalculationType must be added here or it
                // will be read from the O2 sensor.
                switch (this.CalculationType)
                {
                    case CalculationType.pH:
                    case CalculationType.Ecar:
                    case CalculationType.Per:
                    case CalculationType.Ppr:
                    case CalculationType.AcidificationRate:
                    case CalculationType.EcarRate:
                    case CalculationType.PHSlope:
                    case CalculationType.BufferFactor:
                    case CalculationType.ProtonEfflux:
                    case CalculationType.ProtonExcretionRate:
                    case CalculationType.ProtonFluxRate:
                        return CalculationType.pH;
                    default:
                        return CalculationType.O2;
                }
            }
        }

        public bool IsAvailable
        {
            get { return this._isAvailable; }
            set
            {
                if (this._isAvailable == value)
                {
                    return;
                }

                this._isAvailable = value;
                this.RaisePropertyChanged(() => this.IsAvailable);
            }
        }

        public bool HasErrors
        {
            get { return this._hasErrors; }
            set
            {
                if (this._hasErrors == value)
                {
                    return;
                }

                this._hasErrors = value;
                this.RaisePropertyChanged(() => this.HasErrors);
            }
        }

        public bool HasWarnings
        {
            get { return this._hasWarnings; }
            set
            {
                if (this._hasWarnings == value)
                {
                    return;
                }

                this._hasWarnings = value;
                this.RaisePropertyChanged(() => this.HasWarnings);
            }
        }
    }
}
