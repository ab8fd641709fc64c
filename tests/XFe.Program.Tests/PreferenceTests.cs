using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Practices.Prism.Regions;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Options;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Modules.Preferences.ViewModel;
using MIRONO.Presentation.Controls;
using MIRONO.Presentation.Shell.ViewModel;
using Xfe.Services.Export.Tests;
using Xfe.View.AnalyzeBase.ViewModel;
using Xfe.View.Base.ViewModel.Summary;
using Xfe.View.Design.ViewModel.AssayDesign.Summary;
using Xunit;

namespace XFe.Program.Tests
{
    /// <summary>What the preference pages save, read by the parts that act on it, from the program's start.</summary>
    public class PreferenceTests
    {
        [Fact]
        public void ComplianceSavedOnTheLicencePageHoldsFromTheNextStartUnderTheLicenceCheck()
        {
            string data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "XFe", "Application");
            try
            {
                TheProgram.Run(RefusedOnTheDeviceWithoutLicence, "ApplicationDataFolder=" + data);
                TheProgram.Run(SavedOffTheDevice, "IsRunningOnDevice=False", "ApplicationDataFolder=" + data);
                TheProgram.Run(StartsOnTheDeviceWithTheBuiltInProviders, "ApplicationDataFolder=" + data);
                TheProgram.Run(StartsOffTheDeviceWithTheSharedServices, "IsRunningOnDevice=False", "ApplicationDataFolder=" + data);
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(data)), true);
            }
        }

        [Fact]
        public void TheAssayAuditTrailAndTheRecipientsSavedOnTheAdvancedPageReachTheAssays() => TheProgram.Run(Shows);

        /// <summary>On the device the page turns compliance on only with a licence file: without one it says so and saves nothing.</summary>
        private static void RefusedOnTheDeviceWithoutLicence()
        {
            TheProgram.Start();
            var licence = Page<LicenseOptionsViewModel>();
            licence.UseAuditTrail = true;
            licence.SaveChanges();
            Assert.Contains(TheProgram.Dialogs, d => d.StartsWith("ShowError(License file missing"));
            Assert.False(TheProgram.Get<IConfigurationService>().Get<bool>(ConfigurationSetting.ComplianceActive));
        }

        /// <summary>
        /// Off the device (where the preferences list the page only on the device) the page asks, saves, and starts the
        /// program anew (the tests' WPF copy has no program to start: the runs that follow are the new starts).
        /// </summary>
        private static void SavedOffTheDevice()
        {
            TheProgram.Start();
            var licence = Page<LicenseOptionsViewModel>();
            licence.UseAuditTrail = true;
            TheProgram.Answers["Question"] = true;
            Assert.Throws<NotSupportedException>(() => licence.SaveChanges());
            Assert.Contains(TheProgram.Dialogs, d => d.StartsWith("Question(Activate Feature"));
        }

        /// <summary>
        /// No licence on the device: the built-in providers stay; the shell's start leaves the update and content services
        /// off; the home screen and the analysis act on compliance as saved.
        /// </summary>
        private static void StartsOnTheDeviceWithTheBuiltInProviders()
        {
            TheProgram.Start();
            var compliance = TheProgram.Get<IXfeComplianceService>();
            Assert.Null(((ILicenseUsage)compliance).License);
            Assert.Equal("DefaultAuthenticator", compliance.Get<IAuthenticateUsers>().GetType().Name);
            Assert.True(TheProgram.Get<IUserManager>().IsLoggedIn);
            // What the shell's start reads (ApplicationShell_Loaded) to leave them off.
            Assert.True(TheProgram.Get<IConfigurationService>().Get<bool>(ConfigurationSetting.AuditTrailEnabled));
            ActsOnCompliance();
        }

        /// <summary>
        /// Compliance on: the templates dashboard removes no template; the analysis frame asks the reason of each save and,
        /// with the Advanced page's assay audit trail on, records the changes to the assay's analysis session.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ActsOnCompliance()
        {
            IXfeFileManager files = TheProgram.Get<IXfeFileManager>();
            var assay = TestAssay.Make();
            assay.Instrument = AppAndInstrumentLocator.Xfe96Guid;
            assay.CreatedOn = DateTime.Now;
            AssayHelper.AddMeasurementInstruction(assay, "Baseline", 2, TimeSpan.FromMinutes(3), TimeSpan.Zero, TimeSpan.FromMinutes(5));

            files.SaveNewTemplate(assay, "Compliant", "Tester", "", false);
            var dashboard = TheProgram.Get<FileNewViewModel>();
            dashboard.SelectedInstrument = dashboard.AvailableInstruments.Single(i => i.Id == AppAndInstrumentLocator.Xfe96Guid);
            Assert.True(TemplateTests.WhileTheUiRuns(() => dashboard.AvailableTemplates.Any(t => t.Name == "Compliant")), string.Join(", ", dashboard.AvailableTemplates.Select(t => t.Name)));
            dashboard.SelectedTemplate = dashboard.AvailableTemplates.Single(t => t.Name == "Compliant");
            Assert.False(dashboard.RemoveTemplateCommand.CanExecute(null));

            var advanced = Page<AdvancedOptionsViewModel>();
            advanced.UseAuditTrail = true;
            advanced.SaveChanges();
            // A result opened in the analysis frame as the home screen opens it (the frame's view is WPF: an object stands for
            // it in the region); the user saves it, adds the Data view and saves again.
            string file = Path.GetFullPath("compliant.xflr");
            Assert.True(Task.Run(() => files.Save(assay, file)).Result);
            var frame = (AnalyzeDesktopFrameViewModel)TheProgram.Get<IAnalyzeDesktopFrameViewModel>();
            var region = new Region { Name = Regions.AssayDetailsView.ToString() };
            var view = new object();
            region.Add(view);
            region.Activate(view);
            frame.OnNavigatedTo(new NavigationContext(region, new Uri("AnalyzeDesktopFrameView?operation=" + Encode("Open") +
                "&assayFileName=" + Uri.EscapeDataString(Encode(file)), UriKind.Relative)));
            Assert.True(TemplateTests.WhileTheUiRuns(() => frame.CurrentVisualizations.Count == 1), string.Join(", ", TheProgram.Dialogs));
            frame.SaveCommand.Execute(null);
            frame.AddVisualizationCommand.Execute(frame.AvailableVisualizations.Single(v => v.Name == "Data"));
            Assert.True(TemplateTests.WhileTheUiRuns(() => frame.CurrentVisualizations.Count == 2));
            frame.SaveCommand.Execute(null);

            Assert.Equal(2, TheProgram.Dialogs.Count(d => d.StartsWith("GetInputDialog(")));
            Assert.Contains(AuditTrailManager.GetTrailEntriesForComponent(file), e => e.Description == "View Added Data");
        }

        private static string Encode(string value) => Convert.ToBase64String(Encoding.Unicode.GetBytes(value));

        /// <summary>
        /// Off the device the shared services' providers serve: their initializer finds no installation of them on this
        /// machine, which stops the start as the configuration first asks for them; their sign-in refuses.
        /// </summary>
        private static void StartsOffTheDeviceWithTheSharedServices()
        {
            var stop = Assert.Throws<CompositionException>(() => TheProgram.Start());
            Assert.IsType<ComplianceConfigurationException>(Cause(stop));
            Assert.Equal("OpenLabSharedServicesAuthenticator", TheProgram.Get<IXfeComplianceService>().Get<IAuthenticateUsers>().GetType().Name);
            Assert.False(TheProgram.Get<IUserManager>().Login());
        }

        private static void Shows()
        {
            TheProgram.Start();
            // Under Mono the page's loading stops at the first setting a fresh configuration leaves empty (a string
            // dependency property refuses null), so its other fields keep their defaults; its save writes them all.
            var advanced = Page<AdvancedOptionsViewModel>();
            advanced.UseAuditTrail = true;
            // Two recipients, saved while a new assay's Email Notification settings are open: its list takes them.
            var open = NewAssay();
            TheProgram.Container.GetExportedValues<IAssaySettingPart>().OfType<NotificationSettingsViewModel>().Single().Initialize(open);
            foreach (string address in new[] { "lab@example.com", "pi@example.org" })
            {
                advanced.EmailAddressToAdd = address;
                advanced.AddRecipientCommand.Execute(null);
            }
            advanced.SaveChanges();
            Assert.Equal("lab@example.com;pi@example.org;", open.NotificationList);

            // The next new assay's review (the design's summary) takes them as its notification list, which the run mails.
            var next = NewAssay();
            var review = TheProgram.Get<AssayDesignSummaryViewModel>();
            review.Initialize(next);
            Assert.NotNull(review.AssayGeneralSummary);
            Assert.Equal("lab@example.com;pi@example.org", next.NotificationList);

            // The assay summary, as the design's and the analysis' summaries take it (the analysis frame's audit of an
            // assay's session under it: ActsOnCompliance).
            Assert.True(TheProgram.Get<AssayGeneralSummaryViewModel>().UseAuditTrail);
        }

        /// <summary>A new assay on the XFe96, as the home screen's new assay makes it from the blank kit.</summary>
        internal static XfeAssay NewAssay() => (XfeAssay)TheProgram.Container.GetExportedValues<IKit>().Single(k => k.Id == Guid.Empty)
            .CreateAssay(TheProgram.Container.GetExportedValues<IInstrumentType>().Single(i => i.Id == AppAndInstrumentLocator.Xfe96Guid), -1);

        private static Exception Cause(Exception e) =>
            e is CompositionException c ? Cause(c.Errors.Single().Exception) : e.InnerException == null ? e : Cause(e.InnerException);

        /// <summary>A preference page as the preferences screen makes it (one at a time: under Mono the general page can't be made).</summary>
        internal static T Page<T>() => TheProgram.Container.GetExports<IXfeOptionsPart>()
            .Select(e => { try { return e.Value; } catch (CompositionException) { return null; } }).OfType<T>().Single();
    }
}
