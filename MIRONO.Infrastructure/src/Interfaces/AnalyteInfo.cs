namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// Analyte description stored with a cartridge barcode.
    /// </summary>
    public struct AnalyteInfo
    {
        /// <summary>
        /// Stored with the cartridge barcode; Target and the Variable fields hold text values for
        /// this analyte.
        /// </summary>
        public AnalyteType Type;
        public string Variable0;
        public string Variable1;
        public string Variable2;
        public string Variable3;
        public string Target;
    }
}
