/*
 * Backs a plate-grid view in which one view model per plate well can be included in or excluded
 * from analysis. The numbered lines are the loading and editing part of the partial class.
 * SetAssay rebuilds the well view models and keeps each well's earlier exclusion and selection. It
 * then loads the calculation service, counts the valid rate spans and decides which data types may
 * be offered. The toggle and group-change methods edit well exclusion and then call Refresh, which
 * feeds the selected data type through calculators whose results come back through the
 * OnGroupRateData-style callbacks. InitializeView must run before Refresh can load anything,
 * because IsLoading is only cleared there.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommonServiceLocator;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Titration;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Views;
using MIRONO.Infrastructure.Model;
using MIRONO.Presentation.Controls;
using Xfe.View.Base.ViewModel;

namespace Xfe.View.AnalyzeBase
{
    /// <summary>
    /// Base ViewModel to display a XfePlate.
    /// Is composed of wells, that can be excluded.
    /// </summary>
    public abstract partial class AnalyzeBaseViewModel : ViewModelBase, IViewControl, IXfePlateGrid, ISecondaryWellRateData
    {
        #region OnMethods

        /// <summary>
        /// Attach data to this view
        /// </summary>
        /// <param name="assay"></param>
        public virtual void SetAssay(IXfeAssay assay)
        {
            // Any exception, including one from a null assay at the trace call, goes to
            // ExceptionHelper.ShowException and stops the rest of the load, so collections cleared
            // before the failure stay cleared.
            try
            {
                // The current view models are copied here because _wells is cleared and rebuilt
                // below; FixWellExclusion needs the copy to carry each well's exclusion and
                // selection over to the new view models.
                var oldWells = new ObservableCollection<IWellViewModel>(_wells);
                TraceHelper.WriteInfo("SetAssay; {0}", assay.Guid);
                Assay = assay as XfeAssay;

                RowCount = Assay.Plate.RowCount;
                ColumnCount = Assay.Plate.ColumnCount;
                _wellList = new List<Well>(Assay.Plate.Wells);
                // Every derived collection is emptied before LoadWells, so nothing from a previous
                // assay survives into the new one.
                CalculatedGroupData.Clear();
                WellRateData.Clear();
                SecondaryWellRateData.Clear();
                _wells.Clear();
                _measurementPeriods.Clear();
                _injections.Clear();

                LoadWells();
                // Runs after LoadWells, so a well's stored exclusion overrides the default that
                // LoadWells derives from its group.
                FixWellExclusion(Wells, oldWells);
                // Runs while GroupRateData still holds the previous rows; the collection is
                // cleared only a few steps later.
                FixGroupProperties(Assay);

                // On first use the service is located and the four calculators are created; on
                // later calls only the assay is reloaded, and the existing calculators are kept.
                if (CalculationService == null)
                    GetCalculatedData();
                else
                    CalculationService.LoadAssay(assay);

                // Only rate spans whose ValideRate compares equal to true are counted, so spans
                // with any other value are left out.
                _numValidMeasurements = 0;
                foreach (var rateSpan in AssayDataSet.RateSpans)
                    if (rateSpan.ValideRate == true)
                        _numValidMeasurements++;

                LoadMeasurementPeriods();

                GroupRateData.Clear();

                // The two branches remove different entries from AvailableDataTypes: this one
                // removes PercentileEnergy unconditionally, and the else branch removes the
                // NanodropPurityA260280 type and then decides PercentileEnergy through
                // PerNotAvailable.
                if (ConfigurationService.Get<bool>(ConfigurationSetting.IsNanodropEnabled))
                {
                    // Mark Pe as not available
                    var item = AvailableDataTypes.FirstOrDefault(x => x.CalculationType == CalculationType.PercentileEnergy);
                    if (item != null)
                        AvailableDataTypes.Remove(item);
                }
                else
                {
                    // Mark NANODROP as not available
                    var item = AvailableDataTypes.FirstOrDefault(x => x.CalculationType == CalculationType.NanodropPurityA260280);
                    if (item != null)
                        AvailableDataTypes.Remove(item);

                    // If either barcode is empty, PerNotAvailable is not assigned on this path and
                    // keeps the value it already had.
                    if (!String.IsNullOrEmpty(assay.PlateBarcode) && !String.IsNullOrEmpty(assay.CartridgeBarcode))
                    {
                        string plateType = BarcodeDecoder.GetPlateType(assay.PlateBarcode);
                        string cartridgeType = BarcodeDecoder.GetCartridgeType(assay.CartridgeBarcode);

                        // Without configuration files the decision comes from PlateService plus
                        // fixed rules on the barcode-derived types; with them it comes from the
                        // plate file and its Version.
                        if (FileManager.HasConfigurationFiles(assay) == false)
                        {
                            // This sets the starting value; the fixed rules below can only
                            // overwrite it, and the last rule that matches wins.
                            if (PlateService.IsPlateTypeAvailable(plateType))
                            {
                                PlateService.PerAvailability(plateType);
                                PerNotAvailable = !PlateService.PerAvailability(plateType);
                            }
                            else
                            {
                                PerNotAvailable = true;
                            }
                            if ((cartridgeType == "T") || (cartridgeType == "Q")) PerNotAvailable = true;
                            // A plate type outside this list forces PerNotAvailable to true; the S
                            // and J checks after it then override this result for their own cases.
                            if ((plateType != "F") && (plateType != "J") && (plateType != "R") && (plateType != "M") && (plateType != "V") && (plateType != "N") && (plateType != "O") && (plateType != "Q")) PerNotAvailable = true;
                            // Must stay after the list check: for example, plate type S on an
                            // Xfe24P instrument is first set to true because S is not listed, then
                            // set back to false here, even when the cartridge type is T.
                            if (plateType == "S")
                            {
                                if ((assay.Instrument == AppAndInstrumentLocator.Xfe24PHGuid) || (assay.Instrument == AppAndInstrumentLocator.Xfe24PGuid))
                                {
                                    PerNotAvailable = false;
                                }
                            }
                            // J is in the accepted list above, but this later check still forces
                            // it to unavailable.
                            if (plateType == "J") PerNotAvailable = true;
                        }
                        else
                        {
                            // A null plate file counts as unavailable; otherwise the plate's own
                            // PerAvailability is the starting value for the version rules.
                            var plate = FileManager.GetPlateFileFromAssay(assay);
                            if (plate == null)
                                PerNotAvailable = true;
                            else
                            {
                                PerNotAvailable = !(plate.PerAvailability);

                                // With Version 3.0 and plate type L the result is unavailable;
                                // from 3.1 upward the plate file's value stands.
                                if (plateType == "L" && plate.Version < 3.1)
                                    PerNotAvailable = true;
                                // For S the comparison is inclusive, so Version 3.1 still gets the
                                // instrument override, while 3.2 keeps the plate file's value.
                                if (plateType == "S" && plate.Version <= 3.1)
                                {
                                    if ((assay.Instrument == AppAndInstrumentLocator.Xfe24PHGuid) || (assay.Instrument == AppAndInstrumentLocator.Xfe24PGuid))
                                    {
                                        PerNotAvailable = false;
                                    }
                                }
                                if (plateType == "J" && plate.Version < 2.1)
                                    PerNotAvailable = true;
                            }
                        }
                    }

                    // Removal is the only effect here; nothing in this method adds
                    // PercentileEnergy back when PerNotAvailable is false.
                    if (PerNotAvailable)
                    {
                        // Mark Pe as not available
                        item = AvailableDataTypes.FirstOrDefault(x => x.CalculationType == CalculationType.PercentileEnergy);
                        if (item != null)
                            AvailableDataTypes.Remove(item);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }

        /// <summary>
        /// Wells are matched by Channel, not by position, and every old well is compared with every
        /// new one; on the first load the old collection is empty and nothing changes.
        /// </summary>
        protected static void FixWellExclusion(ObservableCollection<IWellViewModel> newWells, ObservableCollection<IWellViewModel> oldWells)
        {
            if (oldWells.Count > 0)
            {
                foreach (var oldWell in oldWells)
                {
                    foreach (var wellViewModel in newWells)
                    {
                        if (oldWell.Channel == wellViewModel.Channel)
                        {
                            wellViewModel.IsExcluded = oldWell.IsExcluded;
                            wellViewModel.IsSelected = oldWell.IsSelected;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Updates the group properties of the group rate data from the groups of the assay.
        /// </summary>
        /// <param name="assay"></param>
        private void FixGroupProperties(XfeAssay assay)
        {
            // The lookup can return null when the assay no longer has a group with that Id; null
            // is passed on to UpdateGroupProperties unchanged.
            foreach (var groupRateData in GroupRateData)
            {
                var group = assay.Groups.FirstOrDefault(i => i.Id == groupRateData.WellGroup.Id);
                groupRateData.UpdateGroupProperties(group);
            }
        }

        /// <summary>
        /// Refresh the values for this view
        /// </summary>
        public virtual void Refresh()
        {
            // Exceptions here go to HandleException instead of ShowException as in SetAssay.
            try
            {
                // Each guard makes the call a silent no-op; IsLoading stays set until
                // InitializeView clears it, so any refresh before initialization does nothing.
                if (!DoRefresh)
                    return;

                if (SelectedDataType == null)
                    return;

                if (IsLoading)
                    return;

                LoadData(SelectectedDisplayMode.SourceType, SelectedDataType.CalculationType);

                // The CV and mean values are computed only when measurement details are shown, and
                // always after LoadData has run.
                if (GroupSettings.ShowMeasurmentDetails)
                    CalculateCvMeanValues();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }


        /// <summary>
        /// Toggle all the wells in a row.
        /// </summary>
        public virtual void ToggleRow(int rowIdx)
        {
            // Starts as true and drops to false at the first well that is included, grouped and
            // not background; wells without a group or in a background group do not count.
            bool allExcluded = true;
            for (int col = 0; col < ColumnCount; ++col)
            {
                // rowIdx is 1-based and wells are stored row-major: with 12 columns, rowIdx 2 and
                // col 3 give 12 * 1 + 3 = 15.
                var idx = ColumnCount * (rowIdx - 1) + col;

                IWellViewModel well = Wells[idx];
                if ((well.IsExcluded == false) && (well.Group != null) && (well.Group.IsBackground == false))
                {
                    allExcluded = false;
                    break;
                }
            }

            // If any counted well was included, the whole row is excluded; only when all were
            // excluded is the row included again. Background wells and wells without a group are
            // left as they are.
            for (int col = 0; col < ColumnCount; ++col)
            {
                var idx = ColumnCount * (rowIdx - 1) + col;

                IWellViewModel well = Wells[idx];

                // can not exclude background wells
                if (well.Group != null && well.Group.IsBackground == false)
                    SetWellExclusion(well, (allExcluded == false));
            }

            // allExcluded == true means wells are being included again, which is the direction
            // CheckIfTitratesMustBeUnselected expects.
            CheckIfTitratesMustBeUnselected(allExcluded);

            Refresh();
        }

        /// <summary>
        /// Toggle all the wells in a column.
        /// </summary>
        public virtual void ToggleColumn(int columnIdx)
        {
            bool allExcluded = true;

            for (int row = 0; row < RowCount; ++row)
            {
                // columnIdx is 1-based: with 12 columns, row 2 and columnIdx 5 give 12 * 2 + 5 - 1
                // = 28.
                var idx = ColumnCount * row + columnIdx - 1;

                IWellViewModel well = Wells[idx];
                if ((well.IsExcluded == false) && (well.Group != null) && (well.Group.IsBackground == false))
                {
                    allExcluded = false;
                    break;
                }
            }

            for (int row = 0; row < RowCount; ++row)
            {
                var idx = ColumnCount * row + columnIdx - 1;

                IWellViewModel well = Wells[idx];

                // can not exclude background wells
                if (well.Group != null && well.Group.IsBackground == false)
                    SetWellExclusion(well, (allExcluded == false));
            }

            CheckIfTitratesMustBeUnselected(allExcluded);
            Refresh();
        }

        /// <summary>
        /// Toggle all the wells in the plate.
        /// </summary>
        public virtual void ToggleAll()
        {
            // Despite its name, this is true only when no grouped non-background well on the plate
            // is included; in that case every such well is included, and otherwise every such well
            // is excluded.
            var somethingExcluded = !Wells.Any(w => (w.IsExcluded == false) && (w.Group != null) && (w.Group.IsBackground == false));

            foreach (IWellViewModel well in Wells)
            {
                if (well.Group != null && well.Group.IsBackground == false)
                    SetWellExclusion(well, !somethingExcluded);
            }

            CheckIfTitratesMustBeUnselected(somethingExcluded);
            Refresh();
        }

        /// <summary>
        /// status true means wells were just included: an excluded compound is restored once none
        /// of its groups' wells is excluded. status false means wells were just excluded: an
        /// included compound is excluded and deselected once none of its groups' wells remains
        /// included.
        /// </summary>
        private void CheckIfTitratesMustBeUnselected(bool status)
        {
            if (Assay.AssayType != AssayType.Titration)
                return;

            // Maps group ordinals to the channels they hold; a well belongs to a compound when one
            // of the compound's group ordinals lists its Channel.
            var wellsByGroup = AssayHelper.GetWellsByGroup(Assay, null);

            if (status)
            {
                foreach (var titrateCompound in Assay.TitrateCompounds)
                {
                    if (titrateCompound.IsExcluded)
                    {
                        var anyWellExcluded = false;
                        foreach (var wellGroup in titrateCompound.AllGroups)
                        {
                            foreach (var wellViewModel in Wells)
                            {
                                if (wellsByGroup.ContainsKey(wellGroup.Ordinal) && wellsByGroup[wellGroup.Ordinal].Contains(wellViewModel.Channel) && wellViewModel.IsExcluded)
                                    anyWellExcluded = true;

                            }
                        }

                        if (anyWellExcluded == false)
                        {
                            titrateCompound.IsExcluded = false;
                        }
                    }

                }
            }
            else
            {
                foreach (var titrateCompound in Assay.TitrateCompounds)
                {
                    if (titrateCompound.IsExcluded == false)
                    {
                        // Starts as true, so a compound whose groups match no wells counts as
                        // fully excluded and is excluded here.
                        var allWellsExcluded = true;
                        foreach (var wellGroup in titrateCompound.AllGroups)
                        {
                            foreach (var wellViewModel in Wells)
                            {
                                if (wellsByGroup.ContainsKey(wellGroup.Ordinal) && wellsByGroup[wellGroup.Ordinal].Contains(wellViewModel.Channel) && wellViewModel.IsExcluded == false)
                                    allWellsExcluded = false;

                            }
                        }

                        if (allWellsExcluded)
                        {
                            titrateCompound.IsExcluded = true;
                            titrateCompound.IsSelected = false;
                        }
                    }

                }
            }
        }



        /// <summary>
        /// Method to initialize the view.
        /// </summary>
        public virtual void InitializeView(List<double> values, string label, double factor)
        {
            // Runs once until Reset clears Initilized, so repeated calls with new normalization
            // values are ignored.
            if (!Initilized)
            {
                _inializedMeasurementPeriods = false;
                Initilized = true;
                NormalizationValues.Clear();
                // When values is null, NormalizationValues stays empty, cell counts are not set
                // and _isNormalized keeps its previous value.
                if (values != null)
                {
                    NormalizationValues.AddRange(values);
                    SetCellCounts(values);
                    _isNormalized = true;
                }
                _normalizationLabel = label;
                _normalizationFactor = factor;
                // IsLoading must be cleared before Refresh, or Refresh returns without loading
                // data.
                IsLoading = false;
                RefreshWellNormalizationStatus();
                Refresh();
                // The icon is only ever made visible here, never hidden.
                if (AssayHelper.IsHypoxiaAssay(Assay) && isCompliance)
                    HypoxiaIconVisibility = Visibility.Visible;
            }
        }



        /// <summary>
        /// Clears the flag alone; the next InitializeView call then redoes the normalization setup
        /// and the refresh.
        /// </summary>
        public void Reset()
        {
            Initilized = false;
        }

        #endregion

        /// <summary>
        /// Method to load well data
        /// </summary>
        protected void LoadWells()
        {
            LoadWells(_wells);
        }

        /// <summary>
        /// Method to reload the calibrations
        /// </summary>
        private void ReloadWellsCalibration()
        {
            ReloadWellsCalibration(_wells);
        }

        /// <summary>
        /// Changes the Well Group assignement and update the well idx with the new data
        /// </summary>
        /// <param name="CurrentGroupOrdinal">The well current group ordinal</param>
        /// <param name="NewGroupOrdinal">The well new group ordinal</param>
        /// <param name="WellIndex">The plate index of the well</param>
        public virtual void ChangeWellGroupAssignement(int CurrentGroupOrdinal, int NewGroupOrdinal, int WellIndex)
        {
            lock (LockObject)
            {
                if (Wells.Count == 0)
                    return;

                // A fresh view model replaces the old one, and group ordinal -1 means excluded,
                // matching the rule LoadWells uses.
                WellViewModel wellViewModel = new WellViewModel(Assay, Assay.Plate.Wells[WellIndex], WellDisplayMode);
                wellViewModel.IsSelected = false;
                if (NewGroupOrdinal == -1)
                    wellViewModel.IsExcluded = true;
                else
                    wellViewModel.IsExcluded = false;
                wellViewModel.PreviousGroupOrdinal = CurrentGroupOrdinal;
                // The flag is carried over only to the primary well; the secondary view model
                // below does not get it.
                wellViewModel.WellFlag = Wells[WellIndex].WellFlag;

                // Calibration entries are copied into new objects, so the old and new view models
                // share no entry.
                for (int i = 0; i < Wells[WellIndex].CalibrationData.Count; ++i)
                {
                    wellViewModel.CalibrationData.Add(new MIRONO.Infrastructure.Interfaces.AnalyteCalibrationData()
                    {
                        Analyte = Wells[WellIndex].CalibrationData[i].Analyte,
                        Quality = Wells[WellIndex].CalibrationData[i].Quality
                    });
                }

                // Removing and inserting at the same index keeps the well's position, which the
                // row-major index arithmetic in the toggle methods relies on.
                Wells.RemoveAt(WellIndex);
                Wells.Insert(WellIndex, wellViewModel);

                // SecondaryWells is rebuilt the same way and must hold at least WellIndex + 1
                // items, just like Wells and Assay.Plate.Wells.
                var secondaryWellViewModel = new WellViewModel(Assay, Assay.Plate.Wells[WellIndex], WellDisplayMode);
                secondaryWellViewModel.IsSelected = false;
                if (NewGroupOrdinal == -1)
                    secondaryWellViewModel.IsExcluded = true;
                else
                    secondaryWellViewModel.IsExcluded = false;
                secondaryWellViewModel.PreviousGroupOrdinal = CurrentGroupOrdinal;

                for (int i = 0; i < SecondaryWells[WellIndex].CalibrationData.Count; ++i)
                {
                    secondaryWellViewModel.CalibrationData.Add(new MIRONO.Infrastructure.Interfaces.AnalyteCalibrationData()
                    {
                        Analyte = SecondaryWells[WellIndex].CalibrationData[i].Analyte,
                        Quality = SecondaryWells[WellIndex].CalibrationData[i].Quality
                    });
                }
                SecondaryWells.RemoveAt(WellIndex);
                SecondaryWells.Insert(WellIndex, secondaryWellViewModel);
            }
        }

        /// <summary>
        /// Load the flags and possible flags from the assay
        /// </summary>
        public virtual void LoadFlagsFromAssay()
        {
            // Each flag key of the assay is passed to SetFlag with the same two fixed arguments.
            foreach (var wellFlag in Assay.AssayDataSet.WellFlags.Keys)
            {
                SetFlag(wellFlag, true, false);
            }
        }

        /// <summary>
        /// Method to load well data
        /// </summary>
        protected void LoadWells(ObservableCollection<IWellViewModel> wells)
        {
            lock (LockObject)
            {
                wells.Clear();

                // One view model per plate well is added in plate order, so an index into Wells
                // matches an index into Assay.Plate.Wells. The toggle methods treat that order as
                // row-major.
                foreach (Well well in Assay.Plate.Wells)
                {
                    WellViewModel wellViewModel = new WellViewModel(Assay, well, WellDisplayMode);
                    wellViewModel.IsSelected = false;

                    // A well with no parent group, or whose group ordinal is -1, starts out
                    // excluded.
                    if ((well.ParentGroup == null) || well.ParentGroup.Ordinal == -1)
                    {
                        wellViewModel.IsExcluded = true;
                    }
                    else
                    {
                        wellViewModel.IsExcluded = false;
                    }

                    wells.Add(wellViewModel);
                }

                // Flags and the IsBackgroundAvailable notification come after the primary wells
                // are built but before the secondary wells exist.
                LoadFlagsFromAssay();

                RaisePropertyChanged(() => IsBackgroundAvailable);

                foreach (string analytename in AssayDataSet.AnalyteCalibrationsByAnalyteName.Keys)
                {
                    AnalyteCalibration analyteCalibration = AssayDataSet.AnalyteCalibrationsByAnalyteName[analytename];

                    // The channel counter restarts for each analyte and runs across all LED groups
                    // in turn. For example, two status lists of four entries each give channels 0
                    // to 7, and every well in that range gets one entry per analyte.
                    int channel = 0;
                    // The outer loop is bounded by LedValues.Count but reads LedStatusValues[j],
                    // so LedStatusValues must have at least as many lists as LedValues has items.
                    for (int j = 0; j < analyteCalibration.LedValues.Count; ++j)
                    {
                        for (int i = 0; i < analyteCalibration.LedStatusValues[j].Count; ++i)
                        {
                            var wellViewModel = wells.FirstOrDefault(w => w.Channel == channel);

                            if (wellViewModel != null)
                            {
                                // is not binidng but we want to change collection later
                                wellViewModel.CalibrationData.Add(new MIRONO.Infrastructure.Interfaces.AnalyteCalibrationData
                                {
                                    Analyte = analytename,
                                    Quality = (int)analyteCalibration.LedStatusValues[j][i]
                                });
                            }

                            channel++;
                        }
                    }
                }

                //Now we do the secondary wells

                SecondaryWells.Clear();

                // The secondary wells are separate view model instances with the same initial
                // exclusion rule, and they get the same calibration data as the primaries.
                foreach (Well well in Assay.Plate.Wells)
                {
                    var wellViewModel = new WellViewModel(Assay, well, WellDisplayMode);
                    wellViewModel.IsSelected = false;

                    if ((well.ParentGroup == null) || well.ParentGroup.Ordinal == -1)
                    {
                        wellViewModel.IsExcluded = true;
                    }
                    else
                    {
                        wellViewModel.IsExcluded = false;
                    }

                    SecondaryWells.Add(wellViewModel);
                }

                foreach (string analytename in AssayDataSet.AnalyteCalibrationsByAnalyteName.Keys)
                {
                    AnalyteCalibration analyteCalibration = AssayDataSet.AnalyteCalibrationsByAnalyteName[analytename];

                    int channel = 0;
                    for (int j = 0; j < analyteCalibration.LedValues.Count; ++j)
                    {
                        for (int i = 0; i < analyteCalibration.LedStatusValues[j].Count; ++i)
                        {
                            var wellViewModel = SecondaryWells.FirstOrDefault(w => w.Channel == channel);

                            if (wellViewModel != null)
                            {
                                // is not binidng but we want to change collection later
                                wellViewModel.CalibrationData.Add(new MIRONO.Infrastructure.Interfaces.AnalyteCalibrationData
                                {
                                    Analyte = analytename,
                                    Quality = (int)analyteCalibration.LedStatusValues[j][i]
                                });
                            }

                            channel++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Method to reload the calibrations of the given wells
        /// </summary>
        protected void ReloadWellsCalibration(ObservableCollection<IWellViewModel> wells)
        {
            lock (LockObject)
            {
                // Returns before clearing, so with no assay the existing calibration data is left
                // untouched.
                if (Assay == null)
                    return;

                // Clearing everything first means each reload leaves one entry per analyte instead
                // of adding to the old ones.
                foreach (var wellViewModel in wells)
                {
                    if (wellViewModel.CalibrationData != null)
                        wellViewModel.CalibrationData.Clear();
                }

                foreach (string analytename in AssayDataSet.AnalyteCalibrationsByAnalyteName.Keys)
                {
                    AnalyteCalibration analyteCalibration = AssayDataSet.AnalyteCalibrationsByAnalyteName[analytename];

                    int channel = 0;
                    for (int j = 0; j < analyteCalibration.LedValues.Count; ++j)
                    {
                        for (int i = 0; i < analyteCalibration.LedStatusValues[j].Count; ++i)
                        {
                            var wellViewModel = wells.FirstOrDefault(w => w.Channel == channel);

                            if (wellViewModel != null)
                            {
                                // is not binidng but we want to change collection later
                                wellViewModel.CalibrationData.Add(new MIRONO.Infrastructure.Interfaces.AnalyteCalibrationData
                                {
                                    Analyte = analytename,
                                    Quality = (int)analyteCalibration.LedStatusValues[j][i]
                                });
                            }

                            channel++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Empty by default; it does something only in derived classes that override it.
        /// </summary>
        protected virtual void GetWellDataForMeasurementPeriod()
        {

        }

        public virtual void GetCalculatedData()
        {
            // Each of the four consumers stores its own GetCalculator result, so each can be set
            // up through LoadCalculator separately.
            CalculationService = ServiceLocator.Current.GetInstance<IAssayCalculationService>();
            CalculationService.LoadAssay(Assay);

            _groupRateCalculationService = CalculationService.GetCalculator();
            _wellRateCalculationService = CalculationService.GetCalculator();
            _secondaryWellRateCalculationService = CalculationService.GetCalculator();
            _levelCalculationService = CalculationService.GetCalculator();
        }


        protected virtual void LoadData(SourceType source, CalculationType dataType)
        {
            // Checks IsInitialized, a different member from the Initilized flag that
            // InitializeView sets.
            if (!IsInitialized)
                return;
            // Group rates load before well rates; LoadWellRateData also brings the secondary
            // wells' exclusion in line with the primaries.
            LoadGroupRateData(dataType);
            LoadWellRateData(dataType);
            ErrorMessage = String.Empty;
            OnDataSelectionChange();
        }

        private void LoadGroupRateData(CalculationType dataType)
        {
            LoadCalculator(_groupRateCalculationService, SourceType.Group, dataType);
            // The result arrives through the OnGroupRateData callback, not as a return value.
            _groupRateCalculationService.GetData(OnGroupRateData);
        }

        protected void LoadWellRateData(CalculationType dataType)
        {
            LoadCalculator(_wellRateCalculationService, SourceType.Well, dataType);
            _wellRateCalculationService.GetData(OnWellRateData);

            //Update the exclude status of secondary wells based on the exclude status of primaries

            if (UseSecondaryValues)
            {
                // Runs only when both collections have the same length; the loop itself counts
                // Assay.Plate.Wells, so the plate's well count must match as well.
                if ((Assay != null) && (Wells != null) && (SecondaryWells != null) && (Wells.Count == SecondaryWells.Count))
                {
                    for (int i = 0; i < Assay.Plate.Wells.Count; ++i)
                    {
                        var exclstatus = Wells[i].IsExcluded;

                        // Both branches leave the secondary well with the primary's exclusion; for
                        // background wells the primary is also set to its own current value.
                        if (Assay.Plate.Wells[i].IsBackground)
                        {
                            Wells[i].IsExcluded = exclstatus;
                            SecondaryWells[i].IsExcluded = exclstatus;
                        }
                        else
                        {
                            SecondaryWells[i].IsExcluded = Wells[i].IsExcluded;
                        }
                    }
                }

                // The secondary calculator is reloaded only when its calculation type differs from
                // the primary one; when they are equal, no secondary data is requested here.
                if (dataType != SecondaryCalculationType.CalculationType)
                {
                    LoadCalculatorForSecondaryWells(_secondaryWellRateCalculationService, SourceType.Well, SecondaryCalculationType.CalculationType);
                    _secondaryWellRateCalculationService.GetData(OnSecondaryWellRateData);
                }
            }
        }
    }
}
