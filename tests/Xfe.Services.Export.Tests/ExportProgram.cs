// Test data and composition for the export service tests: the export and calculation parts in a MEF container as the
// program joins them, variants of the shipped Excel template, and a reader for the workbooks written. The assay is in
// TestAssay.cs.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using Castle.DynamicProxy;
using ClosedXML.Excel;
using CommonServiceLocator;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ElvaVex;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;

namespace Xfe.Services.Export.Tests
{
    internal sealed class ExportProgram : IDisposable
    {
        /// <summary>
        /// Passed as ExportId for the Excel export. Its template sits in a folder of this name
        /// under the test output's Content folder and under the content root.
        /// </summary>
        public const string ExcelId = "06e5a124-926b-468f-ba89-aa954b6f8a58";
        /// <summary>
        /// Passed as ExportId for the GraphPad export; its template folder in the content root
        /// carries this name.
        /// </summary>
        public const string GraphPadId = "251ea119-9c95-49b5-84e1-f9e6be5f4528";

        private readonly CompositionContainer _container;

        /// <summary>
        /// A content root of its own; prepare puts templates in it before the service loads its exports. reply, when given,
        /// stands between each calculator and the service: as GetData is called it gets the calculator and the service's
        /// callback, and returns the callback the calculator replies through.
        /// </summary>
        public ExportProgram(Action<string> prepare = null, Func<ICalculationParameter, Action<ICalculatedData, Exception>, Action<ICalculatedData, Exception>> reply = null)
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            // The "N" format gives 32 hex digits, so each program gets its own folder and no two
            // tests share templates or outputs.
            Root = Path.Combine(Path.GetTempPath(), "xfe-export-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            // Runs before the container exists, so templates written here are already in place
            // when the export service is composed.
            prepare?.Invoke(Root);

            // All three paths point at Root, so everything the service writes lands in the folder
            // Dispose removes. The pressure is stored as text and converted on each Get.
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
            // Supplies the imports that neither assembly exports. The Moq mocks are loose, so
            // every call on them returns a default value.
            var batch = new CompositionBatch();
            batch.AddExportedValue<IConfigurationService>(settings);
            batch.AddExportedValue<IXfeFileManager>(new Mock<IXfeFileManager>().Object);
            batch.AddExportedValue<IXfePlateService>(new Mock<IXfePlateService>().Object);
            _container.Compose(batch);
            // The delegate runs on each ServiceLocator.Current read and builds a new
            // ContainerLocator each time. A later ExportProgram replaces it for the whole process.
            ServiceLocator.SetLocatorProvider(() => new ContainerLocator(_container, reply));
        }

        public string Root { get; }

        /// <summary>
        /// Reading this composes the service, which loads its exports; some tests rely on that
        /// before they change the root.
        /// </summary>
        public IXfeExportService Export => _container.GetExportedValue<IXfeExportService>();

        public string Output(string name) => Path.Combine(Root, name);

        public void Dispose()
        {
            // The recursive delete throws on a read-only file, which is why the TIFF test clears
            // that attribute on its source.
            _container.Dispose();
            Directory.Delete(Root, true);
        }

        /// <summary>
        /// Only the enum-keyed Get returns stored values. Every write or reload throws
        /// NotSupportedException, so a part that tries to change configuration fails the test.
        /// </summary>
        private sealed class Settings : IConfigurationService
        {
            private readonly Dictionary<ConfigurationSetting, string> _values;

            public Settings(Dictionary<ConfigurationSetting, string> values) => _values = values;

            /// <summary>
            /// For example, "760" becomes 760.0 for Get&lt;double&gt;. A setting that is not stored
            /// yields default(T), such as null for string.
            /// </summary>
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
            private static readonly ProxyGenerator Proxies = new ProxyGenerator();
            private readonly CompositionContainer _container;
            private readonly Func<ICalculationParameter, Action<ICalculatedData, Exception>, Action<ICalculatedData, Exception>> _reply;

            public ContainerLocator(CompositionContainer container, Func<ICalculationParameter, Action<ICalculatedData, Exception>, Action<ICalculatedData, Exception>> reply)
            {
                _container = container;
                _reply = reply;
            }

            protected override object DoGetInstance(Type serviceType, string key)
            {
                // The key is used as the MEF contract name, with null meaning the default
                // contract. Single throws unless exactly one export matches.
                object instance = _container.GetExports(serviceType, null, key).Single().Value;
                // Only a calculation service is proxied, and only when a reply was given.
                return _reply != null && instance is IAssayCalculationService calculation
                    ? Proxies.CreateInterfaceProxyWithTarget(calculation, new Replies(_reply)) : instance;
            }

            /// <summary>
            /// Lists are returned without proxies, so a reply reaches calculators only through
            /// single-instance lookups.
            /// </summary>
            protected override IEnumerable<object> DoGetAllInstances(Type serviceType) =>
                _container.GetExports(serviceType, null, null).Select(e => e.Value);

