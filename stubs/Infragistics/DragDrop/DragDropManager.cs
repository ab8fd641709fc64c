// Stand-in for the Infragistics WPF control set: drag and drop between elements (Infragistics.DragDrop), built on WPF's own drag and drop.
using System;
using System.Windows;
using System.Windows.Input;

namespace Infragistics.DragDrop
{
    public enum OperationType
    {
        None,
        Move,
        DropNotAllowed,
    }

    public class DragDropEventArgs : EventArgs
    {
        internal DragDropEventArgs(UIElement dragSource, UIElement dropTarget)
        {
            DragSource = dragSource;
            DropTarget = dropTarget;
        }

        /// <summary>The element being dragged.</summary>
        public UIElement DragSource { get; }

        /// <summary>The element under the pointer, or null.</summary>
        public UIElement DropTarget { get; }

        /// <summary>What a drop here would do; the handler sets it.</summary>
        public OperationType? OperationType { get; set; }
    }

    public class DragDropStartEventArgs : DragDropEventArgs
    {
        internal DragDropStartEventArgs(UIElement dragSource) : base(dragSource, null)
        {
        }

        /// <summary>Set to stop the drag from starting.</summary>
        public bool Cancel { get; set; }
    }

    public class DragDropMoveEventArgs : DragDropEventArgs
    {
        internal DragDropMoveEventArgs(UIElement dragSource, UIElement dropTarget) : base(dragSource, dropTarget)
        {
        }
    }

    public class DropEventArgs : DragDropEventArgs
    {
        internal DropEventArgs(UIElement dragSource, UIElement dropTarget) : base(dragSource, dropTarget)
        {
        }
    }

    /// <summary>Makes the element it is attached to draggable and reports the drag through its events.</summary>
    public class DragSource : DependencyObject
    {
        public bool IsDraggable { get; set; }

        public event EventHandler<DragDropStartEventArgs> DragStart;
        public event EventHandler<DragDropMoveEventArgs> DragOver;
        public event EventHandler<DragDropEventArgs> DragLeave;
        public event EventHandler<DropEventArgs> Drop;

        internal void OnDragStart(DragDropStartEventArgs e) { DragStart?.Invoke(this, e); }
        internal void OnDragOver(DragDropMoveEventArgs e) { DragOver?.Invoke(this, e); }
        internal void OnDragLeave(DragDropEventArgs e) { DragLeave?.Invoke(this, e); }
        internal void OnDrop(DropEventArgs e) { Drop?.Invoke(this, e); }
    }

    /// <summary>Lets dragged elements be dropped on the element it is attached to.</summary>
    public class DropTarget : DependencyObject
    {
        public bool IsDropTarget { get; set; }
    }

    /// <summary>Attaches drag sources and drop targets to elements.</summary>
    public static class DragDropManager
    {
        private const string DataFormat = "Infragistics.DragDrop.DragSource";

        public static readonly DependencyProperty DragSourceProperty = DependencyProperty.RegisterAttached(
            "DragSource", typeof(DragSource), typeof(DragDropManager), new PropertyMetadata(null, OnDragSourceChanged));

        public static readonly DependencyProperty DropTargetProperty = DependencyProperty.RegisterAttached(
            "DropTarget", typeof(DropTarget), typeof(DragDropManager), new PropertyMetadata(null, OnDropTargetChanged));

        private static readonly DependencyProperty DragStartPointProperty = DependencyProperty.RegisterAttached(
            "DragStartPoint", typeof(Point?), typeof(DragDropManager), new PropertyMetadata(null));

        private static readonly DependencyProperty LastOperationProperty = DependencyProperty.RegisterAttached(
            "LastOperation", typeof(OperationType?), typeof(DragDropManager), new PropertyMetadata(null));

        public static DragSource GetDragSource(DependencyObject element)
        {
            return (DragSource)element.GetValue(DragSourceProperty);
        }

        public static void SetDragSource(DependencyObject element, DragSource value)
        {
            element.SetValue(DragSourceProperty, value);
        }

