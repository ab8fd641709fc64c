// Test data and composition for the export service tests: the export and calculation parts in a MEF container as the
// program joins them, an eight-well assay with raw O2/pH ticks made so that its ECAR and pH are known by hand, the
// export templates the content packages would deploy (made here), and a reader for the workbooks written.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using CommonServiceLocator;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ElvaVex;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;

namespace Xfe.Services.Export.Tests
{
    internal sealed class ExportProgram : IDisposable
    {
        public const string ExcelId = "06e5a124-926b-468f-ba89-aa954b6f8a58";
        public const string GraphPadId = "251ea119-9c95-49b5-84e1-f9e6be5f4528";

        private readonly CompositionContainer _container;

        /// <summary>A content root of its own; prepare puts templates in it before the service loads its exports.</summary>
        public ExportProgram(Action<string> prepare = null)
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            Root = Path.Combine(Path.GetTempPath(), "xfe-export-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            prepare?.Invoke(Root);

            var settings = new Settings(new Dictionary<ConfigurationSetting, string>
            {
                { ConfigurationSetting.ContentRootAbsolutePath, Root },
                { ConfigurationSetting.CustomerCDROutputPathRoot, Root },
                { ConfigurationSetting.ContentPackageStorageLocation, Root },
                { ConfigurationSetting.ATMOSPHERIC_PRESSURE_DEFAULT, "760" },
            });
            _container = new CompositionContainer(new AggregateCatalog(
                new AssemblyCatalog(typeof(global::XfeExportService.XfeExportService).Assembly),
                new AssemblyCatalog(typeof(AssayCalculationService).Assembly)));
            var batch = new CompositionBatch();
            batch.AddExportedValue<IConfigurationService>(settings);
            batch.AddExportedValue<IXfeFileManager>(new Mock<IXfeFileManager>().Object);
            batch.AddExportedValue<IXfePlateService>(new Mock<IXfePlateService>().Object);
            _container.Compose(batch);
            ServiceLocator.SetLocatorProvider(() => new ContainerLocator(_container));
        }

        public string Root { get; }

        public IXfeExportService Export => _container.GetExportedValue<IXfeExportService>();

        public string Output(string name) => Path.Combine(Root, name);

        public void Dispose()
        {
            _container.Dispose();
            Directory.Delete(Root, true);
        }

        private sealed class Settings : IConfigurationService
        {
            private readonly Dictionary<ConfigurationSetting, string> _values;

            public Settings(Dictionary<ConfigurationSetting, string> values) => _values = values;

            public T Get<T>(ConfigurationSetting setting) =>
                _values.TryGetValue(setting, out string value) ? (T)Convert.ChangeType(value, typeof(T)) : default(T);
            public T Get<T>(string setting) => default(T);
            public void Set(ConfigurationSetting settting, string settingValue, string description = "") => throw new NotSupportedException();
            public void Set(string setting, string settingValue, string description = "") => throw new NotSupportedException();
            public void Set(string setting, string settingValue, string description, bool setModified) => throw new NotSupportedException();
            public bool IsSettingModified(ConfigurationSetting setting) => false;
            public string GetDefault(ConfigurationSetting settting) => null;
            public string GetDefault(string settting) => null;
            public IXfeConfigurationData InstrumentConfigurationData => null;
            public void SaveInstrumentConfigurationData() => throw new NotSupportedException();
            public void ReloadInstrumentConfigurationData() => throw new NotSupportedException();
            public void Reload() => throw new NotSupportedException();
        }

        private sealed class ContainerLocator : ServiceLocatorImplBase
        {
            private readonly CompositionContainer _container;

            public ContainerLocator(CompositionContainer container) => _container = container;

            protected override object DoGetInstance(Type serviceType, string key) =>
                _container.GetExports(serviceType, null, key).Single().Value;

            protected override IEnumerable<object> DoGetAllInstances(Type serviceType) =>
                _container.GetExports(serviceType, null, null).Select(e => e.Value);
        }
    }

