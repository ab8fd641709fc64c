namespace Xfe.View.AnalyzeBase.Data.PreV2Data
{
    /// <summary>
    /// Plate view tab settings as sessions before version 2 saved them.
    /// </summary>
    public class PlateViewData : VisualizationBase
    {
    }
}
