/*
 * Edits a duration in a WPF user control through four dependency properties: a title, the current
 * value, and a lower and an upper bound. A change to the value rewrites the text of the embedded
 * edit field as minutes and seconds. Two button handlers step the value up or down by ten seconds.
 * The edit field selects all its text when it gains focus and clamps the value into
 * MinTime..MaxTime when it loses focus, and the same clamp runs after every button step, so an
 * overshooting step settles back inside the bounds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CommonServiceLocator;
using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Presentation.Controls.TimeSpanEditor
{
    /// <summary>
    /// Interaction logic for MironoTimeSpanEditor.xaml
    /// </summary>
    public partial class MironoTimespanEditor : UserControl
    {
        /// <summary>
        /// Step size for both the increase and decrease buttons; it goes through
        /// TimeSpan.FromSeconds, so 10 means ten seconds per click.
        /// </summary>
        private const int minimumTimeIncrement = 10; //in seconds.

        public static readonly DependencyProperty TitleProperty;

        public static readonly DependencyProperty TimeValueProperty;

        public static readonly DependencyProperty MinTimeProperty;

        public static readonly DependencyProperty MaxTimeProperty;
        
        /// <summary>
        /// Registers the four properties once for the type. By default TimeValue and MinTime start
        /// at TimeSpan.MinValue and MaxTime at TimeSpan.MaxValue, so until a host sets bounds, no
        /// TimeValue can fall outside them and the clamps leave it as it is.
        /// </summary>
        static MironoTimespanEditor() 
        {
            //Property Definition for TITLE
            FrameworkPropertyMetadata setTitle = new FrameworkPropertyMetadata("", new PropertyChangedCallback(TitlePropertyChanged));
            TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(MironoTimespanEditor), setTitle);

            //Property Definition for tHe VALUE
            FrameworkPropertyMetadata setTimeValue = new FrameworkPropertyMetadata(TimeSpan.MinValue, ValuePropertyChanged);
            TimeValueProperty = DependencyProperty.Register("TimeValue", typeof(TimeSpan), typeof(MironoTimespanEditor), setTimeValue);

            //Property Definition the Min Value
            FrameworkPropertyMetadata setMinTime = new FrameworkPropertyMetadata(TimeSpan.MinValue, MinTimePropertyChanged);
            MinTimeProperty = DependencyProperty.Register("MinTime", typeof(TimeSpan), typeof(MironoTimespanEditor), setMinTime);

            //Property Definition for the Max Value
            FrameworkPropertyMetadata setMaxTime = new FrameworkPropertyMetadata(TimeSpan.MaxValue, MaxTimePropertyChanged);
            MaxTimeProperty = DependencyProperty.Register("MaxTime", typeof(TimeSpan), typeof(MironoTimespanEditor), setMaxTime);
        }

        public MironoTimespanEditor()
        {
            InitializeComponent();
            EditControl.GotFocus += OnEditControlGotFocus;
            EditControl.LostFocus += EditControl_LostFocus;
            this.Loaded += this.OnLoaded;
        }

        /// <summary>
        /// Clamps the value when the field loses focus, checking MinTime first. With MinTime 0:30
        /// and MaxTime 5:00, a value of 0:10 becomes 0:30 and a value of 6:00 becomes 5:00.
        /// </summary>
        void EditControl_LostFocus(object sender, RoutedEventArgs e)
        {
            if (TimeValue < MinTime)
            {
                TimeValue = MinTime;
            }
            else if (TimeValue > MaxTime)
            {
                TimeValue = MaxTime;
            }
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        private static void TitlePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var timeSpanEditor = (MironoTimespanEditor)d;
            var newTitle = (string)e.NewValue;
        }

        public TimeSpan TimeValue
        {
            get { return (TimeSpan)GetValue(TimeValueProperty); }
            set { SetValue(TimeValueProperty, value); }
        }

        /// <summary>
        /// Retrieves the Value of the value property in the dependency object and uses it to update the controls edit field with the new value
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void ValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try 
            {
                MironoTimespanEditor monitor = (MironoTimespanEditor)d;
                TimeSpan val = (TimeSpan)e.NewValue;
                // Only the Minutes and Seconds components are written, each padded to two digits:
                // 0:02:05 shows as 02:05, and 1:02:05 also shows as 02:05 because hours are not in
                // the format.
                monitor.EditControl.Value = string.Format("{0:00}:{1:00}", val.Minutes, val.Seconds);
            } 
            catch (Exception ex) 
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public TimeSpan MinTime
        {
            get { return (TimeSpan)GetValue(MinTimeProperty); }
            set { SetValue(MinTimeProperty, value); }
        }

        private static void MinTimePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var timeSpanEditor = (MironoTimespanEditor)d;
            var newValue = (TimeSpan)e.NewValue;
        }

        public TimeSpan MaxTime
        {
            get { return (TimeSpan)GetValue(MaxTimeProperty); }
            set { SetValue(MaxTimeProperty, value); }
        }

        private static void MaxTimePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var timeSpanEditor = (MironoTimespanEditor)d;
            var newValue = (TimeSpan)e.NewValue;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
        }

        private void OnEditControlGotFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                // Selecting everything on focus lets typed input replace the old text rather than
                // being inserted into it.
                EditControl.SelectAll();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private void IncreaseTimeButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The step is taken only while the value has not passed MaxTime. At exactly
                // MaxTime it still adds ten seconds, and the clamp below pulls the value back. If
                // Add overflows TimeSpan it throws, the catch below handles it, and the value
                // stays unchanged.
                if (TimeValue.TotalSeconds <= MaxTime.TotalSeconds)
                {
                    TimeValue = TimeValue.Add(TimeSpan.FromSeconds(minimumTimeIncrement));
                }

                // With MaxTime 1:00 and a value of 0:55, the step gives 1:05 and this clamp sets
                // it back to 1:00.
                if (TimeValue < MinTime)
                {
                    TimeValue = MinTime;
                }
                else if (TimeValue > MaxTime)
                {
                    TimeValue = MaxTime;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private void DecreaseTimeButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Subtracts only when the value is positive and above MinTime. A zero or negative
                // value, or one already at the lower bound, is not stepped down.
                if (TimeValue.TotalSeconds > 0)
                {
                    if (TimeValue.TotalSeconds > MinTime.TotalSeconds)
                    {
                        TimeValue = TimeValue.Subtract(TimeSpan.FromSeconds(minimumTimeIncrement));
                    }
                }

                // With MinTime 0:30 and a value of 0:35, the step gives 0:25 and this clamp raises
                // it to 0:30.
                if (TimeValue < MinTime)
                {
                    TimeValue = MinTime;
                }
                else if (TimeValue > MaxTime)
                {
                    TimeValue = MaxTime;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
    }
}
