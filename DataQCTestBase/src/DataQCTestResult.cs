/*
 * Collects quality-control outcomes for the wells of an assay plate. For each test name it keeps a
 * list of well results, each holding QCResult entries keyed by rate-or-tick, plus six dictionaries
 * that map a well index to the rate-or-tick values at which that well failed (confidence 0) or
 * drew a warning. InitResults, or AddEntry, must create the test entries first. The SetTestValue
 * overloads then write each kept value into its test and into the "GlobalResults" entry and flag
 * the well, and the getters read back the result with the lowest confidence. A list of analytes,
 * "O2" and "pH" by default, decides which keyed values are kept, and CopyResults rebuilds all of
 * this into another result object.
 */
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

using System;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Groups;

using MIRONO.Client.Domain;

namespace DataQCTestBase
{
    public class DataQCTestResult : IDataQCTestResult, IDisposable
    {
        #region Members.
        /// <summary>
        /// Test name to its list of well results. Getters and setters find a well by its position
        /// in the list. SetTestValue and NumberOfWells also expect a "GlobalResults" key to be
        /// present.
        /// </summary>
        public Dictionary<string, List<IQCWellResult>> _results;

        private string _testName;

        /// <summary>
        /// Well index to the rate-or-tick values at which that well failed; one index can collect
        /// several values, repeats included. The O2 and pH variants below hold the same for values
        /// recorded under those analyte keys, while this one gathers failures from every key that
        /// flags.
        /// </summary>
        private Dictionary<int, List<int>> _badWells;
        /// <summary>
        /// Same shape as the failure dictionary, filled when confidence is neither 0.0 nor 1.0.
        /// </summary>
        private Dictionary<int, List<int>> _warningWells;
        private Dictionary<int, List<int>> _badWellsO2;
        private Dictionary<int, List<int>> _warningWellsO2;
        private Dictionary<int, List<int>> _badWellspH;
        private Dictionary<int, List<int>> _warningWellspH;
        /// <summary>
        /// Analytes whose keyed values are kept by the keyed SetTestValue: "O2" admits the O2 and
        /// OCR keys, "pH" admits the pH and ECAR keys.
        /// </summary>
        private List<string> AnalytesToRecord;
        private string _qcPlateBarcode;
        #endregion

        #region Construction/destruction.
        /// <summary>
        /// With no list given, both O2 and pH values are recorded.
        /// </summary>
        public DataQCTestResult()
        {
            _results = new Dictionary<string, List<IQCWellResult>>();
            _badWells = new Dictionary<int, List<int>>();
            _warningWells = new Dictionary<int, List<int>>();
            _badWellsO2 = new Dictionary<int, List<int>>();
            _warningWellsO2 = new Dictionary<int, List<int>>();
            _badWellspH = new Dictionary<int, List<int>>();
            _warningWellspH = new Dictionary<int, List<int>>();
            this.AnalytesToRecord = new List<string>();
            this.AnalytesToRecord.Add("O2");
            this.AnalytesToRecord.Add("pH");
        }

        /// <summary>
        /// The caller's list is copied, so later changes to it do not affect this object; a null
        /// list makes AddRange throw ArgumentNullException.
        /// </summary>
        public DataQCTestResult(List<string> analytesToRecord)
        {
            _results = new Dictionary<string, List<IQCWellResult>>();
            _badWells = new Dictionary<int, List<int>>();
            _warningWells = new Dictionary<int, List<int>>();
            _badWellsO2 = new Dictionary<int, List<int>>();
            _warningWellsO2 = new Dictionary<int, List<int>>();
            _badWellspH = new Dictionary<int, List<int>>();
            _warningWellspH = new Dictionary<int, List<int>>();
            this.AnalytesToRecord = new List<string>();
            this.AnalytesToRecord.AddRange(analytesToRecord);
        }

        /// <summary>
        /// Finalization runs the same Dispose, which also disposes the well results.
        /// </summary>
        ~DataQCTestResult()
        {
            Dispose();
        }

