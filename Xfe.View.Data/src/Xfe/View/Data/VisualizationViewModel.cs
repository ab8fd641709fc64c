/*
 * Exposes the data view as an MEF-exported visualization that wraps an imported DataViewModel and
 * handles its saving and restoring. Serialize captures the current tab state as a DataViewData.
 * Deserialize turns stored text back into SessionData, converting the older DataView format when
 * the stored view ID is the old one, and InitializeView then applies that SessionData to the
 * DataViewModel before base initialization. The instance GUID is taken from the wrapped view
 * model, so both report the same identity.
 */
using System;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using MIRONO.Infrastructure.Interfaces;
using Xfe.View.AnalyzeBase.ViewModel;
using Xfe.View.AnalyzeBase;

namespace Xfe.View.Data
{
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(VisualizationViewModel))]
    [Export(typeof(IVisualization))]
    public class VisualizationViewModel : VisualizationBaseViewModel
    {
        private const string DefaultName = "Data";
        private const string DefaultIcon = "/MIRONO.Presentation.Styles;component/Images/write_64.png";

        [Import]
        public DataViewModel VM { get; set; }

        public override Guid InstanceGuid => VM.InstanceGuid;

        public VisualizationViewModel() : base(DefaultName, DefaultIcon)
        {
            Id = 80;
            ViewId = new Guid("76455276-2BAA-4581-89CC-09D1A0D6C5AA");
            OldViewId = PreV2Views.DataViewTab;
            CanClose = true;
            IsDefault = false;
            SingleInstance = false;
        }

        public override void OnImportsSatisfied()
        {
            // Runs after MEF has set VM, making the imported DataViewModel the view model this
            // visualization presents.
            ViewModel = VM;
        }

        public override void InitializeView(List<double> values, string label, double factor)
        {
            if (IsInitialized)
                return;

            if (SessionData != null)
            {
                // Session data of another type, or none, leaves the view model's tabs at their
                // current settings.
                DataViewData data = SessionData as DataViewData;
                if (data != null)
                {
                    data.LoadDataView(VM, values, factor);
                    VM.SelectedTabIndex = data.ActiveTab;
                }
            }

            base.InitializeView(values, label, factor);
        }

        public override void Deserialize(Guid id, string data)
        {
            // Empty or whitespace input leaves SessionData unchanged.
            if (string.IsNullOrWhiteSpace(data))
                return;

            if (id == OldViewId)
            {
                // Old format: parsed as the pre-V2 DataView and converted; unlike the current
                // format below, its name is not copied into Name.
                IVisualizationBase temp = AnalyzeBase.Data.VisualizationBase.Deserialize<AnalyzeBase.Data.PreV2Data.DataView>(data);
                SessionData = new DataViewData(temp as AnalyzeBase.Data.PreV2Data.DataView);
            }
            else
            {
                SessionData = AnalyzeBase.Data.VisualizationBase.Deserialize<DataViewData>(data);
                Name = SessionData.Name;
            }

        }

        public override string Serialize()
        {
            // Snapshots the live tab state through the DataViewData constructor that reads this
            // object's DataViewModel.
            return new DataViewData(this).Serialize<DataViewData>();
        }
    }
}
