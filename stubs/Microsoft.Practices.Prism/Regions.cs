// Stand-in for Prism 4's regions (Microsoft.Practices.Prism.Regions): named regions that hold views,
// view activation, region adapters and navigation to a view registered by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel.Composition;
using System.Linq;

namespace Microsoft.Practices.Prism.Regions
{
    public interface IViewsCollection : IEnumerable<object>, INotifyCollectionChanged
    {
        bool Contains(object value);
    }

    public class ViewsCollection : ObservableCollection<object>, IViewsCollection
    {
    }

    public class NavigationParameters : Dictionary<string, string>
    {
        public new string this[string key]
        {
            get { string value; return TryGetValue(key, out value) ? value : null; }
            set { base[key] = value; }
        }
    }

    public class NavigationContext
    {
        public NavigationContext(IRegion region, Uri uri)
        {
            // NavigationService is the region itself in this stub; in Prism it is an
            // IRegionNavigationService, whose Region property leads to the region.
            NavigationService = region;
            Uri = uri;
            Parameters = new NavigationParameters();
            string text = uri == null ? string.Empty : uri.OriginalString;
            int query = text.IndexOf('?');
            if (query >= 0)
            {
                foreach (string pair in text.Substring(query + 1).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = pair.Split(new[] { '=' }, 2);
                    Parameters[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : string.Empty;
                }
            }
        }

        public IRegion NavigationService { get; private set; }

        public Uri Uri { get; private set; }

        public NavigationParameters Parameters { get; private set; }
    }

    public class NavigationResult
    {
        public NavigationResult(NavigationContext context, bool? result) { Context = context; Result = result; }

        public NavigationResult(NavigationContext context, Exception error) { Context = context; Error = error; Result = false; }

        public NavigationContext Context { get; private set; }

        public bool? Result { get; private set; }

        public Exception Error { get; private set; }
    }

    public interface INavigationAware
    {
        void OnNavigatedTo(NavigationContext navigationContext);

        bool IsNavigationTarget(NavigationContext navigationContext);

        void OnNavigatedFrom(NavigationContext navigationContext);
    }

    public interface IConfirmNavigationRequest : INavigationAware
    {
        void ConfirmNavigationRequest(NavigationContext navigationContext, Action<bool> continuationCallback);
    }

    public interface IRegion
    {
        string Name { get; set; }

        IViewsCollection Views { get; }

        IViewsCollection ActiveViews { get; }

        IRegionManager RegionManager { get; set; }

        object Context { get; set; }

        IRegionManager Add(object view);

        IRegionManager Add(object view, string viewName);

        void Remove(object view);

        void Activate(object view);

        void Deactivate(object view);

        object GetView(string viewName);

        void RequestNavigate(Uri target, Action<NavigationResult> navigationCallback);
    }

    public class Region : IRegion
    {
        private readonly ViewsCollection views = new ViewsCollection();
        private readonly ViewsCollection activeViews = new ViewsCollection();
        private readonly Dictionary<string, object> named = new Dictionary<string, object>();

        public string Name { get; set; }

        public IViewsCollection Views => views;

        public IViewsCollection ActiveViews => activeViews;

        public IRegionManager RegionManager { get; set; }

        public object Context { get; set; }

        public IRegionManager Add(object view) => Add(view, null);

        /// <summary>
        /// A null viewName adds an unnamed view in this stub, whereas Prism's Add(view, viewName)
        /// throws ArgumentException for a null or empty name.
        /// </summary>
        public IRegionManager Add(object view, string viewName)
        {
            if (viewName != null)
            {
                if (named.ContainsKey(viewName)) throw new InvalidOperationException("A view named " + viewName + " is already in region " + Name);
                named[viewName] = view;
            }
            views.Add(view);
            OnAdded(view);
            return RegionManager;
        }

        protected virtual void OnAdded(object view) { }

        /// <summary>
        /// A view that is not in the region is ignored here, whereas Prism's Region.Remove throws
        /// ArgumentException for it.
        /// </summary>
        public void Remove(object view)
        {
            foreach (string key in named.Where(p => p.Value == view).Select(p => p.Key).ToList()) named.Remove(key);
            activeViews.Remove(view);
            views.Remove(view);
        }