    /// <summary>
    /// An XF 8-well plate (8 rows, 1 column): well A background, B-D "Control", E-H "Treated"; two rates of five ticks,
    /// one tick a minute. pH falls by MilliPhSlope[w] milli-pH a minute in rate 1 and twice that in rate 2, so ECAR is
    /// MilliPhSlope[w] * rate; O2 falls the same way at O2Slope[w] mmHg a minute.
    /// </summary>
    internal static class TestAssay
    {
        public const int Wells = 8;
        public const double PhCalibrationEmission = 20000;
        public const double PhGain = 100;     // counts per milli-pH
        public static readonly double[] MilliPhSlope = { 2, 10, 20, 30, 5, 15, 25, 35 };
        public static readonly double[] O2Slope = { 1, 3, 4, 5, 6, 7, 8, 9 };

        // OCR in pmol/min for a fall of 1 mmHg a minute in 2.0 of plate volume at 37 degrees and 760 mmHg:
        // 2.0 * 1e6 * 55.5556 / (51771.057551 * 760), the O2 calculator's FinalO2RateCalculation.
        public const double OcrPerMmHgPerMinute = 2.8239490813;

        public static double MilliPhDrop(int well, int tick) => MilliPhSlope[well] * (tick / 5 + 1) * (tick % 5);

        public static XfeAssay Make(int rows = Wells)
        {
            var assay = new XfeAssay { Name = "Export <test>", ProjectName = "Flux", Plate = new Plate("XF8", rows, 1), DefaultCalibrationPH = 7.4 };
            assay.LastRunOn = new DateTime(2021, 3, 5, 10, 30, 0);
            var groups = new[]
            {
                new WellGroup { GroupName = "Background", Ordinal = 1, IsBackground = true },
                new WellGroup { GroupName = "Control", Ordinal = 2 },
                new WellGroup { GroupName = "Treated", Ordinal = 3 },
            };
            assay.Groups.AddRange(groups);
            for (int w = 0; w < rows; w++)
            {
                assay.Plate.Wells[w].ParentGroup = groups[w == 0 ? 0 : w < 4 ? 1 : 2];
            }

            AssayDataSet data = assay.AssayDataSet;
            data.AnalyteCalibrationsByAnalyteName.Add("O2", Calibration("O2", 10000, 0, rows));
            data.AnalyteCalibrationsByAnalyteName.Add("pH", Calibration("pH", PhCalibrationEmission, PhGain, rows));
            data.O2DataModifiers.O2CalculationMethod = O2CalculationMethod.O2KsvO2;
            data.O2DataModifiers.Ksv = 0.02;
            data.O2DataModifiers.PlateVolume = 2.0;
            data.O2DataModifiers.RateModifier = new RateDataModifier { Technique = RateTechnique.TwoPoint, Average = 1 };
            data.pHDataModifiers.RateModifier = new RateDataModifier { Technique = RateTechnique.TwoPoint, Average = 1 };
            data.RateSpans.Add(new RateSpan(0, 4, false));
            data.RateSpans.Add(new RateSpan(5, 9, false));

            // pH = 7.4 - (calibration emission - F) / gain / 1000; O2 by Stern-Volmer from an emission at 150 mmHg less the
            // drop, with the ambient pO2 of 151.69002413 mmHg at 37 degrees and 760 mmHg.
            double f0 = 10000 * (1 + 0.02 * 151.69002413);
            for (int tick = 0; tick < 10; tick++)
            {
                int t = tick;
                var plateTick = new PlateTickDataSet { TimeStamp = TimeSpan.FromMinutes(tick), TrayTemperature = 37, EnvironmentalTemperature = 25 };
                plateTick.AnalyteDataSetsByAnalyteName.Add("O2", Reading("O2", tick, rows, w => f0 / (1 + 0.02 * (150 - O2Slope[w] * (t / 5 + 1) * (t % 5)))));
                plateTick.AnalyteDataSetsByAnalyteName.Add("pH", Reading("pH", tick, rows, w => PhCalibrationEmission - PhGain * MilliPhDrop(w, t)));
                data.PlateTickDataSets.Add(plateTick);
            }
            return assay;
        }

