/*
 * Lets a Prism region target an Infragistics XamRibbon by mirroring the region's view collection
 * into the ribbon's Tabs. Adapt subscribes once to the region's collection-change events, adding
 * tabs when views are added and removing them when views are removed. Other actions, such as
 * Reset, Replace or Move, leave the ribbon unchanged.
 */
namespace MIRONO.Infrastructure.PrismAdapters
{
    using System.Collections.Specialized;

    using Infragistics.Windows.Ribbon;

    using Microsoft.Practices.Prism.Regions;

    public class XamRibbonRegionAdapter : RegionAdapterBase<XamRibbon>
    {
        public XamRibbonRegionAdapter(IRegionBehaviorFactory regionBehaviorFactory)
            : base(regionBehaviorFactory)
        {
        }

        /// <summary>
        /// Only changes made after Adapt runs are mirrored; views already in the region at that
        /// moment are not added here.
        /// </summary>
        protected override void Adapt(IRegion region, XamRibbon regionTarget)
        {
            ((INotifyCollectionChanged)region.Views).CollectionChanged += (s, e) =>
                {
                    switch (e.Action)
                    {
                        case NotifyCollectionChangedAction.Add:
                            // Each added view must be a RibbonTabItem, because the foreach casts
                            // each one to that type; null entries are skipped.
                            foreach (RibbonTabItem item in e.NewItems)
                            {
                                if (item != null)
                                {
                                    regionTarget.Tabs.Add(item);
                                }
                            }

                            break;

                        // Removes only the tabs that match removed views, leaving other ribbon
                        // tabs in place.
                        case NotifyCollectionChangedAction.Remove:
                            foreach (RibbonTabItem item in e.OldItems)
                            {
                                if (item != null)
                                {
                                    regionTarget.Tabs.Remove(item);
                                }
                            }

                            break;
                    }
                };
        }

        /// <summary>
        /// AllActiveRegion treats every view as active, which matches a ribbon where all of its
        /// tabs are present at once.
        /// </summary>
        protected override IRegion CreateRegion()
        {
            return new AllActiveRegion();
        }
    }
}
