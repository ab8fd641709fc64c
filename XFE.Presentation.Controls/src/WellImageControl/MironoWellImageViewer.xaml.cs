/*
 * Shows a well image in a scroll viewer with slider and wheel zoom, drag-to-pan and a flag toggle.
 * The slider scales ScaleGrid through GridScaleTransform, and the wheel nudges the slider. Before
 * each zoom, a pivot on ScaleGrid is recorded: the mouse for the wheel, the viewport centre for
 * the slider. When the extent then changes, the scroll handler shifts the offsets to keep that
 * pivot in place. ImageZoom, ImagePosX and ImagePosY publish zoom and offsets, and setting them
 * drives the slider and scroller. IsCurrentImageFlagged feeds WellFlagOn, which shows or hides
 * FlagON, and a click toggles the flag and reports it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MIRONO.Infrastructure.Diagnostics;
using Infragistics.Controls.Editors;
using MIRONO.Infrastructure.Interfaces.Views;

namespace MIRONO.Presentation.Controls.WellImageControl
{
    /// <summary> 
    /// Interaction logic for MironoWellImageViewer.xaml
    /// </summary>
    public partial class MironoWellImageViewer : UserControl
    {
        /// <summary>
        /// Pivot recorded by the slider handler: the viewport centre in ScaleGrid coordinates at
        /// the moment of a zoom change. It is overwritten on each slider change but never cleared,
        /// so extent changes without a wheel pivot reuse it.
        /// </summary>
        private Point? lastCenterPositionOnTarget;
        /// <summary>
        /// Pivot recorded by the mouse wheel, in ScaleGrid coordinates. While it is set it takes
        /// priority over the centre pivot, and the scroll handler uses it once and resets it to
        /// null.
        /// </summary>
        private Point? lastMousePositionOnTarget;
        /// <summary>
        /// Last mouse position in ImageScroller coordinates during a drag. It is non-null only
        /// between a left press inside the viewport and the release, and its presence is what makes
        /// mouse moves pan.
        /// </summary>
        private Point? lastDragPoint;

        public static readonly DependencyProperty WellFlagOnProperty = DependencyProperty.Register(
            "WellFlagOn", typeof(bool), typeof(MironoWellImageViewer), 
            new FrameworkPropertyMetadata(true, WellFlagOnPropertyChanged));

        public bool WellFlagOn
        { 
            get 
            {
                return (Boolean)GetValue(WellFlagOnProperty); 
            }
            set 
            {
                SetValue(WellFlagOnProperty, value);       
            }
        } 

        private static void WellFlagOnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try  
            {
                var control = (MironoWellImageViewer)d;
                
                // Property callbacks do not run for a default value, so FlagON's visibility before
                // the first change comes from the XAML.
                control.FlagON.Visibility = control.WellFlagOn ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception exception)  
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        public static readonly DependencyProperty ImageZoomProperty = DependencyProperty.Register(
            "ImageZoom", typeof(System.Double), typeof(MironoWellImageViewer),
                new FrameworkPropertyMetadata((System.Double)0, ImageZoomPropertyChanged));

        public double ImageZoom
        {
            get
            {
                return (double)GetValue(ImageZoomProperty);
            }
            set
            {
                SetValue(ImageZoomProperty, value);
            }
        }

        private static void ImageZoomPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try  
            {
                var control = (MironoWellImageViewer)d;
                var newValue = (System.Double)e.NewValue;

                // Keeps the slider in step with a zoom set from outside. The slider handler writes
                // ImageZoom back, but setting a dependency property to the value it already holds
                // raises no callback, so this does not loop.
                control.ZoomSlider.Value = newValue;
            }
            catch (Exception exception)  
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        public static readonly DependencyProperty ImagePosXProperty = DependencyProperty.Register(
            "ImagePosX", typeof(System.Double), typeof(MironoWellImageViewer), 
            new FrameworkPropertyMetadata((System.Double)0, ImagePosXPropertyChanged));

        public double ImagePosX
        {
            get
            {
                return (double)GetValue(ImagePosXProperty);
            }
            set
            {
                SetValue(ImagePosXProperty, value);
            }
        }

        private static void ImagePosXPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try  
            {
                var control = (MironoWellImageViewer)d;
                var newValue = (System.Double)e.NewValue;

                // ScrollViewer limits the offset to its scrollable range, so a value beyond it
                // stops at the edge.
                control.ImageScroller.ScrollToHorizontalOffset(newValue);
            }
            catch (Exception exception)  
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        public static readonly DependencyProperty ImagePosYProperty = DependencyProperty.Register(
            "ImagePosY", typeof(System.Double), typeof(MironoWellImageViewer), 
            new FrameworkPropertyMetadata((System.Double)0, ImagePosYPropertyChanged));

        public double ImagePosY
        {
            get
            {
                return (double)GetValue(ImagePosYProperty);
            }
            set
            {
                SetValue(ImagePosYProperty, value);
            }
        }

        private static void ImagePosYPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try  
            {
                var control = (MironoWellImageViewer)d;
                var newValue = (System.Double)e.NewValue;

                // Vertical counterpart of ImagePosX, driving the scroller in the same way.
                control.ImageScroller.ScrollToVerticalOffset(newValue);
            }
            catch (Exception exception)  
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        public static readonly DependencyProperty IsCurrentImageFlaggedProperty = DependencyProperty.Register(
            "IsCurrentImageFlagged", typeof(Boolean), typeof(MironoWellImageViewer),
            new FrameworkPropertyMetadata(true, IsCurrentImageFlaggedPropertyChanged));

        public bool IsCurrentImageFlagged
        { 
            get 
            {
                return (Boolean)GetValue(IsCurrentImageFlaggedProperty); 
            }
            set 
            {
                SetValue(IsCurrentImageFlaggedProperty, value);       
            }
        } 

        public static readonly DependencyProperty ShowWellFlagProperty = DependencyProperty.Register(
            "ShowWellFlag", typeof(bool), typeof(MironoWellImageViewer),
            new FrameworkPropertyMetadata(true, ShowWellFlagPropertyChanged));

        public bool ShowWellFlag
        { 
            get 
            {
                return (Boolean)GetValue(ShowWellFlagProperty); 
            }
            set 
            {
                SetValue(ShowWellFlagProperty, value);       
            }
        } 

        private static void ShowWellFlagPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try  
            {
                var control = (MironoWellImageViewer)d;
                var newValue = (System.Boolean)e.NewValue;
                
                // IsCurrentImageFlagged reapplies ShowWellFlag to this same button, so it stays in
                // step with this setting.
                control.FlagToggleButton.Visibility = newValue ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception exception)  
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        private static void IsCurrentImageFlaggedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try  
            {
                var control = (MironoWellImageViewer)d;
                var newValue = (System.Boolean)e.NewValue;

                // Reapplies ShowWellFlag to the toggle button, then copies the new state into
                // WellFlagOn, whose own callback updates FlagON. A click toggling WellFlagOn does
                // not write back into IsCurrentImageFlagged.
                control.FlagToggleButton.Visibility = control.ShowWellFlag ? Visibility.Visible : Visibility.Collapsed;
                control.WellFlagOn = newValue;
            }
            catch (Exception exception)  
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        public static readonly DependencyProperty CurrentImageProperty = DependencyProperty.Register(
            "CurrentImage", typeof(System.Windows.Media.Imaging.BitmapImage), typeof(MironoWellImageViewer),
            new FrameworkPropertyMetadata(null, CurrentImageChanged));

        public System.Windows.Media.Imaging.BitmapImage CurrentImage
        { 
            get 
            {
                return (System.Windows.Media.Imaging.BitmapImage)GetValue(CurrentImageProperty); 
            }
            set 
            {
                SetValue(CurrentImageProperty, value);
                // A code assignment resets zoom here and again through CurrentImageChanged. A
                // binding calls SetValue directly, so it resets only through the callback.
                // Assigning the same image again raises no callback but still resets here.
                this.ResetSliderDefaults();
            }
        } 

        private static void CurrentImageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try  
            {
                var control = (MironoWellImageViewer)d;
                // Each new image starts at zoom factor 1.
                control.ResetSliderDefaults();
            }
            catch (Exception exception)  
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        public static readonly DependencyProperty WellIDProperty = DependencyProperty.Register(
            "WellID", typeof(System.String), typeof(MironoWellImageViewer), new PropertyMetadata(string.Empty));

        public string WellID
        { 
            get 
            {
                return (String)GetValue(WellIDProperty); 
            }
            set 
            {
                SetValue(WellIDProperty, value);       
            }
        } 

        public static readonly DependencyProperty CellCountProperty = DependencyProperty.Register(
            "CellCount", typeof(System.Int32), typeof(MironoWellImageViewer), new PropertyMetadata(0));

        public int CellCount
        { 
            get 
            {
                return (Int32)GetValue(CellCountProperty); 
            }
            set 
            {
                SetValue(CellCountProperty, value);       
            
                // CellCountPositive is derived only in this setter: zero or negative gives false,
                // and 3 gives true. WPF bindings and styles call SetValue without passing through
                // this wrapper, so a count set that way leaves CellCountPositive as it was.
                if (value > 0)
                    this.CellCountPositive = true;
                else
                    this.CellCountPositive = false;
            }
        } 

        public static readonly DependencyProperty CellCountPositiveProperty = DependencyProperty.Register(
            "CellCountPositive", typeof(System.Boolean), typeof(MironoWellImageViewer), new PropertyMetadata(false));

        public bool CellCountPositive
        { 
            get 
            {
                return (Boolean)GetValue(CellCountPositiveProperty); 
            }
            set 
            {
                SetValue(CellCountPositiveProperty, value);       
            }
        } 

        public static readonly DependencyProperty ShowCellCountProperty = DependencyProperty.Register(
            "ShowCellCount", typeof(bool), typeof(MironoWellImageViewer),
            new FrameworkPropertyMetadata(false, ShowCellCountPropertyChanged));

        public bool ShowCellCount
        { 
            get 
            {
                return (Boolean)GetValue(ShowCellCountProperty); 
            }
            set 
            {
                SetValue(ShowCellCountProperty, value);       
            }
        } 

        private static void ShowCellCountPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try  
            {
                var control = (MironoWellImageViewer)d;
                var newValue = (System.Boolean)e.NewValue;
                
                // Collapsed rather than Hidden, so the cell count takes no layout space while it
                // is off.
                control.CellCountControl.Visibility = newValue ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception exception)  
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        public static readonly DependencyProperty NoImageTextProperty = DependencyProperty.Register(
            "NoImageText", typeof(System.String), typeof(MironoWellImageViewer), new PropertyMetadata("No Image Selected"));

        public string NoImageText
        { 
            get 
            {
                return (String)GetValue(NoImageTextProperty); 
            }
            set 
            {
                SetValue(NoImageTextProperty, value);       
            }
        } 

        public static readonly DependencyProperty ShowNoImageTextProperty = DependencyProperty.Register(
            "ShowNoImageText", typeof(bool), typeof(MironoWellImageViewer),
            new FrameworkPropertyMetadata(true, ShowNoImageTextPropertyChanged));

        public bool ShowNoImageText
        { 
            get 
            {
                return (Boolean)GetValue(ShowNoImageTextProperty); 
            }
            set 
            {
                SetValue(ShowNoImageTextProperty, value);       
            }
        } 

        private static void ShowNoImageTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try  
            {
                var control = (MironoWellImageViewer)d;
                var newValue = (System.Boolean)e.NewValue;
                
                control.NoImageTextControl.Visibility = newValue ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception exception)  
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        /// <summary>
        /// Raised after each flag toggle by click, once the data context has been told about the
        /// new state.
        /// </summary>
        public event EventHandler FlaggedStatusChanged;

        public MironoWellImageViewer()
        {
            InitializeComponent();

            ImageScroller.ScrollChanged += OnScrollViewerScrollChanged;                
            ImageScroller.MouseLeftButtonUp += OnMouseLeftButtonUp;
            // The preview handler ends a drag even when an inner element marks the bubbling
            // release as handled.
            ImageScroller.PreviewMouseLeftButtonUp += OnMouseLeftButtonUp;
            // The wheel is handled in the preview phase, and the handler marks it handled, so the
            // scroller's own wheel scrolling does not run.
            ImageScroller.PreviewMouseWheel += OnPreviewMouseWheel;
            ImageScroller.PreviewMouseLeftButtonDown += OnMouseLeftButtonDown;  
            ImageScroller.MouseMove += OnMouseMove;
            ZoomSlider.ThumbValueChanged += ZoomSlider_ThumbValueChanged;
        }

        private void ResetSliderDefaults()
        {
            // The scale transform follows from the slider's value-changed handler, so this also
            // resets the image scale.
            this.ZoomSlider.Value = 1;
        }
        
        private void OnMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (lastDragPoint.HasValue)
            {
                Point posNow = e.GetPosition(ImageScroller);

                // Moving the mouse 5 pixels right gives a dX of 5 and moves the offset 5 pixels
                // left, so the image follows the cursor. Storing posNow makes each delta relative
                // to the previous move, not to the press.
                double dX = posNow.X - lastDragPoint.Value.X;
                double dY = posNow.Y - lastDragPoint.Value.Y;

                lastDragPoint = posNow;

                ImageScroller.ScrollToHorizontalOffset(ImageScroller.HorizontalOffset - (dX));
                ImageScroller.ScrollToVerticalOffset(ImageScroller.VerticalOffset - (dY));

                ImagePosX = ImageScroller.HorizontalOffset - dX;
                ImagePosY = ImageScroller.VerticalOffset - dY;
            }
        }
        
        private void OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // If the mouse is down on a thumb element, pressing down and moving the mouse will result in moving the thumb, which we don't want.
            // Therefore, we'll ignore mouse actions if the mouse down occurs on a thumb element.
            Point downPos = e.GetPosition(ImageScroller);

            // Points beyond the viewport's width or height lie over the scroll bars, so no drag
            // starts there.
            if(downPos.X > ImageScroller.ViewportWidth || downPos.Y >= ImageScroller.ViewportHeight)
                return;

            this.ImageScroller.Cursor = Cursors.SizeAll;
            lastDragPoint = downPos;
            // Capture keeps move and release events coming to the scroller even if the pointer
            // leaves it mid-drag.
            Mouse.Capture(ImageScroller);
        }

        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Recorded before the slider changes, so the scroll handler can keep this point of the
            // image under the cursor after the zoom.
            this.lastMousePositionOnTarget = Mouse.GetPosition(ScaleGrid);

            // Each notch moves the zoom by 0.1 whatever the size of Delta: from 1.0, one step up
            // gives 1.1 and one step down gives 0.9. A zero Delta changes nothing.
            if (e.Delta > 0)
            {
                ZoomSlider.Value += 0.1;
            }
            else if (e.Delta < 0)
            {
                ZoomSlider.Value -= 0.1;
            }

            e.Handled = true;
        }

        private void OnMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.ImageScroller.Cursor = Cursors.Arrow;
            this.ImageScroller.ReleaseMouseCapture();
            lastDragPoint = null;
        }

        private void ZoomSlider_ThumbValueChanged(object sender, ThumbValueChangedEventArgs<double> e)
        {
            // Both axes get the same factor, so the image keeps its aspect ratio.
            GridScaleTransform.ScaleX = e.NewValue;
            GridScaleTransform.ScaleY = e.NewValue;

            var centerOfViewport = new Point(ImageScroller.ViewportWidth / 2, ImageScroller.ViewportHeight / 2);
            // Taken now, before layout grows or shrinks the extent, so OnScrollViewerScrollChanged
            // can compare it with the centre after the relayout.
            lastCenterPositionOnTarget = ImageScroller.TranslatePoint(centerOfViewport, ScaleGrid);
            
            ImageZoom = e.NewValue;
            // These are the offsets before the relayout; the scroll handler overwrites them with
            // the corrected ones.
            ImagePosX = ImageScroller.HorizontalOffset;
            ImagePosY = ImageScroller.VerticalOffset;
        }

        private void OnScrollViewerScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Only an extent change, as after a zoom, triggers the correction. Plain scrolling and
            // panning leave the extent unchanged and pass straight through.
            if (e.ExtentHeightChange != 0 || e.ExtentWidthChange != 0)
            {
                Point? targetBefore = null;
                Point? targetNow = null;

                // The wheel pivot wins over the centre pivot and is cleared after one use, so a
                // later slider-only zoom falls back to the centre.
                if (!lastMousePositionOnTarget.HasValue)
                {
                    if (lastCenterPositionOnTarget.HasValue)
                    {
                        var centerOfViewport = new Point(ImageScroller.ViewportWidth / 2, ImageScroller.ViewportHeight / 2);
                        var centerOfTargetNow = ImageScroller.TranslatePoint(centerOfViewport, ScaleGrid);

                        targetBefore = lastCenterPositionOnTarget;
                        targetNow = centerOfTargetNow;
                    }
                }
                else
                {
                    targetBefore = lastMousePositionOnTarget;
                    targetNow = Mouse.GetPosition(ScaleGrid);

                    lastMousePositionOnTarget = null;
                }

                if (targetBefore.HasValue)
                {
                    double dXInTargetPixels = targetNow.Value.X - targetBefore.Value.X;
                    double dYInTargetPixels = targetNow.Value.Y - targetBefore.Value.Y;

                    // Converts ScaleGrid units to scroller pixels. With ScaleGrid.Width 500 and
                    // ExtentWidth 1000 at factor 2, if the point under the pivot is now 10 units
                    // further right than before, the offset drops by 20 pixels to bring the
                    // original point back.
                    double multiplicatorX = e.ExtentWidth / ScaleGrid.Width;
                    double multiplicatorY = e.ExtentHeight / ScaleGrid.Height;

                    double newOffsetX = ImageScroller.HorizontalOffset - dXInTargetPixels * multiplicatorX;
                    double newOffsetY = ImageScroller.VerticalOffset - dYInTargetPixels * multiplicatorY;

                    // ScaleGrid.Width and Height are NaN unless set explicitly, which makes the
                    // offsets NaN. In that case the correction is skipped.
                    if (double.IsNaN(newOffsetX) || double.IsNaN(newOffsetY))
                    {
                        return;
                    }

                    ImageScroller.ScrollToHorizontalOffset(newOffsetX);
                    ImageScroller.ScrollToVerticalOffset(newOffsetY);

                    ImagePosX = newOffsetX;
                    ImagePosY = newOffsetY;
                }
            }
        }

        private void FlagToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // WellFlagOn's callback already updates FlagON. The data context is told the new state
            // first, and subscribers are notified after.
            WellFlagOn = !WellFlagOn;
            var viewControl = this.DataContext as IViewControl;
            // Only a data context that implements IViewControl is told. With any other context,
            // the event is still raised.
            if(viewControl != null)
            {
                viewControl.SetFlagInAssay(this.WellID, this.WellFlagOn);
            }

            if (FlaggedStatusChanged != null)
            {
                this.FlaggedStatusChanged(this, new EventArgs());
            }

            this.FlagON.Visibility = WellFlagOn ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