        public static DropTarget GetDropTarget(DependencyObject element)
        {
            return (DropTarget)element.GetValue(DropTargetProperty);
        }

        public static void SetDropTarget(DependencyObject element, DropTarget value)
        {
            element.SetValue(DropTargetProperty, value);
        }

        private static void OnDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is UIElement element))
                return;
            element.PreviewMouseLeftButtonDown -= OnMouseDown;
            element.PreviewMouseMove -= OnMouseMove;
            if (e.NewValue != null)
            {
                element.PreviewMouseLeftButtonDown += OnMouseDown;
                element.PreviewMouseMove += OnMouseMove;
            }
        }

        private static void OnDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is UIElement element))
                return;
            element.DragOver -= OnDragOver;
            element.DragLeave -= OnDragLeave;
            element.Drop -= OnDrop;
            var target = e.NewValue as DropTarget;
            // IsDropTarget is read only here, when the DropTarget is attached, because it is a
            // plain property; setting it later changes nothing, unlike Infragistics, where it is a
            // dependency property that takes effect when it changes.
            element.AllowDrop = target != null && target.IsDropTarget;
            if (target != null)
            {
                element.DragOver += OnDragOver;
                element.DragLeave += OnDragLeave;
                element.Drop += OnDrop;
            }
        }

        private static void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            var element = (UIElement)sender;
            element.SetValue(DragStartPointProperty, e.GetPosition(element));
        }

        private static void OnMouseMove(object sender, MouseEventArgs e)
        {
            var element = (UIElement)sender;
            var start = (Point?)element.GetValue(DragStartPointProperty);
            var source = GetDragSource(element);
            if (start == null || e.LeftButton != MouseButtonState.Pressed || source == null || !source.IsDraggable)
                return;
            var moved = e.GetPosition(element) - start.Value;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            element.ClearValue(DragStartPointProperty);

            var starting = new DragDropStartEventArgs(element);
            source.OnDragStart(starting);
            if (starting.Cancel)
                return;
            // The drag goes through WPF's DoDragDrop, which runs the system drag loop and returns
            // only when the drop ends. No copy of the dragged element follows the pointer, unlike
            // Infragistics, which shows the drag source's template under the pointer while
            // dragging.
            System.Windows.DragDrop.DoDragDrop(element, new DataObject(DataFormat, element), DragDropEffects.Move);
        }

        private static UIElement DraggedElement(DragEventArgs e)
        {
            return e.Data.GetDataPresent(DataFormat) ? e.Data.GetData(DataFormat) as UIElement : null;
        }

        private static void OnDragOver(object sender, DragEventArgs e)
        {
            var target = (UIElement)sender;
            var dragged = DraggedElement(e);
            var source = dragged == null ? null : GetDragSource(dragged);
            if (source == null)
                return;
            var args = new DragDropMoveEventArgs(dragged, target) { OperationType = OperationType.Move };
            source.OnDragOver(args);
            target.SetValue(LastOperationProperty, args.OperationType);
            e.Effects = args.OperationType == OperationType.Move ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        private static void OnDragLeave(object sender, DragEventArgs e)
        {
            var target = (UIElement)sender;
            var dragged = DraggedElement(e);
            var source = dragged == null ? null : GetDragSource(dragged);
            if (source == null)
                return;
            var args = new DragDropEventArgs(dragged, target);
            source.OnDragLeave(args);
            target.SetValue(LastOperationProperty, args.OperationType);
            e.Handled = true;
        }

        private static void OnDrop(object sender, DragEventArgs e)
        {
            var target = (UIElement)sender;
            var dragged = DraggedElement(e);
            var source = dragged == null ? null : GetDragSource(dragged);
            var operation = (OperationType?)target.GetValue(LastOperationProperty);
            target.ClearValue(LastOperationProperty);
            if (source == null || operation == OperationType.None || operation == OperationType.DropNotAllowed)
                return;
            source.OnDrop(new DropEventArgs(dragged, target));
            e.Handled = true;
        }
    }
}
