namespace MIRONO.Infrastructure.Diagnostics
{
    /// <summary>
    /// Only Connection has an explicit value. The rest count up from 0, so inserting a member
    /// renumbers every later entry.
    /// </summary>
    public enum AuditLogEntryType
    {
        Connection = 0,
        AssayStart,
        Calibration,
        Error,
        Temperature,
        Maintenance,
        AssayEnd,
        Test,
        Warning,
        Export,
        KitValidation,
    }
}