            /// <summary>Passes each call on to the real calculation service and its calculators, GetData's callback through reply.</summary>
            private sealed class Replies : IInterceptor
            {
                private readonly Func<ICalculationParameter, Action<ICalculatedData, Exception>, Action<ICalculatedData, Exception>> _reply;

                public Replies(Func<ICalculationParameter, Action<ICalculatedData, Exception>, Action<ICalculatedData, Exception>> reply) => _reply = reply;

                /// <summary>
                /// GetData's callback is swapped before Proceed so that the real calculator replies
                /// through the wrapper. If reply turns callback cb into cb2, the calculator runs
                /// with cb2 and the service hears only what cb2 passes on. Any calculator a call
                /// returns is wrapped with this same interceptor, so calculators handed out later
                /// are reached too.
                /// </summary>
                public void Intercept(Castle.DynamicProxy.IInvocation invocation)
                {
                    if (invocation.Method.Name == nameof(ICalculationParameter.GetData))
                    {
                        invocation.SetArgumentValue(0, _reply((ICalculationParameter)invocation.InvocationTarget, (Action<ICalculatedData, Exception>)invocation.Arguments[0]));
                    }
                    invocation.Proceed();
                    if (invocation.ReturnValue is ICalculationParameter calculator)
                    {
                        invocation.ReturnValue = Proxies.CreateInterfaceProxyWithTarget(calculator, this);
                    }
                }
            }
        }
    }

    /// <summary>Variants of the Excel template the program ships (the Content folder of its folder, which this output holds too).</summary>
    internal static class Templates
    {
        /// <summary>
        /// Writes the shipped Excel template with the given version in the "styles" sheet's E1; a version of 0 makes the
        /// template invalid. A report generator's .xlsm also carries a Version sheet with its id, name and version.
        /// </summary>
        public static void Workbook(string file, double version = 1, string reportGeneratorId = null)
        {
            // SaveAs creates no folders, so a target under root/reports needs its folder made
            // first.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The shipped template is only read; each variant is saved to the given path.
            using (var workbook = new XLWorkbook(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", ExportProgram.ExcelId, "AssayExportTemplateRedux.xlsx")))
            {
                // The version test writes 0 here and expects the export to throw
                // FileFormatException.
                workbook.Worksheet("styles").Cell("E1").Value = version;
                if (reportGeneratorId != null)
                {
                    // Each value cell gets a workbook-scoped name. The listing test expects the
                    // manifest to show this id with the name "Lab report".
                    IXLWorksheet info = workbook.AddWorksheet("Version");
                    info.Cell("A1").Value = reportGeneratorId;
                    info.Cell("A1").AddToNamed("RG_GUID", XLScope.Workbook);
                    info.Cell("A2").Value = "Lab report";
                    info.Cell("A2").AddToNamed("RG_NAME", XLScope.Workbook);
                    info.Cell("A3").Value = "1.2.3.4";
                    info.Cell("A3").AddToNamed("RG_VERSION", XLScope.Workbook);
                    // Left empty; the report test expects this sheet to be hidden in the exported
                    // file.
                    workbook.AddWorksheet("Normalize");
                }
                workbook.SaveAs(file);
            }
        }
    }

    /// <summary>Reads a written workbook back with the Open XML SDK that wrote it.</summary>
    internal sealed class Workbook : IDisposable
    {
        /// <summary>
        /// Held read-only until Dispose. The tests dispose each book inside the program's using
        /// block, so the file is closed before Root is deleted.
        /// </summary>
        private readonly SpreadsheetDocument _document;

        public Workbook(string file) => _document = SpreadsheetDocument.Open(file, false);

        /// <summary>
        /// Scans every cell of the sheet on each call. A missing cell, or one without a CellValue,
        /// gives null. A shared-string cell holds a zero-based index, so a value of "3" returns the
        /// fourth string. Any other cell returns its stored text.
        /// </summary>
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
            // Each cell is keyed by its column letters, so "C12" becomes "C", and its value is
            // read through the indexer. Cells a row lacks are absent keys, which is why the tests
            // use TryGetValue.
            return Part(sheet).Worksheet.Descendants<Row>().Where(r => r.RowIndex >= from).Select(r => r.Elements<Cell>()
                .ToDictionary(c => c.CellReference.Value.TrimEnd("0123456789".ToCharArray()), c => this[sheet, c.CellReference.Value])).ToList();
        }

        /// <summary>
        /// A sheet with no State is visible; Hidden and VeryHidden both count as hidden.
        /// </summary>
        public bool IsHidden(string sheet) => SheetOf(sheet).State != null && SheetOf(sheet).State.Value != SheetStateValues.Visible;

        private Sheet SheetOf(string name) => _document.WorkbookPart.Workbook.Descendants<Sheet>().Single(s => s.Name == name);

        private WorksheetPart Part(string sheet) => (WorksheetPart)_document.WorkbookPart.GetPartById(SheetOf(sheet).Id);

        public void Dispose() => _document.Dispose();
    }
}