        public virtual void Activate(object view)
        {
            if (!views.Contains(view)) throw new ArgumentException("The view is not in region " + Name, nameof(view));
            if (!activeViews.Contains(view)) activeViews.Add(view);
        }

        public virtual void Deactivate(object view) => activeViews.Remove(view);

        public object GetView(string viewName)
        {
            object view;
            return named.TryGetValue(viewName, out view) ? view : null;
        }

        public void RequestNavigate(Uri target, Action<NavigationResult> navigationCallback)
        {
            NavigationContext context = new NavigationContext(this, target);
            try
            {
                string name = target.OriginalString.Split('?')[0];
                // Any view whose INavigationAware answers true is taken here, whatever its type;
                // Prism offers IsNavigationTarget only to views whose type name or full name
                // equals the target name.
                object view = views.FirstOrDefault(v => (v as INavigationAware ?? ((v as System.Windows.FrameworkElement)?.DataContext as INavigationAware))?.IsNavigationTarget(context) == true)
                              ?? GetView(name)
                              ?? views.FirstOrDefault(v => v.GetType().Name == name || v.GetType().FullName == name);
                if (view == null)
                {
                    view = ServiceLocatorProvider.TryGetInstance(name);
                    if (view == null) throw new InvalidOperationException("No view named " + name + " for region " + Name);
                    Add(view, name);
                }
                // Active views that implement IConfirmNavigationRequest are never asked here;
                // Prism asks them first and cancels the navigation when one declines.
                foreach (INavigationAware from in activeViews.Select(AsNavigationAware).Where(n => n != null).ToList()) from.OnNavigatedFrom(context);
                Activate(view);
                AsNavigationAware(view)?.OnNavigatedTo(context);
                navigationCallback?.Invoke(new NavigationResult(context, true));
            }
            catch (Exception ex)
            {
                navigationCallback?.Invoke(new NavigationResult(context, ex));
            }
        }

        private static INavigationAware AsNavigationAware(object view) =>
            view as INavigationAware ?? (view as System.Windows.FrameworkElement)?.DataContext as INavigationAware;
    }

    /// <summary>A region in which every view is active at once.</summary>
    public class AllActiveRegion : Region
    {
        protected override void OnAdded(object view) => Activate(view);

        public override void Deactivate(object view)
        {
            throw new InvalidOperationException("Views in an AllActiveRegion cannot be deactivated.");
        }
    }

    /// <summary>A region in which at most one view is active.</summary>
    public class SingleActiveRegion : Region
    {
        public override void Activate(object view)
        {
            foreach (object active in ActiveViews.ToList()) if (active != view) base.Deactivate(active);
            base.Activate(view);
        }
    }

    public interface IRegionCollection : IEnumerable<IRegion>
    {
        IRegion this[string regionName] { get; }

        void Add(IRegion region);

        bool Remove(string regionName);

        bool ContainsRegionWithName(string regionName);
    }

    public interface IRegionManager
    {
        IRegionCollection Regions { get; }

        IRegionManager CreateRegionManager();

        IRegionManager RegisterViewWithRegion(string regionName, Type viewType);

        IRegionManager RegisterViewWithRegion(string regionName, Func<object> getContentDelegate);

        void RequestNavigate(string regionName, Uri source, Action<NavigationResult> navigationCallback);
    }

