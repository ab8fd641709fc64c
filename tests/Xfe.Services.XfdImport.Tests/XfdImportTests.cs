/*
 * Writes sample older-format data files with the XfdFile builder into a temporary folder, imports
 * them the way the program does, and checks the resulting assay. The checks cover header fields,
 * wells and groups, protocol, tick signals, rate spans, O2 modifiers, calibration and command
 * history. xUnit creates a new instance for each test, so every test gets its own folder and
 * container from the constructor, and Dispose removes both. The remaining tests feed the importer
 * missing, misnamed, bad-magic, truncated and inconsistent files, and expect the specific
 * exception each one raises.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using Xunit;

namespace Xfe.Services.XfdImport.Tests
{
    /// <summary>
    /// An older data file is imported as the program imports it: the import services composed
    /// through MEF, the one whose legacy extension matches the file's picked, and Convert called.
    /// </summary>
    public class XfdImportTests : IDisposable
    {
        /// <summary>
        /// The GUID in the folder name keeps separate runs from sharing a folder. The constructor
        /// creates the folder and Dispose deletes it recursively.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "xfd-import-" + Guid.NewGuid().ToString("N"));
        private readonly CompositionContainer _container;

        public XfdImportTests()
        {
            // Registers the shared Mono WPF types before the container loads the importer's
            // assembly.
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            Directory.CreateDirectory(_folder);
            // The catalog holds only the importer's assembly, so Import chooses among the import
            // services that this assembly exports.
            _container = new CompositionContainer(new AssemblyCatalog(typeof(XfdFileImportService).Assembly));
            var batch = new CompositionBatch();
            // A bare mock satisfies the dialog-service import, so parts that import IDialogService
            // can be composed.
            batch.AddExportedValue(Mock.Of<IDialogService>());
            _container.Compose(batch);
        }

        public void Dispose()
        {
            _container.Dispose();
            // The recursive delete removes every file the test wrote.
            Directory.Delete(_folder, true);
        }

        private XfeAssay Import(string path)
        {
            // Matches the path's extension against each service's LegacyExtension after ToLower on
            // both. Single throws unless exactly one service matches. The file does not have to
            // exist for this lookup, so a missing .xfd file still reaches Convert.
            var importer = _container.GetExportedValues<IXfeImportService>()
                .Single(service => service.LegacyExtension.ToLower() == Path.GetExtension(path).ToLower());
            return (XfeAssay)importer.Convert(path);
        }

        /// <summary>
        /// The default name "Mito Run.xfd" is what makes the imported assay's Name "Mito Run".
        /// WriteTo returns the path it wrote.
        /// </summary>
        private string Write(XfdFile file, string name = "Mito Run.xfd")
        {
            return file.WriteTo(Path.Combine(_folder, name));
        }

        [Fact]
        public void OldDataFile_IsImportedIntoAnAssay()
        {
            // Plate type "A" is chosen here so that the plate volume checked further down is 3.34.
            var assay = Import(Write(new XfdFile { PlateType = "A" }));

            Assert.Equal("Mito Run", assay.Name);
            Assert.Equal("XF96-0042", assay.InstrumentSerialNumber);
            Assert.Equal("PLATE-BC", assay.PlateBarcode);
            Assert.Equal("CART-BC", assay.CartridgeBarcode);
            Assert.Equal("1.4.2.1", assay.VersionStamp);
            Assert.Equal(new Guid("{B4658CBE-352D-4F01-8DC2-0A6CDDBA2B89}"), assay.Instrument);

            // wells: 8 x 12, the temperature-correction wells as background, the file's group
            Assert.Equal(96, assay.Plate.Wells.Count);
            // Wells 0 and 95 are the first and last of the 8 × 12 wells.
            Assert.True(assay.Plate.Wells[0].IsBackground);
            Assert.True(assay.Plate.Wells[95].IsBackground);
            var control = assay.Groups.Single(g => g.GroupName == "Control");
            // Pairs each well with its index and keeps the indices of the Control wells. Counting
            // 12 per row, indices 1 and 2 sit in the first row and index 13 is row 1, column 1.
            Assert.Equal(new[] { 1, 2, 13 }, assay.Plate.Wells.Select((w, i) => new { w, i })
                .Where(x => x.w.ParentGroup == control).Select(x => x.i));

            // protocol: calibration, 3 x (mix, measure), injection A with 2 x (mix, measure) after it
            var instructions = assay.Protocol.Instructions;
            Assert.IsType<CalibrationInstruction>(instructions[0]);
            var basal = Assert.IsType<MeasurementInstruction>(instructions[1]);
            Assert.Equal(3, basal.LoopCount);
            Assert.Equal(TimeSpan.FromSeconds(180), basal.MixTime);
            // The injection sits at index 2, so the three basal mix/measure cycles form a single
            // instruction with LoopCount 3.
            var injection = Assert.IsType<InjectionInstruction>(instructions[2]);
            Assert.Equal(PortLocations.A, Assert.Single(injection.AssociatedPorts));
            Assert.True(injection.MeasureAfterInjection);
            Assert.Equal(2, injection.LoopCount);
            Assert.Equal(TimeSpan.FromSeconds(120), injection.MeasureTime);

            // ticks: time from the start, tray temperature, each well's signals in row-major order
            var data = assay.AssayDataSet;
            Assert.Equal(3, data.PlateTickDataSets.Count);
            var tick = data.PlateTickDataSets[2];
            // The timestamp is rounded to whole seconds before it is compared with 720 s, so
            // fractional seconds from the conversion do not fail the check.
            Assert.Equal(TimeSpan.FromMinutes(12), TimeSpan.FromSeconds(Math.Round(tick.TimeStamp.TotalSeconds)));
            Assert.Equal(37.2, tick.TrayTemperature, 6);
            var o2 = tick.AnalyteDataSetsByAnalyteName["O2"];
            var ph = tick.AnalyteDataSetsByAnalyteName["pH"];
            Assert.Equal(96, o2.CalibratedWellCount);
            // XfdFile.Signal recomputes the value the builder wrote for a given channel, tick and
            // well. Each assertion therefore proves that the channel landed in the right array at
            // the right well index.
            Assert.Equal(XfdFile.Signal(XfdFile.S2_O2_Light, 2, 13), o2.LedOnEmissionValues[13]);
            Assert.Equal(XfdFile.Signal(XfdFile.S2_O2_Dark, 2, 13), o2.LedOffEmissionValues[13]);
            Assert.Equal(XfdFile.Signal(XfdFile.RefO2_On, 2, 95), o2.LedOnReferenceValues[95]);
            Assert.Equal(XfdFile.Signal(XfdFile.RefO2_Off, 2, 0), o2.LedOffReferenceValues[0]);
            Assert.Equal(XfdFile.Signal(XfdFile.S2_O2, 2, 40), o2.CorrectedEmissionValues[40]);
            Assert.Equal(XfdFile.Signal(XfdFile.S2_PH_Light, 2, 50), ph.LedOnEmissionValues[50]);
            Assert.Equal(XfdFile.Signal(XfdFile.RefPH_Off, 2, 50), ph.LedOffReferenceValues[50]);

            // rates and modifiers
            Assert.Equal(new[] { "0-1", "2-2" }, data.RateSpans.Select(r => r.StartTickIndex + "-" + r.EndTickIndex));
            var modifiers = data.O2DataModifiers;
            Assert.Equal(O2CalculationMethod.Noah, modifiers.O2CalculationMethod);
            Assert.Equal(0.214, modifiers.FO);
            Assert.Equal(0.0217, modifiers.Ksv);
            Assert.Equal(0.55, modifiers.Plate.CO);
            Assert.Equal(0.33, modifiers.Plate.COb);
            Assert.Equal(300.0, modifiers.Plate.TauW);
            Assert.Equal(20.5, modifiers.Plate.ChamberVolume);
            // Both sides are compared as float, so the check runs at single precision.
            Assert.Equal(3.34f, (float)modifiers.PlateVolume);  // plate type "A"
            // The expected value is 0.2 × 3 = 0.6, compared to 12 decimal places.
            Assert.Equal(0.2 * 3, modifiers.SGB1[3], 12);
            Assert.Equal(755.5, data.EnvironmentDataModifiers.AtmosphericPressure);

            // calibration: 8 rows of 12, the well 4 % off its target flagged
            var calibration = data.AnalyteCalibrationsByAnalyteName["O2"];
            Assert.Equal(8, calibration.LedValues.Count);
            // Written as 1000 + 12; 12 is the row-major index of row 1, column 0.
            Assert.Equal(1000 + 12, calibration.LedValues[1][0]);
            // Well 5 is the one written off its target; its neighbour, well 4, stays GOOD.
            Assert.Equal(CalibrationQuality.OUTSIDE_CALIBRATION_RANGE, calibration.LedStatusValues[0][5]);
            Assert.Equal(CalibrationQuality.GOOD, calibration.LedStatusValues[0][4]);
            Assert.Equal(2.5, calibration.GainEquation.C2);

            // the injection event is numbered against the injection instruction's position
            var inject = data.CommandHistory.Single(c => c.CommandName == "XF - PC_Inject");
            // The inject event's CommandIndex equals the injection instruction's Position, while
            // the measure event is numbered 0.
            Assert.Equal(injection.Position, inject.CommandIndex);
            Assert.Equal(0, data.CommandHistory.Single(c => c.CommandName == "XF - PC_Measure").CommandIndex);
        }

        [Fact]
        public void FluidicsMethod_TakesF0AndKsvFromTheDirectKsvCurve()
        {
            // Setting O2CalcMethod to 7 switches the method to Fluidics, and the F0 and Ksv values
            // then differ from the Noah case.
            var modifiers = Import(Write(new XfdFile { O2CalcMethod = 7 })).AssayDataSet.O2DataModifiers;

            Assert.Equal(O2CalculationMethod.Fluidics, modifiers.O2CalculationMethod);
            Assert.Equal(48000, modifiers.FO);
            Assert.Equal(0.019, modifiers.Ksv);
        }

        [Fact]
        public void PhWellOffItsTarget_IsOutsideTheCalibrationRange()
        {
            // 4 % off is within the 5 % tolerance, but not within the 2 % that keeps a well valid.
            var ph = Import(Write(new XfdFile { BadPhWell = 5 })).AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"];

            // Only the off-target pH well is flagged; the well next to it stays GOOD.
            Assert.Equal(CalibrationQuality.OUTSIDE_CALIBRATION_RANGE, ph.LedStatusValues[0][5]);
            Assert.Equal(CalibrationQuality.GOOD, ph.LedStatusValues[0][4]);
        }

        [Fact]
        public void RunningMedium_KeepsItsSupplementsAndPreparer()
        {
            var medium = Import(Write(new XfdFile { RunningMedium = true })).Groups.Single(g => g.GroupName == "Control")
                .RunningMediaCondition.RunningMedia[0];

            Assert.Equal("Glucose 10 mM", medium.Supplements);
            Assert.Equal("Medium Maker", medium.PreparedBy);
        }

        [Fact]
        public void MissingFile_IsRefused()
        {
            // The extension still matches, so the service's own check refuses the missing file.
            Assert.Throws<XfeFileNotFoundException>(() => Import(Path.Combine(_folder, "none.xfd")));
        }

        [Fact]
        public void FileOfAnotherExtension_IsRefused()
        {
            // With the name "run.xfd.bak" the extension is ".bak", which Import's lookup would not
            // match. The service is therefore taken directly, and GetExportedValue succeeds only
            // if the container exports exactly one import service.
            var path = Write(new XfdFile(), "run.xfd.bak");
            var importer = _container.GetExportedValue<IXfeImportService>();

            Assert.Throws<XfeInvalidFileException>(() => importer.Convert(path));
        }

        [Fact]
        public void UnknownMagicNumber_IsRefused()
        {
            // A magic number the importer does not recognise is refused with its own exception
            // type.
            Assert.Throws<XfeUnknownFileException>(() => Import(Write(new XfdFile { Magic = 1234 })));
        }

        [Fact]
        public void TruncatedFile_IsRefused()
        {
            var bytes = new XfdFile().ToBytes();
            var path = Path.Combine(_folder, "cut.xfd");
            // Dropping the last 100 bytes cuts the file short; the stream's EndOfStreamException
            // reaches the caller unwrapped.
            File.WriteAllBytes(path, bytes.Take(bytes.Length - 100).ToArray());

            Assert.Throws<EndOfStreamException>(() => Import(path));
        }

        [Fact]
        public void TickCountBeyondTheFile_IsRefusedBeforeReadingTicks()
        {
            // With int.MaxValue ticks, the count is checked against the bytes still left in the
            // file before any tick is read, and this message is raised.
            var error = Assert.Throws<EndOfStreamException>(() => Import(Write(new XfdFile { WrittenTickCount = int.MaxValue })));

            Assert.Equal("Item count exceeds the remaining XFD file data.", error.Message);
        }

        [Fact]
        public void NegativeCalibrationWellCount_IsRefused()
        {
            // A negative well count is reported as invalid data rather than as a read past the
            // end.
            Assert.Throws<InvalidDataException>(() => Import(Write(new XfdFile { O2WellCount = -1 })));
        }
    }
}
