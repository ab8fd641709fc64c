/*
 * Checks the Cyclone data service against a real database, driving every call through the data
 * service that a fresh CycloneProgram exposes. xUnit builds a new instance of the class for each
 * fact, so the constructor makes a new program and its database file before every test, and
 * Dispose ends that program afterwards. The helpers Scan and AddSet fill in only the fields the
 * service needs, so each test states just the values it asserts on. The tests cover repeated
 * scans, image sets and their images, per-well counts and flags, refused writes, cascading deletes
 * and renames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyclone.Database;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;
using Vortex.Client.Domain;
using Xunit;

namespace Cyclone.Services.Persistence.Tests
{
    /// <summary>
    /// Each test has a database file of its own, made when the program sets its path.
    /// </summary>
    public class CycloneDataServiceTests : IDisposable
    {
        /// <summary>
        /// One program per test instance, so no plate, set or count is carried from one fact to the
        /// next.
        /// </summary>
        private readonly CycloneProgram _program;

        public CycloneDataServiceTests()
        {
            // Entity Framework reads every type of the foundation when it meets ImageSetType.
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            // The registration runs before the program is created, so it is in place before any
            // data call reaches the context.
            _program = new CycloneProgram();
        }

        private ICycloneDataService Data => _program.Data;

        /// <summary>
        /// xUnit calls this after each fact, so the program made in the constructor is disposed
        /// every time.
        /// </summary>
        public void Dispose() => _program.Dispose();

        /// <summary>
        /// The name is built from the barcode and Notes is left unset, so tests that check notes
        /// scan with their own Plate.
        /// </summary>
        private void Scan(string barcode) => Data.ScanPlate(new Plate { Barcode = barcode, Name = "Plate " + barcode });

        /// <summary>
        /// A set is given its plate, name, a Brightfield type and notes; the failing-action test
        /// shows that an empty ImageSet is refused with two errors.
        /// </summary>
        private ICycloneImageSet AddSet(string barcode, string name) =>
            Data.AddImageSet(new ImageSet { PlateID = barcode, Name = name, Type = ImageSetType.Brightfield, Notes = "notes" });

        [Fact]
        public void ScannedPlateIsReadBackWithEveryScan()
        {
            Data.ScanPlate(new Plate { Barcode = "P1", Name = "First", Notes = "n1" });
            // The same barcode scanned a second time updates the plate rather than adding one, so
            // the later name and notes win.
            Data.ScanPlate(new Plate { Barcode = "P1", Name = "Second", Notes = "n2" });

            var plate = Data.GetPlates().Single();
            Assert.Equal("P1", plate.Barcode);
            Assert.Equal("Second", plate.Name);
            Assert.Equal("n2", Data.GetPlate("P1").Notes);
            // Each scan is kept as its own record with a time, so two scans of P1 give two timed
            // entries under one plate.
            Assert.Equal(2, Data.GetScansForPlate("P1").Count(s => s.Scanned.HasValue));
        }

        [Fact]
        public void ImageSetIsReadBackWithItsImages()
        {
            Scan("P1");
            var set = AddSet("P1", "Day 1");
            // Images are added through the set that AddImageSet returned, which ties them to that
            // set's ID.
            Data.AddImage(set, new Image { Label = "A1", Path = "P1/A1.png" });
            Data.AddImage(set, new Image { Label = "B2", Path = "P1/B2.png" });

            var read = Data.GetImageSet("P1", "Day 1");
            Assert.Equal(set.ID, read.ID);
            Assert.Equal(ImageSetType.Brightfield, read.Type);
            // The labels are sorted before comparing because the order the images are read back in
            // is not asserted.
            Assert.Equal(new[] { "A1", "B2" }, read.Images.Select(i => i.Label).OrderBy(l => l));
            var listed = Data.GetImageSetsForPlate("P1").Single();
            // A set taken from the plate's listing can be handed back to fetch its images by path.
            Assert.Equal(new[] { "P1/A1.png", "P1/B2.png" }, Data.GetImagesForImageSet(listed).Select(i => i.Path).OrderBy(p => p));
        }

        [Fact]
        public void CountsAreReadBackOnePerWell()
        {
            Scan("P1");
            Data.AddCount("P1", "A1", 120);
            Data.AddCount("P1", "B1", 80);
            // A second count for A1 replaces the first, so A1 ends at 150 and not 120 or 270.
            Data.AddCount("P1", "A1", 150);

            Assert.Equal(new Dictionary<string, long> { { "A1", 150 }, { "B1", 80 } }, Data.GetCountsForPlate("P1"));
        }

        [Fact]
        public void FlaggedWellIsReadBackButIsNoCount()
        {
            Scan("P1");
            Data.FlagWell("P1", "C3", ImageFlags.Attention);

            Assert.Equal(ImageFlags.Attention, Data.GetFlags("P1")["C3"]);
            // A flag is stored apart from the counts, so flagging C3 adds no count entry.
            Assert.Empty(Data.GetCountsForPlate("P1"));
        }

        [Fact]
        public void FailingActionReportsEveryErrorAndWritesNothing()
        {
            Scan("P1");

            var missing = Assert.Throws<CycloneDBException>(() => Data.AddImageSet(new ImageSet()));
            // Each missing field is reported on its own line joined by CRLF, so two errors split
            // into exactly two lines.
            Assert.Equal(2, missing.Message.Split(new[] { "\r\n" }, StringSplitOptions.None).Length);
            AddSet("P1", "Day 1");
            var duplicate = Assert.Throws<CycloneDBException>(() => AddSet("P1", "Day 1"));
            Assert.Contains("already has an Image set named Day 1", duplicate.Message);
            // The refused duplicate wrote nothing: only the first Day 1 set exists.
            Assert.Single(Data.GetImageSets());
        }

        [Fact]
        public void ScanWithoutBarcodeIsRefused()
        {
            Assert.Throws<CycloneDBException>(() => Data.ScanPlate(new Plate { Barcode = "" }));
            // The refused scan leaves no plate behind.
            Assert.Empty(Data.GetPlates());
        }

        [Fact]
        public void DeletedPlateTakesItsImageSetsAndCounts()
        {
            Scan("P1");
            Scan("P2");
            Data.AddImage(AddSet("P1", "Day 1"), new Image { Label = "A1", Path = "P1/A1.png" });
            Data.AddCount("P1", "A1", 10);

            // Deleting P1 also removes its image set, that set's image and its count, and leaves
            // P2 as it was.
            Data.DeletePlate("P1");

            Assert.Equal("P2", Data.GetPlates().Single().Barcode);
            Assert.Empty(Data.GetImageSets());
            Assert.Empty(Data.GetCountsForPlate("P1"));
            // A barcode already deleted is not found again, so a second delete throws.
            Assert.Throws<CycloneDBException>(() => Data.DeletePlate("P1"));
        }

        [Fact]
        public void DeletePlatesTakesOnlyPlatesScannedBeforeTheCutoff()
        {
            Scan("P1");

            // A cutoff an hour before now is earlier than the scan, so P1 stays; a cutoff an hour
            // ahead is later than the scan, so P1 goes.
            Data.DeletePlates(DateTime.Now.AddHours(-1));
            Assert.NotNull(Data.GetPlate("P1"));
            Data.DeletePlates(DateTime.Now.AddHours(1));
            Assert.Null(Data.GetPlate("P1"));
        }

        [Fact]
        public void ImageSetCannotTakeTheNameOfAnotherOnItsPlate()
        {
            Scan("P1");
            AddSet("P1", "Day 1");
            var second = AddSet("P1", "Day 2");

            second.Name = "Day 1";
            // The rename clashes with Day 1 on the same plate and is refused.
            Assert.Throws<CycloneDBException>(() => Data.UpdateImageSet(second));
            second.Name = "Day 3";
            // An unused name is accepted for the same object, so the list then holds Day 1 and Day
            // 3.
            Data.UpdateImageSet(second);
            Assert.Equal(new[] { "Day 1", "Day 3" }, Data.GetImageSetsForPlate("P1").Select(s => s.Name).OrderBy(n => n));
        }

        [Fact]
        public void ImageSetListedForItsPlateCanBeRenamed()
        {
            Scan("P1");
            AddSet("P1", "Day 1");

            var listed = Data.GetImageSetsForPlate("P1").Single();
            listed.Name = "Day 2";
            // An object taken from the plate's listing, rather than from AddImageSet, can also be
            // saved with a new name.
            Data.UpdateImageSet(listed);
            Assert.Equal("Day 2", Data.GetImageSetsForPlate("P1").Single().Name);
        }

        [Fact]
        public void WithoutADatabaseFileThereIsNoContext()
        {
            // This second program is made without a database and disposed by the using block; the
            // program from the constructor still exists alongside it.
            using (new CycloneProgram(withDatabase: false))
            {
                Assert.Throws<CycloneMissingDBException>(() => CycloneContext.GetContext());
            }
        }
    }
}