        private static AnalyteCalibration Calibration(string analyte, double emission, double gain, int rows)
        {
            var calibration = new AnalyteCalibration { AnalyteName = analyte, TargetEmissionValue = emission, GainEquation = new GainEquation { C4 = gain } };
            for (int r = 0; r < rows; r++)
            {
                calibration.LedStatusValues.Add(new List<CalibrationQuality> { CalibrationQuality.Good });
                calibration.CalibrationEmissionValues.Add(new List<double> { emission });
                calibration.LedValues.Add(new List<int> { 100 + r });
                calibration.GainValues.Add(new List<int> { 7 });
                calibration.IntialReferenceDeltaValues.Add(new List<int> { 3 });
            }
            return calibration;
        }

        private static AnalyteDataSet Reading(string analyte, int tick, int rows, Func<int, double> emission)
        {
            List<int> counts = Enumerable.Repeat(1000, rows).ToList();
            return new AnalyteDataSet(analyte, TimeSpan.FromMinutes(tick), Enumerable.Repeat(TimeSpan.FromMinutes(tick), rows).ToList(), rows, 37, true,
                counts, counts, counts, counts, Enumerable.Repeat(1.0, rows).ToList(), Enumerable.Range(0, rows).Select(emission).ToList());
        }
    }

    /// <summary>The templates that the export content packages deploy, made with the names and markers the exporters fill.</summary>
    internal static class Templates
    {
        // Sheet, first cell, step (r = across, d = down, or a row gap), defined names in order ("-" leaves a cell out).
        private static readonly string[][] Layout =
        {
            new[] { "Assay Configuration", "B2", "d", "ASSAY_VERSION_INFO ASSAY_VERSION_INFO2 ASSAY_NAME PROJECT_NAME PROJECT_NUMBER INVESTIGATOR PLATED_ON CARTRIDGE_BARCODE CARTRIDGE_TYPE CARTRIDGE_SERIAL CARTRIDGE_LOT CARTRIDGE_VALIDITY CARTRIDGE_FILE_VERSION PLATE_BARCODE PLATE_TYPE PLATE_SERIAL PLATE_LOT PLATE_ORIENTATION PLATE_FILE_VERSION PLATE_VALIDITY PLATE_MOLDID RUN_DATE RUN_TIME INSTRUMENT_SERIAL PORTS_LAYOUT_LZ" },
            new[] { "Groups", "A3", "r", "GROUP_NUM_LZ GROUP_NAME_LZ GROUP_INJECTION_CONDITION_LZ GROUP_PRETREATMENT_CONDITION_LZ GROUP_BIOMATERIAL_CONDITION_LZ GROUP_RUNNINGMEDIA_CONDITION_LZ" },
            new[] { "Group Layout", "A3", "r", "GROUP_LAYOUT_LZ" },
            new[] { "Protocol", "A3", "r", "PROTOCOL_SUMMARY_LZ" },
            new[] { "Calibration", "A2", "d", "Start_Temperature End_Temperature" },
            new[] { "O2 Calibration", "A1", "r", "O2_CALIBRATION_TARGET O2_LED_AVERAGE O2_STD_DEV O2_CV" },
            new[] { "O2 Calibration", "A3", "10", "O2_LED_VALUE_LZ O2_CAL_EMISSION_LZ O2_LED_STATUS_LZ O2_REF_DELTA_LZ O2_GAIN_LZ" },
            new[] { "pH Calibration", "A1", "r", "PH_CALIBRATION_TARGET PH_LED_AVERAGE PH_STD_DEV PH_CV" },
            new[] { "pH Calibration", "A3", "10", "PH_LED_VALUE_LZ PH_CAL_EMISSION_LZ PH_LED_STATUS_LZ PH_REF_DELTA_LZ PH_GAIN_LZ" },
            new[] { "Command History", "A3", "r", "INSTRUCTION_NAME_LZ COMMAND_NAME_LZ COMMAND_INDEX_LZ START_TIME_LZ END_TIME_LZ COMPLETION_STATUS_LZ" },
            new[] { "Labels", "A3", "r", "PPR_RATE_TITLE PPR_RATE_GROUPS_TITLE PPR_RATE_PLATES_LABEL PPR_RATE_COLS_LABEL PPR_RATE_NPLATES_LABEL PPR_NRATE_COLS_LABEL PPR_DATA_BL PPR_RATE_BLPLATES_LABEL PPR_BLRATE_COLS_LABEL PPR_RATE_NBLPLATES_LABEL PPR_NBLRATE_COLS_LABEL" },
            new[] { "Rate", "A5", "r", "RATE_DATA_LZ TIME_RATE_DATUM WELL_RATE_DATUM GROUP_RATE_DATUM OCR_RATE_DATUM ECAR_RATE_DATUM PPR_RATE_DATUM OCRECAR_RATE_DATUM" },
            new[] { "Normalized Rate", "A5", "r", "RATE_DATA_N TIME_RATE_N WELL_RATE_N GROUP_RATE_N OCR_RATE_N ECAR_RATE_N PPR_RATE_N OCRECAR_RATE_N" },
            new[] { "Baselined Rate", "A5", "r", "RATE_DATA_BL TIME_RATE_BL WELL_RATE_BL GROUP_RATE_BL OCR_RATE_BL ECAR_RATE_BL PPR_RATE_BL OCRECAR_RATE_BL" },
            new[] { "Baselined Rate", "A2", "r", "BASELINE_INFO_BL" },
            new[] { "Norm - Baselined Rate", "A5", "r", "RATE_DATA_NBL TIME_RATE_NBL WELL_DATA_NBL GROUP_DATA_NBL OCR_DATA_NBL ECAR_DATA_NBL PPR_DATA_NBL OCRECAR_DATA_NBL" },
            new[] { "Norm - Baselined Rate", "A2", "r", "BASELINE_INFO_NBL" },
            new[] { "Rate (Groups)", "A5", "r", "RATE_DATA_GROUP_LZ TIME_RATE_GROUP_DATUM WELL_RATE_GROUP_DATUM GROUP_RATE_GROUP_DATUM OCR_RATE_GROUP_DATUM ECAR_RATE_GROUP_DATUM PPR_RATE_GROUP_DATUM OCRECAR_RATE_GROUP_DATUM" },
            new[] { "Normalized Rate (Groups)", "A5", "r", "RATE_DATA_GROUP_N TIME_RATE_GROUP_N WELL_RATE_GROUP_N GROUP_RATE_GROUP_N OCR_RATE_GROUP_N ECAR_RATE_GROUP_N PPR_RATE_GROUP_N OCRECAR_RATE_GROUP_N" },
            new[] { "Baselined Rate (Groups)", "A5", "r", "RATE_DATA_GROUP_BL TIME_RATE_GROUP_BL WELL_RATE_GROUP_BL GROUP_RATE_GROUP_BL OCR_RATE_GROUP_BL ECAR_RATE_GROUP_BL PPR_RATE_GROUP_BL OCRECAR_RATE_GROUP_BL" },
            new[] { "Baselined Rate (Groups)", "A2", "r", "BASELINE_INFO_GROUP_BL" },
            new[] { "Norm - Baselined Rate (Groups)", "A5", "r", "RATE_DATA_GROUP_NBL TIME_RATE_GROUP_NBL WELL_DATA_GROUP_NBL GROUP_DATA_GROUP_NBL OCR_DATA_GROUP_NBL ECAR_DATA_GROUP_NBL PPR_DATA_GROUP_NBL OCRECAR_DATA_GROUP_NBL" },
            new[] { "Norm - Baselined Rate (Groups)", "A2", "r", "BASELINE_INFO_GROUP_NBL" },
            new[] { "Rate (Plates)", "A1", "r", "FIRST_RATE_PLATE_LZ" },
            new[] { "Normalized Rate (Plates)", "A1", "r", "FIRST_RATE_PLATE_N" },
            new[] { "Baselined Rate (Plates)", "A1", "r", "FIRST_RATE_PLATE_BL BASELINE_INFO_PL_BL" },
            new[] { "Norm - Baselined Rate (Plates)", "A1", "r", "FIRST_RATE_PLATE_NBL BASELINE_INFO_PL_NBL" },
            new[] { "Rate (Columns)", "A1", "r", "FIRST_RATE_COLUMNS_LZ" },
            new[] { "Normalized Rate (Columns)", "A1", "r", "FIRST_RATE_COLUMN_N" },
            new[] { "Baselined Rate (Columns)", "A1", "r", "FIRST_RATE_COLUMN_BL BASELINE_INFO_COL_BL" },
            new[] { "Norm - Baselined Rate (Columns)", "A1", "r", "FIRST_RATE_COLUMN_NBL BASELINE_INFO_COL_NBL" },
            new[] { "Level", "A5", "r", "MEASUREMENT_DATA_LZ LEVEL_DATA_LZ WELL_LEVEL_DATUM GROUP_LEVEL_DATUM TIME_LEVEL_DATUM PH_TIME_LEVEL_DATUM ENV_TEMP_DATUM TRAY_TEMP_DATUM O2_DATUM O2_VALID_DATUM O2_REF_DARK_DATUM O2_REF_LIGHT_DATUM O2_DARK_DATUM O2_LIGHT_DATUM O2_COR_EM_DATUM PH_DATUM PH_VALID_DATUM PH_REF_DARK_DATUM PH_REF_LIGHT_DATUM PH_DARK_DATUM PH_LIGHT_DATUM PH_COR_EM_DATUM" },
            new[] { "Level", "E4", "r", "O2_TIMESTAMP_TITLE PH_TIMESTAMP_TITLE" },
            new[] { "Level (Groups)", "A5", "r", "MEASUREMENT_DATA_GROUP_LZ LEVEL_DATA_GROUP_LZ WELL_LEVEL_GROUP_DATUM GROUP_LEVEL_GROUP_DATUM TIME_LEVEL_GROUP_DATUM2 PH_TIME_LEVEL_GROUP_DATUM ENV_TEMP_GROUP_DATUM TRAY_TEMP_GROUP_DATUM O2_GROUP_DATUM O2_VALID_GROUP_DATUM O2_REF_DARK_GROUP_DATUM O2_REF_LIGHT_GROUP_DATUM O2_DARK_GROUP_DATUM O2_LIGHT_GROUP_DATUM O2_COR_EM_GROUP_DATUM PH_GROUP_DATUM PH_VALID_GROUP_DATUM PH_REF_DARK_GROUP_DATUM PH_REF_LIGHT_GROUP_DATUM PH_DARK_GROUP_DATUM PH_LIGHT_GROUP_DATUM PH_COR_EM_GROUP_DATUM" },
            new[] { "Level (Groups)", "E4", "r", "O2_TIMESTAMP_GROUP_TITLE PH_TIMESTAMP_GROUP_TITLE" },
            new[] { "styles", "A1", "d", "NORMAL_STYLE BOLD_STYLE NUMBER_STYLE DATE_CELL TIME_CELL" },
        };

