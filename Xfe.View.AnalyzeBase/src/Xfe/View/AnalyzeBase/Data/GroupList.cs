using Xfe.View.AnalyzeBase.ViewModel;

namespace Xfe.View.AnalyzeBase.Data
{
    /// <summary>
    /// Saved group list settings, read back by LoadGroupBox.
    /// </summary>
    public class GroupList
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GroupList"/> class.
        /// </summary>
        public GroupList()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupList" /> class.
        /// </summary>
        /// <param name="view">The view.</param>
        public GroupList(AnalyzeBaseViewModel view)
        {
            ShowDetails = view.ShowGroupDetails;
        }

        /// <summary>
        /// Gets or sets a value indicating whether [show details].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [show details]; otherwise, <c>false</c>.
        /// </value>
        public bool ShowDetails { get; set; }
    }
}
