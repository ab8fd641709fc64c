using MIRONO.Client.Domain.Assay.Strategies;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Presentation.Controls;

namespace Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions
{
    /// <summary>
    /// Conditions view model
    /// </summary>
    public class VariablesConditionsViewModel : AssayBaseViewModel
    {
        #region .:: Constructors ::.

        /// <summary>
        /// Initializes a new instance of the <see cref="VariablesConditionsViewModel" /> class.
        /// </summary>
        /// <param name="xfeAssay">The XFE assay.</param>
        /// <param name="assayStrategies">The assay strategies.</param>
        public VariablesConditionsViewModel(IXfeAssay xfeAssay, StrategyBase assayStrategies):base(xfeAssay)
        {
            // The assayStrategies argument is not used. The view model always starts from a new
            // AssayStrategiesViewModel built from the assay alone.
            _assayStrategy = new AssayStrategiesViewModel(xfeAssay);
        }

        #endregion .:: Constructors ::.

        #region .:: Properties ::.

        #region .:: Active conditions properties ::.

        /// <summary>
        ///     Gets or sets the assay strategy.
        /// </summary>
        /// <value>The assay strategy.</value>
        public AssayStrategiesViewModel AssayStrategy
        {
            get { return _assayStrategy; }
            set
            {
                // Compares by reference, so setting the same instance raises no change.
                if (ReferenceEquals(_assayStrategy, value))
                    return;

                _assayStrategy = value;
                RaisePropertyChanged(() => AssayStrategy);
            }
        }

        /// <summary>
        /// Gets or sets the active condition.
        /// </summary>
        /// <value>The active condition.</value>
        public IViewModel ActiveCondition
        {
            get
            {
                return _activeCondition;
            }
            set
            {
                // Raises the change on every set, even when the value is the same.
                _activeCondition = value;
                RaisePropertyChanged(() => ActiveCondition);
            }
        }
        #endregion .:: Active conditions properties ::.
        #endregion .:: Properties ::.

        #region .:: Fields ::.
        private AssayStrategiesViewModel _assayStrategy;
        private IViewModel _activeCondition;
        #endregion .:: Fields ::.
    }
}
