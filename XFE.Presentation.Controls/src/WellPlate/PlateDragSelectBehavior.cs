/*
 * Turns left-button drags over a UniformGrid into a rubber-band selection of the data items under
 * the rectangle. Pressing the button records the start point, and after more than six move events
 * Start adds a dashed adorner and captures the mouse. Each later move hit-tests the rectangle,
 * sends the hit data contexts to SelectionChangedCommand and the items that dropped out to
 * DeselectItemsCommand. Releasing the button removes the adorner, sends the final set to
 * DragCompleteCommand and resets all state. These three commands are invoked without null checks,
 * so they must be bound.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interactivity;
using System.Windows.Media;

namespace MIRONO.Presentation.Controls.WellPlate
{
    public class PlateDragSelectBehavior : Behavior<UniformGrid>
    {
        public static readonly DependencyProperty SelectionChangedCommandProperty =
            DependencyProperty.Register("SelectionChangedCommand", typeof(ICommand), typeof(PlateDragSelectBehavior),
                                        new UIPropertyMetadata(null));

        public static readonly DependencyProperty DeselectItemsCommandProperty =
            DependencyProperty.Register("DeselectItemsCommand", typeof(ICommand), typeof(PlateDragSelectBehavior),
                                        new UIPropertyMetadata(null));

        public static readonly DependencyProperty StartDragSelectCommandProperty =
            DependencyProperty.Register("StartDragSelectCommand", typeof(ICommand), typeof(PlateDragSelectBehavior),
                                        new UIPropertyMetadata(null));

        public static readonly DependencyProperty DragCompleteCommandProperty =
            DependencyProperty.Register("DragCompleteCommand", typeof(ICommand), typeof(PlateDragSelectBehavior),
                                        new UIPropertyMetadata(null));


        /// <summary>
        /// Set on button press and cleared once the drag starts or the button is released; it marks
        /// a press that has not yet become a drag.
        /// </summary>
        bool _MouseStarted;
        bool _Dragging;
        Point _StartPoint;
        /// <summary>
        /// Counts move events, not pixels, between the press and the start of the drag.
        /// </summary>
        int _InitialMoveAmount;
        PlateDragSelectionAdorner _SelectionAdorner;
        AdornerLayer _AdornerLayer;
        /// <summary>
        /// Reused on every move and cleared at its start; _LastHitResults holds a copy from the
        /// previous move and stays null until the first move of a drag.
        /// </summary>
        List<object> _HitResults;
        List<object> _LastHitResults;

        protected override void OnAttached()
        {
            // The adorner layer is looked up at attach time; if none exists yet, Start looks it
            // up again once the grid is in the visual tree.
            _AdornerLayer = AdornerLayer.GetAdornerLayer(AssociatedObject);
            _HitResults = new List<object>();

            AssociatedObject.PreviewMouseLeftButtonDown += AssociatedObject_MouseLeftButtonDown;
            AssociatedObject.PreviewMouseLeftButtonUp += AssociatedObject_MouseLeftButtonUp;
            AssociatedObject.PreviewMouseMove += AssociatedObject_MouseMove;
            AssociatedObject.LostFocus += AssociatedObject_LostFocus;
            AssociatedObject.KeyDown += AssociatedObject_KeyDown;
            AssociatedObject.KeyUp += AssociatedObject_KeyUp;

            base.OnAttached();
        }

        private void AssociatedObject_KeyUp(object sender, KeyEventArgs e)
        {
        }

        private void AssociatedObject_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.LeftAlt:
                    break;
            }
        }

        void AssociatedObject_MouseMove(object sender, MouseEventArgs e)
        {
            // The threshold is a count of events: with the button down, the seventh move event
            // (count 7 > 6) starts the drag, however short the motion.
            if (_MouseStarted && !_Dragging)
            {
                _InitialMoveAmount++;
                if (_InitialMoveAmount > 6)
                {
                    Start();
                }
            }
            else if (_Dragging)
            {
                var currentPoint = e.GetPosition(AssociatedObject);
                _SelectionAdorner.UpdateRectangle(new Rect(_StartPoint, currentPoint));
                _HitResults.Clear();
                var addedSome = false;

                // A geometry hit test over the rubber-band rectangle; the filter leaves out
                // buttons and everything inside them, and the callback collects each hit element's
                // DataContext once, so several visuals that share one item add it only once.
                VisualTreeHelper.HitTest(AssociatedObject, ButtonHitTestFilter,
                                         r =>
                                         {
                                             if (r.VisualHit != null)
                                             {
                                                 var frameworkElement = r.VisualHit as FrameworkElement;
                                                 if (frameworkElement != null && !_HitResults.Contains(frameworkElement.DataContext))
                                                 {
                                                     _HitResults.Add(frameworkElement.DataContext);
                                                     addedSome = true;
                                                 }
                                             }
                                             return HitTestResultBehavior.Continue;
                                         },
                                         new GeometryHitTestParameters(new RectangleGeometry(new Rect(_StartPoint, currentPoint))));

                // The list was cleared first, so this fires on every move on which the rectangle
                // covers at least one item, and it passes the live list that the next move will
                // clear.
                if (addedSome)
                {
                    SelectionChangedCommand.Execute(_HitResults);
                }

                if (_LastHitResults != null)
                {
                    // Deselection is reported for every item in the last hit list that is no
                    // longer hit, whatever the change in count.
                    if (_LastHitResults.Count > 0)
                    {
                        // Except keeps the previously hit items that are not hit now: last {A,B,C}
                        // and now {A,B} gives {C}. The result is copied into a new list because
                        // the query is lazy over _HitResults, which the next move changes.
                        var deselectedItems = _LastHitResults.Select(l => l).Except(_HitResults);
                        if (deselectedItems.Count() > 0)
                        {
                            DeselectItemsCommand.Execute(new List<object>(deselectedItems));
                        }
                    }
                }

                // A copy is taken because _HitResults is cleared and refilled on the next move.
                _LastHitResults = _HitResults.ToList();
            }

        }

        /// <summary>
        /// Compares exact types, so controls derived from Button are still hit-tested.
        /// </summary>
        public HitTestFilterBehavior ButtonHitTestFilter(DependencyObject o)
        {
            if (o.GetType() == typeof(System.Windows.Controls.Button))
            {
                return HitTestFilterBehavior.ContinueSkipSelfAndChildren;
            }
            return HitTestFilterBehavior.Continue;
        }

        void AssociatedObject_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Runs on every button release, including a plain click that never started a drag.
        /// </summary>
        void AssociatedObject_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Release();
        }

        /// <summary>
        /// Preview events tunnel down, so the grid records the press before child elements handle
        /// it; the point is in grid coordinates, the same space used for the rectangle and the hit
        /// test.
        /// </summary>
        void AssociatedObject_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _MouseStarted = true;
            _StartPoint = e.GetPosition(AssociatedObject);
        }

        private void Release()
        {
            if (_SelectionAdorner != null)
            {
                _AdornerLayer.Remove(_SelectionAdorner);
            }
            // A completed drag is reported only after at least one move ran during the drag; that
            // report can be an empty list if nothing was hit.
            if (_LastHitResults != null)
            {
                // The receiver gets its own copy, so the Clear that follows does not empty what it
                // was given.
                DragCompleteCommand.Execute(new List<object>(_LastHitResults.ToList()));
                _LastHitResults.Clear();
                _LastHitResults = null;
            }
            _Dragging = false;
            _MouseStarted = false;
            _InitialMoveAmount = 0;
            AssociatedObject.ReleaseMouseCapture();
        }

        /// <summary>
        /// The adorner layer is looked up again here because at attach time the grid may not have
        /// been in the visual tree yet.
        /// </summary>
        private void Start()
        {
            _HitResults.Clear();
            _SelectionAdorner = new PlateDragSelectionAdorner(AssociatedObject);
            if (_AdornerLayer == null)
            {
                _AdornerLayer = AdornerLayer.GetAdornerLayer(AssociatedObject);
            }
            _AdornerLayer.Add(_SelectionAdorner);

            _MouseStarted = false;
            _Dragging = true;
            // Capturing the mouse keeps move and release events arriving while the pointer is
            // outside the grid, so the rectangle follows it and Release still runs.
            AssociatedObject.CaptureMouse();
            // Starts as a zero-size rectangle at the press point until the next move widens it.
            _SelectionAdorner.UpdateRectangle(new Rect(_StartPoint, _StartPoint));
        }

        public ICommand SelectionChangedCommand
        {
            get { return (ICommand)GetValue(SelectionChangedCommandProperty); }
            set { SetValue(SelectionChangedCommandProperty, value); }
        }

        public ICommand DeselectItemsCommand
        {
            get { return (ICommand)GetValue(DeselectItemsCommandProperty); }
            set { SetValue(DeselectItemsCommandProperty, value); }
        }

        public ICommand StartDragSelectCommand
        {
            get { return (ICommand)GetValue(StartDragSelectCommandProperty); }
            set { SetValue(StartDragSelectCommandProperty, value); }
        }

        public ICommand DragCompleteCommand
        {
            get { return (ICommand)GetValue(DragCompleteCommandProperty); }
            set { SetValue(DragCompleteCommandProperty, value); }
        }

        /// <summary>
        /// Unhooks the handlers attached in OnAttached so that the behavior no longer reacts to the
        /// detached grid.
        /// </summary>
        protected override void OnDetaching()
        {
            AssociatedObject.PreviewMouseLeftButtonDown -= AssociatedObject_MouseLeftButtonDown;
            AssociatedObject.PreviewMouseLeftButtonUp -= AssociatedObject_MouseLeftButtonUp;
            AssociatedObject.PreviewMouseMove -= AssociatedObject_MouseMove;
            AssociatedObject.LostFocus -= AssociatedObject_LostFocus;
            AssociatedObject.KeyDown -= AssociatedObject_KeyDown;
            base.OnDetaching();
        }
    }
}
