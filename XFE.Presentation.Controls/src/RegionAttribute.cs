using System;
using System.ComponentModel.Composition;
using MIRONO.Presentation.Abstraction.Controller;

namespace MIRONO.Presentation.Controls
{
    /// <summary>
    /// Exports a view for a shell region, with metadata naming the region; AutoPopulateExportedViewsBehavior
    /// imports these exports and adds each view to the region whose name matches RegionName.
    /// </summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class RegionAttribute : ExportAttribute, IViewRegionRegistration
    {
        public RegionAttribute(Regions region)
            : base(typeof(object))
        {
            RegionName = region.ToString();
        }

        public string RegionName { get; private set; }
    }
}
