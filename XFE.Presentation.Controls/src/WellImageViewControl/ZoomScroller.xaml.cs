/*
 * A user control that shows an image in a scroll viewer under a scale transform, zooms it by
 * slider or mouse wheel, and pans it by dragging. A wheel step records the pointer's position on
 * ScaleGrid and then moves the slider. The slider handler applies the scale, records the viewport
 * centre on ScaleGrid and publishes zoom and offsets through dependency properties. The resulting
 * extent change raises ScrollChanged, which shifts the offsets so that the recorded point stays in
 * place. Setting ImageZoom, ImagePosX or ImagePosY from outside moves the slider or scrolls the
 * viewer, so the properties work both ways.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

using Microsoft.Expression.Media.Effects;
using MIRONO.Infrastructure.Diagnostics;



namespace MIRONO.Presentation.Controls.WellImageViewControl
{
    /// <summary>
    /// Interaction logic for ZoomScroller.xaml
    /// </summary>
    public partial class ZoomScroller : UserControl
    {
        public static readonly DependencyProperty CurrentImageProperty = DependencyProperty.Register("CurrentImage", typeof(BitmapSource), typeof(ZoomScroller), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty ImageZoomProperty = DependencyProperty.Register("ImageZoom", typeof(double), typeof(ZoomScroller), new FrameworkPropertyMetadata((double)1, ImageZoomPropertyChanged));

        public static readonly DependencyProperty ImagePosXProperty = DependencyProperty.Register("ImagePosX", typeof(double), typeof(ZoomScroller), new FrameworkPropertyMetadata((double)0, ImagePosXPropertyChanged));

        public static readonly DependencyProperty ImagePosYProperty = DependencyProperty.Register("ImagePosY", typeof(double), typeof(ZoomScroller), new FrameworkPropertyMetadata((double)0, ImagePosYPropertyChanged));

        /// <summary>
        /// Viewport centre in ScaleGrid coordinates, recorded at each slider change; ScrollChanged
        /// uses it as the zoom anchor when no wheel position is pending.
        /// </summary>
        private Point? lastCenterPositionOnTarget;
        /// <summary>
        /// Pointer position on ScaleGrid recorded by a wheel step; ScrollChanged uses it once and
        /// then clears it, so later slider-driven zooms fall back to the centre.
        /// </summary>
        private Point? lastMousePositionOnTarget;
        /// <summary>
        /// Pointer position in ImageScroller at the last drag step; a value here means a drag is in
        /// progress.
        /// </summary>
        private Point? lastDragPoint;


        public ZoomScroller()
        {
            InitializeComponent();

            this.ImageScroller.ScrollChanged += new ScrollChangedEventHandler(OnScrollViewerScrollChanged);
            this.ImageScroller.MouseLeftButtonUp += new MouseButtonEventHandler(OnMouseLeftButtonUp);
            this.ImageScroller.PreviewMouseLeftButtonUp += new MouseButtonEventHandler(OnMouseLeftButtonUp);
            this.ImageScroller.PreviewMouseWheel += new MouseWheelEventHandler(OnPreviewMouseWheel);
            this.ImageScroller.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(OnMouseLeftButtonDown);
            this.ImageScroller.MouseMove += new MouseEventHandler(OnMouseMove);


            ZoomSlider.ThumbValueChanged += new EventHandler<Infragistics.Controls.Editors.ThumbValueChangedEventArgs<double>>(ZoomSlider_ThumbValueChanged);
            // ImageZoom is set to 1 while its default is already 1, so its change callback does
            // not run here; after the increment the slider ends at 1.1.
            ZoomSlider.Value = 1d;
            ImageZoom = 1d;
            ZoomSlider.Value += 0.1;


        }

        public BitmapSource CurrentImage
        {
            get { return (BitmapSource)GetValue(CurrentImageProperty); }
            set { this.SetValue(CurrentImageProperty, value); }
        }

        public double ImageZoom
        {
            get { return (double)GetValue(ImageZoomProperty); }
            set { this.SetValue(ImageZoomProperty, value); }
        }

        /// <summary>
        /// Pushes an externally set zoom into the slider. When the slider handler writes the same
        /// value back, the property does not change again, so the two do not loop.
        /// </summary>
        private static void ImageZoomPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                ZoomScroller uc = (ZoomScroller)d;
                uc.ZoomSlider.Value = (double)e.NewValue;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public double ImagePosX
        {
            get { return (double)GetValue(ImagePosXProperty); }
            set { this.SetValue(ImagePosXProperty, value); }
        }

        private static void ImagePosXPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                ZoomScroller uc = (ZoomScroller)d;
                uc.ImageScroller.ScrollToHorizontalOffset((double)e.NewValue);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public double ImagePosY
        {
            get { return (double)GetValue(ImagePosYProperty); }
            set { this.SetValue(ImagePosYProperty, value); }
        }

        private static void ImagePosYPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                ZoomScroller uc = (ZoomScroller)d;
                uc.ImageScroller.ScrollToVerticalOffset((double)e.NewValue);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Pans by the pointer's movement since the last event. For example, from (100,50) to
        /// (110,45): dX = 10, dY = -5, so the horizontal offset drops by 10 and the vertical offset
        /// rises by 5, and the content follows the pointer.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (lastDragPoint.HasValue)
            {
                Point posNow = e.GetPosition(ImageScroller);

                double dX = posNow.X - lastDragPoint.Value.X;
                double dY = posNow.Y - lastDragPoint.Value.Y;

                // Updating the reference point each move keeps every step relative to the previous
                // one rather than to where the drag began.
                lastDragPoint = posNow;

                ImageScroller.ScrollToHorizontalOffset(ImageScroller.HorizontalOffset - dX);
                ImageScroller.ScrollToVerticalOffset(ImageScroller.VerticalOffset - dY);

                ImagePosX = ImageScroller.HorizontalOffset - dX;
                ImagePosY = ImageScroller.VerticalOffset - dY;
            }
        }

        /// <summary>
        /// Starts a drag only for presses inside the viewport.
        /// </summary>
        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point o = e.GetPosition(ImageScroller);

            if (o.X <= ImageScroller.ViewportWidth && o.Y < ImageScroller.ViewportHeight) //make sure we still can use the scrollbars
            {
                ImageScroller.Cursor = Cursors.SizeAll;
                lastDragPoint = o;
                // Capturing the mouse keeps move and button-up events arriving at ImageScroller
                // while the pointer leaves it, so the drag ends cleanly.
                Mouse.Capture(ImageScroller);

            }
        }

        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Taken before the zoom changes, so ScrollChanged can compare the same pointer against
            // ScaleGrid after rescaling.
            lastMousePositionOnTarget = Mouse.GetPosition(ScaleGrid);

            // Each notch changes the zoom by 0.1 whatever the size of Delta; a Delta of 0 changes
            // nothing.
            if (e.Delta > 0)
            {
                ZoomSlider.Value += 0.1;
            }

            if (e.Delta < 0)
            {
                ZoomSlider.Value -= 0.1;
            }
            // Marking the event handled stops the scroll viewer from also scrolling on the wheel.
            e.Handled = true;
        }

        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.ImageScroller.Cursor = Cursors.Arrow;
            this.ImageScroller.ReleaseMouseCapture();
            lastDragPoint = null;
        }

        /// <summary>
        /// Marking the press handled stops it from travelling further up the tree.
        /// </summary>
        private void Slider_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        void ZoomSlider_ThumbValueChanged(object sender, Infragistics.Controls.Editors.ThumbValueChangedEventArgs<double> e)
        {
            GridScaleTransform.ScaleX = e.NewValue;
            GridScaleTransform.ScaleY = e.NewValue;

            var centerOfViewport = new Point(ImageScroller.ViewportWidth / 2,
                                           ImageScroller.ViewportHeight / 2);
            // Taken as the fallback anchor for the extent change that the new scale causes.
            lastCenterPositionOnTarget = ImageScroller.TranslatePoint(centerOfViewport, ScaleGrid);
            this.ImageZoom = e.NewValue;
            this.ImagePosX = ImageScroller.HorizontalOffset;
            this.ImagePosY = ImageScroller.VerticalOffset;
        }

        /// <summary>
        /// Keeps the anchor point steady across a zoom. Plain scrolling leaves the extent unchanged
        /// and is ignored here.
        /// </summary>
        private void OnScrollViewerScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.ExtentHeightChange != 0 || e.ExtentWidthChange != 0)
            {
                Point? targetBefore = null;
                Point? targetNow = null;

                if (!lastMousePositionOnTarget.HasValue)
                {
                    if (lastCenterPositionOnTarget.HasValue)
                    {
                        var centerOfViewport = new Point(ImageScroller.ViewportWidth / 2,
                                                       ImageScroller.ViewportHeight / 2);
                        Point centerOfTargetNow =
                              ImageScroller.TranslatePoint(centerOfViewport, ScaleGrid);

                        targetBefore = lastCenterPositionOnTarget;
                        targetNow = centerOfTargetNow;
                    }
                }
                else
                {
                    targetBefore = lastMousePositionOnTarget;
                    targetNow = Mouse.GetPosition(ScaleGrid);

                    // Cleared so that only the zoom caused by this wheel step anchors on the
                    // pointer.
                    lastMousePositionOnTarget = null;
                }
                if (targetBefore.HasValue)
                {
                    double dXInTargetPixels = targetNow.Value.X - targetBefore.Value.X;
                    double dYInTargetPixels = targetNow.Value.Y - targetBefore.Value.Y;

                    // Converts ScaleGrid units to scroll pixels. With ScaleGrid.Width 500 and an
                    // extent of 1000, an anchor shift of 10 units moves the horizontal offset by
                    // 20.
                    double multiplicatorX = e.ExtentWidth /
                                            this.ScaleGrid.Width;
                    double multiplicatorY = e.ExtentHeight /
                                            this.ScaleGrid.Height;

                    double newOffsetX = this.ImageScroller.HorizontalOffset -
                                        dXInTargetPixels * multiplicatorX;
                    double newOffsetY = this.ImageScroller.VerticalOffset -
                                        dYInTargetPixels * multiplicatorY;
                    // An unset ScaleGrid.Width or Height is NaN in WPF, which makes the offsets
                    // NaN; in that case the offsets are left unchanged.
                    if (double.IsNaN(newOffsetX) || double.IsNaN(newOffsetY))
                    {
                        return;
                    }
                    this.ImageScroller.ScrollToHorizontalOffset(newOffsetX);
                    this.ImageScroller.ScrollToVerticalOffset(newOffsetY);
                    this.ImagePosX = newOffsetX;
                    this.ImagePosY = newOffsetY;
                }
            }
        }
    }
}
