namespace Xfe.View.AnalyzeBase.Data.PreV2Data
{
    /// <summary>
    /// Summary tab settings as sessions before version 2 saved them.
    /// </summary>
    public class SummaryView : VisualizationBase
    {
    }
}
