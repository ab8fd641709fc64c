namespace Xfe.View.AnalyzeBase.Data
{
    /// <summary>
    /// Saved plate grid settings, read back by LoadPlateGrid.
    /// </summary>
    public class PlateGrid
    {
        public PlateGrid()
        {
        }

        public PlateGrid(AnalyzeBaseViewModel view)
        {
        }
    }
}
