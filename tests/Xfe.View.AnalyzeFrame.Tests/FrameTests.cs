using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommonServiceLocator;
using DataQCTestBase;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.MefExtensions;
using Microsoft.Practices.Prism.Regions;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;
using Moq;
using Xfe.Services.Calculation.Tests;
using Xfe.View.AnalyzeBase.Tests;
using Xfe.View.AnalyzeBase.ViewModel;
using Xfe.View.PropertyPanes.ViewModel;
using Xunit;
using static Xfe.View.AnalyzeBase.Tests.AnalysisProgram;

namespace Xfe.View.AnalyzeFrame.Tests
{
    /// <summary>
    /// The test assay (background well 0, sample wells 1 and 2, a measurement then an injection)
    /// opened in the analysis frame as the program opens a file: the frame taken from the program's
    /// container and navigated to the file, with the views, the property panes, the data QC service
    /// provider (020) and the calibration data QC test (004) the program finds.
    /// </summary>
    public class FrameTests
    {
        private const string FileName = "Frame.xfd";
        private readonly AnalysisProgram program;
        private readonly CompositionContainer container;
        private readonly XfeAssay assay;
        private readonly ShellScheduler shell = new ShellScheduler();

        public FrameTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            // The program's data folder, where the provider keeps the data QC tests' configuration.
            string root = Path.Combine(Path.GetTempPath(), "XfeFrameTests");
            Directory.CreateDirectory(Path.Combine(root, "XFe", "Application", "Data"));
            Environment.SetEnvironmentVariable("XFE_FRAME_TESTS", root);
            program = AnalysisProgram.Start();
            assay = FrameAssay();
            container = new CompositionContainer(new TypeCatalog(
                typeof(DesktopFrame),
                typeof(DataQCOptionsViewModel), typeof(AnalyzeAssayEditorViewModel), typeof(PlateMapEditorViewModel),
                typeof(ModifyInjectionsViewModel), typeof(AssayPropertiesViewModel),
                typeof(DataQCTestServiceProvider), typeof(AppAndInstrumentLocator), typeof(CalibrationTest),
                typeof(RatesView)),
                CompositionOptions.DisableSilentRejection, program.Container);
            // The file the program opens, and the instrument that ran it.
            var files = new Mock<IXfeFileManager>();
            files.Setup(f => f.Open(FileName, It.IsAny<FileAccess>(), It.IsAny<bool>(), It.IsAny<bool>())).Returns(assay);
            var instrument = new Mock<IInstrumentType>();
            instrument.Setup(i => i.Id).Returns(assay.Instrument);
            var batch = new CompositionBatch();
            batch.AddExportedValue(files.Object);
            batch.AddExportedValue(Mock.Of<IXFEServiceProxy>());
            batch.AddExportedValue(Mock.Of<IXfeMetricsLogService>());
            batch.AddExportedValue(Mock.Of<IXfePlateService>());
            batch.AddExportedValue(instrument.Object);
            container.Compose(batch);
            ServiceLocator.SetLocatorProvider(() => new MefServiceLocatorAdapter(container));
        }

        /// <summary>The test assay as a file run at 37 °C and 760 mmHg, whose sample well B (1) failed its O2 calibration.</summary>
        private static XfeAssay FrameAssay()
        {
            XfeAssay assay = TestAssay.Make();
            assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"].LedStatusValues[0][1] = CalibrationQuality.Bad;
            assay.Name = "Frame";
            assay.FileName = FileName;
            assay.CreatedOn = DateTime.Now;
            assay.VersionStamp = "5.0.0";
            assay.Instrument = Guid.NewGuid();
            assay.AssayDataSet.EnvironmentDataModifiers.Temperature = 37;
            assay.AssayDataSet.EnvironmentDataModifiers.AtmosphericPressure = 760;
            assay.AtmosphericPressure = 760;
            AssayHelper.AddMeasurementInstruction(assay, "Baseline", 1, TimeSpan.FromMinutes(1), TimeSpan.Zero, TimeSpan.FromMinutes(4));
            AssayHelper.AddInjectionInstruction(assay, "Injection", PortLocations.A, 1, TimeSpan.FromMinutes(1), TimeSpan.Zero, TimeSpan.FromMinutes(4));
            return assay;
        }

