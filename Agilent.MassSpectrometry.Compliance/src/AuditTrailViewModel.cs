using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Reporting;
using MIRONO.Presentation.Controls;
using PdfSharp.Xps;
using PdfSharp.Xps.XpsModel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using xml = PdfSharp.Xps.XpsModel;

namespace Agilent.MassSpectrometry.Compliance
{
    /// <summary>
    /// This is the class that contains the ViewModel logic
    /// for the AuditTrailViewer element. Most of the logic
    /// in this class addresses operations or processes
    /// that can affect (alter) the AuditTrailViewer.
    /// </summary>
    public class AuditTrailViewModel : ViewModelBase
    {
        private AuditTrailViewer m_auditTrailViewer;

        private AuditTrailEntry m_defaultAuditTrailEntry;
        private string m_userName;

        private IEnumerable<string> m_permissionsList;

        /// <summary>
        /// List used to track filtered columns when
        /// looking for text string matches.
        /// </summary>
        private List<Cell> m_cellMatches;

        /// <summary>
        /// Index used to track which cell we are currently at in the match check.
        /// </summary>
        private int m_currentIndex;

        // Create our commands.  Will only be created once.
        private AuditCommand m_filterDatesCommand;
        private AuditCommand m_filterTextCommand;
        private AuditCommand m_findTextCommand;
        private AuditCommand m_printCommand;
        private AuditCommand m_exportCommand;
        private AuditCommand m_hideEmptyColumnsCommand;
        private AuditCommand m_fitColumnsCommand;
        private AuditCommand m_autoSizeColumnsCommand;
        private AuditCommand m_removeFiltersCommand;
        private AuditCommand m_restoreSortCommand;
        private AuditCommand m_restoreLayoutCommand;
        private AuditCommand m_copyToClipboardCommand;
        private AuditCommand m_selectAllCommand;
        private AuditCommand m_selectColumnsCommand;
        private AuditCommand m_reviewCommand;

        /// <summary>
        /// Gets or sets whether we are operating within the compliance
        /// environment.
        /// </summary>
        internal bool IsCompliant { get; set; } = true;

        /// <summary>
        /// Default constructor for the AuditTrailViewModel.
        /// </summary>
        public AuditTrailViewModel()
        { }

        /// <summary>
        /// Constructor for the AuditTrailViewModel.
        /// </summary>
        /// <param name="view">the view this ViewModel acts upon</param>
        public AuditTrailViewModel(AuditTrailViewer view) : this()
        {
            // Save the reference to the form we are acting upon.
            m_auditTrailViewer = view;
            m_permissionsList = new List<string>();

            this.AuditTrail = new AuditTrail();
        }

        /// <summary>
        /// Gets the AuditTrail for the ViewModel
        /// </summary>
        public AuditTrail AuditTrail { get; private set; }

        /// <summary>
        /// Sets the AuditTrailEntry contained in the AuditTrail
        /// that contains instrument information, default information
        /// and technical support information.
        /// </summary>
        /// <param name="defaultAuditTrailEntry">the AuditTrailEntry
        /// to set as the DefaultAuditTrailEntry</param>
        internal void SetDefaultAuditTrailEntry(AuditTrailEntry defaultAuditTrailEntry)
        {
            // Store a copy of the LogonEvent so we can use it later.
            m_defaultAuditTrailEntry = new AuditTrailEntry(defaultAuditTrailEntry);
            m_userName = defaultAuditTrailEntry.UserName;
        }

        /// <summary>
        /// Loads the given AuditTrail.
        /// </summary>
        /// <param name="auditTrail">the AuditTrail to load</param>
        internal void LoadAuditTrail(AuditTrail auditTrail)
        {
            this.AuditTrail = auditTrail;
            // Loading replaces the default entry with the trail's own. This overrides any earlier
            // SetDefaultAuditTrailEntry.
            m_defaultAuditTrailEntry = auditTrail.GetDefaultAuditTrailEntry() as AuditTrailEntry;
            // Command states and search matches follow the loaded trail through this subscription.
            this.AuditTrail.PropertyChanged += AuditTrail_PropertyChanged;
        }

        /// <summary>
        /// Sets the permissions granted to the user based on his/her credentials.
        /// </summary>
        /// <param name="permissionsList">the permissions granted</param>
        internal void SetPermissions(IEnumerable<string> permissionsList)
        {
            // A null list is ignored, and the earlier permissions stay in force.
            if (permissionsList != null)
            {
                m_permissionsList = permissionsList;
            }
        }

        /// <summary>
        /// Gets or sets whether there is a selection of rows.
        /// </summary>
        private bool SelectedRows { get; set; }

        /// <summary>
        /// Gets whether the Review operation is allowed.
        /// </summary>
        internal bool ReviewAllowed
        {
            // Outside compliant mode every operation is allowed. Inside it, the named permission
            // must be in the list.
            get { return !(this.IsCompliant) || m_permissionsList.Contains("AuditTrailReview"); }
        }

        /// <summary>
        /// Gets whether the Print operation is allowed.
        /// </summary>
        internal bool PrintAllowed
        {
            get { return !(this.IsCompliant) || m_permissionsList.Contains("AuditTrailPrint"); }
        }

        /// <summary>
        /// Gets whether the Export operation is allowed.
        /// </summary>
        internal bool ExportAllowed
        {
            get { return !(this.IsCompliant) || m_permissionsList.Contains("AuditTrailExport"); }
        }

        /// <summary>
        /// Gets whether the Copy operation is allowed.
        /// </summary>
        internal bool CopyAllowed
        {
            get { return !(this.IsCompliant) || m_permissionsList.Contains("AuditTrailCopy"); }
        }

        /// <summary>
        /// Gets the Command to filter the Audit Trail based on the entered dates
        /// </summary>
        public AuditCommand FilterDatesCommand
        {
            get
            {
                if (m_filterDatesCommand == null)
                {
                    m_filterDatesCommand = new AuditCommand(
                        new Action<object>(ExecuteFilterDates),
                        new Predicate<object>(CanExecuteFilterDates)
                        );
                }

                return m_filterDatesCommand;
            }
        }

