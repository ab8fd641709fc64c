/*
 * Tests the data-QC results service from end to end over a real database file. The constructor
 * points the QC_DB_FILE environment variable at a new path under the temp folder before it takes
 * the service from a MEF container built over the service's assembly, so each test writes to its
 * own file. Run builds one complete result with two wells. The facts write results through
 * AddAssayTestResults and read them back through the GetAssayTestResults overloads. They cover
 * fields surviving the round trip, one instrument record per serial, exclusive date bounds,
 * refusing incomplete results before any file exists, and reading a file that is not a database.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using DataQCTest.Database;
using MIRONO.Infrastructure.Interfaces.Services.QC;
using QC.Services.Persistence;
using Xunit;

namespace QC.Services.Persistence.Tests
{
    /// <summary>
    /// The data-QC results service as the program finds it (its MEF export), over a database file
    /// that each test makes in a folder of its own; the appSettings name the file as QC_DB_FILE.
    /// </summary>
    public class QCDataServiceTests
    {
        /// <summary>
        /// Fixed creation time; the date test offsets it by whole days, so each run has a distinct
        /// instant.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2024, 3, 1, 10, 0, 0);

        private readonly string _file;
        private readonly IQCDataService _service;

        public QCDataServiceTests()
        {
            // A new Guid folder per test instance keeps each test's rows apart. The folder is not
            // created here, so a refused write can leave no file behind, and the corrupt-file test
            // has to create the directory itself.
            _file = Path.Combine(Path.GetTempPath(), "QC.Services.Persistence.Tests", Guid.NewGuid().ToString("N"), "DataQC.sqlite");
            // Set before the container is built, so the service resolved on the next line uses
            // this path.
            Environment.SetEnvironmentVariable("QC_DB_FILE", _file);
            // Resolving through the export takes the service as the program finds it, rather than
            // constructing QCDataService directly.
            _service = new CompositionContainer(new AssemblyCatalog(typeof(QCDataService).Assembly)).GetExportedValue<IQCDataService>();
        }

        /// <summary>
        /// The pass flags differ between the two wells so the read-back can tell them apart.
        /// ResultFileName is built from the creation date in yyyyMMdd form.
        /// </summary>
        private static AssayTestResults Run(string serial, DateTime created) => new AssayTestResults
        {
            Instrument = new Instrument { SerialNumber = serial },
            OperatorName = "Ada",
            ResultFileName = $"QC {created:yyyyMMdd}.xflr",
            Created = created,
            OCRAverage = 101.5,
            OCRAveragePass = true,
            pHGainCalculated = 0.92,
            GlobalPass = true,
            WellResults =
            {
                new WellResults { WellIndex = 0, OCR = 100, O2 = 151.2, PH = 7.4, OCRPass = true },
                new WellResults { WellIndex = 1, OCR = 103, O2 = 149.8, PH = 7.35, PHCalibrationPass = true },
            },
        };

        [Fact]
        public void AResultIsWrittenAndReadBackWithItsWells()
        {
            _service.AddAssayTestResults(Run("XF100", Day));

            // The file exists only after a successful write; the refusal test expects the opposite
            // after a refused one.
            Assert.True(File.Exists(_file));
            var read = (AssayTestResults)Assert.Single(_service.GetAssayTestResults());
            Assert.Equal("QC 20240301.xflr", read.ResultFileName);
            Assert.Equal("Ada", read.OperatorName);
            Assert.Equal(Day, read.Created);
            Assert.Equal(101.5, read.OCRAverage);
            Assert.Equal(0.92, read.pHGainCalculated);
            Assert.True(read.OCRAveragePass && read.GlobalPass);
            // Run never sets OCRCVPass, so it must come back at its default of false.
            Assert.False(read.OCRCVPass);
            // Wells are ordered by WellIndex before comparing, because the read is not assumed to
            // keep insertion order.
            var wells = read.WellResults.OrderBy(w => w.WellIndex).ToList();
            Assert.Equal(new[] { 151.2, 149.8 }, wells.Select(w => w.O2));
            Assert.Equal(new[] { 7.4, 7.35 }, wells.Select(w => w.PH));
            Assert.Equal(new[] { true, false }, wells.Select(w => w.OCRPass));
            Assert.Equal(new[] { false, true }, wells.Select(w => w.PHCalibrationPass));
            // Every stored well must carry the Id its parent result received when it was written.
            Assert.All(wells, w => Assert.Equal(read.Id, w.AssayTestResultsId));
        }

        [Fact]
        public void AResultsWellsAreReadThroughItsInterface()
        {
            _service.AddAssayTestResults(Run("XF100", Day));

            // No cast to AssayTestResults here, so the wells must be reachable through the
            // interface type that GetAssayTestResults returns.
            var wells = Assert.Single(_service.GetAssayTestResults()).WellResults;
            Assert.Equal(new[] { 151.2, 149.8 }, wells.OrderBy(w => w.WellIndex).Select(w => w.O2));
        }

        [Fact]
        public void RunsOfOneInstrumentShareItsRecord()
        {
            _service.AddAssayTestResults(Run("XF100", Day));
            _service.AddAssayTestResults(Run("XF100", Day.AddDays(1)));
            _service.AddAssayTestResults(Run("XF200", Day));

            var first = _service.GetAssayTestResults("XF100");
            var other = Assert.Single(_service.GetAssayTestResults("XF200"));

            Assert.Equal(2, first.Count);
            // The two XF100 runs must share one InstrumentId and XF200 must get another, so the
            // service reuses an instrument by serial rather than adding one per run.
            Assert.Equal(first[0].InstrumentId, first[1].InstrumentId);
            Assert.NotEqual(first[0].InstrumentId, other.InstrumentId);
        }

        [Fact]
        public void DateBoundsLeaveOutRunsCreatedOnThem()
        {
            foreach (var days in new[] { 0, 1, 2 })
            {
                // Runs at Day, Day plus one and Day plus two.
                _service.AddAssayTestResults(Run("XF100", Day.AddDays(days)));
            }

            // Both bounds are exclusive: between Day and Day plus two, only the run at Day plus
            // one remains.
            Assert.Equal(new[] { Day.AddDays(1) }, _service.GetAssayTestResults("XF100", Day, Day.AddDays(2)).Select(r => r.Created));
            // A start bound alone drops the run on Day. A null start with only an end drops the
            // run at Day plus two. Both results are sorted, because the service's order is not
            // assumed.
            Assert.Equal(new[] { Day.AddDays(1), Day.AddDays(2) }, _service.GetAssayTestResults("XF100", Day).Select(r => r.Created).OrderBy(d => d));
            Assert.Equal(new[] { Day, Day.AddDays(1) }, _service.GetAssayTestResults("XF100", null, Day.AddDays(2)).Select(r => r.Created).OrderBy(d => d));
            // An unknown serial yields an empty list even over a range that covers every run.
            Assert.Empty(_service.GetAssayTestResults("XF999", Day.AddDays(-1), Day.AddDays(3)));
        }

        [Theory]
        [InlineData("Instrument")]
        [InlineData("Instrument.SerialNumber")]
        [InlineData("OperatorName")]
        [InlineData("ResultFileName")]
        public void AResultMissingAFieldIsRefusedAndNothingIsWritten(string missing)
        {
            var run = Run("XF100", Day);
            // Each case blanks one required field, with null or an empty string. The expected
            // ArgumentException.ParamName is that same path string.
            switch (missing)
            {
                case "Instrument": run.Instrument = null; break;
                case "Instrument.SerialNumber": run.Instrument.SerialNumber = ""; break;
                case "OperatorName": run.OperatorName = null; break;
                case "ResultFileName": run.ResultFileName = ""; break;
            }

            var error = Assert.Throws<ArgumentException>(() => _service.AddAssayTestResults(run));

            Assert.Equal(missing, error.ParamName);
            // Validation must reject the result before the database file is ever created.
            Assert.False(File.Exists(_file));
        }

        [Fact]
        public void AFileThatIsNoDatabaseFailsTheRead()
        {
            // The directory and the text are written first so the service meets an existing file
            // at its path that is not a database.
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            File.WriteAllText(_file, "these are not the QC results you are looking for, but text that fills a page of a database file");

            // ThrowsAny accepts any exception type, so the exact failure raised by the database
            // layer is left open.
            Assert.ThrowsAny<Exception>(() => _service.GetAssayTestResults("XF100"));
        }
    }
}
