/*
 * These tests exercise the cartridge and kit barcode caches through the container that FileProgram
 * builds. Each test gets a cache from a program whose Cartridges and Kits folders are wired into
 * the mocked configuration. It then adds barcodes, pairs or counts uses, and reloads the cache
 * from the XML file it wrote to show that the state survived. The cartridge tests reload without
 * calling Save, so they depend on AddBarcode and IncrementUsageCount writing the file themselves.
 * The kit test calls Save before Load.
 */
using System;
using System.IO;
using System.Linq;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Xunit;

namespace Xfe.Services.File.Tests
{
    /// <summary>The cartridge and kit barcode caches of the file part, as the container makes them.</summary>
    public class BarcodeCacheTests
    {
        // Type C, serial 12345, lot 10523; a pH block (one value, target 074), no buffer factor, an O2 block (four values, no target), no fourth block.
        private const string Cartridge = "C1234510523" + "B012303***074" + "&" + "A012303012303012303012303%" + "&";

        /// <summary>
        /// Adds the two barcode folders to a fresh FileProgram and sets the cartridge and kit
        /// save-folder settings before any cache is taken from the container. The returned paths
        /// end in a slash, as the program's own folder does.
        /// </summary>
        private static FileProgram Start()
        {
            var program = new FileProgram();
            Directory.CreateDirectory(program.Folder + "Cartridges");
            Directory.CreateDirectory(program.Folder + "Kits");
            program.Configuration.Setup(c => c.Get<string>(ConfigurationSetting.PathToCartridgeSaveFolder)).Returns(program.Folder + "Cartridges/");
            program.Configuration.Setup(c => c.Get<string>(ConfigurationSetting.PathToKitSaveFolder)).Returns(program.Folder + "Kits/");
            return program;
        }

        [Fact]
        public void ACartridgeBarcodeAddedIsSavedAndReloadedFromItsFile()
        {
            using (var program = Start())
            {
                var cache = program.Get<ICartridgeBarcodeCacheProvider>();
                var updates = 0;
                // Counts cache-updated events, so the test can show that only the accepted barcode
                // raised one.
                program.Events.GetEvent<CartridgeBarcodeCacheUpdatedEvent>().Subscribe(time => updates++);

                // The false passed here comes back below as IsUserEntered being false.
                Assert.True(cache.AddBarcode(Cartridge, false));
                // A bare type-and-serial string carries no lot or analyte blocks. It is refused
                // and raises no event, so updates stays at 1.
                Assert.False(cache.AddBarcode("C12345", false));
                Assert.Equal(1, updates);

                // Loading reads back the file the add wrote, so the asserts below check the saved
                // form and not only what is held in memory.
                Assert.True(cache.Load(program.Folder + "Cartridges/CartridgeBarcodes.xml"));
                // Cartridge barcodes are looked up by lot number, the 10523 that follows the
                // serial in Cartridge.
                var barcode = cache.GetBarcode("10523");
                Assert.Equal(new[] { "10523" }, cache.GetLotNumbers());
                Assert.Equal("C", barcode.Type);
                Assert.False(barcode.IsUserEntered);
                // The empty buffer-factor and fourth blocks yield no analyte, so only the two
                // blocks that carry values appear, in barcode order.
                Assert.Equal(new[] { AnalyteType.pH, AnalyteType.O2 }, barcode.Analytes.Select(a => a.Type).ToArray());
                Assert.Equal(new[] { "012303", "*", "074" }, new[] { barcode.Analytes[0].Variable0, barcode.Analytes[0].Variable1, barcode.Analytes[0].Target });
                // The O2 block has four values, so Variable3 is its last one. With no target, the
                // trailing "%" is kept as the Target.
                Assert.Equal(new[] { "012303", "%" }, new[] { barcode.Analytes[1].Variable3, barcode.Analytes[1].Target });
            }
        }

