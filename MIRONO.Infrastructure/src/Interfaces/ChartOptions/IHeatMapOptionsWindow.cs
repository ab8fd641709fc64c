namespace MIRONO.Infrastructure.Interfaces.ChartOptions
{
    /// <summary>The heat map options dialog (the view type the heat map options open).</summary>
    public interface IHeatMapOptionsWindow
    {
    }
}
