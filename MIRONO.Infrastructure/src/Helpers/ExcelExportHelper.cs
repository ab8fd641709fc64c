using System;
using System.Globalization;

using Infragistics.Documents.Excel;
using System.IO;
using Microsoft.Win32;

namespace MIRONO.Infrastructure.Helpers
{
    /// <summary>
    /// Builds Infragistics workbooks and opens them in the locally installed Excel, which is
    /// located through the registry.
    /// </summary>
    public class ExcelExportHelper
    {
        public static Workbook GetNewWorkbook()
        {
            Workbook wb = new Workbook();
            // The Excel2007 format produces an .xlsx package.
            wb.SetCurrentFormat(WorkbookFormat.Excel2007);
            return wb;
        }

        public static Worksheet AddWorksheetToWorkbook
            (Workbook WBook, string NewWorksheetName)
        {
            int i = 2;
            string NewName = NewWorksheetName;

            // Each attempt appends to the name already extended. For example, "Data" becomes "Data
            // 2", then "Data 2 3".
            while (SheetExist(WBook, NewName) == true)
            {
                NewName = NewName + " " + i.ToString();
                i++;
            }

            return WBook.Worksheets.Add(NewName);
        }

        /// <summary>
        /// The Infragistics.Excel.WorkSheet class is a bit unwieldly as it only supports cell names
        /// in the form 'A1', 'AA1', etc.  This method returns a cell based on the row and column  
        /// 'coordinates', i.e. a zero-based row and a one-based column.
        /// </summary>
        public static WorksheetCell GetCell(Worksheet Sheet, int Row, int Column)
        {
            return Sheet.GetCell(GetCellID(Row, Column)); // This will create cells dynamically if needed.
        }

        /// <summary>
        /// Extends the functionality of using a border for a cell
        /// to a range of cells. You supply one line style (border) for 
        /// the outer edges of the range, and another for the inside cells
        /// within the range.
        /// </summary>
        public static void FormatCellFrame(Worksheet Sheet, int Row1, int Column1,
            int Row2, int Column2, CellBorderLineStyle Inner, CellBorderLineStyle Outer)
        {
            // Both corners are inclusive. On a one-cell range all four sides get Outer. If Row1 >
            // Row2 or Column1 > Column2, nothing is changed.
            for (int row = Row1; row <= Row2; row++)
            {
                for (int col = Column1; col <= Column2; col++)
                {
                    if (col == Column1)
                        Sheet.GetCell(GetCellID(row, col)).CellFormat.LeftBorderStyle = Outer;
                    else
                        Sheet.GetCell(GetCellID(row, col)).CellFormat.LeftBorderStyle = Inner;

                    if (col == Column2)
                        Sheet.GetCell(GetCellID(row, col)).CellFormat.RightBorderStyle = Outer;
                    else
                        Sheet.GetCell(GetCellID(row, col)).CellFormat.RightBorderStyle = Inner;

                    if (row == Row1)
                        Sheet.GetCell(GetCellID(row, col)).CellFormat.TopBorderStyle = Outer;
                    else
                        Sheet.GetCell(GetCellID(row, col)).CellFormat.TopBorderStyle = Inner;

                    if (row == Row2)
                        Sheet.GetCell(GetCellID(row, col)).CellFormat.BottomBorderStyle = Outer;
                    else
                        Sheet.GetCell(GetCellID(row, col)).CellFormat.BottomBorderStyle = Inner;
                }
            }
        }

        /// <summary>
        /// Accepts a zero-based row and a one-based column.
        /// </summary>
        public static void SetBoldText(Worksheet Sheet, int Row, int Column, string Text)
        {
            Sheet.GetCell(GetCellID(Row, Column)).Value = Text;
            Sheet.GetCell(GetCellID(Row, Column)).CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
        }

        /// <summary>
        /// Accepts a zero-based row and a one-based column. Sets a string value.
        /// </summary>
        public static void SetValue(Worksheet Sheet, int Row, int Column, string Text)
        {
            Sheet.GetCell(GetCellID(Row, Column)).Value = Text;
        }

        /// <summary>
        /// Accepts a zero-based row and a one-based column. Sets an integer value.
        /// </summary>
        public static void SetValue(Worksheet Sheet, int Row, int Column, int Value)
        {
            Sheet.GetCell(GetCellID(Row, Column)).Value = Value;
        }

        /// <summary>
        /// Accepts a zero-based row and a one-based column. Sets a long value.
        /// </summary>
        public static void SetValue(Worksheet Sheet, int Row, int Column, long Value)
        {
            Sheet.GetCell(GetCellID(Row, Column)).Value = Value;
        }

        /// <summary>
        /// Accepts a zero-based row and a one-based column. Sets a double value.
        /// </summary>
        public static void SetValue(Worksheet Sheet, int Row, int Column, double Value)
        {
            Sheet.GetCell(GetCellID(Row, Column)).Value = Value;
        }

        public static void SetColumnWidth(Worksheet Sheet, int Column, int Width)
        {
            // Columns[] is indexed from zero, unlike the one-based Column that the cell helpers
            // take.
            Sheet.Columns[Column].SetWidth((double)Width, WorksheetColumnWidthUnit.Pixel);
        }

