/*
 * Compares two session XML strings and lists what changed between them. Run parses each string
 * with LoadFile into a SessionStorage: plain element text goes into Main, NormaliztionValues,
 * CellCounts and RawCellCounts become string lists, and each XfeKeyValuePair becomes a view. A
 * view's Value holds embedded XML, which GetVisualizationDetails parses with a second reader.
 * GetDifferences then walks the two snapshots section by section and produces DiffElement items.
 * LoadFile and its helpers share one reader, and each helper advances it past the part it
 * consumes.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace MIRONO.Client.Domain.Assay
{
    public class XmlDifference
    {
        /// <summary>
        /// Neither is a file path: both hold the XML text itself, which is read through a
        /// StringReader.
        /// </summary>
        private string originalFile;
        private string newFile;
        /// <summary>
        /// Stays null until a comparison completes, including after Run returns false.
        /// </summary>
        public List<DiffElement> DifferenceList { get; set; }

        /// <summary>
        /// Stripped from both ends of an embedded view string before it is parsed.
        /// </summary>
        private char[] CharsToTrim = new char[] { ' ', '\n', '\t'};

        public XmlDifference(string _originalFile, string _newFile)
        {
            originalFile = _originalFile;
            newFile = _newFile;
        }

        /// <summary>
        /// Returns false if anything throws during parsing or comparison, for example a repeated
        /// element name under Main or a repeated view key.
        /// </summary>
        public bool Run()
        {
            bool result = true;

            try
            {
                SessionStorage snapShot = new SessionStorage();
                if (LoadFile(originalFile, snapShot) == false)
                {
                    return false;
                }

                SessionStorage current = new SessionStorage();
                if (LoadFile(newFile, current) == false)
                {
                    return false;
                }

                DifferenceList = GetDifferences(snapShot, current);
                DumpDiffs(DifferenceList);
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Walks every node once. Each element start records its name, so a following text node is
        /// stored in Main under the most recent element name; end tags clear that name.
        /// Dictionary.Add rejects repeats, so two text values under the same element name throw.
        /// Whitespace between tags arrives as Whitespace nodes, not Text, from a default XmlReader
        /// and is skipped.
        /// </summary>
        private bool LoadFile(string filename, SessionStorage ss)
        {
            bool result = true;
            XmlReader xml = XmlReader.Create(new StringReader(filename));
            string localName = null;
            string saveValue = null;
            while (xml.Read())
            {
                //Node is the beginning of an element
                if ((xml.NodeType == XmlNodeType.Element) && (xml.LocalName != null) && (xml.LocalName.Length > 0))
                {
                    localName = xml.LocalName;
                    if (localName.CompareTo("NormaliztionValues") == 0)
                    {
                        // An empty element has no end tag, so GetList would read on into the
                        // following siblings. Skipping it keeps the list as the constructor left
                        // it.
                        if (!xml.IsEmptyElement)
                        {
                            ss.Normalization = GetList(xml);
                        }
                    }
                    if (localName.CompareTo("RawCellCounts") == 0)
                    {
                        if (!xml.IsEmptyElement)
                        {
                            ss.RawCellCounts = GetList(xml);
                        }
                    }
                    if (localName.CompareTo("CellCounts") == 0)
                    {
                        if (!xml.IsEmptyElement)
                        {
                            ss.CellCounts = GetList(xml);
                        }
                    }
                    // GetVisualization moves the reader past this pair and stores the parsed view
                    // directly into ss.
                    if (localName.CompareTo("XfeKeyValuePair") == 0)
                    {
                        GetVisualization(xml, "XfeKeyValuePair", ss);
                    }
                }
                else if (xml.NodeType == XmlNodeType.Text)
                {
                    saveValue = xml.Value;
                    ss.Main.Add(localName, new SessionValue(saveValue));
                    Dump("Main:  " + localName + "    " + saveValue);
                }
                else if (xml.NodeType == XmlNodeType.EndElement)
                {
                    saveValue = null;
                    localName = null;
                    continue;
                }
            }
            return result;
        }

        /// <summary>
        /// Starts just inside a list element and collects each text node. Closing tags of int and
        /// double items reset the name and continue. Any other closing tag, normally the list's
        /// own, ends the loop. For example,
        /// &lt;CellCounts&gt;&lt;int&gt;4&lt;/int&gt;&lt;int&gt;7&lt;/int&gt;&lt;/CellCounts&gt;
        /// yields "4" and "7".
        /// </summary>
        private List<string> GetList(XmlReader xml)
        {
            List<string> list = new List<string>();
            string localName = null;
            while (xml.Read())
            {
                if ((xml.NodeType == XmlNodeType.Element) && (xml.LocalName != null) && (xml.LocalName.Length > 0))
                {
                    localName = xml.LocalName;
                    continue;
                }
                else if (xml.NodeType == XmlNodeType.Text)
                {

                    string saveValue = xml.Value;
                    Dump("List: "+saveValue);
                    list.Add(saveValue);
                    continue; 
                }
                else if (xml.NodeType == XmlNodeType.EndElement)
                {
                    if (localName == null || localName.CompareTo("double") != 0)
                    {
                        if (localName == null || localName.CompareTo("int") != 0)
                        {
                            break;
                        }
                    }
                    localName = null;
                    continue;
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the text of an int element and stops at the first closing tag, normally that
        /// int's own. So &lt;BaseLine&gt;&lt;int&gt;25&lt;/int&gt;&lt;/BaseLine&gt; gives "25" and
        /// leaves &lt;/BaseLine&gt; for the caller to read. Text under other names is ignored, and
        /// the result is empty if none is found.
        /// </summary>
        private string GetBaseline(XmlReader xml)
        {
            string Value = string.Empty;
            string localName = string.Empty;
            while (xml.Read())
            {
                if ((xml.NodeType == XmlNodeType.Element) && (xml.LocalName != null) && (xml.LocalName.Length > 0))
                {
                    localName = xml.LocalName;
                    continue;
                }
                else if ((xml.NodeType == XmlNodeType.Text) && (!string.IsNullOrEmpty(localName)) && (localName.CompareTo("int") == 0))
                {
                    Value = xml.Value;
                    continue;
                }
                else if (xml.NodeType == XmlNodeType.EndElement)
                {
                    break;
                }
            }
            return Value;
        }

        /// <summary>
        /// Reads one XfeKeyValuePair up to its closing tag, or up to the start of another element
        /// with that name. Key text sets the view key. Value text, once a key is known, is parsed
        /// as embedded XML and stored in ss.Visualization and ss.WellsInVisualiztion under that
        /// key, so a repeated key throws. Other text, including the key itself, goes into the
        /// returned list.
        /// </summary>
        private List<string> GetVisualization(XmlReader xml, string endElement, SessionStorage ss)
        {
            List<string> list = new List<string>();
            string localName = null;
            string saveValue = null;
            string keyname = null;
            while (xml.Read())
            {
                if ((xml.NodeType == XmlNodeType.Element) && (xml.LocalName != null) && (xml.LocalName.Length > 0))
                {
                    localName = xml.LocalName;
                    //is this a nested table?
                    if ( xml.LocalName.CompareTo(endElement) == 0)
                    {
                        break;
                    }
                    continue;
                }
                else if (xml.NodeType == XmlNodeType.Text && !string.IsNullOrEmpty(localName))
                {
                    saveValue = xml.Value;
                    if (localName.CompareTo("Key") == 0)
                    {
                        keyname = saveValue;
                    }
                    if (localName.CompareTo("Value") == 0 && (!string.IsNullOrEmpty(keyname)))
                    {
                        List<string> wells = new List<string>();
                        Dictionary<string, SessionValue> dict = GetVisualizationDetails(saveValue, out wells);
                        ss.Visualization.Add(keyname, dict);
                        ss.WellsInVisualiztion.Add(keyname, wells);
                    }
                    else
                    {
                        Dump("Vis:  "+localName + "    " + saveValue);
                        list.Add(saveValue);
                        continue;
                    }
                }
                else if (xml.NodeType == XmlNodeType.EndElement && (!string.IsNullOrEmpty(endElement)) && (!string.IsNullOrEmpty(xml.LocalName)))
                {
                    if (xml.LocalName.CompareTo(endElement) == 0)
                    {
                        break;
                    }
                    saveValue = null;
                    localName = null;
                    continue;
                }
            }
            return list;
        }

        //This is not an Xml object it is an embedded xml string that needs another reader
        /*<WellsInCalculations><int>33</int><int>26</int><int>19</int><int>12</int><int>5</int></WellsInCalculations><BaseLine><int>25</int></BaseLine><MediumRawSignal><double>5445.8829741377059</double></MediumRawSignal><MediumScaledSignal><double>3419.3540909658302</double></MediumScaledSignal></object>*/
        private Dictionary<string, SessionValue> GetVisualizationDetails(string xmlDirtystring, out List<string>wells)
        {
            // Returns null for a null or empty string, with wells left empty. Otherwise each
            // detail text is stored under the nearest enclosing element name, and only the first
            // text per name is kept. In the sample above, BaseLine maps to "25" and the five
            // indices go to wells. Both signal values sit in double elements, so the dictionary
            // gets one double entry holding the first signal.
            wells = new List<string>();
            if (xmlDirtystring == null || xmlDirtystring.Length <= 0)
            {
                return null;
            }
            Dictionary<string, SessionValue> dict = new Dictionary<string, SessionValue>();
            //dirty string
            string xmlString = xmlDirtystring.Trim(this.CharsToTrim);
            List<string> list = new List<string>();
            XmlReader xml = XmlReader.Create(new StringReader(xmlString));
            string localName = null;
            while (xml.Read())
            {
                //Node is the beginning of an element
                if ((xml.NodeType == XmlNodeType.Element) && (xml.LocalName != null) && (xml.LocalName.Length > 0))
                {
                    localName = xml.LocalName;
                    // GetBaseline consumes the inner int, so its value is stored under BaseLine
                    // rather than int. An empty BaseLine has no content to read and is skipped.
                    if (localName == "BaseLine" && !xml.IsEmptyElement)
                    {
                        string baseNumber = GetBaseline(xml);
                        dict.Add(localName, new SessionValue(baseNumber));
                    }
                    // GetList consumes the well indices through the closing tag, so they go only
                    // to wells and never into the dictionary.
                    if (localName.CompareTo("WellsInCalculations") == 0)
                    {
                        wells = GetList(xml);
                        if (wells == null || wells.Count == 0)
                        {
                            Dump("Vis Detail: No wells in list");
                        }
                    }
                }
                else if ((xml.NodeType == XmlNodeType.Text) && (!String.IsNullOrEmpty(localName)))
                {
                    string saveValue = xml.Value;
                    // Later text under a name already present is dropped rather than throwing as
                    // Main does.
                    if (!dict.ContainsKey(localName))
                    {
                        dict.Add(localName, new SessionValue(saveValue));
                    }
                    Dump("Vis Detail:  " + localName + "    " + saveValue);
                    list.Add(saveValue);
                }
                else if (xml.NodeType == XmlNodeType.EndElement)
                {
                    localName = null;
                    continue;
                }
            }
            return dict;
        }

        /// <summary>
        /// Matches Main entries and view details by key, views by key and Name, the three number
        /// lists by index, and view well lists by membership. Matching entries in current get
        /// Checked set and never cleared; entries left unchecked are reported as additions. A
        /// current snapshot therefore serves one comparison.
        /// </summary>
        private List<DiffElement> GetDifferences(SessionStorage original, SessionStorage current)
        {
            List<DiffElement> DifferenceList = new List<DiffElement>();
            //MAIN START
            //Check for Assay Changes
            foreach(KeyValuePair<string, SessionValue> kvp in original.Main)
            {
                if (current.Main.ContainsKey(kvp.Key))
                {
                    current.Main[kvp.Key].Checked = true;
                    // SessionID is marked as matched, but a change in its value is never reported.
                    if ((current.Main[kvp.Key].Value.CompareTo(kvp.Value.Value) != 0) && (!kvp.Key.Equals("SessionID")))
                    {
                        DifferenceList.Add(new DiffElement(kvp.Key, DiffElement.DiffType.Edited, kvp.Value.Value, current.Main[kvp.Key].Value));
                    }
                }
                else
                {
                    DifferenceList.Add(new DiffElement(kvp.Key, DiffElement.DiffType.Removed, kvp.Value.Value, string.Empty));
                }
            }
            //look for new Assay Entries that didn't exist
            foreach(KeyValuePair<string, SessionValue> kvp in current.Main)
            {
                if (!kvp.Value.Checked)
                {
                    DifferenceList.Add(new DiffElement(kvp.Key, DiffElement.DiffType.Added, string.Empty, kvp.Value.Value));
                }
            }
            //Check for View Changes
            foreach (KeyValuePair<string, Dictionary<string, SessionValue>> kvp in original.Visualization)
            {
                // Views are matched by their XfeKeyValuePair key but labelled with the Name from
                // the current view. Without a Name, the label is just a space followed by the
                // detail name.
                if (current.Visualization.ContainsKey(kvp.Key))
                {
                    string viewName = string.Empty;
                    Dictionary<string, SessionValue> currentView = current.Visualization[kvp.Key];
                    if (currentView.ContainsKey("Name"))
                    {
                        viewName = currentView["Name"].Value;
                    }
                    foreach (KeyValuePair<string, SessionValue> detail in kvp.Value)
                    {
                        if (currentView.ContainsKey(detail.Key))
                        {
                            currentView[detail.Key].Checked = true;
                            if (currentView[detail.Key].Value.CompareTo(detail.Value.Value) != 0)
                            {
                                DifferenceList.Add(new DiffElement(viewName + " " + detail.Key, DiffElement.DiffType.Edited, detail.Value.Value, currentView[detail.Key].Value));
                            }
                        }
                        else
                        {
                            // The detail's name, not its old value, is recorded as the original
                            // text here.
                            DifferenceList.Add(new DiffElement(viewName + " " + detail.Key, DiffElement.DiffType.Removed, detail.Key, string.Empty));
                        }
                    }
                    foreach (KeyValuePair<string, SessionValue> detail in currentView)
                    {
                        if (!detail.Value.Checked)
                        {
                            // Added details are labelled by detail name alone, without the view
                            // name.
                            DifferenceList.Add(new DiffElement(detail.Key, DiffElement.DiffType.Added, string.Empty, detail.Value.Value));
                        }
                    }
                }
                else if (kvp.Value.ContainsKey("Name"))
                {
                    // A missing view is reported only when the original view had a Name, and it is
                    // reported by that Name.
                    DifferenceList.Add(new DiffElement("View", DiffElement.DiffType.Removed, kvp.Value["Name"].Value, string.Empty));
                }
            }
            //look for new Views that didn't exist
            foreach (KeyValuePair<string, Dictionary<string, SessionValue>> kvp in current.Visualization)
            {
                // A Name is marked Checked only by the detail loop above. So any current view
                // whose Name went unmatched counts as added, including one whose key existed
                // before without a Name.
                if (kvp.Value.ContainsKey("Name"))
                {
                    SessionValue name = kvp.Value["Name"];
                    if (!name.Checked)
                    {
                        DifferenceList.Add(new DiffElement("View", DiffElement.DiffType.Added, string.Empty, name.Value));
                    }
                }
            }
            //Check for Normalization Changes
            if (original.Normalization == null || original.Normalization.Count < 1)
            {
                // With nothing in original, every current item is reported as added at its index.
                if (current.Normalization != null && current.Normalization.Count >= 1)
                {
                    for (int i = 0; i < current.Normalization.Count; i++)
                    {
                        DifferenceList.Add(new DiffElement("Normalization item: " + i.ToString(), DiffElement.DiffType.Added, string.Empty, current.Normalization[i]));
                    }
                }
            }
            else
            {
                // Pairs items by index. For example, original [1, 2, 3] against current [1, 5]
                // gives item 1 edited from 2 to 5 and item 2 removed. Items past the original's
                // length, as with current [1, 2, 3, 4], are not reported.
                for (int i = 0; i < original.Normalization.Count; i++)
                {
                    if (current.Normalization != null && current.Normalization.Count > 0 && i < current.Normalization.Count)
                    {
                        if (current.Normalization[i].CompareTo(original.Normalization[i]) != 0)
                        {
                            DifferenceList.Add(new DiffElement("Normalization item: " + i.ToString(), DiffElement.DiffType.Edited, original.Normalization[i], current.Normalization[i]));
                        }
                    }
                    else
                    {
                        DifferenceList.Add(new DiffElement("Normalization item: " + i.ToString(), DiffElement.DiffType.Removed, original.Normalization[i], string.Empty));
                    }
                }
            }
            //Check for Cell Count Changes
            if (original.CellCounts == null || original.CellCounts.Count < 1)
            {
                if (current.CellCounts != null && current.CellCounts.Count >= 1)
                {
                    for (int i = 0; i < current.CellCounts.Count; i++)
                    {
                        DifferenceList.Add(new DiffElement("Cell Counts item: " + i.ToString(), DiffElement.DiffType.Added, string.Empty, current.CellCounts[i]));
                    }
                }
            }
            else
            {
                // Only edits at shared indices are reported here. An original item with no current
                // counterpart, or extra current items, produce nothing.
                for (int i = 0; i < original.CellCounts.Count; i++)
                {
                    if (current.CellCounts != null && current.CellCounts.Count > 0 && i < current.CellCounts.Count && current.CellCounts[i].CompareTo(original.CellCounts[i]) != 0)
                    {
                        DifferenceList.Add(new DiffElement("Cell Counts item: " + i.ToString(), DiffElement.DiffType.Edited, original.CellCounts[i], current.CellCounts[i]));
                    }
                }
            }
            //Check for Raw Cell Count Changes
            if (original.RawCellCounts == null || original.RawCellCounts.Count < 1)
            {
                if (current.RawCellCounts != null && current.RawCellCounts.Count >= 1)
                {
                    for (int i = 0; i < current.RawCellCounts.Count; i++)
                    {
                        DifferenceList.Add(new DiffElement("Raw Cell Counts item: " + i.ToString(), DiffElement.DiffType.Added, string.Empty, current.RawCellCounts[i]));
                    }
                }
            }
            else
            {
                // Same rule as cell counts: only edits at shared indices are reported.
                for (int i = 0; i < original.RawCellCounts.Count; i++)
                {
                    if (current.RawCellCounts != null && current.RawCellCounts.Count > 0 && i < current.RawCellCounts.Count && current.RawCellCounts[i].CompareTo(original.RawCellCounts[i]) != 0)
                    {
                        DifferenceList.Add(new DiffElement("Raw Cell Counts item: " + i.ToString(), DiffElement.DiffType.Edited, original.RawCellCounts[i], current.RawCellCounts[i]));
                    }
                }
            }
            //Check for Well Changes in Views
            foreach (KeyValuePair<string, List<string>> kvp in original.WellsInVisualiztion)
            {
                // Reads the Name from the original view. A view with wells but no Name makes this
                // lookup throw, and Run then returns false.
                string viewName = original.Visualization[kvp.Key]["Name"].Value;
                if (current.WellsInVisualiztion.ContainsKey(kvp.Key))
                {
                    List<string> currentWells = current.WellsInVisualiztion[kvp.Key];
                    // Uses a membership test, so reordering and repeated indices go unreported.
                    // Removed wells are labelled "<view> Well" and added ones "<view> Well List".
                    // A view missing from current gives no well entries.
                    foreach (string well in kvp.Value)
                    {
                        if (!currentWells.Contains(well))
                        {
                            DifferenceList.Add(new DiffElement(viewName + " Well", DiffElement.DiffType.Removed, well, string.Empty));
                        }
                    }
                    foreach (string well in currentWells)
                    {
                        if (!kvp.Value.Contains(well))
                        {
                            DifferenceList.Add(new DiffElement(viewName + " Well List", DiffElement.DiffType.Added, string.Empty, well));
                        }
                    }
                }
            }
            return DifferenceList;
        }

        private void DumpDiffs(List<DiffElement> diffs)
        {
        }
        private void Dump(string message)
        {
        }
    }
}
