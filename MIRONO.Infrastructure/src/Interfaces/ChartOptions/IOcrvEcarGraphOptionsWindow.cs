namespace MIRONO.Infrastructure.Interfaces.ChartOptions
{
    /// <summary>The options dialog of the OCR vs. ECAR graph (the view type its chart options open).</summary>
    public interface IOcrvEcarGraphOptionsWindow
    {
    }
}
