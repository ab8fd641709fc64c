/*
 * Holds version numbers for the hardware boards plus a version string, and writes an audit trail
 * entry whenever one of them changes. Each setter passes the old field value and the new value to
 * AddEntryToAuditTrail before storing the new value. That order is what lets the entry record
 * "from old to new". Every assignment that changes a value logs an entry, whatever code makes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using XFEInstrumentControler.Configuration.Model;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Client.Domain.Instrument
{
    /// <summary>
    /// Stores versioning info about each major hardware board 
    /// </summary>    
    public class VersionsSettings
    {
        public VersionsSettings()
        {
        }

        private double _MainBoard;
        public double MainBoard
        {
            get { return _MainBoard; }
            set
            {
                AddEntryToAuditTrail("MainBoard", _MainBoard, value);
                _MainBoard = value;
            }
        }

        private double _EOBoard;
        public double EOBoard
        {
            get { return _EOBoard; }
            set
            {
                AddEntryToAuditTrail("EOBoard", _EOBoard, value);
                _EOBoard = value;
            }
        }

        private double _MotorBoard;
        public double MotorBoard
        {
            get { return _MotorBoard; }
            set
            {
                AddEntryToAuditTrail("MotorBoard", _MotorBoard, value);
                _MotorBoard = value;
            }
        }

        /// <summary>
        /// Starts as an empty string rather than null, so the first real assignment is logged with
        /// an empty old value.
        /// </summary>
        private string _Version = "";
        public string Version
        {
            get { return _Version; }
            set
            {
                AddEntryToAuditTrail("Version", _Version, value);
                _Version = value;
            }
        }

    
        /// <summary>
        /// A null old or new value is written as an empty string in the description.
        /// </summary>
        public void AddEntryToAuditTrail(string property, object existingValue, object newValue)
        {
            // Equal values produce no entry; boxed doubles compare by value here, so assigning 1.5
            // when the field already holds 1.5 logs nothing.
            if (object.Equals(existingValue, newValue))
                return;

            // The timestamp is local time, and the values go through string.Format with the
            // current culture. Setting MainBoard from 1.2 to 1.3 gives "Property MainBoard changed
            // from 1.2  to 1.3", with two spaces before "to".
            var entry = new AuditTrailEntry
            {
                TimeStamp = DateTime.Now,
                Component = "Configuration Data",
                Description = string.Format("Property {0} changed from {1}  to {2}", property, existingValue, newValue),
                Queue = true
            };

            // Queued entry  
            AuditTrailManager.AddAuditTrailEntry(entry);
        }

        
    }
}
