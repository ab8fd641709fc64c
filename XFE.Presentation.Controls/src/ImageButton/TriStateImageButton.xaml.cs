/*
 * Draws an image button with four image elements, Normal, Pressed, Hover and Disabled, showing one
 * at a time. Setting NormalButton fills the other three from the styles assembly by a file-name
 * convention, unless those properties were already set. On Loaded the control binds its own
 * IsEnabled and IsPressed to the nearest RadioButton or ButtonBase ancestor, and Grid mouse events
 * drive IsMouseOver. Each state callback sets the visibility of all four images, so whichever
 * callback runs last decides the picture. Exceptions in these paths are handed to ExceptionHelper
 * instead of propagating.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Reflection;
using System.Resources;

using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;

namespace MIRONO.Presentation.Controls.ImageButton
{
    public partial class TriStateImageButton : UserControl
    {
        #region Property Registrations

        // NormalButton
        public static readonly DependencyProperty NormalButtonProperty =
            DependencyProperty.Register("NormalButton", typeof(BitmapSource), typeof(TriStateImageButton), new FrameworkPropertyMetadata(null, NormalButtonPropertyChanged));

        // PressedButton
        public static readonly DependencyProperty PressedButtonProperty =
            DependencyProperty.Register("PressedButton", typeof(BitmapSource), typeof(TriStateImageButton), new FrameworkPropertyMetadata(null, PressedButtonPropertyChanged));

        // HoverButton
        public static readonly DependencyProperty HoverButtonProperty =
            DependencyProperty.Register("HoverButton", typeof(BitmapSource), typeof(TriStateImageButton), new FrameworkPropertyMetadata(null, HoverButtonPropertyChanged));

        // DisabledButton
        public static readonly DependencyProperty DisabledButtonProperty =
            DependencyProperty.Register("DisabledButton", typeof(BitmapSource), typeof(TriStateImageButton), new FrameworkPropertyMetadata(null, DisabledButtonPropertyChanged));

        // IsPressed
        public static readonly DependencyProperty IsPressedProperty =
            DependencyProperty.Register("IsPressed", typeof(bool), typeof(TriStateImageButton), new FrameworkPropertyMetadata(false, IsPressedPropertyChanged));

        // IsEnabled
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.Register("IsEnabled", typeof(bool), typeof(TriStateImageButton), new FrameworkPropertyMetadata(true, IsEnabledPropertyChanged));

        // IsMouseOver
        public static readonly DependencyProperty IsMouseOverProperty =
            DependencyProperty.Register("IsMouseOver", typeof(bool), typeof(TriStateImageButton), new FrameworkPropertyMetadata(true, IsMouseOverPropertyChanged));

        #endregion

        #region Constructor

        public TriStateImageButton()
        {
            InitializeComponent();
            // Binding to the host button waits for Loaded, when the control has been placed in a
            // tree and its ancestors can be searched.
            this.Loaded += MironoTriStateImage_Loaded;
        }

        void MironoTriStateImage_Loaded(object sender, EventArgs e)
        {
            try
            {
                // With no parent yet the handler stays subscribed, so a later Loaded event retries
                // the binding.
                if (this.Parent == null)
                {
                    return;
                }

                // Unsubscribing only after the parent check means the bindings below are created
                // once, even if the control is unloaded and loaded again.
                Loaded -= MironoTriStateImage_Loaded;

                // RadioButton is tried before ButtonBase because it also derives from ButtonBase;
                // for it the checked state, not the momentary IsPressed, drives the Pressed image.
                var radioButton = this.FindAncestor<RadioButton>();
                if (radioButton != null)
                {
                    var isEnabledBinding = new Binding("IsEnabled") { Source = radioButton };
                    this.SetBinding(IsEnabledProperty, isEnabledBinding);

                    var isPressedBinding = new Binding("IsChecked") { Source = radioButton };
                    this.SetBinding(IsPressedProperty, isPressedBinding);
                }
                else
                {
                    var buttonBase = this.FindAncestor<ButtonBase>();
                    if (buttonBase != null)
                    {
                        // OneWay: the host button's state flows into this control and is never
                        // written back.
                        var isEnabledBinding = new Binding("IsEnabled") { Source = buttonBase, Mode = BindingMode.OneWay };
                        this.SetBinding(IsEnabledProperty, isEnabledBinding);

                        var isPressedBinding = new Binding("IsPressed") { Source = buttonBase, Mode = BindingMode.OneWay };
                        this.SetBinding(IsPressedProperty, isPressedBinding);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion

        #region Properties

        public BitmapSource NormalButton
        {
            get { return (BitmapSource)this.GetValue(NormalButtonProperty); }
            set { this.SetValue(NormalButtonProperty, value); }
        }

        /// <summary>
        /// Setting NormalButton fills in any state image not already set, using the normal image's
        /// file name. For example, a source ending in ".../play.png" gives "play", and the control
        /// then looks for play_disabled.png, play_active.png and play_hover.png under Images in
        /// MIRONO.Presentation.Styles.
        /// </summary>
        private static void NormalButtonPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var triStateButton = (TriStateImageButton)d;
                var newValue = (BitmapSource)e.NewValue;
                // The normal image is shown as given; the steps below only derive the other three.
                triStateButton.Normal.Source = newValue;
                // The BitmapSource's ToString result is treated as its source path:
                // Path.GetFileName drops the folder and Split('.')[0] keeps the text before the
                // first dot, so "btn.play.png" gives "btn". A null new value throws here, the
                // outer catch reports it, and none of the other images are changed.
                var strImg = newValue.ToString();
                strImg = Path.GetFileName(strImg);
                strImg = strImg.Split('.')[0];

                // A DisabledButton that is already non-null stops the lookup, and the Disabled
                // element's Source is not assigned here, so state images set before NormalButton
                // are not overwritten.
                if (triStateButton.DisabledButton == null)
                {
                    BitmapImage urlImageSource = null;
                    try
                    {
                        var uriDisabled = @"pack://application:,,,/MIRONO.Presentation.Styles;component/Images/" + strImg + "_disabled.png";
                        // TryCreate only checks URI syntax; whether the resource exists shows when
                        // BitmapImage is built, and if that throws, the inner catch reports it and
                        // urlImageSource stays null.
                        if (Uri.TryCreate(uriDisabled, UriKind.Absolute, out Uri url))
                        {
                            urlImageSource = new BitmapImage(url);
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionHelper.HandleException(ex);
                    }

                    // Falling back to the normal image means the Disabled state still shows a
                    // picture when no _disabled file loads.
                    triStateButton.Disabled.Source = urlImageSource ?? newValue;
                }

                if (triStateButton.PressedButton == null)
                {
                    // Same lookup with the _active suffix, feeding the Pressed element.
                    BitmapImage urlPressed = null;
                    try
                    {
                        var uriPressed = @"pack://application:,,,/MIRONO.Presentation.Styles;component/Images/" + strImg + "_active.png";
                        if (Uri.TryCreate(uriPressed, UriKind.Absolute, out Uri url))
                        {
                            urlPressed = new BitmapImage(url);
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionHelper.HandleException(ex);
                    }

                    triStateButton.Pressed.Source = urlPressed ?? newValue;
                }

                if (triStateButton.HoverButton == null)
                {
                    // Same lookup with the _hover suffix, feeding the Hover element.
                    BitmapImage urlHover = null;
                    try
                    {
                        var uriHover = @"pack://application:,,,/MIRONO.Presentation.Styles;component/Images/" + strImg + "_hover.png";
                        if (Uri.TryCreate(uriHover, UriKind.Absolute, out Uri url))
                        {
                            urlHover = new BitmapImage(url);
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionHelper.HandleException(ex);
                    }

                    triStateButton.Hover.Source = urlHover ?? newValue;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Setting this before NormalButton skips the _active lookup.
        /// </summary>
        public BitmapSource PressedButton
        {
            get => (BitmapSource)this.GetValue(PressedButtonProperty);
            set => this.SetValue(PressedButtonProperty, value);
        }

        private static void PressedButtonPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var triStateButton = (TriStateImageButton)d;
                var newValue = (BitmapSource)e.NewValue;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Setting this before NormalButton skips the _hover lookup.
        /// </summary>
        public BitmapSource HoverButton
        {
            get => (BitmapSource)this.GetValue(HoverButtonProperty);
            set => this.SetValue(HoverButtonProperty, value);
        }

        private static void HoverButtonPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var triStateButton = (TriStateImageButton)d;
                var newValue = (BitmapSource)e.NewValue;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Setting this before NormalButton skips the _disabled lookup.
        /// </summary>
        public BitmapSource DisabledButton
        {
            get => (BitmapSource)this.GetValue(DisabledButtonProperty);
            set => this.SetValue(DisabledButtonProperty, value);
        }

        private static void DisabledButtonPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var triStateButton = (TriStateImageButton)d;
                var newValue = (BitmapSource)e.NewValue;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Bound on Loaded to the host's IsChecked or IsPressed, so it usually follows the host
        /// rather than being set directly.
        /// </summary>
        public bool IsPressed
        {
            get => (bool)this.GetValue(IsPressedProperty);
            set => this.SetValue(IsPressedProperty, value);
        }

        private static void IsPressedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var triStateButton = (TriStateImageButton)d;
                var isSelected = (bool)e.NewValue;

                // Disabled and Hover are hidden in both branches, so a press change always ends
                // with Pressed or Normal showing, whatever IsEnabled or IsMouseOver hold at that
                // moment.
                triStateButton.Disabled.Visibility = Visibility.Hidden;
                if (isSelected)
                {
                    triStateButton.Pressed.Visibility = Visibility.Visible;
                    triStateButton.Normal.Visibility = Visibility.Hidden;
                    triStateButton.Hover.Visibility = Visibility.Hidden;
                }
                else
                {
                    triStateButton.Pressed.Visibility = Visibility.Hidden;
                    triStateButton.Hover.Visibility = Visibility.Hidden;
                    triStateButton.Normal.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Backed by this type's own IsEnabledProperty, not UIElement's, so changing it runs
        /// IsEnabledPropertyChanged and swaps images rather than going through the framework's
        /// enabled handling.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return (bool)this.GetValue(IsEnabledProperty);
            }
            set
            {
                this.SetValue(IsEnabledProperty, value);
            }
        }

        private static void IsEnabledPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var triStateButton = (TriStateImageButton)d;
                var boolValue = (bool)e.NewValue;

                // Re-enabling always returns to Normal, whether or not IsPressed is true; the next
                // press or pointer change picks another image.
                if (boolValue)
                {
                    triStateButton.Disabled.Visibility = Visibility.Hidden;
                    triStateButton.Hover.Visibility = Visibility.Hidden;
                    triStateButton.Pressed.Visibility = Visibility.Hidden;
                    triStateButton.Normal.Visibility = Visibility.Visible;
                }
                else
                {
                    triStateButton.Disabled.Visibility = Visibility.Visible;
                    triStateButton.Pressed.Visibility = Visibility.Hidden;
                    triStateButton.Normal.Visibility = Visibility.Hidden;
                    triStateButton.Hover.Visibility = Visibility.Hidden;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public bool IsMouseOver
        {
            get
            {
                return (bool)this.GetValue(IsMouseOverProperty);
            }
            set
            {
                this.SetValue(IsMouseOverProperty, value);
            }
        }

        private static void IsMouseOverPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var triStateButton = (TriStateImageButton)d;
                var boolValue = (bool)e.NewValue;

                // While disabled, pointer changes leave the Disabled image in place.
                if (!triStateButton.IsEnabled)
                {
                    return;
                }

                // Entering shows Hover even while pressed. Leaving returns to Pressed while pressed,
                // otherwise to Normal.
                if (boolValue)
                {
                    triStateButton.Disabled.Visibility = Visibility.Hidden;
                    triStateButton.Pressed.Visibility = Visibility.Hidden;
                    triStateButton.Normal.Visibility = Visibility.Hidden;
                    triStateButton.Hover.Visibility = Visibility.Visible;
                }
                else
                {
                    triStateButton.Disabled.Visibility = Visibility.Hidden;
                    triStateButton.Pressed.Visibility = triStateButton.IsPressed ? Visibility.Visible : Visibility.Hidden;
                    triStateButton.Hover.Visibility = Visibility.Hidden;
                    triStateButton.Normal.Visibility = triStateButton.IsPressed ? Visibility.Hidden : Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion

        #region Resources

        /// <summary>
        /// Resource keys cached by the first ResourceExists call; being static, the list is shared
        /// by all instances and kept for the life of the process.
        /// </summary>
        private static IEnumerable<string> _resourceNames;

        /// <summary>
        /// Reads every key of the assembly's ".g.resources" stream into _resourceNames once, then
        /// matches the requested name lowercased, so "Images/Play.png" is looked up as
        /// "images/play.png".
        /// </summary>
        private static bool ResourceExists(string resourceName)
        {
            if (_resourceNames == null)
            {
                TraceHelper.WriteInfo("ResourceExists; Load resources");
                var assm = Assembly.GetAssembly(typeof(string));
                var resourcesName = assm.GetName().Name + ".g.resources";
                TraceHelper.WriteInfo("ResourceExists; Load resources " + resourcesName);
                using (var stream = assm.GetManifestResourceStream(resourcesName))
                using (var reader = new ResourceReader(stream))
                {
                    _resourceNames =
                        (from System.Collections.DictionaryEntry entry in reader select (string)entry.Key).ToList();
                }
            }
            // Contains on the cached list is a linear scan over all keys on each call.
            return _resourceNames.Contains(resourceName.ToLower());
        }
        #endregion

        /// <summary>
        /// The Grid mouse handlers only set IsMouseOver and leave the image choice to its callback.
        /// Dependency property callbacks run only when the value changes, so a repeated enter
        /// without a leave has no effect.
        /// </summary>
        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            IsMouseOver = true;
        }

        private void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            IsMouseOver = false;
        }
    }
}
