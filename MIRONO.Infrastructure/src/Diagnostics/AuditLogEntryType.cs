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
        // Names the controller base (007) uses.
        Abort = 11,
        AssayStatus = 12,
        ErrorJustInfo = 13,
        Masterlab_Debug = 14,
        MinorError = 15,
        UserMessageDisplayed = 16,
        EndAssay = AssayEnd,
        StartAssay = AssayStart,
        // Names the controller base (007) uses.
        AssayInformation = 17,
        // Named by the audit log file manager (067).
        Critical = 18,
        // The test base (048) logs test start and end as Operational.
        Operational = Test,
        Alert = 19,
        ApplicationStartup = 20,
        ConnectDisconnect = 21,
        ERROR = 22,
        InstrumentError = 23,
        InstrumentLog = 24,
        System = 25,
        SystemError = 26,
        TemperatureError = 27,
        // The status widget (096) logs a validated kit barcode under this name.
        KitBarcode = KitValidation
    }
}
