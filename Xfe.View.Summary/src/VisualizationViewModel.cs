/*
 * Visualization entry for the summary, exported through MEF as both itself and IVisualization,
 * with a new instance per import. The constructor fixes its name, icon and ids, and locks it as a
 * single default view that cannot be closed or duplicated. Once MEF supplies the
 * AnalyzeSummaryViewModel, it becomes the shown ViewModel. Deserialize picks the old or current
 * SummaryView format from the view id, and Serialize writes a SummaryView built from this
 * instance.
 */
using System;
using System.ComponentModel.Composition;
using CommonServiceLocator;
using Telerik.Windows.Controls;
using MIRONO.Infrastructure.Interfaces;
using Xfe.View.AnalyzeBase.Data;
using Xfe.View.AnalyzeBase.Data.PreV2Data;
using Xfe.View.AnalyzeBase.ViewModel;
using MIRONO.Presentation.Abstraction;
using MIRONO.Presentation.Controls;
using Xfe.View.AnalyzeBase;

namespace Xfe.View.Summary
{
    [Export(typeof(VisualizationViewModel))]
    [Export(typeof(IVisualization))]
    [PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.NonShared)]
    public class VisualizationViewModel : VisualizationBaseViewModel
    {
        #region Privates
        private const string DefaultName = "Summary";
        private const string DefaultIcon = @"/XFE.Presentaion.Styles;component/Images/write_64.png";
        #endregion

        #region Constructors and Destructor

        public VisualizationViewModel() : base(DefaultName, DefaultIcon)
        {
            Id = 0;
            // Deserialize compares the incoming id with OldViewId to detect data saved in the old
            // format.
            ViewId = new Guid("F334855E-19DF-4D24-83BA-76D8B9CFA01E");
            OldViewId = PreV2Views.SummaryId;

            // Must enforce these, as these are default views and we want to prevent users from 
            // changing these reserved settings and doing unintendded operations
            CanClose = false;
            CanDuplicate = false;
            IsDefault = true;
            SingleInstance = true;
        }

        #endregion

        #region Imports

        /// <summary>
        /// The view model is NonShared, so each visualization gets its own instance.
        /// </summary>
        [Import]
        public AnalyzeSummaryViewModel VM { get; set; }

        #endregion

        #region Public methods

        public override void OnImportsSatisfied()
        {
            // Runs after MEF fills VM, so ViewModel is set only once the import exists.
            ViewModel = VM;
        }

        public override void Deserialize(Guid id, string data)
        {
            // Blank data leaves SessionData and Name unchanged.
            if (string.IsNullOrWhiteSpace(data))
                return;

            // The old-format branch converts the data and returns early, so Name is not taken from
            // old data.
            if (id == OldViewId)
            {
                var oldView = VisualizationBase.Deserialize<Xfe.View.AnalyzeBase.Data.PreV2Data.SummaryView>(data);
                SessionData = new SummaryView(oldView as Xfe.View.AnalyzeBase.Data.PreV2Data.SummaryView);
                return;
            }
            else
            {
                SessionData = VisualizationBase.Deserialize<SummaryView>(data);
            }

            if (SessionData != null && !string.IsNullOrWhiteSpace(SessionData.Name))
            {
                Name = SessionData.Name;
            }
        }

        public override string Serialize()
        {
            var sd = new SummaryView(this);
            return sd.Serialize<SummaryView>();
        }

        #endregion

        /// <summary>
        /// Reads through VM, so it is valid only after the import has been satisfied.
        /// </summary>
        public override Guid InstanceGuid => VM.InstanceGuid;
    }
}
