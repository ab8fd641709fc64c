/*
 * A kit barcode record with a name, a usage cap and a serializable dictionary of KitUsageInfo
 * entries keyed by string.
 */
using MIRONO.Infrastructure.Helpers;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface IKitBarcodeInfo
    {
        string Barcode { get; set; }
        string Name { get; set; }
        int MaxUsage { get; set; }
        SerializableDictionary<string, KitUsageInfo> Usage { get; set; }
    }

    /// <summary>
    /// Counts how many times a kit was used.
    /// </summary>
    public interface IKitUsageInfo 
    {
        int NumberOfTimesUsed { get; set; }
    }
}
