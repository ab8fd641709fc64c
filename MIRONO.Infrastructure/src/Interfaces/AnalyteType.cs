/*
 * Cartridge analyte kinds. A, B, C, X and F carry Description texts, while BufferFactor, CO2, O2
 * and pH have none.
 */
using System.ComponentModel;

namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// Analyte types measured by a cartridge.
    /// </summary>
    public enum AnalyteType
    {
        [Description("O2")]
        A = 0,
        [Description("PH")]
        B = 1,
        [Description("CO2")]
        C = 2,
        [Description("Unknown")]
        X = 3,
        [Description("PER")]
        F = 4,
        BufferFactor = 5,
        CO2 = 6,
        O2 = 7,
        pH = 8
    }
}
