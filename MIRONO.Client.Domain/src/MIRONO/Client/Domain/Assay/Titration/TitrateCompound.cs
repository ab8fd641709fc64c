/*
 * Holds one compound's titration settings and notifies bound views of some property changes
 * through the Prism NotificationObject. Concentration, condition and group details are
 * auto-properties that raise no notification. The four control flags (positive, negative, vehicle,
 * rotenone) are kept mutually exclusive and can only be turned on while the compound has at most
 * one concentration. Each change to them is pushed to every entry of TitrateConcentrations by
 * SetconcentrationsType.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Controls;
using Microsoft.Practices.Prism.ViewModel;
using System.Linq.Expressions;

namespace MIRONO.Client.Domain.Assay.Titration
{
    public class TitrateCompound : NotificationObject, ITitrateCompound
    {
        private string _compoundName;
        private byte[] _compoundColor;
        private bool _isSelected;
        private bool _isEnabled;
        private bool _isExcluded;
        private bool _isHover;

        private bool _isPositive;
        private bool _isNegative;
        private bool _isVehicle;
        private bool _isRotenone;

        /// <summary>
        /// Setting the control flags to false here changes nothing, because their setters return
        /// when the value is unchanged; IsEnabled is the only flag that starts true.
        /// </summary>
        public TitrateCompound()
        {
            HighestConcentration = 0;
            HighConcConditionName = string.Empty;

            AllConcentrations = new List<double?>();
            TitrateConcentrations = new ObservableCollection<CompoundConcentration>();
            ConcentrationUnit = string.Empty;
            ConditionNames = new List<string>();
            HighConcConditionName = string.Empty;

            AllGroupNames = new List<string>();
            AllGroups = new List<WellGroup>();
            TitrateType = TitrateSource.Injection;
            TitratePort = string.Empty;

            IsEnabled = true;
            IsExcluded = false;
            IsHover = false;
            IsSelected = false;

            IsNegativeControl = false;
            IsRotenoneControl = false;
            IsPositiveControl = false;
            IsVehicleControl = false;
        }

        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is unchanged.
        /// </summary>
        public string CompoundName
        {
            get { return (_compoundName); }
            set
            {
                _compoundName = value;
                RaisePropertyChanged(() => this.CompoundName);
            }
        }

        /// <summary>
        /// Stores the array reference as given; changing the array's bytes later raises no
        /// notification.
        /// </summary>
        public byte[] CompoundColor
        {
            get { return (_compoundColor); }
            set
            {
                _compoundColor = value;
                RaisePropertyChanged(() => CompoundColor);
            }
        }

        /// <summary>
        /// This and the auto-properties that follow raise no PropertyChanged, so views bound to
        /// them are not told of changes.
        /// </summary>
        public double? HighestConcentration { get; set; }

        public List<double?> AllConcentrations { get; set; }

        public ObservableCollection<CompoundConcentration> TitrateConcentrations { get; set; }

        public string AllConcentrationsText { get; set; }

        public string ConcentrationUnit { get; set; }

        public List<string> ConditionNames { get; set; }

        public string HighConcConditionName { get; set; }

        public List<string> AllGroupNames { get; set; }

        public List<WellGroup> AllGroups { get; set; }

        public TitrateSource TitrateType { get; set; }

        public string TitratePort { get; set; }

        /// <summary>
        /// Returning early on an equal value avoids raising PropertyChanged when nothing changed;
        /// IsEnabled, IsExcluded and IsHover follow the same pattern.
        /// </summary>
        public bool IsSelected
        {
            get { return (_isSelected); }
            set
            {
                if (_isSelected == value) return;

                _isSelected = value;
                RaisePropertyChanged(() => IsSelected);
            }
        }

        public bool IsEnabled
        {
            get { return (_isEnabled); }
            set
            {
                if (_isEnabled == value) return;

                _isEnabled = value;
                RaisePropertyChanged(() => IsEnabled);
            }
        }

        public bool IsExcluded
        {
            get { return (_isExcluded); }
            set
            {
                if (_isExcluded == value) return;

                _isExcluded = value;
                RaisePropertyChanged(() => IsExcluded);
            }
        }

        public bool IsHover
        {
            get { return (_isHover); }
            set
            {
                if (_isHover == value) return;

                _isHover = value;
                RaisePropertyChanged(() => IsHover);
            }
        }

        
        public bool IsPositiveControl
        {
            get
            {
              // Once AllConcentrations holds more than one value, the flag is forced off in the
              // field as well as in the result. That change raises no PropertyChanged and doesn't
              // reach TitrateConcentrations until a control setter next runs.
              if(AllConcentrations.Count>1)
              {
                  _isPositive = false;
              }
              return (_isPositive);
            }

            set
            {
                if (_isPositive == value) return;
                else
                {
                    // Turning the flag on is refused for a compound with several concentrations,
                    // while turning it off is always allowed; both operands of & are evaluated,
                    // with no side effect here.
                    if ((AllConcentrations.Count > 1) & value) return;
                }
                // Clearing the other flags through their setters lets each raise its own
                // notification. With IsVehicleControl true, setting IsPositiveControl true first
                // runs the vehicle setter with false, which finds the other flags already false,
                // clears vehicle and pushes all-false to the concentrations; positive is then set
                // and pushed, leaving exactly one flag on.
                IsVehicleControl = false;
                IsRotenoneControl= false;
                IsNegativeControl = false;
              
                _isPositive = value;
                // Runs after the field is set, so the concentrations receive the new combination
                // of flags.
                SetconcentrationsType();
                RaisePropertyChanged(() => IsPositiveControl);
            }
        }

        /// <summary>
        /// Follows the same rules as IsPositiveControl, clearing the other three flags;
        /// IsVehicleControl and IsRotenoneControl below do the same.
        /// </summary>
        public bool IsNegativeControl
        {
            get {
                if (AllConcentrations.Count > 1)
                {
                    _isNegative = false;
                }
                return (_isNegative);
            }
            set
            {
                if (_isNegative == value) return;
                else
                {
                    if ((AllConcentrations.Count > 1) & value) return;
                }
                IsVehicleControl = false;               
                IsPositiveControl = false;
                IsRotenoneControl = false;
                _isNegative = value;
                SetconcentrationsType();
                RaisePropertyChanged(() => IsNegativeControl);
            }
        }

        public bool IsVehicleControl
        {
            get {
                if (AllConcentrations.Count > 1)
                {
                    _isVehicle = false;
                }
                return (_isVehicle);
            }
            set
            {
                if (_isVehicle == value) return;
                else
                {
                    if ((AllConcentrations.Count > 1) & value) return;
                }
                IsRotenoneControl = false;
                IsPositiveControl = false;
                IsNegativeControl = false;
                _isVehicle = value;
                SetconcentrationsType();
                RaisePropertyChanged(() => IsVehicleControl);
            }
        }

        public bool IsRotenoneControl
        {
            get {
                if (AllConcentrations.Count > 1)
                {
                    _isRotenone = false;
                }
                return (_isRotenone);
            }
            set
            {
                if (_isRotenone == value) return;
                else
                {
                    if ((AllConcentrations.Count > 1) & value) return;
                }
                IsVehicleControl = false;
                IsPositiveControl = false;
                IsNegativeControl = false;
                _isRotenone = value;
                SetconcentrationsType();
                RaisePropertyChanged(() => IsRotenoneControl);
            }
        }

        /// <summary>
        /// Copies the compound's four control flags onto each concentration. It reads them through
        /// the getters, so with more than one concentration every entry receives false for all
        /// four.
        /// </summary>
        private void SetconcentrationsType()
        {
            foreach (CompoundConcentration con in TitrateConcentrations)
            {
                con.IsRotenoneControl = IsRotenoneControl;
                con.IsNegativeControl = IsNegativeControl;
                con.IsPositiveControl = IsPositiveControl;
                con.IsVehicleControl = IsVehicleControl;
            }
                
        }
    }
}
