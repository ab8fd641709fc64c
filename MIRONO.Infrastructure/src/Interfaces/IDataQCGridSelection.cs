namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// Definition for elements of a data analysis test grid.
    /// </summary>
    public interface IDataQCGridSelection
    {
        /// <summary>
        /// Name of the tab the grid is on.
        /// </summary>
        string TabName { get; set; }

        /// <summary>
        /// Flag indicating if the grid is currently visible.
        /// </summary>
        bool TabVisible { get; set; }

        /// <summary>
        /// Flag indicating if the grid is the currently selected one.
        /// </summary>
        bool IsCurrent { get; set; }
    }
}