    [Export(typeof(IRegionManager))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class RegionManager : IRegionManager
    {
        private readonly RegionCollection regions;
        private readonly Dictionary<string, List<Func<object>>> registered = new Dictionary<string, List<Func<object>>>();

        public RegionManager()
        {
            regions = new RegionCollection(this);
        }

        public IRegionCollection Regions => regions;

        public IRegionManager CreateRegionManager() => new RegionManager();

        public IRegionManager RegisterViewWithRegion(string regionName, Type viewType) =>
            RegisterViewWithRegion(regionName, () => ServiceLocatorProvider.TryGetInstance(viewType) ?? Activator.CreateInstance(viewType));

        public IRegionManager RegisterViewWithRegion(string regionName, Func<object> getContentDelegate)
        {
            List<Func<object>> list;
            if (!registered.TryGetValue(regionName, out list)) registered[regionName] = list = new List<Func<object>>();
            list.Add(getContentDelegate);
            if (regions.ContainsRegionWithName(regionName)) regions[regionName].Add(getContentDelegate());
            return this;
        }

        public void RequestNavigate(string regionName, Uri source, Action<NavigationResult> navigationCallback) =>
            Regions[regionName].RequestNavigate(source, navigationCallback);

        internal void OnRegionAdded(IRegion region)
        {
            List<Func<object>> list;
            if (registered.TryGetValue(region.Name, out list)) foreach (Func<object> create in list) region.Add(create());
        }

        private class RegionCollection : IRegionCollection
        {
            private readonly RegionManager owner;
            private readonly Dictionary<string, IRegion> byName = new Dictionary<string, IRegion>();

            public RegionCollection(RegionManager owner) { this.owner = owner; }

            public IRegion this[string regionName]
            {
                get
                {
                    IRegion region;
                    if (!byName.TryGetValue(regionName, out region))
                        throw new KeyNotFoundException("The region manager does not contain the " + regionName + " region.");
                    return region;
                }
            }

            public void Add(IRegion region)
            {
                if (region.Name == null) throw new InvalidOperationException("A region needs a name.");
                byName.Add(region.Name, region);
                region.RegionManager = owner;
                owner.OnRegionAdded(region);
            }

            public bool Remove(string regionName) => byName.Remove(regionName);

            public bool ContainsRegionWithName(string regionName) => byName.ContainsKey(regionName);

            public IEnumerator<IRegion> GetEnumerator() => byName.Values.GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }

    /// <summary>
    /// Empty in this stub; Prism's factory lists behavior keys, adds behavior types by key and
    /// creates behaviors from a key.
    /// </summary>
    public interface IRegionBehaviorFactory
    {
    }

    [Export(typeof(IRegionBehaviorFactory))]
    public class RegionBehaviorFactory : IRegionBehaviorFactory
    {
    }

    public interface IRegionAdapter
    {
        IRegion Initialize(object regionTarget, string regionName);
    }

    /// <summary>Makes a region for a control of type T and lets the adapter tie the control to the region's views.</summary>
    public abstract class RegionAdapterBase<T> : IRegionAdapter where T : class
    {
        protected RegionAdapterBase(IRegionBehaviorFactory regionBehaviorFactory)
        {
            RegionBehaviorFactory = regionBehaviorFactory;
        }

        public IRegionBehaviorFactory RegionBehaviorFactory { get; set; }

        public IRegion Initialize(T regionTarget, string regionName)
        {
            IRegion region = CreateRegion();
            region.Name = regionName;
            Adapt(region, regionTarget);
            // Nothing from RegionBehaviorFactory is attached here; Prism's Initialize also
            // attaches the factory's default behaviors to the new region.
            AttachBehaviors(region, regionTarget);
            return region;
        }

        IRegion IRegionAdapter.Initialize(object regionTarget, string regionName) => Initialize((T)regionTarget, regionName);

        protected virtual void AttachBehaviors(IRegion region, T regionTarget) { }

        protected abstract void Adapt(IRegion region, T regionTarget);

        protected abstract IRegion CreateRegion();
    }
}

namespace Microsoft.Practices.Prism.Regions
{
    public interface IRegionBehavior
    {
        IRegion Region { get; set; }

        void Attach();
    }

    /// <summary>A behavior that a region runs once it is attached to it.</summary>
    public abstract class RegionBehavior : IRegionBehavior
    {
        /// <summary>
        /// Can be changed after Attach in this stub; Prism's RegionBehavior throws
        /// InvalidOperationException when Region is set on an attached behavior.
        /// </summary>
        public IRegion Region { get; set; }

        public bool IsAttached { get; private set; }

        public void Attach()
        {
            if (Region == null) throw new InvalidOperationException("A region behavior needs its Region before it is attached.");
            IsAttached = true;
            OnAttach();
        }

        protected abstract void OnAttach();
    }
}
