/*
 * Shows an audit trail in an Infragistics data grid and tracks whether the user has scrolled past
 * every new entry. LoadAuditTrail hands the trail to the view model, rebinds the DataContext,
 * takes a list of the new entries and seeds the from-date picker with the oldest entry time. As
 * records scroll into view, the entries shown are removed from that list; once it is empty
 * AllRowsViewed turns true and the review command re-checks whether it can run. Grid layouts come
 * from a stream, a string, an app default or the built-in resource, and are saved with filters
 * stripped. Search, date and toolbar handlers mostly forward to view model commands.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Xaml;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Interop;
using System.Windows.Input;
using Infragistics.Windows;
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Infragistics.Windows.Editors;
using Infragistics.Windows.Editors.Events;
using Microsoft.Win32;
using Point = System.Windows.Point;

namespace Agilent.MassSpectrometry.Compliance
{
    /// <summary>
    ///     Interaction logic for AuditTrailViewer.xaml
    /// </summary>
    public partial class AuditTrailViewer : UserControl
    {
        /// <summary>
        /// Created once in the constructor and reused for every later load.
        /// </summary>
        private AuditTrailViewModel m_auditTrailViewModel;
        /// <summary>
        /// New entries not yet scrolled into view; null until a non-null trail is loaded, and it
        /// only shrinks afterwards.
        /// </summary>
        private List<IAuditTrailEntry> m_newRecords;
        /// <summary>
        /// Captured when the field chooser opens so CloseViewer can close it.
        /// </summary>
        private ToolWindow m_fieldChooserWindow;
        public bool IsCompliant { get; set; } = true;
        public string AppDefaultLayout { get; private set; } = String.Empty;

        public AuditTrailViewer()
        {
            InitializeComponent();
            m_auditTrailViewModel = new AuditTrailViewModel(this);
            DataContext = m_auditTrailViewModel;
        }

        public event EventHandler AuditTrailReviewed;

        internal void ThrowAuditTrailReviewed()
        {
            // Raised with null event args, so handlers must not rely on them.
            AuditTrailReviewed?.Invoke(this, null);
        }

        internal AuditTrailViewModel ViewModel
        {
            get { return m_auditTrailViewModel; }
            // Setting DataContext to null first makes bindings refresh even when the same instance
            // is assigned again, as LoadAuditTrail does.
            private set
            {
                m_auditTrailViewModel = value;
                DataContext = null;
                DataContext = m_auditTrailViewModel;
            }
        }

        /// <summary>
        /// Assumes the first field layout has a field named Error; without allowError the column is
        /// collapsed and locked so the field chooser cannot bring it back.
        /// </summary>
        public void UseErrorColumn(bool allowError = false)
        {
            if (allowError)
            {
                DgAuditTrail.FieldLayouts[0].Fields["Error"].AllowHiding = AllowFieldHiding.Always;
            }
            else
            {
                DgAuditTrail.FieldLayouts[0].Fields["Error"].Visibility = Visibility.Collapsed;
                DgAuditTrail.FieldLayouts[0].Fields["Error"].AllowHiding = AllowFieldHiding.Never;
            }
        }

        #region Interface

        /// <summary>
        /// Loads the Audit Trail
        /// </summary>
        /// <param name="auditTrail">The AuditTrail to load.</param>
        public void LoadAuditTrail(AuditTrail auditTrail)
        {
            // The wait cursor is reset on both paths, and on the null path before the modal dialog
            // opens so it is not shown over the dialog.
            Mouse.OverrideCursor = Cursors.Wait;
            if (auditTrail == null)
            {
                // When the control is hosted in a window, its handle becomes the dialog owner so
                // the dialog stays in front of it.
                var hwndSource = (HwndSource) HwndSource.FromDependencyObject(this);
                var dlg = new MessageDialog(ATVResource.Str_Null_Audit_Trail, ATVResource.Title_Error);
                if (hwndSource != null)
                {
                    WindowInteropHelper helper = new WindowInteropHelper(dlg);
                    helper.Owner = hwndSource.Handle;
                }
                Mouse.OverrideCursor = Cursors.Arrow;
                dlg.ShowDialog();
                return;
            }

            // Load the Audit Trail
            m_auditTrailViewModel.LoadAuditTrail(auditTrail);
            ViewModel = m_auditTrailViewModel;

            // Copied into a list because IsUnreviewedRowsSeen removes entries from it.
            m_newRecords = m_auditTrailViewModel.AuditTrail.GetNewAuditTrailEntries().ToList();
            Mouse.OverrideCursor = Cursors.Arrow;
            // Min throws on an empty sequence, hence the Any check.
            if (m_auditTrailViewModel.AuditTrail.AuditTrailEntries.Any())
            {
                // The earliest LocalTime becomes both the selected and displayed date, so the date
                // filter starts at the beginning of the trail.
                var date = m_auditTrailViewModel.AuditTrail.AuditTrailEntries.Min(oldest => oldest.LocalTime);
                DateFrom.SelectedDate = date.DateTime;
                DateFrom.DisplayDate = date.DateTime;
            }
        }

        public void SetDefaultAuditTrailEntry(AuditTrailEntry defaultAuditTrailEntry)
        {
            ViewModel.SetDefaultAuditTrailEntry(defaultAuditTrailEntry);
        }

        /// <summary>
        /// Permission names that callers may pass to SetPermissions.
        /// </summary>
        public const string PermissionReview = "AuditTrailReview";
        public const string PermissionPrint = "AuditTrailPrint";
        public const string PermissionExport = "AuditTrailExport";
        public const string PermissionCopy = "AuditTrailCopy";
        public void SetPermissions(IEnumerable<string> permissionsList)
        {
            ViewModel.SetPermissions(permissionsList);
        }

        /// <summary>
        /// Kept for LoadConfiguration when the caller supplies no layout.
        /// </summary>
        public void SetDefaultLayout(string appDefaultLayout)
        {
            AppDefaultLayout = appDefaultLayout;
        }

        public void LoadConfiguration(Stream fileStream)
        {
            // A null or empty stream falls back to the app default layout, or else to the built-in
            // one. When a stream is given, that layout is then saved into it so the caller keeps a copy.
            if (fileStream != null && fileStream.Length > 0)
            {
                DgAuditTrail.LoadCustomizations(fileStream, CustomizationType.All);
            }
            else if (!string.IsNullOrEmpty(AppDefaultLayout))
            {
                DgAuditTrail.LoadCustomizations(AppDefaultLayout, CustomizationType.All);
                if (fileStream != null) DgAuditTrail.SaveCustomizations(fileStream);
            }
            else
            {
                DgAuditTrail.LoadCustomizations(ATVResource.audittraillayout, CustomizationType.All);
                if (fileStream != null) DgAuditTrail.SaveCustomizations(fileStream);
            }
        }

        /// <summary>
        /// Same fallback order as the stream overload, but nothing is written back.
        /// </summary>
        public void LoadConfiguration(string config)
        {
            if (!string.IsNullOrEmpty(config))
            {
                DgAuditTrail.LoadCustomizations(config, CustomizationType.All);
            }
            else if (!string.IsNullOrEmpty(AppDefaultLayout))
            {
                DgAuditTrail.LoadCustomizations(AppDefaultLayout, CustomizationType.All);
            }
            else
            {
                DgAuditTrail.LoadCustomizations(ATVResource.audittraillayout, CustomizationType.All);
            }
        }

        /// <summary>
        /// Clearing the filters changes the live grid too, so after saving the user's current
        /// filters are gone from the view as well.
        /// </summary>
        public void SaveConfiguration(Stream fileStream)
        {
            // clear filters so it doesn't save them
            DgAuditTrail.FieldLayouts[0].CrossFieldRecordFilters = null;
            DgAuditTrail.FieldLayouts[0].RecordFilters.Clear();
            DgAuditTrail.SaveCustomizations(fileStream);
        }

        /// <summary>
        /// Returns the layout as a string, with the same filter-clearing effect as
        /// SaveConfiguration.
        /// </summary>
        public string GetConfiguration()
        {
            // clear filters so it doesn't save them
            DgAuditTrail.FieldLayouts[0].CrossFieldRecordFilters = null;
            DgAuditTrail.FieldLayouts[0].RecordFilters.Clear();
            return DgAuditTrail.SaveCustomizations();
        }

        public void CopyToClipboard()
        {
            ViewModel.CopyToClipboardCommand.Execute(null);
        }

        public void RefreshUI()
        {
            // Re-applies the current sort, for example after entry values changed.
            DgAuditTrail.Records.RefreshSort();
        }

        #endregion

        /// <summary>
        /// Also run when the control unloads, so the field chooser never outlives the viewer and
        /// filters start cleared next time.
        /// </summary>
        public void CloseViewer()
        {
            if (m_fieldChooserWindow != null && m_fieldChooserWindow.IsVisible)
            {
                m_fieldChooserWindow.Close();
            }
            ViewModel.RemoveFiltersCommand.Execute(null);
        }

        private void DgAuditTrail_OnRecordsInViewChanged(object sender, RecordsInViewChangedEventArgs e)
        {
            // Runs on every scroll, so the review command's can-execute state follows what has
            // been seen so far.
            AllRowsViewed = IsUnreviewedRowsSeen();
            ViewModel.ReviewCommand.RaiseCanExecuteChanged();
        }

        internal bool AllRowsViewed { get; private set; }

        /// <summary>
        /// Example: three new entries with two in the first screenful leaves one in the list and
        /// returns false; scrolling to the third empties it and returns true.
        /// </summary>
        private bool IsUnreviewedRowsSeen()
        {
            var records = DgAuditTrail.GetRecordsInView(true);
            // An empty grid reports false, so review stays unavailable when there is nothing
            // shown.
            if (DgAuditTrail.Records.Count == 0)
                return false;

            foreach (var dataRecord in records)
            {
                // The entry behind each visible record is matched against the new-entry list;
                // Remove drops one matching occurrence.
                var ae = (dataRecord as DataRecord).DataItem as AuditTrailEntry;
                if (m_newRecords.Contains(ae))
                    m_newRecords.Remove(ae);
            }

            return m_newRecords.Count == 0;
        }

        private void OnFieldChooserOpening(object sender, FieldChooserOpeningEventArgs e)
        {
            e.FieldChooser.FieldDisplayOrder = FieldChooserDisplayOrder.Alphabetical;
            // The chooser is hosted in a ToolWindow, found by walking up its ancestors, and is
            // then given a fixed size and title.
            m_fieldChooserWindow = Utilities.GetAncestorFromType((DependencyObject) e.FieldChooser, typeof(ToolWindow), true) as ToolWindow;
            m_fieldChooserWindow.Width = 250;
            m_fieldChooserWindow.Height = 500;
            m_fieldChooserWindow.Title = "Select Columns";
        }

        private void TxtFind_TextChanged(object sender, TextChangedEventArgs e)
        {
            ViewModel.FilterTextCommand.RaiseCanExecuteChanged();
            ViewModel.FindTextCommand.RaiseCanExecuteChanged();
            ViewModel.GenerateCellMatches();
            // With the filter toggle on, each keystroke re-applies the text filter; otherwise
            // matches are only regenerated.
            if (BtnFilterText.IsChecked.Value)
            {
                ViewModel.FilterTextCommand.Execute(null);
            }
        }

        private void Date_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guards against the event firing before the view model is set, for instance during
            // InitializeComponent.
            if (ViewModel != null)
            {
                var datePicker = (DatePicker) sender;
                // Clearing a picker restores its previous date from RemovedItems, so a picker
                // never stays empty.
                if (!datePicker.SelectedDate.HasValue)
                {
                    datePicker.SelectedDate = (DateTime) e.RemovedItems[0];
                }
                ViewModel.FilterDatesCommand.RaiseCanExecuteChanged();
                // As with text, the date filter is re-applied at once only while its toggle is on.
                if (BtnFilterDates.IsChecked.Value)
                {
                    ViewModel.FilterDatesCommand.Execute(null);
                }
            }
        }

        private void ToolBar_Loaded(object sender, RoutedEventArgs e)
        {
            ToolBar toolBar = sender as ToolBar;
            // Hides the toolbar's overflow area when the template contains an element named
            // OverflowGrid.
            if (toolBar.Template.FindName("OverflowGrid", toolBar) is FrameworkElement overflowGrid)
            {
                overflowGrid.Visibility = Visibility.Collapsed;
            }
        }

        private void AuditTrailViewerView_Unloaded(object sender, RoutedEventArgs e)
        {
            CloseViewer();
        }
    }
}
