/*
 * Holds display data for one instrument type (ordering, id, name, description, tooltip, icon) and
 * its assay templates, with static copies of the known instrument type ids.
 */
using System;
using System.Collections.Generic;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Presentation.Shell.ViewModel
{
    public class InstrumentInfo
    {
        // The instrument types' ids, as the instrument locator holds them.
        public static readonly Guid Xfe24Id = AppAndInstrumentLocator.Xfe24Guid;
        public static readonly Guid Xfe24hId = AppAndInstrumentLocator.Xfe24HGuid;
        public static readonly Guid Xfe24PId = AppAndInstrumentLocator.Xfe24PGuid;
        public static readonly Guid Xfe24PhId = AppAndInstrumentLocator.Xfe24PHGuid;
        public static readonly Guid Xfe96Id = AppAndInstrumentLocator.Xfe96Guid;
        public static readonly Guid Xfe96hId = AppAndInstrumentLocator.Xfe96HGuid;
        public static readonly Guid Xfe96PId = AppAndInstrumentLocator.Xfe96PGuid;
        public static readonly Guid RalriVikId = AppAndInstrumentLocator.RalriVikGuid;

        public int Order {get;set;}
        public Guid Id { get; set; }
        public string InstrumentName { get; set; }
        public string Description { get; set; }
        public string Tooltip { get; set; }
        public string DeviceIcon { get; set; }

        /// <summary>
        /// A plain List, so templates added or removed after binding raise no change notifications,
        /// unlike the ObservableCollection used by KitInfo.
        /// </summary>
        public List<IXfeAssayFileInfo> Templates { get; set; }
    }
}
