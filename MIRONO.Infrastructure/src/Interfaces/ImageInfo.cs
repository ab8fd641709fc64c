/*
 * Image set kinds with Unspecified as zero, and bit flags for image review state.
 */
using System;
using System.Xml.Serialization;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Infrastructure.Interfaces
{
    public enum ImageSetType
    {
        Unspecified = 0,
        Brightfield,
        Fluorescent,
        PhaseContrast,
        Darkfield
    };

    /// <summary>
    /// Values combine bitwise: Attention | Acceptable gives 3, and None is 0.
    /// </summary>
    [Flags]
    public enum ImageFlags
    {
        None = 0,
        Attention = 1,
        Acceptable = 2,
    };
}