        /// <summary>
        /// Each flag list is emptied before its dictionary, and every well result is disposed
        /// before its list is cleared. AnalytesToRecord is emptied as well, so afterwards the keyed
        /// SetTestValue drops every O2, OCR, pH and ECAR value until SetAnalytesToRecord is called.
        /// A second call finds only empty collections.
        /// </summary>
        public void Dispose()
        {
            if( _badWells != null ){
                foreach( KeyValuePair<int, List<int>> cell in _badWells )
                {
                    cell.Value.Clear();
                }
                _badWells.Clear();
            }
            if( _warningWells != null ){
                foreach( KeyValuePair<int, List<int>> cell in _warningWells )
                {
                    cell.Value.Clear();
                }
                _warningWells.Clear();
            }

            if (_badWellsO2 != null)
            {
                foreach (KeyValuePair<int, List<int>> cell in _badWellsO2)
                {
                    cell.Value.Clear();
                }
                _badWellsO2.Clear();
            }
            if (_warningWellsO2 != null)
            {
                foreach (KeyValuePair<int, List<int>> cell in _warningWellsO2)
                {
                    cell.Value.Clear();
                }
                _warningWellsO2.Clear();
            }
            if (_badWellspH != null)
            {
                foreach (KeyValuePair<int, List<int>> cell in _badWellspH)
                {
                    cell.Value.Clear();
                }
                _badWellspH.Clear();
            }
            if (_warningWellspH != null)
            {
                foreach (KeyValuePair<int, List<int>> cell in _warningWellspH)
                {
                    cell.Value.Clear();
                }
                _warningWellspH.Clear();
            }

            if (_results != null){
                foreach( KeyValuePair<string, List<IQCWellResult>> cell in _results )
                {
                    foreach( IQCWellResult wellResult in cell.Value )
                    {
                        wellResult.Dispose();
                    }
                    cell.Value.Clear();
                }
                _results.Clear();
            }

            AnalytesToRecord.Clear();
        }
        #endregion

        #region Functions.
        /// <summary>
        /// Deep copy into newResults. Each flag dictionary gets fresh lists, and each well result
        /// is rebuilt as a new QCWellResult holding new QCResult objects with their four fields
        /// copied. A QCResult shared here between a test entry and "GlobalResults" becomes two
        /// separate objects in the copy.
        /// </summary>
        public void CopyResults(IDataQCTestResult newResults)
        {
            newResults.TestName = this.TestName;
            // Dispose on this class empties every dictionary, so the Add calls below cannot hit a
            // key already in the target. It leaves the test name alone, which is why the name can
            // be set first. It also empties the target's AnalytesToRecord, so this object's list is
            // copied into it afterwards.
            newResults.Dispose();
            DataQCTestResult target = newResults as DataQCTestResult;
            // The analyte list is copied only when the target is a DataQCTestResult other than
            // this object.
            if( target != null && target != this ) { target.SetAnalytesToRecord( this.AnalytesToRecord ); }
            foreach( KeyValuePair<int, List<int>> pair in _warningWells )
            {
                // The flag properties return the target's live dictionaries, so these Adds fill
                // the target directly. Each key gets its own new list, so later edits to one
                // object's lists do not reach the other.
                newResults.WarningWells.Add( pair.Key, new List<int>( ));
                newResults.WarningWells[pair.Key].AddRange(pair.Value);
            }

            foreach( KeyValuePair<int, List<int>> pair in _badWells )
            {
                newResults.BadWells.Add( pair.Key, new List<int>( ));
                newResults.BadWells[pair.Key].AddRange(pair.Value);
            }

            foreach( KeyValuePair<int, List<int>> pair in _warningWellsO2 )
            {
                newResults.WarningWellsO2.Add( pair.Key, new List<int>( ));
                newResults.WarningWellsO2[pair.Key].AddRange(pair.Value);
            }

            foreach( KeyValuePair<int, List<int>> pair in _badWellsO2 )
            {
                newResults.BadWellsO2.Add( pair.Key, new List<int>( ));
                newResults.BadWellsO2[pair.Key].AddRange(pair.Value);
            }

            foreach( KeyValuePair<int, List<int>> pair in _warningWellspH )
            {
                newResults.WarningWellspH.Add( pair.Key, new List<int>( ));
                newResults.WarningWellspH[pair.Key].AddRange(pair.Value);
            }

            foreach( KeyValuePair<int, List<int>> pair in _badWellspH )
            {
                newResults.BadWellspH.Add( pair.Key, new List<int>( ));
                newResults.BadWellspH[pair.Key].AddRange(pair.Value);
            }

            foreach( KeyValuePair<string, List<IQCWellResult>> pair in _results )
            {
                List<IQCWellResult> outResults = new List<IQCWellResult>();

                foreach( IQCWellResult result in pair.Value )
                {
                    // ID, index and group index carry over as they are; only the QCResults are
                    // copied, entry by entry, keyed again by RateOrTick.
                    QCWellResult outResult = new QCWellResult( result.WellID, result.WellIndex, result.GroupIndex);

                    foreach( KeyValuePair<int, QCResult> cell in result.QCResults )
                    {
                        QCResult innerResult = new QCResult();

                        innerResult.Confidence = cell.Value.Confidence;
                        innerResult.RateOrTick = cell.Value.RateOrTick;
                        innerResult.TestValue = cell.Value.TestValue;
                        innerResult.TestText = cell.Value.TestText;

                        outResult.AddResult( innerResult.RateOrTick, innerResult );
                    }

                    outResults.Add(outResult);
                }

                // AddEntry stores this new list by reference in the target.
                newResults.AddEntry( pair.Key, outResults );
            }

            // The barcode is set last, after the target has been emptied and refilled.
            newResults.QCPlateBarcode = this.QCPlateBarcode;
        }


