using System;
using System.ComponentModel.Composition;
using MIRONO.Presentation.Abstraction.Controller;

namespace MIRONO.Presentation.Controls
{
    /// <summary>
    /// Export metadata naming the shell region a view belongs to; AutoPopulateExportedViewsBehavior
    /// adds each exported view to the region whose name matches RegionName.
    /// </summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class RegionAttribute : Attribute, IViewRegionRegistration
    {
        public RegionAttribute(Regions region)
        {
            RegionName = region.ToString();
        }

        public string RegionName { get; private set; }
    }
}
