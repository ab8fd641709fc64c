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
    /// Known assay kits by part number, each with its name, its maximum usage and how many times
    /// each of its lots was used under each SW #, kept in KitBarcodes.xml in the kit folder.
    /// </summary>
    [Export(typeof(IKitBarcodeCacheProvider))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class KitBarcodeCacheProvider : IKitBarcodeCacheProvider
    {
        /// <summary>
        /// Separates the lot number from the SW # in a usage key, as in a kit barcode entry
        /// followed by its SW #.
        /// </summary>
        private const string SWIDSeparator = "@";

        private static readonly object SettingsLock = new object();
        private SerializableDictionary<string, KitBarcodeInfo> _kits = new SerializableDictionary<string, KitBarcodeInfo>();

        [ImportingConstructor]
        public KitBarcodeCacheProvider(IEventAggregator eventAggregator, IConfigurationService configurationService)
        {
            EventAggregator = eventAggregator;
            ConfigurationService = configurationService;
            DataFile = ConfigurationService.Get<string>(ConfigurationSetting.PathToKitSaveFolder) + "KitBarcodes.xml";
            Load(DataFile);
        }

        protected string DataFile { get; private set; }
        protected IEventAggregator EventAggregator { get; set; }
        protected IConfigurationService ConfigurationService { get; set; }

        public bool Load(string filePath)
        {
            lock (SettingsLock)
            {
                DataFile = filePath;
                TraceHelper.WriteInfo("Load; Kit Barcode File: {0}", DataFile);
                return BarcodeCacheFile<KitBarcodeInfo>.Read(DataFile, "Kit", out _kits);
            }
        }

        public void Refresh()
        {
            Notify();
        }

        public List<IKitBarcodeInfo> GetBarcodes()
        {
            return _kits.Values.ToList<IKitBarcodeInfo>();
        }

        public IKitBarcodeInfo GetBarcode(string barcode)
        {
            KitBarcodeInfo kit;
            return _kits.TryGetValue(barcode, out kit) ? kit : null;
        }

        /// <summary>
        /// Makes a kit known under its part number (a kit barcode's catalog number, such as
        /// 103015-100), or renames it and sets its maximum usage, keeping its usage.
        /// </summary>
        public bool AddBarcode(string barcode, string name, int maxUsage)
        {
            if (string.IsNullOrWhiteSpace(barcode))
            {
                return false;
            }

            KitBarcodeInfo kit;
            if (!_kits.TryGetValue(barcode, out kit))
            {
                kit = new KitBarcodeInfo { Barcode = barcode };
                _kits.Add(barcode, kit);
            }

            kit.Name = name;
            kit.MaxUsage = maxUsage;
            return true;
        }

        /// <summary>
        /// Records one use of the kit whose barcode (part number, a space, lot number) the assay
        /// holds, under the SW # entered for it. An unknown kit is not recorded.
        /// </summary>
        public bool IncrementUsageCount(string Barcode, string SWID, string AssayName, DateTime Date)
        {
            var partNumber = BarcodeDecoder.KitPartNumberFromKitBarcode(Barcode);
            KitBarcodeInfo kit;
            if (!_kits.TryGetValue(partNumber, out kit))
            {
                TraceHelper.WriteInfo("IncrementUsageCount; Unknown kit {0} not recorded for assay {1}", Barcode, AssayName);
                return false;
            }

            var key = BarcodeDecoder.KitLotNumberFromKitBarcode(Barcode) + SWIDSeparator + SWID;
            KitUsageInfo usage;
            if (!kit.Usage.TryGetValue(key, out usage))
            {
                usage = new KitUsageInfo();
                kit.Usage.Add(key, usage);
            }

            usage.NumberOfTimesUsed++;
            TraceHelper.WriteInfo("IncrementUsageCount; Kit {0} SW # {1} used {2} times, last by assay {3} on {4}", Barcode, SWID, usage.NumberOfTimesUsed, AssayName, Date);
            return true;
        }

        public KitUsageResult CanUseKit(string PartNumber, string LotNumber, string SWID)
        {
            try
            {
                KitBarcodeInfo kit;
                if (!_kits.TryGetValue(PartNumber, out kit))
                {
                    return KitUsageResult.UnknownKit;
                }

                // A lot keeps the SW # it was first used with.
                var recordedSWID = GetSWIDFromBarcode(PartNumber, LotNumber);
                if (recordedSWID.Length > 0 && recordedSWID != SWID)
                {
                    return KitUsageResult.InvalidSWID;
                }

                return GetKitUsageCount(PartNumber, LotNumber, SWID) >= kit.MaxUsage ? KitUsageResult.ExccedsUsageLimit : KitUsageResult.Success;
            }
            catch (Exception e)
            {
                TraceHelper.WriteError("CanUseKit; exception {0}", e);
                return KitUsageResult.UnknownError;
            }
        }

        public int GetKitUsageCount(string PartNumber, string LotNumber, string SWID)
        {
            KitBarcodeInfo kit;
            KitUsageInfo usage;
            return _kits.TryGetValue(PartNumber, out kit) && kit.Usage.TryGetValue(LotNumber + SWIDSeparator + SWID, out usage) ? usage.NumberOfTimesUsed : 0;
        }

        public string GetKitName(string partNumber)
        {
            KitBarcodeInfo kit;
            return _kits.TryGetValue(partNumber, out kit) ? kit.Name : string.Empty;
        }

        public int GetKitMaximumUsageCount(string partNumber)
        {
            KitBarcodeInfo kit;
            return _kits.TryGetValue(partNumber, out kit) ? kit.MaxUsage : 0;
        }

        /// <summary>
        /// The SW # recorded with the kit lot, or an empty string when the lot was not used yet.
        /// </summary>
        public string GetSWIDFromBarcode(string PartNumber, string LotNumber)
        {
            KitBarcodeInfo kit;
            if (!_kits.TryGetValue(PartNumber, out kit))
            {
                return string.Empty;
            }

            var prefix = LotNumber + SWIDSeparator;
            var key = kit.Usage.Keys.FirstOrDefault(k => k.StartsWith(prefix, StringComparison.Ordinal));
            return key == null ? string.Empty : key.Substring(prefix.Length);
        }

        public void Save()
        {
            lock (SettingsLock)
            {
                BarcodeCacheFile<KitBarcodeInfo>.Write(DataFile, _kits);
            }

            Notify();
        }

        protected void Notify()
        {
            if (EventAggregator != null)
            {
                EventAggregator.GetEvent<KitBarcodeCacheUpdatedEvent>().Publish(DateTime.Now);
            }
        }
    }
}
