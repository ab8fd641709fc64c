namespace MIRONO.Infrastructure.Interfaces.Services
{
    /// <summary>
    /// Extracts the OCR, pH and ECAR data of an assay for the data-QC tests; configured by the caller,
    /// who knows whether background correction and normalization apply.
    /// </summary>
    public interface IDataQCCalculator
    {
    }
}