        /// <summary>
        /// Determines if the "Filter Dates" feature can be executed.
        /// </summary>
        /// <param name="obj">not used</param>
        /// <returns>whether the feature can be executed</returns>
        private bool CanExecuteFilterDates(object obj)
        {
            // Can we do this?
            if (this.AuditTrail.AuditTrailEntries.Any())
                if (m_auditTrailViewer.DateFrom.SelectedDate != null)
                    return m_auditTrailViewer.DateTo.SelectedDate != null;
            return false;
        }

        /// <summary>
        /// Execute the "Filter Dates" feature.
        /// </summary>
        /// <param name="obj">not used</param>
        private void ExecuteFilterDates(object obj)
        {
            // Get our fields.
            FieldLayout fl = m_auditTrailViewer.DgAuditTrail.FieldLayouts[0];
            // The toggle button's state picks between adding and removing, so this command has to
            // run after the button changes.
            if (m_auditTrailViewer.BtnFilterDates.IsChecked == true)
            {
                // The date filter is kept in a field so the unchecked branch can remove this same
                // instance. "LocalTime" must match the field name in the grid layout.
                m_dateFilter = new RecordFilter(fl.Fields["LocalTime"]);
                m_dateFilter.Conditions.Add(new ComparisonCondition(ComparisonOperator.GreaterThanOrEqualTo, m_auditTrailViewer.DateFrom.SelectedDate));
                DateTime sel = m_auditTrailViewer.DateTo.SelectedDate.Value;
                // The upper bound is the day after DateTo, so entries logged during the chosen end
                // day still pass. For example, DateTo of 10 March gives a bound of 11 March 00:00,
                // and the bound is inclusive.
                m_dateFilter.Conditions.Add(new ComparisonCondition(ComparisonOperator.LessThanOrEqualTo, sel.AddDays(1)));
                fl.RecordFilters.Add(m_dateFilter);
            }
            else
                fl.RecordFilters.Remove(m_dateFilter);
        }

        /// <summary>
        /// Gets the Command to filter the Audit Trail based on the entered text matches
        /// </summary>
        public AuditCommand FilterTextCommand
        {
            get
            {
                if (m_filterTextCommand == null)
                {
                    m_filterTextCommand = new AuditCommand(
                        new Action<object>(ExecuteFilterText),
                        new Predicate<object>(CanExecuteFilterText)
                        );
                }

                return m_filterTextCommand;
            }
        }

        /// <summary>
        /// Determines if the "Filter Text" feature can be executed.
        /// </summary>
        /// <param name="obj">not used</param>
        /// <returns>whether the feature can be executed</returns>
        private bool CanExecuteFilterText(object obj)
        {
            // Can we do this?
            return this.AuditTrail.AuditTrailEntries.Any();
        }

        private RecordFilter m_dateFilter;
        private CrossFieldRecordFilterGroup m_textFilterGroup;

        /// <summary>
        /// Execute the "Filter Text" feature.
        /// </summary>
        /// <param name="obj">not used</param>
        private void ExecuteFilterText(object obj)
        {
            // Get our column strings to match.
            FieldLayout fl = m_auditTrailViewer.DgAuditTrail.FieldLayouts[0];
            if (m_auditTrailViewer.BtnFilterText.IsChecked == true)
            {
                // Blank or whitespace text clears the cross-field filter and does not match every
                // row against an empty operand.
                if (string.IsNullOrWhiteSpace(m_auditTrailViewer.TxtFind.Text))
                    fl.CrossFieldRecordFilters = null;
                else
                {
                    // The filters are OR-combined, so a row stays in when any one visible column
                    // contains the trimmed text.
                    m_textFilterGroup = new CrossFieldRecordFilterGroup() { LogicalOperator = LogicalOperator.Or };
                    // Only visible fields are searched, so hidden columns never make a row match.
                    foreach (Field fld in fl.Fields.Where(e => e.Visibility == Visibility.Visible))
                    {
                        CrossFieldRecordFilter crf = new CrossFieldRecordFilter()
                        {
                            Operator = ComparisonOperator.Contains,
                            Operand = m_auditTrailViewer.TxtFind.Text.Trim(),
                            Field = fld,
                        };
                        m_textFilterGroup.Filters.Add(crf);
                    }
                    // Each pass builds and assigns a new group, which replaces any earlier text
                    // filter completely.
                    fl.CrossFieldRecordFilters = m_textFilterGroup;
                }
            }
            else
                fl.CrossFieldRecordFilters = null;
        }

        /// <summary>
        /// Gets the Command to find next/previous occurrence of specified text.
        /// </summary>
        public AuditCommand FindTextCommand
        {
            get
            {
                if (m_findTextCommand == null)
                {
                    m_findTextCommand = new AuditCommand(
                        new Action<object>(ExecuteFindText),
                        new Predicate<object>(CanExecuteFindText)
                        );
                }

                return m_findTextCommand;
            }
        }

        /// <summary>
        /// Determines if the "Find Text" feature can be executed.
        /// </summary>
        /// <param name="obj">not used</param>
        /// <returns>whether the feature can be executed</returns>
        private bool CanExecuteFindText(object obj)
        {
            // Can we do this?
            return this.AuditTrail.AuditTrailEntries.Any() && !string.IsNullOrWhiteSpace(m_auditTrailViewer.TxtFind.Text);
        }

