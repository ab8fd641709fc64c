/*
 * Shows one row per well and measurement with its OCR, ECAR and PER rates. The rows come from
 * three successive loads that all add to the base class's WellData list, which RateData exposes.
 * Each load's result passes through GetData, which raises RateData changed, so the grid updates
 * after every pass. Exports name the sheet "Rate", and a well assignment change for the same assay
 * file triggers a full reload.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;

using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Assay;

namespace Xfe.View.Data.ViewModel
{
    /// <summary>
    /// The rate data tab: one row per well and measurement with its OCR, ECAR and PER.
    /// </summary>
    [Export(typeof(IVisualizationData))]
    [Export(typeof(RateDataViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("1")]
    public class RateDataViewModel : WellDataViewModelBase, IVisualizationData
    {
        public RateDataViewModel()
        {
            Name = "Rate Data";
            CanDoBackgroundCorrection = true;
            // Three passes, OCR, ECAR and PER, so the progress bound is three times the point count.
            LoadMultiplier = 3;
        }

        public List<WellData> RateData
        {
            get { return WellData; }
        }

        public override void Refresh()
        {
            // Clearing first keeps the three loads from adding to rows of an earlier refresh;
            // raising the change right away lets bindings show the empty list.
            Clear();
            RaisePropertyChanged(() => RateData);
            // Exactly three loads, matching a LoadMultiplier of 3.
            LoadData(CalculationType.Ocr);
            LoadData(CalculationType.Ecar);
            LoadData(CalculationType.Per);
        }

        protected override void GetData(Dictionary<int, List<MIRONO.Infrastructure.Interfaces.Services.IDataPoint>> data, CalculationType calculationType)
        {
            // Raised after the base stores the rows, so bindings read the updated list.
            base.GetData(data, calculationType);
            RaisePropertyChanged(() => RateData);
        }

        protected override int GetExportHeader(Infragistics.Documents.Excel.Worksheet sheet)
        {
            try
            {
                sheet.Name = "Rate";
                return base.GetExportHeader(sheet);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            // When naming the sheet or writing the header fails, 1 is returned in place of the
            // base result.
            return 1;
        }

        public override void OnAssayWellAssignmentChanged(AssayWellAssignmentChangedEventArgs args)
        {
            // Events are matched by file name, and those for other assay files are ignored before
            // any work starts.
            if (Assay == null || args.AssayFileName != Assay.FileName)
                return;
            try
            {
                base.OnAssayWellAssignmentChanged(args);
                // Rate rows carry group names, so regrouping needs a full reload.
                Refresh();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        string IVisualizationData.Icon
        {
            get { return base.Icon; }
        }
    }
}
