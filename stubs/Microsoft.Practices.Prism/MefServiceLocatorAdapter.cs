// Part of the Prism 4 stand-in (Microsoft.Practices.Prism.MefExtensions): a service locator over a MEF container.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using CommonServiceLocator;

namespace Microsoft.Practices.Prism.MefExtensions
{
    public class MefServiceLocatorAdapter : ServiceLocatorImplBase
    {
        private readonly CompositionContainer compositionContainer;

        public MefServiceLocatorAdapter(CompositionContainer compositionContainer)
        {
            this.compositionContainer = compositionContainer ?? throw new ArgumentNullException(nameof(compositionContainer));
        }

        protected override object DoGetInstance(Type serviceType, string key)
        {
            var exports = compositionContainer.GetExports(serviceType, null, key).ToList();
            if (exports.Count == 0)
            {
                throw new ActivationException("No export of " + serviceType.FullName + (key == null ? string.Empty : " named " + key));
            }
            // With several matching exports this stub returns the first, whereas Prism's adapter
            // takes Single and so throws.
            return exports.First().Value;
        }

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
        {
            return compositionContainer.GetExports(serviceType, null, null).Select(e => e.Value).ToList();
        }
    }
}
