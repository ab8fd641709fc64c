/*
 * Lets a two-state slide toggle choose between two DisplayMode entries. ItemsSource supplies the
 * choices and ItemSelected holds the current one. These two, along with the text, font and
 * background settings, are dependency properties whose CLR setters also raise PropertyChanged. On
 * load, the inner toggle button is checked if the selected mode's name is "well" in any letter
 * case, and unchecked otherwise. After that, each click writes back: checked selects
 * ItemsSource[1] and unchecked selects ItemsSource[0]. The button starts in the matching position
 * only if ItemSelected is set before Loaded fires, and ItemsSource needs at least two entries
 * before the first click.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MIRONO.Infrastructure.Model;
using System.ComponentModel;


namespace MIRONO.Presentation.Controls.AnimatedToggle
{
    /// <summary>
    /// Interaction logic for AnimatedToggle.xaml
    /// </summary>
    public partial class AnimatedToggle : UserControl, INotifyPropertyChanged
    {
        #region Dependency Properties

        public static readonly DependencyProperty ItemsSourceProperty;

        public static readonly DependencyProperty ItemSelectedProperty;

        public static readonly DependencyProperty ToggleTextProperty;

        public static readonly DependencyProperty UnCheckedToggleTextProperty;

        public static readonly DependencyProperty CheckedToggleTextProperty;

        /// <summary>
        /// The default is 0.0, so the text size stays zero unless ToggleTextFontSize is given a
        /// value.
        /// </summary>
        public static readonly DependencyProperty ToggleTextFontSizeProperty;

        public static readonly DependencyProperty ToggleTextFontWeightProperty;

        public static readonly DependencyProperty ToggleBackgroundProperty;

        #endregion

        /// <summary>
        /// Registers every dependency property once per type, before any instance exists. Each uses
        /// FrameworkPropertyMetadata with the type's default value (null for references) and no change callback.
        /// </summary>
        static AnimatedToggle()
        {
            var ToggleText = new FrameworkPropertyMetadata(null);

            ToggleTextProperty = DependencyProperty.Register("ToggleText", typeof(string),
                typeof(AnimatedToggle), ToggleText);

            var UnCheckedToggleText = new FrameworkPropertyMetadata(null);

            UnCheckedToggleTextProperty = DependencyProperty.Register("UnCheckedToggleText", typeof(string),
                typeof(AnimatedToggle), UnCheckedToggleText);

            var CheckedToggleText = new FrameworkPropertyMetadata(null);

            CheckedToggleTextProperty = DependencyProperty.Register("CheckedToggleText", typeof(string),
                typeof(AnimatedToggle), CheckedToggleText);

            var ToggleTextFontSize = new FrameworkPropertyMetadata(default(double));

            ToggleTextFontSizeProperty = DependencyProperty.Register("ToggleTextFontSize", typeof(double),
                typeof(AnimatedToggle), ToggleTextFontSize);

            var ToggleTextFontWeight = new FrameworkPropertyMetadata(default(System.Windows.FontStyle));

            ToggleTextFontWeightProperty = DependencyProperty.Register("ToggleTextFontWeight", typeof(System.Windows.FontStyle),
                typeof(AnimatedToggle), ToggleTextFontWeight);

            var ToggleBackground = new FrameworkPropertyMetadata(null);

            ToggleBackgroundProperty = DependencyProperty.Register("ToggleBackground", typeof(System.Windows.Media.Brush),
                typeof(AnimatedToggle), ToggleBackground);           

            var itemsSourceMetaData = new FrameworkPropertyMetadata(null);

            // The registered type is exactly List<DisplayMode>, so SetValue rejects another
            // collection type such as an array.
            ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(List<DisplayMode>), typeof(AnimatedToggle), itemsSourceMetaData);

            var itemSelectedMetaData = new FrameworkPropertyMetadata(null);

            // Nothing here checks that the selected mode is actually one of the ItemsSource
            // entries.
            ItemSelectedProperty = DependencyProperty.Register("ItemSelected", typeof(DisplayMode), typeof(AnimatedToggle), itemSelectedMetaData);
        }

        public AnimatedToggle()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Executed when the physical DOM layer has finalized
        /// </summary>
        private void SlideToggle_Loaded(object sender, RoutedEventArgs e)
        {
            // With nothing selected the button keeps whatever state the markup gives it. The
            // handler can run again on a later Loaded.
            if (ItemSelected == null)
                return;

            var mode = ItemSelected;

            // The cast gives a usable instance only when this handler is attached to an
            // AnimatedToggle, because as returns null for any other sender.
            var instance = (sender as AnimatedToggle);

            // Turning off three-state mode keeps IsChecked at true or false. SlideToggle_OnClicked
            // depends on this when it reads IsChecked.Value.
            instance.SlideToggle.SlideToggleButton.IsThreeState = false;

            // ToLower makes the match ignore case, so "Well" or "WELL" checks the button and a
            // name like "Map" leaves it unchecked. Name must not be null. For the loaded state to
            // agree with later clicks, the entry named "well" should sit at index 1 of
            // ItemsSource.
            if (mode.Name.ToLower() == "well")
                instance.SlideToggle.SlideToggleButton.IsChecked = true;
            else
                instance.SlideToggle.SlideToggleButton.IsChecked = false;
        }

        #region Properties

        /// <summary>
        /// Order matters here: index 0 is the unchecked choice and index 1 is the checked one.
        /// </summary>
        public List<DisplayMode> ItemsSource
        {
            get { return (List<DisplayMode>)GetValue(ItemsSourceProperty); }
            // Only assignments made through this setter raise PropertyChanged. WPF bindings,
            // styles and animations write the dependency property directly and skip it, as they do
            // in every setter below.
            set
            {
                SetValue(ItemsSourceProperty, value);
                NotifyPropertyChanged("ItemsSource");
            }
        }

        public DisplayMode ItemSelected
        {
            get { return (DisplayMode)GetValue(ItemSelectedProperty); }
            set
            {
                SetValue(ItemSelectedProperty, value);
                NotifyPropertyChanged("ItemSelected");
            }
        }

        public string ToggleText
        {
            get { return (string)GetValue(ToggleTextProperty); }
            set
            {
                SetValue(ToggleTextProperty, value);
                NotifyPropertyChanged("ToggleText");
            }
        }

        public string UnCheckedToggleText
        {
            get { return (string)GetValue(UnCheckedToggleTextProperty); }
            set
            {
                SetValue(UnCheckedToggleTextProperty, value);
                NotifyPropertyChanged("UnCheckedToggleText");
            }
        }

        public string CheckedToggleText
        {
            get { return (string)GetValue(CheckedToggleTextProperty); }
            set
            {
                SetValue(CheckedToggleTextProperty, value);
                NotifyPropertyChanged("CheckedToggleText");
            }
        }

        public double ToggleTextFontSize
        {
            get { return (double)GetValue(ToggleTextFontSizeProperty); }
            set
            {
                SetValue(ToggleTextFontSizeProperty, value);
                NotifyPropertyChanged("ToggleTextFontSize");
            }
        }

        public FontStyle ToggleTextFontWeight
        {
            get { return (FontStyle)GetValue(ToggleTextFontWeightProperty); }
            set
            {
                SetValue(ToggleTextFontWeightProperty, value);
                NotifyPropertyChanged("ToggleTextFontWeight");
            }
        }

        public System.Windows.Media.Brush ToggleBackground
        {
            get { return (System.Windows.Media.Brush)GetValue(ToggleBackgroundProperty); }
            set
            {
                SetValue(ToggleBackgroundProperty, value);
                NotifyPropertyChanged("ToggleBackground");
            }
        }

        #endregion

        #region Events
        /// <summary>
        /// Raises the event only when there is at least one subscriber. The name passed in must
        /// match the CLR property name for listeners to react.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        /// <summary>
        /// Turns the toggle position into an index in ItemsSource. For example, with ItemsSource =
        /// [A, B], clicking from unchecked to checked sets ItemSelected to B, and clicking back
        /// sets it to A. A list with fewer than two entries throws ArgumentOutOfRangeException in
        /// the checked case.
        /// </summary>
        private void SlideToggle_OnClicked(object sender, RoutedEventArgs e)
        {
            if ((sender as System.Windows.Controls.Primitives.ToggleButton).IsChecked.Value == true)
                ItemSelected = ItemsSource[1];
            else
                ItemSelected = ItemsSource[0];
        }
    }
}
