/*
 * Holds a SourceType selection and turns it into display text, raising change notification through
 * the Prism NotificationObject base when the selection changes. Name and Description are computed
 * from the current value on each read, and they give identical text for every value.
 */
namespace MIRONO.Infrastructure.Model
{
    using MIRONO.Client.Domain;

    using Microsoft.Practices.Prism.ViewModel;

    /// <summary>
    /// Applies to eOCR History and eOCR Execution.
    /// </summary>
    public class DisplayMode : NotificationObject
    {
        private SourceType _sourceType;

        public SourceType SourceType
        {
            get
            {
                return this._sourceType;
            }

            set
            {
                // An equal value returns early, so reapplying the current source raises no event.
                if (this._sourceType == value)
                {
                    return;
                }

                this._sourceType = value;
                // Only SourceType is announced; the computed Name and Description raise nothing
                // themselves.
                this.RaisePropertyChanged(() => this.SourceType);
            }
        }

        public string Name
        {
            get
            {
                switch (this.SourceType)
                {
                    // Unknown displays as None rather than as its own enum name.
                    case SourceType.Unknown:
                        return "None";
                    case SourceType.Well:
                        return "Well";
                    case SourceType.Group:
                        return "Group";
                    // Any value other than the three listed shows as ??? instead of throwing.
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
                    case SourceType.Unknown:
                        return "None";
                    case SourceType.Well:
                        return "Well";
                    case SourceType.Group:
                        return "Group";
                    default:
                        return "???";
                }
            }
        }
    }
}
