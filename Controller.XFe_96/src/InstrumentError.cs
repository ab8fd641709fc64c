namespace Controller.XFe_96
{
    /// <summary>
    /// Names of the codes that MonitorInstrument leaves in MonitoringError when it stops an action.
    /// </summary>
    public static class InstrumentError
    {
        public const int CommunicationError = 1;
        public const int ScanCanceled = 2;
        public const int MotorError = 3;
    }
}
