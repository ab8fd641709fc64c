// Stand-in for System.Windows.Interactivity's Behavior and Behavior<T>: attach to an object, call OnAttached/OnDetaching.
using System;
using System.Globalization;
using System.Windows.Media.Animation;

namespace System.Windows.Interactivity
{
    /// <summary>
    /// An object that can be attached to one DependencyObject at a time.
    /// </summary>
    public interface IAttachedObject
    {
        DependencyObject AssociatedObject { get; }

        void Attach(DependencyObject dependencyObject);

        void Detach();
    }

    /// <summary>
    /// Adds behaviour to the object it is attached to. Only an object of AssociatedType (or derived)
    /// can be attached, and only one at a time.
    /// </summary>
    public abstract class Behavior : Animatable, IAttachedObject
    {
        private readonly Type associatedType;
        private DependencyObject associatedObject;

        internal Behavior(Type associatedType)
        {
            this.associatedType = associatedType;
        }

        protected Type AssociatedType
        {
            get { return this.associatedType; }
        }

        protected DependencyObject AssociatedObject
        {
            get
            {
                this.ReadPreamble();
                return this.associatedObject;
            }
        }

        DependencyObject IAttachedObject.AssociatedObject
        {
            get { return this.AssociatedObject; }
        }

        /// <summary>
        /// Called once the behavior is attached; AssociatedObject is set.
        /// </summary>
        protected virtual void OnAttached()
        {
        }

        /// <summary>
        /// Called before the behavior is detached; AssociatedObject is still set.
        /// </summary>
        protected virtual void OnDetaching()
        {
        }

        public void Attach(DependencyObject dependencyObject)
        {
            if (dependencyObject == this.associatedObject)
            {
                return;
            }
            if (this.associatedObject != null)
            {
                throw new InvalidOperationException("A behavior can be attached to only one object at a time.");
            }
            if (dependencyObject != null && !this.associatedType.IsInstanceOfType(dependencyObject))
            {
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture,
                    "{0} can only be attached to a {1}, not to a {2}.",
                    this.GetType().Name, this.associatedType.Name, dependencyObject.GetType().Name));
            }
            this.WritePreamble();
            this.associatedObject = dependencyObject;
            this.WritePostscript();
            if (dependencyObject != null)
            {
                this.OnAttached();
            }
        }

        public void Detach()
        {
            if (this.associatedObject == null)
            {
                return;
            }
            this.OnDetaching();
            this.WritePreamble();
            this.associatedObject = null;
            this.WritePostscript();
        }

        protected override Freezable CreateInstanceCore()
        {
            return (Freezable)Activator.CreateInstance(this.GetType());
        }
    }

    /// <summary>
    /// A behavior for objects of type T.
    /// </summary>
    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected Behavior()
            : base(typeof(T))
        {
        }

        protected new T AssociatedObject
        {
            get { return (T)base.AssociatedObject; }
        }
    }
}
