/*
 * Holds a chosen NBQC time period, exposed as SourceType, and turns it into display text for a
 * history view. Setting a different value stores it and raises change notification for SourceType,
 * while Name and Description are recomputed from it on every read. Both cover five periods, two
 * counted in tests and three in time, and return ??? for anything else.
 */
namespace MIRONO.Infrastructure.Model
{
    using Microsoft.Practices.Prism.ViewModel;

    /// <summary>
    /// Applies to NBQC History.
    /// </summary>
    public class NBQCHistoryTimePeriod : NotificationObject
    {
        private NBQCTimePeriod _sourceType;

        public NBQCTimePeriod SourceType
        {
            get
            {
                return this._sourceType;
            }

            set
            {
                // An equal value returns early, so choosing the same period again raises no event.
                if (this._sourceType == value)
                {
                    return;
                }

                _sourceType = value;
                // Name and Description depend on SourceType but raise no event of their own.
                this.RaisePropertyChanged(() => this.SourceType);
            }
        }

        public string Name
        {
            get
            {
                // For example, TwentyTests reads as Last 20 Tests and LastNinetyDays reads as Last
                // 90 Days.
                switch (this.SourceType)
                {
                    case NBQCTimePeriod.TenTests:
                        return "Last 10 Tests";

                    case NBQCTimePeriod.TwentyTests:
                        return "Last 20 Tests";

                    case NBQCTimePeriod.LastNinetyDays:
                        return "Last 90 Days";

                    case NBQCTimePeriod.LastYear:
                        return "Last Year";

                    case NBQCTimePeriod.All:
                        return "All";

                    // Unlisted values show ??? rather than throwing.
                    default:
                        return "???";
                }
            }
        }

        /// <summary>
        /// Covers the same five periods as Name, with the same ??? fallback.
        /// </summary>
        public string Description
        {
            get
            {
                switch (this.SourceType)
                {
                    case NBQCTimePeriod.TenTests:
                        return "Last 10 Tests";

                    case NBQCTimePeriod.TwentyTests:
                        return "Last 20 Tests";

                    case NBQCTimePeriod.LastNinetyDays:
                        return "Last 90 Days'";

                    case NBQCTimePeriod.LastYear:
                        return "Last Year";

                    case NBQCTimePeriod.All:
                        return "All'";

                    default:
                        return "???";
                }
            }
        }
    }
}
