/*
 * Models periods on a time axis shown in a view. The abstract DisplayPeriod holds the start,
 * duration, index and display flags, and raises change notifications through Prism's
 * NotificationObject. Its two subclasses supply Description: an injection period falls back to
 * text built from Start unless SetDescription has given one, and a measurement period reuses
 * DisplayName. Only the properties with backing fields notify, and each one notifies only when the
 * new value differs. Auto-properties such as Duration, DisplayName and IsSelected change silently,
 * and the derived End, IsEnabled and Description never raise a notification of their own.
 */
using System;
using MIRONO.Infrastructure.Interfaces;
using Microsoft.Practices.Prism.ViewModel;

namespace MIRONO.Presentation.Infrastructure.Model
{
    public abstract class DisplayPeriod : NotificationObject, IDisplayPeriod
    {
        #region Private Fields

        private bool _isEstimated;
        private string _name;
        private double _start;

        private System.Windows.Thickness _labelMargin;
        private bool _hasOccurred;
        private bool _isInjection;
        private bool _isBaseline;
        private int _displayOption;

        #endregion Private Fields

        /// <summary>
        /// Both values equal the field defaults, so the setters return early here and no
        /// PropertyChanged is raised during construction.
        /// </summary>
        protected DisplayPeriod()
        {
            HasOccurred = false;
            DisplayOption = 0;
        }

        #region Public Properties

        public int DisplayIndex { get; set; }
        public int IndexPosition { get; set; }

        /// <summary>
        /// End is computed on each read and never stored. For example, Start 12.5 and Duration 3
        /// give 15.5. Changing Start or Duration raises no notification for End.
        /// </summary>
        public double End
        {
            get
            {
                return Start + Duration;
            }
        }

        public double Duration { get; set; }

        public object Tag { get; set; }
        public string DisplayName { get; set; }

        public int ProtocolIndex { get; set; }

        public int CycleCommand { get; set; }

        public bool IsSelected { get; set; }

        public bool IsBaseline
        {
            get { return this._isBaseline; }
            set
            {
                if (this._isBaseline == value)
                {
                    return;
                }
                else
                {
                    this._isBaseline = value;
                    this.RaisePropertyChanged(() => this.IsBaseline);
                }
            }
        }

        public bool IsEstimated
        {
            get { return this._isEstimated; }
            set
            {
                if (this._isEstimated == value)
                {
                    return;
                }
                else
                {
                    this._isEstimated = value;
                    this.RaisePropertyChanged(() => this.IsEstimated);
                }
            }
        }

        /// <summary>
        /// A period is enabled when CycleCommand is zero or more, so the default 0 counts as
        /// enabled and any negative command disables it.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return this.CycleCommand >= 0;
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                if (this._name == value)
                {
                    return;
                }
                else
                {
                    this._name = value;
                    this.RaisePropertyChanged(() => this.Name);
                }
            }
        }

        /// <summary>
        /// The setter compares doubles with ==, and NaN never equals itself, so assigning NaN again
        /// raises PropertyChanged each time.
        /// </summary>
        public double Start
        {
            get { return _start; }
            set
            {
                if (this._start == value)
                {
                    return;
                }
                else
                {
                    this._start = value;
                    this.RaisePropertyChanged(() => this.Start);
                }
            }
        }

        public System.Windows.Thickness LabelMargin
        {
            get { return this._labelMargin; }
            set
            {
                // Thickness equality compares all four sides, so assigning a new Thickness with
                // the same sides raises nothing.
                if (this._labelMargin == value)
                {
                    return;
                }
                else
                {
                    this._labelMargin = value;
                    this.RaisePropertyChanged(() => this.LabelMargin);
                }
            }
        }

        public bool HasOccurred
        {
            get { return this._hasOccurred; }
            set
            {
                if (this._hasOccurred == value)
                {
                    return;
                }
                else
                {
                    this._hasOccurred = value;
                    this.RaisePropertyChanged(() => this.HasOccurred);
                }
            }
        }

        public bool IsInjection
        {
            get { return this._isInjection; }
            set
            {
                if (this._isInjection == value)
                {
                    return;
                }
                else
                {
                    this._isInjection = value;
                    this.RaisePropertyChanged(() => this.IsInjection);
                }
            }
        }

        public int DisplayOption
        {
            get
            {
                return this._displayOption;
            }
            set
            {
                if (this._displayOption == value)
                {
                    return;
                }
                else
                {
                    this._displayOption = value;
                    this.RaisePropertyChanged(() => this.DisplayOption);
                }
            }
        }

        public abstract string Description { get; }
        #endregion Public Properties
    }

    /// <summary>
    /// Injection period with a Port number. Its Description is the text set through SetDescription
    /// or, when none is usable, a default built from Start.
    /// </summary>
    public class InjectionDisplayPeriod : DisplayPeriod
    {
        private string _description;

        public InjectionDisplayPeriod()
        {
            _description = string.Empty;
        }

        public override string Description
        {
            get
            {
                // Null, empty or whitespace-only text counts as unset, so SetDescription(" ") or
                // SetDescription(null) brings back the generated text.
                if (!string.IsNullOrWhiteSpace(_description)) return _description;

                // Start is formatted with two decimals in the current culture. For example, Start
                // 3.456 gives "Injection  3.46", with both spaces kept.
                return String.Format("Injection  {0:F2}", this.Start);

            }
        }

        /// <summary>
        /// Changing the text raises no PropertyChanged for Description, so a bound view shows the
        /// new text only after it reads the property again.
        /// </summary>
        public void SetDescription(string description)
        {
            _description = description;
        }

        public int Port { get; set; }

    }

    /// <summary>
    /// Measurement period; its Description is its display name.
    /// </summary>
    public class MeasurementDisplayPeriod : DisplayPeriod
    {
        public override string Description
        {
            get { return DisplayName; }
        }
    }
}
