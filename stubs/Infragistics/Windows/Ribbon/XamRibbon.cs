// Stand-in for the Infragistics WPF control set: the ribbon, its window, tabs, groups and tools (Infragistics.Windows.Ribbon).
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Infragistics.Windows.Ribbon.Events;

namespace Infragistics.Windows.Ribbon
{
    /// <summary>A window whose content is a ribbon over the application's content.</summary>
    public class XamRibbonWindow : Window
    {
    }

    /// <summary>Content of a ribbon window: the ribbon on top of the content.</summary>
    public class RibbonWindowContentHost : ContentControl
    {
        public static readonly DependencyProperty RibbonProperty = DependencyProperty.Register(
            "Ribbon", typeof(XamRibbon), typeof(RibbonWindowContentHost), new PropertyMetadata(null));

        static RibbonWindowContentHost()
        {
            var ribbon = new FrameworkElementFactory(typeof(ContentPresenter));
            ribbon.SetValue(DockPanel.DockProperty, Dock.Top);
            ribbon.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(RibbonProperty));
            var panel = new FrameworkElementFactory(typeof(DockPanel));
            panel.AppendChild(ribbon);
            panel.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            TemplateProperty.OverrideMetadata(typeof(RibbonWindowContentHost),
                new FrameworkPropertyMetadata(new ControlTemplate(typeof(RibbonWindowContentHost)) { VisualTree = panel }));
        }

