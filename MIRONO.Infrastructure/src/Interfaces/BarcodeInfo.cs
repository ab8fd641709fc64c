namespace MIRONO.Infrastructure.Interfaces
{
    using System.Collections.Generic;

    using MIRONO.Infrastructure.Helpers;

    /// <summary>
    /// Cartridge Barcode information.  We should be able to query this information for all supported cartridge types.
    /// </summary>
    public class CartridgeBarcodeInfo : ICartridgeBarcodeInfo
    {
        /// <summary>
        /// Both collections start empty, so a freshly built instance never returns null until a
        /// setter assigns null.
        /// </summary>
        private List<AnalyteInfo> _analytes = new List<AnalyteInfo>();

        /// <summary>
        /// SerializableDictionary is used so the usage table can be XML-serialized; keys are
        /// machine serial numbers.
        /// </summary>
        private SerializableDictionary<string, UsageInfo> _usage = new SerializableDictionary<string, UsageInfo>();

        /// <summary>
        /// Gets the lot number.
        /// </summary>
        public string LotNumber { get; set; }

        /// <summary>
        /// Gets the cartridge type.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Gets the set of analytes embedded into the cartridge barcode.
        /// </summary>
        public List<AnalyteInfo> Analytes
        {
            get { return _analytes; }
            set { _analytes = value; }
        }

        /// <summary>
        /// Gets the usage information, key is the machine serial number
        /// </summary>
        public SerializableDictionary<string, UsageInfo> Usage
        {
            get { return _usage; }
            set { _usage = value; }
        }

        /// <summary>
        /// Gets or sets whether the cartridge information was or was not user entered.
        /// </summary>
        public bool IsUserEntered { get; set; }
    }

    /// <summary>
    /// Per-machine usage of a cartridge, with the plate it was paired with.
    /// </summary>
    public class UsageInfo : IUsageInfo
    {
        public string PlateSerialNumber
        {
            get;
            set;
        }

        public PlateBarcodeInfo PlateBarcodeInfo
        {
            get;
            set;
        }

        /// <summary>
        /// Nothing here checks NumberOfTimesUsed against a limit.
        /// </summary>
        public int NumberOfTimesUsed
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Value type, so copies taken from a collection are independent and setting Modified on a copy
    /// leaves the stored entry unchanged.
    /// </summary>
    public struct ConfigDefault
    {
        public string DefaultValue { get; set; }

        public string Decription { get; set; }

        public bool Modified { get; set; }
    }

    /// <summary>
    /// MaxUsage is only stored here; no check against usage counts happens in this class.
    /// </summary>
    public class AssayKitInfo : IAssayKitInfo
    {
        public string PartNumber { get; set; }

        public string Name { get; set; }

        public int MaxUsage { get; set; }

        public string Instrument { get; set; }
    }

    /// <summary>
    /// Usage is keyed by string; the key's meaning is left to callers.
    /// </summary>
    public class KitBarcodeInfo : IKitBarcodeInfo
    {
        /// <summary>
        /// Starts empty so that Usage is usable without a null check.
        /// </summary>
        private SerializableDictionary<string, KitUsageInfo> _usage = new SerializableDictionary<string, KitUsageInfo>();

        public string Barcode { get; set; }

        public string Name { get; set; }

        public int MaxUsage { get; set; }

        public SerializableDictionary<string, KitUsageInfo> Usage
        {
            get
            {
                return _usage;
            }

            set
            {
                _usage = value;
            }
        }
    }

    public class KitUsageInfo : IKitUsageInfo
    {
        public int NumberOfTimesUsed { get; set; }
    }

    /// <summary>
    /// Plate Barcode information.  We should be able to query this information for all supported plate types.
    /// </summary>
    public class PlateBarcodeInfo : IPlateBarcodeInfo
    {
        /// <summary>
        /// Gets the plate type.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Gets the lot number.
        /// </summary>
        public string LotNumber { get; set; }

        /// <summary>
        /// Gets the orientation.
        /// </summary>
        public PlateOrientation Orientation { get; set; }

        /// <summary>
        /// Gets or sets whether the information was or was not user entered.
        /// </summary>
        public bool IsUserEntered { get; set; }
    }
}
