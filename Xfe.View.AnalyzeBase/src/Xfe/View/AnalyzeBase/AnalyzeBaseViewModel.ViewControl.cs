/*
 * Implements the view-control side of an analysis view model: permission checks for the toolbar
 * commands, handlers that mostly end in Refresh, and the mapping of select, highlight, toggle and
 * exclude requests between well keys and group keys. The mapping depends on whether
 * SelectectedDisplayMode shows wells or groups. Bulk setters push per-well values into Wells by
 * list position, and SetFlag keeps the domain well, its view model and the assay's WellFlags
 * dictionary in step. Most entry points catch exceptions and pass them to ExceptionHelper instead
 * of throwing, so a failure part-way leaves the changes made before it in place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;

using MIRONO.Client.Domain.Controls;

using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Views;
using MIRONO.Infrastructure.Model;
using MIRONO.Presentation.Controls;
using MIRONO.Presentation.Controls.GroupList;
using Xfe.View.Base.ViewModel;

namespace Xfe.View.AnalyzeBase
{
    /// <summary>
    /// The Base View model class for ECAR, OCR, SnapShot, Ph.
    /// </summary>
    public abstract partial class AnalyzeBaseViewModel : ViewModelBase, IViewControl, IXfePlateGrid, ISecondaryWellRateData
    {
        /// <summary>
        /// Static, so one lock object is shared by every instance of every derived view model, not
        /// one per view.
        /// </summary>
        private static object DataLock = new object();
        /// <summary>
        /// Protected and static, so derived view models that lock on it serialize across all
        /// instances.
        /// </summary>
        protected static object LockObject = new object();
        /// <summary>
        /// A separate static lock, so work on secondary wells does not contend with LockObject.
        /// </summary>
        protected static object SecondaryWellsLockObject = new object();

        /// <summary>
        /// Returns the upper Y-axis bound over series that are not excluded and have data. In group
        /// mode each point's DataError2 is added so error bars fit. Null or empty input gives 0.
        /// Values at or above 1, or at or below -1, are rounded up to a multiple of 0.5: 2.3 gives
        /// Ceiling(4.6) * 0.5 = 2.5, and 2.5 stays 2.5.
        /// </summary>
        protected double GetAutoMaxY(IList<IChartGroup> series)
        {
            double maxY = 0;
            try
            {
                if (series != null && series.Any())
                {

                    //remove any excluded series from the list of series
                    IList<IChartGroup> includedSeries = series
                        .Where(s => !s.IsExcluded && s.Data != null && s.Data.Count > 0)
                        .ToList()
                        ;

                    // When every series is excluded or empty the list is empty, and the Max call
                    // below throws; the catch reports it and 0 is returned.
                    if (includedSeries == null)
                        return maxY;

                    //Get the max amoung visible groups
                    maxY = includedSeries.Max(p => p.Data.Max(d => d.Data2 + (SelectectedDisplayMode.SourceType == SourceType.Well ? 0 : d.DataError2)));
                }

                // Values strictly between -1 and 1 are returned unrounded, so a maximum of 0.3
                // keeps the axis at 0.3 instead of jumping to 0.5.
                if (maxY < 1 && maxY > -1)
                    return maxY;

                //Round Y-axis up to nearest 0.5
                maxY = Math.Ceiling(maxY / 0.5) * 0.5;
            }
            catch (Exception ex)
            {
                // After a failure the value computed so far is still returned, so callers always
                // get a number.
                ExceptionHelper.HandleException(ex);
            }

            return maxY;
        }

        protected virtual void Publish()
        {
        }
        /// <summary>
        /// Resolves a link template such as "{_ViewName}" by taking the text between the braces and
        /// looking it up with GetLocalProperty. The pattern is greedy, so it spans from the first
        /// '{' to the last '}'. Only the first match is used, and null is returned when the link
        /// has no braces.
        /// </summary>
        protected virtual string GetProperty(string link)
        {
            string propertyValue = null;
            try
            {
                string[] matches = RegexHelper.GetAllMatches(link, @"(?<=\{).*(?=\})");
                if (matches != null && matches.Length > 0)
                {
                    propertyValue = GetLocalProperty(matches[0]);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return propertyValue;
        }

        /// <summary>
        /// Keys starting with an underscore are answered from the view model's own state. Any other
        /// key is read by name from Assay through ReflectionHelper and cast to string, so that
        /// property must hold a string or be null.
        /// </summary>
        protected virtual string GetLocalProperty(string key)
        {
            string value;
            switch (key)
            {
                case "_ViewName":
                    value = Name;
                    break;
                case "_Analyte2":
                    // Gives "PPR" when the selected calculation type is Ocr, and "ECAR" for every
                    // other type.
                    value = SelectedDataType.CalculationType == CalculationType.Ocr ? "PPR" : "ECAR";
                    break;
                case "_Normalization":
                    value = IsNormalized ? "On" : "Off";
                    break;
                case "_Baseline":
                    // Lists each baseline point's DisplayName followed by ", ", so points A and B
                    // give "On: A, B, ". With no baseline point it gives "Off".
                    value = _availableBaseLinePoints.Any(b => b.IsBaseline)
                        ? _availableBaseLinePoints.Where(b => b.IsBaseline).Aggregate("On: ",
                            (current, b) => current + (b.DisplayName + ", "))
                        : "Off";
                    break;
                case "_BackgroundCorrection":
                    value = IsBackgroundCorrectionOn ? "On" : "Off";
                    break;
                case "_Measurement":
                    // The measurement number uses invariant culture, so it is formatted the same
                    // on every machine.
                    value = SelectedMeasurementNumber.ToString(CultureInfo.InvariantCulture);
                    break;
                case "_Rate":
                    value = SelectedDataType.Description;
                    break;
                case "_ErrorCorrection":
                    value = SelectedErrorCorrection.ToString();
                    break;
                case "_TimeStamp":
                    // The "g" pattern is the current culture's short date and short time, taken at
                    // the moment of the call.
                    value = DateTime.Now.ToString("g");
                    break;
                default:
                    value = (string)ReflectionHelper.GetPropertyValue(Assay, key);
                    break;
            }

            return value;
        }

        /// <summary>
        /// The base returns no image; derived views override this to supply one.
        /// </summary>
        protected virtual byte[] GetImage(string name, int width, int height)
        {
            return null;
        }

        public Action<object> OnSelectionChange { get; private set; }

        /// <summary>
        /// Recalculates first and then raises change notifications for the baseline properties, so
        /// bindings read values that match the new selection. Unlike most handlers here, errors are
        /// shown to the user through ShowException.
        /// </summary>
        public virtual void SelectionChanged(object args)
        {
            try
            {
                Refresh();
                RaisePropertyChanged(() => BaselineState);
                RaisePropertyChanged(() => BaselineRateOn);
                RaisePropertyChanged(() => BaselineGroupOn);

            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
          
        }

        public RelayCommand RefreshCalculationCommand { get; private set; }

        /// <summary>
        /// Each Can* method follows this pattern: it is true only when a SecurityService exists and
        /// grants the permission, and a missing service or a thrown exception leaves the command
        /// disabled.
        /// </summary>
        public virtual bool CanRefreshCalculation(object arg)
        {
            bool result = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.EditAdHocBaseline)) result = true;
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }

            return result;
        }

        /// <summary>
        /// Recomputes the view with the current settings; nothing else is changed.
        /// </summary>
        public virtual void ExecuteRefreshCalculation(object arg)
        {
            try
            {
                Refresh();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public RelayCommand ToggleNormalizationCommand { get; private set; }

        public virtual bool CanToggleNormalization(object arg)
        {
            bool result = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.UseNormalizeOptions)) result = true;
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }

            return result;
        }

        /// <summary>
        /// The command does not change IsNormalized here; it only recalculates with whatever value
        /// the flag already holds.
        /// </summary>
        public virtual void ExecuteToggleNormalization(object arg)
        {
            try
            {
                Refresh();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public RelayCommand ShowGroupOptionsDialogCommand { get; private set; }
    
        public virtual bool CanShowGroupOptionsDialog(object arg)
        {
            bool result = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.GroupingDialog)) result = true;
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }

            return result;
        }

        /// <summary>
        /// Flips the visibility of the group settings panel. CV and mean values are recalculated
        /// whenever measurement details are enabled, whether the panel is opening or closing.
        /// </summary>
        public virtual void ExecuteShowGroupOptionsDialog(object arg)
        {
            try
            {
                ShowGroupSettings = !ShowGroupSettings;
                if (GroupSettings.ShowMeasurmentDetails)
                    CalculateCvMeanValues();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public RelayCommand SendToSummaryCommand { get; private set; }

        public virtual bool CanSendToSummary(object arg)
        {
            bool result = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.SendPlateInfo))
                    result = true;
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }

            return result;
        }

        /// <summary>
        /// With no argument, the derived Publish override decides what to send. Otherwise the
        /// argument is rendered as a FrameworkElement to a bitmap at 96 DPI and published as
        /// SummaryData for the current assay, with no page.
        /// </summary>
        public virtual void ExecuteSendToSummary(object arg)
        {
            try
            {
                if (arg == null)
                {
                    Publish();
                }
                else
                {
                    BitmapSource image =
                        XfeHelper.GetBitmapImageOfUserControl(arg as FrameworkElement, 96, 96);

                    SummaryData summaryData = new SummaryData()
                    {
                        AssayId = Assay.Guid,
                        Page = null,
                        Image = image
                    };

                    EventAggregator.GetEvent<NewSummaryDataEvent>().Publish(summaryData);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// The key is read according to type: a group ordinal for Group, otherwise a well channel.
        /// A group key in group mode selects that group. In well mode it selects each well in that
        /// group. A well key in well mode selects the well, and in group mode it selects the group
        /// the well belongs to.
        /// </summary>
        public void Select(SourceType type, int key, bool onOff)
        {
            try
            {
                if (type == SourceType.Group)
                {
                    if (SelectectedDisplayMode.SourceType == SourceType.Group)
                    {
                        GroupSelection(key, onOff, true);
                    }
                    else
                    {
                        // The key is bounded by the number of wells even when it is a group
                        // ordinal; a larger ordinal selects nothing.
                        if (Wells.Count > key)
                        {
                            foreach (IWellViewModel well in Wells)
                            {
                                if (well.Group != null && well.Group.Ordinal == key)
                                    WellSelection(well.Channel, onOff);
                            }
                        }
                    }
                }
                else if (SelectectedDisplayMode.SourceType == SourceType.Well)
                {
                    WellSelection(key, onOff);
                }
                else
                {
                    // Every well whose channel equals the key is checked, and each one that has a
                    // group causes that group to be selected.
                    if (Wells.Count > key)
                    {
                        foreach (IWellViewModel well in Wells)
                        {
                            if (well.Group != null && well.Channel == key)
                                GroupSelection(well.Group.Ordinal, onOff, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Mirrors Select, except that a well key always goes to WellHighlight, whatever the
        /// display mode.
        /// </summary>
        public void Highlight(SourceType type, int key, bool onOff)
        {
            try
            {
                if (type == SourceType.Group)
                {
                    if (SelectectedDisplayMode.SourceType == SourceType.Group)
                    {
                        GroupHighlight(key, onOff, true);
                    }
                    else
                    {
                        if (Wells.Count > key)
                        {
                            // MultiSeriesHighlight stays true while the group's wells are
                            // highlighted one by one, and is reset afterwards.
                            MultiSeriesHighlight = true;
                            foreach (IWellViewModel well in Wells)
                            {
                                if (well.Group != null && well.Group.Ordinal == key)
                                    WellHighlight(well.Channel, onOff);
                            }
                            MultiSeriesHighlight = false;
                        }
                    }
                }
                else
                {
                    WellHighlight(key, onOff);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// For a group, GroupExclusion runs and then every chart group with the same key is
        /// excluded or restored; it is also disabled while excluded and always deselected. For a
        /// well, the key is used as the index into Wells. A Refresh follows in both cases.
        /// </summary>
        public virtual void Toggle(SourceType type, int key, bool onOff)
        {
            try
            {
                if (type == SourceType.Group)
                {
                    GroupExclusion(key);
                    if (GroupRateData != null)
                    {

                        foreach (IChartGroup chartGroup in GroupRateData.Where(chartGroup => chartGroup.Key == key))
                        {
                            chartGroup.IsExcluded = onOff;
                            chartGroup.IsEnabled = !onOff;
                            chartGroup.IsSelected = false;
                        }
                    }
                }
                else
                {
                    SetWellExclusion(Wells[key], onOff);
                }
                Refresh();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Changes one well's exclusion and, in titration assays, keeps each titrated compound's
        /// IsExcluded in line with its wells before refreshing. The guards return early without
        /// changing the well or refreshing.
        /// </summary>
        public void Exclude(int key, bool onOff)
        {
            try
            {
                // With secondary values, both the primary and the secondary well must be
                // WellViewModel instances for these checks to run. If either is auto-excluded for
                // its analyte, or has Quality 2, nothing changes.
                if (UseSecondaryValues)
                {
                    WellViewModel primaryWell = Wells[key] as WellViewModel;
                    WellViewModel secondaryWell = SecondaryWells[key] as WellViewModel;
                    if (primaryWell != null && secondaryWell != null)
                    {
                        if (primaryWell.AutoExclude(SelectedDataType.Analyte) ||
                            secondaryWell.AutoExclude(SecondaryCalculationType.Analyte)) return;
                        if (primaryWell.Quality == 2 || secondaryWell.Quality == 2) return;
                    }
                }
                // A well whose Quality equals 2 is never changed here.
                if (Wells[key].Quality == 2) return;
                SetWellExclusion(Wells[key], onOff);
                bool foundIt = false;
                // Returns after the exclusion is set but before Refresh, so an ungrouped well is
                // excluded without a recalculation.
                if (Wells[key].Group == null) return;
                if (Assay.AssayType == AssayType.Titration)
                {

                    // Including a well again re-includes the first excluded compound whose groups
                    // contain the well's group. foundIt then stops the outer loop.
                    if (!onOff)
                    {
                        foreach (var tc in Assay.TitrateCompounds)
                        {
                            if (tc.IsExcluded)
                            {
                                foreach (var wg in tc.AllGroups)
                                {
                                    if (wg.Ordinal == Wells[key].Group.Ordinal)
                                    {
                                        foundIt = true;
                                        if (tc.IsExcluded)
                                        {
                                            tc.IsExcluded = false;
                                            break;
                                        }
                                    }
                                }
                                if (foundIt) break;
                            }
                        }
                    }
                    else
                    {
                        // Excluding a well looks for the first included compound that contains the
                        // well's group. It gathers the channels of every well in that compound's
                        // groups, and excludes and deselects the compound only when none of those
                        // grouped wells is still included.
                        foreach (var tc in Assay.TitrateCompounds)
                        {

                            if (!tc.IsExcluded)
                            {
                                var groupOrdinals = new List<int>();
                                foreach (var wg in tc.AllGroups)
                                {
                                    groupOrdinals.Add(wg.Ordinal);
                                }
                                if (groupOrdinals.Contains(Wells[key].Group.Ordinal))
                                {
                                    foundIt = true;

                                    var wells = new List<Well>();
                                    foreach (int groupOrdinal in groupOrdinals)
                                    {
                                        wells.AddRange(AssayHelper.GetWellsForGroup(Assay, groupOrdinal));
                                    }

                                    var wellChannels = new List<int>();
                                    foreach (Well well in wells)
                                    {
                                        // Channels are row-major plate indices: on a 12-column
                                        // plate, row 1, column 3 gives 1 * 12 + 3 = 15.
                                        wellChannels.Add(well.RowIndex * Assay.Plate.ColumnCount + well.ColumnIndex);
                                    }
                                    bool allWellsExcluded = true;
                                    foreach (var wellViewModel in Wells)
                                    {
                                        // Wells without a group never keep a compound included.
                                        if (wellViewModel.Group != null && wellChannels.Contains(wellViewModel.Channel) && !wellViewModel.IsExcluded)
                                        {
                                            allWellsExcluded = false;
                                            break;
                                        }
                                    }
                                    if (allWellsExcluded)
                                    {
                                        tc.IsExcluded = true;
                                        tc.IsSelected = false;
                                    }

                                    if (foundIt) break;
                                }
                            }
                        }
                    }
                }
                Refresh();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Applies the same guards and exclusion as Exclude, but with no titration compound update
        /// and no Refresh. A caller changing several wells can refresh once at the end.
        /// </summary>
        public void ExcludeNoRefresh(int key, bool onOff)
        {
            try
            {
                if (UseSecondaryValues)
                {
                    WellViewModel primaryWell = Wells[key] as WellViewModel;
                    WellViewModel secondaryWell = SecondaryWells[key] as WellViewModel;
                    if (primaryWell != null && secondaryWell != null)
                    {
                        if (primaryWell.AutoExclude(SelectedDataType.Analyte) ||
                            secondaryWell.AutoExclude(SecondaryCalculationType.Analyte)) return;
                        if (primaryWell.Quality == 2 || secondaryWell.Quality == 2) return;
                    }
                }
                if (Wells[key].Quality == 2) return;
                SetWellExclusion(Wells[key], onOff);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Applies icons by position: item i goes to Wells[i]. A shorter list leaves later wells
        /// unchanged. A longer list throws at the first missing index, which is caught, and the
        /// earlier wells keep their new icons.
        /// </summary>
        public virtual void SetIconTypes(List<ImageIconType> IconStatus)
        {
            try
            {
                if (IconStatus != null && IconStatus.Count > 0)
                {
                    for (int i = 0; i < IconStatus.Count; i++)
                    {
                        Wells[i].WellIconType = IconStatus[i];
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Parses the well label to a plate index and silently ignores labels outside the plate. It
        /// sets the flag on both the domain well and the well view model at the same index, as
        /// Manual or None. With sendToAssay it also adds or removes the label in WellFlags. This
        /// method has no catch, so errors reach the caller.
        /// </summary>
        public virtual void SetFlag(string wellid, bool flag, bool sendToAssay = false)
        {
            int wellIndex = AssayHelper.ParseLabel(Assay, wellid);
            if (wellIndex < 0 || wellIndex >= Assay.Plate.RowCount * Assay.Plate.ColumnCount) return;

            Well well = Assay.Plate.Wells[wellIndex];

            if (well == null)
            {
                TraceHelper.WriteError("SetFlag; no well for: " + wellid);
                return;
            }
            well.Flag = flag;

            Wells[wellIndex].WellFlag = flag ? Flag.Manual : Flag.None;
            if (sendToAssay)
            {
                // The dictionary is changed only when it disagrees with the new flag, so repeating
                // a call neither adds a duplicate key nor fails a removal.
                if (Assay.AssayDataSet.WellFlags.ContainsKey(wellid) && !flag)
                {
                    // remove flag
                    Assay.AssayDataSet.WellFlags.Remove(wellid);
                }
                else if (!Assay.AssayDataSet.WellFlags.ContainsKey(wellid) && flag)
                {
                    // set flag
                    Assay.AssayDataSet.WellFlags.Add(wellid, true);
                }
            }
        }

        /// <summary>
        /// The base does nothing; derived views override it.
        /// </summary>
        public virtual void SetFlagInAssay(string wellid, bool flag)
        {
        }

        /// <summary>
        /// Assigns cell counts by position, with the same length rules as SetIconTypes.
        /// </summary>
        public virtual void SetCellCounts(List<double> cellCounts)
        {
            try
            {
                if (cellCounts != null && cellCounts.Count > 0)
                {
                    for (int i = 0; i < cellCounts.Count; i++)
                    {
                        Wells[i].CellCount = cellCounts[i];
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Assigns heat map factors by position, with the same length rules as SetIconTypes.
        /// </summary>
        public virtual void SetHeatMapFactors(List<double> HeatMapFactors)
        {
            try
            {
                if (HeatMapFactors != null && HeatMapFactors.Count > 0)
                {
                    for (int i = 0; i < HeatMapFactors.Count; i++)
                    {
                        Wells[i].HeatMapFactor = HeatMapFactors[i];
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Stores the selected well and then re-raises the flag and assignment visibility
        /// properties, whose values depend on which well is selected.
        /// </summary>
        public virtual void SetSelectedWell(IWellViewModel selectedWell)
        {
            _selectedWell = selectedWell;
            RaisePropertyChanged(() => ShowAddFlag);
            RaisePropertyChanged(() => ShowRemoveFlag);
            RaisePropertyChanged(() => ShowFlagSeparator);
            RaisePropertyChanged(() => ShowUnassignWell);
            RaisePropertyChanged(() => ShowReassignWell);
        }

        /// <summary>
        /// Gives every well the same plate display state.
        /// </summary>
        public virtual void SetImagePlateState(ImagePlateState PlateDisplayState)
        {
            try
            {
                for (int i = 0; i < Wells.Count; i++)
                {
                    Wells[i].PlateDisplayState = PlateDisplayState;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// For a primary well, being excluded means only its own IsExcluded flag.
        /// </summary>
        private bool IsPrimaryWellExcluded(IWellViewModel well)
        {
            return well.IsExcluded;
        }
    }
}