        /// <summary>
        /// Add an entry in the results dictionary for the given test
        /// </summary>
        /// <param name="testName">Name of the quality control test this is for.</param>
        /// <param name="wellResults">Well results to add an entry for.</param>
        public void AddEntry( string testName, List<IQCWellResult> wellResults )
        {
            // Dictionary.Add throws ArgumentException if testName is already present. The list is
            // stored by reference, so the caller's later edits show up here.
            _results.Add( testName, wellResults );
        }

        /// <summary>
        /// Initializes our structure with a list of test names, assay and main test name.
        /// Clears any existing results.
        /// </summary>
        /// <param name="Assay">Assay this result class is for.</param>
        /// <param name="TestName">Test name to assign this result class to.</param>
        /// <param name="TestNames">List of test names to create.</param>
        public void InitResults( IXfeAssay Assay, string TestName, List<string> TestNames )
        {
            //Clear out our dictionary
            foreach( KeyValuePair<string, List<IQCWellResult>> pair in _results )
            {
                // Lists are emptied but, unlike in Dispose, their well results are not disposed.
                pair.Value.Clear();
            }
            _results.Clear();

            _badWells.Clear();
            _warningWells.Clear();
            _badWellsO2.Clear();
            _warningWellsO2.Clear();
            _badWellspH.Clear();
            _warningWellspH.Clear();

            _testName = TestName;

            // The assay must be an XfeAssay: otherwise the cast yields null and reading
            // PlateBarcode throws NullReferenceException.
            var xfeAssay = Assay as XfeAssay;
            this.QCPlateBarcode = xfeAssay.PlateBarcode;

            foreach( string testNameRaw in TestNames )
            {
                List<IQCWellResult>  wells = new List<IQCWellResult>();
                string testName;

                // A trailing '*' marks a group-level test, so "Test*" becomes the key "Test" with
                // one entry per well group. The last character is read, so an empty name throws
                // IndexOutOfRangeException.
                if( testNameRaw[testNameRaw.Length-1] == '*' )
                { //stripping out the group '*'
                    testName = testNameRaw.Substring(0,testNameRaw.Length-1);

                    foreach( WellGroup group in xfeAssay.Groups )
                    {
                        string wellid = group.GroupName;
                        int ordinal = group.Ordinal;

                        // For a group, the group name is the ID and the ordinal serves as both the
                        // well index and the group index.
                        QCWellResult temp = new QCWellResult( wellid , ordinal, ordinal );
                        wells.Add(temp);
                    }
                }
                else
                { //we're not a well-group.

                    testName = testNameRaw;
                    foreach( Well well in xfeAssay.Plate.Wells )
                    {
                        // Row index 0 maps to 'A' (character code 65), and the 1-based column is
                        // padded to two digits. For example, row 1 with column index 2 gives
                        // "B03", and row 0 with column index 11 gives "A12".
                        string wellid = $"{Convert.ToChar(65 + well.RowIndex)}" + ((well.ColumnIndex + 1) < 10 ? "0" : string.Empty) + $"{(well.ColumnIndex + 1)}";

                        // Row-major index: with 12 columns, row 1 column 2 gives 1*12+2 = 14.
                        int wellIndex = (well.RowIndex * xfeAssay.Plate.ColumnCount) + well.ColumnIndex;

                        var group = AssayHelper.GetGroupForWell( xfeAssay, wellIndex );
                        int groupIndex;
                        if( group != null )
                        {
                            groupIndex = group.Ordinal;
                        }
                        else
                        {
                            // -1 marks a well that belongs to no group.
                            groupIndex = -1;
                        }

                        QCWellResult temp = new QCWellResult( wellid , wellIndex, groupIndex );
                        wells.Add(temp);
                    }
                }
                // Giving a name twice, or both "X" and "X*", throws ArgumentException because both
                // reduce to the same key.
                _results.Add(testName, wells);
            }
        }
        #endregion

