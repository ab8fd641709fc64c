namespace MIRONO.Infrastructure.Interfaces.Services
{
    /// <summary>
    /// Values are explicit, so existing members can be renamed without changing their numbers.
    /// </summary>
    public enum InstrumentDescriptor
    {
        /// <summary>
        /// Zero maps to INST_None, so an uninitialized value reads as no instrument.
        /// </summary>
        INST_None = 0,
        INST_96_2_4 = 1,
        INST_24_2_4 = 2,
        INST_24_3_4 = 3,
        INST_8_1_4 = 4,
        INST_8_2_4 = 5,
        INST_8_2_4E = 6,
        INST_96_2_4P = 7,
        INST_24_2_4P = 8
    }
}
