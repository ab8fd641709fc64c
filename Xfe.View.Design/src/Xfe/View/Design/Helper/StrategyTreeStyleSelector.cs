namespace Xfe.View.Design.Helper
{
    using Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions;

    /// <summary>
    /// The strategy tree style selector.
    /// </summary>
    public class StrategyTreeStyleSelector : System.Windows.Controls.StyleSelector
    {
        #region Public Methods and Operators

        /// <summary>
        /// The select style.
        /// </summary>
        /// <param name="item">
        /// The item.
        /// </param>
        /// <param name="container">
        /// The container.
        /// </param>
        /// <returns>
        /// The <see cref="System.Windows.Style"/>.
        /// </returns>
        public override System.Windows.Style SelectStyle(object item, System.Windows.DependencyObject container)
        {
            // Condition items are checked before strategy items, so a type matching both gets the
            // condition style.
            if (item is ConditionBaseViewModel)
            {
                return System.Windows.Application.Current.TryFindResource("ConditionTreeItemStyle") as System.Windows.Style;
            }

            if (item is StrategyBaseViewModel)
            {
                return System.Windows.Application.Current.TryFindResource("StrategyTreeItemStyle") as System.Windows.Style;
            }

            // Null leaves the container with its default style. A missing resource key also yields
            // null rather than throwing.
            return null;
        }

        #endregion
    }
}
