/*
 * View model for an assay's general summary. Most properties read and write straight through to
 * the current Assay and raise change notification only when the value really changes. Settings
 * parts come in through MEF imports, are sorted by their ID metadata, and are filtered to those
 * available for the assay's instrument and app. They are built and initialized once, the first
 * time Settings is read with an Assay present. Initialize adds the data QC notes to the displayed
 * notes as RTF and refreshes the bindings. The class subscribes to permission changes when it is
 * created and unsubscribes in Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows.Forms;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using Microsoft.Practices.Prism.Commands;

namespace Xfe.View.Base.ViewModel.Summary
{
    public abstract class AssayGeneralSummaryViewModelBase : AssayBaseViewModel, IDisposable
    {
        #region Instance Variables
        /// <summary>
        /// Set once Settings has built its list. EmailSettings and AdvancedSettings return null
        /// until then.
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// Text shown for AssayNotes. After Initialize it holds Assay.Notes followed by any
        /// RTF-formatted data QC block, so it can differ from Assay.Notes.
        /// </summary>
        private string _Notes;

        /// <summary>
        /// Starts as true, but the constructor sets it at once from the current permissions.
        /// </summary>
        private bool _isShowAdvancedOptionsEnabled = true;

        /// <summary>
        /// Filled by MEF with every exported settings part, each created lazily, along with its
        /// order metadata.
        /// </summary>
        [ImportMany]
        private List<Lazy<IAssaySettingPart, IExportOrderMap>> _settingsPart;

        private List<IAssaySettingPart> _settings;
        #endregion

        #region Properties
        public string ProjectName
        {
            get
            {
                return Assay.ProjectName;
            }

            set
            {
                if (Assay.ProjectName == value)
                {
                    return;
                }

                Assay.ProjectName = value;
                RaisePropertyChanged(() => ProjectName);
            }
        }

        public string PrincipalInvestigator
        {
            get { return Assay.PrincipalInvestigator; }
            set
            {
                if (Assay.PrincipalInvestigator == value) { return; }
                Assay.PrincipalInvestigator = value;
                RaisePropertyChanged(() => PrincipalInvestigator);
            }
        }

        public bool IsQCAssay
        {
            get
            {
                // True only for oxygen consumption assays. OCRTargetActivity depends on the same
                // check.
                if (Assay.AssayType == AssayType.OxygenConsumption)
                {
                    return true;
                }

                return false;
            }
        }

        public string OCRTargetActivity
        {
            // For oxygen consumption assays, formats the first extra parameter with two decimals
            // and adds the unit, so 1.5 becomes "1.50 mmHg/min". The separator follows the current
            // culture. Any other assay type gives an empty string. Such assays need at least one
            // extra parameter.
            get
            {
                if (Assay.AssayType != AssayType.OxygenConsumption)
                {
                    return "";
                }

                ExtraParameterInfo assayVal = Assay.ExtraParameters[0];
                return assayVal.Value.ToString("F2") + " mmHg/min";
            }
        }

        public string ProjectNumber
        {
            get
            {
                return Assay.ProjectNumber;
            }

            set
            {
                if (Assay.ProjectNumber == value)
                {
                    return;
                }

                Assay.ProjectNumber = value;
                RaisePropertyChanged(() => ProjectNumber);
            }
        }

        public decimal? WellVolume
        {
            get
            {
                return Assay.WellVolume;
            }

            set
            {
                if (Assay.WellVolume == value)
                {
                    return;
                }

                Assay.WellVolume = value;
                RaisePropertyChanged(() => WellVolume);
            }
        }

        public string PlatedBy
        {
            get
            {
                return Assay.PlatedBy;
            }

            set
            {
                if (Assay.PlatedBy == value)
                {
                    return;
                }

                Assay.PlatedBy = value;
                RaisePropertyChanged(() => PlatedBy);
            }
        }

        public DateTime? PlatedOn
        {
            get
            {
                return Assay.PlatedOn;
            }

            // Besides the date, a real change also stamps PlatedOnOffset with the current local
            // time and offset. Setting the same value leaves both unchanged.
            set
            {
                if (Assay.PlatedOn == value)
                {
                    return;
                }

                Assay.PlatedOn = value;
                Assay.PlatedOnOffset = DateTimeOffset.Now;
                RaisePropertyChanged(() => PlatedOn);
            }
        }

        public bool IsShowAdvancedOptionsEnabled
        {
            get
            {
                return _isShowAdvancedOptionsEnabled;
            }

            // Unlike the assay-backed properties, this raises a notification on every set, even
            // when the value is the same.
            set
            {
                _isShowAdvancedOptionsEnabled = value;
                RaisePropertyChanged(() => IsShowAdvancedOptionsEnabled);
            }
        }

        public bool ShowSoftwareVersion
        {
            // Hidden for templates, so the version is shown only for assays that are not
            // templates.
            get { return Assay.IsTemplate == false; }
        }

        public string SoftwareVersion
        {
            get { return Assay.SWVersion; }
        }

        public string FileVersion
        {
            get { return Assay.VersionStamp; }
        }

        public string AssayNotes
        {
            get { return _Notes; }
            // Writes the text to Assay.Notes as well, marks the assay as a user template and
            // clears the other template flag. Any data QC block that Initialize appended therefore
            // goes back into Assay.Notes too.
            set
            {
                if (_Notes == value)
                {
                    return;
                }

                _Notes = value;

                Assay.Notes = _Notes;
                Assay.IsUserTemplate = true;
                Assay.IsSeahorseTemplate = false;

                RaisePropertyChanged(() => AssayNotes);
            }
        }

        #region MEF Parts

        public List<Lazy<IAssaySettingPart, IExportOrderMap>> LazySettingsParts
        {
            // Returns a new list sorted by Metadata.ID on every read, or an empty list if nothing
            // was imported. Changes to the returned list have no effect on the import.
            get
            {
                if (_settingsPart == null)
                {
                    return new List<Lazy<IAssaySettingPart, IExportOrderMap>>();
                }

                return _settingsPart.OrderBy(s => s.Metadata.ID).ToList();
            }
            set
            {
                _settingsPart = value;
            }
        }

        public List<IAssaySettingPart> Settings
        {
            // Until an Assay exists this returns _settings, which is still null, and does not set
            // the flag, so a later read tries again. On the first read with an Assay, every
            // available part is initialized with it and the available parts are kept. Later reads
            // return that same list, even if the assay changes.
            get
            {
                if (_isInitialized || Assay == null)
                {
                    return _settings;
                }

                // The flag is set before the parts are initialized, so a part that reads Settings
                // during Initialize gets the current _settings instead of starting the build
                // again.
                _isInitialized = true;

                foreach (var lazy in LazySettingsParts)
                {
                    var settingsPart = lazy.Value;

                    if (settingsPart == null || !settingsPart.IsAvailable(Assay.Instrument, Assay.AppId))
                    {
                        continue;
                    }

                    settingsPart.Initialize(Assay);
                }

                _settings = LazySettingsParts.Select(lazy => lazy.Value).Where(p => p.IsAvailable(Assay.Instrument, Assay.AppId)).ToList();

                return _settings;
            }
        }

        public IAssaySettingPart EmailSettings
        {
            get
            {
                // Finds the part by its header text, ignoring case. It returns null before
                // Settings is built or when no part has that header.
                if (_isInitialized)
                {
                    return
                        Settings.FirstOrDefault(
                            x => x.Header.Equals("Email Notification", StringComparison.OrdinalIgnoreCase));
                }
                return null;
            }
        }

        public IAssaySettingPart AdvancedSettings
        {
            get
            {
                // Uses the same header lookup as EmailSettings, for the "Advanced" part.
                if (_isInitialized)
                {
                    return
                        Settings.FirstOrDefault(
                            x => x.Header.Equals("Advanced", StringComparison.OrdinalIgnoreCase));
                }
                return null;
            }
        }
        #endregion

        #endregion

        #region Instance Methods

        protected AssayGeneralSummaryViewModelBase()
        {
            Name = "Assay General Summary";

            // Prism keeps a strong reference to the handler, so the aggregator holds this instance
            // until Dispose unsubscribes.
            bool keepSubscriberReference = true;
            EventAggregator.GetEvent<PermissionChangedEvent>()
                .Subscribe(OnPermissionChangedEvent, keepSubscriberReference);

            // Sets the initial state of the advanced options before any permission change arrives.
            CheckPermissions();

            // Keeps AssayNotes from being null before Initialize runs.
            _Notes = "";
        }

        public override void Initialize(IXfeAssay xfeAssay)
        {
            base.Initialize(xfeAssay);
            // If Settings is first built here, its getter has already called Initialize on each
            // part, so each part is initialized twice on that call.
            foreach (var part in Settings)
            {
                part.Initialize(Assay);
            }

            // A WinForms RichTextBox turns the plain header and notes into RTF: Text is set and
            // Rtf is read back.
            var rtb = new RichTextBox();
            string rtf = "";
            try
            {
                // Runs only when the notes are non-empty and the assay is not a template. Null
                // notes give a null length, and the comparison is then false.
                if (Assay.DataQCNotes?.Length > 0 && !Assay.IsTemplate)
                {
                    string headerText = "\n<Data QC>\nUse Notes section of the Data Quality View to edit text below this line\n" ;
                    headerText +=  Assay.DataQCNotes;
                    rtb.Text = headerText;
                    // rtf is assigned last, so if anything throws, rtf stays empty and only the
                    // stored notes are shown.
                    rtf = rtb.Rtf;
                }
            }
            catch (Exception ex)
            {
                TraceHelper.WriteWarning("Initialize; Error while processing DataQCNotes: " + ex.Message);
            }

            _Notes = Assay.Notes + rtf;

            Refresh();
        }

        public override void Dispose()
        {
            try
            {
                // Reading Settings here can still build and initialize the parts if that has not
                // happened yet.
                if (Settings != null)
                {
                    foreach (var setting in Settings)
                    {
                        setting.Dispose();
                    }

                    Settings.Clear();
                }

                // Needed because the subscription keeps a strong reference. If a part's Dispose
                // throws first, this line is skipped, but base.Dispose still runs.
                EventAggregator.GetEvent<PermissionChangedEvent>().Unsubscribe(OnPermissionChangedEvent);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            base.Dispose();
        }

        public override void SelectionChanged()
        {
            base.SelectionChanged();
            // Only the notes are re-announced here. Other fields wait for Refresh.
            RaisePropertyChanged(() => AssayNotes);
        }

        public void Refresh()
        {
            // Announces the assay-backed fields again after the Assay changes. The version
            // properties and the settings are not included.
            RaisePropertyChanged(() => ProjectName);
            RaisePropertyChanged(() => PrincipalInvestigator);
            RaisePropertyChanged(() => ProjectNumber);
            RaisePropertyChanged(() => WellVolume);
            RaisePropertyChanged(() => PlatedBy);
            RaisePropertyChanged(() => PlatedOn);
            RaisePropertyChanged(() => AssayNotes);
            RaisePropertyChanged(() => IsQCAssay);
            RaisePropertyChanged(() => OCRTargetActivity);
        }

        private void OnPermissionChangedEvent(PermissionChangeEventArgs args)
        {
            CheckPermissions();
        }

        private void CheckPermissions()
        {
            try
            {
                // A missing security service counts as having no permission, so the advanced
                // options are disabled.
                if (SecurityService != null && SecurityService.CanDo(Permission.ChangeAssaySettings))
                {
                    IsShowAdvancedOptionsEnabled = true;
                }
                else
                {
                    IsShowAdvancedOptionsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private int _selectedSettingTabIndex;

        /// <summary>
        /// Raises a notification on every set, whether or not the index changes.
        /// </summary>
        public int SelectedSettingTabIndex
        {
            get { return _selectedSettingTabIndex; }
            set
            {
                _selectedSettingTabIndex = value;
                RaisePropertyChanged(() => SelectedSettingTabIndex);
            }
        }

        #endregion
    }
}