        /// <summary>
        /// Converts a one-based column number into a zero-based alpha equivalent.
        /// Places a row integer after it.
        /// </summary>
        public static string GetCellID(int Row, int Column)
        {
            // Up to two letters. Examples: 1 gives "A", 27 gives "AA", 52 gives "AZ", 53 gives
            // "BA" and 702 gives "ZZ".
            int CharIndex1 = 65; // Starts at the 'A' character.
            int CharIndex2 = 65;
            string RetVal;

            /* Requires a generic approach that won't break for columns *after* Column Z.
             * Excel columns are defined as a sequence of one or more alphabetic characters
             * which represent the column, combined with an integer that represents
             * the row. 
             * 1) Process is to increment the index to the next character after 'A' (65 decimal).
             * 2) If column is greater than 26 (the number of letters in the alphabet), we get the
             * second character by incrementing another index.
             */

            if (Column <= 26) // single character.
            {
                CharIndex1 += (Column - 1);
                RetVal = ((char)CharIndex1).ToString();
            }
            else 
            {
                // Column 53: (53 - 1) / 26 = 2 roll-overs give 'B', and the remainder 53 - 52 = 1
                // gives 'A'.
                int number_of_roll_overs = (Column - 1) / 26;
                CharIndex1 += (number_of_roll_overs - 1);

                int remainder = Column - (number_of_roll_overs * 26);
                CharIndex2 += (remainder - 1);

                RetVal = ((char)CharIndex1).ToString() + ((char)CharIndex2).ToString();
            }

            // Row is appended unchanged, so Row 5 and Column 28 give "AB5".
            RetVal += (Row).ToString();
            return RetVal;
        }

        /// <summary>
        /// Check if there is an Excel directory.
        /// </summary>
        public static string GetExcelBinPath()
        {
            double versionNumber = ExcelExportHelper.GetExcelVersion();
            if (versionNumber < 0)
                return null;

            // Version 16 formats as "16.0". The first key is tried first and the second only when
            // the first is missing.
            string key32 = string.Format(@"SOFTWARE\Microsoft\Office\{0}.0\Excel\InstallRoot", versionNumber);             // 32bit regkey
            string key64 = string.Format(@"SOFTWARE\Wow6432Node\Microsoft\Office\{0}.0\Excel\InstallRoot", versionNumber); // 64bit regkey

            RegistryKey InstallRootKey = Registry.LocalMachine.OpenSubKey(key32) ?? Registry.LocalMachine.OpenSubKey(key64);

            if (InstallRootKey == null)
                return null;

            // A missing Path value is treated the same as a missing key: there is no executable to
            // start.
            object pathValue = InstallRootKey.GetValue("Path");

            if (pathValue != null)
                return Path.Combine((string)pathValue, "EXCEL.EXE");

            return null;
        }

        public static void StartExcelWithWorkbook(string templatepath, bool OpenAsTemplate = false)
        {
            // Returning here silently without Excel means the caller gets no signal that nothing
            // was opened.
            if (ExcelExportHelper.GetExcelBinPath() == null)
            {
                return;
            }

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
            {
                FileName = ExcelExportHelper.GetExcelBinPath(),
                Arguments = string.Format("{0}\"{1}\"", OpenAsTemplate ? @"/t " : string.Empty, (templatepath ?? string.Empty).Replace("\"", string.Empty))
            });
        }

        public static string GetExcelTemplateFolder()
        {
            try
            {
                double versionNumber = ExcelExportHelper.GetExcelVersion();
                if (versionNumber < 0)
                    return null;

                // N1 with the invariant culture yields "16.0" whatever the user's decimal
                // separator.
                string regKey = string.Format(CultureInfo.InvariantCulture, @"Software\Microsoft\Office\{0:N1}\Common\General", versionNumber);
                RegistryKey cuKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(regKey);
                string templates = "Templates";
                string user_templates = null;
                if (cuKey != null)
                {
                    templates = cuKey.GetValue("Templates") != null ? cuKey.GetValue("Templates").ToString() : "Templates";
                    user_templates = cuKey.GetValue("UserTemplates") != null ? cuKey.GetValue("UserTemplates").ToString() : null;
                }

                string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); //Excel 2007 and 2010 common data folder.
                string Documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal); //Excel 2013 and 2016 common data folder.

                // The user's own template folder wins only if it still exists on disk.
                if (user_templates != null && Directory.Exists(user_templates))
                    return user_templates;
                else if (versionNumber <= 14)
                    return Path.Combine(AppData, @"Microsoft", templates);
                else
                    return Path.Combine(Documents, @"Custom Office Templates");
            }
            catch (Exception)
            {
                // Any registry or path failure gives null, the same result as when Excel is not
                // installed.
                return null;
            }
        }

        /// <summary>
        /// Check version of Excel
        /// -1 if more Excel not found.
        /// </summary>
        public static double GetExcelVersion()
        {
            // The default value has the form "Excel.Application.16". The third segment is the
            // major version.
            RegistryKey root = Registry.ClassesRoot.OpenSubKey(@"Excel.Application\CurVer");

            if (root == null)
                return -1;

            object currentVersion = root.GetValue(string.Empty);
            if (currentVersion == null)
                return -1;

            string[] versionParts = currentVersion.ToString().Split('.');
            if (versionParts.Length < 3)
                return -1;

            // A non-numeric segment throws FormatException.
            return double.Parse(versionParts[2], CultureInfo.InvariantCulture);
        }

        private static bool SheetExist(Workbook WBook, string SheetName)
        {
            foreach (var WS in WBook.Worksheets)
            {
                // Ordinal, case-sensitive comparison.
                if (string.Equals(SheetName, WS.Name) == true)
                    return true;
            }
            return false;
        }
    }
}