        /// <summary>
        /// Execute the "Find Text" feature.
        /// </summary>
        /// <param name="obj">the search direction, "Next" or "Previous"</param>
        private void ExecuteFindText(object obj)
        {
            // Is there a match?
            if (this.m_cellMatches.Count > 0)
            {
                // Which way do we go?
                if (obj.Equals("Next"))
                {
                    // Making the last-used direction the default button lets Enter repeat the same
                    // search direction.
                    m_auditTrailViewer.BtnFindPrevious.IsDefault = false;
                    m_auditTrailViewer.BtnFindNext.IsDefault = true;

                    // Move to the next match.
                    Cell rCount = m_cellMatches[m_currentIndex];

                    // Is there an existing active record?
                    if (m_auditTrailViewer.DgAuditTrail.ActiveRecord != null)
                    {
                        // Step forward through the matches until reaching the active record or the
                        // last match.
                        while (rCount.Record.Index < m_auditTrailViewer.DgAuditTrail.ActiveRecord.Index && m_currentIndex < m_cellMatches.Count - 1)
                            rCount = m_cellMatches[++m_currentIndex];

                        // Then step back over matches beyond the active record, stopping at
                        // index 0. This leaves the index at or just before the active record.
                        while (rCount.Record.Index > m_auditTrailViewer.DgAuditTrail.ActiveRecord.Index && m_currentIndex > 0)
                            rCount = m_cellMatches[--m_currentIndex];

                        // When the current match is not past the active record, advance one match
                        // so the search moves on instead of landing on the same row.
                        if (rCount.Record.Index <= m_auditTrailViewer.DgAuditTrail.ActiveRecord.Index)
                        {
                            // Past the last match, cycle to the beginning...
                            if (++m_currentIndex > this.m_cellMatches.Count - 1)
                                this.m_currentIndex = 0;

                            rCount = m_cellMatches[m_currentIndex];
                        }
                    }
                    // The cell is scrolled into view before it is activated, so the active cell is
                    // on screen.
                    m_auditTrailViewer.DgAuditTrail.BringCellIntoView(rCount);
                    rCount.IsActive = true;
                }
                else if (obj.Equals("Previous"))
                {
                    m_auditTrailViewer.BtnFindPrevious.IsDefault = true;
                    m_auditTrailViewer.BtnFindNext.IsDefault = false;

                    // Move to the previous match.
                    Cell rCount = m_cellMatches[m_currentIndex];

                    // Is there an existing active record?
                    if (m_auditTrailViewer.DgAuditTrail.ActiveRecord != null)
                    {
                        // Mirror of the forward search: walk back while the match lies after the
                        // active record.
                        while (rCount.Record.Index > m_auditTrailViewer.DgAuditTrail.ActiveRecord.Index && m_currentIndex > 0)
                            rCount = m_cellMatches[--m_currentIndex];

                        // Then walk forward over matches before the active record, stopping at
                        // the last index.
                        while (rCount.Record.Index < m_auditTrailViewer.DgAuditTrail.ActiveRecord.Index && m_currentIndex < m_cellMatches.Count - 1)
                            rCount = m_cellMatches[++m_currentIndex];

                        if (rCount.Record.Index >= m_auditTrailViewer.DgAuditTrail.ActiveRecord.Index)
                        {
                            // Before the first match, cycle to the end...
                            if (--m_currentIndex < 0)
                                this.m_currentIndex = m_cellMatches.Count - 1;

                            rCount = m_cellMatches[m_currentIndex];
                        }
                    }
                    m_auditTrailViewer.DgAuditTrail.BringCellIntoView(rCount);
                    rCount.IsActive = true;
                }
            }
            else
            {
                // The viewer may be hosted through an HWND. Setting the dialog's native owner
                // keeps it modal over, and in front of, the host window. With no HwndSource the
                // dialog is shown unowned.
                var source = PresentationSource.FromDependencyObject(m_auditTrailViewer) as HwndSource;
                var dlg = new MessageDialog(ATVResource.Str_Text_Not_Found, ATVResource.Title_Not_Found);
                if (source != null)
                {
                    // The helper is needed only to set Owner. The variable itself is not used
                    // afterwards.
                    var helper = new WindowInteropHelper(dlg) { Owner = source.Handle };
                }
                dlg.ShowDialog();
            }
        }

        /// <summary>
        /// Generates the list of cell matches when applicable.
        /// </summary>
        internal void GenerateCellMatches()
        {
            // The list and the index are rebuilt together, so a search always restarts from the
            // first match after the data or the filters change.
            m_cellMatches = new List<Cell>();
            m_currentIndex = 0;
            // Only records that pass the current filters are scanned, so Find never stops on a row
            // the user cannot see.
            foreach (DataRecord dr in m_auditTrailViewer.DgAuditTrail.RecordManager.GetFilteredInDataRecords())
            {
                foreach (Cell cell in dr.Cells)
                {
                    // Add to the match list.
                    if (cell.Field.Visibility == Visibility.Visible)
                        if (cell.Value != null)
                            if (cell.Value.ToString().ToLower().Contains(m_auditTrailViewer.TxtFind.Text.ToLower()))
                                m_cellMatches.Add(cell);
                }
            }
        }

        /// <summary>
        /// Gets the Command to export the Audit Trail
        /// </summary>
        public AuditCommand ExportCommand
        {
            get
            {
                if (m_exportCommand == null)
                {
                    m_exportCommand = new AuditCommand(
                        new Action<object>(ExecuteExport),
                        new Predicate<object>(CanExecuteExport)
                        );
                }

                return m_exportCommand;
            }
        }

        /// <summary>
        /// Determines if the "Export" feature can be executed.
        /// </summary>
        /// <param name="obj">not used</param>
        /// <returns>whether the feature can be executed</returns>
        private bool CanExecuteExport(object obj)
        {
            // Can we do this?
            if (this.AuditTrail == null)
                return false;

            // Export needs the AuditTrailExport permission only in compliant mode. Outside it,
            // ExportAllowed is always true.
            if (!ExportAllowed)
                return false;

            if (this.AuditTrail.AuditTrailEntries.Any())
                return true;
            else
                return false;
        }

