namespace Xfe.View.AnalyzeBase.Data.PreV2Data
{
    /// <summary>
    /// OCR versus ECAR tab settings as sessions before version 2 saved them.
    /// </summary>
    public class OcrVEcar : VisualizationBase
    {
    }
}