        [Fact]
        public void ACartridgeAndPlatePairingIsCountedAndRefusedPastItsLimitOrWhenEitherIsPairedElsewhere()
        {
            using (var program = Start())
            {
                var cache = program.Get<ICartridgeBarcodeCacheProvider>();
                // The plate that the first use is recorded with. Its V orientation is what the
                // later pairing checks compare against.
                var plate = new PlateBarcodeInfo { LotNumber = "20124", Orientation = PlateOrientation.V, Type = "P" };
                Assert.Equal(CartridgePlatePairingResult.Success, cache.CanPairCartridgeAndPlate("10523", "12345", "20124", "00001", false, PlateOrientation.V));

                // The first use binds cartridge 12345 of lot 10523 to plate 00001 and sets its
                // count to 1.
                Assert.True(cache.IncrementUsageCount("12345", "10523", "00001", plate));
                // Once paired, a request in orientation K is refused as a wrong orientation. With
                // the fifth argument true, as on the next line, the mismatch is let through.
                Assert.Equal(CartridgePlatePairingResult.WrongPlateOrientation, cache.CanPairCartridgeAndPlate("10523", "12345", "20124", "00001", false, PlateOrientation.K));
                Assert.Equal(CartridgePlatePairingResult.Success, cache.CanPairCartridgeAndPlate("10523", "12345", "20124", "00001", true, PlateOrientation.K));
                // Plate 00001 is already tied to serial 12345, so another cartridge serial of the
                // same lot is refused.
                Assert.Equal(CartridgePlatePairingResult.PlateAlreadyInUse, cache.CanPairCartridgeAndPlate("10523", "54321", "20124", "00001", false, PlateOrientation.V));
                // The cartridge is tied to plate 00001, so plate 00002 is refused, both as a check
                // and as a counted use.
                Assert.Equal(CartridgePlatePairingResult.CartridgeAlreadyInUse, cache.CanPairCartridgeAndPlate("10523", "12345", "20124", "00002", false, PlateOrientation.V));
                Assert.False(cache.IncrementUsageCount("12345", "10523", "00002", plate));

                // Uses 2 to 9 bring the count to 9.
                for (var use = 2; use < 10; use++) cache.IncrementUsageCount("12345", "10523", "00001", plate);
                Assert.Equal(9, cache.GetCartridgeUsgaeCount("12345", "10523"));
                // At a count of 9, one more use reaches the limit of 10, so it is reported as the
                // last allowed.
                Assert.Equal(CartridgePlatePairingResult.LastTimeItCanBeUsed, cache.CanPairCartridgeAndPlate("10523", "12345", "20124", "00001", false, PlateOrientation.V));
                // When the use is the last one and the orientation also differs, the two are
                // reported together as one result.
                Assert.Equal(CartridgePlatePairingResult.LastTimeCanBeUsedAndWrongOrientation, cache.CanPairCartridgeAndPlate("10523", "12345", "20124", "00001", false, PlateOrientation.K));

                // The tenth use. The reload that follows shows that the count of 10 was written to
                // the file and that any further pairing is refused.
                cache.IncrementUsageCount("12345", "10523", "00001", plate);
                Assert.True(cache.Load(program.Folder + "Cartridges/CartridgeBarcodes.xml"));
                Assert.Equal(10, cache.GetCartridgeUsgaeCount("12345", "10523"));
                Assert.Equal(CartridgePlatePairingResult.ExccedsUsageLimit, cache.CanPairCartridgeAndPlate("10523", "12345", "20124", "00001", false, PlateOrientation.V));
            }
        }

        [Fact]
        public void AKitsUsageIsCountedAndRefusedPastItsMaximumAndAnUnknownKitIsRefused()
        {
            using (var program = Start())
            {
                var cache = program.Get<IKitBarcodeCacheProvider>();
                // No kit has been added yet, so the part number is unknown and a use is refused.
                Assert.Equal(KitUsageResult.UnknownKit, cache.CanUseKit("103015-100", "12345678", "3"));
                // IncrementUsageCount takes the part number and the serial joined by one space,
                // while CanUseKit takes them as separate arguments.
                Assert.False(cache.IncrementUsageCount("103015-100 12345678", "3", "Mito", DateTime.Now));

                // The third argument is the maximum number of uses, here 2.
                Assert.True(cache.AddBarcode("103015-100", "Mito Stress Test Kit", 2));
                Assert.Equal(KitUsageResult.Success, cache.CanUseKit("103015-100", "12345678", "3"));
                Assert.True(cache.IncrementUsageCount("103015-100 12345678", "3", "Mito", DateTime.Now));
                // The first use records SWID "3" against this part and serial, so a different SWID
                // is refused on the next line.
                Assert.Equal("3", cache.GetSWIDFromBarcode("103015-100", "12345678"));
                Assert.Equal(KitUsageResult.InvalidSWID, cache.CanUseKit("103015-100", "12345678", "4"));
                // The second use reaches the maximum of 2.
                Assert.True(cache.IncrementUsageCount("103015-100 12345678", "3", "Mito", DateTime.Now));

                // The kit cache is saved explicitly before loading, so the reload sees both uses.
                cache.Save();
                Assert.True(cache.Load(program.Folder + "Kits/KitBarcodes.xml"));
                Assert.Equal(2, cache.GetKitUsageCount("103015-100", "12345678", "3"));
                Assert.Equal(KitUsageResult.UsageLimitExceeded, cache.CanUseKit("103015-100", "12345678", "3"));
                // Counts are kept per serial, so another serial of the same part number is still
                // usable.
                Assert.Equal(KitUsageResult.Success, cache.CanUseKit("103015-100", "87654321", "3"));
            }
        }
    }
}
