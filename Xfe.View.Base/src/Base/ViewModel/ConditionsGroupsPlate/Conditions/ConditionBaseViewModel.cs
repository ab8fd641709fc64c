using System.Linq;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Infrastructure.Interfaces;
using Xfe.View.Base.Events;

namespace Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions
{
    /// <summary>
    /// Base view model that exposes one condition's name and lock state for editing and tells the
    /// owning strategy's listeners when the name changes.
    /// </summary>
    public abstract class ConditionBaseViewModel : AssayBaseViewModel
    {
        private readonly ConditionBase _condition;

        protected ConditionBaseViewModel(IXfeAssay xfeAssay, ConditionBase condition)
            : base(xfeAssay)
        {
            _condition = condition;
        }

        /// <summary>
        /// ConditionBase class under test
        /// </summary>
        public ConditionBase Condition { get { return _condition; } }

        /// <summary>
        /// StrategyBaseViewModel that created this object (circular reference for easy updates)
        /// </summary>
        public StrategyBaseViewModel ParentStrategyViewModel { get; set; }

        /// <summary>
        /// ConditionName of the Condition under test
        /// </summary>
        public string ConditionName
        {
            get { return Condition.ConditionName; }
            set
            {
                // Setting the same name returns early, so no warning, property change or rename
                // event is raised.
                if (Condition.ConditionName == value)
                    return;

                // Check if Name is being used
                if (ParentStrategyViewModel._assayStrategy.Conditions.Any(c => c.ConditionName == value))
                {
                    // The warning stops the rename: the duplicate name is not assigned or
                    // published. Requires ParentStrategyViewModel to be set before the
                    // name is edited.
                    DialogService.ShowWarning("Name in Use",
                        "The name you have entered is already being used. Please enter a unique name.", "Ok");
                    return;
                }


                Condition.ConditionName = value;
                RaisePropertyChanged(() => ConditionName);
                // Publishes the whole parent strategy so other screens can refresh after a rename.
                EventAggregator.GetEvent<StrategyNameChangeEvent>().Publish(ParentStrategyViewModel._assayStrategy);
            }
        }

        /// <summary>
        /// IsLocked of the Condition under test
        /// </summary>
        public bool IsLocked
        {
            get
            {
                return _condition.IsLocked;
            }
            set
            {
                // Skipping an unchanged value avoids raising a redundant property change.
                if (_condition.IsLocked == value)
                    return;

                _condition.IsLocked = value;

                RaisePropertyChanged(() => IsLocked);
            }
        }

        /// <summary>
        /// Gets a value indicating if adding new conditions is allowed
        /// </summary>
        public bool HideAddButton => false;

        public override void Dispose()
        {
        }

    }
}
