namespace MIRONO.Infrastructure.Interfaces.Assay
{
    /// <summary>
    /// Interface for classes containing the Viewmodel of Design Data views
    /// </summary>
    public interface IVisualizationData : IViewModel
    {
        string Icon { get; }
        /// <summary>
        /// SetAssay supplies the assay whose data this view model shows.
        /// </summary>
        void SetAssay(IXfeAssay IXfeAssay);
        /// <summary>
        /// SkipNormalization is read-only, so it cannot be set through this interface.
        /// </summary>
        bool SkipNormalization { get; }
        void SetNormalizationValues(System.Collections.Generic.List<double> values);
        double NormalizationFactor { get; set; }
    }
}
