namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    /// <summary>
    /// Links an assay name to a plate identified by its barcode.
    /// </summary>
    public interface IAssignAssayToPlateDB : IQueryContexts
    {
        /// <summary>
        /// Assign a named Assay to a Plate
        /// </summary>
        /// <param name="barcode">Barcode</param>
        /// <param name="assayname">Assay Name</param>
        void AssignAssayToPlate(string barcode, string assayname);
    }
}
