namespace Xfe.View.AnalyzeBase.Data.PreV2Data
{
    /// <summary>
    /// Data and configuration tab settings as sessions before version 2 saved them.
    /// </summary>
    public class DataAndConfig : VisualizationBase
    {
    }
}