        /// <summary>
        /// Execute the "Export" feature.
        /// </summary>
        /// <param name="obj">not used</param>
        private void ExecuteExport(object obj)
        {
            // Create an ExportDialog instance.
            var dlg = new ExportDialog();
            var source = PresentationSource.FromDependencyObject(m_auditTrailViewer) as HwndSource;
            if (source != null)
            {
                var helper = new WindowInteropHelper(dlg) { Owner = source.Handle };
            }

            // Show the dialog box.
            if (dlg.ShowDialog() == true)
            {
                // Generate the report object based on the ExportDialog settings.
                var reportObj = new Report();
                // GenerateReport sets SelectedRows, which the header's NumEntries reads. It must
                // therefore run before the report is exported.
                GenerateReport(dlg, reportObj);

                // Declare the folder where the report will be exported.
                string filePath = Path.Combine(dlg.TxtFolder.Text, dlg.TxtFileName.Text);

                // Use a temporary file, under a name of its own, for the XPS output.
                string tempXPSFile = Path.Combine(dlg.TxtFolder.Text, Path.GetRandomFileName());

                // Set the extension of the filename in case the user didn't
                if (string.IsNullOrEmpty(Path.GetExtension(filePath)) || !string.Equals(Path.GetExtension(filePath), ".pdf"))
                    filePath += ".pdf";

                try
                {
                    // Create the file; an existing file of that name is never opened.
                    // Be sure to delete the temp file when finished.
                    using (var stream = new FileStream(tempXPSFile, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose))
                    {
                        // The same stream is written as XPS and then reopened for reading by the
                        // converter. Only the PDF remains on disk afterwards.
                        reportObj.Export(OutputFormat.XPS, stream);
                        PdfSharp.Xps.XpsConverter.Convert(xml::XpsDocument.Open(stream), filePath, 0);
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Access-denied errors get a message naming the folder. Any other failure
                    // shows the exception text.
                    var dialog = new MessageDialog(string.Format(ATVResource.Str_Unauthorized_Access, dlg.TxtFolder.Text), ATVResource.Title_Export_Failure);
                    if (source != null)
                    {
                        var helper = new WindowInteropHelper(dialog) { Owner = source.Handle };
                    }
                    dialog.ShowDialog();
                }
                catch (Exception ex)
                {
                    var dialog = new MessageDialog(ex.Message, ATVResource.Title_Export_Failure);
                    if (source != null)
                    {
                        var helper = new WindowInteropHelper(dialog) { Owner = source.Handle };
                    }
                    dialog.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Gets the Command to print the Audit Trail
        /// </summary>
        public AuditCommand PrintCommand
        {
            get
            {
                if (m_printCommand == null)
                {
                    m_printCommand = new AuditCommand(
                        new Action<object>(ExecutePrint),
                        new Predicate<object>(CanExecutePrint)
                        );
                }

                return m_printCommand;
            }
        }

        /// <summary>
        /// Determines if the "Print" feature can be executed.
        /// </summary>
        /// <param name="obj">not used</param>
        /// <returns>whether the feature can be executed</returns>
        private bool CanExecutePrint(object obj)
        {
            // Can we do this?
            if (this.AuditTrail == null)
                return false;

            // Print needs AuditTrailPrint only in compliant mode.
            if (!PrintAllowed)
                return false;

            if (this.AuditTrail.AuditTrailEntries.Any())
                return true;
            else
                return false;
        }

        /// <summary>
        /// Execute the "Print" feature.
        /// </summary>
        /// <param name="obj">not used</param>
        private void ExecutePrint(object obj)
        {
            // Create a PrintDialog instance.
            var dlg = new PrintDialog();
            var source = PresentationSource.FromDependencyObject(m_auditTrailViewer) as HwndSource;
            if (source != null)
            {
                var helper = new WindowInteropHelper(dlg) { Owner = source.Handle };
            }

            // Show the dialog box.
            if (dlg.ShowDialog() == true)
            {
                // Generate the report object based on the PrintDialog settings.
                var reportObj = new Report();
                // The report is built from the dialog options before the preview, and the preview
                // is what actually prints.
                GenerateReport(dlg, reportObj);

                // Create and show a Print Preview with the reportObj.
                PrintPreview pp = new PrintPreview();
                if (source != null)
                {
                    var helper = new WindowInteropHelper(pp) { Owner = source.Handle };
                }
                // The preview is modal and owned by the host window in the same way as the other
                // dialogs.
                pp.ReportPreview.GeneratePreview(reportObj, false, false);
                pp.ShowDialog();
            }
        }

        /// <summary>
        /// Builds page settings, header, body and footer for a print or export report. Any dialog
        /// type other than PrintDialog or ExportDialog throws NotSupportedException. This method
        /// sets SelectedRows as a side effect, and NumEntries depends on it.
        /// </summary>
        private void GenerateReport(object reportDialog, Report reportObj)
        {
            // Is this a print dialog?
            if (reportDialog is PrintDialog printOptions)
            {
                // Save the orientation and pagination.
                reportObj.ReportSettings.PageOrientation = (bool)printOptions.RbLandscape.IsChecked ? Infragistics.Windows.Reporting.PageOrientation.Landscape : Infragistics.Windows.Reporting.PageOrientation.Portrait;
                // "Fit to page" maps to Scale pagination. When unchecked, Mosaic is used.
                reportObj.ReportSettings.HorizontalPaginationMode = (bool)printOptions.ChkFitToPage.IsChecked ? HorizontalPaginationMode.Scale : HorizontalPaginationMode.Mosaic;
                this.SelectedRows = (bool)printOptions.RbHighlightedRows.IsChecked;
            }

            // Or is it an export dialog?
            else
            {
                if (reportDialog is ExportDialog exportOptions)
                {
                    // Export always uses landscape with Mosaic pagination, whatever the print
                    // settings are.
                    reportObj.ReportSettings.PageOrientation = Infragistics.Windows.Reporting.PageOrientation.Landscape;
                    reportObj.ReportSettings.HorizontalPaginationMode = HorizontalPaginationMode.Mosaic;
                    this.SelectedRows = (bool)exportOptions.RbHighlightedRows.IsChecked;
                }
                else
                    throw new NotSupportedException(@"This report type is not supported.");
            }

            // Set the margins
            reportObj.ReportSettings.Margin = new Thickness(40, 30, 40, 30);

            // Declare that page header and footer will appear on all pages.
            reportObj.ReportSettings.RepeatType = RepeatType.AllPages;

            // Set the page header.
            reportObj.PageHeaderTemplate = m_auditTrailViewer.Resources["PagePresenterHeaderTemplate"] as DataTemplate;
            // The header template binds to this view model for ReportTitle, NumEntries and
            // UserName.
            reportObj.PageHeader = this;

            // Declare an EmbeddedVisualReportSection that includes only the highlighted items.
            if (this.SelectedRows)
            {
                // A separate grid holds only the selected items, so the report leaves out
                // unselected rows. It shares settings and resources to keep the same look.
                XamDataGrid sxdg = new XamDataGrid
                {
                    DataSource = m_auditTrailViewer.DgAuditTrail.SelectedDataItems,
                    FieldLayoutSettings = m_auditTrailViewer.DgAuditTrail.FieldLayoutSettings,
                    Resources = m_auditTrailViewer.DgAuditTrail.Resources,
                };
                var flSel = new FieldLayout();
                sxdg.FieldLayouts.Add(flSel);
                foreach (var fld in m_auditTrailViewer.DgAuditTrail.FieldLayouts[0].Fields)
                {
                    // Only visible columns are copied, so the report matches the columns shown on
                    // screen.
                    if (fld.Visibility == Visibility.Visible)
                    {
                        var field = new Field()
                        {
                            Name = fld.Name,
                            Label = fld.Label,
                            Width = fld.Width,
                            Format = fld.Format,
                            EditorStyle = fld.EditorStyle,
                        };
                        sxdg.FieldLayouts[0].Fields.Add(field);
                    }
                }
                // The live grid is not embedded here because its records include every filtered-in
                // row.
                var eVisSelRepSec = new EmbeddedVisualReportSection(sxdg);
                reportObj.Sections.Add(eVisSelRepSec);
            }
            else
            {
                // Declare an EmbeddedVisualReportSection that includes everything.
                var eVisRepSec = new EmbeddedVisualReportSection(m_auditTrailViewer.DgAuditTrail);
                reportObj.Sections.Add(eVisRepSec);
            }

            // Set the page footer.
            reportObj.PageFooterTemplate = m_auditTrailViewer.Resources["PagePresenterFooterTemplate"] as DataTemplate;
        }

        /// <summary>
        /// Gets the title of the report.
        /// </summary>
        public string ReportTitle { get { return @"Audit Trail Report for """ + EntityName + @""""; } }

        /// <summary>
        /// Gets the name of the entity monitored by the Audit Trail.
        /// </summary>
        public string EntityName { get { return m_defaultAuditTrailEntry.EntityName; } }

        /// <summary>
        /// Gets the number of entires included in the report.
        /// </summary>
        public string NumEntries
        {
            get
            {
                // For example, 12 selected rows out of 120 entries gives "12 of 120".
                if (SelectedRows)
                    return "" + m_auditTrailViewer.DgAuditTrail.SelectedItems.Count() + " of " + this.AuditTrail.AuditTrailEntries.Count();
                else
                {
                    // The "x of y" form appears only when filters hide rows. For example, 30
                    // viewable out of 120 gives "30 of 120". With nothing hidden it gives just
                    // "120".
                    if (m_auditTrailViewer.DgAuditTrail.ViewableRecords.Count() < this.AuditTrail.AuditTrailEntries.Count())
                        return "" + m_auditTrailViewer.DgAuditTrail.ViewableRecords.Count() + " of " + this.AuditTrail.AuditTrailEntries.Count();
                    else
                        return this.AuditTrail.AuditTrailEntries.Count().ToString();
                }
            }
        }

        /// <summary>
        /// Gets the user name printing the report.
        /// </summary>
        public string UserName { get { return m_defaultAuditTrailEntry.FullName; } }

        #region Command Object Creation (Hide Empty Columns)

        /// <summary>
        /// Gets the Command to hide truly empty columns in the Audit Trail
        /// </summary>
        public AuditCommand HideEmptyCommand
        {
            get
            {
                if (m_hideEmptyColumnsCommand == null)
                {
                    m_hideEmptyColumnsCommand = new AuditCommand(
                        new Action<object>(ExecuteHideEmpty),
                        new Predicate<object>(CanExecuteHideEmpty)
                        );
                }

                return m_hideEmptyColumnsCommand;
            }
        }

        /// <summary>
        /// Determines if the "HideEmpty" feature can be executed.
        /// </summary>
        /// <param name="obj">not used</param>
        /// <returns>whether the feature can be executed</returns>
        private bool CanExecuteHideEmpty(object obj)
        {
            // Can we do this?
            return this.AuditTrail.AuditTrailEntries.Any();
        }

        /// <summary>
        /// Execute the "HideEmpty" feature.
        /// </summary>
        /// <param name="obj">not used</param>
        private void ExecuteHideEmpty(object obj)
        {
            // Get all visible fields.
            foreach (Field fld in m_auditTrailViewer.DgAuditTrail.FieldLayouts[0].Fields.Where(e => e.Visibility == Visibility.Visible))
            {
                // The flag is set when any record has non-blank content. Only columns where every
                // value is null or whitespace are collapsed.
                bool hide = false;
                // All records are scanned, not just filtered-in ones, so a column is not hidden
                // just because the current filter empties it.
                foreach (DataRecord dRec in m_auditTrailViewer.DgAuditTrail.Records)
                {
                    if (dRec.Cells[fld.Index].Value != null)
                        if (!string.IsNullOrWhiteSpace(dRec.Cells[fld.Index].Value.ToString()))
                        {
                            hide = true;
                            break;
                        }
                }
                if (!hide)
                    fld.Visibility = Visibility.Collapsed;
            }                
        }

        #endregion Command Object Creation (Hide Empty Columns)

        #region Command Object Creation (Fit Columns)

        /// <summary>
        /// Gets the Command to fit all columns in the Audit Trail
        /// </summary>
        public AuditCommand FitColumnsCommand
        {
            get
            {
                if (m_fitColumnsCommand == null)
                {
                    m_fitColumnsCommand = new AuditCommand(
                        new Action<object>(ExecuteFitColumns),
                        new Predicate<object>(CanExecuteFitColumns)
                        );
                }

                return m_fitColumnsCommand;
            }
        }

        /// <summary>
        /// Determines if the "Fit Columns" feature can be executed.
        /// </summary>
        /// <param name="obj">not used</param>
        /// <returns>whether the feature can be executed</returns>
        private bool CanExecuteFitColumns(object obj)
        {
            // Can we do this?
            return this.AuditTrail.AuditTrailEntries.Any();
        }

        /// <summary>
        /// Execute the "Fit Columns" feature.
        /// </summary>
        /// <param name="obj">not used</param>
        private void ExecuteFitColumns(object obj)
        {
            // The usable width excludes 40 units. For example, a width of 1040 with 5 visible
            // columns gives 200 each.
            double fieldSize = m_auditTrailViewer.DgAuditTrail.ActualWidth - 40;
            int count = m_auditTrailViewer.DgAuditTrail.FieldLayouts[0].Fields.Where(e => e.Visibility == Visibility.Visible).Count();
            FieldLength fLength = new FieldLength(fieldSize/count);

            // Size all fields.
            foreach (Field fld in m_auditTrailViewer.DgAuditTrail.FieldLayouts[0].Fields)
            {
                fld.Width = FieldLength.Auto;
                fld.Width = fLength;
            }
        }

        #endregion Command Object Creation (Fit Columns)

        #region Command Object Creation (AutoSize Columns)

        /// <summary>
        /// Gets the Command to AutoSize columns in the Audit Trail
        /// </summary>
        public AuditCommand AutoSizeColumnsCommand
        {
            get
            {
                if (m_autoSizeColumnsCommand == null)
                {
                    m_autoSizeColumnsCommand = new AuditCommand(
                        new Action<object>(ExecuteAutoSizeColumns),
                        new Predicate<object>(CanExecuteAutoSizeColumns)
                        );
                }

                return m_autoSizeColumnsCommand;
            }
        }

        /// <summary>
        /// Determines if the "AutoSize Columns" feature can be executed.
        /// </summary>
        /// <param name="obj">not used</param>
        /// <returns>whether the feature can be executed</returns>
        private bool CanExecuteAutoSizeColumns(object obj)
        {
            // Can we do this?
            return this.AuditTrail.AuditTrailEntries.Any();
        }

        /// <summary>
        /// Execute the "AutoSize Columns" feature.
        /// </summary>
        /// <param name="obj">not used</param>
        private void ExecuteAutoSizeColumns(object obj)
        {
            // Get all visible fields.
            foreach (Field fld in m_auditTrailViewer.DgAuditTrail.FieldLayouts[0].Fields.Where(e => e.Visibility == Visibility.Visible))
            {
                fld.PerformAutoSize(FieldAutoSizeOptions.All, FieldAutoSizeScope.AllRecords);
            }
        }

        #endregion Command Object Creation (AutoSize Columns)

        #region Command Object Creation (Remove Filters)

        /// <summary>
        /// Gets the Command to remove all filters in the Audit Trail
        /// </summary>
        public AuditCommand RemoveFiltersCommand
        {
            get
            {
                if (m_removeFiltersCommand == null)
                {
                    m_removeFiltersCommand = new AuditCommand(
                        new Action<object>(ExecuteRemoveFilters),
                        new Predicate<object>(CanExecuteRemoveFilters)
                        );
                }

                return m_removeFiltersCommand;
            }
        }

        /// <summary>
        /// Determines if the "Remove Filters" feature can be executed.
        /// </summary>
        /// <param name="obj">not used</param>
        /// <returns>whether the feature can be executed</returns>
        private bool CanExecuteRemoveFilters(object obj)
        {
            // Can we do this?
            return this.AuditTrail.AuditTrailEntries.Any();
        }

        /// <summary>
        /// Execute the "Remove Filters" feature.
        /// </summary>
        /// <param name="obj">not used</param>
        private void ExecuteRemoveFilters(object obj)
        {
            // Grid-level filter criteria set by the user are cleared first. The date and text
            // filters owned by this class are then removed.
            m_auditTrailViewer.DgAuditTrail.ClearCustomizations(CustomizationType.FilterCriteria);
            // Each button is unchecked before its command runs, so the command takes its remove
            // branch.
            m_auditTrailViewer.BtnFilterDates.IsChecked = false;
            FilterDatesCommand.Execute(null);
            m_auditTrailViewer.BtnFilterText.IsChecked = false;
            FilterTextCommand.Execute(null);
        }

        #endregion Command Object Creation (Remove Filters)

        #region Command Object Creation (Restore Sort)

        /// <summary>
        /// Gets the Command to restore factory sort order in the Audit Trail
        /// </summary>
        public AuditCommand RestoreSortCommand
        {
            get
            {
                if (m_restoreSortCommand == null)
                {
                    m_restoreSortCommand = new AuditCommand(
                        new Action<object>(ExecuteRestoreSort),
                        new Predicate<object>(CanExecuteRestoreSort)
                        );
                }

                return m_restoreSortCommand;
            }
        }

        /// <summary>
        /// Determines if the "Restore Sort Order" feature can be executed.
        /// </summary>
        /// <param name="obj">not used</param>
        /// <returns>whether the feature can be executed</returns>
        private bool CanExecuteRestoreSort(object obj)
        {
            // Can we do this?
            return this.AuditTrail.AuditTrailEntries.Any();
        }

        /// <summary>
        /// Execute the "Restore Sort" feature.
        /// </summary>
        /// <param name="obj">not used</param>
        private void ExecuteRestoreSort(object obj)
        {
            // Restore the default screen view.
            m_auditTrailViewer.DgAuditTrail.ClearCustomizations(CustomizationType.SortDescription);
            // The default order is LocalTime descending, newest first. The last argument, false,
            // means the field is not grouped by.
            FieldSortDescription sdDate = new FieldSortDescription("LocalTime", ListSortDirection.Descending, false);
            m_auditTrailViewer.DgAuditTrail.FieldLayouts[0].SortedFields.Add(sdDate);
        }

        #endregion Command Object Creation (Restore Sort)

        #region Command Object Creation (Restore Layout)

        /// <summary>
        /// Gets the Command to restore default (Factory) layout for the Audit Trail
        /// </summary>
        public AuditCommand RestoreLayoutCommand
        {
            get
            {
                if (m_restoreLayoutCommand == null)
                {
                    m_restoreLayoutCommand = new AuditCommand(
                        new Action<object>(ExecuteRestoreLayout),
                        new Predicate<object>(CanExecuteRestoreLayout)
                        );
                }

                return m_restoreLayoutCommand;
            }
        }

        /// <summary>
        /// Determines if the "Restore Layout" feature can be executed.
        /// </summary>
        /// <param name="obj">not used</param>
        /// <returns>whether the feature can be executed</returns>
        private bool CanExecuteRestoreLayout(object obj)
        {
            // Can we do this?
            return true;
        }

        /// <summary>
        /// Execute the "Restore Layout" feature.
        /// </summary>
        /// <param name="obj">not used</param>
        private void ExecuteRestoreLayout(object obj)
        {
            // Restore the default screen view.
            foreach(var col in m_auditTrailViewer.DgAuditTrail.FieldLayouts[0].Fields)
            {
                col.Width = FieldLength.Auto;
            }
            // An empty path asks the viewer to load its default configuration after the widths are
            // reset to Auto.
            m_auditTrailViewer.LoadConfiguration(string.Empty);
        }

        #endregion Command Object Creation (Restore Layout)

        #region Command Object Creation (Copy to Clipboard)

        /// <summary>
        /// Gets the Command to copy highlighted rows to the clipboard.
        /// </summary>
        public AuditCommand CopyToClipboardCommand
        {
            get
            {
                if (m_copyToClipboardCommand == null)
                {
                    m_copyToClipboardCommand = new AuditCommand(
                        new Action<object>(ExecuteCopyToClipboard),
                        new Predicate<object>(CanExecuteCopyToClipboard)
                        );
                }

                return m_copyToClipboardCommand;
            }
        }

        /// <summary>
        /// Determines if the "Copy to Clipboard" feature can be executed.
        /// </summary>
        /// <param name="obj">not used</param>
        /// <returns>whether the feature can be executed</returns>
        private bool CanExecuteCopyToClipboard(object obj)
        {
            // Can we do this?
            return this.AuditTrail.AuditTrailEntries.Any() && CopyAllowed;
        }

        /// <summary>
        /// Execute the "Copy to Clipboard" feature.
        /// </summary>
        /// <param name="obj">not used</param>
        private void ExecuteCopyToClipboard(object obj)
        {
            // Copy goes through the grid's own command, so the grid decides the clipboard format
            // and which selection is copied.
            m_auditTrailViewer.DgAuditTrail.ExecuteCommand(DataPresenterCommands.Copy);
        }

        #endregion Command Object Creation (Copy to Clipboard)

        #region Command Object Creation (Select All)

        /// <summary>
        /// Gets the Command to highlight all rows.
        /// </summary>
        public AuditCommand SelectAllCommand
        {
            get
            {
                if (m_selectAllCommand == null)
                {
                    m_selectAllCommand = new AuditCommand(
                        new Action<object>(ExecuteSelectAll),
                        new Predicate<object>(CanExecuteSelectAll)
                        );
                }

                return m_selectAllCommand;
            }
        }

        /// <summary>
        /// Determines if the "Select All" feature can be executed.
        /// </summary>
        /// <param name="obj">not used</param>
        /// <returns>whether the feature can be executed</returns>
        private bool CanExecuteSelectAll(object obj)
        {
            // Can we do this?
            return this.AuditTrail.AuditTrailEntries.Any();
        }

        /// <summary>
        /// Execute the "Select All" feature.
        /// </summary>
        /// <param name="obj">not used</param>
        private void ExecuteSelectAll(object obj)
        {
            // Selecting records here also feeds SelectedDataItems, which the highlighted-rows
            // report uses.
            foreach (Record dr in m_auditTrailViewer.DgAuditTrail.Records)
                dr.IsSelected = true;
        }

        #endregion Command Object Creation (Select All)

        #region Command Object Creation (Chooser)

        /// <summary>
        /// Gets the Command to display chooser.
        /// </summary>
        public AuditCommand SelectColumnsCommand
        {
            get
            {
                if (m_selectColumnsCommand == null)
                {
                    m_selectColumnsCommand = new AuditCommand(
                        new Action<object>(ExecuteChooser),
                        new Predicate<object>(CanExecuteChooser)
                        );
                }

                return m_selectColumnsCommand;
            }
        }

        /// <summary>
        /// Determines if the "Chooser" feature can be executed.
        /// </summary>
        /// <param name="obj">not used</param>
        /// <returns>whether the feature can be executed</returns>
        private bool CanExecuteChooser(object obj)
        {
            // Can we do this?
            return true;
        }

        /// <summary>
        /// Execute the "Chooser" feature.
        /// </summary>
        /// <param name="obj">not used</param>
        private void ExecuteChooser(object obj)
        {
            m_auditTrailViewer.DgAuditTrail.ShowFieldChooser();
        }

        #endregion Command Object Creation (Chooser)

        /// <summary>
        /// Gets the Command to mark the AuditTrail as reviewed.
        /// </summary>
        public AuditCommand ReviewCommand
        {
            get
            {
                if (m_reviewCommand == null)
                {
                    m_reviewCommand = new AuditCommand(
                        new Action<object>(ExecuteReview),
                        new Predicate<object>(CanExecuteReview)
                        );
                }

                return m_reviewCommand;
            }
        }

        /// <summary>
        /// Determines if the "Review" feature can be executed.
        /// </summary>
        /// <param name="obj">not used</param>
        /// <returns>whether the feature can be executed</returns>
        private bool CanExecuteReview(object obj)
        {
            // Can we do this?
            if (this.AuditTrail == null)
                return false;

            if (!ReviewAllowed)
                return false;

            // Review needs at least one new entry, and the viewer must report that every row has
            // been viewed.
            if (this.AuditTrail.GetNewAuditTrailEntries().Any() && m_auditTrailViewer.AllRowsViewed)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Execute the "Review" feature.
        /// </summary>
        /// <param name="obj">not used</param>
        private void ExecuteReview(object obj)
        {
            var dlg = new ReviewCommentDlg();
            var source = PresentationSource.FromDependencyObject(m_auditTrailViewer) as HwndSource;
            if (source != null)
            {
                var helper = new WindowInteropHelper(dlg) { Owner = source.Handle };
            }

            // Nothing is marked unless the comment dialog is confirmed.
            if (dlg.ShowDialog() == true)
            {
                string comment = dlg.Comment;
                this.MarkReviewed(comment);
            }
        }

        /// <summary>
        /// Marks the AuditTrail as reviewed.
        /// </summary>
        internal void MarkReviewed(string reviewComment)
        {
            // The review record is added before the entries are marked. All marked entries share
            // one timestamp so they group as one review.
            this.AddReviewEntry(reviewComment);
            var time = DateTimeOffset.Now;
            foreach (var entry in AuditTrail.AuditTrailEntries)
            {
                if (entry.IsNew)
                {
                    entry.IsNew = false;
                    // Without a default entry the reviewer name falls back to "Reviewer".
                    if (m_defaultAuditTrailEntry == null)
                        entry.ReviewedBy = "Reviewer";
                    else
                        entry.ReviewedBy = m_defaultAuditTrailEntry.FullName;
                    entry.ReviewTime = time;
                    entry.ReviewComment = reviewComment;
                }
            }
            // Clearing IsNew leaves no new entries, so the Review command disables immediately.
            ReviewCommand.RaiseCanExecuteChanged();
            // The save record is added only after a successful first save. The second save then
            // persists that record too. If the first save fails, no save record is written.
            if (AuditTrail.SaveAuditTrail(string.Empty))
            {
                AddSaveEntry();
                AuditTrail.SaveAuditTrail(string.Empty);
            }
            // Listeners are notified whether or not the save succeeded.
            m_auditTrailViewer.ThrowAuditTrailReviewed();
        }

        /// <summary>
        /// Adds a review entry..
        /// </summary>
        /// <param name="reviewComment"></param>
        private void AddReviewEntry(string reviewComment)
        {
            var thisEntry = GenerateReviewEntry(reviewComment);
            this.AuditTrail.AddEntry(thisEntry);
            // The sort is refreshed so the new record appears in its time-ordered place.
            m_auditTrailViewer.DgAuditTrail.Records.RefreshSort();
        }

        /// <summary>
        /// Adds a save entry...
        /// </summary>
        private void AddSaveEntry()
        {
            var thisEntry = GenerateSaveEntry();
            this.AuditTrail.AddEntry(thisEntry);
            m_auditTrailViewer.DgAuditTrail.Records.RefreshSort();
        }

        /// <summary>
        /// Generates the information for the review event entry.
        /// </summary>
        /// <returns>the new event entry</returns>
        private AuditTrailEntry GenerateReviewEntry(string review)
        {
            AuditTrailEntry entry = null;
            // Without a default entry the user is told, and a blank entry is used. The review is
            // still recorded.
            if (m_defaultAuditTrailEntry == null)
            {
                entry = new AuditTrailEntry();
                var source = PresentationSource.FromDependencyObject(m_auditTrailViewer) as HwndSource;
                var dlg = new MessageDialog(ATVResource.Str_Def_Not_Set, ATVResource.Title_Default);
                if (source != null)
                {
                    var helper = new WindowInteropHelper(dlg) { Owner = source.Handle };
                }
                dlg.ShowDialog();
            }
            else
                entry = new AuditTrailEntry(m_defaultAuditTrailEntry);

            // Fields copied from the default entry are overridden here, so each review gets a
            // unique ID and the current time.
            entry.ID                = Guid.NewGuid().ToString();
            entry.EntryType         = ATVResource.Entry_Type_System;
            entry.LocalTime         = DateTimeOffset.Now;
            entry.Category          = ATVResource.Str_Audit_Trail_Review;
            entry.Description       = string.Format(ATVResource.Str_Reviewed_By + entry.FullName + @".");
            entry.Reason            = review;

            return entry;
        }

        /// <summary>
        /// Generates the information for the save event entry.
        /// </summary>
        /// <returns>the new event entry</returns>
        private AuditTrailEntry GenerateSaveEntry()
        {
            // The save record clones the newest entry by LocalTime. In MarkReviewed this is the
            // review record just added, so the user and category carry over. The list is non-empty
            // at that point for the same reason.
            var entry = ((ICloneable)this.AuditTrail.AuditTrailEntries.OrderByDescending(e => e.LocalTime).FirstOrDefault()).Clone() 
                as AuditTrailEntry;

            // Only the time and description differ from the cloned entry.
            entry.LocalTime = DateTimeOffset.Now;
            entry.Description = string.Format(ATVResource.Str_Audit_Trail_Saved, this.AuditTrail.FileName);

            return entry;
        }

        /// <summary>
        /// Handler for the PropertyChanged event for use in setting
        /// the enabled state of the commands.
        /// </summary>
        /// <param name="sender">not used</param>
        /// <param name="e">not used</param>
        private void AuditTrail_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.AutoSizeColumnsCommand.RaiseCanExecuteChanged();
            this.CopyToClipboardCommand.RaiseCanExecuteChanged();
            this.ExportCommand.RaiseCanExecuteChanged();
            this.FilterDatesCommand.RaiseCanExecuteChanged();
            this.FilterTextCommand.RaiseCanExecuteChanged();
            this.FindTextCommand.RaiseCanExecuteChanged();
            this.FitColumnsCommand.RaiseCanExecuteChanged();
            this.HideEmptyCommand.RaiseCanExecuteChanged();
            this.PrintCommand.RaiseCanExecuteChanged();
            this.RemoveFiltersCommand.RaiseCanExecuteChanged();
            this.RestoreLayoutCommand.RaiseCanExecuteChanged();
            this.ReviewCommand.RaiseCanExecuteChanged();
            this.SelectAllCommand.RaiseCanExecuteChanged();

            // Matches are rebuilt on every trail change, so Find never points at cells that no
            // longer exist.
            GenerateCellMatches();
        }
    }
}
