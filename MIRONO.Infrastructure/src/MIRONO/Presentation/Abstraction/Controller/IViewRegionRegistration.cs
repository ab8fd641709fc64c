namespace MIRONO.Presentation.Abstraction.Controller
{
    /// <summary>
    /// Registration interface for view-region association
    /// </summary>
    public interface IViewRegionRegistration
    {
        /// <summary>
        /// Name of the region to which the associated views will be attached.
        /// </summary>
        string RegionName { get; }
    }
}
