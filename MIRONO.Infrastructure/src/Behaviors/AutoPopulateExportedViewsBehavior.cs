/*
 * Adds MEF-exported views to the Prism region named in each view's metadata. The add pass runs
 * both when imports are satisfied and when the behavior attaches to a region, because either may
 * come first. It waits until a region exists and skips views already present, so repeats add
 * nothing.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.Practices.Prism.Regions;
using MIRONO.Presentation.Abstraction.Controller;

namespace MIRONO.Infrastructure.Behaviors
{ 
    [Export(typeof(AutoPopulateExportedViewsBehavior))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class AutoPopulateExportedViewsBehavior :RegionBehavior , IPartImportsSatisfiedNotification
    {
        [ImportMany(AllowRecomposition = true)]
        public Lazy<object, IViewRegionRegistration>[] RegisteredViews { get; set; }


        public void OnImportsSatisfied()
        {
            AddRegisteredViews();
        }

        protected override void OnAttach()
        {
            AddRegisteredViews();
        }

        private void AddRegisteredViews()
        {
            if (Region == null)
                return;

            foreach (var view in RegisteredViews)
            {
                if (view.Metadata.RegionName == Region.Name)
                {
                    // Only matching views are created, because reading Value is what builds the
                    // lazy export.
                    var v = view.Value;
                    if (!Region.Views.Contains(v))
                        Region.Add(v);
                }
            }
        }

    }
}
