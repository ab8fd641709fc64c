/*
 * Data holders for comparing saved sessions. SessionStorage keeps one parsed session. SessionValue
 * keeps one stored text plus a Checked mark, which the comparison sets when it finds a matching
 * entry. DiffElement describes one reported change: its component label, old and new text, and
 * kind.
 */
using System.Collections.Generic;

namespace MIRONO.Client.Domain.Assay
{
    public class SessionStorage
    {
        /// <summary>
        /// Keyed by view key; each inner dictionary maps detail element names, such as BaseLine or
        /// Name, to their text.
        /// </summary>
        public Dictionary<string, Dictionary<string, SessionValue>> Visualization;
        public Dictionary<string, List<string>> WellsInVisualiztion;
        public List<string> Normalization;
        public List<string> CellCounts;
        /// <summary>
        /// Not created in the constructor, so it stays null until a RawCellCounts element is
        /// parsed; the comparison checks for null.
        /// </summary>
        public List<string> RawCellCounts;  
        public Dictionary<string, SessionValue> Main;
        public SessionStorage()
        {
            Main = new Dictionary<string, SessionValue>();
            Visualization = new Dictionary<string, Dictionary<string, SessionValue>>();
            WellsInVisualiztion = new Dictionary<string, List<string>>();
            Normalization = new List<string>();
            CellCounts = new List<string>();
        }
    }
    public class SessionValue
    {
        public string Value { get; set; }
        public bool Checked { get; set; }
        public SessionValue(string value)
        {
            Value = value;
        }
    }
    public class DiffElement
    {
        public enum DiffType
        {
            Added,
            Removed,
            Edited
        }
        public string Component { get; set; }
        public string Original { get; set; }
        public string Change { get; set; }
        public DiffType DifferenceType { get; set; }

        /// <summary>
        /// Leaves Component null; the four-argument constructor is the one that labels the change.
        /// </summary>
        public DiffElement(DiffType dt, string original, string change)
        {
            this.Original = original;
            this.Change = change;
            this.DifferenceType = dt;
        }
        public DiffElement(string component, DiffType dt, string original, string change)
        {
            this.Component = component;
            this.Original = original;
            this.Change = change;
            this.DifferenceType = dt;
        }


    }
}
