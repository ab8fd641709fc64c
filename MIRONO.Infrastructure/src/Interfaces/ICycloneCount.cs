namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// Define the contract for a Cyclone plate count result.
    /// </summary>
    public interface ICycloneCount
    {
        /// <summary>
        /// The unique identifier of the scanned plate.
        /// </summary>
        string PlateID { get; }

        /// <summary>
        /// Name of this particular count.
        /// </summary>
        string Label { get; set; }

        /// <summary>
        /// Number of cells found in the plate.
        /// </summary>
        long CellCount { get; set; }

        /// <summary>
        /// Additional notes related to the plate count.
        /// </summary>
        string Notes { get; set; }

        /// <summary>
        /// Unique identifier of the plate count in the service database.
        /// </summary>
        long ID { get; set; }
    }
}
