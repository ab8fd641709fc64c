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
        INST_24_2_4P = 8,
        // Names the controller base (007) uses.
        DESCRIPTOR_WAVEORACLE1D = 9,
        DESCRIPTOR_WAVEORACLE2D = 10,
        Edge = 11,
        InstrumentDescriptorXf24 = 12,
        InstrumentDescriptorXfSt = 13,
        InstrumentDescriptorXfe24 = 14,
        InstrumentDescriptorXfe24p = 15,
        InstrumentDescriptorXfe96 = 16,
        InstrumentDescriptorXfe96p = 17,
        InstrumentDescriptorXfp24 = 18,
        InstrumentDescriptorXfp96 = 19,
        OrionLight = 20,
        OrionPro = 21,
        P4Plus = 22,
        P4PlusIVD = 23,
        Plasma_150pt3 = 24,
        Plasma_150pt6 = 25,
        Templit = 26,
        Unknown = 27,
        V2 = 28,
        V2E = 29,
        V2ES = 30,
        V3 = 31,
        V3IVD = 32,
        V3L = 33,
        Ventana = 34,
        XFE = 35,
        XFE_PlusPP = 36,
        XFe24Controller = 37,
        XFe8Controller = 38,
        XFe8Extracellular = 39,
        XFe8eController = 40,
        XFe96 = 41,
        XFe96Controller = 42,
        XFeExtraCellController = 43,
        XFp24Controller = 44,
        XFp96Controller = 45,
        XT = 46,
        InstrumentDescriptorNoHardware = INST_None,
    }
}
