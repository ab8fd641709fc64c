/*
 * Tests of AuditTrail: adding entries, finding the new ones, and saving them to a file. xUnit
 * creates a new instance for each test, so each test gets its own empty temporary folder from the
 * constructor, and Dispose deletes that folder afterwards. Trail() builds the same two-entry trail
 * for every test. Read loads a saved file with DataContractSerializer as a List<AuditTrailEntry>,
 * so the tests expect a save to write the data-contract XML of that list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Xunit;

namespace Agilent.MassSpectrometry.Compliance.Tests
{
    public class AuditTrailTests : IDisposable
    {
        /// <summary>
        /// The GUID suffix gives each test instance its own folder, so tests running at the same
        /// time never share files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "AuditTrailTests_" + Guid.NewGuid().ToString("N"));

        public AuditTrailTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // The recursive delete also removes any trail file the test saved.
            Directory.Delete(_folder, true);
        }

        private static AuditTrail Trail()
        {
            var trail = new AuditTrail();
            trail.AddEntry(new AuditTrailEntry { ID = "1", UserName = "ann", Description = "Plate created", LocalTime = new DateTimeOffset(2024, 3, 10, 9, 0, 0, TimeSpan.Zero) });
            // Only entry 2 is marked IsNew, which is why the first test expects "2" and "3" and
            // never "1".
            trail.AddEntry(new AuditTrailEntry { ID = "2", UserName = "bob", Description = "Group renamed", IsNew = true, LocalTime = new DateTimeOffset(2024, 3, 11, 9, 0, 0, TimeSpan.Zero) });
            return trail;
        }

        private static List<AuditTrailEntry> Read(string file)
        {
            using (var stream = File.OpenRead(file))
                return (List<AuditTrailEntry>)new DataContractSerializer(typeof(List<AuditTrailEntry>)).ReadObject(stream);
        }

        [Fact]
        public void OnlyUnreviewedEntriesAreNewAndAddingAnEntryIsAnnounced()
        {
            var trail = Trail();
            var changed = new List<string>();
            trail.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            trail.AddEntry(new AuditTrailEntry { ID = "3", IsNew = true });

            Assert.Equal(new[] { "2", "3" }, trail.GetNewAuditTrailEntries().Select(e => e.ID));
            // A single AddEntry must raise exactly one PropertyChanged, and it must name
            // AuditTrailEntries.
            Assert.Equal(new[] { "AuditTrailEntries" }, changed);
        }

        [Fact]
        public void SavingWritesTheEntriesAndASaveWithoutANameGoesToTheSameFile()
        {
            var trail = Trail();
            string file = Path.Combine(_folder, "trail.xml");

            Assert.True(trail.SaveAuditTrail(file));
            trail.AddEntry(new AuditTrailEntry { ID = "3", Category = "Audit Trail Review", ReviewComment = "checked" });
            // An empty name reuses the file from the first save, so reading that file afterwards
            // finds all three entries.
            Assert.True(trail.SaveAuditTrail(string.Empty));

            var saved = Read(file);
            Assert.Equal(new[] { "1", "2", "3" }, saved.Select(e => e.ID));
            Assert.Equal("Group renamed", saved[1].Description);
            // The DateTimeOffset must come back unchanged from the file, not only the string
            // fields.
            Assert.Equal(trail.AuditTrailEntries[1].LocalTime, saved[1].LocalTime);
            Assert.Equal("checked", saved[2].ReviewComment);
            Assert.Equal(file, trail.FileName);
        }

        [Fact]
        public void ATrailNeverSavedHasNowhereToSaveWithoutAName()
        {
            // A trail that was never saved has no file name, so an empty name gives false.
            Assert.False(Trail().SaveAuditTrail(string.Empty));
        }

        [Fact]
        public void ASaveThatCannotWriteFailsAndKeepsNoFile()
        {
            var trail = Trail();

            // The subfolder does not exist, so the write fails; FileName stays null, which shows
            // that a failed save does not keep the name.
            Assert.False(trail.SaveAuditTrail(Path.Combine(_folder, "missing", "trail.xml")));
            Assert.Null(trail.FileName);
        }
    }
}
