/*
 * A change-notifying model of a named horizontal band with a start, an end and a border type, plus
 * a free-form Tag and a Description. Each notified property stores the new value in its backing
 * field and raises PropertyChanged only when that value differs from the stored one. Tag and
 * Description are plain auto-properties and raise nothing, so a view bound to them is not told
 * when they change.
 */
namespace MIRONO.Infrastructure.Model
{
    using Microsoft.Practices.Prism.ViewModel;

    using MIRONO.Infrastructure.Interfaces;

    public class HorizontalDisplayStrip : NotificationObject, IHorizontalDisplayStrip
    {
        private string _name;

        private string _displayName;

        private double _start;

        private double _end;

        private int _borderType;

        /// <summary>
        /// Holds any caller-defined object; this class never reads it.
        /// </summary>
        public object Tag { get; set; }

        public string Description { get; set; }

        public string Name
        {
            get
            {
                return this._name;
            }

            set
            {
                // String == compares by value, so assigning equal text raises no event.
                if (this._name == value)
                {
                    return;
                }

                this._name = value;
                this.RaisePropertyChanged(() => this.Name);
            }
        }

        public string DisplayName
        {
            get
            {
                return this._displayName;
            }

            set
            {
                if (this._displayName == value)
                {
                    return;
                }

                this._displayName = value;
                this.RaisePropertyChanged(() => this.DisplayName);
            }
        }

        public double Start
        {
            get
            {
                return this._start;
            }

            set
            {
                // Double equality is exact, so any difference, even a tiny rounding one, counts as
                // a change. NaN never equals itself, so assigning NaN raises an event every time.
                if (this._start == value)
                {
                    return;
                }

                this._start = value;
                this.RaisePropertyChanged(() => this.Start);
            }
        }

        public double End
        {
            get
            {
                return this._end;
            }

            // Nothing here keeps End at or after Start, so the two can be set in any order.
            set
            {
                if (this._end == value)
                {
                    return;
                }

                this._end = value;
                this.RaisePropertyChanged(() => this.End);
            }
        }

        /// <summary>
        /// A bare int to which this class gives no meaning; each distinct new value raises one
        /// event.
        /// </summary>
        public int BorderType
        {
            get
            {
                return this._borderType;
            }

            set
            {
                if (this._borderType == value)
                {
                    return;
                }

                this._borderType = value;
                this.RaisePropertyChanged(() => this.BorderType);
            }
        }
    }
}