        public XamRibbon Ribbon
        {
            get { return (XamRibbon)GetValue(RibbonProperty); }
            set { SetValue(RibbonProperty, value); }
        }
    }

    /// <summary>
    /// The ribbon: a tab strip over the Tabs collection, with an application menu. Selecting a tab
    /// raises RibbonTabItemSelected.
    /// </summary>
    public class XamRibbon : TabControl
    {
        public static readonly DependencyProperty ApplicationMenu2010Property = DependencyProperty.Register(
            "ApplicationMenu2010", typeof(ApplicationMenu2010), typeof(XamRibbon), new PropertyMetadata(null));

        static XamRibbon()
        {
            var menu = new FrameworkElementFactory(typeof(ContentPresenter));
            menu.SetValue(DockPanel.DockProperty, Dock.Top);
            menu.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ApplicationMenu2010Property));
            var strip = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.TabPanel));
            strip.SetValue(DockPanel.DockProperty, Dock.Top);
            strip.SetValue(Panel.IsItemsHostProperty, true);
            var selected = new FrameworkElementFactory(typeof(ContentPresenter));
            selected.SetValue(ContentPresenter.ContentSourceProperty, "SelectedContent");
            var panel = new FrameworkElementFactory(typeof(DockPanel));
            panel.AppendChild(menu);
            panel.AppendChild(strip);
            panel.AppendChild(selected);
            TemplateProperty.OverrideMetadata(typeof(XamRibbon), new FrameworkPropertyMetadata(new ControlTemplate(typeof(XamRibbon)) { VisualTree = panel }));
        }

        public XamRibbon()
        {
            ItemsSource = Tabs;
            SelectionChanged += (s, e) =>
            {
                if (e.OriginalSource == this)
                    RibbonTabItemSelected?.Invoke(this, new RibbonTabItemSelectedEventArgs(SelectedItem as RibbonTabItem));
            };
        }

        public event EventHandler<RibbonTabItemSelectedEventArgs> RibbonTabItemSelected;

        public ObservableCollection<RibbonTabItem> Tabs { get; } = new ObservableCollection<RibbonTabItem>();

        public ApplicationMenu2010 ApplicationMenu2010
        {
            get { return (ApplicationMenu2010)GetValue(ApplicationMenu2010Property); }
            set { SetValue(ApplicationMenu2010Property, value); }
        }
    }

    /// <summary>A tab of the ribbon; its content is its groups, laid out side by side.</summary>
    [ContentProperty("RibbonGroups")]
    public class RibbonTabItem : TabItem
    {
        public RibbonTabItem()
        {
            var groups = new StackPanel { Orientation = Orientation.Horizontal };
            RibbonGroups.CollectionChanged += (s, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    foreach (RibbonGroup group in e.NewItems)
                        groups.Children.Add(group);
                }
                else
                {
                    groups.Children.Clear();
                    foreach (var group in RibbonGroups)
                        groups.Children.Add(group);
                }
            };
            Content = groups;
        }

        public ObservableCollection<RibbonGroup> RibbonGroups { get; } = new ObservableCollection<RibbonGroup>();
    }

    /// <summary>A captioned group of tools on a ribbon tab.</summary>
    public class RibbonGroup : ItemsControl
    {
        /// <summary>
        /// Caption is stored, but nothing in this stub's template displays it, unlike the
        /// Infragistics ribbon, which shows a group's caption beneath its tools.
        /// </summary>
        public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register(
            "Caption", typeof(string), typeof(RibbonGroup), new PropertyMetadata(null));

        public RibbonGroup()
        {
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
        }

        public string Caption
        {
            get { return (string)GetValue(CaptionProperty); }
            set { SetValue(CaptionProperty, value); }
        }
    }

    /// <summary>A ribbon button showing its caption.</summary>
    public class ButtonTool : Button
    {
        public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register(
            "Caption", typeof(string), typeof(ButtonTool), new PropertyMetadata(null, (d, e) => ((ButtonTool)d).Content = e.NewValue));

        public string Caption
        {
            get { return (string)GetValue(CaptionProperty); }
            set { SetValue(CaptionProperty, value); }
        }
    }

    /// <summary>A ribbon radio button showing its caption.</summary>
    public class RadioButtonTool : RadioButton
    {
        public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register(
            "Caption", typeof(string), typeof(RadioButtonTool), new PropertyMetadata(null, (d, e) => ((RadioButtonTool)d).Content = e.NewValue));

        public string Caption
        {
            get { return (string)GetValue(CaptionProperty); }
            set { SetValue(CaptionProperty, value); }
        }
    }

    /// <summary>A ribbon drop-down menu showing its caption.</summary>
    public class MenuTool : MenuItem
    {
        public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register(
            "Caption", typeof(string), typeof(MenuTool), new PropertyMetadata(null, (d, e) => ((MenuTool)d).Header = e.NewValue));

        public string Caption
        {
            get { return (string)GetValue(CaptionProperty); }
            set { SetValue(CaptionProperty, value); }
        }
    }

    /// <summary>The ribbon's application menu: a list of items of which one is shown at a time.</summary>
    public class ApplicationMenu2010 : TabControl
    {
        /// <summary>
        /// Opening only switches the menu between Visible and Collapsed where the ribbon's template
        /// docks it above the tab strip, so it takes a place in the ribbon's own layout; the
        /// Infragistics 2010 application menu instead opens as a backstage view covering the
        /// window's content.
        /// </summary>
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
            "IsOpen", typeof(bool), typeof(ApplicationMenu2010),
            new PropertyMetadata(false, (d, e) => ((ApplicationMenu2010)d).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

        public ApplicationMenu2010()
        {
            Visibility = Visibility.Collapsed;
            TabStripPlacement = Dock.Left;
        }

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }

        /// <summary>The item whose content is shown.</summary>
        public object SelectedTabItem
        {
            get { return SelectedItem; }
            set { SelectedItem = value; }
        }
    }

    /// <summary>An item of the application menu; clicking it raises Click.</summary>
    public class ApplicationMenu2010Item : TabItem
    {
        public static readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent(
            "Click", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ApplicationMenu2010Item));

        public event RoutedEventHandler Click
        {
            add { AddHandler(ClickEvent, value); }
            remove { RemoveHandler(ClickEvent, value); }
        }

        protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            RaiseEvent(new RoutedEventArgs(ClickEvent, this));
        }
    }

    /// <summary>A separating line between application menu items.</summary>
    public class ApplicationMenu2010Separator : Separator
    {
    }
}
