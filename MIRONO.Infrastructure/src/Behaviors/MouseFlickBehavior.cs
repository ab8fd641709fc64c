/*
 * Turns a left-button mouse drag on a navigation control into one of four bound commands.
 * OnMouseDown records the press point and remembers the pressed element, and OnMouseMove then
 * updates the end point and the last qualifying direction. Only moves whose sender is that same
 * element take part. OnMouseUp runs the command for the stored direction and then clears the
 * element, the coordinates and the direction, so each drag starts from a press. All positions are
 * taken relative to the window root, so the press and move points share one frame.
 */
namespace MIRONO.Infrastructure.Behaviors
{
    using System;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Interactivity;
    using Diagnostics;
    using Interfaces;
    using TraceHelper = MIRONO.Infrastructure.Diagnostics.TraceHelper;

    /// <summary>
    /// Runs a direction command on mouse up after a left-button drag on an
    /// IMironoMinotaurNavigationControl. The drag must travel more than 50 px along one axis, with
    /// less than AngleBuffer drift on the other axis.
    /// </summary>
    public class MouseFlickBehavior : Behavior<UIElement>
    {
        #region Enums
        /// <summary>
        /// Left is picked for a rightward drag (growing X) and Up for a downward drag (growing Y),
        /// as in the touch behavior.
        /// </summary>
        private enum FlickDirection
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
        /// Off-axis drift must be strictly below this value, so a drift of exactly 25 px fails the
        /// axis test.
        /// </summary>
        private const int AngleBuffer = 25;

        /// <summary>
        /// Only OnMouseMove sets a direction; OnMouseUp reads it. OnAttached, OnMouseDown and the
        /// mouse-up finally block set it back to None.
        /// </summary>
        private FlickDirection _direction;

        /// <summary>
        /// Set only for navigation controls, so drags on other elements never pick a direction.
        /// </summary>
        private object _flickableObject;

        /// <summary>
        /// Press point in window-root coordinates, set only when the press lands on a navigation
        /// control.
        /// </summary>
        private double _startX;

        private double _startY;

        /// <summary>
        /// Latest move point in the same frame, overwritten on every qualifying move.
        /// </summary>
        private double _endX;

        private double _endY;

        #endregion

        #region Methods
        /// <summary>
        /// Clears the coordinates between drags. Because _endX is assigned twice, _endY keeps its
        /// last value.
        /// </summary>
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
            TraceHelper.WriteDebug("OnAttached; Attaching mouse flick behavior");

            _direction = FlickDirection.None;

