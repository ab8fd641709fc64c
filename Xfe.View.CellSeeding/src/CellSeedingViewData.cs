/*
 * Adds no members to VisualizationBase; both constructors forward to it, one passing a view model.
 */
using Xfe.View.AnalyzeBase.Data;

namespace Xfe.View.CellSeeding
{
    public class CellSeedingViewData : VisualizationBase
    {
        #region Constructors
        public CellSeedingViewData() { }

        public CellSeedingViewData(VisualizationViewModel vm) : base(vm) { }
        #endregion
    }
}
