/*
 * Builds a .pzfx export by copying a template file line by line into memory, splicing assay
 * content into it and writing the result to the caller's stream. Export picks one of twelve
 * templates based on whether normalization values, baseline rates and the PPR or PER rate flags
 * are present. It then counts the selected wells of each non-background group, writes a group
 * layout after the <Notes> line, replaces known constant lines and inserts data tables right after
 * the </TableSequence> line. BuildTableLines and BuildNVTableLines each return the XML lines of
 * one table. Export calls Service.ConfigureServiceForNormalizationAndBaseline before each batch of
 * normalized or baselined tables. groupsToExclude is filled by Export's counting pass and read by
 * the layout and by BuildTableLines, so that pass has to come first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Reflection;
using System.Windows.Forms;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Update;

namespace Xfe.Services.Export.Exporters
{
    /// <summary>
    /// Code to generate an exported file from XF, ready for using within 
    /// the GraphPad package.
    /// </summary>
    public class GraphPadExporter : BaseExporter
    {
        /// <summary>
        /// The twelve template names form a grid of four modes (plain, Baselined, Norm, Norm
        /// Baseline) by three variants: the base name when WehavePPRratedata is set, Per when only
        /// WehavePERratedata is set, and NoPer otherwise. Export picks exactly one and looks for it
        /// under the package's storage folder.
        /// </summary>
        private static readonly string PZFX_ASSAY_TEMPLATE_FILE = "AssayExportTemplateRedux.pzfx"; 
        /// <summary>
        /// Template to be used for the assay with PER data.
        /// </summary>
        private static readonly string PZFX_ASSAY_PER_TEMPLATE_FILE = "AssayExportPerTemplateRedux.pzfx";
        private static readonly string PZFX_ASSAY_NOPER_TEMPLATE_FILE = "AssayExportNoPerTemplateRedux.pzfx";
        private static readonly string BASELINE_PZFX_ASSAY_TEMPLATE_FILE = "Baselined AssayExportTemplateRedux.pzfx"; 
        private static readonly string BASELINE_PZFX_ASSAY_PER_TEMPLATE_FILE = "Baselined AssayExportPerTemplateRedux.pzfx";
        private static readonly string BASELINE_PZFX_ASSAY_NOPER_TEMPLATE_FILE = "Baselined AssayExportNoPerTemplateRedux.pzfx";
        private static readonly string NORM_PZFX_ASSAY_TEMPLATE_FILE = "Norm AssayExportTemplateRedux.pzfx";
        private static readonly string NORM_PZFX_ASSAY_PER_TEMPLATE_FILE = "Norm AssayExportPerTemplateRedux.pzfx";
        private static readonly string NORM_PZFX_ASSAY_NOPER_TEMPLATE_FILE = "Norm AssayExportNoPerTemplateRedux.pzfx";
        private static readonly string NORM_BASELINE_PZFX_ASSAY_TEMPLATE_FILE = "Norm Baseline AssayExportTemplateRedux.pzfx";
        private static readonly string NORM_BASELINE_PZFX_ASSAY_PER_TEMPLATE_FILE = "Norm Baseline AssayExportPerTemplateRedux.pzfx";
        private static readonly string NORM_BASELINE_PZFX_ASSAY_NOPER_TEMPLATE_FILE = "Norm Baseline AssayExportNoPerTemplateRedux.pzfx";

        /// <summary>
        /// Holds the ordinals of non-background groups that have no wells or whose wells are all in
        /// Service.WellsToExclude. Export clears and refills it on every call. The notes layout
        /// brackets these group names, and BuildTableLines leaves these groups out of every table.
        /// </summary>
        private List<int> groupsToExclude;

        /// <summary>
        /// ctor for GraphPadExporter
        /// </summary>
        /// <param name="_es">XfeExportService, for querying</param>
        public GraphPadExporter(XfeExportService.XfeExportService _es)
            : base(_es)
        {
            groupsToExclude = new List<int>();
        }

        /// <summary>
        /// This function will write exported content for the 
        /// GraphPad package.
        /// </summary>
        /// <param name="ms">MemoryStream containing exported file at conclusion.</param>
        /// <param name="pkg">ContentPackage used for exporting the assay.</param>
        public override void Export(MemoryStream ms, IPackageContent pkg)
        {
            // The file version of the running assembly is read once here and written later into
            // the "Assay exported on Version" constant line.
            string exportVersionString = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

            // we need an Report Generator package to handle the exporting of the 
            // assay run
            ReportGeneratorContentPackage drp = pkg as ReportGeneratorContentPackage;
            // Only a ReportGeneratorContentPackage is accepted, because its Id names the subfolder
            // of the content package storage location that holds the templates; any other package,
            // or null, raises ArgumentException.
            if (drp == null)
            {
                // The exception message is just "Package", and nothing has been read or written
                // yet when it is thrown.
                throw new ArgumentException("Package");
            }

            // build the path to the template file
            string sStorageLocation = ConfigurationService.Get<string>(ConfigurationSetting.ContentPackageStorageLocation);
            // Every branch of the selection below assigns a name, so the empty start value never
            // reaches Path.Combine.
            string sTemplateFileName = "";
            bool bDoNormalization = true;
            bool bDoBaseline = true;
            // Normalization starts enabled and is turned off when the service has no normalization
            // values at all.
            if (Service.NormalizationValues == null || Service.NormalizationValues.Count == 0)
                bDoNormalization = false;

            // UseNorm1sOnly stays true only when every normalization value is exactly 1.0 or 0.0,
            // and such a set is treated as no normalization; for example {1, 0, 1} disables it
            // while {1, 2.5} keeps it on.
            bool UseNorm1sOnly = true;
            // A null or empty BaselineRates turns the baseline off, which also keeps the later
            // BaselineRates[0] reads from running on an empty list.
            if (Service.BaselineRates == null || Service.BaselineRates.Count() == 0)
                bDoBaseline = false;

            // more detailed normalization check..should we bother
            if (bDoNormalization)
            {
                // The loop stops at the first value that is neither 1.0 nor 0.0, since one such
                // value is enough to keep normalization.
                for (int i  = 0; i < Service.NormalizationValues.Count; i++)
                {
                    // if there is one value that's not 1, then we need the normalization
                    if (Service.NormalizationValues[i] != 1.0 && Service.NormalizationValues[i] != 0.0)
                    {
                        UseNorm1sOnly = false;
                        break;
                    }
                }
                if (UseNorm1sOnly)
                    bDoNormalization = false;
            }

            // The two mode flags pick the template family, then WehavePPRratedata is tested before
            // WehavePERratedata, so the base variant wins when both are set; normalization on,
            // baseline off, PPR flag false and PER flag true selects "Norm
            // AssayExportPerTemplateRedux.pzfx".
            if (bDoNormalization)
            {
                if (bDoBaseline)
                {
                    if (Service.WehavePPRratedata)
                        sTemplateFileName = NORM_BASELINE_PZFX_ASSAY_TEMPLATE_FILE;
                    else if (Service.WehavePERratedata)
                        sTemplateFileName = NORM_BASELINE_PZFX_ASSAY_PER_TEMPLATE_FILE;
                    else
                        sTemplateFileName = NORM_BASELINE_PZFX_ASSAY_NOPER_TEMPLATE_FILE;
                }
                else
                {
                    if (Service.WehavePPRratedata)
                        sTemplateFileName = NORM_PZFX_ASSAY_TEMPLATE_FILE;
                    else if (Service.WehavePERratedata)
                        sTemplateFileName = NORM_PZFX_ASSAY_PER_TEMPLATE_FILE;
                    else
                        sTemplateFileName = NORM_PZFX_ASSAY_NOPER_TEMPLATE_FILE;
                }
            }
            else
            {
                if (bDoBaseline)
                {
                    if (Service.WehavePPRratedata)
                        sTemplateFileName = BASELINE_PZFX_ASSAY_TEMPLATE_FILE;
                    else if (Service.WehavePERratedata)
                        sTemplateFileName = BASELINE_PZFX_ASSAY_PER_TEMPLATE_FILE;
                    else
                        sTemplateFileName = BASELINE_PZFX_ASSAY_NOPER_TEMPLATE_FILE;
                }
                else
                {
                    if (Service.WehavePPRratedata)
                        sTemplateFileName = PZFX_ASSAY_TEMPLATE_FILE;
                    else if (Service.WehavePERratedata)
                        sTemplateFileName = PZFX_ASSAY_PER_TEMPLATE_FILE;
                    else
                        sTemplateFileName = PZFX_ASSAY_NOPER_TEMPLATE_FILE;
                }
            }

            // The full path is the storage location, then the package Id folder, then the chosen
            // template name.
            String sFullTemplateFilePathName = Path.Combine(sStorageLocation, drp.Id, sTemplateFileName);

            // if we don't have the pzfx template file being where we expect it, stop everything
            if (!System.IO.File.Exists(sFullTemplateFilePathName))
            {
                // Nothing has been written to ms when this is thrown, so a missing template leaves
                // the caller's stream untouched.
                throw new FileNotFoundException();
            }

            // read the file into a memorystream before writing a copy to the stream
            MemoryStream templMs = new MemoryStream();
            // The template is copied into memory and rewound to position 0 so the reader below
            // starts at its first line; the file handle is released before any processing starts.
            using (FileStream fs = System.IO.File.OpenRead(sFullTemplateFilePathName))
            {
                fs.CopyTo(templMs);
                templMs.Seek(0, SeekOrigin.Begin);
            }

            // we'll put each line in the final Pzfx file in a list and then write
            // it basically line by line
            List<string> pzfxLines = new List<string>();

            // first, we need to find the maximum number of wells in a well group
            int iMaxNumWellsPerGroup = 0;
            // Cleared so ordinals from an earlier Export call on this instance do not carry over
            // and hide groups of the current assay.
            groupsToExclude.Clear();
            // The same ordered list is reused for the notes layout, so the layout lists groups in
            // the same order as this count.
            List<WellGroup> orderedList = AssayHelper.OrderGroup(Service.Assay.Groups);
            foreach (WellGroup wg in orderedList)
            {
                if (wg.IsBackground == false) // background wells don't go in this export file
                {
                    // Background groups are skipped here, so they never affect the replicate count
                    // or groupsToExclude.
                    List<Well> wells = AssayHelper.GetWellsForGroup(Service.Assay, wg.Ordinal);
                    int NumWellsInGroup = wells.Count;
                    // need to figure out how many of the wells we're not excluding
                    foreach (Well well in wells)
                    {
                        // Well indexes are row-major: row times the plate's ColumnCount plus
                        // column. On a 12-column plate, row 1, column 3 gives 15. WellsToExclude
                        // is compared against indexes of this form.
                        int wellIndex = well.RowIndex * Service.Assay.Plate.ColumnCount + well.ColumnIndex;
                        if (Service.WellsToExclude != null && Service.WellsToExclude.Contains(wellIndex))
                            NumWellsInGroup--;
                    }                   
                        
                    // A group is excluded when none of its wells remain selected; a group with no
                    // wells also lands here because its count starts at zero.
                    if (NumWellsInGroup == 0)
                        groupsToExclude.Add(wg.Ordinal);

                    // The largest selected count becomes the Replicates value and the Y subcolumn
                    // count in every rate table; for groups with 4, 3 and 2 selected wells it is
                    // 4.
                    if (NumWellsInGroup > iMaxNumWellsPerGroup)
                        iMaxNumWellsPerGroup = NumWellsInGroup;
                }
            }


            // Disposing the reader also disposes templMs, so the template copy cannot be used
            // after this block.
            using (StreamReader sr = new StreamReader(templMs))
            {
                // writtenExplicitly becomes true once the tables are inserted after
                // </TableSequence> and stays true. Every template line after that is dropped until
                // the compressed-binary marker line. prior_name holds the last template line
                // handled outside the notes branch.
                bool writtenExplicitly = false;
                string line;
                string prior_name = "";
 
                // A line containing <Notes> is kept as is and followed by a Font element holding
                // the generated layout text; every other line goes through the constant
                // replacements and table insertion below.
                while ((line = sr.ReadLine()) != null)
                {
                    // write the table overview in place
                    if (line.Contains("<Notes>"))
                    {
                        string sOutputText = "";
                        // A cancelled assay gets its warning at the very top of the notes, wrapped
                        // in line breaks.
                        if (AssayHelper.IsAssayCancelled(Service.Assay))
                        {
                            sOutputText += "<BR/>";
                            sOutputText += "ASSAY WAS CANCELED. SOME COMMANDS IN THE PROTOCOL WERE NOT COMPLETED.";
                            sOutputText += "<BR/>";
                        }

                        // add the User Notes, if they exist
                        if (Service.Assay.Notes != null && Service.Assay.Notes.Length > 0)
                        {
                           
                            // The notes are assigned to a RichTextBox as RTF to get their plain
                            // text. If the assignment throws, as it can for text that is not valid
                            // RTF, the raw notes string is used instead.
                            var rtb = new RichTextBox();
                            string sUserNotes="";
                            try
                            {
                                rtb.Rtf = Service.Assay.Notes;
                                sUserNotes = rtb.Text;
                            }
                            catch
                            {
                                sUserNotes = Service.Assay.Notes;
                            }


                            // Notes whose plain text comes out empty add nothing to the output.
                            if (sUserNotes.Length > 0)
                            {
                                // Ampersands are escaped first so the ampersands introduced by
                                // &lt; and &gt; are not escaped a second time; "a<b&c" becomes
                                // "a&lt;b&amp;c".
                                sUserNotes = sUserNotes.Replace("&", "&amp;");
                                sUserNotes = sUserNotes.Replace("<", "&lt;");
                                sUserNotes = sUserNotes.Replace(">", "&gt;");

                                // Each newline becomes a <BR/> element and every other character
                                // is copied as is, so carriage returns pass through unchanged.
                                foreach (char c in sUserNotes)
                                {
                                    if (c == '\n')
                                        sOutputText += "<BR/>";
                                    else
                                        sOutputText += c;
                                }
                            }
                            
                        }

                        

                        // The legend explains the markers that the layout below puts around well
                        // IDs and group names.
                        sOutputText += "<BR/>";
                        sOutputText += "-------------------------------------------------------";
                        sOutputText += "<BR/>";
                        sOutputText += "GROUP LAYOUT";
                        sOutputText += "<BR/>";
                        sOutputText += "Wells between [ ] are unselected wells and they are not exported in the Data Tables.";
                        sOutputText += "<BR/>";
                        sOutputText += "Group Names between [ ] are unselected groups and they are not exported in the Data Tables.";
                        sOutputText += "<BR/>";
                        sOutputText += "Background wells and wells not assigned to a group are not exported in the Data Tables.";
                        sOutputText += "<BR/>";
                        sOutputText += "Background wells between ( ) failed O2 calibration and were not used for OCR calculations.";
                        sOutputText += "<BR/>";
                        sOutputText += "Background wells between { } failed pH calibration and were not used for ECAR calculations.";
                        sOutputText += "<BR/>";
                        sOutputText += "<BR/>";
                        // write group identification: name of group and its wells

                        // keep track of the well ID and background ID for unassigned wells
                        int backGroundOrgIdx = -1;
                        // backGroundOrgIdx keeps the ordinal of the last background group in the
                        // order, or -1 when that group has no wells, so its wells can be listed
                        // after every other group. assignedWellIDs collects the ID of every well
                        // listed in any group and drives the unassigned list at the end.
                        List<string> assignedWellIDs = new List<string>();

                        // Background groups still build their well string and fill assignedWellIDs
                        // in this loop, but only non-background groups are printed here.
                        foreach (WellGroup wg in orderedList)
                        {
                            if (wg.IsBackground == true)
                            {
                                backGroundOrgIdx = wg.Ordinal;
                            }

                            List<Well> wells = AssayHelper.GetWellsForGroup(Service.Assay, wg.Ordinal);
                            if (wells.Count == 0)
                            {
                                if (wg.IsBackground == true)   // ignore empty background wells...all wells will be shown at the end of the list
                                    backGroundOrgIdx = -1;
                            }
                            else
                            {
                                // get well string
                                int asciiRowBase = 65;  // A is 65
                                bool firstWell = true;
                                string wellStr = "";
                                foreach (Well well in wells)
                                {
                                    // IDs are a row letter counted from A at row index 0, followed
                                    // by a 1-based column number, so row index 2 with column index
                                    // 4 gives "C5".
                                    char rowLetter = (char)(asciiRowBase + well.RowIndex);
                                    string rowLetterStr = rowLetter.ToString();
                                    int colNumber = (well.ColumnIndex+1);
                                    string wellID = rowLetterStr + colNumber.ToString();
                                    
                                    if (firstWell == false)
                                        wellStr += ", ";
                                    int wellIndex = well.RowIndex * Service.Assay.Plate.ColumnCount + well.ColumnIndex;
                                    // Wells in WellsToExclude are shown in square brackets with no
                                    // calibration check, and they still count as assigned.
                                    if (Service.WellsToExclude != null && Service.WellsToExclude.Contains(wellIndex))
                                    {
                                        wellStr += "[";
                                        wellStr += wellID;
                                        wellStr += "]";
                                        firstWell = false;
                                        assignedWellIDs.Add(wellID);
                                    }
                                    else
                                    {
                                        // check if calibration failure
                                        bool bPassedO2Cal = true;
                                        bool bPassedPHCal = true;
                                        // A well is marked only when its calibration status is
                                        // exactly Failed, checked for O2 and separately for pH.
                                        // Both lookups index LedStatusValues by row, then column.
                                        if (Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"].LedStatusValues[well.RowIndex][well.ColumnIndex] == CalibrationQuality.Failed)
                                            bPassedO2Cal = false;
                                        if (Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"].LedStatusValues[well.RowIndex][well.ColumnIndex] == CalibrationQuality.Failed)
                                            bPassedPHCal = false;
                                        // Both calibrations failed gives "({C5})", O2 only gives
                                        // "(C5)", pH only gives "{C5}", and a passing well is
                                        // written bare, matching the legend.
                                        if (bPassedO2Cal == false && bPassedPHCal == false)
                                        {
                                            wellStr += "({";
                                            wellStr += wellID;
                                            wellStr += "})";
                                            firstWell = false;
                                            assignedWellIDs.Add(wellID);
                                        }
                                        else if (bPassedO2Cal == false)
                                        {
                                            wellStr += "(";
                                            wellStr += wellID;
                                            wellStr += ")";
                                            firstWell = false;
                                            assignedWellIDs.Add(wellID);
                                        }
                                        else if (bPassedPHCal == false)
                                        {
                                            wellStr += "{";
                                            wellStr += wellID;
                                            wellStr += "}";
                                            firstWell = false;
                                            assignedWellIDs.Add(wellID);
                                        }
                                        else 
                                        {
                                            wellStr += wellID;                            
                                            firstWell = false;
                                            assignedWellIDs.Add(wellID);
                                        }
                                    }
                                }

                                if (!wg.IsBackground)
                                {
                                    // An excluded group's name is wrapped in square brackets, as
                                    // the legend describes; every group name is XML-escaped with
                                    // SecurityElement.Escape.
                                    if (groupsToExclude.Contains(wg.Ordinal))
                                    {
                                        sOutputText += "Group Name: [" + SecurityElement.Escape(wg.GroupName) + "]";                                        
                                    }
                                    else
                                    {
                                        sOutputText += "Group Name: " + SecurityElement.Escape(wg.GroupName);
                                    }
                                    sOutputText += "<BR/>";
                                    sOutputText += "Group Wells: " + wellStr;
                                    sOutputText += "<BR/>";
                                    sOutputText += "<BR/>";
                                }
                            }
                        }

                        // The background group is printed once, after all other groups, under the
                        // fixed name "Background" instead of its own group name.
                        if (backGroundOrgIdx >= 0) // print out the backgrounds
                        {
                            List<Well> wells = AssayHelper.GetWellsForGroup(Service.Assay, backGroundOrgIdx);
                            if (wells.Count == 0) // shouldn't happen
                                continue;
                            else
                            {
                                // get well string
                                int asciiRowBase = 65;  // A is 65
                                bool firstWell = true;
                                string wellStr = "";
                                foreach (Well well in wells)
                                {
                                    char rowLetter = (char)(asciiRowBase + well.RowIndex);
                                    string rowLetterStr = rowLetter.ToString();
                                    int colNumber = (well.ColumnIndex+1);
                                    string wellID = rowLetterStr + colNumber.ToString();
                                    
                                    if (firstWell == false)
                                        wellStr += ", ";
                                    // Background wells get the same calibration markers but are
                                    // not tested against WellsToExclude, so they never appear in
                                    // square brackets.
                                    bool bPassedO2Cal = true;
                                    bool bPassedPHCal = true;
                                    if (Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"].LedStatusValues[well.RowIndex][well.ColumnIndex] == CalibrationQuality.Failed)
                                        bPassedO2Cal = false;
                                    if (Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"].LedStatusValues[well.RowIndex][well.ColumnIndex] == CalibrationQuality.Failed)
                                        bPassedPHCal = false;
                                    if (bPassedO2Cal == false && bPassedPHCal == false)
                                    {
                                        wellStr += "({";
                                        wellStr += wellID;
                                        wellStr += "})";
                                        firstWell = false;
                                        assignedWellIDs.Add(wellID);
                                    }
                                    else if (bPassedO2Cal == false)
                                    {
                                        wellStr += "(";
                                        wellStr += wellID;
                                        wellStr += ")";
                                        firstWell = false;
                                        assignedWellIDs.Add(wellID);
                                    }
                                    else if (bPassedPHCal == false)
                                    {
                                        wellStr += "{";
                                        wellStr += wellID;
                                        wellStr += "}";
                                        firstWell = false;
                                        assignedWellIDs.Add(wellID);
                                    }
                                    else
                                    {
                                        wellStr += wellID;
                                        firstWell = false;
                                        assignedWellIDs.Add(wellID);
                                    }
                                }

                                sOutputText += "Group Name: " + "Background";
                                sOutputText += "<BR/>";
                                sOutputText += "Group Wells: " + wellStr;
                                sOutputText += "<BR/>";
                                sOutputText += "<BR/>";
                            }
                        }

                        // handle unassigned wells
                        int asciiRowBase2 = 65;  // A is 65
                        // Every plate well whose ID was not added to assignedWellIDs goes into the
                        // unassigned list; on a plate with wells A1 to A3 where only A1 and A2
                        // were listed, the result is "A3".
                        bool firstWell2 = true;
                        string wellStr2 = "";

                        foreach (Well well in Service.Assay.Plate.Wells)
                        {
                            // The IDs are built the same way as in the group lists, so string
                            // comparison against assignedWellIDs matches the same well.
                            char rowLetter = (char)(asciiRowBase2 + well.RowIndex);
                            string rowLetterStr = rowLetter.ToString();
                            int colNumber = (well.ColumnIndex+1);
                            string wellID = rowLetterStr + colNumber.ToString();
                            if (assignedWellIDs.Contains(wellID) == false)
                            {
                                if (firstWell2 == false)
                                    wellStr2 += ", ";
                                wellStr2 += wellID;
                                firstWell2 = false;
                            }
                        }

                        // The unassigned entry is left out when every plate well appeared in some
                        // group.
                        if (wellStr2.Length > 0)
                        {
                            sOutputText += "Group Name: " + "Unassigned wells";
                            sOutputText += "<BR/>";
                            sOutputText += "Group Wells: " + wellStr2;
                            sOutputText += "<BR/>";
                            sOutputText += "<BR/>";
                        }

                        // The original <Notes> line comes first, then the Font element wraps the
                        // whole generated text, which is added as one string with <BR/> elements
                        // as its only breaks.
                        pzfxLines.Add(line);
                        pzfxLines.Add("<Font Face=\"Arial\">");

                        pzfxLines.Add(sOutputText);
                        pzfxLines.Add("</Font>");

                    }
                    else
                    {
                        

                        // write experimental properties
                        if (line.Contains("<Constant><Name>Experiment Date"))
                        {
                            // The date is written as year, month and day joined by hyphens without
                            // zero padding, so single-digit months and days appear as one digit;
                            // when LastRunOn is null the template line is left unchanged.
                            if (Service.Assay.LastRunOn != null)
                                line = "<Constant><Name>Experiment Date</Name><Value>" + Service.Assay.LastRunOn.Value.Year + "-" + Service.Assay.LastRunOn.Value.Month + "-" + Service.Assay.LastRunOn.Value.Day + "</Value></Constant>";
                        }
                        // The Experiment ID, Project and Experimenter lines are always rewritten,
                        // with an empty value when the assay field is null, and each value is
                        // escaped ampersand-first like the notes.
                        if (line.Contains("<Constant><Name>Experiment ID"))
                        {
                            string sAssayName = "";
                            if (Service.Assay.Name != null)
                                sAssayName = Service.Assay.Name;
                            sAssayName = sAssayName.Replace("&", "&amp;");
                            sAssayName = sAssayName.Replace("<", "&lt;");
                            sAssayName = sAssayName.Replace(">", "&gt;");
                            line = "<Constant><Name>Experiment ID</Name><Value>" + sAssayName + "</Value></Constant>";
                        }
                        if (line.Contains("<Constant><Name>Project"))
                        {
                            string sProjName = "";
                            if (Service.Assay.ProjectName != null)
                                sProjName = Service.Assay.ProjectName;
                            sProjName = sProjName.Replace("&", "&amp;");
                            sProjName = sProjName.Replace("<", "&lt;");
                            sProjName = sProjName.Replace(">", "&gt;");
                            line = "<Constant><Name>Project</Name><Value>" + sProjName + "</Value></Constant>";
                        }
                        if (line.Contains("<Constant><Name>Experimenter"))
                        {
                            string sExperimenter = "";
                            if (Service.Assay.PrincipalInvestigator != null)
                                sExperimenter = Service.Assay.PrincipalInvestigator;
                            sExperimenter = sExperimenter.Replace("&", "&amp;");
                            sExperimenter = sExperimenter.Replace("<", "&lt;");
                            sExperimenter = sExperimenter.Replace(">", "&gt;");
                            line = "<Constant><Name>Experimenter</Name><Value>" + sExperimenter + "</Value></Constant>";
                        }
                        // Any constant whose name starts with "Background" is replaced by the
                        // Background Correction line holding Service.DoBackgroundCorrection.
                        if (line.Contains("<Constant><Name>Background"))
                        {
                            line = "<Constant><Name>Background Correction</Name><Value>" + Service.DoBackgroundCorrection + "</Value></Constant>";
                        }
                        // The normalization scale and unit lines are rewritten whether or not
                        // normalization is in use.
                        if (line.Contains("<Constant><Name>Normalization Scale"))
                        {
                            line = "<Constant><Name>Normalization Scale Factor</Name><Value>" + Service.NormalizationFactor + "</Value></Constant>";
                        }
                        if (line.Contains("<Constant><Name>Normalization Unit"))
                        {
                            line = "<Constant><Name>Normalization Unit</Name><Value>" + Service.NormalizationUnit + "</Value></Constant>";
                        }
                        // Baseline lines are rewritten only while a baseline is in use; otherwise
                        // the template's own text for them stays.
                        if (bDoBaseline)
                        {
                            if (line.Contains("<Constant><Name>Baseline Mode"))
                            {
                                line = "<Constant><Name>Baseline Mode</Name><Value>" + Service.BaselineMode + "</Value></Constant>";
                            }
                            // The baseline label is recomputed for every template line while the
                            // baseline is on. In Group mode the first BaselineRates entry is
                            // passed to AssayHelper.GetGroupForWell, and that group's escaped name
                            // is used, or an empty string when no group is found. In other modes
                            // the entry's own text is used.
                            string sBaselineGroupName = "";
                            if (Service.BaselineMode == BaselineMode.Group)
                            {
                                WellGroup wellGroup = AssayHelper.GetGroupForWell(Service.Assay, Service.BaselineRates[0]);
                                if (wellGroup != null)
                                    sBaselineGroupName = SecurityElement.Escape(wellGroup.GroupName);
                            }
                            else
                                sBaselineGroupName = Service.BaselineRates[0].ToString();
                            if (line.Contains("<Constant><Name>Baseline Rate"))
                            {
                                line = "<Constant><Name>Baseline Rate or Group Name</Name><Value>" + sBaselineGroupName + "</Value></Constant>";
                            }
                        }

                        // The run version comes from the assay, while the export version is the
                        // assembly version read at the start of Export.
                        if (line.Contains("<Constant><Name>Assay run on Version"))
                        {
                            line = "<Constant><Name>Assay run on Version</Name><Value>" + Service.Assay.SWVersion.ToString() + "</Value></Constant>";
                        }
                        if (line.Contains("<Constant><Name>Assay exported on Version"))
                        {
                            line = "<Constant><Name>Assay exported on Version</Name><Value>" + exportVersionString + "</Value></Constant>";
                        }
                        
                        // After the </TableSequence> line, OCR and ECAR tables are always
                        // requested as Table0 and Table1, and PER as Table2 only when PER data
                        // exists. Normalization adds Table8, Table5, Table7 and the Table9
                        // normalization values, plus Table10 to Table15 when a baseline is also
                        // on. A baseline alone adds Table4 to Table6. Table5 is used by two
                        // branches that never run in the same export.
                        if (line.Contains("</TableSequence>"))
                        {
                            // The </TableSequence> line itself is kept, so the inserted tables
                            // follow it directly.
                            pzfxLines.Add(line);

                            
                            // build the OCR
                            foreach (string str in BuildTableLines("OCR", iMaxNumWellsPerGroup, 0, "OCR"))
                            {
                                pzfxLines.Add(str);
                            }

                            // build the ECAR
                            foreach (string str in BuildTableLines("ECAR", iMaxNumWellsPerGroup,  1, "ECAR"))
                            {
                                pzfxLines.Add(str);
                            }


                            // build the PER
                            if (Service.WehavePERratedata)
                            {
                                foreach (string str in BuildTableLines("PER", iMaxNumWellsPerGroup,  2, "PER"))
                                {
                                    pzfxLines.Add(str);
                                }
                            }

                            // build the Values tables

                            if (bDoNormalization)
                            {
                                // Normalization-only is configured before the Normalized tables,
                                // baseline-only before the Baselined ones, and both before the
                                // Norm - Baselined ones; the service stays in the last
                                // configuration set when Export returns.
                                Service.ConfigureServiceForNormalizationAndBaseline(true, false);

                                // build the OCR
                                foreach (string str in BuildTableLines("OCR", iMaxNumWellsPerGroup, 8, "Normalized OCR"))
                                {
                                    pzfxLines.Add(str);
                                }

                                // build the ECAR
                                foreach (string str in BuildTableLines("ECAR", iMaxNumWellsPerGroup, 5, "Normalized ECAR"))
                                {
                                    pzfxLines.Add(str);
                                }


                                // build the PER
                                if (Service.WehavePERratedata)
                                {
                                    foreach (string str in BuildTableLines("PER", iMaxNumWellsPerGroup, 7, "Normalized PER"))
                                    {
                                        pzfxLines.Add(str);
                                    }
                                }

                                // build the Norm values

                                foreach (string str in BuildNVTableLines(9, "Normalization Values"))
                                {
                                    // The normalization values table is built only when
                                    // normalization is on, right after the normalized rate tables.
                                    pzfxLines.Add(str);
                                }

                                if (bDoBaseline)
                                {
                                    Service.ConfigureServiceForNormalizationAndBaseline(false, true);

                                    // build the OCR
                                    foreach (string str in BuildTableLines("OCR", iMaxNumWellsPerGroup, 10, "Baselined OCR"))
                                    {
                                        pzfxLines.Add(str);
                                    }

                                    // build the ECAR
                                    foreach (string str in BuildTableLines("ECAR", iMaxNumWellsPerGroup, 11, "Baselined ECAR"))
                                    {
                                        pzfxLines.Add(str);
                                    }


                                    // build the PER
                                    if (Service.WehavePERratedata)
                                    {
                                        foreach (string str in BuildTableLines("PER", iMaxNumWellsPerGroup, 12, "Baselined PER"))
                                        {
                                            pzfxLines.Add(str);
                                        }
                                    }


                                    Service.ConfigureServiceForNormalizationAndBaseline(true, true);
                                    // build the norm and baselined OCR
                                    foreach (string str in BuildTableLines("OCR", iMaxNumWellsPerGroup, 13, "Norm - Baselined OCR"))
                                    {
                                        pzfxLines.Add(str);
                                    }

                                    // build the norm and baselined ECAR
                                    foreach (string str in BuildTableLines("ECAR", iMaxNumWellsPerGroup, 14, "Norm - Baselined ECAR"))
                                    {
                                        pzfxLines.Add(str);
                                    }


                                    // build the norm and baselined PER
                                    if (Service.WehavePERratedata)
                                    {
                                        foreach (string str in BuildTableLines("PER", iMaxNumWellsPerGroup, 15, "Norm - Baselined PER"))
                                        {
                                            pzfxLines.Add(str);
                                        }
                                    }

                                }

                            }
                            else if (bDoBaseline)
                            {
                                // With a baseline but no normalization the service is set to
                                // baseline-only, and the Baselined tables take IDs 4 to 6.
                                Service.ConfigureServiceForNormalizationAndBaseline(false, true);

                                // build the OCR
                                foreach (string str in BuildTableLines("OCR", iMaxNumWellsPerGroup, 4, "Baselined OCR"))
                                {
                                    pzfxLines.Add(str);
                                }

                                // build the ECAR
                                foreach (string str in BuildTableLines("ECAR", iMaxNumWellsPerGroup, 5, "Baselined ECAR"))
                                {
                                    pzfxLines.Add(str);
                                }


                                // build the PER
                                if (Service.WehavePERratedata)
                                {
                                    foreach (string str in BuildTableLines("PER", iMaxNumWellsPerGroup, 6, "Baselined PER"))
                                    {
                                        pzfxLines.Add(str);
                                    }
                                }
                            }

                            // Setting the flag stops the </TableSequence> line, already added
                            // above, from being added again at the end of this iteration, and
                            // drops the template's own content up to the marker.
                            writtenExplicitly = true;

                        }

                        // When the marker follows the inserted tables, the line just before it was
                        // dropped, so prior_name is added back ahead of the marker and copying of
                        // template lines resumes.
                        if (line.Contains("<!--Analyses, graphs and layouts as compressed binary. Don't edit this part of the file.-->"))
                        {
                            pzfxLines.Add(prior_name); // we want to add a blank line here
                            writtenExplicitly = false;
                        }

                        // if we did not write the line explicitly then write it out formally
                        if (writtenExplicitly == false)
                        {
                            pzfxLines.Add(line);
                        }

                        // prior_name is updated only outside the notes branch, and it holds the
                        // line after the constant replacements.
                        prior_name = line;
                    }
                }

            }

            // now write that back to a regular PZFX
            StreamWriter pzfxOut = new StreamWriter(ms);
            // The lines go to ms through a StreamWriter with its default UTF-8 encoding and
            // newline. Flush is used instead of Dispose so ms stays open for the caller, with its
            // position left after the written data.
            foreach (string value in pzfxLines)
            {
                pzfxOut.WriteLine(value);
            }

            pzfxOut.Flush();
        }

        // maxNumWellsPerGroup is the largest number of wells for a Group -- to minimize the amount of info we're writing out
        private List<string> BuildTableLines(String AnalyteName, int maxNumWellsPerGroup, int tableID, string TableName)
        {
            // Builds the XML lines of one XY table for the named rate, or returns an empty list
            // when the service has no data for that rate or the name is not OCR, ECAR or PER. Each
            // non-background, non-excluded group with wells becomes a Y column titled with its
            // escaped name, holding one subcolumn per selected, calibrated well. The shared X
            // column of time values comes from the first group written. Values are read from
            // Service.WellData in its own order and dealt to the group's subcolumns in turn.
            String tempStr = "";
            List<string> returnStrings = new List<string>();

            Boolean wehaveratedata = false;
            CalculationType calcType = default(CalculationType);
            MIRONO.Client.Domain.ErrorType error_type = MIRONO.Client.Domain.ErrorType.None;
            CalculationType wellgroup_calcType = CalculationType.Ocr;


            // The switch sets the data flag, calculation type and error type from the matching
            // calculation service; for PER the error type stays None when Service.Percalcservice
            // is null.
            switch (AnalyteName)
            {
                case "OCR":
                    wehaveratedata = Service.WehaveOCRratedata;
                    calcType = CalculationType.Ocr;
                    error_type = Service.Ocrcalcservice.ErrorType;
                    wellgroup_calcType = CalculationType.Ocr;
                    break;
                case "ECAR":
                    wehaveratedata = Service.WehaveECARratedata;
                    calcType = CalculationType.Ecar;
                    error_type = Service.Ecarcalcservice.ErrorType;
                    wellgroup_calcType = CalculationType.Ecar;
                    break;
                case "PER":
                    wehaveratedata = Service.WehavePERratedata;
                    calcType = CalculationType.Per;
                    if (Service.Percalcservice != null)
                        error_type = Service.Percalcservice.ErrorType;
                    wellgroup_calcType = CalculationType.Per;
                    break;
            }



            if (wehaveratedata)
            {
                // write XY table with replicates and asterisks after numbers

                tempStr = "<Table ID=\"Table" + tableID.ToString() + "\" XFormat=\"numbers\" YFormat=\"replicates\" Replicates=\"" + maxNumWellsPerGroup.ToString() + "\" TableType=\"XY\" EVFormat=\"AsteriskAfterNumber\">";
                // Replicates is set to the largest selected group size passed in, and the title is
                // TableName followed by " Data"; TableName is written without escaping.
                returnStrings.Add(tempStr);
                tempStr = "<Title>" + TableName + " Data</Title>";
                returnStrings.Add(tempStr);
                tempStr = "<XColumn Width=\"88\" Decimals=\"6\" Subcolumns=\"1\">";
                returnStrings.Add(tempStr);
                tempStr = "<Title>Time (minutes)</Title>";
                returnStrings.Add(tempStr);

                bool bNeedX = true;
                // With error type None each Y column gets 88 width units and one subcolumn per
                // replicate, so 4 replicates give width 352 and 4 subcolumns; any other error type
                // gives width 176 with 2 subcolumns.
                int YColumnWidth = 176;
                int YColumnSubColumns = 2;
                if (error_type == MIRONO.Client.Domain.ErrorType.None)
                {
                    YColumnWidth = 88 * maxNumWellsPerGroup;
                    YColumnSubColumns = maxNumWellsPerGroup;
                }

                // find the rate data for each well / group
                foreach (WellGroup wg in AssayHelper.OrderGroup(Service.Assay.Groups))
                {
                    // Background groups and groups in groupsToExclude get no Y column at all.
                    if (!wg.IsBackground && !groupsToExclude.Contains(wg.Ordinal))
                    {
                        // Only groups that return wells for this calculation type produce a
                        // column, and the first of them also writes the X column.
                        List<Well> wells = AssayHelper.GetWellsForGroupCalculation(Service.Assay, wellgroup_calcType, wg.Ordinal, null);

                        if (wells.Count != 0)
                        {
                            // xVals and rateVals are rebuilt for every group, so no values carry
                            // over from one group's column to the next.
                            List<double> xVals = new List<double>();
                            List<List<double>> rateVals = new List<List<double>>();
                            // The group name is matched against each WellData row's GroupName to
                            // pick the rows that belong to this group.
                            string wgName = wg.GroupName;
                            // make the columns
                            for (int i = 0; i < wells.Count; i++)
                            {
                                // One list is made per selected well; wells whose calibration
                                // for this rate is not Good are not in the list of wells, and
                                // their rows below are skipped too.
                                int wellIndex = wells[i].RowIndex * Service.Assay.Plate.ColumnCount + wells[i].ColumnIndex;
                                // One value list is made per returned well that is not in
                                // WellsToExclude, so rateVals.Count is the number of selected
                                // wells for this calculation.
                                if (Service.WellsToExclude == null || Service.WellsToExclude.Contains(wellIndex) == false)
                                {
                                    List<double> newCol = new List<double>();
                                    rateVals.Add(newCol);
                                }
                            }

                            // colIndex deals the matching WellData rows to the group's lists in
                            // turn and goes back to 0 after the last list.
                            int colIndex = 0;
                            foreach (XfeExportService.WellData wd in Service.WellData)
                            {
                                // if it's a failed calibration, it's not an error, it's not part of this...don't add it.  We also don't allow bad wells.
                                bool bPassedO2Cal = true;
                                bool bPassedPHCal = true;
                                bool bInvalid = false;
                                // In this pass any calibration status other than Good counts as
                                // not passed; the row and column come from wd.WellIndex through
                                // AssayHelper.
                                if (Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"].LedStatusValues[AssayHelper.RowIndexFromWellIndex(Service.Assay, wd.WellIndex)][AssayHelper.ColumnIndexFromWellIndex(Service.Assay, wd.WellIndex)] != CalibrationQuality.Good)
                                {
                                    bPassedO2Cal = false;
                                }
                                if (Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"].LedStatusValues[AssayHelper.RowIndexFromWellIndex(Service.Assay, wd.WellIndex)][AssayHelper.ColumnIndexFromWellIndex(Service.Assay, wd.WellIndex)] != CalibrationQuality.Good)
                                {
                                    bPassedPHCal = false;
                                }
         


                                // OCR rows need O2 calibration, while ECAR, A_B_C and PER rows
                                // need pH calibration; other types are never marked invalid.
                                switch (calcType)
                                {
                                    // OCR NEEDS CALIBRATED O2, (H+)
                                    case CalculationType.Ocr:
                                        bInvalid = !bPassedO2Cal;
                                        break;
                                    case CalculationType.Ecar:
                                        bInvalid = !bPassedPHCal;
                                        break;
                                    case CalculationType.A_B_C:
                                        bInvalid = !bPassedPHCal;
                                        break;
                                    case CalculationType.Per:
                                        bInvalid = !bPassedPHCal;
                                        break;
                                    default:
                                    break;
                                }

                                // A row is kept only when its well is selected, its needed
                                // calibration passed and its group name equals this group's name
                                // exactly.
                                if (Service.WellsToExclude != null && Service.WellsToExclude.Contains(wd.WellIndex))
                                {
                                    // this well is marked "NOT SELECTED", don't include it
                                }
                                else if (bInvalid)
                                { }
                                else if (string.Equals(wgName, wd.GroupName))
                                {
                                    // first pass will write the xVals, too
                                    if (colIndex == 0)
                                    {
                                        // Only rows dealt to list 0 add an X value, so X gets one
                                        // entry per round of dealing. With three lists and
                                        // matching rows r1 to r6, r1 and r4 go to list 0 and give
                                        // the X values, r2 and r5 go to list 1, and r3 and r6 go
                                        // to list 2.
                                        xVals.Add(wd.X);
                                    }

                                    switch (calcType)
                                    {
                                        case CalculationType.Ocr:
                                            rateVals[colIndex].Add(wd.OCR);
                                            break;
                                        case CalculationType.Ecar:
                                            rateVals[colIndex].Add(wd.ECAR);
                                            break;
                                        case CalculationType.Per:
                                            rateVals[colIndex].Add(wd.Per);
                                            break;
                                        default:
                                            break;
                                    }

                                    // Dealing runs across the whole WellData sequence, so with n
                                    // lists, list k receives the group's matching rows k, k+n,
                                    // k+2n and so on.
                                    colIndex++;
                                    if (colIndex >= rateVals.Count)
                                        colIndex = 0;
                                }
                            }

                                    // write the real column data, first XColumn if we haven't already
                                    if (bNeedX == true)
                                    {
                                        // bNeedX is local to this call, so the X subcolumn is
                                        // written once per table, from the first written group's X
                                        // values at six decimals, and later groups share it.
                                        returnStrings.Add("<Subcolumn>");
                                        foreach (double x in xVals)
                                        {
                                            returnStrings.Add(String.Format("<d>{0:F6}</d>", x));
                                        }
                                        returnStrings.Add("</Subcolumn>");
                                        returnStrings.Add("</XColumn>");
                                        bNeedX = false;
                                    }

                                    // need to SecurityElement.Escape any naughty characters, like > or < or &
                                    tempStr = "<YColumn Width=\"" + YColumnWidth + "\" Decimals=\"6\" Subcolumns=\"" + YColumnSubColumns + "\">";
                                    // Each group's Y column takes the width and subcolumn count
                                    // worked out before the group loop, and its title is escaped
                                    // through SecurityElement.Escape.
                                    returnStrings.Add(tempStr);
                                    tempStr = "<Title>" + SecurityElement.Escape(wg.GroupName) + "</Title>";
                                    returnStrings.Add(tempStr);

                                    // colIndex2 moves to the next value list only when a subcolumn
                                    // is written, so written subcolumns take the lists in order.
                                    int colIndex2 = 0;
                                    for (int i = 0; i < wells.Count; i++)
                                    {
                                        int wellIndex = wells[i].RowIndex * Service.Assay.Plate.ColumnCount + wells[i].ColumnIndex;
                                        // if it's a failed calibration, it's not an error, it's not part of this...don't add it.  We also don't allow bad wells.
                                        bool bPassedO2Cal = true;
                                        bool bPassedPHCal = true;
                                        bool bInvalid = false;
                                        // In this pass a well is left out only when its
                                        // calibration status is exactly Failed.
                                        if (Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"].LedStatusValues[AssayHelper.RowIndexFromWellIndex(Service.Assay, wellIndex)][AssayHelper.ColumnIndexFromWellIndex(Service.Assay, wellIndex)] == CalibrationQuality.Failed)
                                        {
                                            bPassedO2Cal = false;
                                        }
                                        if (Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"].LedStatusValues[AssayHelper.RowIndexFromWellIndex(Service.Assay, wellIndex)][AssayHelper.ColumnIndexFromWellIndex(Service.Assay, wellIndex)] == CalibrationQuality.Failed)
                                        {
                                            bPassedPHCal = false;
                                        }

                                        switch (calcType)
                                        {
                                            // OCR NEEDS CALIBRATED O2, PH
                                            case CalculationType.Ocr:
                                                bInvalid = !bPassedO2Cal;
                                                break;

                                            case CalculationType.Ecar:
                                                bInvalid = !bPassedPHCal;
                                                break;

                                            case CalculationType.A_B_C:
                                                bInvalid = !bPassedPHCal;
                                                break;

                                            case CalculationType.Per:
                                                bInvalid = !bPassedPHCal;
                                                break;

                                            default:
                                                break;
                                        }

                                        if (Service.WellsToExclude != null && Service.WellsToExclude.Contains(wellIndex))
                                        {
                                            // this well is marked "NOT SELECTED", don't include it
                                        }
                                        else if (bInvalid)
                                        {
                                        }
                                        else
                                        {
                                            // Each written well gets one subcolumn holding the
                                            // values dealt to its list.
                                            tempStr = "<Subcolumn>";
                                            returnStrings.Add(tempStr);
                                            // these should all be the same size
                                            foreach (double d in rateVals[colIndex2])
                                            {
                                                // Every value is written with six decimals through
                                                // String.Format's {0:F6}.
                                                returnStrings.Add(String.Format("<d>{0:F6}</d>", d));
                                            }
                                            tempStr = "</Subcolumn>";
                                            returnStrings.Add(tempStr);

                                            colIndex2++;
                                        }
                                    }


                                    // The group's Y column is closed after its last subcolumn, and
                                    // the table is closed after the last group.
                                    returnStrings.Add("</YColumn>");
                                }
                            }
                    }
                

                tempStr = "</Table>";
                returnStrings.Add(tempStr);
            }

            return returnStrings;
        }



        /// <summary>
        /// Builds one XY table of the normalization values laid out like the plate. X holds the row
        /// numbers 1 to RowCount, and a single Y column titled with the normalization unit holds
        /// one subcolumn per plate column. Values are read from Service.NormalizationValues in
        /// row-major order, so on a 12-column plate the value at index 13 (1 × 12 + 1) lands in row
        /// 2, column 2. Replicates equals the plate's ColumnCount.
        /// </summary>
        private List<string> BuildNVTableLines(int tableID, string TableName)
        {
            String tempStr = "";
            List<string> returnStrings = new List<string>();

            Boolean wehaveratedata = true;
            MIRONO.Client.Domain.ErrorType error_type = MIRONO.Client.Domain.ErrorType.None;

            // The plate dimensions set both the table shape and how the flat value list is split
            // into rows and columns.
            int numRows = Service.Assay.Plate.RowCount;
            int numCols = Service.Assay.Plate.ColumnCount;
            // write XY table with replicates and asterisks after numbers

            tempStr = "<Table ID=\"Table" + tableID.ToString() + "\" XFormat=\"numbers\" YFormat=\"replicates\" Replicates=\"" + numCols.ToString() + "\" TableType=\"XY\" EVFormat=\"AsteriskAfterNumber\">";
            returnStrings.Add(tempStr);
            tempStr = "<Title>" + TableName + " Data</Title>";
            returnStrings.Add(tempStr);
            tempStr = "<XColumn Width=\"88\" Decimals=\"0\" Subcolumns=\"1\">";
            returnStrings.Add(tempStr);
            tempStr = "<Title>Row</Title>";
            returnStrings.Add(tempStr);

            if (wehaveratedata)
            {

                bool bNeedX = true;
                int YColumnWidth = 176;
                int YColumnSubColumns = 2;
                // With error_type None the Y column is 88 wide per plate column and has one
                // subcolumn per column, so 12 columns give width 1056 and 12 subcolumns.
                if (error_type == MIRONO.Client.Domain.ErrorType.None)
                {
                    YColumnWidth = 88 * numCols;
                    YColumnSubColumns = numCols;
                }

                // xVals holds the X row numbers and rateVals one list per plate column; the Y
                // column title wgName is escaped when it is written.
                List<double> xVals = new List<double>();
                List<List<double>> rateVals = new List<List<double>>();

                // prep data structures
                string wgName = "Norm. Values Unit: " + Service.NormalizationUnit;


                // make the columns
                for (int i = 0; i < numCols; i++)
                {
                    List<double> newCol = new List<double>();
                    rateVals.Add(newCol);
                }

                // Row numbers 1 to numRows are filled before the value loop, so the X column
                // written during that loop's first pass is already complete.
                for (int i = 0; i < numRows; i++)
                {
                    xVals.Add((double)(i + 1));
                }

                // normValuesCol counts cells across the whole plate; when the list has fewer
                // entries than RowCount × ColumnCount, later cells get no value and some
                // subcolumns end up shorter than others.
                int normValuesCol = 0;


                for (int i = 0; i < numRows; i++)
                {
                    for (int j = 0; j < numCols; j++)
                    {
                        // The count check keeps a short value list from being indexed past its
                        // end.
                        if (Service.NormalizationValues.Count > normValuesCol)
                            rateVals[j].Add(Service.NormalizationValues[normValuesCol]);

                        normValuesCol++;
                    }

                    // write the real column data, first XColumn if we haven't already
                    if (bNeedX == true)
                    {
                        // The X column is written during the first row's pass, because bNeedX is
                        // cleared right after it.
                        returnStrings.Add("<Subcolumn>");
                        foreach (double x in xVals)
                        {
                            returnStrings.Add(String.Format("<d>{0:F6}</d>", x));
                        }
                        returnStrings.Add("</Subcolumn>");
                        returnStrings.Add("</XColumn>");
                        bNeedX = false;
                    }
                }

                // need to SecurityElement.Escape any naughty characters, like > or < or &
                tempStr = "<YColumn Width=\"" + YColumnWidth + "\" Decimals=\"6\" Subcolumns=\"" + YColumnSubColumns + "\">";
                returnStrings.Add(tempStr);
                
                tempStr = "<Title>" + SecurityElement.Escape(wgName) + "</Title>";
                returnStrings.Add(tempStr);


                // Each subcolumn holds one plate column's values from the top row to the bottom,
                // at six decimals.
                for (int i = 0; i < numCols; i++)
                {
                    tempStr = "<Subcolumn>";
                    returnStrings.Add(tempStr);
                    // these should all be the same size
                    foreach (double d in rateVals[i])
                    {
                        returnStrings.Add(String.Format("<d>{0:F6}</d>", d));
                    }
                    tempStr = "</Subcolumn>";
                    returnStrings.Add(tempStr);
                }
                returnStrings.Add("</YColumn>");

            }
            else
            {
                tempStr = "<Subcolumn/>";
                returnStrings.Add(tempStr);
                tempStr = "</XColumn>";
                returnStrings.Add(tempStr);
            }

            tempStr = "</Table>";
            returnStrings.Add(tempStr);

            return returnStrings;
        }
    }
}
