/*
 * A ListView that scrolls horizontally when the user drags with the left mouse button, with its
 * scroll bars hidden. It publishes a scroll indicator's width, offset, visibility and opacity as
 * dependency properties. OnApplyTemplate finds the ScrollViewer inside template part "Bd",
 * switches it to pixel scrolling and attaches four handlers. A pressed mouse move first records a
 * start point; later moves capture the mouse, fade the indicator in and shift the offset by the
 * drag distance. Mouse-up releases capture, fades the indicator out and resets drag state, while
 * ScrollChanged recomputes the indicator geometry.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MIRONO.Presentation.Controls.DraggableListView
{
    public class DraggableListView : ListView
    {
        /// <summary>
        /// Stays null when the template has no "Bd" part or no ScrollViewer beneath it, and then no
        /// handlers are attached.
        /// </summary>
        internal ScrollViewer listViewScrollViewer;
        /// <summary>
        /// Only X is used: the horizontal offset captured when a drag starts.
        /// </summary>
        private Point initialOffset;
        private Point mouseDownPoint;
        /// <summary>
        /// Set by the first pressed move after a mouse-up, so a press alone does not start a drag.
        /// </summary>
        private Point mouseInitialPoint;
        private Point mouseCurrentPoint;
        private bool isScrolling;
        /// <summary>
        /// Reset to true on every mouse-up, so each new press records a fresh initial point.
        /// </summary>
        private bool isFirstMove = true;

        public DraggableListView()
        {
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            var border = this.GetTemplateChild("Bd");
            listViewScrollViewer = this.GetVisualChild<ScrollViewer>(border);

            if (listViewScrollViewer != null)
            {
                listViewScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
                listViewScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
                // Pixel scrolling makes HorizontalOffset match pointer distance in pixels rather
                // than item units.
                listViewScrollViewer.CanContentScroll = false;
                listViewScrollViewer.ScrollChanged += listViewScrollViewer_ScrollChanged;
                listViewScrollViewer.RequestBringIntoView += listViewScrollViewer_RequestBringIntoView;
                listViewScrollViewer.PreviewMouseMove += listViewScrollViewer_PreviewMouseMove;
                listViewScrollViewer.PreviewMouseUp += listViewScrollViewer_PreviewMouseUp;
            }
        }

        public double ScrollIndicatorWidth
        {
            get => (double)GetValue(ScrollIndicatorWidthProperty);
            set => SetValue(ScrollIndicatorWidthProperty, value);
        }

        public double ScrollIndicatorOffset
        {
            get => (double)GetValue(ScrollIndicatorOffsetProperty);
            set => SetValue(ScrollIndicatorOffsetProperty, value);
        }

        public Visibility ScrollIndicatorVisibility
        {
            get => (Visibility)GetValue(ScrollIndicatorVisibilityProperty);
            set => SetValue(ScrollIndicatorVisibilityProperty, value);
        }

        public double ScrollIndicatorOpacity
        {
            get => (double)GetValue(ScrollIndicatorOpacityProperty);
            set => SetValue(ScrollIndicatorOpacityProperty, value);
        }

        private void listViewScrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            mouseCurrentPoint = e.GetPosition(this);

            // The first pressed move only records its position and returns without scrolling.
            if (e.LeftButton == MouseButtonState.Pressed && isFirstMove)
            {
                isFirstMove = false;
                mouseInitialPoint = e.GetPosition(this);
                return;
            }

            if (e.LeftButton == MouseButtonState.Pressed && mouseInitialPoint != mouseCurrentPoint)
            {
                if (!isScrolling)
                {
                    isScrolling = true;
                    // Captured once per drag so every later move is measured from the same base
                    // offset.
                    initialOffset.X = listViewScrollViewer.HorizontalOffset;

                    if (ScrollIndicatorVisibility is Visibility.Visible)
                        Cursor = Cursors.ScrollWE;

                    // Capture keeps move and up events arriving when the pointer leaves the
                    // control mid-drag.
                    if (!listViewScrollViewer.IsMouseCaptured)
                        listViewScrollViewer.CaptureMouse();

                    ShowScrollIndicator(true);
                    // Equals the current point here, so the first scroll step has zero difference.
                    mouseDownPoint = e.GetPosition(this);
                }

                // Only X is applied. Example: the drag starts at X=300 with offset 100; at X=250
                // the difference is 50 and the offset becomes 150, so content follows the pointer.
                var difference = new Point(mouseDownPoint.X - mouseCurrentPoint.X, mouseDownPoint.Y - mouseCurrentPoint.Y);
                listViewScrollViewer.ScrollToHorizontalOffset(initialOffset.X + difference.X);
            }
        }

        private void listViewScrollViewer_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Runs on every mouse-up, even when no drag happened.
            isFirstMove = true;

            if (listViewScrollViewer.IsMouseCaptured)
                listViewScrollViewer.ReleaseMouseCapture();

            ShowScrollIndicator(false);

            if (isScrolling)
            {
                Cursor = Cursors.Arrow;
                isScrolling = false;
            }
        }

        private void listViewScrollViewer_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // Marking the request handled stops the viewer from jumping to a focused or selected
            // item, so the offset changes only by dragging or other scrolling.
            e.Handled = true;
        }

        private void listViewScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var viewportWidth = listViewScrollViewer.ViewportWidth;
            var extentWidth = listViewScrollViewer.ExtentWidth;
            var scrollableWidth = listViewScrollViewer.ScrollableWidth;
            var horizontalOffset = listViewScrollViewer.HorizontalOffset;

            // Example: viewport 400 and extent 1600 give width 100; horizontal offset 600 of
            // scrollable 1200 gives offset 0.5 × (400 − 100) = 150. Visible only when the extent
            // exceeds the viewport.
            ScrollIndicatorWidth = viewportWidth * viewportWidth / extentWidth;
            ScrollIndicatorOffset = horizontalOffset / scrollableWidth * (viewportWidth - ScrollIndicatorWidth);
            ScrollIndicatorVisibility = ScrollIndicatorWidth < viewportWidth ? Visibility.Visible : Visibility.Hidden;
            // These fixed pixel adjustments come after the visibility test, so they do not affect
            // it; the example ends at width 88, offset 157.
            ScrollIndicatorWidth -= 12;
            ScrollIndicatorOffset += 7;
        }

        private static void ScrollIndicatorWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        private static void ScrollIndicatorOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        private static void ScrollIndicatorVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        private static void ScrollIndicatorOpacityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Depth-first search that returns the element itself when it is a T, else the first match
        /// among its descendants in child order, or null.
        /// </summary>
        private T GetVisualChild<T>(
            DependencyObject element) where T : Visual
        {
            if (element is null)
                return null;

            var item = element as T;
            if (item != null)
                return item;

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                item = GetVisualChild<T>(child);

                if (item != null)
                    break;
            }

            return item;
        }

        private void ShowScrollIndicator(bool show)
        {
            // BeginAnimation replaces any running opacity animation, starting from the current
            // value, so a quick press and release fades smoothly.
            var animation = new DoubleAnimation(show ? 1 : 0, TimeSpan.FromSeconds(0.5));
            BeginAnimation(ScrollIndicatorOpacityProperty, animation);
        }

        /// <summary>
        /// No default value is given, so the doubles start at 0 and the visibility at Visible.
        /// </summary>
        public static readonly DependencyProperty ScrollIndicatorWidthProperty =
    DependencyProperty.Register(
        nameof(ScrollIndicatorWidth),
        typeof(double),
        typeof(DraggableListView),
        new FrameworkPropertyMetadata(ScrollIndicatorWidthChanged));

        public static readonly DependencyProperty ScrollIndicatorOffsetProperty =
            DependencyProperty.Register(
                nameof(ScrollIndicatorOffset),
                typeof(double),
                typeof(DraggableListView),
                new FrameworkPropertyMetadata(ScrollIndicatorOffsetChanged));

        public static readonly DependencyProperty ScrollIndicatorVisibilityProperty =
            DependencyProperty.Register(
                nameof(ScrollIndicatorVisibility),
                typeof(Visibility),
                typeof(DraggableListView),
                new FrameworkPropertyMetadata(ScrollIndicatorVisibilityChanged));

        public static readonly DependencyProperty ScrollIndicatorOpacityProperty =
            DependencyProperty.Register(
                nameof(ScrollIndicatorOpacity),
                typeof(double),
                typeof(DraggableListView),
                new FrameworkPropertyMetadata(ScrollIndicatorOpacityChanged));
    }
}
