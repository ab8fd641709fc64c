/*
 * Holds an NBQC source selection and turns it into display text, raising change notification
 * through the Prism NotificationObject base when the selection changes. Name and Description are
 * computed from the current value on each read. Name labels four sources, while Description labels
 * only the activity and CV sources.
 */
namespace MIRONO.Infrastructure.Model
{
    using Microsoft.Practices.Prism.ViewModel;

    /// <summary>
    /// Applies to NBQC History.
    /// </summary>
    public class NBQCHistoryDataType : NotificationObject
    {
        private NBQCSourceType _sourceType;

        public NBQCSourceType SourceType
        {
            get
            {
                return this._sourceType;
            }

            set
            {
                // An equal value returns early, so reapplying the same source raises no event.
                if (this._sourceType == value)
                {
                    return;
                }

                this._sourceType = value;
                // Only SourceType is announced, and Name and Description raise nothing themselves.
                this.RaisePropertyChanged(() => this.SourceType);
            }
        }

        public string Name
        {
            get
            {
                // For example, CV reads as Plate CV, and pHGainCV reads as Plate pH Gain CV.
                switch (this.SourceType)
                {
                    case NBQCSourceType.AverageRate:
                        return "Plate Activity";

                    case NBQCSourceType.CV:
                        return "Plate CV";

                    case NBQCSourceType.pHGain:
                        return "Plate pH Gain Calculated";

                    case NBQCSourceType.pHGainCV:
                        return "Plate pH Gain CV";

                    default:
                        return "???";
                }
            }
        }

        public string Description
        {
            get
            {
                switch (this.SourceType)
                {
                    case NBQCSourceType.AverageRate:
                        return "Plate Activity";

                    case NBQCSourceType.CV:
                        return "Plate CV";

                    // Only AverageRate and CV have text here; every other value returns ???.
                    default:
                        return "???";
                }
            }
        }
    }
}
