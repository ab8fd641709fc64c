/*
 * Records, as audit-trail entries, what changed between an assay's stored session XML and a new
 * session XML. Run hands both strings to XmlDifference and takes its difference list. For each
 * difference it writes one message to AuditTrailManager under the assay's file name. It also
 * appends a matching AuditTrailEntry to the assay's own AuditTrail.
 */
using System;
using System.Collections.Generic;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Client.Domain.Assay;
using System.Net;

namespace MIRONO.Client.Domain.Assay
{
    public class XfeAssaySessionAuditHelper
    {
        private string originalFile;
        private string newFile;
        private string user;
        private XfeAssay assay;
        public List<DiffElement> DifferenceList = new List<DiffElement>();
        /// <summary>
        /// The original XML is read from the assay's SessionData here, so a later reassignment of
        /// SessionData does not change what Run compares.
        /// </summary>
        public XfeAssaySessionAuditHelper(XfeAssay _assay, string _newFile, string _user)
        {
            originalFile = _assay.SessionData;
            newFile = _newFile;
            assay = _assay;
            user = _user;
        }

        /// <summary>
        /// LoadEntries runs even when the comparison fails; the list is then null and it returns at
        /// once. The value returned is the comparison's result only.
        /// </summary>
        public bool Run()
        {
            XmlDifference xd = new XmlDifference(originalFile, newFile);
            bool result = xd.Run();
            this.DifferenceList = xd.DifferenceList;
            LoadEntries();
            return result;
        }

        /// <summary>
        /// Builds one message per difference kind. For example, component "Normalization item: 2"
        /// edited from 1.0 to 1.5 gives "Normalization item: 2 Edited From 1.0 to 1.5 ". An
        /// exception stops the loop and yields false, keeping any entries already written.
        /// </summary>
        private bool LoadEntries()
        {
            bool result = true;
            if (DifferenceList == null || DifferenceList.Count < 1)
            {
                return result;
            }
                        
            try
            {
                foreach (DiffElement diff in DifferenceList)
                {
                    string entryMessage = string.Empty;                    
                    if (diff.DifferenceType == DiffElement.DiffType.Added)
                    {
                        entryMessage = String.Format("{0} Added {1}", diff.Component, diff.Change);
                    }
                    else if (diff.DifferenceType == DiffElement.DiffType.Removed)
                    {
                        entryMessage = String.Format("{0} Removed {1}.", diff.Component, diff.Original);
                    }
                    else
                    {
                        entryMessage = String.Format("{0} Edited From {1} to {2} ", diff.Component, diff.Original, diff.Change);
                    }

                    //Add to logs
                    AuditTrailManager.AddAuditTrailEntry(assay.FileName, entryMessage, true, EventType.Good);
                    AddAuditTrailEntryToAssay(diff.Component, entryMessage);
                }
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }
        private void AddAuditTrailEntryToAssay(string category, string message)
        {
            // The difference's component label becomes the entry's category, and the timestamp is
            // local time.
            var entry = new AuditTrailEntry
            {
                TimeStamp = DateTime.Now,
                Category = category,
                Description = message,
                UserId = user,
                AuditTrailType = EventType.Good,
                HostName = Dns.GetHostName(),
                SwName = AssayHelper.VersionInfo.ProductName,
                SwVersion = AssayHelper.VersionInfo.ProductVersion
            };

            // Set after the initializer because it copies the HostName assigned there.
            entry.InstrumentName = entry.HostName;
            entry.InstrumentType = "";
            entry.ID = Guid.NewGuid().ToString();
            entry.IsNew = true;
            entry.Reviewed = false;
            assay.AuditTrail.Add(entry);
        }
    }
}