        private static string Encode(string value)
        {
            return Convert.ToBase64String(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>
        /// The frame as the shell shows it: made by the container, its view put in the assay
        /// details region, navigated to the file on the UI thread; waits until it has opened the
        /// file in its views and checked the file's data quality.
        /// </summary>
        private AnalyzeDesktopFrameViewModel Open()
        {
            var frame = (AnalyzeDesktopFrameViewModel)OnUi(() => container.GetExportedValue<IAnalyzeDesktopFrameViewModel>());
            // The region holds the frame's view (under Mono a view model cannot be compared).
            var region = new Region { Name = Regions.AssayDetailsView.ToString() };
            container.GetExportedValue<IRegionManager>().Regions.Add(region);
            var view = new object();
            region.Add(view);
            region.Activate(view);

            shell.Run(() => frame.OnNavigatedTo(new NavigationContext(region, new Uri("AnalyzeDesktopFrameView?operation=" + Encode("Open") +
                "&assayFileName=" + Uri.EscapeDataString(Encode(FileName)), UriKind.Relative))));
            WaitFor(() => frame.ViewHeader == "Frame" && frame.CurrentVisualizations.Count > 0 && !frame.IsRunningDataQCTests);
            return frame;
        }

        [Fact]
        public void OpeningAFileShowsItsViewsAndTheDataQualityPaneShowsTheTestsResults()
        {
            AnalyzeDesktopFrameViewModel frame = Open();

            // The views found in the program; the default one is open on the file.
            Assert.Equal(new[] { "Rates" }, frame.AvailableVisualizations.Select(v => v.Name));
            Assert.Equal(new[] { "Rates" }, frame.CurrentVisualizations.Select(v => v.Name));
            Assert.Single(frame.PropertyPanes);

            // The data quality pane: the tests run on a copy of the file through the provider.
            shell.Run(() => frame.ShowDataQCPaneCommand.Execute(null));
            var pane = (DataQCOptionsViewModel)frame.ActivePropertyPane;

            Assert.True(frame.IsPropertyPaneActive);
            Assert.True(frame.HasDataQCErrorsAndWarnings);
            IDataQCErrorAndWarningViewModel calibration = pane.DataQCErrorsAndWarningsList.Single();
            Assert.Equal("Calibration Test", calibration.TestName);
            Assert.Equal(1, calibration.WellIndex);
            Assert.Equal("This well failed O2 calibration.", pane.SelectedSubErrorList.Single().SubTestError);

            // Leaving O2 out of the tests runs them again on pH alone, whose calibration passed.
            shell.Run(() => pane.UseO2InQC = false);
            Assert.False(pane.UseO2InQC);
            Assert.Empty(pane.DataQCErrorsAndWarningsList);
        }

        [Fact]
        public void AWellFlaggedInTheDataQualityPaneIsFlaggedInTheViews()
        {
            AnalyzeDesktopFrameViewModel frame = Open();
            shell.Run(() => frame.ShowDataQCPaneCommand.Execute(null));
            var pane = (DataQCOptionsViewModel)frame.ActivePropertyPane;

            shell.Run(() => pane.ToggleWellFlaggedState(1));

            var rates = ((RatesVisualization)frame.CurrentVisualizations.Single()).Rates;
            Assert.Equal(Flag.Manual, OnUi(() => rates.Wells[1].WellFlag));
        }

        [Fact]
        public void AFileWithoutBackgroundWellsHasNoDataQuality()
        {
            assay.Groups.Single(g => g.IsBackground).IsBackground = false;
            var updates = new List<DataQCUpdate>();
            program.Events.GetEvent<RibbonUpdateDataQCEvent>().Subscribe(u => { lock (updates) updates.Add(u); }, ThreadOption.PublisherThread, true);

            AnalyzeDesktopFrameViewModel frame = Open();
            shell.Run(() => frame.ShowDataQCPaneCommand.Execute(null));

            DataQCUpdate update = updates.Single();
            Assert.False(update.CanRunDataQC);
            Assert.Contains("do not have background correction wells", update.ToolTipMessage);
            Assert.Empty(((DataQCOptionsViewModel)frame.ActivePropertyPane).DataQCErrorsAndWarningsList);
        }

        [Fact]
        public void TheDataQualityTestsKeepAtLeastOneAnalyte()
        {
            var pane = OnUi(() => container.GetExportedValue<DataQCOptionsViewModel>());

            OnUi(() => pane.UsepHInQC = false);
            OnUi(() => pane.UseO2InQC = false);

            Assert.False(pane.UseO2InQC);
            Assert.True(pane.UsepHInQC);
        }
    }

    /// <summary>
    /// The desktop frame with one of its property panes: under Mono a view model cannot be compared
    /// (DependencyObject.Equals is not implemented there), and the frame compares each pane it
    /// adds with those it holds.
    /// </summary>
    [Export(typeof(IAnalyzeDesktopFrameViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class DesktopFrame : AnalyzeDesktopFrameViewModel
    {
        protected override void LoadPropertyPanes()
        {
            AddPropertyPane<PlateMapEditorViewModel>();
        }
    }

    /// <summary>
    /// The calibration data QC test (004) without its report: the report's template, a workbook
    /// the test's part embeds, is not in the repository.
    /// </summary>
    [Export(typeof(IDataQCTestInterface))]
    public class CalibrationTest : CalibrationQCTest.CalibrationQCTest
    {
        public override string GetExportTemplate() => string.Empty;
    }

    /// <summary>The test's analysis view (082's tests), found as the program finds views: open on every file, once.</summary>
    [Export(typeof(IVisualization))]
    [Export(typeof(RatesView))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class RatesView : RatesVisualization
    {
        public RatesView()
        {
            IsDefault = true;
            SingleInstance = true;
        }

        /// <summary>A default view opens with no saved data, as the program's views do.</summary>
        public override void Deserialize(Guid id, string data)
        {
            if (!string.IsNullOrWhiteSpace(data))
                base.Deserialize(id, data);
        }
    }

    /// <summary>
    /// Work done on the shell's UI thread as under WPF: the first task it starts runs on the UI
    /// thread after it (as the frame's navigation starts its file), and the tasks started from
    /// there run on the thread pool.
    /// </summary>
    internal sealed class ShellScheduler : TaskScheduler
    {
        private TaskScheduler ui;
        private Thread uiThread;
        private bool posted;

        public void Run(Action action)
        {
            OnUi(() =>
            {
                ui = ui ?? TaskScheduler.Current;
                uiThread = Thread.CurrentThread;
                new Task(action).RunSynchronously(this);
            });
        }

        protected override void QueueTask(Task task)
        {
            if (!posted)
            {
                posted = true;
                Task.Factory.StartNew(() => TryExecuteTask(task), CancellationToken.None, TaskCreationOptions.None, ui);
            }
            else
            {
                ThreadPool.QueueUserWorkItem(_ => TryExecuteTask(task));
            }
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) =>
            Thread.CurrentThread == uiThread && TryExecuteTask(task);

        protected override IEnumerable<Task> GetScheduledTasks() => Enumerable.Empty<Task>();
    }
}
