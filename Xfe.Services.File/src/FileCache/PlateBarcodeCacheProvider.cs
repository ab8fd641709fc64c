/*
 * Keeps a process-wide cache of plate barcode records, keyed by lot number and stored as XML in
 * the microplate save folder. The constructor builds the file path from configuration and loads
 * it. If the read fails, it falls back to a copy at the same path on the X: drive, and then to an
 * empty cache. Each accepted add writes the whole dictionary back to disk and publishes a
 * PlateBarcodeCacheUpdatedEvent. Refresh publishes the same event without saving. Load and Save
 * hold the static SettingsLock, but lookups and Add read and change the dictionary without it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.Services.File.FileCache
{
    [Export(typeof(IPlateBarcodeCacheProvider))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class PlateBarcodeCacheProvider : IPlateBarcodeCacheProvider
    {
        /// <summary>
        /// Static, so every instance in the process shares this lock across Load and Save. It is
        /// public, so other code can take the same lock.
        /// </summary>
        public static object SettingsLock = new object();
        /// <summary>
        /// Built once and reused by every load, backup restore and save.
        /// </summary>
        private static readonly XmlSerializer PlateBarcodeInfoSerializerObj = new XmlSerializer(typeof(SerializableDictionary<string, PlateBarcodeInfo>));
        private SerializableDictionary<string, PlateBarcodeInfo> _barcodes;

        [ImportingConstructor]
        public PlateBarcodeCacheProvider(IEventAggregator eventAggregator, IConfigurationService configurationService)
        {
            EventAggregator = eventAggregator;
            ConfigurationService = configurationService;
            // The folder setting is joined by plain concatenation, so it must end with a
            // separator: "C:\Data\" gives "C:\Data\PlateBarcodes.xml".
            DataFile = ConfigurationService.Get<string>(ConfigurationSetting.PathToMicroplateSaveFolder) + "PlateBarcodes.xml";
            Load(DataFile);
        }

        protected string DataFile { get; private set; }
        protected IEventAggregator EventAggregator { get; set; }
        protected IConfigurationService ConfigurationService { get; set; }

        public bool Load(string filePath)
        {
            lock (SettingsLock)
            {
                // Load replaces DataFile, so later saves write to whichever path was loaded last.
                DataFile = filePath;
                TraceHelper.WriteInfo("Load; Barcode File: {0}", DataFile);

                if (System.IO.File.Exists(DataFile))
                {
                    try
                    {
                        var text = System.IO.File.ReadAllText(DataFile);
                        var stringReader = new StringReader(text);
                        _barcodes = (SerializableDictionary<string, PlateBarcodeInfo>)PlateBarcodeInfoSerializerObj.Deserialize(new XmlTextReader(stringReader) { DtdProcessing = DtdProcessing.Prohibit });
                    }
                    catch (Exception e)
                    {
                        TraceHelper.WriteError("Load; Exception Error while attempting to read Cartridge barcode cache provider file. Attempting retrieval from backup.\r\n{0}", e);
                        // Any read or parse failure falls back to the backup while SettingsLock is
                        // still held.
                        LoadFromXDrive();
                    }
                }
                else
                {
                    _barcodes = new SerializableDictionary<string, PlateBarcodeInfo>();
                }
            }

            // Returns true on every path, including the fallbacks to an empty cache.
            return true;
        }

        private void LoadFromXDrive()
        {
            // Swaps the drive root for X:\, so "C:\Data\PlateBarcodes.xml" becomes
            // "X:\Data\PlateBarcodes.xml".
            var backup = DataFile.Replace(Path.GetPathRoot(DataFile), @"X:\");

            if (!System.IO.File.Exists(backup))
            {
                TraceHelper.WriteError("LoadFromXDrive; No backup Plate barcode Cache found. Operation will proceed with empty cache.");
                _barcodes = new SerializableDictionary<string, PlateBarcodeInfo>();
                return;
            }

            try
            {
                // The backup overwrites the local file before it is parsed, so the next Load reads
                // the restored copy.
                System.IO.File.Copy(backup, DataFile, true);
                using (var sw = new StringReader(System.IO.File.ReadAllText(DataFile)))
                {
                    _barcodes = (SerializableDictionary<string, PlateBarcodeInfo>)PlateBarcodeInfoSerializerObj.Deserialize(new XmlTextReader(sw) { DtdProcessing = DtdProcessing.Prohibit });
                }
            }
            catch (Exception e)
            {
                TraceHelper.WriteError("LoadFromXDrive; Exception Error while attempting to restore the Plate barcode Cache from backup for use: {0} ", e);
                TraceHelper.WriteError("LoadFromXDrive; Operation will proceed with empty cache.");
                _barcodes = new SerializableDictionary<string, PlateBarcodeInfo>();
            }
        }

        public void Refresh()
        {
            Notify();
        }

        public List<IPlateBarcodeInfo> GetBarcodes()
        {
            // Returns an empty list rather than throwing when no dictionary has been assigned.
            if (_barcodes == null)
            {
                return new List<IPlateBarcodeInfo>();
            }

            return _barcodes.Values.ToList<IPlateBarcodeInfo>();
        }

        public IPlateBarcodeInfo GetBarcode(string lotNumber)
        {
            // The argument is upper-cased before matching, so "ab123" looks up the key "AB123". A
            // null lotNumber throws.
            if (!_barcodes.ContainsKey(lotNumber.ToUpper()))
            {
                return null;
            }

            return _barcodes[lotNumber.ToUpper()];
        }

        public IList<string> GetLotNumbers()
        {
            if (_barcodes != null)
            {
                return _barcodes.Keys.ToList<string>();
            }

            return new List<string>();
        }

        public void Add(IPlateBarcodeInfo item)
        {
            if (item == null || string.IsNullOrEmpty(item.LotNumber))
            {
                return;
            }

            try
            {
                var addItem = false;

                // An existing entry is replaced only when the stored one is marked user-entered.
                // Otherwise the new item is ignored and nothing is saved or published.
                if (_barcodes.ContainsKey(item.LotNumber))
                {
                    if (_barcodes[item.LotNumber].IsUserEntered)
                    {
                        _barcodes.Remove(item.LotNumber);
                        _barcodes.Add(item.LotNumber, item as PlateBarcodeInfo);
                        addItem = true;
                    }
                }
                else
                {
                    _barcodes.Add(item.LotNumber, item as PlateBarcodeInfo);
                    addItem = true;
                }

                if (addItem)
                {
                    Save();
                }
            }
            catch (Exception)
            {
                // Failures from the dictionary or from Save are logged without the exception and
                // are not rethrown.
                TraceHelper.WriteError("Add; exception Failed to add plate barcode entry to the cache file.");
            }
        }

        public void Add(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode))
            {
                return;
            }

            try
            {
                // The lot number is the five characters from index 6. For "A00000123450", the type
                // is "A", the lot is "12345" and the last character "0" is the orientation. A
                // barcode shorter than 11 characters throws here, and the empty catch below
                // swallows it.
                var lotNumber = barcode.Substring(6, 5);
                if (_barcodes.ContainsKey(lotNumber))
                {
                    return;
                }

                var plateBarcode = new PlateBarcodeInfo();

                var plateType = barcode.Substring(0, 1);
                plateBarcode.Type = plateType;
                plateBarcode.LotNumber = lotNumber;
                var orientation = barcode.Last().ToString(CultureInfo.InvariantCulture);
                // The last character is parsed case-insensitively as a PlateOrientation name or
                // numeric value. An unmatched character throws and nothing is added.
                plateBarcode.Orientation = (PlateOrientation)Enum.Parse(typeof(PlateOrientation), orientation, true);

                // Passes the new entry through the object overload, which saves and notifies.
                Add(plateBarcode);
                
            }
            catch (Exception)
            {
            }
        }

        public void Save()
        {
            lock (SettingsLock)
            {
                using (var tw = new StringWriter())
                {
                    // The whole dictionary is serialized and the file is overwritten on every
                    // save.
                    PlateBarcodeInfoSerializerObj.Serialize(tw, _barcodes);
                    System.IO.File.WriteAllText(DataFile, tw.ToString());
                }
            }

            // Notify runs after the lock is released, so subscribers are called without holding
            // SettingsLock.
            Notify();
        }

        protected void Notify()
        {
            if (EventAggregator != null)
            {
                // Publishes the local time of the update. Nothing is published when no aggregator
                // was supplied.
                EventAggregator.GetEvent<PlateBarcodeCacheUpdatedEvent>().Publish(DateTime.Now);
            }
        }
    }
}
