// Stand-in for the Infragistics WPF control set: element tree helpers (Infragistics.Windows.Utilities).
using System;
using System.Windows;
using System.Windows.Media;

namespace Infragistics.Windows
{
    public static class Utilities
    {
        /// <summary>
        /// The nearest ancestor of the given type, walking the visual tree and falling back to the
        /// logical parent where an element has no visual parent. With allowSubclasses, an ancestor
        /// of a derived type also matches.
        /// </summary>
        public static DependencyObject GetAncestorFromType(DependencyObject descendant, Type type, bool allowSubclasses)
        {
            for (var current = Parent(descendant); current != null; current = Parent(current))
            {
                if (Matches(current, type, allowSubclasses))
                    return current;
            }
            return null;
        }

        /// <summary>The first descendant of the given type, breadth first through the visual tree.</summary>
        public static DependencyObject GetDescendantFromType(DependencyObject ancestor, Type type, bool allowSubclasses)
        {
            if (ancestor == null)
                return null;
            var pending = new System.Collections.Generic.Queue<DependencyObject>();
            pending.Enqueue(ancestor);
            while (pending.Count > 0)
            {
                var current = pending.Dequeue();
                if (!(current is Visual) && !(current is System.Windows.Media.Media3D.Visual3D))
                    continue;
                int count = VisualTreeHelper.GetChildrenCount(current);
                for (int i = 0; i < count; i++)
                {
                    var child = VisualTreeHelper.GetChild(current, i);
                    if (Matches(child, type, allowSubclasses))
                        return child;
                    pending.Enqueue(child);
                }
            }
            return null;
        }

        private static bool Matches(DependencyObject element, Type type, bool allowSubclasses)
        {
            return allowSubclasses ? type.IsInstanceOfType(element) : element.GetType() == type;
        }

        private static DependencyObject Parent(DependencyObject element)
        {
            if (element == null)
                return null;
            DependencyObject parent = null;
            if (element is Visual || element is System.Windows.Media.Media3D.Visual3D)
                parent = VisualTreeHelper.GetParent(element);
            return parent ?? LogicalTreeHelper.GetParent(element);
        }
    }
}
