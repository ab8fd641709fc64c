/*
 * Tests the instrument options pages against an InstrumentProgram, which supplies a settings
 * dictionary and a mocked dialog service. Each test gets a page from the program, edits its
 * default oxygen percentage, marks the page dirty by hand and then runs Save, Cancel or Default.
 * The test then checks both the page and the string stored in Settings.Values. Cancel and Default
 * ask a question first, so Answer must set the reply before those commands run.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Moq;
using Xfe.Instruments.Xf96Ph.ViewModels;
using Xfe.Instruments.Xfe96h.ViewModels;
using Xfe.Instruments.XFp.ViewModels;
using XfeInstrumentBase.ViewModels;
using Xunit;

namespace Instruments.Tests
{
    /// <summary>
    /// In WPF an edit of a page's value marks the page dirty through its dependency property's
    /// change callback; Mono's WindowsBase runs no such callbacks, so these tests set IsDirty where
    /// an edit would.
    /// </summary>
    public class OptionsPageTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of this class for every test, so each test gets its own
        /// program and settings, and xUnit calls Dispose after each test.
        /// </summary>
        private readonly InstrumentProgram _program = new InstrumentProgram();

        public void Dispose() => _program.Dispose();

        /// <summary>
        /// Any Question call, whatever its four strings, returns the given reply. Calling Answer
        /// again adds a newer setup, and Moq lets the latest matching setup win.
        /// </summary>
        private void Answer(bool yes) =>
            _program.Dialogs.Setup(d => d.Question(It.IsAny<string>(), It.IsAny<string>(), It.IsAny<string>(), It.IsAny<string>())).Returns(yes);

        [Fact]
        public void XfpPageOffersSaveAndCancelOnlyForUnsavedEdits()
        {
            var page = _program.OptionsPage<XFpOptionsViewModel>();

            // A page that was just created is clean, so neither Save nor Cancel can execute.
            Assert.False(page.IsDirty);
            Assert.False(page.SaveCommand.CanExecute(null));
            Assert.False(page.CancelCommand.CanExecute(null));

            // Only the flag changes here, and that alone is enough to enable both commands.
            page.IsDirty = true;
            Assert.True(page.SaveCommand.CanExecute(null));
            Assert.True(page.CancelCommand.CanExecute(null));
        }

        [Fact]
        public void Xfe96hPageWarnsBelowTheMinimumAndSavesItsOxygenLevel()
        {
            var page = _program.OptionsPage<Xfe96hOptionsViewModel>();
            var changed = new List<string>();
            page.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            // With no stored setting the page loads 5.0, and no warning shows at that value.
            Assert.Equal(5.0, page.DefaultO2Percent);
            Assert.False(page.ShowWarning);

            page.DefaultO2Percent = 2.5;
            page.IsDirty = true;
            // The handler is called directly, from the old 5.0 to the new 2.5, because that is
            // where ShowWarning is worked out; 2.5 counts as below the minimum, so the warning
            // turns on and its change is raised.
            page.OnInstrumentOptionsViewModelBasePropertyChanged(
                new DependencyPropertyChangedEventArgs(InstrumentOptionsViewModelBase.DefaultO2PercentProperty, 5.0, 2.5));
            Assert.True(page.ShowWarning);
            Assert.Contains("ShowWarning", changed);

            page.SaveCommand.Execute(null);
            // Save stores the value as text under the page's own key (2.5 becomes "2.5"), then
            // clears IsDirty, which disables Save again.
            Assert.Equal("2.5", _program.Settings.Values["DefaultO2Percent96h"]);
            Assert.False(page.IsDirty);
            Assert.False(page.SaveCommand.CanExecute(null));
        }

        [Fact]
        public void RalriVikPageRestoresTheDefaultOnceConfirmed()
        {
            // The value is stored before the page is created, so the page loads the text "4" as
            // 4.0.
            _program.Settings.Values["DefaultO2Percent96Ph"] = "4";
            var page = _program.OptionsPage<RalriVikOptionsViewModel>();
            Assert.Equal(4.0, page.DefaultO2Percent);
            page.DefaultO2Percent = 3;
            page.IsDirty = true;

            Answer(true);
            // Once confirmed, Default writes "5" to the settings, reloads 5.0 into the page and
            // clears IsDirty, so the edit to 3 is lost.
            page.DefaultCommand.Execute(null);

            Assert.Equal("5", _program.Settings.Values["DefaultO2Percent96Ph"]);
            Assert.Equal(5.0, page.DefaultO2Percent);
            Assert.False(page.IsDirty);
        }

        [Fact]
        public void XfphPageCancelKeepsTheEditUnlessConfirmedThenReloads()
        {
            var page = _program.OptionsPage<Xfe.Instruments.XFph.ViewModels.OptionsViewModel>();
            page.DefaultO2Percent = 2;
            page.IsDirty = true;

            // When the answer is no, Cancel leaves both the edited 2.0 and the dirty flag in
            // place.
            Answer(false);
            page.CancelCommand.Execute(null);
            Assert.Equal(2.0, page.DefaultO2Percent);
            Assert.True(page.IsDirty);

            Answer(true);
            page.CancelCommand.Execute(null);
            // When the answer is yes, Cancel reloads from the settings; nothing is stored there,
            // so the page shows the default 5.0.
            Assert.Equal(5.0, page.DefaultO2Percent);
            Assert.False(page.IsDirty);
        }
    }
}
