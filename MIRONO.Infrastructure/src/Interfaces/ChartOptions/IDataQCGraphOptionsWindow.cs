namespace MIRONO.Infrastructure.Interfaces.ChartOptions
{
    /// <summary>The options dialog of the data QC graph (the view type the data QC options' chart options open).</summary>
    public interface IDataQCGraphOptionsWindow
    {
    }
}
