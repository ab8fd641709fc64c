/*
 * Drives a plate view. It selects, highlights or toggles items by source type and integer key,
 * excludes keys, and sets per-well icons, cell counts, heat map factors, flags, plate state and
 * the selected well. DoRefresh and Refresh govern redraws, and SelectectedDisplayMode holds the
 * display mode.
 */
using System.Collections.Generic;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Model;

namespace MIRONO.Infrastructure.Interfaces.Views
{
    public interface IViewControl
    {
        void Select(SourceType type, int key, bool onOff);
        void Highlight(SourceType type, int key, bool onOff);
        void Toggle(SourceType type, int key, bool onOff);
        void Exclude(int key, bool onOff);
        void ToggleGroupDetails();
        bool DoRefresh { get; set; }

        void SetIconTypes(List<ImageIconType> IconStatus);

        void SetCellCounts(List<double> cellCounts);
        /// <summary>
        /// sendToAssay defaults to false, and SetFlagInAssay is a separate call taking the same
        /// well id and flag.
        /// </summary>
        void SetFlag(string wellid, bool flag, bool sendToAssay = false);
        void SetFlagInAssay(string wellid, bool flag);
        void SetHeatMapFactors(List<double> HeatMapFactors);
        void SetImagePlateState(ImagePlateState PlateDisplayState);
        void SetSelectedWell(IWellViewModel SelectedWell);
        void Refresh();
        DisplayMode SelectectedDisplayMode { get; set; }
    }
}
