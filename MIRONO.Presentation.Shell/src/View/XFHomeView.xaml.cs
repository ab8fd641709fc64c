/*
 * A shared tab item whose inner tabControl blocks leaving a page that has unsaved changes. The
 * handler on the tab items' CurrentChanging event checks the outgoing item. If that item is a
 * FrameworkElement whose DataContext is a ViewModelBase with IsDirty set, a message is shown and
 * the change is cancelled when possible. MEF injects an XFHomeViewModel into the ViewModel
 * property, which stores it as DataContext.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Presentation.Controls;
using MIRONO.Presentation.Shell.ViewModel;
using Telerik.Windows.Controls;

namespace MIRONO.Presentation.Shell.View
{
    /// <summary>
    /// Interaction logic for XFHomeView.xaml
    /// </summary>

    [Export(typeof(XFHomeView))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class XFHomeView : RadTabItem
    {
        public XFHomeView()
        {
            InitializeComponent();
            tabControl.Items.CurrentChanging += Items_CurrentChanging;
        }

        private void Items_CurrentChanging(object sender, System.ComponentModel.CurrentChangingEventArgs e)
        {
            try
            {
                // CurrentChanging fires before the move, so CurrentItem is still the page being
                // left.
                object selectedItem = ((ItemCollection)sender).CurrentItem;
                if (selectedItem == null)
                    return;

                // Items that are not FrameworkElements carry no DataContext to check, so they
                // never block the change.
                if (selectedItem is FrameworkElement)
                {
                    var element = (selectedItem as FrameworkElement);
                    if (element != null)
                    {
                        ViewModelBase model = element.DataContext as ViewModelBase;
                        if (model != null && model.IsDirty)
                        {
                            MessageBox.Show("Please save changes in the current page");
                            // When the change cannot be cancelled, the message is still shown but
                            // navigation goes ahead.
                            if (e.IsCancelable)
                            {
                                e.Cancel = true;
                                // The selection is set back to the dirty page so the tab control's
                                // SelectedItem matches the cancelled current item.
                                tabControl.SelectedItem = selectedItem;
                            }

                        }
                    }


                }


            }
            catch (Exception )
            {
                
            }
        }

        /// <summary>
        /// Used in XAMLBinding to refer to View's view model
        /// </summary>
        [Import]
        private XFHomeViewModel ViewModel
        {
            // Returns null when the DataContext is not an XFHomeViewModel.
            get { return this.DataContext as XFHomeViewModel; }
            set { this.DataContext = value;
            TraceHelper.WriteDebug($"ViewModel;");

            }
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

     
    }
}
