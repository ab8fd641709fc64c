namespace MIRONO.Infrastructure.Interfaces.ChartOptions
{
    /// <summary>The options dialog of the dose-response graph (the view type the dose chart options open).</summary>
    public interface IDoseGraphOptionsWindow
    {
    }
}
