/*
 * Turns single-finger touch moves on the attached element into flick actions: it drives a
 * ScrollViewer found inside the element and runs bound commands. Touch down records the start
 * point and device id and resets the stored direction. Each touch move compares the current point
 * with that start and stores a direction. A system Flick gesture then runs the command for the
 * stored direction, and touch up jumps the ScrollViewer to one end based on the whole move. The
 * start point, device list and direction are shared across these handlers, so each contact is
 * expected to begin with a touch down.
 */
namespace MIRONO.Infrastructure.Behaviors
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Interactivity;
    using Diagnostics;
    using Helpers;

    public class FlickTouchBehavior : Behavior<UIElement>
    {
        /// <summary>
        /// Ids of touch devices that went down since the list was last cleared; Contains keeps an
        /// id from being added twice. Moves store a direction only while the list holds exactly one
        /// id, so a second finger stops new directions. Touch up and the Tap, RightTap and
        /// HoldEnter gestures clear it.
        /// </summary>
        private readonly List<int> _activeDevices = new List<int>();

        /// <summary>
        /// Start point of the current contact, relative to the attached element; null means none.
        /// Touch down sets it, the first move seeds it if it is still null, and every touch up sets
        /// it back to null.
        /// </summary>
        private TouchPoint _touchStart;

        /// <summary>
        /// Largest drift across the main axis, in device-independent units, that still counts as a
        /// straight flick.
        /// </summary>
        private const int AngleBuffer = 25;

        /// <summary>
        /// Direction found by the latest qualifying touch move. It is None after a touch down until
        /// a move qualifies, and only the Flick gesture reads it.
        /// </summary>
        private FlickDirection _direction;

        #region Enums

        private enum FlickDirection
        {
            None,
            Left,
            Right,
            Up,
            Down
        }
        #endregion

        #region Event Handlers

        protected override void OnAttached()
        {
            // just log stuff
            TraceHelper.WriteDebug("OnAttached; Attaching flick behavior");

            // Starts with no direction, so a Flick before any touch runs no command.
            _direction = FlickDirection.None;

            // Preview events reach this element before its children handle them, so contacts that
            // begin on any child are seen too.
            AssociatedObject.PreviewTouchDown += OnTouchDown;
            AssociatedObject.PreviewTouchUp += OnTouchUp;
            AssociatedObject.PreviewTouchMove += OnTouchMove;
            AssociatedObject.StylusSystemGesture += OnGesture;
            base.OnAttached();
        }

        private void OnGesture(object sender, StylusSystemGestureEventArgs e)
        {
            var fe = sender as FrameworkElement;
            if (fe == null)
            {
                TraceHelper.WriteDebug("OnGesture; bad element");
                return;
            }

            // Gestures are acted on only when the element holds a ScrollViewer; without one, even
            // a Flick runs no command.
            var scrollViewer = XfeHelper.FindVisualChild<ScrollViewer>(fe);
            if (scrollViewer == null)
            {
                TraceHelper.WriteDebug("OnGesture; no scrollviewer");
                return;
            }

            TraceHelper.WriteDebug("Gesture; {0}", e.SystemGesture);

            switch (e.SystemGesture)
            {
                // A tap or hold drops the tracked device ids, so the next touch down starts the
                // count again from one.
                case SystemGesture.Tap:
                case SystemGesture.RightTap:
                case SystemGesture.HoldEnter:
                    _activeDevices.Clear();
                    break;

                case SystemGesture.Flick:
                    // Uses the direction stored by OnTouchMove. With None no command runs. An
                    // unbound command property is null and is skipped.
                    switch (_direction)
                    {
                        case FlickDirection.Left:
                            if (FlickLeft != null) FlickLeft.Execute(null);
                            break;
                        case FlickDirection.Right:
                            if (FlickRight != null) FlickRight.Execute(null);
                            break;
                        case FlickDirection.Up:
                            if (FlickUp != null) FlickUp.Execute(null);
                            break;
                        case FlickDirection.Down:
                            if (FlickDown != null) FlickDown.Execute(null);
                            break;
                    }
                    break;

                case SystemGesture.TwoFingerTap:
                    // Marking a two-finger tap handled keeps later handlers that skip handled
                    // events from acting on it.
                    e.Handled = true;
                    break;

                case SystemGesture.None:
                case SystemGesture.Drag:
                case SystemGesture.RightDrag:
                case SystemGesture.HoldLeave:
                case SystemGesture.HoverEnter:
                case SystemGesture.HoverLeave:
                    break;

                default:
                    // Any gesture value not listed above throws.
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void OnTouchMove(object sender, TouchEventArgs e)
        {
            try
            {

                // A move with no start point seeds the start from this point and stores no
                // direction; the next move is measured from here.
                if (_touchStart == null)
                {
                    TraceHelper.WriteDebug("OnTouchMove; No touch");
                    var touchedElement = sender as FrameworkElement;
                    if (touchedElement != null)
                    {
                        TraceHelper.WriteDebug("OnTouchMove; bad element");
                        _touchStart = e.GetTouchPoint(touchedElement);
                    }
                    return;
                }

                // Measured against the attached element. The handlers are attached there, so the
                // sender is that same element and the start point from touch down shares its
                // frame.
                var tp = e.GetTouchPoint(AssociatedObject);
                var hit = tp.TouchDevice.DirectlyOver as FrameworkElement;
                TraceHelper.WriteDebug("OnTouchMove; Touch Device: {0}", hit == null ? null : hit.GetType());
                // When the element directly under the touch has a Tag reading "notouch", the
                // stored direction stays unchanged for this move.
                if (hit != null
                    && hit.Tag != null
                    && hit.Tag.ToString() == "notouch")
                {
                    TraceHelper.WriteDebug("OnTouchMove; Found a touch element with notouch set");
                    return;
                }

                var fe = sender as FrameworkElement;
                if (fe == null)
                {
                    TraceHelper.WriteDebug("OnTouchMove; bad element");
                    return;
                }

                // The tests run in order and the first match wins, so with one device a move
                // inside AngleBuffer on both axes is taken as horizontal. A larger X stores Left
                // and an equal or smaller X stores Right; a larger Y stores Up and a smaller Y
                // stores Down. Example: start (100, 100), now (110, 105): X grew and Y drift is 5
                // < 25, so Left. At (100, 140) the Y drift of 40 fails both horizontal tests; X
                // drift is 0 and Y grew, so Up. Drift of 25 or more on both axes keeps the old
                // direction.
                if (tp.Position.X > _touchStart.Position.X
                    && Math.Abs(tp.Position.Y - _touchStart.Position.Y) < AngleBuffer
                    && _activeDevices.Count == 1)
                {
                    TraceHelper.WriteDebug("OnTouchMove; flick left");

                    _direction = FlickDirection.Left;
                    AssociatedObject.UpdateLayout();
                }

                else if (tp.Position.X <= _touchStart.Position.X
                    && Math.Abs(tp.Position.Y - _touchStart.Position.Y) < AngleBuffer
                    && _activeDevices.Count == 1)
                {
                    TraceHelper.WriteDebug("OnTouchMove; Flick right");

                    _direction = FlickDirection.Right;
                    AssociatedObject.UpdateLayout();
                }

                else if (tp.Position.Y > _touchStart.Position.Y
                         && Math.Abs(tp.Position.X - _touchStart.Position.X) < AngleBuffer
                         && _activeDevices.Count == 1)
                {
                    TraceHelper.WriteDebug("OnTouchMove; Flick Up");

                    _direction = FlickDirection.Up;
                    AssociatedObject.UpdateLayout();
                }


                else if (tp.Position.Y < _touchStart.Position.Y
                         && Math.Abs(tp.Position.X - _touchStart.Position.X) < AngleBuffer
                         && _activeDevices.Count == 1)
                {
                    TraceHelper.WriteDebug("OnTouchMove; Flick Down ");

                    _direction = FlickDirection.Down;
                    AssociatedObject.UpdateLayout();
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }

        }

        private void OnTouchDown(object sender, TouchEventArgs e)
        {
            try
            {
                // Every new contact clears the direction, so a flick is judged only from moves
                // made after it.
                _direction = FlickDirection.None;
                TraceHelper.WriteDebug("OnTouchDown; Touch Down Device: {0}, Sender: {1}", e.Device, sender);

                var fe = sender as FrameworkElement;
                if (fe == null)
                {
                    return;
                }

                if (!_activeDevices.Contains(e.TouchDevice.Id))
                {
                    _activeDevices.Add(e.TouchDevice.Id);
                }

                // The start point is replaced on each touch down, so with two fingers the later
                // one becomes the origin.
                _touchStart = e.GetTouchPoint(fe);
            }
            catch (Exception exception)
            {
                ExceptionHelper.Ignore(exception);
            }
        }

        private void OnTouchUp(object sender, TouchEventArgs e)
        {
            try
            {
                TraceHelper.WriteDebug("OnTouchUp;");
                // A touch up with no start point does nothing; the finally block still clears it.
                if (_touchStart == null)
                {
                    return;
                }

                TraceHelper.WriteDebug("OnTouchUp; Touch up Device {0}", _activeDevices.Count);
                // The list is cleared before any check below, so even an early return ends the
                // device count.
                _activeDevices.Clear();
                var tp = e.GetTouchPoint(AssociatedObject);

                var fe = sender as FrameworkElement;
                if (fe == null)
                {
                    TraceHelper.WriteDebug("OnTouchUp; bad element");
                    return;
                }

                var scrollViewer = XfeHelper.FindVisualChild<ScrollViewer>(fe);
                if (scrollViewer == null)
                {
                    TraceHelper.WriteDebug("OnTouchUp; no scrollviewer");
                    return;
                }

                // A touch that ends where it began is left to other handlers.
                if (tp.Position == _touchStart.Position)
                {
                    return;
                }

                // The axis with the larger travel wins, and its cross drift must then stay under
                // AngleBuffer. Example: start (100, 100), end (300, 110): travel is 200 across and
                // 10 down, so horizontal; X grew and drift is 10, so the view jumps to its left
                // end and the event is marked handled. An end at (300, 140) is still horizontal,
                // but drift 40 stops any jump. Equal travel on both axes falls to the vertical
                // branch.
                if (Math.Abs(tp.Position.Y - _touchStart.Position.Y) < Math.Abs(tp.Position.X - _touchStart.Position.X))
                {
                    if (tp.Position.X > _touchStart.Position.X
                     && Math.Abs(tp.Position.Y - _touchStart.Position.Y) < AngleBuffer)
                    {
                        TraceHelper.WriteDebug("OnTouchUp; Flick Left");
                        scrollViewer.ScrollToLeftEnd();
                        e.Handled = true;
                    }
                    else if (tp.Position.X < _touchStart.Position.X
                     && Math.Abs(tp.Position.Y - _touchStart.Position.Y) < AngleBuffer)
                    {
                        // A move with drift of AngleBuffer or more flicks neither way.
                        TraceHelper.WriteDebug("OnTouchUp; Flick Right");
                        scrollViewer.ScrollToRightEnd();
                        e.Handled = true;
                    }
                }
                else
                {
                    // A larger Y jumps to the top and a smaller Y to the bottom, each only while X
                    // drift is under AngleBuffer.
                    if (tp.Position.Y > _touchStart.Position.Y
                        && Math.Abs(tp.Position.X - _touchStart.Position.X) < AngleBuffer)
                    {
                        TraceHelper.WriteDebug("OnTouchUp; Flick up");
                        scrollViewer.ScrollToTop();
                        e.Handled = true;
                    }
                    else if (tp.Position.Y < _touchStart.Position.Y
                        && Math.Abs(tp.Position.X - _touchStart.Position.X) < AngleBuffer)
                    {
                        TraceHelper.WriteDebug("OnTouchUp; Flick down");
                        scrollViewer.ScrollToBottom();
                        e.Handled = true;
                    }
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
            finally
            {
                // Clearing here makes the next move seed a new start if no touch down comes first.
                _touchStart = null;
            }
        }
        #endregion

        #region FlickLeft Dependency Property

        /// <summary>
        /// Command run by a Flick gesture when the stored direction is Left; its default is null,
        /// which the gesture handler skips.
        /// </summary>
        public static readonly DependencyProperty FlickLeftProperty =
            DependencyProperty.Register("FlickLeft",
                                        typeof (ICommand),
                                        typeof (FlickTouchBehavior),
                                            new FrameworkPropertyMetadata(null, FlickLeftPropertyChanged));

        public ICommand FlickLeft
        {
            get { return (ICommand) GetValue(FlickLeftProperty); }
            set { SetValue(FlickLeftProperty, value); }
        }

        private static void FlickLeftPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var region = (FlickTouchBehavior) d;
                var command = (ICommand)e.NewValue;
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        #endregion

        #region FlickDown Dependency Property

        /// <summary>
        /// Command run by a Flick gesture when the stored direction is Down; null by default.
        /// </summary>
        public static readonly DependencyProperty FlickDownProperty =
            DependencyProperty.Register("FlickDown",
                                        typeof(ICommand),
                                        typeof(FlickTouchBehavior),
                                            new FrameworkPropertyMetadata(null, FlickDownPropertyChanged));

        public ICommand FlickDown
        {
            get { return (ICommand)GetValue(FlickDownProperty); }
            set { SetValue(FlickDownProperty, value); }
        }

        private static void FlickDownPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var region = (FlickTouchBehavior)d;
                var command = (ICommand)e.NewValue;
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        #endregion

        #region FlickUp Dependency Property

        /// <summary>
        /// Command run by a Flick gesture when the stored direction is Up; null by default.
        /// </summary>
        public static readonly DependencyProperty FlickUpProperty =
            DependencyProperty.Register("FlickUp",
                                        typeof(ICommand),
                                        typeof(FlickTouchBehavior),
                                            new FrameworkPropertyMetadata(null, FlickUpPropertyChanged));

        public ICommand FlickUp
        {
            get { return (ICommand)GetValue(FlickUpProperty); }
            set { SetValue(FlickUpProperty, value); }
        }

        private static void FlickUpPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var region = (FlickTouchBehavior)d;
                var command = (ICommand)e.NewValue;
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        #endregion

        #region FlickRight Dependency Property

        /// <summary>
        /// Command run by a Flick gesture when the stored direction is Right; null by default.
        /// </summary>
        public static readonly DependencyProperty FlickRightProperty =
            DependencyProperty.Register("FlickRight",
                                        typeof(ICommand),
                                        typeof(FlickTouchBehavior),
                                        new FrameworkPropertyMetadata(null, FlickRightPropertyChanged));

        public ICommand FlickRight
        {
            get { return (ICommand)GetValue(FlickRightProperty); }
            set { SetValue(FlickRightProperty, value); }
        }

        private static void FlickRightPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var region = (FlickTouchBehavior)d;
                var command = (ICommand)e.NewValue;
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        #endregion
    }
}