        /// <summary>
        /// Writes the Excel export's workbook template: every named cell the exporter fills, and a "styles" sheet whose E1
        /// holds the template version. A version of 0 makes the template invalid. A report generator's .xlsm also
        /// carries a Version sheet with its id, name and version.
        /// </summary>
        public static void Workbook(string file, double version = 1, string reportGeneratorId = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var workbook = new XLWorkbook())
            {
                foreach (string[] block in Layout)
                {
                    IXLWorksheet sheet = workbook.Worksheets.TryGetWorksheet(block[0], out IXLWorksheet found) ? found : workbook.AddWorksheet(block[0]);
                    IXLCell cell = sheet.Cell(block[1]);
                    foreach (string name in block[3].Split(' '))
                    {
                        if (name != "-") cell.AddToNamed(name, XLScope.Workbook);
                        cell = block[2] == "r" ? cell.CellRight() : cell.CellBelow(block[2] == "d" ? 1 : int.Parse(block[2]));
                    }
                }
                IXLWorksheet styles = workbook.Worksheet("styles");
                styles.Cell("E1").Value = version;
                styles.Cell("A2").Style.Font.Bold = true;
                styles.Cell("A3").Style.NumberFormat.Format = "0.00";
                if (reportGeneratorId != null)
                {
                    IXLWorksheet info = workbook.AddWorksheet("Version");
                    info.Cell("A1").Value = reportGeneratorId;
                    info.Cell("A1").AddToNamed("RG_GUID", XLScope.Workbook);
                    info.Cell("A2").Value = "Lab report";
                    info.Cell("A2").AddToNamed("RG_NAME", XLScope.Workbook);
                    info.Cell("A3").Value = "1.2.3.4";
                    info.Cell("A3").AddToNamed("RG_VERSION", XLScope.Workbook);
                    workbook.AddWorksheet("Normalize");
                }
                workbook.SaveAs(file);
            }
        }

