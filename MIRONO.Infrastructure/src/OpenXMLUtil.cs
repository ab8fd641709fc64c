/*
 * Wraps an editable SpreadsheetDocument, either opened from a file or stream or created as a new
 * workbook with a minimal stylesheet. It reads and writes cells by sheet name, column letters and
 * row number, or by defined name. When a workbook is opened, its defined names are parsed once
 * into DefinedNames, which the named-range lookups use later. Reads go through GetOValue, which
 * resolves shared strings and booleans and parses untyped numbers, and GetValue<T> converts that
 * result. Writes go through GetCell and SetCellValue, which set the cell text and data type.
 * Sheets can also be added, hidden, merged and deleted, and deleting a sheet clears its pivot
 * caches, defined names and calculation-chain entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.IO;
using System.Xml;
using System.Globalization;
using System.Text.RegularExpressions;
using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Infrastructure
{
    public partial class OpenXMLUtil : IDisposable
    {
        #region Namespaces
        /// <summary>
        /// Worksheets and the shared string table use the same SpreadsheetML main namespace, so
        /// both constants hold one URI under two prefixes.
        /// </summary>
        private const string WorksheetSchema = @"http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string SharedStringSchema = @"http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        #endregion

        /// <summary>
        /// Built over _nameTable. GetOValue loads the shared strings into an XmlDocument over the
        /// same name table, so the "s" prefix in its XPath resolves with this manager.
        /// </summary>
        private readonly XmlNamespaceManager _nsManager;
        private readonly NameTable _nameTable;
        private bool disposed;

        #region Properties
        public SpreadsheetDocument Document { get; private set; }
        /// <summary>
        /// Filled by BuildDefinedNamesTable when an existing workbook is opened, set to an empty
        /// list for a new file, and left null by the parameterless constructor.
        /// </summary>
        public IList<DefinedNameVal> DefinedNames { get; private set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Both paths chain to the parameterless constructor first, so the namespace manager exists
        /// before any read.
        /// </summary>
        public OpenXMLUtil(string file, FileMode fo = FileMode.OpenOrCreate)
            : this()
        {
            if (File.Exists(file))
            {
                TraceHelper.WriteInfo("Constructor; Loading from file {0}: File Exists", file);
                // The FileMode is used only when the file already exists. A missing file always
                // goes through CreateWorkbook instead.
                Stream s = new FileStream(file, fo);
                Init(s);
                BuildDefinedNamesTable();
            }
            else
            {
                TraceHelper.WriteInfo("Constructor; Loading from file {0}: File does not Exists", file);
                // A new workbook gets a FileVersion, an empty Sheets list and the default
                // stylesheet. It has no worksheet until AddWorksheet is called.
                CreateWorkbook(file);
                AddStylesheet(CreateExcelCompatibleStylesheet());

                Document.WorkbookPart.Workbook.Save();
                DefinedNames = new List<DefinedNameVal>();
            }
        }

        public OpenXMLUtil(Stream s)
            : this()
        {
            Init(s);
            BuildDefinedNamesTable();
        }

        /// <summary>
        /// Sets up only the XML name table and namespace manager. Document stays null, so document
        /// members fail until one is loaded.
        /// </summary>
        public OpenXMLUtil()
        {
            _nameTable = new NameTable();
            _nsManager = GetNamespaceManager(_nameTable);
        }
        #endregion

        #region Workbook Functions
        /// <summary>
        /// Creates the package at the path and builds a Workbook whose only children are the
        /// FileVersion and an empty Sheets element.
        /// </summary>
        private void CreateWorkbook(string file)
        {
            Document = SpreadsheetDocument.Create(file, SpreadsheetDocumentType.Workbook);
            Document.AddWorkbookPart();
            var newWorkbook = new Workbook();
            newWorkbook.Append(CreateExcelCompatibleFileversionComponent());
            var newSheets = new Sheets();
            newWorkbook.Append(newSheets);
            Document.WorkbookPart.Workbook = newWorkbook;
        }

        /// <summary>
        /// Adds a styles part when there is none and replaces any existing stylesheet. A null
        /// argument falls back to CreateExcelCompatibleStylesheet.
        /// </summary>
        public void AddStylesheet(Stylesheet newstylesheet = null)
        {
            if (Document.WorkbookPart.WorkbookStylesPart == null)
            {
                Document.WorkbookPart.AddNewPart<WorkbookStylesPart>();
            }
            Document.WorkbookPart.WorkbookStylesPart.Stylesheet = newstylesheet ?? CreateExcelCompatibleStylesheet();
            Document.WorkbookPart.WorkbookStylesPart.Stylesheet.Save();
        }

        
        #endregion

        #region Worksheet Functions
        /// <summary>
        /// Deletes in this order: pivot cache parts sourced from the sheet, the Sheet entry, the
        /// worksheet part, matching defined names, then calculation-chain cells. An unknown name
        /// throws ArgumentException before anything is changed.
        /// </summary>
        public void DeleteWorksheet(string worksheetname)
        {
            var workbookPart = Document.WorkbookPart;
           var sheet = workbookPart.Workbook.Descendants<Sheet>().Where(s => s.Name == worksheetname).FirstOrDefault();

            if (sheet == null)
            {
                throw new ArgumentException("Worksheet does not exist.");
            }

            // The SheetId is kept because calculation-chain entries name the sheet by id, not by
            // name.
            UInt32Value Sheetid = sheet.SheetId;

            IEnumerable<PivotTableCacheDefinitionPart> pivottableCacheDefparts = workbookPart.PivotTableCacheDefinitionParts;

            Dictionary<PivotTableCacheDefinitionPart, string> pivotCacheRef = new Dictionary<PivotTableCacheDefinitionPart, string>();

            foreach (PivotTableCacheDefinitionPart item in pivottableCacheDefparts)
            {
                // A pivot cache is marked for removal when any of its CacheSource elements has a
                // WorksheetSource naming this sheet.
                if (item.PivotCacheDefinition.Descendants<CacheSource>().Where(s => s.WorksheetSource.Sheet == worksheetname).Count() > 0)
                {
                    pivotCacheRef.Add(item, item.ToString());
                }
            }

            // Parts are deleted in a second loop, after the PivotTableCacheDefinitionParts
            // enumeration has finished.
            foreach (var pckey in pivotCacheRef)
            {
                TraceHelper.WriteWarning("DeleteWorksheet; Removing Pivot Table part {0}", pckey.Key);
                workbookPart.DeletePart(pckey.Key);
            }

            // The worksheet part is resolved through the relationship id carried by the Sheet
            // element.
            var worksheetPart = (WorksheetPart)workbookPart.GetPartById(sheet.Id);
            // Start - Delete worksheet from workbook
            TraceHelper.WriteWarning("DeleteWorksheet; Removing Worksheet from part");
            sheet.Remove();
            // End - Delete workshhet from Workbook
            
            // Start - Delete Worksheet 
            TraceHelper.WriteWarning("DeleteWorksheet; Removing worksheet part");
            workbookPart.DeletePart(worksheetPart);
            // End - Delete Worksheet

            // Start - Delete Defined Name associated with that worksheet.
            // Basically any definedname that refers to worksheetname or is broken (#REF!) will be deleted.
            var dn = workbookPart.Workbook.Descendants<DefinedNames>().FirstOrDefault();

            if (dn != null)
            {
                // Matching names go into a list first and are removed afterwards, so the
                // DefinedNames element is not changed while it is being enumerated.
                var dnlist = new List<DefinedName>();
                foreach (DefinedName d in dn)
                {
                    // For sheet "Data", both "Data!$A$1" and "'Data'!$A$1" match, and so does any
                    // name already broken to "#REF!".
                    if (d.Text.Contains(worksheetname + "!") || d.Text.Contains("'" + worksheetname + "'!") || d.Text.Contains("#REF!"))
                    {
                        dnlist.Add(d);
                    }
                    else
                    {
                        TraceHelper.WriteWarning("DeleteWorksheet; Keeping Defined Name {0}",d.Text);
                    }
                }
                foreach (var dnitem in dnlist)
                {
                    TraceHelper.WriteWarning("DeleteWorksheet; Removing Defined Name {0}", dnitem.Text);
                    dnitem.Remove();
                }
             
            }
            // End - delete defined names
           
            // Start -  Delete any reference in calculation chain.
            var calcChainPart = workbookPart.CalculationChainPart;
            if (calcChainPart != null)
            {
                var cellstoremove = calcChainPart.CalculationChain
                                                 .Descendants<CalculationCell>()
                                                 .Where(c => c.SheetId.Value == Sheetid.Value)
                                                 ;
                // The query is copied into a list before any removal, because Remove would
                // otherwise change the sequence being enumerated.
                var cellstoremoveList = new List<CalculationCell>();

                foreach (var ctrItem in cellstoremove)
                {
                    cellstoremoveList.Add(ctrItem);
                }

                foreach (var ctrItem in cellstoremoveList)
                {
                    TraceHelper.WriteWarning("DeleteWorksheet; Removing Calculation Chain Part {0}", ctrItem.CellReference.ToString());
                    ctrItem.Remove();
                }

                // Count() here counts the chain's child elements. When none are left, the whole
                // calculation chain part is deleted.
                if (calcChainPart.CalculationChain.Count() == 0)
                {
                    workbookPart.DeletePart(calcChainPart);
                }

            }
        }
        // End - Delete any reference to the calculation Chain

        public bool IsCellEmpty(string worksheet, string column, uint row)
        {
            try
            {
                // GetOValue returns null for an unknown sheet, a missing cell or a cell without a
                // value, and all of these count as empty. Reading goes through GetCell with create
                // on, so a missing cell and its row are added to the worksheet. Errors are logged
                // and also reported as empty.
                return (GetOValue(worksheet, column, row) != null) ? false : true;
            }
            catch (Exception ex)
            {
                TraceHelper.WriteError("IsCellEmpty; Error: {0} {1}:{2} ({3})", worksheet, column, row, ex.Message);
            }

            return true;
        }
        #endregion
        /// <summary>
        /// The SheetId is one more than the highest existing id: ids 1, 2 and 5 give 6, and an
        /// empty Sheets gives 1. The relationship id links the Sheet entry to the new part, whose
        /// worksheet starts with an empty SheetData.
        /// </summary>
        public WorksheetPart AddWorksheet(string worksheetname)
        {
            // Add a WorksheetPart to the WorkbookPart.
            var workbookPart = Document.WorkbookPart;
            WorksheetPart newWorksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            newWorksheetPart.Worksheet = new Worksheet(new SheetData());

            var newSheet = new Sheet
            {
                Name = worksheetname,
                SheetId = workbookPart.Workbook.Sheets.Any() ? workbookPart.Workbook.Sheets.Elements<Sheet>()
                                                                                                    .Max(x => x.SheetId.Value) + 1 : 1,
                Id = workbookPart.GetIdOfPart(newWorksheetPart)
            };

            newWorksheetPart.Worksheet.Save();
            workbookPart.Workbook.Sheets.Append(newSheet);
            return newWorksheetPart;
        }

        /// <summary>
        /// Every Sheet with this exact name is set to Hidden, or to VeryHidden when requested. An
        /// unknown name changes nothing.
        /// </summary>
        public  void HideSheet(string sheet, bool VeryHidden = false)
        {
            foreach (Sheet s in Document.WorkbookPart.Workbook.Sheets)
            {
                if (s.Name == sheet)
                {
                    if (VeryHidden)
                        s.State = SheetStateValues.VeryHidden;
                    else
                        s.State = SheetStateValues.Hidden;
                }
            }
        }

        #region Initialization
        private void Init(Stream s)
        {
            // Opened as editable, so changes made through this instance go to the stream.
            Document = SpreadsheetDocument.Open(s, true);

        }
        #endregion

        #region Defined Names
        // Gets Defined name (named range) by Key name
        public DefinedNameVal GetDefinedNameByKey(string name)
        {
            // The match is an exact, case-sensitive key comparison. First throws
            // InvalidOperationException when no key matches.
            return DefinedNames.First(w => string.Equals(w.Key, name));
        }

        /// <summary>
        /// Each defined name is split at "!" and "$". For "'Sheet 1'!$B$3:$D$7", the sheet becomes
        /// "Sheet 1" once the quotes are trimmed. The range parts split to "", "B", "3:", "D", "7",
        /// giving start B/3 and end D/7. "Sheet1!$B$3" gives only a start, with both end fields
        /// null.
        /// </summary>
        private void BuildDefinedNamesTable()
        {
            if (Document == null) throw new ApplicationException("Null document");
            DefinedNames = new List<DefinedNameVal>();
            var workbookPart = Document.WorkbookPart;
            if (workbookPart.Workbook.Count(x => x is DefinedNames) > 0)
            {
                foreach (DefinedName definedName in workbookPart.Workbook.GetFirstChild<DefinedNames>())
                {
                    try
                    {
                        var name = definedName.Name.Value;
                        var value = definedName.InnerText;
                        // Names without a sheet qualifier, such as constants or formulas, are
                        // skipped.
                        if (value.Split('!').Length < 2) continue;
                        var sheet = value.Split('!')[0];
                        sheet = sheet.Trim('\'');
                        var nl = value.Split('!')[1].Split('$');
                        // References without absolute markers, like "Sheet1!A1", split into fewer
                        // than three parts and are skipped.
                        if (nl.Length < 3) continue;
                        var startcol = nl[1];
                        var startrow = nl[2].TrimEnd(':');
                        string endcol = null;
                        string endrow = null;
                        if (nl.Length > 3)
                            endcol = nl[3];
                        if (nl.Length > 4)
                            endrow = nl[4];
                        DefinedNames.Add(new DefinedNameVal
                        {
                            Key = name,
                            SheetName = sheet,
                            StartColumn = startcol,
                            StartRow = startrow,
                            EndColumn = endcol,
                            EndRow = endrow
                        });
                    }
                    catch (Exception ex)
                    {
                        // A name that fails to parse is logged and left out, and the remaining
                        // names are still processed.
                        TraceHelper.WriteError(string.Format("BuildDefinedNamesTable; Exception While parsing DefinedName {0}: {1}", definedName.Name, ex.Message));
                     }
                }

            }
            
        }

        private static WorksheetPart GetWorkSheetPart(WorkbookPart workbookPart, DefinedNameVal definedName)
        {
            // First throws when no Sheet carries the defined name's sheet name.
            var relID = workbookPart.Workbook.Descendants<Sheet>().First(s => definedName.SheetName.Equals(s.Name)).Id;
            return (WorksheetPart)workbookPart.GetPartById(relID);
        }
        #endregion

        #region GetValue(Any)

        /// <summary>
        /// Returns default(T) when the cell is empty, missing or cannot be converted. A value
        /// already of type T is returned as is, and otherwise Convert.ChangeType is used.
        /// </summary>
        public T GetValue<T>(string worksheet, string column, uint row)
        {
            T tvalue = default(T);

            try
            {
                var ovalue = GetOValue(worksheet, column, row);
                if (ovalue != null)
                {
                    //  If Value is already the same type
                    if (ovalue.GetType() == typeof (T))
                        tvalue = (T) ovalue;
                        //  Special Case - Convert From OLE Date (OADate)
                    else if (typeof (T) == typeof (DateTime))
                    {
                        // Text is parsed with DateTime.Parse. Numbers are read as OLE Automation
                        // dates through a double and DateTime.FromOADate.
                        if (ovalue is string)
                        {
                            tvalue = (T) (object) DateTime.Parse(ovalue.ToString());
                        }
                        else
                            tvalue = (T)Convert.ChangeType(DateTime.FromOADate((double)Convert.ChangeType(ovalue, typeof(double))), typeof(T));
                    }
                    else
                        tvalue = (T)Convert.ChangeType(ovalue, typeof(T));
            }
            }
            catch (Exception ex)
            {
                // Conversion failures are swallowed after logging. Reading "abc" as int therefore
                // yields 0.
                TraceHelper.WriteError("GetValue; Error: {0} {1}:{2} ({3})", worksheet, column, row, ex.Message);

                //  Do Nothing - Cell Contents Invalid
                
            }

            return tvalue;
        }

        /// <summary>
        /// Returns null for an unknown sheet or a cell without a value. Shared-string cells resolve
        /// to their text and boolean cells to bool. Cells with no data type are parsed as int, then
        /// decimal, then double, falling back to the raw text.
        /// </summary>
        private object GetOValue(string sheet, string column, uint row)
        {
            object returnvalue = null;

            var wsp = GetWorksheet(Document, sheet);
            if (wsp != null)
            {
                var cell = GetCell(wsp.Worksheet, column, row);
                if (cell == null || cell.CellValue == null)
                    return null;
                
                returnvalue = cell.CellValue.Text;
                
                if (cell.DataType != null)
                {
                    switch (cell.DataType.InnerText)
                    {
                        case "s":
                            // Without a shared string part, the cell's raw index text is returned
                            // unchanged.
                            if (Document.WorkbookPart.SharedStringTablePart == null)
                                break;
                            // The whole shared string part is loaded into a fresh XmlDocument on
                            // each shared-string read.
                            var sharedStrings = new XmlDocument(_nameTable);

                            sharedStrings.Load(Document.WorkbookPart.SharedStringTablePart.GetStream());
                            _nsManager.AddNamespace("s", SharedStringSchema);
                            var sid = Convert.ToInt32(returnvalue);
                            //Cell ID should start at 1, but we will test.

                            var nodename = string.Format("//s:sst/s:si[{0}]", sid + 1);

                            // XPath positions count from 1, so stored index 0 selects s:si[1] and
                            // index 5 selects s:si[6].
                            var xn = sharedStrings.SelectSingleNode(nodename, _nsManager);
                            if (xn != null)
                            {
                                // InnerText joins all text under the si element, including the
                                // text of every rich-text run.
                                returnvalue = xn.InnerText;
                            }
                            break;
                        case "b":
                            // Only the text "1" reads as true, and any other stored text reads as
                            // false.
                            returnvalue = (returnvalue.ToString() == "1") ? true : false;
                            break;
                    }
                    //  Not certain if to process further, but we'll do a little more adjustments.
                }
                else
                {
                    // Parsing uses the current culture. "42" becomes int 42 and "3.5" becomes
                    // decimal 3.5. "1.5E-05" fails as decimal, because exponents are not accepted
                    // there, and becomes a double.
                    int tvalint;
                    if (int.TryParse(returnvalue.ToString(), out tvalint))
                    {
                        returnvalue = tvalint;
                    }
                    else
                    {
                        decimal tvaldec;
                        if (decimal.TryParse(returnvalue.ToString(), out tvaldec))
                            returnvalue = tvaldec;
                        else
                        {
                            double tvaldbl;
                            if (double.TryParse(returnvalue.ToString(), out tvaldbl))
                                returnvalue = tvaldbl;
                        }
                    }
                }

                

            }

            return returnvalue;
        }
        #endregion

        #region SetValue
        /// <summary>
        /// Does nothing for an unknown sheet. Otherwise the cell is fetched or created, the style
        /// is applied when given, and SetCellValue sets the final text and data type.
        /// </summary>
        public void SetValue(string sheet, string column, uint row, object value, UInt32Value styleref = null)
        {
            var wsp = GetWorksheet(Document, sheet);

            if (wsp != null)
            {
                var cell = GetCell(wsp.Worksheet, column, row);
                cell.CellValue = new CellValue(value == null ? "" : value.ToString());

                if (styleref != null)
                {
                    cell.StyleIndex = styleref;
                }

                SetCellValue(cell, value);
            }
        }

        // A new version of SetValue which accepts a WorksheetPart instead of the sheet name string.
        public void SetValue(WorksheetPart worksheetPart, string column, uint row, object value, UInt32Value styleref = null)
        {
            // Works like the sheet-name overload, but skips the sheet lookup by taking the part
            // directly. A null part does nothing.
            if (worksheetPart != null)
            {
                var cell = GetCell(worksheetPart.Worksheet, column, row);
                cell.CellValue = new CellValue(value == null ? "" : value.ToString());

                if (styleref != null)
                {
                    cell.StyleIndex = styleref;
                }

                SetCellValue(cell, value);
            }
        }

        /// <summary>
        /// Writes only the range's start cell, so a name over $B$3:$D$7 sets B3. StartRow is parsed
        /// with uint.Parse.
        /// </summary>
        public void SetValueForNamedRange(string rangename, object value, UInt32Value styleref = null)
        {
            var r = GetDefinedNameByKey(rangename);
            SetValue(r.SheetName, r.StartColumn, uint.Parse(r.StartRow), value, styleref);
        }

        #endregion

        #region Reference Tracking

        public DefinedName GetDefinedName(string fldname)
        {
            // Reads the workbook XML directly, not the DefinedNames list. Single throws unless
            // exactly one name matches.
            return
                this.Document.WorkbookPart.Workbook.Descendants<DefinedName>()
                    .Single(e => string.Equals((string)e.Name, fldname));
        }

        #endregion

        #region Get Cell Functions

        #region number literal/string (alpha) literal to check if referenced values are needed  for global replace;
        //  Add to support Range name value lookup
        private static string GetCellValue(WorksheetPart worksheetPart, SharedStringTablePart stringTablePart, string startCol, string startRow)
        {
            // The reference must match the stored text exactly, case included, and First throws
            // when no such cell exists.
            var reference = startCol + startRow;
            Cell cell =    worksheetPart.Worksheet.Descendants<Cell>().First(c => reference.Equals((string)c.CellReference));
            return GetValue(cell, stringTablePart);
        }
        #endregion

        /// <summary>
        /// Returns null when the cell has no child elements. A shared-string cell returns the text
        /// at its index in the shared string table, and any other cell returns its raw value text.
        /// </summary>
        private static string GetValue(Cell cell, SharedStringTablePart stringTablePart)
        {
            if (cell.ChildElements.Count == 0)
                return null;

            //get cell value
            var value = cell.CellValue.InnerText;
            
            // Look up real value from shared string table
            if ((cell.DataType != null) && (cell.DataType == CellValues.SharedString))
                value =
                    stringTablePart.SharedStringTable.ChildElements[Int32.Parse(value)].InnerText;

            return value;
        }

        /// <summary>
        /// Returns null when no Sheet has this name. Otherwise the Sheet's relationship id is
        /// resolved to its WorksheetPart.
        /// </summary>
        private static WorksheetPart GetWorksheet(SpreadsheetDocument document, string sheetName)
        {
            IEnumerable<Sheet> sheets =
                   document.WorkbookPart.Workbook.GetFirstChild<Sheets>().
                   Elements<Sheet>().Where(s => s.Name == sheetName);

            if (sheets.Count() == 0)
            {
                // The specified worksheet does not exist.
                return null;
            }

            string relationshipId = sheets.First().Id.Value;
           return  (WorksheetPart)document.WorkbookPart.GetPartById(relationshipId);
        }

        public WorksheetPart GetWorksheetPart(string sheetname)
        {
            return GetWorksheet(Document, sheetname);
        }

        // Given the defined name return the specific cell in the worksheet
        public Cell GetCell(string definedname, bool create = true)
        {
            // Uses only the start cell of the named range. GetDefinedNameByKey throws for an
            // unknown key, and an unknown sheet name makes the Worksheet access throw.
            var dm = GetDefinedNameByKey(definedname);
            if (dm != null)
            {
                return GetCell(GetWorksheet(Document, dm.SheetName).Worksheet, dm.StartColumn, uint.Parse(dm.StartRow), create);
            }
            return null;
        }

        // Add a cell in the row.  assumes that there isn't currently a cell in the row
        public void AddCell(Row row, string columnName, object value, UInt32Value styleref = null)
        {
            

            // The reference is built from the column letters and the row's RowIndex. The value and
            // type are set before the cell is placed in the row.
            var cell = new Cell()
            {
                CellReference = columnName + row.RowIndex,
            };
            if (styleref != null)
            {
                cell.StyleIndex = styleref;
            }

            SetCellValue(cell, value);

            // Placed like a new cell in GetCell: before the nearest cell with a larger column
            // number, or appended when there is none.
            var insertBeforecell = row.Elements<Cell>().Where(cref =>
                   GetColumnNumberFromCoordinate(cref.CellReference) > ColumnLabelToNumber(columnName))
                   .OrderBy(cref => GetColumnNumberFromCoordinate(cref.CellReference))
                   .FirstOrDefault();
                  
            if (insertBeforecell == null)
            {
                row.AppendChild(cell);
            }
            else
            {
                row.InsertBefore(cell, insertBeforecell);
            }
        }

        /// <summary>
        /// Dates are stored as their current-culture text with the Date type, and booleans as
        /// "True" or "False" with the Boolean type. Doubles and decimals use invariant text, so 2.5
        /// is always stored as "2.5". Any other value, including null, is stored as a String, with
        /// null giving empty text.
        /// </summary>
        public static void SetCellValue(Cell cell, object value)
        {
            if (value is DateTime)
            {
                cell.CellValue = new CellValue(value == null ? "" : value.ToString());
                cell.DataType = new EnumValue<CellValues>(CellValues.Date);
                
            }
            else if (value is bool) {
                cell.CellValue = new CellValue(value == null ? "" : value.ToString());
                cell.DataType = new EnumValue<CellValues>(CellValues.Boolean);
            }
            else if (value is double)
            {
                var v = (double) value;
                cell.CellValue = new CellValue(value == null ? "" : v.ToString(CultureInfo.InvariantCulture));
                cell.DataType = new EnumValue<CellValues>(CellValues.Number);
            }
            else if (value is decimal) {
                var v = (decimal) value;
                cell.CellValue = new CellValue(value == null ? "" : v.ToString(CultureInfo.InvariantCulture));
                cell.DataType = new EnumValue<CellValues>(CellValues.Number);
            }
            else if (value is int || value is Int64)
            {
                cell.CellValue = new CellValue(value == null ? "" : value.ToString());
                cell.DataType = new EnumValue<CellValues>(CellValues.Number);
            }
            else
            {
                cell.CellValue = new CellValue(value == null ? "" : value.ToString());
                cell.DataType = new EnumValue<CellValues>(CellValues.String);
            }
        }

        
        /// <summary>
        /// Finds the first cell style with this name and parses its xfId attribute. Any failure,
        /// such as an unknown name or an unparsable value, is rethrown as ApplicationException
        /// naming the style.
        /// </summary>
        public uint GetStyleRef(string stylename)
        {

            try
            {
                var xf = Document.WorkbookPart.WorkbookStylesPart.Stylesheet.CellStyles.Elements<CellStyle>().First(x => x.Name.Value.Equals(stylename)).GetAttribute("xfId",
                    @"");
                return uint.Parse(xf.Value);
            }
            catch (Exception ex)
            {
                throw new ApplicationException(string.Format("Error while looking up style {0}:{1}", stylename, ex.Message));
            }
        }
        
        //   Just in case we'll need this
        private static FileVersion CreateExcelCompatibleFileversionComponent()
        {
            // Only the application name is set on the FileVersion.
            return new FileVersion
                {
                    ApplicationName = "Microsoft Office Excel"
                };
        }

        /// <summary>
        /// Builds a stylesheet with one Calibri 11 font, two fills (none and gray125), one empty
        /// border, the built-in "Normal" cell style, no differential formats and default table and
        /// pivot style names.
        /// </summary>
        private static Stylesheet CreateExcelCompatibleStylesheet()
        {
            Stylesheet stylesheet = new Stylesheet();

            Fonts fonts = new Fonts();
            Font font = new Font();
            FontName fontName = new FontName { Val = "Calibri" };
            FontSize fontSize = new FontSize { Val = 11 };
            font.FontName = fontName;
            font.FontSize = fontSize;
            fonts.Append(font);
            // Each Count attribute is set from the number of children actually appended, so the
            // fills count is 2 and the others are 1.
            fonts.Count = (uint)fonts.ChildElements.Count;

            Fills fills = new Fills();
            Fill fill = new Fill();
            PatternFill patternFill = new PatternFill
                                          {
                                              PatternType = PatternValues.None
                                          };
            fill.PatternFill = patternFill;
            fills.Append(fill);
            fill = new Fill();
            patternFill = new PatternFill { PatternType = PatternValues.Gray125 };
            fill.PatternFill = patternFill;
            fills.Append(fill);
            fills.Count = (uint)fills.ChildElements.Count;

            Borders borders = new Borders();
            Border border = new Border
            {
                LeftBorder = new LeftBorder(),
                RightBorder = new RightBorder(),
                TopBorder = new TopBorder(),
                BottomBorder = new BottomBorder(),
                DiagonalBorder = new DiagonalBorder()
            };
            borders.Append(border);
            borders.Count = (uint)borders.ChildElements.Count;

            stylesheet.Append(fonts);
            stylesheet.Append(fills);
            stylesheet.Append(borders);

            CellStyles cs = new CellStyles();
            CellStyle cscellstyle = new CellStyle
                                        {
                                            Name = "Normal",
                                            FormatId = 0,
                                            BuiltinId = 0
                                            
                                        };
            cs.Append(cscellstyle);
            cs.Count = (uint)cs.ChildElements.Count;
            stylesheet.Append(cs);

            DifferentialFormats dxfs = new DifferentialFormats();
            dxfs.Count = 0;
            stylesheet.Append(dxfs);

            TableStyles ts = new TableStyles();
            ts.Count = 0;
            ts.DefaultTableStyle = "TableStyleMedium9";
            ts.DefaultPivotStyle = "PivotStyleLight16";

            stylesheet.Append(ts);


            return stylesheet;
        }
        #endregion

        #region ColumnNameFunctions
        /// <summary>
        /// Reads the label as base 26 with A=1. "AB" gives 2×1 + 1×26 = 28. Letters are not
        /// case-folded, so only uppercase labels give column numbers.
        /// </summary>
        public static int ColumnLabelToNumber(string columnName)
        {
            int retVal = 0;
            var multiplier = 1;

            // Iterate from right to left
            for (int pos = columnName.Length - 1; pos >= 0; --pos)
            {
                // Get the current character's ASCII value and subtract 64 so that A = 1, B=2 ...
                retVal += ((columnName[pos] - 'A' + 1) * multiplier);
                multiplier *= 26;
            }

            // Return the calculated value
            return retVal;
        }



        /// <summary>
        /// The inverse of ColumnLabelToNumber. For 28: (27 % 26) = 1 gives B, and (28 − 1) / 26 = 1
        /// then gives A, so the result is "AB". 26 gives "Z", and 0 or less gives null.
        /// </summary>
        public static string ColumnNumberToLabel(int columnNumber)
        {
            var dividend = columnNumber;
            string columnName = null;
            while (dividend > 0)
            {
                var modulo = (dividend - 1) % 26;

                columnName = Convert.ToChar(65 + modulo).ToString() + columnName;
                dividend = ((dividend - modulo) / 26);
            }
            return columnName;
        }

        
        /// <summary>
        /// Both prefixes point to the same SpreadsheetML namespace.
        /// </summary>
        private static XmlNamespaceManager GetNamespaceManager(NameTable nt)
        {
            var namespaceManager = new XmlNamespaceManager(nt);
            namespaceManager.AddNamespace("d", WorksheetSchema);
            namespaceManager.AddNamespace("s", SharedStringSchema);
            return namespaceManager;


        }

        /// <summary>
        /// Returns Column and row number (1,1) from A1 
        /// </summary>
        /// <param name="a1ref"></param>
        /// <returns></returns>
        public static Tuple<int, int> GetCoordinatesFromA1(string a1ref)
        {
            // Splits at the first digit. "AB12" gives (28, 12). A reference with no digit or a bad
            // row number is rethrown as ArgumentException, and null throws ArgumentNullException.
            Tuple<int, int> returnvalue;
            if (a1ref != null)
            {
                try
                {
                    var digitIndex = a1ref.IndexOfAny(new[] {'1', '2', '3', '4', '5', '6', '7', '8', '9', '0'});
                    var columnName = a1ref.Substring(0, digitIndex);
                    var rowIndex = a1ref.Substring(digitIndex);
                    returnvalue = new Tuple<int, int>

                        (ColumnLabelToNumber(columnName), int.Parse(rowIndex));
                }
                catch (Exception)
                {
                    throw new ArgumentException(string.Format("Badly formatted A1 reference: {0}", a1ref));
                }

            }
            else
            {
                throw new ArgumentNullException("a1ref");

            }
            return returnvalue;
        }

        public static int GetColumnNumberFromCoordinate(string a1ref)
        {
            return GetCoordinatesFromA1(a1ref).Item1;
        }
        #endregion

        
        /// <summary>
        /// Closes the document when one is loaded. A null Document is skipped.
        /// </summary>
        public void Close()
        {
            if (Document != null)
            {
                Document.Close();
            }

        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The document is disposed only on the first call from Dispose. Later calls do nothing
        /// because disposed is already set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing && Document != null)
                {
                    Document.Dispose();
                }
            }
            disposed = true;
        }

        #region File Specific
       
        #endregion
        #region MergeCell
        /// <summary>
        /// Builds every cell name in the rectangle but merges from the first to the last. Rows 2 to
        /// 3 with columns 1 to 3 give "A2:C3". If row1 &gt; row2 or col1 &gt; col2, the list is
        /// empty and indexing it throws ArgumentOutOfRangeException.
        /// </summary>
        public void MergeCells(string sheetName, int row1, int col1, int row2, int col2)
        {
            
            WorksheetPart worksheetPart = GetWorksheet(Document, sheetName);
            var mergecells = new List<string>();
            for (int i = row1; i <= row2; i++)
            {
                for (int j = col1; j <= col2; j++)
                {
                    string cellName = ColumnNumberToLabel(j);
                    cellName += i.ToString();
                    mergecells.Add(cellName);
                }
            }

            MergeTwoCells(worksheetPart.Worksheet, mergecells[0], mergecells[mergecells.Count-1]);
        }



        /// <summary>
        /// Returns quietly on a null worksheet or an empty name. Both corner cells are created when
        /// missing, one MergeCell for the range is appended, and the worksheet is saved.
        /// </summary>
        private static void MergeTwoCells(Worksheet worksheet, string cell1Name, string cell2Name)
        {
            if (worksheet == null || string.IsNullOrEmpty(cell1Name) || string.IsNullOrEmpty(cell2Name))
            {
                return;
            }

            CreateSpreadsheetCellIfNotExist(worksheet, cell1Name);
            CreateSpreadsheetCellIfNotExist(worksheet, cell2Name);

            // Reuses the existing MergeCells element. A new one is placed only when none exists.
            var mergeCells = worksheet.Elements<MergeCells>().Count() > 0 ? worksheet.Elements<MergeCells>().First() : new MergeCells();

            // SpreadsheetML fixes the order of worksheet children. The new MergeCells goes after
            // the latest of these preceding elements found, falling back to right after SheetData.
            if (worksheet.Elements<MergeCells>().Count() == 0)
            {
                if (worksheet.Elements<CustomSheetView>().Count() > 0)
                {
                    worksheet.InsertAfter(mergeCells, worksheet.Elements < CustomSheetView>().First());
                }
                else  if (worksheet.Elements<DataConsolidate>().Count() > 0) {
                    worksheet.InsertAfter(mergeCells, worksheet.Elements<DataConsolidate>().First());
    }

                else if (worksheet.Elements<SortState>().Count() > 0) {
                    worksheet.InsertAfter(mergeCells, worksheet.Elements<SortState>().First());
                                       }

                                       else if (worksheet.Elements<AutoFilter>().Count() > 0) {
                    worksheet.InsertAfter(mergeCells, worksheet.Elements<AutoFilter>().First());
                                       }

                                       else if (worksheet.Elements<Scenarios>().Count() > 0) {
                    worksheet.InsertAfter(mergeCells, worksheet.Elements<Scenarios>().First());
                                       }

                else if (worksheet.Elements<ProtectedRanges>().Count() > 0) {
                    worksheet.InsertAfter(mergeCells, worksheet.Elements<ProtectedRanges>().First());
                                       }

                else if (worksheet.Elements<SheetProtection>().Count() > 0) {
                    worksheet.InsertAfter(mergeCells, worksheet.Elements<SheetProtection>().First());
                                       }

                

                else if (worksheet.Elements<SheetCalculationProperties>().Count() > 0) {
                    worksheet.InsertAfter(mergeCells, worksheet.Elements<SheetCalculationProperties>().First());
                                       }

                else {
                    worksheet.InsertAfter(mergeCells, worksheet.Elements<SheetData>().First());
                }
            }

            var mergeCell = new MergeCell { Reference = new StringValue(cell1Name + ":" + cell2Name) };
            mergeCells.Append(mergeCell);

            worksheet.Save();
        }

        /// <summary>
        /// A missing row is created and appended at the end of SheetData. A missing cell is
        /// appended at the end of its row. The worksheet is saved after either change.
        /// </summary>
        private static void CreateSpreadsheetCellIfNotExist(Worksheet worksheet, string cellName)
        {
            string columnName = GetColumnName(cellName);
            uint rowIndex = GetRowIndex(cellName);

            var rows = worksheet.Descendants<Row>().Where(r => r.RowIndex.Value == rowIndex);

            
            if (rows.Count() == 0){
                var row = new Row { RowIndex = new UInt32Value(rowIndex) };
                var cell = new Cell { CellReference = new StringValue(cellName) };
                row.Append(cell);
                worksheet.Descendants<SheetData>().First().Append(row);
                worksheet.Save();
            }
            else {
                Row row = rows.First();
            if (row.Elements<Cell>().Where(c => c.CellReference.Value == cellName).Count() == 0) {
                var cell = new Cell { CellReference = new StringValue(cellName) };
                row.Append(cell);
                worksheet.Save();
            }
        }
            
        }

        private static String GetColumnName(string cellName)
        {
            // Takes the first run of letters, so "AB12" gives "AB".
            var regex = new Regex("[A-Za-z]+");
            var match = regex.Match(cellName);

            return match.Value;
        }

        private static uint GetRowIndex(string cellName)
        {
            // Takes the first run of digits, so "AB12" gives 12. A name without digits makes
            // uint.Parse throw.
            var regex = new Regex(@"\d+");
            var match = regex.Match(cellName);

            return uint.Parse(match.Value);
        }
        #endregion
    }

}
