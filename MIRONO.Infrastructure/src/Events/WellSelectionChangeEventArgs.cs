/*
 * Payload for changing the well selection: a map of wells, the selection action and the group
 * name, all settable after construction.
 */
using System.Collections.Generic;
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Infrastructure.Events
{
    public class WellSelectionChangeEventArgs
    {
        /// <summary>
        /// The dictionary is stored by reference, so later changes made by the caller show through
        /// SelectWells.
        /// </summary>
        public WellSelectionChangeEventArgs(Dictionary<int, int> wellList, SelectAction selectAction, string groupName)
        {
            SelectWells = wellList;
            WellSelectAction = selectAction;
            WellGroupName = groupName;
        }
        
        /// <summary>
        /// List of stripId-wellId media
        /// </summary>
        public Dictionary<int, int> SelectWells { get; set; }

        public SelectAction WellSelectAction { get; set; }

        public string WellGroupName { get; set; }
    }
}
