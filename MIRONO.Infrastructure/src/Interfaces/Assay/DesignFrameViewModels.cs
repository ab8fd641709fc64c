namespace MIRONO.Infrastructure.Interfaces.Assay
{
    /// <summary>The view model of a standard assay's design frame; the design frame view imports it.</summary>
    public interface IDesignFrameViewModel
    {
    }

    /// <summary>The view model of a QC assay's design frame; the QC design frame view imports it.</summary>
    public interface IQCAssayDesignFrameViewModel
    {
    }

    /// <summary>A part of an assay design's summary page.</summary>
    public interface IAssaySummaryViewModel
    {
    }
}
