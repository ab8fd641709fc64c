/*
 * Holds display data for one kit and its assay templates, kept in an ObservableCollection so bound
 * views see templates added or removed.
 */
using System;
using System.Collections.ObjectModel;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Presentation.Shell.ViewModel
{
    public class KitInfo
    {
        public int Order { get; set; }
        public Guid Id { get; set; }
        public string KitName { get; set; }
        public string Description { get; set; }
        public string Tooltip { get; set; }
        public string KitIcon { get; set; }

        public ObservableCollection<IXfeAssayFileInfo> Templates { get; set; }
    }
}
