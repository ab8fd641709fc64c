/*
 * Shows per-well level data for O2 and pH, using the well table kept by WellDataViewModelBase and
 * exposing it as LevelData. Refresh clears the table, notifies LevelData and requests the O2 and
 * pH calculations. Each result goes through GetData, after which LevelData is notified again so
 * bindings reread the list. Normalization is hidden and turned off, and the export sheet is named
 * Raw.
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
    [Export(typeof(IVisualizationData))]
    [Export(typeof(LevelDataViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("2")]
    public class LevelDataViewModel : WellDataViewModelBase, IVisualizationData
    {
        #region Constructors

        public LevelDataViewModel()
        {
            Name = "Level Data";
            CanDoBackgroundCorrection = true;
            // LoadMultiplier is 2 here, and Refresh requests two calculations.
            LoadMultiplier = 2;
            ShowNormalize = false; 
            IsNormalized = false; // we can turn it on but there is weird behavior
        }

      

        #endregion

        #region Properties

        public List<WellData> LevelData
        {
            get
            {
                return WellData;
            }
        }
        #endregion

        #region Utilities

        public override void Refresh()
        {
            Clear();
            // Notifying right after Clear lets bindings show the emptied table before the new
            // results arrive.
            RaisePropertyChanged(() => LevelData);
            LoadData(CalculationType.O2);
            LoadData(CalculationType.pH);
        }

        protected override void GetData(Dictionary<int, List<MIRONO.Infrastructure.Interfaces.Services.IDataPoint>> data, CalculationType calculationType)
        {
            base.GetData(data, calculationType);
            // The base fills the shared well rows first, so this notification always follows the
            // update.
            RaisePropertyChanged(() => LevelData);
        }

        protected override int GetExportHeader(Infragistics.Documents.Excel.Worksheet sheet)
        {
            try
            {
                // Renames the main export sheet; if that fails, 1 is returned as the grid's start
                // row.
                sheet.Name = "Raw";
                return base.GetExportHeader(sheet);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return 1;
        }

        #endregion

        #region Event handlers

        public override void OnAssayWellAssignmentChanged(AssayWellAssignmentChangedEventArgs args)
        {
            // If this event does not apply to the view's assay, exit out
            if (Assay == null)
                return;

            if (args.AssayFileName != Assay.FileName)
                return;
            try
            {
                // The base pushes the well moves to the calculation service, and Refresh then
                // reloads both calculations.
                base.OnAssayWellAssignmentChanged(args);
                Refresh();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion

        string IVisualizationData.Icon
        {
            get { return base.Icon; }
        }
    }
}
