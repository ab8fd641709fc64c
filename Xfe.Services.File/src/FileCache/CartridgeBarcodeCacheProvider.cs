/*
 * Keeps an in-memory cache of cartridge barcode entries, keyed by upper-cased lot number, and the
 * XML file it is read from and written back to. The file path comes from configuration. The
 * recorded usage per cartridge serial number decides whether a cartridge may be paired with a
 * plate. The constructor loads the file once. AddBarcode and IncrementUsageCount change the
 * dictionary, then Save rewrites the whole file and publishes a cache-updated event; Refresh
 * publishes the same event after reloading. IncrementUsageCount applies no usage limit, so
 * MaximumUsageCount only takes effect when a caller asks CanPairCartridgeAndPlate before recording
 * a use.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.Services.File.FileCache
{
    /// <summary>
    /// Cartridge barcodes by lot number, each with the usage of its cartridges by serial number and
    /// the plate each cartridge is paired with, kept in CartridgeBarcodes.xml in the cartridge folder.
    /// </summary>
    [Export(typeof(ICartridgeBarcodeCacheProvider))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class CartridgeBarcodeCacheProvider : ICartridgeBarcodeCacheProvider
    {
        /// <summary>
        /// A cartridge is used at most this many times; the controller refuses a cartridge loaded
        /// once its usage count has reached it.
        /// </summary>
        private const int MaximumUsageCount = 10;

        /// <summary>
        /// The analytes of the four sensor blocks of a cartridge barcode, in the order the barcode
        /// entry dialog writes them.
        /// </summary>
        private static readonly AnalyteType[] SensorAnalytes = { AnalyteType.pH, AnalyteType.BufferFactor, AnalyteType.O2, AnalyteType.CO2 };

        /// <summary>
        /// Static, so every instance shares one lock; it covers only the file read in Load and the
        /// file write in Save.
        /// </summary>
        private static readonly object SettingsLock = new object();
        /// <summary>
        /// Keyed by lot number in upper case, and every lookup upper-cases its lot argument to
        /// match. Load replaces this whole dictionary with the one the read hands back, so a
        /// reference to the old dictionary sees no later changes.
        /// </summary>
        private SerializableDictionary<string, CartridgeBarcodeInfo> _barcodes = new SerializableDictionary<string, CartridgeBarcodeInfo>();

        [ImportingConstructor]
        public CartridgeBarcodeCacheProvider(IEventAggregator eventAggregator, IConfigurationService configurationService)
        {
            EventAggregator = eventAggregator;
            ConfigurationService = configurationService;
            // The configured folder is used as a plain string prefix, so it must already end in a
            // path separator for the file to land inside that folder.
            DataFile = ConfigurationService.Get<string>(ConfigurationSetting.PathToCartridgeSaveFolder) + "CartridgeBarcodes.xml";
            // Loading here fills the cache before any other member runs. As a shared export, this
            // one instance is reused by every part that imports the interface.
            Load(DataFile);
        }

        protected string DataFile { get; private set; }
        protected IEventAggregator EventAggregator { get; set; }
        protected IConfigurationService ConfigurationService { get; set; }

        public bool Load(string filePath)
        {
            lock (SettingsLock)
            {
                // Load also repoints DataFile, so every later Save and Refresh use this path. The
                // return value is whatever the read reports.
                DataFile = filePath;
                TraceHelper.WriteInfo("Load; Cartridge Barcode File: {0}", DataFile);
                return BarcodeCacheFile<CartridgeBarcodeInfo>.Read(DataFile, "Cartridge", out _barcodes);
            }
        }

        public void Refresh()
        {
            // Rereads from the current DataFile and then publishes the update event, whatever the
            // read returned.
            Load(DataFile);
            Notify();
        }

        public List<ICartridgeBarcodeInfo> GetBarcodes()
        {
            // Returns a new list, so callers may change the list freely, but its items are the
            // cached entries themselves.
            return _barcodes.Values.ToList<ICartridgeBarcodeInfo>();
        }

        public ICartridgeBarcodeInfo GetBarcode(string lotNumber)
        {
            CartridgeBarcodeInfo barcode;
            // Returns null for an unknown lot. The lot is upper-cased first, so lookups ignore
            // case.
            return _barcodes.TryGetValue(lotNumber.ToUpper(), out barcode) ? barcode : null;
        }

        public IList<string> GetLotNumbers()
        {
            return _barcodes.Keys.ToList();
        }

        /// <summary>
        /// Caches the lot, type and analytes of a valid cartridge barcode. A lot already cached is
        /// replaced only when its entry was user entered, keeping the usage of its cartridges.
        /// </summary>
        public bool AddBarcode(string barcode, bool userEntered)
        {
            if (!BarcodeDecoder.IsValidCartridgeBarcode(barcode))
            {
                return false;
            }

            try
            {
                var lotNumber = BarcodeDecoder.GetCartridgeLot(barcode).ToUpper();
                CartridgeBarcodeInfo cached;
                // An entry that is not user entered is kept as it is, and the call still reports
                // success. A user-entered entry is overwritten by the decoded barcode.
                if (_barcodes.TryGetValue(lotNumber, out cached) && !cached.IsUserEntered)
                {
                    return true;
                }

                // cached is still null when the lot was not found, so a new entry starts with an
                // empty usage table. A replaced user-entered entry carries its old usage over,
                // keeping the serial-number counts and plate pairings.
                _barcodes[lotNumber] = new CartridgeBarcodeInfo
                {
                    LotNumber = lotNumber,
                    Type = BarcodeDecoder.GetCartridgeType(barcode),
                    Analytes = GetAnalytes(barcode),
                    IsUserEntered = userEntered,
                    Usage = cached != null ? cached.Usage : new SerializableDictionary<string, UsageInfo>()
                };
                // Save rewrites the whole file and publishes the update event.
                Save();
                return true;
            }
            catch (Exception e)
            {
                TraceHelper.WriteError("AddBarcode; exception Failed to add cartridge barcode entry to the cache file.\r\n{0}", e);
                return false;
            }
        }

        public bool IncrementUsageCount(string cartridgeSerialNumber, string cartridgeLotNumber, string plateSerialNumber, PlateBarcodeInfo plateBarcodeInfo)
        {
            try
            {
                var lotNumber = cartridgeLotNumber.ToUpper();
                CartridgeBarcodeInfo cartridge;
                if (!_barcodes.TryGetValue(lotNumber, out cartridge))
                {
                    // A lot never added through AddBarcode gets a bare entry holding only its lot
                    // number, so usage can be recorded before the barcode itself is known.
                    cartridge = new CartridgeBarcodeInfo { LotNumber = lotNumber };
                    _barcodes.Add(lotNumber, cartridge);
                }

                UsageInfo usage;
                // The first use of a serial number pairs it with this plate. Later uses must name
                // the same plate, as judged by IsPlate, or the call returns false without saving.
                if (!cartridge.Usage.TryGetValue(cartridgeSerialNumber, out usage))
                {
                    usage = new UsageInfo { PlateSerialNumber = plateSerialNumber, PlateBarcodeInfo = plateBarcodeInfo };
                    cartridge.Usage.Add(cartridgeSerialNumber, usage);
                }
                else if (!IsPlate(usage, plateSerialNumber, plateBarcodeInfo == null ? null : plateBarcodeInfo.LotNumber))
                {
                    // The cartridge is paired with another plate.
                    return false;
                }

                // No upper bound is applied here. Example: a count of 9 becomes 10, after which
                // CanPairCartridgeAndPlate returns ExccedsUsageLimit for this cartridge.
                usage.NumberOfTimesUsed++;
                Save();
                return true;
            }
            catch (Exception e)
            {
                TraceHelper.WriteError("IncrementUsageCount; exception Failed to record the cartridge usage.\r\n{0}", e);
                return false;
            }
        }

        public CartridgePlatePairingResult CanPairCartridgeAndPlate(string cartridgeLotNumber, string cartridgeSerialNumber, string plateLotNumber, string plateSerialNumber, bool ignoreOrientation, PlateOrientation plateOrientation)
        {
            try
            {
                // Checks run in a fixed order: unknown cartridge, other plate, limit reached, last
                // use, orientation. The first check that applies decides the result.
                var usage = GetUsage(cartridgeSerialNumber, cartridgeLotNumber);
                // For an unknown cartridge, a usage record of any cartridge of any lot naming this
                // plate counts. A plate therefore stays bound to the first cartridge that used it.
                if (usage == null)
                {
                    // A new cartridge pairs with any plate not yet paired with another cartridge.
                    var plateInUse = _barcodes.Values.SelectMany(c => c.Usage.Values).Any(u => IsPlate(u, plateSerialNumber, plateLotNumber));
                    return plateInUse ? CartridgePlatePairingResult.PlateAlreadyInUse : CartridgePlatePairingResult.Success;
                }

                if (!IsPlate(usage, plateSerialNumber, plateLotNumber))
                {
                    return CartridgePlatePairingResult.CartridgeAlreadyInUse;
                }

                // Example with the limit of 10: a count of 10 or more is refused, a count of 9
                // means this is the tenth and last use, and counts 0 to 8 fall through to the
                // plain orientation check.
                if (usage.NumberOfTimesUsed >= MaximumUsageCount)
                {
                    return CartridgePlatePairingResult.ExccedsUsageLimit;
                }

                // The plate goes back in the orientation it was first used in.
                var wrongOrientation = !ignoreOrientation && usage.PlateBarcodeInfo != null && usage.PlateBarcodeInfo.Orientation != plateOrientation;
                // Orientation is compared only when ignoreOrientation is false and a plate barcode
                // was stored with the first use. The last-use case reports both conditions in one
                // combined result.
                if (usage.NumberOfTimesUsed == MaximumUsageCount - 1)
                {
                    return wrongOrientation ? CartridgePlatePairingResult.LastTimeCanBeUsedAndWrongOrientation : CartridgePlatePairingResult.LastTimeItCanBeUsed;
                }

                return wrongOrientation ? CartridgePlatePairingResult.WrongPlateOrientation : CartridgePlatePairingResult.Success;
            }
            catch (Exception e)
            {
                TraceHelper.WriteError("CanPairCartridgeAndPlate; exception {0}", e);
                // Any exception, such as a null lot number, becomes UnknownError instead of
                // propagating.
                return CartridgePlatePairingResult.UnknownError;
            }
        }

        public int GetCartridgeUsgaeCount(string serialNumber, string lotNumber)
        {
            var usage = GetUsage(serialNumber, lotNumber);
            // An unknown lot or serial number reads as zero uses.
            return usage == null ? 0 : usage.NumberOfTimesUsed;
        }

        public void Save()
        {
            lock (SettingsLock)
            {
                // Notify runs after the lock is released, so subscribers are called outside it.
                BarcodeCacheFile<CartridgeBarcodeInfo>.Write(DataFile, _barcodes);
            }

            Notify();
        }

        protected void Notify()
        {
            if (EventAggregator != null)
            {
                // Publishes the current local time as the payload. Without an event aggregator the
                // change is not announced.
                EventAggregator.GetEvent<CartridgeBarcodeCacheUpdatedEvent>().Publish(DateTime.Now);
            }
        }

        private UsageInfo GetUsage(string serialNumber, string lotNumber)
        {
            CartridgeBarcodeInfo cartridge;
            UsageInfo usage;
            // Only the lot is upper-cased; the serial number must match the stored key exactly as
            // given.
            return _barcodes.TryGetValue(lotNumber.ToUpper(), out cartridge) && cartridge.Usage.TryGetValue(serialNumber, out usage) ? usage : null;
        }

        private static bool IsPlate(UsageInfo usage, string plateSerialNumber, string plateLotNumber)
        {
            var lotNumber = usage.PlateBarcodeInfo == null ? null : usage.PlateBarcodeInfo.LotNumber;
            // The serial number must always match. Lot numbers are compared only when both the
            // stored plate info and the caller supply one. Example: a usage stored with no plate
            // barcode info matches any lot for the same serial number.
            return usage.PlateSerialNumber == plateSerialNumber && (lotNumber == null || plateLotNumber == null || lotNumber == plateLotNumber);
        }

        /// <summary>
        /// The sensor blocks from character 11 as the barcode holds them ('&amp;' for a block that is
        /// absent; '*' for a value and '%' for a target left out), so each value reads back as
        /// four digits of mantissa and two of power of ten.
        /// </summary>
        private static List<AnalyteInfo> GetAnalytes(string barcode)
        {
            var analytes = new List<AnalyteInfo>();
            // Each of the four blocks starts with one marker character, which index++ consumes
            // whether or not it is '&'. A present block then holds four value fields and a target.
            // Each value field is 6 characters or a lone '*', and the target is 3 characters or a
            // lone '%'. Example: a block with every field present spans 1 + 4 × 6 + 3 = 28
            // characters, and an absent block takes 1.
            var index = 11;
            foreach (var type in SensorAnalytes)
            {
                if (barcode[index++] == '&')
                {
                    continue;
                }

                var values = new string[5];
                for (var i = 0; i < values.Length; i++)
                {
                    var length = barcode[index] == (i < 4 ? '*' : '%') ? 1 : i < 4 ? 6 : 3;
                    // A field left out keeps its one-character marker as its value. A barcode
                    // shorter than its blocks need makes the indexing throw, and AddBarcode
                    // catches that.
                    values[i] = barcode.Substring(index, length);
                    index += length;
                }

                analytes.Add(new AnalyteInfo { Type = type, Variable0 = values[0], Variable1 = values[1], Variable2 = values[2], Variable3 = values[3], Target = values[4] });
            }

            return analytes;
        }
    }
}
