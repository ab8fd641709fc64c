/*
 * Checks plate and cartridge definitions as ConsumablesProgram serves them, together with
 * BarcodeDecoder. The decoder turns barcodes into type strings, and the program's Plates and
 * Cartridges answer per type. They give availability, well and probe counts, ports, volume,
 * targets and whether the type fits an instrument. Some tests hand ConsumablesProgram a callback
 * that writes definition files into its folder, and those files replace or add types. For unknown
 * or unreadable types the value lookups throw, while the availability checks return false. Expiry
 * is worked out from the barcode alone, against the current time.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using MIRONO.Client.Domain.Consumables;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces;
using Xunit;

namespace Xfe.Services.Consumables.Tests
{
    public class ConsumablesTests
    {
        // The barcodes the controllers' simulators read (011 XFe24, 017 XFe96, 013 XFe8).
        private const string Plate24 = "J6745600001V", Cartridge24 = "B0008411024B**+449-6+766-3300F+240-2***000A+204-4**+000+0125&";
        private const string Plate96 = "V0101123120141915V", Cartridge96 = "W5018925420B**+473-6-980-4300F+231-2***000A***+450-1150V***+450-1150";
        private const string Plate8 = "F6018911014V", Cartridge8 = "F6018911014B**+473-6-980-4300F+231-2***000A+197-4**+450-1125&";

        /// <summary>
        /// The shared registration runs before every test, since xUnit builds a new instance for
        /// each one.
        /// </summary>
        public ConsumablesTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
        }

        [Fact]
        public void EveryInstrumentFindsThePlateAndCartridgeItsBarcodesNameAndTheyFitIt()
        {
            // Instruments with the same well count share barcodes, so each row pairs an instrument
            // with the plate and cartridge of its family.
            var instruments = new (IInstrumentType Instrument, string Plate, string Cartridge)[]
            {
                (new Xfe.Instruments.Xfe24.Xfe24(), Plate24, Cartridge24),
                (new Xfe.Instruments.Xfe24P.Xfe24P(), Plate24, Cartridge24),
                (new Xfe.Instruments.Xfe24Ph.Xfe24Ph(), Plate24, Cartridge24),
                (new Xfe.Instruments.Xfe96.Xfe96(), Plate96, Cartridge96),
                (new Xfe.Instruments.RalriVik.RalriVik(), Plate96, Cartridge96),
                (new Xfe.Instruments.XFph.Xfph(), Plate8, Cartridge8),
            };
            using (var program = new ConsumablesProgram())
            {
                foreach (var (instrument, plateBarcode, cartridgeBarcode) in instruments)
                {
                    // The controllers take the type from the barcode's first character.
                    string plate = BarcodeDecoder.GetPlateType(plateBarcode), cartridge = BarcodeDecoder.GetCartridgeType(cartridgeBarcode);

                    // The instrument's name is the failure message, so a failing row shows which
                    // instrument broke.
                    Assert.True(program.Plates.IsPlateTypeAvailable(plate), instrument.Name);
                    // The plate's wells and the cartridge's probes must both equal the
                    // instrument's well count.
                    Assert.Equal(instrument.NumberOfWells, program.Plates.NumberOfWellFromPlateType(plate));
                    Assert.True(program.Plates.IsPlateCompatibleWithInstrument(plate, instrument), instrument.Name);
                    Assert.True(program.Cartridges.IsCartridgeTypeAvailable(cartridge), instrument.Name);
                    Assert.Equal(instrument.NumberOfWells, program.Cartridges.NumProbesFromCartridgeType(cartridge));
                    Assert.True(program.Cartridges.IsCartridgeCompatibleWithInstrument(cartridge, instrument), instrument.Name);
                    // Every cartridge here has four ports.
                    Assert.Equal(4, program.Cartridges.NumPortsFromCartridgeType(cartridge));
                }
            }
        }

        [Fact]
        public void APlateOrCartridgeOfAnotherFamilyDoesNotFitTheInstrument()
        {
            using (var program = new ConsumablesProgram())
            {
                // V is the first character of the 96-well plate barcode, B of the 24-well
                // cartridge and F of the 8-well cartridge. Each type is checked against an
                // instrument outside its family.
                Assert.False(program.Plates.IsPlateCompatibleWithInstrument("V", new Xfe.Instruments.Xfe24.Xfe24()));
                Assert.False(program.Cartridges.IsCartridgeCompatibleWithInstrument("B", new Xfe.Instruments.Xfe96.Xfe96()));
                Assert.False(program.Cartridges.IsCartridgeCompatibleWithInstrument("F", new Xfe.Instruments.RalriVik.RalriVik()));
            }
        }

        [Fact]
        public void AnUnknownTypeIsNotAvailableAndItsLookupsThrow()
        {
            using (var program = new ConsumablesProgram())
            {
                Assert.False(program.Plates.IsPlateTypeAvailable("Z"));
                // Availability answers false, while the value lookups throw the not-available
                // exceptions.
                Assert.Throws<XfePlateNotAvailable>(() => program.Plates.NumberOfWellFromPlateType("Z"));
                Assert.False(program.Cartridges.IsCartridgeTypeAvailable("Z"));
                Assert.Throws<XfeCartridgeNotAvailable>(() => program.Cartridges.DefaultKsvFromCartridgeType("Z"));
                // Types are looked up upper-cased.
                Assert.Equal(96, program.Plates.NumberOfWellFromPlateType("v"));
            }
        }

        [Fact]
        public void AnUnreadBarcodeGivesNoTypeAndTheEmptyTypeNeedsNoPlate()
        {
            using (var program = new ConsumablesProgram())
            {
                // A string the decoder cannot read yields the empty type, not null or an
                // exception.
                string type = BarcodeDecoder.GetPlateType("not a barcode");

                Assert.Equal("", type);
                Assert.Equal("", program.Plates.PlateName(type));
                // The empty type has no name and needs no ring pushed, yet asking for its volume
                // still throws.
                Assert.False(program.Plates.NeedToPushRing(type));
                Assert.Throws<XfePlateNotAvailable>(() => program.Plates.VolumeFromPlateType(type));
            }
        }

        [Fact]
        public void ADefinitionFileReplacesTheBuiltInOneAndAddsTheTypeItsNameCarries()
        {
            using (var program = new ConsumablesProgram(folder =>
            {
                // The file named for V carries a volume of 3.0, which replaces the built-in V
                // definition.
                Write(Path.Combine(folder, "XFe96PlaV.plate"), new XfePlate { Type = "V", Rows = 8, Columns = 12, Volume = 3.0, InstrumentsCompatibility = "XFe96" });
                Write(Path.Combine(folder, "XFe24PlaS.plate"), new XfePlate { Type = "S", Rows = 4, Columns = 6, InstrumentsCompatibility = "XFe24" });
                // A name shorter than ten characters carries no type and is passed over.
                Write(Path.Combine(folder, "Q.plate"), new XfePlate { Type = "Q", Rows = 4, Columns = 6 });
            }))
            {
                Assert.Equal(3.0, program.Plates.VolumeFromPlateType("V"));
                // Four rows by six columns give the 24 wells of the new type S.
                Assert.Equal(24, program.Plates.NumberOfWellFromPlateType("S"));
                // A definition without a version counts as version 1.
                Assert.Equal(1.0, program.Plates.PlateFileVersion("S"));
                // Q's definition sets Type to Q, but its short file name keeps it out, so the type
                // comes from the file name.
                Assert.False(program.Plates.IsPlateTypeAvailable("Q"));
                // The file's definition is the one the program's assay files take with them.
                Assert.NotNull(program.Plates.GetConfigurationFileForPlateType("V"));
            }
        }

        [Fact]
        public void ADefinitionFileThatCannotBeReadLeavesItsTypeUnusable()
        {
            // The file is cut off in the middle of an element, so it cannot be deserialized.
            using (var program = new ConsumablesProgram(folder => File.WriteAllText(Path.Combine(folder, "XFe24CarK.cartridge"), "<XfeCartridge><Rows>four")))
            {
                // The bad file does not stop the program starting; the failure surfaces as
                // XfeCartridgeNotAvailable only when K is looked up.
                Assert.Throws<XfeCartridgeNotAvailable>(() => program.Cartridges.NumProbesFromCartridgeType("K"));
            }
        }

        [Fact]
        public void ACartridgeWithoutACompatibilityListFitsEveryInstrument()
        {
            using (var program = new ConsumablesProgram(folder =>
                Write(Path.Combine(folder, "XFe24CarK.cartridge"), new XfeCartridge { Name = "K", Rows = 4, Columns = 6 })))
            {
                // Without a compatibility list the cartridge fits even an Xfe96, so the file
                // name's prefix does not restrict it.
                Assert.True(program.Cartridges.IsCartridgeCompatibleWithInstrument("K", new Xfe.Instruments.Xfe96.Xfe96()));
            }
        }

        [Fact]
        public void APlateWithoutLeapOrTargetValuesGivesEmptyLeapDataAndTheDefaultTargets()
        {
            using (var program = new ConsumablesProgram())
            {
                Assert.False(program.Plates.HasLeapParameters("V"));
                // With no leap parameters the leap info is still returned, with ALams null.
                Assert.Null(program.Plates.LEAPPlateInfoFromPlateType("V").ALams);
                // The targets fall back to 20 and 160 for OCR and 90 for ECAR.
                Assert.Equal(20, program.Plates.OcrTargetMin("V"));
                Assert.Equal(160, program.Plates.OcrTargetMax("V"));
                Assert.Equal(90, program.Plates.EcarTargetMax("V"));
            }
        }

        [Fact]
        public void ACartridgeExpiresAYearAfterItsLotDate()
        {
            // Lot 11024: day 110 of 2024, that is 19 April 2024.
            Assert.Equal(new DateTime(2025, 4, 19), BarcodeDecoder.GetExpirationDate(Cartridge24));
            // IsExpired compares with the current time, so this holds only once the expiration
            // date above has passed.
            Assert.True(BarcodeDecoder.IsExpired(Cartridge24));
            // A lot with an E carries no date: it is good for a year from now.
            Assert.False(BarcodeDecoder.IsExpired("B00084E1024B**+449-6+766-3300F+240-2***000A+204-4**+000+0125&"));
            // An empty barcode counts as expired.
            Assert.True(BarcodeDecoder.IsExpired(""));
        }

        /// <summary>
        /// Serializes the definition with an XmlSerializer for its declared type, the form in which
        /// the tests write definition files.
        /// </summary>
        private static void Write<T>(string path, T definition)
        {
            using (var file = File.Create(path))
                new XmlSerializer(typeof(T)).Serialize(file, definition);
        }
    }
}