        #region Getters and setters.

        /// <summary>
        /// Returns the live dictionary, not a copy; CopyResults relies on this to fill a target.
        /// </summary>
        public Dictionary<int, List<int>> BadWells
        {
            get
            {
                return _badWells;
            }
        }

        public Dictionary<int, List<int>> WarningWells
        {
            get
            {
                return _warningWells;
            }
        }

        public Dictionary<int, List<int>> BadWellsO2
        {
            get
            {
                return _badWellsO2;
            }
        }

        public Dictionary<int, List<int>> WarningWellsO2
        {
            get
            {
                return _warningWellsO2;
            }
        }

        public Dictionary<int, List<int>> BadWellspH
        {
            get
            {
                return _badWellspH;
            }
        }

        public Dictionary<int, List<int>> WarningWellspH
        {
            get
            {
                return _warningWellspH;
            }
        }

        public int NumberOfTests
        {
            get
            {
                return (_results.Keys.Count);
            }
        }

        /// <summary>
        /// Reads the "GlobalResults" entry, so it throws KeyNotFoundException when no test of that
        /// name exists.
        /// </summary>
        public int NumberOfWells
        {
            get
            {
                return (_results["GlobalResults"].Count);
            }
        }

        /// <summary>
        /// Counts distinct wells with at least one failure, not the number of failed rate-or-tick
        /// values.
        /// </summary>
        public int NumBadWells
        {
            get
            {
                return (_badWells.Keys.Count);
            }
        }

        public int NumWarningWells
        {
            get
            {
                return (_warningWells.Keys.Count);
            }
        }

        public List<int> WarningWellsList
        {
            get
            {
                // A new list of keys, so changing it leaves the dictionary untouched.
                List<int> listOut = _warningWells.Keys.ToList();
                return (listOut);
            }
        }

        public List<int> ErrorWellsList
        {
            get
            {
                List<int> listOut = _badWells.Keys.ToList();
                return (listOut);
            }
        }

        public string TestName
        {
            get
            {
                return (_testName);
            }
            set
            {
                _testName = value;
            }
        }

        /// <summary>
        /// Gets the minimum confidence for a given well in the given test. Returns -1 for failure.
        /// </summary>
        /// <param name="TestName">Test name to get the well confidence for.</param>
        /// <param name="WellIndex">Well ordinal to get the confidence for.</param>
        /// <returns>Confidence value</returns>
        public double GetWellConfidence( string TestName, int WellIndex )
        {
            if( _results.Keys.Contains( TestName ) == false ) { return -1.0; }
            if( WellIndex >= _results[TestName].Count ) { return -1.0; }
            // A negative index is not a failure but is clamped to the first well, so -3 reads
            // position 0. A well with no recorded result counts as fully confident (1.0);
            // otherwise the lowest confidence among its results is returned.
            if (WellIndex < 0) { WellIndex = 0; }

            if( _results[TestName][WellIndex].QCResults.Count == 0 ){ return 1.0; }
            return ( _results[TestName][WellIndex].MinimumConfidence );
        }

