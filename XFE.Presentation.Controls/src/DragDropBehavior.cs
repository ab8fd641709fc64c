/*
 * Lets an element act as a drag source, a drop target or both. Pressing the left button on a drag
 * item arms a drag and adds a black shadow. After enough mouse-move events, the shadow is removed
 * and a copy drag starts with the element's DataContext as the payload. Releasing the button
 * before then disarms the drag. On a drop target, the dropped data is fetched as DropType and
 * passed to DropCommand.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interactivity;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace MIRONO.Presentation.Controls
{
    public class DragDropBehavior : Behavior<FrameworkElement>
    {
        /// <summary>
        /// Counts PreviewMouseMove events since the button went down, not pixels moved.
        /// </summary>
        private int _AmountMoved;
        private bool _StartDrag;

        public DataTemplate DragTemplate { get; set; }

        public bool IsDropTarget { get; set; }

        public bool IsDragItem { get; set; }

        public static readonly DependencyProperty DropCommandProperty = DependencyProperty.Register("DropCommand", typeof(ICommand), typeof(DragDropBehavior), new UIPropertyMetadata(null));

        public ICommand DropCommand
        {
            get { return (ICommand)GetValue(DropCommandProperty); }
            set { SetValue(DropCommandProperty, value); }
        }

        public static readonly DependencyProperty DropTypeProperty = DependencyProperty.Register("DropType", typeof(Type), typeof(DragDropBehavior), new UIPropertyMetadata(null));

        public Type DropType
        {
            get { return (Type)GetValue(DropTypeProperty); }
            set { SetValue(DropTypeProperty, value); }
        }

        protected override void OnAttached()
        {
            // Read only once, at attach time; setting IsDropTarget later changes what PreviewDrop
            // does but not AllowDrop.
            this.AssociatedObject.AllowDrop = this.IsDropTarget;

            this.AssociatedObject.PreviewDrop += (s, e) =>
            {
                this._StartDrag = false;

                if (this.IsDropTarget)
                    this.DropCommand.Execute(e.Data.GetData(this.DropType));
            };

            this.AssociatedObject.PreviewMouseLeftButtonDown += (s, e) =>
            {
                if (this.IsDragItem)
                {
                    AssociatedObject.Effect = new DropShadowEffect
                    {
                        Color = Colors.Black,
                        BlurRadius = 6,
                        Direction = 0,
                        ShadowDepth = 0
                    };
                    this._AmountMoved = 0;
                    this._StartDrag = true;
                }
            };

            this.AssociatedObject.PreviewMouseLeftButtonUp += (s, e) =>
            {
                if (this.IsDragItem)
                {
                    AssociatedObject.Effect = null;
                    this._AmountMoved = 0;
                    this._StartDrag = false;
                }
            };

            this.AssociatedObject.PreviewMouseMove += (s, e) =>
            {
                if (this._StartDrag)
                {
                    this._AmountMoved += 1;

                    // The first four move events are tolerated, so a click with slight jitter does
                    // not start a drag; the fifth event (count 5) starts it.
                    if (this._AmountMoved > 4)
                    {
                        AssociatedObject.Effect = null;
                        // DoDragDrop returns only when the drag ends, so the flag is cleared
                        // afterwards and further moves start no new drag until the button is
                        // pressed again.
                        DragDrop.DoDragDrop(AssociatedObject, AssociatedObject.DataContext, DragDropEffects.Copy);

                        this._StartDrag = false;
                    }
                }
            };

            base.OnAttached();
        }
    }
}
