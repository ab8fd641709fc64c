namespace MIRONO.Infrastructure.Interfaces.ChartOptions
{
    /// <summary>The options dialog of the cell seeding graphs (the view type the OCR and ECAR seeding-density chart options open).</summary>
    public interface ICellSeedingGraphOptionsWindow
    {
    }
}