        /// <summary>
        /// Same checks as the overload above, but returns the confidence recorded for one
        /// rate-or-tick value; a value with no entry counts as 1.
        /// </summary>
        public double GetWellConfidence(string TestName, int WellIndex, int tickOrRate)
        {
            if (_results.Keys.Contains(TestName) == false) { return -1.0; }
            if (WellIndex >= _results[TestName].Count) { return -1.0; }
            if (WellIndex < 0) { WellIndex = 0; }

            if (_results[TestName][WellIndex].QCResults.Count == 0) { return 1.0; }

            if (_results[TestName][WellIndex].QCResults.Keys.Contains(tickOrRate) == false) { return 1; }

            return (_results[TestName][WellIndex].QCResults[tickOrRate].Confidence);
        }

        /// <summary>
        /// Counts the rate-or-tick values flagged as failures for one well, repeats included. Key
        /// "" reads the combined dictionary and "O2" and "pH" the analyte ones. Any other key,
        /// including "OCR" and "ECAR", gives 0, even though SetTestValue files those under the O2
        /// and pH dictionaries.
        /// </summary>
        public int GetWellNumErrors( int WellIndex, string key = "" )
        {
            int numErr = 0;
            if (WellIndex < 0) { WellIndex = 0; }
            if (key == "")
            {
                if (_badWells.Keys.Contains(WellIndex))
                {
                    numErr = _badWells[WellIndex].Count;
                }
            }
            else if (key == "O2")
            {
                if (_badWellsO2.Keys.Contains(WellIndex))
                {
                    numErr = _badWellsO2[WellIndex].Count;
                }
            }
            else if (key == "pH")
            {
                if (_badWellspH.Keys.Contains(WellIndex))
                {
                    numErr = _badWellspH[WellIndex].Count;
                }
            }

            return ( numErr );
        }

        /// <summary>
        /// Warning counterpart of GetWellNumErrors, with the same key rules; a well that is absent
        /// gives 0.
        /// </summary>
        public int GetWellNumWarnings( int WellIndex, string key = "" )
        {
            int numWarn = 0;
            if (WellIndex < 0) { WellIndex = 0; }
            if (key == "")
            {
                if (_warningWells.Keys.Contains(WellIndex))
                {
                    numWarn = _warningWells[WellIndex].Count;
                }
            }
            else if (key == "O2")
            {
                if (_warningWellsO2.Keys.Contains(WellIndex))
                {
                    numWarn = _warningWellsO2[WellIndex].Count;
                }
            }
            else if (key == "pH")
            {
                if (_warningWellspH.Keys.Contains(WellIndex))
                {
                    numWarn = _warningWellspH[WellIndex].Count;
                }
            }

            return (numWarn);
        }

        /// <summary>
        /// Returns the TestValue of the result with the lowest confidence, found through
        /// MinimumConfidenceKey. It gives -1 for an unknown test or an index past the end, and 0
        /// for a well with no results.
        /// </summary>
        public double GetWellValue(string TestName, int WellIndex)
        {
            if( _results.Keys.Contains( TestName ) == false ) { return -1.0; }
            if( WellIndex >= _results[TestName].Count ) { return -1.0; }
            if (WellIndex < 0) { WellIndex = 0; }

            if( _results[TestName][WellIndex].QCResults.Count == 0 ){ return 0.0; }
            return( _results[TestName][WellIndex].QCResults[_results[TestName][WellIndex].MinimumConfidenceKey].TestValue );
        }
        /// <summary>
        /// Same lookup, returning TestText: "" when the test or position is missing, and "No Errors
        /// or Warnings" when the well has no results.
        /// </summary>
        public string GetWellText(string TestName, int WellIndex)
        {
            if (_results.Keys.Contains(TestName) == false) { return ""; }
            if (WellIndex >= _results[TestName].Count) { return ""; }
            if (WellIndex < 0) { WellIndex = 0; }

            if (_results[TestName][WellIndex].QCResults.Count == 0) { return "No Errors or Warnings"; }
            return (_results[TestName][WellIndex].QCResults[_results[TestName][WellIndex].MinimumConfidenceKey].TestText);
        }

