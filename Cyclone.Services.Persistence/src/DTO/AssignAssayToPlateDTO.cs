/*
 * Carries a plate barcode and an assay name as one plain data record.
 */
namespace Cyclone.Services.Persistence.DTO
{
    public class AssignAssayToPlateDTO
    {
        public string Barcode { get; set; }
        public string AssayName { get; set; }
    }
}
