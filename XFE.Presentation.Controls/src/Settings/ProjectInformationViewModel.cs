/*
 * Exposes a project name, number and principal investigator as bindable properties for an assay
 * settings view, reading and writing them directly on an assay object. Initialize must supply that
 * assay before any of the three properties is used, because every accessor goes through it.
 * Setters skip unchanged values and raise change notification only when a value actually changes.
 * Header gives a fixed title, and IsAvailable accepts every instrument and application id.
 */
using Microsoft.Practices.Prism.ViewModel;
using System;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;

namespace MIRONO.Presentation.Controls.Settings
{
    public class ProjectInformationViewModel : NotificationObject, IAssaySettingPart, IDisposable
    {
        /// <summary>
        /// Set only by Initialize; the properties keep no copy of their own, so edits land on this
        /// assay immediately.
        /// </summary>
        private IXfeAssay _assay;
        #region Implementation of IAssaySettingPart

        public string Header
        {
            get { return "Project Information"; }
        }

        public bool IsAvailable(Guid instrument, Guid appId)
        {
            return true;
        }

        #endregion

        #region Properties

        public string ProjectName
        {
            get { return _assay.ProjectName; }
            set
            {
                // An equal value returns early without notifying, so setting the same name twice
                // raises at most one PropertyChanged.
                if (_assay.ProjectName == value)
                    return;
                _assay.ProjectName = value;
                RaisePropertyChanged(() => ProjectName);
            }
        }

        public string ProjectNumber
        {
            get { return _assay.ProjectNumber; }
            set
            {
                if (_assay.ProjectNumber == value)
                    return;
                _assay.ProjectNumber = value;
                RaisePropertyChanged(() => ProjectNumber);
            }
        }

        /// <summary>
        /// The property is exposed as PrincipleInvestigator but reads and writes the assay's
        /// PrincipalInvestigator, so bindings must use the former spelling.
        /// </summary>
        public string PrincipleInvestigator
        {
            get { return _assay.PrincipalInvestigator; }
            set
            {
                if (_assay.PrincipalInvestigator == value)
                    return;
                _assay.PrincipalInvestigator = value;
                RaisePropertyChanged(() => PrincipleInvestigator);
            }
        }
        #endregion

        public void Dispose()
        {
        }
        /// <summary>
        /// Swapping the assay here raises no change notification, so existing bindings only show
        /// new values once they are re-read.
        /// </summary>
        public void Initialize(IXfeAssay assay)
        {
            _assay = assay;
        }
    }
}
