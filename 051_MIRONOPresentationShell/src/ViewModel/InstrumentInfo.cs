using System;
using System.Collections.Generic;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Presentation.Shell.ViewModel
{
    /// <summary>
    /// Plain description of an instrument with the assay templates shown for it; Order is a sort
    /// key and the class adds no behaviour.
    /// </summary>
    public class InstrumentInfo
    {

        public int Order {get;set;}
        public Guid Id { get; set; }
        public string InstrumentName { get; set; }
        public string Description { get; set; }
        public string Tooltip { get; set; }
        public string DeviceIcon { get; set; }

        public List<IXfeAssayFileInfo> Templates { get; set; }
    }
}
