// Stand-in for System.Windows.Interactivity's Interaction and BehaviorCollection: behaviors added to an object's collection get attached to it.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace System.Windows.Interactivity
{
    /// <summary>
    /// The behaviors of one object. While the collection is attached, every behavior added to it is
    /// attached to the same object and every behavior removed from it is detached.
    /// </summary>
    public sealed class BehaviorCollection : FreezableCollection<Behavior>, IAttachedObject
    {
        private readonly List<Behavior> attached = new List<Behavior>();
        private DependencyObject associatedObject;

        internal BehaviorCollection()
        {
            ((INotifyCollectionChanged)this).CollectionChanged += this.OnCollectionChanged;
        }

        public DependencyObject AssociatedObject
        {
            get { return this.associatedObject; }
        }

        public void Attach(DependencyObject dependencyObject)
        {
            if (dependencyObject == this.associatedObject)
            {
                return;
            }
            if (this.associatedObject != null)
            {
                throw new InvalidOperationException("The behavior collection is already attached to another object.");
            }
            this.associatedObject = dependencyObject;
            foreach (Behavior behavior in this)
            {
                this.AttachItem(behavior);
            }
        }

        public void Detach()
        {
            foreach (Behavior behavior in this.attached.ToArray())
            {
                this.DetachItem(behavior);
            }
            this.associatedObject = null;
        }

        protected override Freezable CreateInstanceCore()
        {
            return new BehaviorCollection();
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // A reset carries no old items, so the kept list is compared with the collection instead.
            foreach (Behavior behavior in this.attached.ToArray())
            {
                if (!this.Contains(behavior))
                {
                    this.DetachItem(behavior);
                }
            }
            if (this.associatedObject != null)
            {
                foreach (Behavior behavior in this)
                {
                    this.AttachItem(behavior);
                }
            }
        }

        private void AttachItem(Behavior behavior)
        {
            if (behavior == null || this.attached.Contains(behavior) || this.associatedObject == null)
            {
                return;
            }
            behavior.Attach(this.associatedObject);
            this.attached.Add(behavior);
        }

        private void DetachItem(Behavior behavior)
        {
            this.attached.Remove(behavior);
            behavior.Detach();
        }
    }

    /// <summary>
    /// Holds the behaviors of any DependencyObject.
    /// </summary>
    public static class Interaction
    {
        private static readonly DependencyProperty BehaviorsProperty =
            DependencyProperty.RegisterAttached("ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction),
                new FrameworkPropertyMetadata(null, OnBehaviorsChanged));

        /// <summary>
        /// The behaviors of obj, created and attached to obj on first use.
        /// </summary>
        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }
            var behaviors = (BehaviorCollection)obj.GetValue(BehaviorsProperty);
            if (behaviors == null)
            {
                behaviors = new BehaviorCollection();
                obj.SetValue(BehaviorsProperty, behaviors);
            }
            return behaviors;
        }

        private static void OnBehaviorsChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var oldBehaviors = e.OldValue as BehaviorCollection;
            var newBehaviors = e.NewValue as BehaviorCollection;
            if (oldBehaviors == newBehaviors)
            {
                return;
            }
            if (oldBehaviors != null && oldBehaviors.AssociatedObject != null)
            {
                oldBehaviors.Detach();
            }
            if (newBehaviors != null && obj != null)
            {
                newBehaviors.Attach(obj);
            }
        }
    }
}