        /// <summary>
        /// Same lookup, returning RateOrTick: -1 when the test or position is missing and 0 when
        /// the well has no results.
        /// </summary>
        public int GetWellRateOrTick(string TestName, int WellIndex)
        {
            if (_results.Keys.Contains(TestName) == false) { return -1; }
            if (WellIndex >= _results[TestName].Count) { return -1; }
            if (WellIndex < 0) { WellIndex = 0; }

            if (_results[TestName][WellIndex].QCResults.Count == 0) { return 0; }
            return (_results[TestName][WellIndex].QCResults[_results[TestName][WellIndex].MinimumConfidenceKey].RateOrTick);
        }

        /// <summary>
        /// Returns the live list, or null for an unknown test, so callers must check for null.
        /// </summary>
        public List<IQCWellResult> GetWellsResults( string TestName )
        {
            if( _results.Keys.Contains( TestName ) == false ) { return null; }
            return( _results[TestName] );
        }

        public List<string> GetTestsNames()
        {
            List<string>  outList = _results.Keys.ToList();
            return (outList);
        }

        /// <summary>
        /// Empties only the results dictionary. Flag dictionaries, test name and barcode stay, and
        /// well results are not disposed. SetTestValue then throws until entries exist again.
        /// </summary>
        public void Clear()
        {
            _results.Clear();
        }

        /// <summary>
        /// The list is cleared before copying, so passing this object's own list leaves the filter
        /// empty; CopyResults skips the call when the target is itself.
        /// </summary>
        public void SetAnalytesToRecord( List<string> analytesToRecord )
        {
            this.AnalytesToRecord.Clear();
            this.AnalytesToRecord.AddRange(analytesToRecord);
        }

        /// <summary>
        /// Stores one QCResult instance under both TestName and "GlobalResults". Both keys must
        /// exist and WellIndex must be a valid position, or the indexer throws. Confidence is
        /// compared exactly: 1.0 flags nothing, 0.0 adds RateOrTick to the failed wells, and
        /// anything else adds it to the warnings unless isGroupTest is set. Only the combined
        /// dictionaries are touched, never the O2 or pH ones.
        /// </summary>
        public void SetTestValue( string TestName, int WellIndex, int RateOrTick, double TestValue, double Confidence, string Text = "", bool isGroupTest = false)
        {
            QCResult newValue = new QCResult();
            newValue.Confidence = Confidence;
            newValue.RateOrTick = RateOrTick;
            newValue.TestValue = TestValue;
            newValue.TestText = Text;

            _results[ TestName ][ WellIndex ].AddResult( RateOrTick, newValue );
            _results["GlobalResults"][ WellIndex ].AddResult( RateOrTick, newValue );

            if( Confidence == 1.0 )
            { //no action necessary
            }
            else if( Confidence == 0.0 )
            {
                if( _badWells.Keys.Contains( WellIndex ) == false )
                {
                    _badWells.Add( WellIndex, new List<int>() );
                }
                _badWells[WellIndex].Add(RateOrTick);
            }
            else
            {
                // Group tests are kept out of the warnings entirely, so no empty list is created
                // for them; a group failure is still recorded above.
                if( _warningWells.Keys.Contains( WellIndex ) == false && isGroupTest == false )
                {
                    _warningWells.Add( WellIndex, new List<int>() );
                }
                if (isGroupTest == false)
                {
                    _warningWells[WellIndex].Add(RateOrTick);
                }
            }
        }

