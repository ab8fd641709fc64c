/*
 * Holds a CalculatedResultType selection and turns it into display text, raising change
 * notification through the Prism NotificationObject base when the selection changes. Name and
 * Description are computed from the current value on each read, and they return the same labels
 * for every value.
 */
namespace MIRONO.Infrastructure.Model
{
    using MIRONO.Client.Domain;

    using Microsoft.Practices.Prism.ViewModel;

    /// <summary>
    /// Applies to eOCR History.
    /// </summary>
    public class DataMode : NotificationObject
    {
        private CalculatedResultType _calculatedResultType;

        public CalculatedResultType CalculatedResultType
        {
            get
            {
                return this._calculatedResultType;
            }

            set
            {
                // An equal value returns early, so bindings get no event when the same selection
                // is applied again.
                if (this._calculatedResultType == value)
                {
                    return;
                }

                this._calculatedResultType = value;
                // Only CalculatedResultType is announced. Name and Description depend on it but
                // raise no event of their own.
                this.RaisePropertyChanged(() => this.CalculatedResultType);
            }
        }

        public string Name
        {
            get
            {
                switch (this.CalculatedResultType)
                {
                    case CalculatedResultType.Level:
                        return "Level";

                    case CalculatedResultType.Rate:
                        return "Rate";

                    case CalculatedResultType.PpRate:
                        return "PP Rate";

                   // Any value other than Level, Rate or PpRate displays as ??? instead of
                   // throwing.
                   default:
                        return "???";
                }
            }
        }

        /// <summary>
        /// Returns the same text as Name for every value.
        /// </summary>
        public string Description
        {
            get
            {
                switch (this.CalculatedResultType)
                {
                    case CalculatedResultType.Level:
                        return "Level";

                    case CalculatedResultType.Rate:
                        return "Rate";

                    case CalculatedResultType.PpRate:
                        return "PP Rate";

                    default:
                        return "???";
                }
            }
        }
    }
}