        /// <summary>A GraphPad project template with the constants, notes and table slots the exporter fills.</summary>
        public static void GraphPad(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, new[]
            {
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>",
                "<GraphPadPrismFile PrismXMLVersion=\"5.00\">",
                "<Info ID=\"Info0\">",
                "<Title>Project info 1</Title>",
                "<Notes>",
                "</Notes>",
                "<Constant><Name>Experiment Date</Name><Value></Value></Constant>",
                "<Constant><Name>Experiment ID</Name><Value></Value></Constant>",
                "<Constant><Name>Project</Name><Value></Value></Constant>",
                "<Constant><Name>Background Correction</Name><Value></Value></Constant>",
                "</Info>",
                "<TableSequence>",
                "<Ref ID=\"Table0\" Selected=\"1\"/>",
                "</TableSequence>",
                "<Table ID=\"Table0\"><Title>Replaced</Title></Table>",
                "",
                "<!--Analyses, graphs and layouts as compressed binary. Don't edit this part of the file.-->",
                "</GraphPadPrismFile>",
            });
        }
    }

    /// <summary>Reads a written workbook back with the Open XML SDK that wrote it.</summary>
    internal sealed class Workbook : IDisposable
    {
        private readonly SpreadsheetDocument _document;

        public Workbook(string file) => _document = SpreadsheetDocument.Open(file, false);

        public string this[string sheet, string reference]
        {
            get
            {
                Cell cell = Part(sheet).Worksheet.Descendants<Cell>().FirstOrDefault(c => c.CellReference == reference);
                if (cell?.CellValue == null) return null;
                if (cell.DataType != null && cell.DataType.Value == CellValues.SharedString)
                {
                    return _document.WorkbookPart.SharedStringTablePart.SharedStringTable.Elements<SharedStringItem>()
                        .ElementAt(int.Parse(cell.CellValue.Text)).InnerText;
                }
                return cell.CellValue.Text;
            }
        }

        /// <summary>The sheet's rows from the given one on, each as its cells' text by column letter.</summary>
        public List<Dictionary<string, string>> Rows(string sheet, uint from)
        {
            return Part(sheet).Worksheet.Descendants<Row>().Where(r => r.RowIndex >= from).Select(r => r.Elements<Cell>()
                .ToDictionary(c => c.CellReference.Value.TrimEnd("0123456789".ToCharArray()), c => this[sheet, c.CellReference.Value])).ToList();
        }

        public bool IsHidden(string sheet) => SheetOf(sheet).State != null && SheetOf(sheet).State.Value != SheetStateValues.Visible;

        private Sheet SheetOf(string name) => _document.WorkbookPart.Workbook.Descendants<Sheet>().Single(s => s.Name == name);

        private WorksheetPart Part(string sheet) => (WorksheetPart)_document.WorkbookPart.GetPartById(SheetOf(sheet).Id);

        public void Dispose() => _document.Dispose();
    }
}
