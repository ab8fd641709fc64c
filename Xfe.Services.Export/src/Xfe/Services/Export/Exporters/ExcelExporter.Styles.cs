/*
 * Fills StyleMap with a style reference for each export style name, looked up with GetStyleRef in
 * the template that Xlsxwrapper already has open. The template is checked first by reading cell E1
 * of its "styles" sheet, and only then are the names resolved one at a time. Any name the template
 * lacks gets the reference for NORMAL_STYLE, so later lookups by any listed name still find an
 * entry.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Update;
using XfeExportService;

namespace Xfe.Services.Export.Exporters
{
    /// <summary>
    /// Base class for all excel exporters
    /// </summary>
    public partial class ExcelExporter
        : BaseExporter
    {
        /// <summary>
        /// Load the styles defined in the "styles" sheet of the export template
        /// </summary>
        protected bool LoadStyles()
        {
            // A new map replaces the one from any earlier call, so each load starts empty and a
            // repeated call cannot hit duplicate keys in Add.
            StyleMap = new Dictionary<string, UInt32Value>();
            // Each name here becomes one key of StyleMap.
            string[] exportStyles =
                {
                    "BOLD_STYLE",
                    "ITALIC_STYLE",
                    "UNDERLINE_STYLE",
                    "GRID_STYLE",
                    "GAGNAM_STYLE",
                    "GRID_TITLE_STYLE",
                    "ERROR_STYLE",
                    "LOW_KEY_ERROR_STYLE",
                    "GRID_ERROR_STYLE",
                    "GRID_GOOD_STYLE",
                    "BLUE_FILL_STYLE2",
                    "RED_FILL_STYLE",
                    "GREEN_FILL_STYLE",
                    "ORANGE_FILL_STYLE2",
                    "TAN_FILL_STYLE2",
                    "BLUE_FILL_GRID_STYLE",
                    "RED_FILL_GRID_STYLE",
                    "GREEN_FILL_GRID_STYLE",
                    "ORANGE_FILL_GRID_STYLE",
                    "TAN_FILL_GRID_STYLE",
                    "NORMAL_STYLE",
                    "RIGHT_JUSTIFY_STYLE",
                    "CENTER_STYLE",
                    "RIGHT_JUSTIFY_BOLD_STYLE",
                    "CENTER_BOLD_STYLE",
                    "RIGHT_JUSTIFY_GRID_STYLE",
                    "CENTER_GRID_STYLE",
                    "NUMBER_STYLE",
                    "NERD_STYLE",
                    "DOUBLE_FORMAT",                    
                    "NERD_STYLE_GRID",
                    "UNSELECTED_WELL",
                    "UNASSIGNED_WELL",
                    "UNSELECTED_WELL_DATA",
                    "UNASSIGNED_WELL_DATA",
                    "GRID_DOUBLE_FORMAT",
                    "MEGA_DOUBLE",
                    "BASELINE_STYLE",
                    "BOLD_NERD_STYLE",
                    "THICK_BORDER_GRID_TITLE",
                    "THICK_BORDER_GRID_TITLE2",
                    "THICK_BORDER_GRID_TITLE3",
                    "THIN_BORDER_GRID_TITLE",
                    "THIN_BORDER_GRID_TITLE2",
                    "THICK_BORDER_GRID_TITLE2_B",
                    "THICK_BORDER_GRID_TITLE3_B",
                    "THICK_BORDER_GRID_TITLE4_B",
                    "THICK_BORDER_GRID_TITLE2_C",
                    "THICK_BORDER_GRID_TITLE3_C",
                    "THICK_BORDER_GRID_TITLE4_C",
                    "THICK_BORDER_GRID_TITLE2_D",
                    "THICK_BORDER_GRID_TITLE3_D",
                    "THICK_BORDER_GRID_TITLE4_D",
                    "GRID_STYLE1",
                    "GRID_STYLE2",
                    "GRID_STYLE3",
                    "GRID_STYLE4",
                    "GRID_STYLE5",
                    "GRID_STYLE6",
                    "GRID_STYLE7",
                    "GRID_STYLE8",
                    "GRID_STYLE9",
                    "INTEGER_STYLE",
                    "INTEGER_GRID_STYLE",
                    "NUMBER_GRID_STYLE3B",
                    "NUMBER_GRID_STYLE5B",
                    "DATE_CELL",
                    "TIME_CELL"

                };

            // Make sure at least one value read from "styles" template
            // Can throw FileFormatException for invalid template
            try
            {
                // Xlsxwrapper must already wrap the template; if it is null, the resulting
                // exception is caught below and reported as an invalid template as well.
                double actual = Xlsxwrapper.GetValue<double>("styles", "E", 1);
                // A value below 1.0 counts as invalid: E1 = 0.5 fails, while E1 = 2 passes.
                if (actual < 1.0)
                {
                    TraceHelper.WriteError("Invalide export template");
                    throw new FileFormatException();
                }
            }
            catch
            {
                // Every failure in the check lands here, including the exception thrown just above
                // for a low value, so this step only ever surfaces FileFormatException.
                TraceHelper.WriteError("LoadStyles; Invalide export template");
                throw new FileFormatException();
            }
                

            foreach (var s in exportStyles)
            {
                // Each lookup is guarded on its own, so one missing name does not stop the
                // remaining names from loading.
                try
                {
                    // Throws std exception if entry not found
                    StyleMap.Add(s, GetStyleRef(s));
                }
                catch
                {
                    TraceHelper.WriteError("LoadStyles; Export Style not found in Template. {0}", s);
                    // The fallback is not guarded: if NORMAL_STYLE is also absent, this exception
                    // leaves LoadStyles and the remaining names are never added.
                    StyleMap.Add(s, GetStyleRef("NORMAL_STYLE"));
                }
            }

            // The result is false whatever happens, so failures show only as exceptions; DoExport
            // ignores the return value.
            return false;
        }
    }
}