            // Preview (tunnelling) events reach this element before its children see them.
            AssociatedObject.PreviewMouseDown += OnMouseDown;
            AssociatedObject.PreviewMouseMove += OnMouseMove;
            AssociatedObject.PreviewMouseUp += OnMouseUp;
            base.OnAttached();
        }
        
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // With no qualifying press, _flickableObject is null, so no move matches it and no
                // direction is picked.
                if (e.LeftButton == MouseButtonState.Pressed && sender == _flickableObject)
                {
                    var p = e.GetPosition(null);

                    _endX = p.X;
                    _endY = p.Y;

                    // The 50 px travel threshold sits inside each branch. For example, a 30 px
                    // move to the right enters the first branch but keeps the earlier direction,
                    // and the vertical tests are skipped.
                    if (_endX > _startX
                        && Math.Abs(_endY - _startY) < AngleBuffer)
                    {
                        // Worked case: a press at (100,100) and a move to (170,110) give dx = 70 >
                        // 50 and dy = 10 < 25, so Left is stored.
                        if ((_endX - _startX) > 50)
                        {
                            _direction = FlickDirection.Left;
                        }
                    }

                    else if (_endX <= _startX
                        && Math.Abs(_endY - _startY) < AngleBuffer)
                    {
                        // A move that returns to exactly the start X lands in this branch with
                        // zero travel, so the direction stays as it was.
                        if ((_startX - _endX) > 50)
                        {
                            _direction = FlickDirection.Right;
                        }
                    }

                    else if (_endY > _startY
                        && Math.Abs(_endX - _startX) < AngleBuffer)
                    {
                        // Reached only when the horizontal tests fail on drift, so a mostly
                        // vertical drag needs horizontal drift under 25 px.
                        if ((_endY - _startY) > 50)
                        {
                            _direction = FlickDirection.Up;
                        }
                    }

                    else if (_endY < _startY
                        && Math.Abs(_endX - _startX) < AngleBuffer)
                    {
                        if ((_startY - _endY) > 50)
                        {
                            // The last qualifying move wins. A drag that goes 60 px right, then
                            // ends more than 50 px left of the start, runs the Right command.
                            _direction = FlickDirection.Down;
                        }
                    }

                    // Runs on every move that passes the button and sender check, whether or not
                    // the direction changed.
                    AssociatedObject.UpdateLayout();
                }
            }
            catch (Exception exception)
            {
                // On an error the stored direction keeps its earlier value and the drag goes on.
                ExceptionHelper.Ignore(exception);
            }
        }

        /// <summary>
        /// Handles the release of any mouse button, and neither the sender nor the button is
        /// checked, so the stored direction fires on the first mouse up after a drag.
        /// </summary>
        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Commands run with a null parameter. An unbound command throws here, and the
                // catch absorbs the error.
                switch (_direction)
                {
                    // None matches no case, so a click without a qualifying drag runs no command.
                    case FlickDirection.Left:
                        MouseFlickLeft.Execute(null);
                        break;
                    case FlickDirection.Right:
                        MouseFlickRight.Execute(null);
                        break;
                    case FlickDirection.Up:
                        MouseFlickUp.Execute(null);
                        break;
                    case FlickDirection.Down:
                        MouseFlickDown.Execute(null);
                        break;
                }
            }
            catch (Exception swallow)
            {
            }
            finally
            {
                // Cleared whether or not a command ran or failed, so every drag starts fresh.
                _flickableObject = null;
                // The press point is set again on the next press, so these zeros are never used as
                // a start.
                ResetCoordinates();
                _direction = FlickDirection.None;
            }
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

                // Presses on other elements leave _flickableObject null, so their moves are
                // ignored until a navigation control is pressed.
                if (fe is IMironoMinotaurNavigationControl)
                {
                    _flickableObject = sender;

                    // Cleared at press time so a direction left over from an earlier drag cannot
                    // fire.
                    _direction = FlickDirection.None;

                    // Measured relative to the root, like the move points, so the deltas do not
                    // depend on which child was hit.
                    var p = e.GetPosition(null);

                    _startX = p.X;
                    _startY = p.Y;
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.Ignore(exception);
            }
        }
        #endregion

        #region Dependency Properties

        #region MouseFlickLeft

        /// <summary>
        /// Bindable command for a rightward drag; null by default until it is set or bound.
        /// </summary>
        public static readonly DependencyProperty MouseFlickLeftProperty =
            DependencyProperty.Register("MouseFlickLeft",
                                        typeof(ICommand),
                                        typeof(MouseFlickBehavior),
                                            new FrameworkPropertyMetadata(null, MouseFlickLeftPropertyChanged));

        public ICommand MouseFlickLeft
        {
            get { return (ICommand)GetValue(MouseFlickLeftProperty); }
            set { SetValue(MouseFlickLeftProperty, value); }
        }

        /// <summary>
        /// Does nothing; the current command is read from the property at mouse up.
        /// </summary>
        private static void MouseFlickLeftPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        #endregion

        #region MouseFlickRight

        /// <summary>
        /// Bindable command for a leftward drag; null by default.
        /// </summary>
        public static readonly DependencyProperty MouseFlickRightProperty =
            DependencyProperty.Register("MouseFlickRight",
                                        typeof(ICommand),
                                        typeof(MouseFlickBehavior),
                                        new FrameworkPropertyMetadata(null, MouseFlickRightPropertyChanged));

        public ICommand MouseFlickRight
        {
            get { return (ICommand)GetValue(MouseFlickRightProperty); }
            set { SetValue(MouseFlickRightProperty, value); }
        }

        private static void MouseFlickRightPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        #endregion

        #region MouseFlickUp

        /// <summary>
        /// Bindable command for a downward drag (growing Y); null by default.
        /// </summary>
        public static readonly DependencyProperty MouseFlickUpProperty =
            DependencyProperty.Register("MouseFlickUp",
                                        typeof(ICommand),
                                        typeof(MouseFlickBehavior),
                                        new FrameworkPropertyMetadata(null, MouseFlickUpPropertyChanged));

        public ICommand MouseFlickUp
        {
            get { return (ICommand)GetValue(MouseFlickUpProperty); }
            set { SetValue(MouseFlickUpProperty, value); }
        }

        private static void MouseFlickUpPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        #endregion

        #region MouseFlickDown

        /// <summary>
        /// Bindable command for an upward drag (shrinking Y); null by default.
        /// </summary>
        public static readonly DependencyProperty MouseFlickDownProperty =
            DependencyProperty.Register("MouseFlickDown",
                                        typeof(ICommand),
                                        typeof(MouseFlickBehavior),
                                        new FrameworkPropertyMetadata(null, MouseFlickDownPropertyChanged));

        public ICommand MouseFlickDown
        {
            get { return (ICommand)GetValue(MouseFlickDownProperty); }
            set { SetValue(MouseFlickDownProperty, value); }
        }

        private static void MouseFlickDownPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        #endregion

        #endregion
    }
}