        public void SetTestValue(string TestName, string Key, int WellIndex, int RateOrTick, double TestValue, double Confidence, string Text = "", bool isGroupTest = false)
        {
            QCResult newValue = new QCResult();
            newValue.Confidence = Confidence;
            newValue.RateOrTick = RateOrTick;
            newValue.TestValue = TestValue;
            newValue.TestText = Text;

            // The combined key must already exist: Key "O2" with TestName "X" writes to "O2:X".
            string testName = Key + ":" + TestName;

            // O2 and OCR values are dropped before anything is stored when "O2" is missing from
            // AnalytesToRecord, and pH and ECAR values likewise depend on "pH". Keys outside these
            // four are never filtered.
            if (Key == "O2" ||
                Key == "OCR")
            {
                if ((this.AnalytesToRecord != null) &&
                    (this.AnalytesToRecord.Contains("O2") == false))
                {
                    return;
                }
            }
            if (Key == "pH" ||
                Key == "ECAR")
            {
                if ((this.AnalytesToRecord != null) &&
                    (this.AnalytesToRecord.Contains("pH") == false))
                {
                    return;
                }
            }

            _results[testName][WellIndex].AddResult(RateOrTick, newValue);
            _results["GlobalResults"][WellIndex].AddResult(RateOrTick, newValue);

            // As in the other overload, exactly 1.0 records the value without flagging it, 0.0
            // marks a failure and anything else a warning.
            if (Confidence == 1.0)
            { //no action necessary
            }
            else if (Confidence == 0.0)
            {
                // O2 and OCR failures go to the O2 dictionary and pH and ECAR failures to the pH
                // one; isAdded then also puts them in the combined dictionary. "Low Temp." and
                // "High Temp." go only to the combined one. Any other key is stored as a value but
                // flagged nowhere.
                bool isAdded = false;

                if ((Key == "O2") ||
                    (Key == "OCR"))
                {
                    if (this.AnalytesToRecord != null &&
                        this.AnalytesToRecord.Contains("O2") == true)
                    {
                        if (_badWellsO2.Keys.Contains(WellIndex) == false)
                        {
                            _badWellsO2.Add(WellIndex, new List<int>());
                        }
                        _badWellsO2[WellIndex].Add(RateOrTick);
                        isAdded = true;
                    }
                }
                if ((Key == "pH") ||
                    (Key == "ECAR"))
                {
                    if (this.AnalytesToRecord != null &&
                        this.AnalytesToRecord.Contains("pH") == true)
                    {
                        if (_badWellspH.Keys.Contains(WellIndex) == false)
                        {
                            _badWellspH.Add(WellIndex, new List<int>());
                        }
                        _badWellspH[WellIndex].Add(RateOrTick);
                        isAdded = true;
                    }
                }

                if (isAdded ||
                    Key == "Low Temp." ||
                    Key == "High Temp.")
                {
                    if (_badWells.Keys.Contains(WellIndex) == false)
                    {
                        _badWells.Add(WellIndex, new List<int>());
                    }
                    _badWells[WellIndex].Add(RateOrTick);
                }
            }
            else
            {
                // Warnings follow the same routing as failures.
                bool isAdded = false;

                if ((Key == "O2") ||
                    (Key == "OCR"))
                {
                    if( this.AnalytesToRecord != null &&
                        this.AnalytesToRecord.Contains("O2") == true )
                    {
                        if (_warningWellsO2.Keys.Contains(WellIndex) == false)
                        {
                            _warningWellsO2.Add(WellIndex, new List<int>());
                        }
                        _warningWellsO2[WellIndex].Add(RateOrTick);
                        isAdded = true;
                    }
                }
                if ((Key == "pH") ||
                    (Key == "ECAR"))
                {
                    if (this.AnalytesToRecord != null &&
                        this.AnalytesToRecord.Contains("pH") == true)
                    {
                        if (_warningWellspH.Keys.Contains(WellIndex) == false)
                        {
                            _warningWellspH.Add(WellIndex, new List<int>());
                        }
                        _warningWellspH[WellIndex].Add(RateOrTick);
                        isAdded = true;
                    }
                }

                if (isAdded ||
                    Key == "Low Temp." ||
                    Key == "High Temp.")
                {
                    if (_warningWells.Keys.Contains(WellIndex) == false)
                    {
                        _warningWells.Add(WellIndex, new List<int>());
                    }
                    _warningWells[WellIndex].Add(RateOrTick);
                }
            }
        }
        #endregion

        /// <summary>
        /// Filled by InitResults from the assay's plate barcode and carried over by CopyResults.
        /// </summary>
        public string QCPlateBarcode
        {
            get
            {
                return _qcPlateBarcode;
            }
            set
            {
                _qcPlateBarcode = value;
            }
        }
    }
}
