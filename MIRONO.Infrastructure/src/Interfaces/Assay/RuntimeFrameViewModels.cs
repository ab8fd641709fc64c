namespace MIRONO.Infrastructure.Interfaces.Assay
{
    /// <summary>The view model of an assay's run (monitor) frame; the runtime frame view imports it.</summary>
    public interface IRuntimeFrameViewModel
    {
        string AssayId { get; }
    }
}
