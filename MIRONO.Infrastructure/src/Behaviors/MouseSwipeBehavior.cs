/*
 * Lets a left-button mouse drag scroll a ScrollViewer that is the attached element or lies inside
 * it. Mouse down records the press point and the view's offsets and remembers the pressed element.
 * Each move made while the left button is held and that element is the sender shifts one offset by
 * the distance dragged. Mouse up forgets the element, so moves after it scroll nothing until the
 * next press.
 */
namespace MIRONO.Infrastructure.Behaviors
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Interactivity;
    using Diagnostics;
    using Helpers;

    /// <summary>
    /// Drags the ScrollViewer inside a pressed element with the left mouse button. The scroll
    /// offset moves on from its value at the press point by the distance dragged.
    /// </summary>
    public class MouseSwipeBehavior : Behavior<UIElement>
    {
        #region Enums

        private enum SwipeDirection
        {
            None,
            Left,
            Right,
            Up,
            Down
        }
        #endregion

        #region Class Members

        /// <summary>
        /// Largest drift on the other axis, in device-independent units, that still lets a drag
        /// scroll along one axis.
        /// </summary>
        private const int AngleBuffer = 25;

        /// <summary>
        /// Element the current drag began on; null when no press is active, so moves are ignored.
        /// </summary>
        private object _scrollableObject;

        /// <summary>
        /// Press point, relative to the root, as GetPosition(null) gives it.
        /// </summary>
        private double _startX;

        private double _startY;

        /// <summary>
        /// Latest pointer position during a drag, in the same frame as the press point.
        /// </summary>
        private double _endX;

        private double _endY;

        /// <summary>
        /// Scroll offsets at the press point; a drag moves the view on from them.
        /// </summary>
        private double _startHorizontalOffset;

        private double _startVerticalOffset;

        #endregion

        #region Methods

        private void ResetCoordinates()
        {
            _startX = 0.0;
            _startY = 0.0;
            _endX = 0.0;
            _endX = 0.0;
        }
        #endregion

        #region Event Handlers

        protected override void OnAttached()
        {
            // just log stuff
            TraceHelper.WriteDebug("OnAttached; Attaching mouse swipe behavior");

            // Preview events reach this element before its children, so a drag that starts on an
            // item inside the ScrollViewer is still caught.
            AssociatedObject.PreviewMouseDown += OnMouseDown;
            AssociatedObject.PreviewMouseMove += OnMouseMove;
            AssociatedObject.PreviewMouseUp += OnMouseUp;
            base.OnAttached();
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // Scrolls only while the left button is held and the drag began on this element
                // after a ScrollViewer was found.
                if (e.LeftButton == MouseButtonState.Pressed && sender == _scrollableObject)
                {
                    var p = e.GetPosition(null);

                    _endX = p.X;
                    _endY = p.Y;

                    var scrollViewer = sender as ScrollViewer ?? XfeHelper.FindVisualChild<ScrollViewer>(sender as FrameworkElement);
                    if (scrollViewer == null)
                    {
                        TraceHelper.WriteDebug("OnMouseMove; Something went terribly wrong");
                        return;
                    }

                    // The signed distance is added to the offset the view had at the press point. For
                    // example, a 120 px drag to the right moves the horizontal offset on by 120, and
                    // a leftward drag moves it back.
                    if (_endX > _startX && Math.Abs(_endY - _startY) < AngleBuffer)
                    {
                        // Both horizontal branches make the same call, so together they cover any
                        // drag whose vertical drift is under AngleBuffer. Example: press X 500,
                        // offset 300, pointer X 380: the offset becomes 180.
                        scrollViewer.ScrollToHorizontalOffset(_startHorizontalOffset + _endX - _startX);
                    }

                    else if (_endX <= _startX && Math.Abs(_endY - _startY) < AngleBuffer)
                    {
                        scrollViewer.ScrollToHorizontalOffset(_startHorizontalOffset + _endX - _startX);
                    }

                    else if (_endY > _startY && Math.Abs(_endX - _startX) < AngleBuffer)
                    {
                        // Vertical scrolling needs vertical drift of AngleBuffer or more, since
                        // smaller drift was taken as horizontal above, and horizontal drift under
                        // it. Example: press (500, 200), pointer (520, 260), offset 40: drift is
                        // 60 down and 20 across, so the vertical offset becomes 100. Drift of 25
                        // or more on both axes scrolls nothing.
                        scrollViewer.ScrollToVerticalOffset(_startVerticalOffset + _endY - _startY);
                    }

                    else if (_endY < _startY && Math.Abs(_endX - _startX) < AngleBuffer)
                    {
                        scrollViewer.ScrollToVerticalOffset(_startVerticalOffset + _endY - _startY);
                    }

                    AssociatedObject.UpdateLayout();

                }
            }
            catch (Exception swallow)
            {
                ExceptionHelper.Ignore(swallow);
            }
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing any button ends the drag, so later moves are ignored until the next press.
            _scrollableObject = null;
            ResetCoordinates();

        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var fe = sender as FrameworkElement;
                if (fe == null)
                {
                    TraceHelper.WriteDebug("OnMouseDown; bad element");
                    return;
                }

                // The attached element may itself be the ScrollViewer; otherwise one found inside
                // it by XfeHelper is used.
                var scrollViewer = sender as ScrollViewer ?? XfeHelper.FindVisualChild<ScrollViewer>(fe);
                if (scrollViewer == null)
                {
                    TraceHelper.WriteDebug("OnMouseDown; no scrollviewer");
                    return;
                }

                // Set only after a ScrollViewer is found, so moves never scroll for an element
                // without one.
                _scrollableObject = sender;

                // Recorded for any button press; moves still require the left button.
                var p = e.GetPosition(null);

                _startX = p.X;
                _startY = p.Y;
                // Each move adds its distance to these press-time offsets, so repeated moves
                // during one drag don't accumulate.
                _startHorizontalOffset = scrollViewer.HorizontalOffset;
                _startVerticalOffset = scrollViewer.VerticalOffset;
            }
            catch (Exception swallow)
            {
                ExceptionHelper.Ignore(swallow);
            }
        }
        #endregion

        #region Dependency Properties

        #region MouseSwipeLeft

        /// <summary>
        /// Command property with a null default; its change callback has an empty body.
        /// </summary>
        public static readonly DependencyProperty MouseSwipeLeftProperty =
            DependencyProperty.Register("MouseSwipeLeft",
                                        typeof(ICommand),
                                        typeof(MouseSwipeBehavior),
                                            new FrameworkPropertyMetadata(null, MouseSwipeLeftPropertyChanged));

        public ICommand MouseSwipeLeft
        {
            get { return (ICommand)GetValue(MouseSwipeLeftProperty); }
            set { SetValue(MouseSwipeLeftProperty, value); }
        }

        private static void MouseSwipeLeftPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        #endregion

        #region MouseSwipeRight

        public static readonly DependencyProperty MouseSwipeRightProperty =
            DependencyProperty.Register("MouseSwipeRight",
                                        typeof(ICommand),
                                        typeof(MouseSwipeBehavior),
                                        new FrameworkPropertyMetadata(null, MouseSwipeRightPropertyChanged));

        public ICommand MouseSwipeRight
        {
            get { return (ICommand)GetValue(MouseSwipeRightProperty); }
            set { SetValue(MouseSwipeRightProperty, value); }
        }

        private static void MouseSwipeRightPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        #endregion

        #region MouseSwipeUp

        public static readonly DependencyProperty MouseSwipeUpProperty =
            DependencyProperty.Register("MouseSwipeUp",
                                        typeof(ICommand),
                                        typeof(MouseSwipeBehavior),
                                        new FrameworkPropertyMetadata(null, MouseSwipeUpPropertyChanged));

        public ICommand MouseSwipeUp
        {
            get { return (ICommand)GetValue(MouseSwipeUpProperty); }
            set { SetValue(MouseSwipeUpProperty, value); }
        }

        private static void MouseSwipeUpPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        #endregion

        #region MouseSwipeDown

        public static readonly DependencyProperty MouseSwipeDownProperty =
            DependencyProperty.Register("MouseSwipeDown",
                                        typeof(ICommand),
                                        typeof(MouseSwipeBehavior),
                                        new FrameworkPropertyMetadata(null, MouseSwipeDownPropertyChanged));

        public ICommand MouseSwipeDown
        {
            get { return (ICommand)GetValue(MouseSwipeDownProperty); }
            set { SetValue(MouseSwipeDownProperty, value); }
        }

        private static void MouseSwipeDownPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        #endregion
        #endregion
    }
}
