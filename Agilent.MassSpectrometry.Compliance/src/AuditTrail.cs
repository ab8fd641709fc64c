// The audit trail that the viewer shows: its entries, the new (unreviewed) ones, and saving it to a file.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace Agilent.MassSpectrometry.Compliance
{
    /// <summary>
    /// The fields of one audit trail entry that a reader of the trail sees.
    /// </summary>
    public interface IAuditTrailEntry
    {
        string ID { get; }
        string UserName { get; }
        DateTimeOffset LocalTime { get; }
        string Category { get; }
        string Description { get; }
        string SwName { get; }
        string SwVersion { get; }
        string InstrumentName { get; }
        string InstrumentType { get; }
        string HostName { get; }
        bool IsNew { get; }
        string ReviewedBy { get; }
        DateTimeOffset? ReviewTime { get; }
        string ReviewComment { get; }
    }

    /// <summary>
    /// One entry of an audit trail; each public property is a column of the viewer's grid.
    /// </summary>
    public class AuditTrailEntry : IAuditTrailEntry, ICloneable
    {
        public AuditTrailEntry()
        { }

        /// <summary>
        /// Copies every field of the given entry.
        /// </summary>
        public AuditTrailEntry(AuditTrailEntry other)
        {
            ID = other.ID;
            EntryType = other.EntryType;
            EntityName = other.EntityName;
            EntityVersion = other.EntityVersion;
            UserName = other.UserName;
            FullName = other.FullName;
            LocalTime = other.LocalTime;
            Category = other.Category;
            Description = other.Description;
            Reason = other.Reason;
            Error = other.Error;
            SwName = other.SwName;
            SwVersion = other.SwVersion;
            InstrumentName = other.InstrumentName;
            InstrumentType = other.InstrumentType;
            HostName = other.HostName;
            IsNew = other.IsNew;
            ReviewedBy = other.ReviewedBy;
            ReviewTime = other.ReviewTime;
            ReviewComment = other.ReviewComment;
        }

        public string ID { get; set; }
        public string EntryType { get; set; }
        public string EntityName { get; set; }
        public string EntityVersion { get; set; }
        public string UserName { get; set; }
        public string FullName { get; set; }
        public DateTimeOffset LocalTime { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        public string Reason { get; set; }
        public string Error { get; set; }
        public string SwName { get; set; }
        public string SwVersion { get; set; }
        public string InstrumentName { get; set; }
        public string InstrumentType { get; set; }
        public string HostName { get; set; }
        public bool IsNew { get; set; }
        public string ReviewedBy { get; set; }
        public DateTimeOffset? ReviewTime { get; set; }
        public string ReviewComment { get; set; }

        public object Clone()
        {
            return new AuditTrailEntry(this);
        }
    }

    /// <summary>
    /// The entries of one audit trail. PropertyChanged is raised whenever an entry is added.
    /// </summary>
    public class AuditTrail : INotifyPropertyChanged
    {
        private readonly ObservableCollection<AuditTrailEntry> m_entries = new ObservableCollection<AuditTrailEntry>();

        public AuditTrail()
        {
            m_entries.CollectionChanged += (s, e) => OnPropertyChanged(nameof(AuditTrailEntries));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets the entries in the order they were added.
        /// </summary>
        public ObservableCollection<AuditTrailEntry> AuditTrailEntries
        {
            get { return m_entries; }
        }

        /// <summary>
        /// Gets the file the trail was last saved to; null until a save succeeds.
        /// </summary>
        public string FileName { get; private set; }

        public void AddEntry(AuditTrailEntry entry)
        {
            m_entries.Add(entry);
        }

        /// <summary>
        /// Gets the entries that have not been reviewed yet.
        /// </summary>
        public IEnumerable<IAuditTrailEntry> GetNewAuditTrailEntries()
        {
            return m_entries.Where(e => e.IsNew).ToList();
        }

        /// <summary>
        /// Gets the trail's own default entry: the newest entry that names the monitored entity,
        /// or null when no entry does.
        /// </summary>
        public IAuditTrailEntry GetDefaultAuditTrailEntry()
        {
            return m_entries.LastOrDefault(e => !string.IsNullOrEmpty(e.EntityName));
        }

        /// <summary>
        /// Writes the entries to the given file, or to the file of the last save when the name is
        /// empty. Returns false when there is no file to write or the write fails.
        /// </summary>
        public bool SaveAuditTrail(string fileName)
        {
            string path = string.IsNullOrEmpty(fileName) ? FileName : fileName;
            if (string.IsNullOrEmpty(path))
                return false;

            try
            {
                using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    new DataContractSerializer(typeof(List<AuditTrailEntry>)).WriteObject(stream, m_entries.ToList());
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }

            FileName = path;
            return true;
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
