using NTFSPermissionsAuditor.Core;
using NTFSPermissionsAuditor.Filters;
using NTFSPermissionsAuditor.Models;
using NTFSPermissionsAuditor.Utils;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Syncfusion.XlsIO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml.Linq;

namespace NTFSPermissionsAuditor.Export
{
    /// <summary>
    /// Keeps the state of one export in instance fields, so one instance can run only one export at
    /// a time. Init or InitChanges has to be called before Export or ExportChangeReport.
    /// ExportXLSXSplit and ExportAccountViewStreamed temporarily change savePath, splitSubtree,
    /// splitRootsOnly and the streaming fields, and they restore them in finally blocks.
    /// </summary>
    public class ExportGenerator
    {
        private readonly ILogger<ExportGenerator> _log;
        private readonly UserSettingsHelper _userSettings;

        private const int XLS_ROW_LIMIT = 65536;
        /// <summary>
        /// Most rows one worksheet can hold. CheckExcelLimits compares each new data row against
        /// it, and the formatting pass uses it as the last row of every full sheet before the final
        /// one.
        /// </summary>
        private const int XLSX_ROW_LIMIT = 1048576;

        /// <summary>
        /// Second argument of every ProgressStatusMessage this class sends through
        /// WeakReferenceMessenger.Default, so any receiver registered for that message type gets
        /// the text under this label.
        /// </summary>
        private const string PROGRESS_STATUS = "Status:";
        /// <summary>
        /// Inline stylesheet that WriteHTMLHeader puts into the head of every HTML export, for
        /// permission reports and change reports alike.
        /// </summary>
        private const string DEFAULT_INTERNAL_CSS = "table{font-family: \"Lucida Sans Unicode\", \"Lucida Grande\", Sans-Serif; font-size: 12px;  background: #fff;margin: 45px;width: 480px;border-collapse: collapse; text-align: left;} th {font-size: 14px;font-weight: normal;color: #039;padding: 10px 8px; border-bottom: 2px solid #6678b1;}td {border-bottom: 1px solid #ccc;color: #669;padding: 6px 8px;}tbody tr:hover td {color: #009;}";

        /// <summary>
        /// Receives the logger and the settings helper. Most export options are read from the
        /// helper at export time; ExportExcludeMembersFromMain and the choice of placeholder for
        /// empty metadata are captured in Init instead.
        /// </summary>
        public ExportGenerator(ILogger<ExportGenerator> logger, UserSettingsHelper userSettings)
        {
            _log = logger;
            _userSettings = userSettings;
        }

        /// <summary>
        /// Prepares a permission export. It stores the report, output path, view flags, edition
        /// flag, database path and caller filter flag, builds both column lists and removes the
        /// hidden columns, then derives the metadata strings from the profile. Any exception is
        /// logged and rethrown, and fields set before the failure keep their new values.
        /// </summary>
        public void Init(Report report, string fileName, bool exportFolderView, bool exportPrincipalView, bool isProVersion,
                         string columnSettings, CancellationToken ct, Profile reportProfile, string reportDbLocation = "", bool filterActive = false)
        {
            _log.LogDebug("Init ExportGenerator");
            try
            {
                savePath = fileName;
                reportData = report;
                folderView = exportFolderView;
                principalView = exportPrincipalView;
                proVersion = isProVersion;
                dbLocation = reportDbLocation;
                // Caller-side filter flag. IsFilterActive returns true whenever this is set, which
                // keeps the export on the in-memory path that honours the filter.
                callerFilterActive = filterActive;

                // Default column order for each view. Every format takes its headers from these
                // lists, but the Fill methods emit cells in a fixed sequence, so a row lines up
                // with its header only while this order matches that sequence. The account-view
                // list has no PathType column.
                folderViewColumns = new List<ExportColumn> { ExportColumn.FolderName, ExportColumn.FolderPath, ExportColumn.FolderOwner, ExportColumn.FolderInherited, ExportColumn.FolderModified, ExportColumn.PathType,
                                                             ExportColumn.PrincipalAccountName, ExportColumn.PrincipalDisplayName, ExportColumn.PrincipalAccountType, ExportColumn.PrincipalParentGroup, ExportColumn.PrincipalSID,
                                                             ExportColumn.PrincipalDescription, ExportColumn.PrincipalManager, ExportColumn.PrincipalDepartment, ExportColumn.PrincipalJobTitle, ExportColumn.PrincipalAccountDisabled,
                                                             ExportColumn.PermissionType, ExportColumn.PermissionBasic, ExportColumn.PermissionAdvanced, ExportColumn.PermissionAppliesTo, ExportColumn.PermissionInherited };

                principalViewColumns = new List<ExportColumn> { ExportColumn.PrincipalAccountName, ExportColumn.PrincipalDisplayName, ExportColumn.PrincipalAccountType, ExportColumn.PrincipalParentGroup, ExportColumn.PrincipalSID,
                                                                ExportColumn.PrincipalDescription, ExportColumn.PrincipalManager, ExportColumn.PrincipalDepartment, ExportColumn.PrincipalJobTitle, ExportColumn.PrincipalAccountDisabled,
                                                                ExportColumn.FolderName, ExportColumn.FolderPath, ExportColumn.FolderOwner, ExportColumn.FolderInherited, ExportColumn.FolderModified,
                                                                ExportColumn.PermissionType, ExportColumn.PermissionBasic, ExportColumn.PermissionAdvanced, ExportColumn.PermissionAppliesTo, ExportColumn.PermissionInherited };

                // columnSettings is a comma-separated list of integer ExportColumn values to hide,
                // and it is applied to both lists; "3,7" drops the columns whose enum values are 3
                // and 7. A value that matches no column changes nothing. An empty entry, as in
                // "3,,7", or a non-number makes Convert.ToInt32 throw FormatException, which the
                // catch below logs and rethrows.
                if (!string.IsNullOrEmpty(columnSettings))
                {
                    //we have custom column settings - need strip out excluded columns
                    var columns = columnSettings.Split(',');
                    foreach (var column in columns)
                    {
                        folderViewColumns.RemoveAll(x => (int)x == Convert.ToInt32(column));
                        principalViewColumns.RemoveAll(x => (int)x == Convert.ToInt32(column));
                    }
                }

                cancellationToken = ct;

                // Without a profile, the metadata strings, the exclude-groups flag and the
                // group-members flag keep their previous values, which are empty strings and false
                // on a fresh instance.
                if (reportProfile != null)
                {
                    _reportProfile = reportProfile;
                    var directoriesList = new List<string>();
                    foreach (var item in reportProfile.Directories)
                    {
                        if (item.IsSelected)
                        {
                            directoriesList.Add(item.DirectoryPath);
                        }
                    }
                    // Selected directories are joined with ";", so two selected paths give
                    // "C:\A;D:\B". With none selected the text is the literal "<empty>", or an
                    // empty string when empty metadata fields are excluded. That empty string is
                    // what later makes the XLSX and HTML writers leave the row out.
                    directoriesText = (directoriesList.Count > 0) ? string.Join(";", directoriesList) :
                                      _userSettings.ExportExcludeEmptyMetadataFields ? string.Empty : "<empty>";

                    var excludedDirectoriesList = new List<string>();
                    foreach (var item in reportProfile.ExcludedDirectories)
                    {
                        excludedDirectoriesList.Add(item.Value);
                    }
                    // Excluded directories follow the same placeholder rule, except that every
                    // entry's Value is joined, with no selection check.
                    excludedDirectoriesText = (excludedDirectoriesList.Count > 0) ? string.Join(";", excludedDirectoriesList) :
                                      _userSettings.ExportExcludeEmptyMetadataFields ? string.Empty : "<empty>";

                    // The filter group's ToString output becomes the Filter metadata text. A null
                    // group gets the same placeholder rule as the directory texts.
                    filterText = reportProfile.BaseFilterGroup is not null ? reportProfile.BaseFilterGroup.ToString() :
                                      _userSettings.ExportExcludeEmptyMetadataFields ? string.Empty : "<empty>"; ;
                    // Both values come from the profile. Excluding groups affects only XLSX
                    // output, through checkNeedToExport and the account-view loops. The
                    // group-members flag controls the metadata line and whether a Members sheet
                    // can be added.
                    excludeGroupsFromXLSXExport = reportProfile.ExcludeGroupsFromXLSXExport;
                    isGetGroupMembersEnabled = reportProfile.GetGroupMembers;
                }
                // Read from user settings even when there is no profile. When set,
                // checkNeedToExport drops XLSX folder-view rows that came from a parent group.
                excludeMembersFromXLSXExport = _userSettings.ExportExcludeMembersFromMain;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to init ExportGenerator");
                throw;
            }
        }

        /// <summary>
        /// Prepares a change-list export by storing the list, path, token and edition flag. It
        /// touches none of the permission-report fields, so a later Export on the same instance
        /// still sees whatever Init left there.
        /// </summary>
        public void InitChanges(List<ReportChanges> report, string fileName, CancellationToken ct, bool isProVersion)
        {
            savePath = fileName;
            cancellationToken = ct;
            changeReport = report;
            proVersion = isProVersion;
        }

        // Folder tree used for export split selection: the whole tree normally, or only one top folder +
        // its subtree when XLSX export is split by top-level folder.
        private IEnumerable<Folder> ExportFolderTree => (IEnumerable<Folder>)splitSubtree ?? reportData.FolderTree;

        /// <summary>
        /// Target file for every writer. ExportXLSXSplit rewrites it for each part file and
        /// restores the user's choice in its finally block, so each writer saves to whatever this
        /// holds when it runs.
        /// </summary>
        private string savePath = string.Empty;
        /// <summary>
        /// Metadata texts built in Init. When empty metadata fields are excluded, an empty value
        /// means the matching row is left out of the XLSX and HTML metadata.
        /// </summary>
        private string directoriesText = string.Empty;
        private string excludedDirectoriesText = string.Empty;
        private string filterText = string.Empty;
        // When true, rows are pulled straight from SQLite instead of the in-memory report tree
        // (account view only; avoids rebuilding the full AccountData/FolderLight tree).
        private bool callerFilterActive;
        /// <summary>
        /// True only while ExportAccountViewStreamed runs its chosen writer. ExportXLSX, ExportCSV,
        /// ExportHTML and ExportXML check it and read rows from StreamAccountRows instead of
        /// reportData.PrincipalTree. It is reset in that method's finally block.
        /// </summary>
        private bool streamedAccountView;
        /// <summary>
        /// Connection opened for one streamed export. It owns the ExportAccountRows temp table, and
        /// SQLite temp tables are visible only to their own connection, so StreamAccountRows and
        /// LoadStreamedShares must use this connection.
        /// </summary>
        private SQLiteConnection exportConn;
        /// <summary>
        /// Account cache used while streaming. Account ids read from SQLite are turned into SIDs
        /// through its AccountDataIDMapping, and the SIDs are then looked up as cached AccountData
        /// objects.
        /// </summary>
        private Cache exportCache;
        /// <summary>
        /// Share rows loaded from SQLite for a streamed export, paired with their folder path. When
        /// it is not null, GetAllSharePermissions returns these rows instead of walking the folder
        /// tree.
        /// </summary>
        private List<KeyValuePair<string, SharePermission>> streamedShares;
        /// <summary>
        /// One shared, empty Folder that becomes the parent of every streamed folder whose database
        /// parent id is positive, so no real parent folders are loaded or allocated.
        /// </summary>
        private static readonly Folder NonRootMarker = new Folder();
        /// <summary>
        /// SIDs of groups already written to the Members sheet. ExportXLSX replaces the set at the
        /// start of each call.
        /// </summary>
        private HashSet<string> uniqueExportedGroups = new();

        // When splitting the XLSX export by top-level folder, holds the folders of the current part:
        // "this folder's own permissions plus everything under that folder". Null = export the whole tree.
        private List<Folder> splitSubtree;
        // True while the split XLSX export writes the root folders' own permissions without their subfolders.
        private bool splitRootsOnly;
        /// <summary>
        /// Report being exported. FolderTree feeds the folder view and PrincipalTree the in-memory
        /// account view; Id, _cache and the creation time feed streaming, the Members sheet and the
        /// metadata.
        /// </summary>
        private Report reportData;
        private bool folderView;
        private bool principalView;
        private bool proVersion;
        private bool excludeGroupsFromXLSXExport;
        private bool excludeMembersFromXLSXExport;
        private bool isGetGroupMembersEnabled;
        private Profile _reportProfile;
        /// <summary>
        /// Passed as the SQLite connection string for the report database. An empty value rules out
        /// the streamed account view.
        /// </summary>
        private string dbLocation = string.Empty;
        /// <summary>
        /// Columns left to export per view after Init removed the hidden ones. The header writers
        /// and the Fill*Column helpers check membership in these lists.
        /// </summary>
        private List<ExportColumn> folderViewColumns;
        private List<ExportColumn> principalViewColumns;
        /// <summary>
        /// Checked between folders, principals and batches of rows. A cancellation surfaces as
        /// OperationCanceledException from the writer, which logs it and rethrows it.
        /// </summary>
        private CancellationToken cancellationToken;
        /// <summary>
        /// Change entries set by InitChanges. Each one becomes a row of type text, folder path and
        /// change description.
        /// </summary>
        private List<ReportChanges> changeReport;

        /// <summary>
        /// Yields a folder and then all of its descendants depth-first, each parent before its
        /// children: for a root R with children A (which has child A1) and B, the order is R, A,
        /// A1, B. Every level adds a nested iterator, so each item costs time in proportion to its
        /// depth. All the counting helpers below walk the tree through this method.
        /// </summary>
        private IEnumerable<Folder> GetAllFolders(Folder rootFolder)
        {
            yield return rootFolder;
            foreach (var childFolder in rootFolder.ChildFolders)
            {
                foreach (var descendantFolder in GetAllFolders(childFolder))
                {
                    yield return descendantFolder;
                }
            }
        }

        /// <summary>
        /// Counts permission entries, not folders, whose account has a NetBIOS domain that differs,
        /// ignoring case, from the domain of the user running the export. Entries with no domain
        /// are not counted. Like every count here, it flattens only FolderPermissions, so
        /// group-member entries nested under a permission are not visited.
        /// </summary>
        private int CountExternalAccess()
        {
            return reportData.FolderTree.SelectMany(f => GetAllFolders(f)).SelectMany(f => f.FolderPermissions).Count(p => !string.IsNullOrEmpty(p.AccountData.DomainNameNetBIOS) && !p.AccountData.DomainNameNetBIOS.Equals(Environment.UserDomainName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Number of folders in the whole tree, roots included.
        /// </summary>
        private int GetTotalFolderCount()
        {
            return reportData.FolderTree.SelectMany(f => GetAllFolders(f)).Count();
        }

        /// <summary>
        /// Counts entries whose account name contains "Everyone" or "Authenticated Users".
        /// string.Contains is ordinal here, so the match is case-sensitive.
        /// </summary>
        private int CountEveryoneAccess()
        {
            return reportData.FolderTree.SelectMany(f => GetAllFolders(f)).SelectMany(f => f.FolderPermissions).Count(p => p.AccountName.Contains("Everyone") || p.AccountName.Contains("Authenticated Users"));
        }

        /// <summary>
        /// Counts entries whose Disabled flag is set.
        /// </summary>
        private int CountDisabledAccountAccess()
        {
            return reportData.FolderTree.SelectMany(f => GetAllFolders(f)).SelectMany(f => f.FolderPermissions).Count(p => p.Disabled);
        }

        /// <summary>
        /// Counts entries whose account details could not be resolved from the SID.
        /// </summary>
        private int CountOrphanedSIDs()
        {
            return reportData.FolderTree.SelectMany(f => GetAllFolders(f)).SelectMany(f => f.FolderPermissions).Count(p => p.AccountData.CannotFindSIDDetails);
        }

        /// <summary>
        /// Counts full-control entries held by user accounts, so full control granted to a group is
        /// not counted here.
        /// </summary>
        private int CountExcessivePermissions()
        {
            return reportData.FolderTree.SelectMany(f => GetAllFolders(f)).SelectMany(f => f.FolderPermissions).Count(p => p.BPFullControl && p.AccountData.Type == Enums.AccountType.User);
        }

        /// <summary>
        /// Treats an account as administrative when its account name or display name, lower-cased,
        /// contains any of the keywords. A null account or null names count as no match.
        /// </summary>
        private bool IsAdminAccount(AccountData accountData)
        {
            if (accountData == null) return false;
            return new[] { "admin", "administrator", "domain admins" }.Any(keyword =>
                (accountData.AccountName?.ToLower().Contains(keyword) ?? false) ||
                (accountData.DisplayName?.ToLower().Contains(keyword) ?? false));
        }

        /// <summary>
        /// Builds a single portrait PDF page: a title, the generation time and report date, a
        /// five-line summary of counts, and a four-row risk table with fixed severity labels. Every
        /// count walks the whole folder tree again, so a large report pays for several full
        /// traversals. The document is closed in finally whether or not saving succeeded, and
        /// failures are logged and rethrown.
        /// </summary>
        private bool ExportNIS2ComplianceReport()
        {
            var rslt = false;
            Syncfusion.Pdf.PdfDocument doc = null;
            try
            {
                doc = new Syncfusion.Pdf.PdfDocument();
                doc.PageSettings.Orientation = Syncfusion.Pdf.PdfPageOrientation.Portrait;

                var page = doc.Pages.Add();
                var titleFont = new Syncfusion.Pdf.Graphics.PdfStandardFont(Syncfusion.Pdf.Graphics.PdfFontFamily.Helvetica, 20f, Syncfusion.Pdf.Graphics.PdfFontStyle.Bold);
                var sectionFont = new Syncfusion.Pdf.Graphics.PdfStandardFont(Syncfusion.Pdf.Graphics.PdfFontFamily.Helvetica, 14f, Syncfusion.Pdf.Graphics.PdfFontStyle.Bold);
                var normalFont = new Syncfusion.Pdf.Graphics.PdfStandardFont(Syncfusion.Pdf.Graphics.PdfFontFamily.Helvetica, 10f);

                // Title
                float yPos = 20;
                // Text is placed by a running y offset in points: the title at 20, then steps of
                // 40, 20, 30 and 25, which puts the summary box at 135 and, after 110 and 25 more,
                // the table at 270. Nothing measures the drawn text, so longer content needs these
                // steps changed by hand.
                page.Graphics.DrawString("NIS2 Compliance Report", titleFont, Syncfusion.Pdf.Graphics.PdfBrushes.Black, new PointF(page.GetClientSize().Width / 2, yPos), new Syncfusion.Pdf.Graphics.PdfStringFormat(Syncfusion.Pdf.Graphics.PdfTextAlignment.Center));
                yPos += 40;

                // Report metadata
                page.Graphics.DrawString($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm}", normalFont, Syncfusion.Pdf.Graphics.PdfBrushes.Black, new PointF(20, yPos));
                yPos += 20;
                page.Graphics.DrawString($"Audit Period: {reportData.ReportCreatedDT:yyyy-MM-dd}", normalFont, Syncfusion.Pdf.Graphics.PdfBrushes.Black, new PointF(20, yPos));
                yPos += 30;

                // Executive Summary
                page.Graphics.DrawString("Executive Summary", sectionFont, Syncfusion.Pdf.Graphics.PdfBrushes.Black, new PointF(20, yPos));
                yPos += 25;

                var criticalFolders = CountCriticalFolders();
                var highRiskPerms = CountHighRiskPermissions();
                var externalAccess = CountExternalAccess();
                var summaryText = $"Critical Infrastructure Folders: {criticalFolders}\n" +
                                  $"High-Risk Permission Assignments: {highRiskPerms}\n" +
                                  $"External/Third-Party Access Points: {externalAccess}\n" +
                                  $"Total Folders Audited: {GetTotalFolderCount()}\n" +
                                  $"Total Unique Principals: {reportData._cache.AccountDataCache.Count}";

                // The summary goes into a box 100 points high, and the offset then moves down 110,
                // leaving room for the five lines at the 10-point font.
                page.Graphics.DrawString(summaryText, normalFont, Syncfusion.Pdf.Graphics.PdfBrushes.Black, new RectangleF(20, yPos, page.GetClientSize().Width - 40, 100));
                yPos += 110;

                // Risk Assessment Table
                page.Graphics.DrawString("Risk Assessment", sectionFont, Syncfusion.Pdf.Graphics.PdfBrushes.Black, new PointF(20, yPos));
                yPos += 25;

                var riskTable = new Syncfusion.Pdf.Tables.PdfLightTable();
                var riskData = new DataTable();
                riskData.Columns.Add("Risk Category");
                riskData.Columns.Add("Count");
                riskData.Columns.Add("Severity");
                riskData.Columns.Add("NIS2 Article");

                // Counts are computed as rows are added. The severity and reference columns are
                // fixed strings and are not derived from the counts.
                riskData.Rows.Add("Everyone/Authenticated Users Access", CountEveryoneAccess(), "High", "Art. 21 - Access Control");
                riskData.Rows.Add("Disabled Account Access", CountDisabledAccountAccess(), "Medium", "Art. 21 - Identity Management");
                riskData.Rows.Add("Orphaned SIDs", CountOrphanedSIDs(), "Medium", "Art. 21 - Asset Management");
                riskData.Rows.Add("Excessive Permissions", CountExcessivePermissions(), "High", "Art. 21 - Least Privilege");

                riskTable.DataSource = riskData;
                riskTable.Style.ShowHeader = true;
                riskTable.Draw(page, new PointF(20, yPos));

                doc.Save(savePath);
                rslt = true;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "NIS2 Compliance report export failed!");
                throw;
            }
            finally
            {
                // Closes the document, also after a failure; the null check covers a constructor
                // that threw.
                doc?.Close(true);
            }
            return rslt;
        }

        /// <summary>
        /// Counts folders whose lower-cased full path contains any keyword anywhere, parent
        /// segments included. Every folder below a matching folder is therefore counted too:
        /// D:\Finance and D:\Finance\Reports both count.
        /// </summary>
        private int CountCriticalFolders()
        {
            var criticalKeywords = new[] { "finance", "hr", "security", "admin", "backup", "confidential" };
            return reportData.FolderTree.SelectMany(f => GetAllFolders(f)).Count(f => criticalKeywords.Any(k => f.Path.ToLower().Contains(k)));
        }

        /// <summary>
        /// Counts full-control entries whose account IsAdminAccount does not flag, whatever the
        /// account type.
        /// </summary>
        private int CountHighRiskPermissions()
        {
            return reportData.FolderTree.SelectMany(f => GetAllFolders(f)).SelectMany(f => f.FolderPermissions).Count(p => p.BPFullControl && !IsAdminAccount(p.AccountData));
        }

        /// <summary>
        /// Dispatches a change-list export by format after InitChanges. A format without a case,
        /// such as the compliance summary, returns false and writes nothing.
        /// </summary>
        public bool ExportChangeReport(ExportFormats exportFormat)
        {
            var rslt = false;
            WeakReferenceMessenger.Default.Send(new ProgressStatusMessage("Initialization...", PROGRESS_STATUS));

            switch (exportFormat)
            {
                case ExportFormats.Excel:
                    rslt = ChangeReportExportXLSX();
                    break;
                case ExportFormats.CSV:
                    rslt = ChangeReportExportCSV();
                    break;
                case ExportFormats.HTML:
                    rslt = ChangeReportExportHTML();
                    break;
                case ExportFormats.XML:
                    rslt = ChangeReportExportXML();
                    break;
                case ExportFormats.PDF:
                    rslt = ChangeReportExportPDF();
                    break;
            }

            return rslt;
        }

        /// <summary>
        /// Writes the change list into one sheet, with headers on row 1 and one row per change from
        /// row 2, then adds an autofilter, fixed column widths, a shaded bold header style and thin
        /// borders on the data rows. The workbook and engine are released in finally, and the error
        /// log includes rowIndex to show how far writing got.
        /// </summary>
        private bool ChangeReportExportXLSX()
        {
            var rslt = false;

            ExcelEngine excelEngine = null;
            IWorkbook workbook = null;
            var rowIndex = 1;
            try
            {
                excelEngine = new ExcelEngine();
                var application = excelEngine.Excel;
                application.DefaultVersion = ExcelVersion.Excel2016;

                workbook = application.Workbooks.Create(1);

                //Sheet 1 - Change report
                var worksheet = workbook.Worksheets[0];

                // Rename sheet
                worksheet.Name = "Change Report";

                // Create column headings
                worksheet.Range[rowIndex, 1].Text = "Change Type";
                worksheet.Range[rowIndex, 2].Text = "Path";
                worksheet.Range[rowIndex, 3].Text = "Changes";

                WeakReferenceMessenger.Default.Send(new ProgressStatusMessage("Writing data...", PROGRESS_STATUS));
                cancellationToken.ThrowIfCancellationRequested();

                // Migrant Range
                var migrantRange = workbook.Worksheets[0].MigrantRange;

                // One MigrantRange is moved to each cell with ResetRowColumn before its value is
                // set. Rows are written in sequence, so the final rowIndex also ends the filter
                // and border ranges.
                foreach (var item in changeReport)
                {
                    rowIndex++;
                    migrantRange.ResetRowColumn(rowIndex, 1);
                    migrantRange.Value = item.TypeText;
                    migrantRange.ResetRowColumn(rowIndex, 2);
                    migrantRange.Value = item.FolderPath;
                    migrantRange.ResetRowColumn(rowIndex, 3);
                    migrantRange.Value = item.Changes;
                }
                cancellationToken.ThrowIfCancellationRequested();

                WeakReferenceMessenger.Default.Send(new ProgressStatusMessage("Formatting and saving...", PROGRESS_STATUS));

                //Add an autofilter
                worksheet.AutoFilters.FilterRange = worksheet["A1:C" + rowIndex.ToString()];
                // Resize columns
                worksheet.SetColumnWidthInPixels(1, 150);
                worksheet.SetColumnWidthInPixels(2, 800);
                worksheet.SetColumnWidthInPixels(3, 300);

                worksheet.FirstVisibleColumn = 0;
                worksheet.FirstVisibleRow = 0;

                //Create Header style
                var headerStyle = workbook.Styles.Add("HeaderStyle");
                headerStyle.BeginUpdate();
                headerStyle.Color = System.Drawing.Color.FromArgb(189, 215, 238);
                headerStyle.Font.Bold = true;
                headerStyle.Borders[ExcelBordersIndex.EdgeLeft].LineStyle = ExcelLineStyle.Thin;
                headerStyle.Borders[ExcelBordersIndex.EdgeRight].LineStyle = ExcelLineStyle.Thin;
                headerStyle.Borders[ExcelBordersIndex.EdgeTop].LineStyle = ExcelLineStyle.Thin;
                headerStyle.Borders[ExcelBordersIndex.EdgeBottom].LineStyle = ExcelLineStyle.Thin;
                headerStyle.EndUpdate();

                //Create body style
                var bodyStyle = workbook.Styles.Add("BodyStyle");
                bodyStyle.BeginUpdate();
                bodyStyle.Borders[ExcelBordersIndex.EdgeLeft].LineStyle = ExcelLineStyle.Thin;
                bodyStyle.Borders[ExcelBordersIndex.EdgeRight].LineStyle = ExcelLineStyle.Thin;
                bodyStyle.Borders[ExcelBordersIndex.EdgeTop].LineStyle = ExcelLineStyle.Thin;
                bodyStyle.Borders[ExcelBordersIndex.EdgeBottom].LineStyle = ExcelLineStyle.Thin;
                bodyStyle.EndUpdate();

                worksheet.Rows[0].CellStyle = headerStyle;
                // With three changes rowIndex ends at 4, so the filter covers A1:C4 and the
                // borders cover A2:C4.
                worksheet.Range["A2:C" + rowIndex.ToString()].CellStyle = bodyStyle;


                //Set focus to workbook
                worksheet.Activate();

                workbook.SaveAs(savePath);
                rslt = true;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Change report export to XLSX failed! Last row index = " + rowIndex);
                throw;
            }
            finally
            {
                // Closing the workbook and disposing the engine also run when saving throws.
                workbook?.Close();
                excelEngine?.Dispose();
            }
            return rslt;
        }

        /// <summary>
        /// Writes a CSV with a quoted header line and one quoted line per change. Embedded quotes
        /// in the Changes text are doubled, so He said "x" is written as "He said ""x""". A null
        /// Changes gives an empty quoted field, because the null-conditional Replace returns null
        /// and concatenation treats null as empty.
        /// </summary>
        private bool ChangeReportExportCSV()
        {
            var rslt = false;
            try
            {
                // The file is created or overwritten (append is false). Encoding.UTF8 writes a
                // byte-order mark, and the using declaration closes the file when the method
                // exits, exceptions included.
                using var streamWriter = new StreamWriter(savePath, false, System.Text.Encoding.UTF8);

                //column captions
                streamWriter.Write("\"Change Type\"");
                streamWriter.Write(",\"Path\"");
                streamWriter.Write(",\"Changes\"");
                streamWriter.WriteLine();

                WeakReferenceMessenger.Default.Send(new ProgressStatusMessage("Writing data...", PROGRESS_STATUS));
                cancellationToken.ThrowIfCancellationRequested();

                foreach (var item in changeReport)
                {
                    streamWriter.Write("\"" + item.TypeText + "\"");
                    streamWriter.Write(",\"" + item.FolderPath + "\"");
                    streamWriter.Write(",\"" + item.Changes?.Replace("\"", "\"\"") + "\"");
                    streamWriter.WriteLine();
                }

                cancellationToken.ThrowIfCancellationRequested();
                rslt = true;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Change report export to CSV failed!");
                throw;
            }
            return rslt;
        }

        /// <summary>
        /// Writes a standalone HTML page: the inline style header, a three-column table whose cells
        /// go through GetHTMLCellValue, then the closing tags. The file is written as rows are
        /// produced, so a cancellation leaves a partial page on disk.
        /// </summary>
        private bool ChangeReportExportHTML()
        {
            var rslt = false;
            try
            {
                using var streamWriter = new StreamWriter(savePath, false, System.Text.Encoding.UTF8);

                WriteHTMLHeader(streamWriter);

                //Table start.
                streamWriter.WriteLine("<table>");

                streamWriter.WriteLine("<thead>");
                streamWriter.WriteLine("<tr>");

                //Column captions
                streamWriter.WriteLine("<th>" + SpecialHTMLChars("Change Type") + "</th>");
                streamWriter.WriteLine("<th>" + SpecialHTMLChars("Path") + "</th>");
                streamWriter.WriteLine("<th>" + SpecialHTMLChars("Changes") + "</th>");

                streamWriter.WriteLine("</tr>");
                streamWriter.WriteLine("</thead>");
                streamWriter.WriteLine("<tbody>");

                WeakReferenceMessenger.Default.Send(new ProgressStatusMessage("Writing data...", PROGRESS_STATUS));
                cancellationToken.ThrowIfCancellationRequested();

                foreach (var item in changeReport)
                {
                    streamWriter.WriteLine("<tr>");
                    streamWriter.WriteLine("<td>" + GetHTMLCellValue(item.TypeText) + "</td>");
                    streamWriter.WriteLine("<td>" + GetHTMLCellValue(item.FolderPath) + "</td>");
                    streamWriter.WriteLine("<td>" + GetHTMLCellValue(item.Changes) + "</td>");
                    streamWriter.WriteLine("</tr>");
                }

                cancellationToken.ThrowIfCancellationRequested();

                streamWriter.WriteLine("</tbody>");
                streamWriter.WriteLine("</table>");

                WriteHTMLFooter(streamWriter);

                rslt = true;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Change report export to HTML failed!");
                throw;
            }
            return rslt;
        }

        /// <summary>
        /// Builds the whole change list as an XDocument in memory, under a single changes root,
        /// with one change element per entry holding changetype, path and changes children. It
        /// saves only after the last cancellation check, so a cancelled run writes no file.
        /// </summary>
        private bool ChangeReportExportXML()
        {
            var rslt = false;
            try
            {
                //XML doc
                var xmlDoc = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"));

                WeakReferenceMessenger.Default.Send(new ProgressStatusMessage("Writing data...", PROGRESS_STATUS));
                cancellationToken.ThrowIfCancellationRequested();

                //changes element
                var changesElement = new XElement("changes");
                xmlDoc.Add(changesElement);

                foreach (var item in changeReport)
                {
                    changesElement.Add(new XElement("change", new XElement("changetype", item.TypeText), new XElement("path", item.FolderPath), new XElement("changes", item.Changes)));
                }

                cancellationToken.ThrowIfCancellationRequested();

                xmlDoc.Save(savePath);

                rslt = true;
                xmlDoc = null;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Change report export to XML failed!");
                throw;
            }

            return rslt;
        }

        /// <summary>
        /// Renders the change list as a landscape PDF table. A header template carries the edition
        /// text, and a footer carries page numbers, the creation date and the report name. Rows go
        /// into a DataTable first. Drawing is the slow step and cannot be interrupted, so the last
        /// cancellation check comes just before Draw.
        /// </summary>
        private bool ChangeReportExportPDF()
        {
            var rslt = false;

            Syncfusion.Pdf.PdfDocument doc = null;
            try
            {
                doc = new Syncfusion.Pdf.PdfDocument();
                doc.PageSettings.Orientation = Syncfusion.Pdf.PdfPageOrientation.Landscape;

                var page1 = doc.Pages.Add();

                //Set template for top area of pdf

                //Create a PdfPageTemplateElement for header.
                var headerTemplate = new RectangleF(0, 0, doc.Pages[0].GetClientSize().Width, 50);
                // Page templates are drawn once and repeated by the library on every page. The
                // header is a band 50 points high across the client width of the first page.
                var topTemplate = new Syncfusion.Pdf.PdfPageTemplateElement(headerTemplate);
                var font = new Syncfusion.Pdf.Graphics.PdfStandardFont(Syncfusion.Pdf.Graphics.PdfFontFamily.TimesRoman, 12);
                topTemplate.Graphics.DrawString("Created by NTFS Permissions Auditor " + (proVersion ? "Pro" : "Free"), font, Syncfusion.Pdf.Graphics.PdfBrushes.Black, new PointF(0, 0));
                topTemplate.Graphics.DrawString("www.SyveRio.com", font, Syncfusion.Pdf.Graphics.PdfBrushes.Blue, new PointF(page1.GetClientSize().Width - 100, 0));
                doc.Template.Top = topTemplate;

                //Set template for bottom area of pdf
                var footerTemplate = new RectangleF(0, 0, doc.Pages[0].GetClientSize().Width, 50);
                var bottomTemplate = new Syncfusion.Pdf.PdfPageTemplateElement(footerTemplate);
                font = new Syncfusion.Pdf.Graphics.PdfStandardFont(Syncfusion.Pdf.Graphics.PdfFontFamily.TimesRoman, 8);
                Syncfusion.Pdf.PdfPageNumberField number = new Syncfusion.Pdf.PdfPageNumberField(font, Syncfusion.Pdf.Graphics.PdfBrushes.Black);
                Syncfusion.Pdf.PdfPageCountField count = new Syncfusion.Pdf.PdfPageCountField(font, Syncfusion.Pdf.Graphics.PdfBrushes.Black);
                // The composite field fills {0} with the current page number and {1} with the
                // total page count as each page is rendered, giving text such as "Page 2 of 7".
                Syncfusion.Pdf.PdfCompositeField compositeField = new Syncfusion.Pdf.PdfCompositeField(font, Syncfusion.Pdf.Graphics.PdfBrushes.Black, "Page {0} of {1}", new Syncfusion.Pdf.PdfAutomaticField[] { number, count });
                compositeField.Bounds = bottomTemplate.Bounds;
                compositeField.Draw(bottomTemplate.Graphics, new PointF(page1.GetClientSize().Width / 2, 40));
                bottomTemplate.Graphics.DrawString("Report created: " + DateTime.Now.ToShortDateString(), font, Syncfusion.Pdf.Graphics.PdfBrushes.Black, new PointF(0, 40));
                bottomTemplate.Graphics.DrawString("Change Report", font, Syncfusion.Pdf.Graphics.PdfBrushes.Black, new PointF(page1.GetClientSize().Width - 50, 40));
                doc.Template.Bottom = bottomTemplate;

                var dataTable = new DataTable();
                dataTable.Columns.Add("Change Type");
                dataTable.Columns.Add("Path");
                dataTable.Columns.Add("Changes");

                WeakReferenceMessenger.Default.Send(new ProgressStatusMessage("Writing data...", PROGRESS_STATUS));
                cancellationToken.ThrowIfCancellationRequested();

                foreach (var item in changeReport)
                {
                    dataTable.Rows.Add(item.TypeText, item.FolderPath, item.Changes);
                }

                cancellationToken.ThrowIfCancellationRequested();

                var pdfGrid = new Syncfusion.Pdf.Tables.PdfLightTable();

                pdfGrid.DataSource = dataTable;
                pdfGrid.ApplyBuiltinStyle(Syncfusion.Pdf.PdfLightTableBuiltinStyle.MediumShading1Accent5);
                pdfGrid.Style.ShowHeader = true;

                WeakReferenceMessenger.Default.Send(new ProgressStatusMessage("Rendering pdf pages for " + dataTable.Rows.Count.ToString() + " records.\nThis may take some time if the number of records exceeds 100k.\nUnfortunately, this step cannot be canceled.", PROGRESS_STATUS));
                cancellationToken.ThrowIfCancellationRequested();

                pdfGrid.Draw(page1, new PointF(10, 10));

                doc.Save(savePath);
                rslt = true;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Change report export to PDF failed!");
                throw;
            }
            finally
            {
                doc?.Close(true);
            }

            return rslt;
        }

        /// <summary>
        /// Main entry point after Init, and the order of checks matters. The compliance summary
        /// ignores the view flags. The per-top-folder split applies only to Excel folder-view
        /// exports with proVersion and the split setting on. The streamed path is tried next, and
        /// only then the in-memory writers. With neither view flag set, or a format without a case,
        /// the result is false and nothing is written.
        /// </summary>
        public bool Export(ExportFormats exportFormat)
        {
            var rslt = false;
            WeakReferenceMessenger.Default.Send(new ProgressStatusMessage("Initialization...", PROGRESS_STATUS));

            if (exportFormat == ExportFormats.NIS2ComplianceReport)
            {
                return ExportNIS2ComplianceReport();
            }

            if (exportFormat == ExportFormats.Excel && folderView && proVersion && _userSettings.ExportSplitByTopFolder)
            {
                return ExportXLSXSplit();
            }

            // Account-view single-format export streamed straight from SQLite so the full
            // AccountData/FolderLight tree is never rebuilt (major memory saving on large accounts).
            if (IsStreamedAccountView(exportFormat))
            {
                return ExportAccountViewStreamed(exportFormat);
            }

            if (folderView || principalView)
            {
                switch (exportFormat)
                {
                    case ExportFormats.Excel:
                        rslt = ExportXLSX();
                        break;
                    case ExportFormats.CSV:
                        rslt = ExportCSV();
                        break;
                    case ExportFormats.HTML:
                        rslt = ExportHTML();
                        break;
                    case ExportFormats.XML:
                        rslt = ExportXML();
                        break;
                    case ExportFormats.PDF:
                        rslt = ExportPDF();
                        break;
                }
            }

            return rslt;
        }

        /// <summary>
        /// Exports the report to XLSX split by top-level folder: each top folder plus its whole subtree
        /// goes to its own file (named after the top folder). The root folders' own permissions go to the
        /// user-chosen file name; if the report has no top-level folders, that file holds the whole tree.
        /// </summary>
        private bool ExportXLSXSplit()
        {
            // Keeps the user's path so the finally block can restore it. Part files are named from
            // its directory, base name and extension: C:\Out\Audit.xlsx with top folder Finance
            // gives C:\Out\Audit_Finance.xlsx.
            var originalSavePath = savePath;
            var dir = Path.GetDirectoryName(originalSavePath);
            var baseName = Path.GetFileNameWithoutExtension(originalSavePath);
            var ext = Path.GetExtension(originalSavePath);

            var allSucceeded = true;
            var splitCount = 0;
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Top folders are the direct children of each root. A root's own permissions go to
                // none of the part files.
                foreach (var rootFolder in reportData.FolderTree)
                {
                    foreach (var topFolder in rootFolder.ChildFolders)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Characters that are invalid in file names act as separators and are
                        // replaced by underscores, so a folder named a:b becomes a_b.
                        var safeName = string.Join("_", topFolder.Name.Split(Path.GetInvalidFileNameChars()));

                        // De-duplicate in case two top folders would produce the same safe name.
                        var candidate = safeName;
                        var i = 1;
                        // usedNames ignores case. A second folder named Docs or docs becomes
                        // Docs_2 and a third becomes Docs_3, because i starts at 1 and is
                        // increased before each retry.
                        while (!usedNames.Add(candidate))
                        {
                            i++;
                            candidate = safeName + "_" + i;
                        }

                        // ExportFolderTree now yields only this top folder, so ExportXLSX writes
                        // its own permissions at top level and its subfolders through
                        // FillXLSXRecursive.
                        splitSubtree = new List<Folder> { topFolder };
                        savePath = Path.Combine(dir, baseName + "_" + candidate + ext);

                        WeakReferenceMessenger.Default.Send(new ProgressStatusMessage("Exporting " + Path.GetFileName(savePath) + "...", PROGRESS_STATUS));

                        // ExportXLSX either returns true or logs and throws. A throw ends the
                        // whole split and leaves the part files already written on disk; the flag
                        // records only a false return.
                        if (!ExportXLSX())
                        {
                            allSucceeded = false;
                        }
                        splitCount++;
                    }
                }

                // The root folders' own permissions, roots without subfolders included, go to the user-chosen file name.
                if (splitCount > 0)
                {
                    // Final pass for the roots file. With splitSubtree cleared, ExportFolderTree
                    // is the full FolderTree again, and splitRootsOnly makes ExportXLSX skip the
                    // recursion so that only root-level permissions are written.
                    splitSubtree = null;
                    splitRootsOnly = true;
                    savePath = originalSavePath;
                    if (!ExportXLSX())
                    {
                        allSucceeded = false;
                    }
                }
            }
            finally
            {
                // Restores the shared state after cancellation or failure too, so a later Export
                // on the same instance writes normally to the user's path.
                splitRootsOnly = false;
                splitSubtree = null;
                savePath = originalSavePath;
            }

            // No top-level folders to split by - export the whole tree normally (single file).
            if (splitCount == 0)
            {
                // Runs after the finally block, so it sees the restored path and a cleared
                // subtree.
                return ExportXLSX();
            }

            return allSucceeded;
        }

        /// <summary>
        /// Builds a landscape PDF: header and footer templates that depend on the edition, a
        /// DataTable with one column per selected column of the active view, rows from the folder
        /// tree (filtered by state) or from each principal's folders, then a single table drawing
        /// and an optional share page. Everything stays in memory until Save, and the drawing step
        /// checks no token.
        /// </summary>
        private bool ExportPDF()
        {
            var rslt = false;
            int rowIndex = 1;
            Syncfusion.Pdf.PdfDocument doc = null;
            try
            {
                doc = new Syncfusion.Pdf.PdfDocument();
                doc.PageSettings.Orientation = Syncfusion.Pdf.PdfPageOrientation.Landscape;

                var page = doc.Pages.Add();

                //Set template for top area of pdf
                float header_x = 0;
                float header_y = 0;

                //Create a PdfPageTemplateElement for header.
                var headerTemplate = new RectangleF(header_x, header_y, doc.Pages[0].GetClientSize().Width, 50);
                var topTemplate = new Syncfusion.Pdf.PdfPageTemplateElement(headerTemplate);
                var font = new Syncfusion.Pdf.Graphics.PdfStandardFont(Syncfusion.Pdf.Graphics.PdfFontFamily.TimesRoman, 12);
                // With proVersion set, the header shows the view name on the left and the report
                // time with its UTC offset (the "zzz" format) on the right, and the footer shows
                // only page numbers. Otherwise the header carries the edition text, and the footer
                // adds the creation time and the view name.
                if (proVersion)
                {
                    if (folderView)
                    {
                        topTemplate.Graphics.DrawString("Folder View", font, Syncfusion.Pdf.Graphics.PdfBrushes.Black, new PointF(0, 0));
                    }

                    if (principalView)
                    {
                        topTemplate.Graphics.DrawString("Account View", font, Syncfusion.Pdf.Graphics.PdfBrushes.Black, new PointF(0, 0));
                    }
                    topTemplate.Graphics.DrawString("Report created: " + reportData.ReportCreatedDT + " " + reportData.ReportCreatedDT.ToString("zzz"), font, Syncfusion.Pdf.Graphics.PdfBrushes.Black, new PointF(page.GetClientSize().Width - 240, 0));
                }
                else
                {
                    topTemplate.Graphics.DrawString("Created by NTFS Permissions Auditor " + (proVersion ? "Pro" : "Free"), font, Syncfusion.Pdf.Graphics.PdfBrushes.Black, new PointF(0, 0));
                    topTemplate.Graphics.DrawString("www.SyveRio.com", font, Syncfusion.Pdf.Graphics.PdfBrushes.Blue, new PointF(page.GetClientSize().Width - 100, 0));
                }
                doc.Template.Top = topTemplate;

                //Create a PdfPageTemplateElement for footer.
                var footerTemplate = new RectangleF(header_x, header_y, doc.Pages[0].GetClientSize().Width, 50);

                //Set template for bottom area of pdf
                var bottomTemplate = new Syncfusion.Pdf.PdfPageTemplateElement(footerTemplate);
                font = new Syncfusion.Pdf.Graphics.PdfStandardFont(Syncfusion.Pdf.Graphics.PdfFontFamily.TimesRoman, 8);
                Syncfusion.Pdf.PdfPageNumberField number = new Syncfusion.Pdf.PdfPageNumberField(font, Syncfusion.Pdf.Graphics.PdfBrushes.Black);
                Syncfusion.Pdf.PdfPageCountField count = new Syncfusion.Pdf.PdfPageCountField(font, Syncfusion.Pdf.Graphics.PdfBrushes.Black);
                Syncfusion.Pdf.PdfCompositeField compositeField = new Syncfusion.Pdf.PdfCompositeField(font, Syncfusion.Pdf.Graphics.PdfBrushes.Black, "Page {0} of {1}", new Syncfusion.Pdf.PdfAutomaticField[] { number, count });
                compositeField.Bounds = bottomTemplate.Bounds;
                compositeField.Draw(bottomTemplate.Graphics, new PointF(page.GetClientSize().Width / 2, 40));
                if (!proVersion)
                {
                    bottomTemplate.Graphics.DrawString("Report created: " + reportData.ReportCreated, font, Syncfusion.Pdf.Graphics.PdfBrushes.Black, new PointF(0, 40));
                    if (folderView)
                    {
                        bottomTemplate.Graphics.DrawString("Folder View", font, Syncfusion.Pdf.Graphics.PdfBrushes.Black, new PointF(page.GetClientSize().Width - 50, 40));
                    }

                    if (principalView)
                    {
                        bottomTemplate.Graphics.DrawString("Account View", font, Syncfusion.Pdf.Graphics.PdfBrushes.Black, new PointF(page.GetClientSize().Width - 50, 40));
                    }
                }
                doc.Template.Bottom = bottomTemplate;

                var dataTable = new DataTable();

                WeakReferenceMessenger.Default.Send(new ProgressStatusMessage("Gathering required columns", PROGRESS_STATUS));

                // Column captions come from the active view's column list, in list order.
                if (folderView)
                {
                    foreach (var item in folderViewColumns)
                    {
                        dataTable.Columns.Add(ExportColumnItem.GetColumnName(item));
                    }
                }

                if (principalView)
                {
                    foreach (var item in principalViewColumns)
                    {
                        dataTable.Columns.Add(ExportColumnItem.GetColumnName(item));
                    }
                }

                WeakReferenceMessenger.Default.Send(new ProgressStatusMessage("Writing data...", PROGRESS_STATUS));

                if (folderView)
                {
                    // Folder view starts FillPDFRecursive at each root, and that method handles
                    // the root's own permissions itself.
                    foreach (var rootFolder in reportData.FolderTree)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        rowIndex = FillPDFRecursive(rootFolder, dataTable, rowIndex);
                    }
                }

                if (principalView)
                {
                    // Account view adds one row per folder entry of each principal with no
                    // filter-state check, and checks the token after each principal.
                    foreach (var currentAccountData in reportData.PrincipalTree)
                    {
                        foreach (var currentFolderLight in currentAccountData.ChildFolders)
                        {
                            rowIndex = FillPDF(currentFolderLight, currentAccountData, dataTable, rowIndex);
                        }
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                }

                var pdfGrid = new Syncfusion.Pdf.Tables.PdfLightTable();

                pdfGrid.DataSource = dataTable;
                pdfGrid.ApplyBuiltinStyle(Syncfusion.Pdf.PdfLightTableBuiltinStyle.MediumShading1Accent5);
                pdfGrid.Style.ShowHeader = true;

                WeakReferenceMessenger.Default.Send(new ProgressStatusMessage("Rendering pdf pages for " + dataTable.Rows.Count.ToString() + " records.\nThis may take some time if the number of records exceeds 100k.\nUnfortunately, this step cannot be canceled.", PROGRESS_STATUS));
                cancellationToken.ThrowIfCancellationRequested();

                // Draws the whole table starting at (10,10) on the first page. Any share section
                // is added afterwards on a new page.
                pdfGrid.Draw(page, new PointF(10, 10));

                AppendSharePDF(doc);

                doc.Save(savePath);
                rslt = true;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Export to PDF failed!");
                throw;
            }
            finally
            {
                doc?.Close(true);
            }
            return rslt;
        }

        /// <summary>
        /// Builds an XDocument whose root is folders for the folder view or principals for the
        /// account view, appends a sharePermissions element to that root and saves. The folder view
        /// nests each folder's permissions, each permission's group members and the folder's
        /// subfolders, and writes every folder whatever its filter state. rowIndex only counts the
        /// elements created.
        /// </summary>
        private bool ExportXML()
        {
            var rslt = false;
            var rowIndex = 1;
            try
            {
                //XML doc
                var xmlDoc = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"));

                WeakReferenceMessenger.Default.Send(new ProgressStatusMessage("Writing data...", PROGRESS_STATUS));

                if (folderView)
                {
                    //folders element
                    var foldersElement = new XElement("folders");
                    xmlDoc.Add(foldersElement);

                    foreach (var rootFolder in reportData.FolderTree)
                    {
                        foldersElement.Add(FillXMLRecursive(rootFolder, ref rowIndex));
                    }
                }

                if (principalView)
                {
                    //principals element
                    var principalsElement = new XElement("principals");
                    xmlDoc.Add(principalsElement);

                    // Streamed path reads principals and their folders from SQLite
                    // instead of the in-memory tree.
                    if (streamedAccountView)
                    {
                        AccountData currentPrincipal = null;
                        XElement foldersElement = null;
                        foreach (var row in StreamAccountRows())
                        {
                            // Streamed rows arrive grouped by principal, so a new principal
                            // element is opened whenever the AccountData reference changes. Every
                            // row of one account carries the same cached object, which is why a
                            // reference comparison is enough.
                            if (!ReferenceEquals(currentPrincipal, row.accountData))
                            {
                                currentPrincipal = row.accountData;
                                rowIndex++;
                                var principalElement = new XElement("principal", FillXMLColumns(null, currentPrincipal, ExportColumn.PrincipalAccountName, ExportColumn.PrincipalDisplayName, ExportColumn.PrincipalAccountType, ExportColumn.PrincipalSID, ExportColumn.PrincipalDescription, ExportColumn.PrincipalDepartment, ExportColumn.PrincipalManager, ExportColumn.PrincipalJobTitle, ExportColumn.PrincipalAccountDisabled));
                                principalsElement.Add(principalElement);
                                foldersElement = new XElement("folders");
                                principalElement.Add(foldersElement);
                                cancellationToken.ThrowIfCancellationRequested();
                            }
                            // Each streamed row becomes a folder element inside the current
                            // principal's folders element.
                            rowIndex++;
                            var folderElement = new XElement("folder", FillXMLColumns(row.fl, null, ExportColumn.FolderName, ExportColumn.FolderPath, ExportColumn.FolderOwner, ExportColumn.FolderInherited, ExportColumn.FolderModified, ExportColumn.PermissionType, ExportColumn.PermissionBasic, ExportColumn.PermissionAdvanced, ExportColumn.PermissionAppliesTo, ExportColumn.PermissionInherited, ExportColumn.PrincipalParentGroup));
                            foldersElement.Add(folderElement);
                        }
                    }
                    else
                    {
                        // In-memory path: one principal element per PrincipalTree entry and one
                        // folder element per ChildFolders item, with a token check after each
                        // principal.
                        foreach (var currentAccountData in reportData.PrincipalTree)
                        {
                            rowIndex++;
                            XElement principalElement = new XElement("principal", FillXMLColumns(null, currentAccountData, ExportColumn.PrincipalAccountName, ExportColumn.PrincipalDisplayName, ExportColumn.PrincipalAccountType, ExportColumn.PrincipalSID, ExportColumn.PrincipalDescription, ExportColumn.PrincipalDepartment, ExportColumn.PrincipalManager, ExportColumn.PrincipalJobTitle, ExportColumn.PrincipalAccountDisabled));
                            principalsElement.Add(principalElement);

                            var foldersElement = new XElement("folders");
                            principalElement.Add(foldersElement);

                            foreach (var currentFolderLight in currentAccountData.ChildFolders)
                            {
                                rowIndex++;
                                var folderElement = new XElement("folder", FillXMLColumns(currentFolderLight, null, ExportColumn.FolderName, ExportColumn.FolderPath, ExportColumn.FolderOwner, ExportColumn.FolderInherited, ExportColumn.FolderModified, ExportColumn.PermissionType, ExportColumn.PermissionBasic, ExportColumn.PermissionAdvanced, ExportColumn.PermissionAppliesTo, ExportColumn.PermissionInherited, ExportColumn.PrincipalParentGroup));
                                foldersElement.Add(folderElement);
                            }
                            cancellationToken.ThrowIfCancellationRequested();
                        }
                    }
                }
                // Share permissions are added under the document root, and only when there is a
                // root and share data exists.
                AppendShareXML(xmlDoc);
                xmlDoc.Save(savePath);

                rslt = true;
                xmlDoc = null;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Export to XML failed!");
                throw;
            }

            return rslt;
        }

        /// <summary>
        /// Writes an HTML page: the inline style, an optional metadata block, one table whose
        /// header comes from the active view's column list, rows from the folder tree, the streamed
        /// account rows or the in-memory principal tree, and then an optional share table. The file
        /// is written as it goes, so a cancellation leaves a truncated page.
        /// </summary>
        private bool ExportHTML()
        {
            var rslt = false;
            int rowIndex = 1;
            try
            {
                using var streamWriter = new StreamWriter(savePath, false, System.Text.Encoding.UTF8);

                WeakReferenceMessenger.Default.Send(new ProgressStatusMessage("Gathering required columns", PROGRESS_STATUS));

                WriteHTMLHeader(streamWriter);

                if (_userSettings.ExportIncludeMetadata)
                {
                    var metadata = new StringBuilder("<div>");
                    // Each optional line is written unless empty fields are excluded and its text
                    // is empty; when empty fields are kept, Init has already set empty texts to
                    // "<empty>". The text values pass through SpecialHTMLChars before they are
                    // embedded.
                    if (!_userSettings.ExportExcludeEmptyMetadataFields || !string.IsNullOrEmpty(directoriesText))
                    {
                        metadata.Append("Directories: " + SpecialHTMLChars(directoriesText) + "<br>");
                    }
                    if (!_userSettings.ExportExcludeEmptyMetadataFields || !string.IsNullOrEmpty(excludedDirectoriesText))
                    {
                        metadata.Append("Excluded directories: " + SpecialHTMLChars(excludedDirectoriesText) + "<br>");
                    }
                    if (!_userSettings.ExportExcludeEmptyMetadataFields || !string.IsNullOrEmpty(filterText))
                    {
                        metadata.Append("Filter: " + SpecialHTMLChars(filterText) + "<br>");
                    }
                    metadata.Append("Report created: " + SpecialHTMLChars(reportData.ReportCreatedDT + " " + reportData.ReportCreatedDT.ToString("zzz")) + "<br>");
                    metadata.Append("Get group members: " + (isGetGroupMembersEnabled ? "Yes" : "No") + "<br>");
                    if (isGetGroupMembersEnabled)
                    {
                        metadata.Append("Get nested group members: " + (reportData.GetNestedGroupMembers ? "Yes" : "No") + "<br>");
                    }
                    metadata.Append("Exclude groups from Excel export: " + (excludeGroupsFromXLSXExport ? "Yes" : "No") + "<br>");
                    // Lines based on the profile appear only when Init received a profile.
                    if (_reportProfile is not null)
                    {
                        metadata.Append("Use alternative credentials: " + (_reportProfile.UseAltCredentials ? "Yes" : "No") + "<br>");
                        metadata.Append("Exclude system directories: " + (_reportProfile.ExcludeSystemDirectories ? "Yes" : "No") + "<br>");
                        metadata.Append("Exclude reparse points: " + (_reportProfile.ExcludeReparsePoints ? "Yes" : "No") + "<br>");
                        metadata.Append("Limit folder depth: " + (_reportProfile.LimitDepth ? "Yes (" + _reportProfile.LimitDepthLevel + " levels)" : "No") + "<br>");
                        metadata.Append("Exclude disabled accounts: " + (_reportProfile.ExcludeDisabledAccounts ? "Yes" : "No") + "<br>");
                        metadata.Append("Exclude unresolved accounts: " + (_reportProfile.ExcludeUnresolvedAccounts ? "Yes" : "No") + "<br>");
                        metadata.Append("Advanced File System Access: " + (_reportProfile.EnablePrivilege ? "Enabled" : "Disabled") + "<br>");
                    }
                    if (!_userSettings.ExportExcludeEmptyMetadataFields || !string.IsNullOrEmpty(Environment.UserName))
                    {
                        metadata.Append("Exported by: " + SpecialHTMLChars(Environment.UserName) + "<br>");
                    }
                    metadata.Append("Exported at: " + SpecialHTMLChars(DateTime.Now.ToString()));

                    // Close metadata div
                    metadata.Append("</div>");
                    streamWriter.WriteLine(metadata.ToString());
                }

                //Table start.
                streamWriter.WriteLine("<table>");

                streamWriter.WriteLine("<thead>");
                streamWriter.WriteLine("<tr>");

                //Column captions
                if (folderView)
                {
                    foreach (var item in folderViewColumns)
                    {
                        streamWriter.WriteLine("<th>" + SpecialHTMLChars(ExportColumnItem.GetColumnName(item)) + "</th>");
                    }
                }

                if (principalView)
                {
                    foreach (var item in principalViewColumns)
                    {
                        streamWriter.WriteLine("<th>" + SpecialHTMLChars(ExportColumnItem.GetColumnName(item)) + "</th>");
                    }
                }

                streamWriter.WriteLine("</tr>");
                streamWriter.WriteLine("</thead>");
                streamWriter.WriteLine("<tbody>");

                WeakReferenceMessenger.Default.Send(new ProgressStatusMessage("Writing data...", PROGRESS_STATUS));

                // Each root's own permissions and their group-member entries are written here, and
                // FillHTMLRecursive then handles only the descendants, so no folder is written
                // twice.
                if (folderView)
                {
                    foreach (var rootFolder in reportData.FolderTree)
                    {
                        foreach (var folderPermission in rootFolder.FolderPermissions)
                        {
                            rowIndex = FillHTML(streamWriter, rootFolder, folderPermission, rowIndex);
                            foreach (var folderGroupMemberPermission in folderPermission.GroupMemberPermissions)
                            {
                                rowIndex = FillHTML(streamWriter, rootFolder, folderGroupMemberPermission, rowIndex);
                            }
                        }
                        cancellationToken.ThrowIfCancellationRequested();

                        rowIndex = FillHTMLRecursive(streamWriter, rootFolder, rowIndex);
                    }
                }

                if (principalView)
                {
                    // Streamed rows are written in the order StreamAccountRows returns them. The
                    // iterator checks the token every 2000 rows, and it is checked once more after
                    // the loop.
                    if (streamedAccountView)
                    {
                        foreach (var (accountDataItem, folderLightItem) in StreamAccountRows())
                        {
                            rowIndex = FillHTML(streamWriter, accountDataItem, folderLightItem, rowIndex);
                        }
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    else
                    {
                        foreach (var currentAccountData in reportData.PrincipalTree)
                        {
                            foreach (var currentFolderLight in currentAccountData.ChildFolders)
                            {
                                rowIndex = FillHTML(streamWriter, currentAccountData, currentFolderLight, rowIndex);
                            }
                            cancellationToken.ThrowIfCancellationRequested();
                        }
                    }
                }

                streamWriter.WriteLine("</tbody>");
                streamWriter.WriteLine("</table>");

                // The share table follows the main table, before the closing body and html tags.
                WriteShareHTML(streamWriter);

                WriteHTMLFooter(streamWriter);

                rslt = true;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Export to HTML failed!");
                throw;
            }
            return rslt;
        }

        /// <summary>
        /// Writes a CSV: one quoted header line per active view, then rows from the folder tree,
        /// the streamed account rows or the in-memory principal tree, then an optional share
        /// section after a blank line. FillCSVColumn doubles the quotes in field values; the header
        /// captions are written as they are.
        /// </summary>
        private bool ExportCSV()
        {
            var rslt = false;
            var rowIndex = 1;
            try
            {
                using var streamWriter = new StreamWriter(savePath, false, System.Text.Encoding.UTF8);

                WeakReferenceMessenger.Default.Send(new ProgressStatusMessage("Gathering required columns", PROGRESS_STATUS));

                //column captions
                if (folderView)
                {
                    // isFirstRow decides whether a comma goes before the caption, so the line
                    // never starts with a separator.
                    var isFirstRow = true;
                    foreach (var item in folderViewColumns)
                    {
                        if (isFirstRow)
                        {
                            streamWriter.Write("\"" + ExportColumnItem.GetColumnName(item) + "\"");
                            isFirstRow = false;
                        }
                        else
                        {
                            streamWriter.Write(",\"" + ExportColumnItem.GetColumnName(item) + "\"");
                        }
                    }
                    streamWriter.WriteLine();
                }

                //column captions
                if (principalView)
                {
                    var isFirstRow = true;
                    foreach (var item in principalViewColumns)
                    {
                        if (isFirstRow)
                        {
                            streamWriter.Write("\"" + ExportColumnItem.GetColumnName(item) + "\"");
                            isFirstRow = false;
                        }
                        else
                        {
                            streamWriter.Write(",\"" + ExportColumnItem.GetColumnName(item) + "\"");
                        }
                    }
                    streamWriter.WriteLine();
                }

                WeakReferenceMessenger.Default.Send(new ProgressStatusMessage("Writing data...", PROGRESS_STATUS));

                if (folderView)
                {
                    foreach (var rootFolder in reportData.FolderTree)
                    {
                        foreach (var folderPermission in rootFolder.FolderPermissions)
                        {
                            rowIndex = FillCSV(streamWriter, rootFolder, folderPermission, rowIndex);
                            foreach (var folderGroupMemberPermission in folderPermission.GroupMemberPermissions)
                            {
                                rowIndex = FillCSV(streamWriter, rootFolder, folderGroupMemberPermission, rowIndex);
                            }
                        }
                        cancellationToken.ThrowIfCancellationRequested();

                        // FillCSVRecursive starts at the root's children, because the root's own
                        // permissions were written just above.
                        rowIndex = FillCSVRecursive(streamWriter, rootFolder, rowIndex);
                    }
                }

                if (principalView)
                {
                    if (streamedAccountView)
                    {
                        foreach (var (accountDataItem, folderLightItem) in StreamAccountRows())
                        {
                            rowIndex = FillCSV(streamWriter, accountDataItem, folderLightItem, rowIndex);
                        }
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    else
                    {
                        foreach (var currentAccountData in reportData.PrincipalTree)
                        {
                            foreach (var currentFolderLight in currentAccountData.ChildFolders)
                            {
                                rowIndex = FillCSV(streamWriter, currentAccountData, currentFolderLight, rowIndex);
                            }
                            cancellationToken.ThrowIfCancellationRequested();
                        }
                    }
                }

                WriteShareCSV(streamWriter);

                rslt = true;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Export to CSV failed!");
                throw;
            }

            return rslt;
        }

        /// <summary>
        /// Writes the header captions of the active view into the given row and returns one past
        /// the last used column; with 21 folder-view columns it returns 22, and ExportXLSX
        /// subtracts 1 to name the last filter column. count is -1 for the first sheet, which keeps
        /// the view name. FillXLSX passes the current sheet count, so overflow sheets are named
        /// "Part 2", "Part 3" and so on.
        /// </summary>
        private int CreateXLSXColumns(IWorksheet worksheet, int count = -1, int rowIndex = 1)
        {
            var columnIndex = 1;
            //in case of more Worksheets prevent overwriting of Metadata (which inserted to Firts Worksheet)
            if (count != -1 || !_userSettings.ExportIncludeMetadata)
            {
                // Only the first sheet with metadata keeps the row it was given, the row below the
                // metadata block. Overflow sheets and exports without metadata put their headers
                // on row 1.
                rowIndex = 1;
            }

            if (folderView)
            {
                if (count > 1)
                {
                    worksheet.Name = "Part " + count;
                }
                else
                {
                    worksheet.Name = "Folder View";
                }

                foreach (var item in folderViewColumns)
                {
                    // Create column headings
                    worksheet.Range[rowIndex, columnIndex].Text = ExportColumnItem.GetColumnName(item);
                    columnIndex++;
                }
            }
            if (principalView)
            {
                if (count > 1)
                {
                    worksheet.Name = "Part " + count;
                }
                else
                {
                    worksheet.Name = "Account View";
                }
                foreach (var item in principalViewColumns)
                {
                    // Create column headings 
                    worksheet.Range[rowIndex, columnIndex].Text = ExportColumnItem.GetColumnName(item);
                    columnIndex++;
                }
            }
            return columnIndex;
        }

        /// <summary>
        /// Row filter used only by the XLSX folder view. It drops group accounts when groups are
        /// excluded, and it drops rows whose parent group name is neither empty nor "N/A" when
        /// members are excluded from the main sheet.
        /// </summary>
        private bool checkNeedToExport(int accDataType, string parentGrp)
        {
            if (excludeGroupsFromXLSXExport == true)
            {
                if (accDataType == Enums.AccountType.Group)
                {
                    return false;
                }
            }
            if (excludeMembersFromXLSXExport == true)
            {
                if (String.IsNullOrEmpty(parentGrp) == false && parentGrp != "N/A")
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds one workbook: an optional metadata block, the header row, data rows, overflow
        /// sheets when a sheet fills, an optional Members sheet, formatting unless the performance
        /// setting skips it, and an optional Share Permissions sheet. Data rows come from the
        /// folder tree (split-aware through ExportFolderTree), the streamed account rows or the
        /// in-memory principal tree. metaRowIndex starts as the metadata cursor and then holds the
        /// last data row written on the current sheet.
        /// </summary>
        private bool ExportXLSX()
        {
            var rslt = false;
            // Reset on each call, so every part file of a split export lists its groups
            // independently.
            uniqueExportedGroups = new HashSet<string>();

            ExcelEngine excelEngine = null;
            IWorkbook workbook = null;
            var metaRowIndex = 1;
            var dataRowIndex = 1;
            try
            {
                excelEngine = new ExcelEngine();
                var application = excelEngine.Excel;
                application.DefaultVersion = ExcelVersion.Excel2016;

                workbook = application.Workbooks.Create(1);
                var worksheet = workbook.Worksheets[0];

                // Metadata fills column A with labels and column B with values, starting at row 1.
                // With no profile, group members off and empty fields kept, there are seven rows.
                // metaRowIndex then ends at 9 after the blank spacer and dataRowIndex is 8, so the
                // header goes on row 9 and data starts on row 10.
                if (_userSettings.ExportIncludeMetadata)
                {
                    if (!_userSettings.ExportExcludeEmptyMetadataFields || !string.IsNullOrEmpty(directoriesText))
                    {
                        worksheet.Range[metaRowIndex, 1].Text = "Directories:";
                        worksheet.Range[metaRowIndex, 2].Text = directoriesText;
                        metaRowIndex++;
                    }
                    if (!_userSettings.ExportExcludeEmptyMetadataFields || !string.IsNullOrEmpty(excludedDirectoriesText))
                    {
                        worksheet.Range[metaRowIndex, 1].Text = "Excluded directories:";
                        worksheet.Range[metaRowIndex, 2].Text = excludedDirectoriesText;
                        metaRowIndex++;
                    }
                    if (!_userSettings.ExportExcludeEmptyMetadataFields || !string.IsNullOrEmpty(filterText))
                    {
                        worksheet.Range[metaRowIndex, 1].Text = "Filter:";
                        worksheet.Range[metaRowIndex, 2].Text = filterText;
                        metaRowIndex++;
                    }
                    worksheet.Range[metaRowIndex, 1].Text = "Report created:";
                    worksheet.Range[metaRowIndex, 2].Text = reportData.ReportCreatedDT + " " + reportData.ReportCreatedDT.ToString("zzz");
                    metaRowIndex++;
                    worksheet.Range[metaRowIndex, 1].Text = "Get group members:";
                    worksheet.Range[metaRowIndex, 2].Text = isGetGroupMembersEnabled ? "Yes" : "No";
                    metaRowIndex++;
                    if (isGetGroupMembersEnabled)
                    {
                        worksheet.Range[metaRowIndex, 1].Text = "Get nested group members:";
                        worksheet.Range[metaRowIndex, 2].Text = reportData.GetNestedGroupMembers ? "Yes" : "No";
                        metaRowIndex++;
                    }
                    if (_reportProfile is not null)
                    {
                        worksheet.Range[metaRowIndex, 1].Text = "Use alternative credentials:";
                        worksheet.Range[metaRowIndex, 2].Text = _reportProfile.UseAltCredentials ? "Yes" : "No";
                        metaRowIndex++;
                        worksheet.Range[metaRowIndex, 1].Text = "Exclude system directories:";
                        worksheet.Range[metaRowIndex, 2].Text = _reportProfile.ExcludeSystemDirectories ? "Yes" : "No";
                        metaRowIndex++;
                        worksheet.Range[metaRowIndex, 1].Text = "Exclude reparse points:";
                        worksheet.Range[metaRowIndex, 2].Text = _reportProfile.ExcludeReparsePoints ? "Yes" : "No";
                        metaRowIndex++;
                        worksheet.Range[metaRowIndex, 1].Text = "Limit folder depth:";
                        worksheet.Range[metaRowIndex, 2].Text = _reportProfile.LimitDepth ? "Yes (" + _reportProfile.LimitDepthLevel + " levels)" : "No";
                        metaRowIndex++;
                        worksheet.Range[metaRowIndex, 1].Text = "Exclude disabled accounts:";
                        worksheet.Range[metaRowIndex, 2].Text = _reportProfile.ExcludeDisabledAccounts ? "Yes" : "No";
                        metaRowIndex++;
                        worksheet.Range[metaRowIndex, 1].Text = "Exclude unresolved accounts:";
                        worksheet.Range[metaRowIndex, 2].Text = _reportProfile.ExcludeUnresolvedAccounts ? "Yes" : "No";
                        metaRowIndex++;
                        worksheet.Range[metaRowIndex, 1].Text = "Advanced File System Access:";
                        worksheet.Range[metaRowIndex, 2].Text = _reportProfile.EnablePrivilege ? "Enabled" : "Disabled";
                        metaRowIndex++;
                    }
                    if (!_userSettings.ExportExcludeEmptyMetadataFields || !string.IsNullOrEmpty(Environment.UserName))
                    {
                        worksheet.Range[metaRowIndex, 1].Text = "Exported by:";
                        worksheet.Range[metaRowIndex, 2].Text = Environment.UserName;
                        metaRowIndex++;
                    }
                    worksheet.Range[metaRowIndex, 1].Text = "Exported at:";
                    worksheet.Range[metaRowIndex, 2].Text = DateTime.Now.ToString();
                    metaRowIndex++;
                    metaRowIndex++; // Empty space
                    // dataRowIndex is the zero-based index of the header row, which equals the
                    // one-based number of the blank row; sheet.Rows and the filter range below
                    // rely on that.
                    dataRowIndex = metaRowIndex - 1;
                }

                WeakReferenceMessenger.Default.Send(new ProgressStatusMessage("Gathering required columns", PROGRESS_STATUS));

                // Without metadata metaRowIndex is still 1 here, and CreateXLSXColumns uses row 1
                // in that case.
                var columnIndex = CreateXLSXColumns(worksheet, -1, metaRowIndex);

                WeakReferenceMessenger.Default.Send(new ProgressStatusMessage("Writing data...", PROGRESS_STATUS));

                //Used for faster writes. Resets the cell on change of cell values
                var migrantRange = workbook.Worksheets[0].MigrantRange;

                if (folderView)
                {
                    // Root-level permissions and their group-member entries are written here. Each
                    // must pass checkNeedToExport, and FillXLSX also skips rows that fail the
                    // filter-state check.
                    foreach (var rootFolder in ExportFolderTree)
                    {
                        foreach (var folderPermission in rootFolder.FolderPermissions)
                        {
                            if (checkNeedToExport(folderPermission.AccountData.Type, folderPermission.ParentGroupName))
                                metaRowIndex = FillXLSX(workbook, ref migrantRange, rootFolder, folderPermission, metaRowIndex);

                            foreach (var folderGroupMemberPermission in folderPermission.GroupMemberPermissions)
                            {
                                if (checkNeedToExport(folderGroupMemberPermission.AccountData.Type, folderGroupMemberPermission.ParentGroupName))
                                    metaRowIndex = FillXLSX(workbook, ref migrantRange, rootFolder, folderGroupMemberPermission, metaRowIndex);
                            }
                        }
                        cancellationToken.ThrowIfCancellationRequested();

                        // In the roots-only pass of a split export the subtree is skipped, because
                        // each top folder already has its own file.
                        if (!splitRootsOnly)
                            metaRowIndex = FillXLSXRecursive(workbook, ref migrantRange, rootFolder, metaRowIndex);
                    }
                }

                if (principalView)
                {
                    // The streamed account rows honour only the exclude-groups flag;
                    // checkNeedToExport does not apply to the account view.
                    if (streamedAccountView)
                    {
                        foreach (var (accountDataItem, folderLightItem) in StreamAccountRows())
                        {
                            if (!excludeGroupsFromXLSXExport || accountDataItem.Type != Enums.AccountType.Group)
                                metaRowIndex = FillXLSX(workbook, ref migrantRange, accountDataItem, folderLightItem, metaRowIndex);
                        }
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    else
                    {
                        foreach (var currentAccountData in reportData.PrincipalTree)
                        {
                            // The in-memory account view skips a whole group principal, with its
                            // folder list, when groups are excluded.
                            if (!excludeGroupsFromXLSXExport || currentAccountData.Type != Enums.AccountType.Group)
                            {
                                foreach (var currentFolderLight in currentAccountData.ChildFolders)
                                {
                                    metaRowIndex = FillXLSX(workbook, ref migrantRange, currentAccountData, currentFolderLight, metaRowIndex);
                                }
                                cancellationToken.ThrowIfCancellationRequested();
                            }
                        }
                    }
                }

                IStyle headerStyle = null;
                //Create Header style
                if (!workbook.Styles.Contains("HeaderStyle"))
                {
                    headerStyle = workbook.Styles.Add("HeaderStyle");
                    headerStyle.BeginUpdate();
                    headerStyle.Color = System.Drawing.Color.FromArgb(189, 215, 238);
                    headerStyle.Font.Bold = true;
                    headerStyle.Borders[ExcelBordersIndex.EdgeLeft].LineStyle = ExcelLineStyle.Thin;
                    headerStyle.Borders[ExcelBordersIndex.EdgeRight].LineStyle = ExcelLineStyle.Thin;
                    headerStyle.Borders[ExcelBordersIndex.EdgeTop].LineStyle = ExcelLineStyle.Thin;
                    headerStyle.Borders[ExcelBordersIndex.EdgeBottom].LineStyle = ExcelLineStyle.Thin;
                    headerStyle.EndUpdate();
                } // Avoid "Unable to attach cell style definition object to multiple XLSIO objects" exception
                else
                {
                    headerStyle = workbook.Styles["HeaderStyle"];
                }

                // Create list of group members on separate worksheet
                if (_userSettings.ExportIncludeMembers && isGetGroupMembersEnabled)
                {
                    // Add a new worksheet for the group members
                    var membersWorksheet = workbook.Worksheets.Create();
                    membersWorksheet.Name = "Members";
                    int memRowIndex = 1;

                    // Reads the cache the rows came from (exportCache while streaming), sorted by
                    // account name. ToList takes a snapshot before the sheet is filled.
                    foreach (var item in (streamedAccountView ? exportCache : reportData._cache).AccountDataCache.Values.OrderBy(x => x.AccountName).ToList())
                    {
                        // Only groups with members are written, and each SID only once. Each group
                        // gets a title row, a header row, one row per member and then a blank row:
                        // starting at 1, the title is on row 1, the column headers on row 2 (Rows
                        // index 1 takes the header style) and the members from row 3.
                        if (item.Type == Enums.AccountType.Group && item.GroupMembers.Count > 0 && !uniqueExportedGroups.Contains(item.SidValue))
                        {
                            uniqueExportedGroups.Add(item.SidValue);
                            membersWorksheet.Range[memRowIndex, 1].Text = item.AccountName + " Members";
                            memRowIndex++;
                            membersWorksheet.Range[memRowIndex, 1].Text = "Account Type";
                            membersWorksheet.Range[memRowIndex, 2].Text = "Name";
                            membersWorksheet.Range[memRowIndex, 3].Text = "Display Name";
                            membersWorksheet.Range[memRowIndex, 4].Text = "Description";
                            membersWorksheet.Range[memRowIndex, 5].Text = "Parent Group";
                            membersWorksheet.Range[memRowIndex, 6].Text = "SID";
                            membersWorksheet.Rows[memRowIndex - 1].CellStyle = headerStyle;
                            memRowIndex++;
                            foreach (var gm in item.GroupMembers)
                            {
                                memRowIndex = FillGroupMembers(membersWorksheet, gm, item.AccountName, memRowIndex);
                            }
                            memRowIndex++;
                        }
                    }

                    // A memRowIndex above 1 means at least one group was written, so widths are
                    // set only on a sheet that has content. An empty Members sheet still stays in
                    // the workbook.
                    if (memRowIndex > 1)
                    {
                        //Resize columns
                        membersWorksheet.SetColumnWidthInPixels(1, 200);
                        membersWorksheet.SetColumnWidthInPixels(2, 200);
                        membersWorksheet.SetColumnWidthInPixels(3, 200);
                        membersWorksheet.SetColumnWidthInPixels(4, 200);
                        membersWorksheet.SetColumnWidthInPixels(5, 200);
                        membersWorksheet.SetColumnWidthInPixels(6, 300);
                    }
                }

                // The performance setting skips filters, widths, header styling and borders on all
                // data sheets; the share sheet is still added afterwards.
                if (!_userSettings.ImproveExportPerformance)
                {
                    WeakReferenceMessenger.Default.Send(new ProgressStatusMessage("Formatting and saving...", PROGRESS_STATUS));
                    // Counts data sheets only. The Members sheet, when it exists, was added last,
                    // and the loop also stops when it reaches it.
                    var wsCount = workbook.Worksheets.Count - (_userSettings.ExportIncludeMembers && isGetGroupMembersEnabled ? 1 : 0); // data sheets only
                    var splitData = wsCount > 1;
                    // wsIndex numbers data sheets from 1; only sheet 1 can have the metadata block
                    // above its header.
                    var wsIndex = 1;
                    var stopLoop = wsCount;

                    foreach (IWorksheet sheet in workbook.Worksheets)
                    {
                        if (_userSettings.ExportIncludeMembers && sheet.Name == "Members")
                            break;
                        // Every data sheet except the last one is full, so its ranges end at
                        // XLSX_ROW_LIMIT; the last one ends at metaRowIndex. Without metadata and
                        // with 1,500,000 data rows, sheet 1 holds rows 2 to 1,048,576 and Part 2
                        // holds the remaining 451,425 rows in rows 2 to 451,426, so its filter
                        // runs to row 451,426.
                        var rowLimit = metaRowIndex;
                        if (splitData && wsIndex < stopLoop)
                        {
                            rowLimit = XLSX_ROW_LIMIT;
                        }
                        //Add an autofilter
                        sheet.AutoFilters.FilterRange = sheet["A" + (wsIndex == 1 && _userSettings.ExportIncludeMetadata ? (dataRowIndex + 1).ToString() : "1") + ":" + GetExcelColumnName(columnIndex - 1) + rowLimit.ToString()];

                        //Resize columns
                        var columnWidthIndex = 1;
                        if (folderView)
                        {
                            foreach (var item in folderViewColumns)
                            {
                                sheet.SetColumnWidthInPixels(columnWidthIndex, GetExcelColumnWidth(item));
                                columnWidthIndex++;
                            }
                        }

                        if (principalView)
                        {
                            foreach (var item in principalViewColumns)
                            {
                                sheet.SetColumnWidthInPixels(columnWidthIndex, GetExcelColumnWidth(item));
                                columnWidthIndex++;
                            }
                        }

                        sheet.FirstVisibleColumn = 0;
                        sheet.FirstVisibleRow = 0;

                        //Apply Header style
                        if (wsIndex == 1 && _userSettings.ExportIncludeMetadata)
                        {
                            // Rows is zero-based, so Rows[dataRowIndex] is the header row below
                            // the metadata; the other sheets have their header at Rows[0].
                            sheet.Rows[dataRowIndex].CellStyle = headerStyle;
                        }
                        else
                        {
                            sheet.Rows[0].CellStyle = headerStyle;
                        }
                        if (_userSettings.ExportIncludeCellBorders)
                        {
                            //Create body style
                            if (rowLimit > 1 && !_userSettings.ExportIncludeMetadata || (_userSettings.ExportIncludeMetadata && rowLimit > dataRowIndex + 1))
                            {
                                // If the first (header) row is included in FilterRange, it wont be styled with bodyStyle
                                var firstRowIndex = wsIndex == 1 && _userSettings.ExportIncludeMetadata ? dataRowIndex + 2 : 2;
                                // Borders start on the first data row, two rows below the blank
                                // spacer when there is metadata and row 2 otherwise, and end at
                                // the last used column and rowLimit. The condition above skips
                                // sheets with no data rows.
                                var firstRange = "A" + firstRowIndex.ToString();
                                var lastRange = GetExcelColumnName(columnIndex - 1) + rowLimit;
                                var customRange = firstRange + ":" + lastRange;
                                // Create body style - simple range styling is MUCH faster and easier
                                var bodyStyle = sheet.Range[customRange];
                                bodyStyle.Borders[ExcelBordersIndex.EdgeLeft].LineStyle = ExcelLineStyle.Thin; // Thick is optional
                                bodyStyle.Borders[ExcelBordersIndex.EdgeRight].LineStyle = ExcelLineStyle.Thin; // Thick is optional
                                bodyStyle.Borders[ExcelBordersIndex.EdgeTop].LineStyle = ExcelLineStyle.Thin; // Thick is optional
                                bodyStyle.Borders[ExcelBordersIndex.EdgeBottom].LineStyle = ExcelLineStyle.Thin;
                            }
                        }
                        sheet.Activate(); ;
                        wsIndex++;
                    }
                }
                // Added after the formatting loop, so it is not counted among the data sheets. It
                // reuses the header style fetched or created above.
                AddSharePermissionsWorksheet(workbook, headerStyle);
                workbook.SaveAs(savePath);
                rslt = true;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Export to XLSX failed! Last row index = " + metaRowIndex);
                throw;
            }
            finally
            {
                workbook?.Close();
                excelEngine?.Dispose();
            }
            return rslt;
        }

        /// <summary>
        /// Writes one member row (type, name, display name, description, parent group, SID) and
        /// returns the next row. Members of a member are not expanded.
        /// </summary>
        private int FillGroupMembers(IWorksheet membersWorksheet, AccountData memberData, string parentGroupName, int rowIndex)
        {
            membersWorksheet.Range[rowIndex, 1].Text = memberData.TypeString;
            membersWorksheet.Range[rowIndex, 2].Text = memberData.AccountName;
            membersWorksheet.Range[rowIndex, 3].Text = memberData.DisplayName;
            membersWorksheet.Range[rowIndex, 4].Text = memberData.Description;
            membersWorksheet.Range[rowIndex, 5].Text = parentGroupName;
            membersWorksheet.Range[rowIndex, 6].Text = memberData.SidValue;
            rowIndex++;
            
            return rowIndex;
        }
        /// <summary>
        /// Adds one folder-view row when both the folder and the permission pass CheckFilterState.
        /// rowIndex is raised first and lowered again when the row is skipped, so the count grows
        /// only by rows actually added.
        /// </summary>
        private int FillPDF(Folder folder, Permission folderPermission, DataTable dataTable, int rowIndex)
        {
            rowIndex++;

            if (CheckFilterState(folder.FilterState) && CheckFilterState(folderPermission.FilterState))
            {
                dataTable.Rows.Add(FillPDFColumns(folder, folderPermission, ExportColumn.FolderName, ExportColumn.FolderPath, ExportColumn.FolderOwner, ExportColumn.FolderInherited, ExportColumn.FolderModified, ExportColumn.PathType, ExportColumn.PrincipalAccountName, ExportColumn.PrincipalDisplayName, ExportColumn.PrincipalAccountType, ExportColumn.PrincipalParentGroup, ExportColumn.PrincipalSID, ExportColumn.PrincipalDescription, ExportColumn.PrincipalManager, ExportColumn.PrincipalDepartment, ExportColumn.PrincipalJobTitle, ExportColumn.PrincipalAccountDisabled,
                                                      ExportColumn.PermissionType, ExportColumn.PermissionBasic, ExportColumn.PermissionAdvanced, ExportColumn.PermissionAppliesTo, ExportColumn.PermissionInherited));
                return rowIndex;
            }
            return rowIndex - 1;
        }

        /// <summary>
        /// Adds one account-view row for a principal's folder entry, with no filter-state check.
        /// </summary>
        private int FillPDF(FolderLight childFolder, AccountData accountData, DataTable dataTable, int rowIndex)
        {
            rowIndex++;
            dataTable.Rows.Add(FillPDFColumns(childFolder, accountData, ExportColumn.PrincipalAccountName, ExportColumn.PrincipalDisplayName, ExportColumn.PrincipalAccountType, ExportColumn.PrincipalParentGroup, ExportColumn.PrincipalSID, ExportColumn.PrincipalDescription, ExportColumn.PrincipalManager, ExportColumn.PrincipalDepartment, ExportColumn.PrincipalJobTitle, ExportColumn.PrincipalAccountDisabled, ExportColumn.FolderName, ExportColumn.FolderPath,
                                                      ExportColumn.FolderOwner, ExportColumn.FolderInherited, ExportColumn.FolderModified, ExportColumn.PermissionType, ExportColumn.PermissionBasic, ExportColumn.PermissionAdvanced, ExportColumn.PermissionAppliesTo, ExportColumn.PermissionInherited));
            return rowIndex;
        }

        /// <summary>
        /// Collects, in argument order, the string values of the requested columns that are in
        /// folderViewColumns, for use as a DataTable row.
        /// </summary>
        private object[] FillPDFColumns(Folder folder, Permission folderPermission, params ExportColumn[] columns)
        {
            var dataRowList = new List<string>();
            foreach (var column in columns)
            {
                if (folderViewColumns.Contains(column))
                {
                    dataRowList.Add(GetColumnValue(column, folder, folderPermission));
                }
            }
            return dataRowList.ToArray();
        }

        /// <summary>
        /// Reads each value through the FolderLight/AccountData overload of GetColumnValue, in
        /// argument order.
        /// </summary>
        private object[] FillPDFColumns(FolderLight childFolder, AccountData accountData, params ExportColumn[] columns)
        {
            var dataRowList = new List<string>();
            foreach (var column in columns)
            {
                if (folderViewColumns.Contains(column))
                {
                    dataRowList.Add(GetColumnValue(column, childFolder, accountData));
                }
            }
            return dataRowList.ToArray();
        }

        /// <summary>
        /// Unlike the HTML, CSV and XLSX walkers, this one starts with the folder it is given. It
        /// writes that folder's permissions and their group-member entries before recursing into
        /// the children, so the caller passes each root directly.
        /// </summary>
        private int FillPDFRecursive(Folder folder, DataTable dataTable, int rowIndex)
        {
            foreach (var folderPermission in folder.FolderPermissions)
            {
                rowIndex = FillPDF(folder, folderPermission, dataTable, rowIndex);
                foreach (var folderGroupMemberPermission in folderPermission.GroupMemberPermissions)
                {
                    rowIndex = FillPDF(folder, folderGroupMemberPermission, dataTable, rowIndex);
                }
            }
            cancellationToken.ThrowIfCancellationRequested();

            foreach (var childFolder in folder.ChildFolders)
            {
                rowIndex = FillPDFRecursive(childFolder, dataTable, rowIndex);
            }

            return rowIndex;
        }

        /// <summary>
        /// Returns a folder element that holds the folder's columns, a permissions element with one
        /// permission per entry (each with its groupmembers), and a subfolders element filled
        /// recursively. rowIndex is passed by ref, so the count continues across the whole tree.
        /// </summary>
        private XElement FillXMLRecursive(Folder folder, ref int rowIndex)
        {
            var folderElement = new XElement("folder", FillXMLColumns(folder, null, ExportColumn.FolderName, ExportColumn.FolderPath, ExportColumn.FolderOwner, ExportColumn.FolderInherited, ExportColumn.FolderModified, ExportColumn.PathType, ExportColumn.FolderFilterState));
            var permissionsElement = new XElement("permissions");
            folderElement.Add(permissionsElement);
            rowIndex++;
            foreach (var folderPermission in folder.FolderPermissions)
            {
                rowIndex++;
                XElement permissionElement = new XElement("permission", FillXMLColumns(null, folderPermission, ExportColumn.PrincipalAccountName, ExportColumn.PrincipalDisplayName, ExportColumn.PrincipalAccountType, ExportColumn.PrincipalParentGroup, ExportColumn.PrincipalSID, ExportColumn.PrincipalDescription, ExportColumn.PrincipalDepartment, ExportColumn.PrincipalManager, ExportColumn.PrincipalJobTitle, ExportColumn.PrincipalAccountDisabled,
                                                                             ExportColumn.PermissionType, ExportColumn.PermissionBasic, ExportColumn.PermissionAdvanced, ExportColumn.PermissionAppliesTo, ExportColumn.PermissionInherited));
                permissionsElement.Add(permissionElement);

                //Create the group member
                XElement groupMembersElement = new XElement("groupmembers");
                // The groupmembers element is added to every permission, so a permission with no
                // members gets an empty one.
                permissionElement.Add(groupMembersElement);
                foreach (var folderGroupMemberPermission in folderPermission.GroupMemberPermissions)
                {
                    rowIndex++;
                    XElement groupMemberElement = new XElement("groupmember", FillXMLColumns(null, folderGroupMemberPermission, ExportColumn.PrincipalAccountName, ExportColumn.PrincipalDisplayName, ExportColumn.PrincipalAccountType, ExportColumn.PrincipalParentGroup, ExportColumn.PrincipalSID, ExportColumn.PrincipalDescription, ExportColumn.PrincipalDepartment, ExportColumn.PrincipalManager, ExportColumn.PrincipalJobTitle, ExportColumn.PrincipalAccountDisabled,
                                                                                     ExportColumn.PermissionType, ExportColumn.PermissionBasic, ExportColumn.PermissionAdvanced, ExportColumn.PermissionAppliesTo, ExportColumn.PermissionInherited));
                    groupMembersElement.Add(groupMemberElement);
                }
            }
            var childFoldersElement = new XElement("subfolders");
            folderElement.Add(childFoldersElement);

            cancellationToken.ThrowIfCancellationRequested();

            foreach (var childFolder in folder.ChildFolders)
            {
                childFoldersElement.Add(FillXMLRecursive(childFolder, ref rowIndex));
            }

            return folderElement;
        }

        /// <summary>
        /// Turns each requested column that is in folderViewColumns into an element named by
        /// GetXMLColumnName. The caller passes null for the side it does not need, so it may
        /// request only columns that read the other side; PrincipalParentGroup reads the
        /// FolderLight, which is why it is requested with the folder elements.
        /// </summary>
        private object[] FillXMLColumns(FolderLight childFolder, AccountData accountData, params ExportColumn[] columns)
        {
            var columnElements = new List<XElement>();
            foreach (var column in columns)
            {
                if (folderViewColumns.Contains(column))
                {
                    columnElements.Add(new XElement(GetXMLColumnName(column), GetColumnValue(column, childFolder, accountData)));
                }
            }
            return columnElements.ToArray();
        }

        /// <summary>
        /// Same for the Folder/Permission pair. FillXMLRecursive passes a null permission when it
        /// writes folder columns and a null folder when it writes permission columns.
        /// </summary>
        private object[] FillXMLColumns(Folder folder, Permission permission, params ExportColumn[] columns)
        {
            var columnElements = new List<XElement>();
            foreach (var column in columns)
            {
                if (folderViewColumns.Contains(column))
                {
                    columnElements.Add(new XElement(GetXMLColumnName(column), GetColumnValue(column, folder, permission)));
                }
            }
            return columnElements.ToArray();
        }

        /// <summary>
        /// Maps a column to its XML element name. A column without a case maps to an empty string.
        /// </summary>
        private string GetXMLColumnName(ExportColumn exportColumn)
        {
            switch (exportColumn)
            {
                case ExportColumn.FolderName:
                    return "name";
                case ExportColumn.FolderPath:
                    return "path";
                case ExportColumn.FolderOwner:
                    return "owner";
                case ExportColumn.FolderInherited:
                    return "inheritance";
                case ExportColumn.FolderModified:
                    return "modified";
                case ExportColumn.PathType:
                    return "pathtype";
                case ExportColumn.PrincipalAccountName:
                    return "accountname";
                case ExportColumn.PrincipalDisplayName:
                    return "displayname";
                case ExportColumn.PrincipalAccountType:
                    return "accounttype";
                case ExportColumn.PrincipalParentGroup:
                    return "parentgroup";
                case ExportColumn.PrincipalSID:
                    return "sid";
                case ExportColumn.PrincipalDescription:
                    return "description";
                case ExportColumn.PrincipalDepartment:
                    return "department";
                case ExportColumn.PrincipalJobTitle:
                    return "jobtitle";
                case ExportColumn.PrincipalManager:
                    return "manager";
                case ExportColumn.PrincipalAccountDisabled:
                    return "disabled";
                case ExportColumn.PermissionType:
                    return "type";
                case ExportColumn.PermissionBasic:
                    return "basic";
                case ExportColumn.PermissionAdvanced:
                    return "advanced";
                case ExportColumn.PermissionAppliesTo:
                    return "appliesto";
                case ExportColumn.PermissionInherited:
                    return "inherited";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Writes the descendants of a folder, not the folder itself: for each child, its
        /// permissions and group-member entries, then a token check, then that child's own
        /// descendants.
        /// </summary>
        private int FillHTMLRecursive(StreamWriter streamWriter, Folder folder, int rowIndex)
        {
            foreach (var childFolder in folder.ChildFolders)
            {
                foreach (var folderPermission in childFolder.FolderPermissions)
                {
                    rowIndex = FillHTML(streamWriter, childFolder, folderPermission, rowIndex);
                    foreach (var folderGroupMemberPermission in folderPermission.GroupMemberPermissions)
                    {
                        rowIndex = FillHTML(streamWriter, childFolder, folderGroupMemberPermission, rowIndex);
                    }
                }
                cancellationToken.ThrowIfCancellationRequested();

                rowIndex = FillHTMLRecursive(streamWriter, childFolder, rowIndex);
            }

            return rowIndex;
        }

        /// <summary>
        /// Writes one account-view table row. Each FillHTMLColumn call adds a cell only for a
        /// selected column, so the call order must match principalViewColumns for cells to sit
        /// under the right headers. No filter-state check applies here.
        /// </summary>
        private int FillHTML(StreamWriter streamWriter, AccountData accountData, FolderLight folderLight, int rowIndex)
        {
            rowIndex++;

            streamWriter.WriteLine("<tr>");
            FillHTMLColumn(ExportColumn.PrincipalAccountName, streamWriter, accountData, folderLight);
            FillHTMLColumn(ExportColumn.PrincipalDisplayName, streamWriter, accountData, folderLight);
            FillHTMLColumn(ExportColumn.PrincipalAccountType, streamWriter, accountData, folderLight);
            FillHTMLColumn(ExportColumn.PrincipalParentGroup, streamWriter, accountData, folderLight);
            FillHTMLColumn(ExportColumn.PrincipalSID, streamWriter, accountData, folderLight);
            FillHTMLColumn(ExportColumn.PrincipalDescription, streamWriter, accountData, folderLight);
            FillHTMLColumn(ExportColumn.PrincipalManager, streamWriter, accountData, folderLight);
            FillHTMLColumn(ExportColumn.PrincipalDepartment, streamWriter, accountData, folderLight);
            FillHTMLColumn(ExportColumn.PrincipalJobTitle, streamWriter, accountData, folderLight);
            FillHTMLColumn(ExportColumn.PrincipalAccountDisabled, streamWriter, accountData, folderLight);

            FillHTMLColumn(ExportColumn.FolderName, streamWriter, accountData, folderLight);
            FillHTMLColumn(ExportColumn.FolderPath, streamWriter, accountData, folderLight);
            FillHTMLColumn(ExportColumn.FolderOwner, streamWriter, accountData, folderLight);
            FillHTMLColumn(ExportColumn.FolderInherited, streamWriter, accountData, folderLight);
            FillHTMLColumn(ExportColumn.FolderModified, streamWriter, accountData, folderLight);
            FillHTMLColumn(ExportColumn.PermissionType, streamWriter, accountData, folderLight);
            FillHTMLColumn(ExportColumn.PermissionBasic, streamWriter, accountData, folderLight);
            FillHTMLColumn(ExportColumn.PermissionAdvanced, streamWriter, accountData, folderLight);
            FillHTMLColumn(ExportColumn.PermissionAppliesTo, streamWriter, accountData, folderLight);
            FillHTMLColumn(ExportColumn.PermissionInherited, streamWriter, accountData, folderLight);

            streamWriter.WriteLine("</tr>");

            return rowIndex;
        }

        /// <summary>
        /// Writes a folder-view row only when both filter states pass, and rolls rowIndex back
        /// otherwise. The cell order follows folderViewColumns.
        /// </summary>
        private int FillHTML(StreamWriter streamWriter, Folder folder, Permission folderPermission, int rowIndex)
        {
            rowIndex++;

            if (CheckFilterState(folder.FilterState) && CheckFilterState(folderPermission.FilterState))
            {
                streamWriter.WriteLine("<tr>");
                FillHTMLColumn(ExportColumn.FolderName, streamWriter, folder, folderPermission);
                FillHTMLColumn(ExportColumn.FolderPath, streamWriter, folder, folderPermission);
                FillHTMLColumn(ExportColumn.FolderOwner, streamWriter, folder, folderPermission);
                FillHTMLColumn(ExportColumn.FolderInherited, streamWriter, folder, folderPermission);
                FillHTMLColumn(ExportColumn.FolderModified, streamWriter, folder, folderPermission);
                FillHTMLColumn(ExportColumn.PathType, streamWriter, folder, folderPermission);

                FillHTMLColumn(ExportColumn.PrincipalAccountName, streamWriter, folder, folderPermission);
                FillHTMLColumn(ExportColumn.PrincipalDisplayName, streamWriter, folder, folderPermission);
                FillHTMLColumn(ExportColumn.PrincipalAccountType, streamWriter, folder, folderPermission);
                FillHTMLColumn(ExportColumn.PrincipalParentGroup, streamWriter, folder, folderPermission);
                FillHTMLColumn(ExportColumn.PrincipalSID, streamWriter, folder, folderPermission);
                FillHTMLColumn(ExportColumn.PrincipalDescription, streamWriter, folder, folderPermission);
                FillHTMLColumn(ExportColumn.PrincipalManager, streamWriter, folder, folderPermission);
                FillHTMLColumn(ExportColumn.PrincipalDepartment, streamWriter, folder, folderPermission);
                FillHTMLColumn(ExportColumn.PrincipalJobTitle, streamWriter, folder, folderPermission);
                FillHTMLColumn(ExportColumn.PrincipalAccountDisabled, streamWriter, folder, folderPermission);

                FillHTMLColumn(ExportColumn.PermissionType, streamWriter, folder, folderPermission);
                FillHTMLColumn(ExportColumn.PermissionBasic, streamWriter, folder, folderPermission);
                FillHTMLColumn(ExportColumn.PermissionAdvanced, streamWriter, folder, folderPermission);
                FillHTMLColumn(ExportColumn.PermissionAppliesTo, streamWriter, folder, folderPermission);
                FillHTMLColumn(ExportColumn.PermissionInherited, streamWriter, folder, folderPermission);

                streamWriter.WriteLine("</tr>");

                return rowIndex;
            }

            return rowIndex - 1;
        }

        /// <summary>
        /// Adds a cell only for a selected column; GetHTMLCellValue escapes the value and converts
        /// its line breaks.
        /// </summary>
        private void FillHTMLColumn(ExportColumn column, StreamWriter streamWriter, Folder folder, Permission folderPermission)
        {
            if (folderViewColumns.Contains(column))
            {
                streamWriter.WriteLine("<td>" + GetHTMLCellValue(GetColumnValue(column, folder, folderPermission)) + "</td>");
            }
        }

        private void FillHTMLColumn(ExportColumn column, StreamWriter streamWriter, AccountData accountData, FolderLight folderLight)
        {
            if (principalViewColumns.Contains(column))
            {
                streamWriter.WriteLine("<td>" + GetHTMLCellValue(GetColumnValue(column, folderLight, accountData)) + "</td>");
            }
        }

        //Make cell content html-readable
        private string GetHTMLCellValue(string cellVal)
        {
            // Escaping comes first so that the <br /> tags added below are not escaped themselves:
            // "a&b\r\nc" becomes "a&amp;b<br />c".
            string rslt = SpecialHTMLChars(cellVal);

            if (!string.IsNullOrEmpty(rslt))
            {
                // Only CRLF pairs are converted; a lone LF stays as it is.
                rslt = rslt.Replace("\r\n", "<br />");
            }
            if (string.IsNullOrEmpty(rslt))
            {
                // An empty or null value becomes an en space entity, so the cell does not end up
                // empty in the page.
                rslt = "&ensp;"; //En space
            }
            return rslt;
        }

        /// <summary>
        /// Replaces &amp; first, so the entities produced for &lt; and &gt; are not escaped a
        /// second time: "x&lt;y" becomes "x&amp;lt;y". Null or empty input returns an empty string.
        /// </summary>
        private string SpecialHTMLChars(string OriginalString)
        {
            if (string.IsNullOrEmpty(OriginalString))
            {
                return string.Empty;
            }
            return OriginalString.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>
        /// Opens html, a head holding the inline style, and body; WriteHTMLFooter closes body and
        /// html, so the two calls must bracket every HTML export.
        /// </summary>
        private void WriteHTMLHeader(StreamWriter streamWriter)
        {
            streamWriter.WriteLine("<html>");
            streamWriter.WriteLine("<head>");

            streamWriter.WriteLine("<style>");
            streamWriter.WriteLine(DEFAULT_INTERNAL_CSS);  // Skips downloading external css
            streamWriter.WriteLine("</style>");

            streamWriter.WriteLine("</head>");
            streamWriter.WriteLine("<body>");
        }

        private void WriteHTMLFooter(StreamWriter streamWriter)
        {
            streamWriter.WriteLine("</body>");
            streamWriter.WriteLine("</html>");
        }

        /// <summary>
        /// Writes one account-view CSV line. FillCSVColumn returns false after the first field it
        /// writes, so every later field gets a leading comma. No filter-state check applies.
        /// </summary>
        private int FillCSV(StreamWriter streamWriter, AccountData accountData, FolderLight folderLight, int rowIndex)
        {
            rowIndex++;

            var isFirstRow = true;
            isFirstRow = FillCSVColumn(ExportColumn.PrincipalAccountName, streamWriter, isFirstRow, folderLight, accountData);
            isFirstRow = FillCSVColumn(ExportColumn.PrincipalDisplayName, streamWriter, isFirstRow, folderLight, accountData);
            isFirstRow = FillCSVColumn(ExportColumn.PrincipalAccountType, streamWriter, isFirstRow, folderLight, accountData);
            isFirstRow = FillCSVColumn(ExportColumn.PrincipalParentGroup, streamWriter, isFirstRow, folderLight, accountData);
            isFirstRow = FillCSVColumn(ExportColumn.PrincipalSID, streamWriter, isFirstRow, folderLight, accountData);
            isFirstRow = FillCSVColumn(ExportColumn.PrincipalDescription, streamWriter, isFirstRow, folderLight, accountData);
            isFirstRow = FillCSVColumn(ExportColumn.PrincipalManager, streamWriter, isFirstRow, folderLight, accountData);
            isFirstRow = FillCSVColumn(ExportColumn.PrincipalDepartment, streamWriter, isFirstRow, folderLight, accountData);
            isFirstRow = FillCSVColumn(ExportColumn.PrincipalJobTitle, streamWriter, isFirstRow, folderLight, accountData);
            isFirstRow = FillCSVColumn(ExportColumn.PrincipalAccountDisabled, streamWriter, isFirstRow, folderLight, accountData);
            isFirstRow = FillCSVColumn(ExportColumn.FolderName, streamWriter, isFirstRow, folderLight, accountData);
            isFirstRow = FillCSVColumn(ExportColumn.FolderPath, streamWriter, isFirstRow, folderLight, accountData);
            isFirstRow = FillCSVColumn(ExportColumn.FolderOwner, streamWriter, isFirstRow, folderLight, accountData);
            isFirstRow = FillCSVColumn(ExportColumn.FolderInherited, streamWriter, isFirstRow, folderLight, accountData);
            isFirstRow = FillCSVColumn(ExportColumn.FolderModified, streamWriter, isFirstRow, folderLight, accountData);
            isFirstRow = FillCSVColumn(ExportColumn.PermissionType, streamWriter, isFirstRow, folderLight, accountData);
            isFirstRow = FillCSVColumn(ExportColumn.PermissionBasic, streamWriter, isFirstRow, folderLight, accountData);
            isFirstRow = FillCSVColumn(ExportColumn.PermissionAdvanced, streamWriter, isFirstRow, folderLight, accountData);
            isFirstRow = FillCSVColumn(ExportColumn.PermissionAppliesTo, streamWriter, isFirstRow, folderLight, accountData);
            isFirstRow = FillCSVColumn(ExportColumn.PermissionInherited, streamWriter, isFirstRow, folderLight, accountData);
            streamWriter.WriteLine();

            return rowIndex;
        }


        /// <summary>
        /// Folder-view line, written only when both filter states pass. A skipped row writes
        /// nothing, not even a line break, and rowIndex is rolled back.
        /// </summary>
        private int FillCSV(StreamWriter streamWriter, Folder folder, Permission folderPermission, int rowIndex)
        {
            rowIndex++;

            if (CheckFilterState(folder.FilterState) && CheckFilterState(folderPermission.FilterState))
            {
                var isFirstRow = true;
                isFirstRow = FillCSVColumn(ExportColumn.FolderName, streamWriter, isFirstRow, folder, folderPermission);
                isFirstRow = FillCSVColumn(ExportColumn.FolderPath, streamWriter, isFirstRow, folder, folderPermission);
                isFirstRow = FillCSVColumn(ExportColumn.FolderOwner, streamWriter, isFirstRow, folder, folderPermission);
                isFirstRow = FillCSVColumn(ExportColumn.FolderInherited, streamWriter, isFirstRow, folder, folderPermission);
                isFirstRow = FillCSVColumn(ExportColumn.FolderModified, streamWriter, isFirstRow, folder, folderPermission);
                isFirstRow = FillCSVColumn(ExportColumn.PathType, streamWriter, isFirstRow, folder, folderPermission);

                isFirstRow = FillCSVColumn(ExportColumn.PrincipalAccountName, streamWriter, isFirstRow, folder, folderPermission);
                isFirstRow = FillCSVColumn(ExportColumn.PrincipalDisplayName, streamWriter, isFirstRow, folder, folderPermission);
                isFirstRow = FillCSVColumn(ExportColumn.PrincipalAccountType, streamWriter, isFirstRow, folder, folderPermission);
                isFirstRow = FillCSVColumn(ExportColumn.PrincipalParentGroup, streamWriter, isFirstRow, folder, folderPermission);
                isFirstRow = FillCSVColumn(ExportColumn.PrincipalSID, streamWriter, isFirstRow, folder, folderPermission);
                isFirstRow = FillCSVColumn(ExportColumn.PrincipalDescription, streamWriter, isFirstRow, folder, folderPermission);
                isFirstRow = FillCSVColumn(ExportColumn.PrincipalManager, streamWriter, isFirstRow, folder, folderPermission);
                isFirstRow = FillCSVColumn(ExportColumn.PrincipalDepartment, streamWriter, isFirstRow, folder, folderPermission);
                isFirstRow = FillCSVColumn(ExportColumn.PrincipalJobTitle, streamWriter, isFirstRow, folder, folderPermission);
                isFirstRow = FillCSVColumn(ExportColumn.PrincipalAccountDisabled, streamWriter, isFirstRow, folder, folderPermission);

                isFirstRow = FillCSVColumn(ExportColumn.PermissionType, streamWriter, isFirstRow, folder, folderPermission);
                isFirstRow = FillCSVColumn(ExportColumn.PermissionBasic, streamWriter, isFirstRow, folder, folderPermission);
                isFirstRow = FillCSVColumn(ExportColumn.PermissionAdvanced, streamWriter, isFirstRow, folder, folderPermission);
                isFirstRow = FillCSVColumn(ExportColumn.PermissionAppliesTo, streamWriter, isFirstRow, folder, folderPermission);
                isFirstRow = FillCSVColumn(ExportColumn.PermissionInherited, streamWriter, isFirstRow, folder, folderPermission);
                streamWriter.WriteLine();

                return rowIndex;
            }

            return rowIndex - 1;
        }

        /// <summary>
        /// Writes one quoted field when the column is selected, doubling embedded quotes, and a
        /// null value gives an empty quoted field. It returns false once something is written, so
        /// the next field gets a comma, and passes isFirstRow through unchanged for a hidden
        /// column.
        /// </summary>
        private bool FillCSVColumn(ExportColumn column, StreamWriter streamWriter, bool isFirstRow, Folder folder, Permission folderPermission)
        {
            if (folderViewColumns.Contains(column))
            {
                if (isFirstRow)
                {
                    streamWriter.Write("\"" + GetColumnValue(column, folder, folderPermission)?.Replace("\"", "\"\"") + "\"");
                }
                else
                {
                    streamWriter.Write(",\"" + GetColumnValue(column, folder, folderPermission)?.Replace("\"", "\"\"") + "\"");
                }
                return false;
            }
            return isFirstRow;
        }

        /// <summary>
        /// Same for account-view fields, checked against principalViewColumns.
        /// </summary>
        private bool FillCSVColumn(ExportColumn column, StreamWriter streamWriter, bool isFirstRow, FolderLight folderLight, AccountData accountData)
        {
            if (principalViewColumns.Contains(column))
            {
                if (isFirstRow)
                {
                    streamWriter.Write("\"" + GetColumnValue(column, folderLight, accountData)?.Replace("\"", "\"\"") + "\"");
                }
                else
                {
                    streamWriter.Write(",\"" + GetColumnValue(column, folderLight, accountData)?.Replace("\"", "\"\"") + "\"");
                }
                return false;
            }
            return isFirstRow;
        }

        /// <summary>
        /// Like FillHTMLRecursive, this covers only the descendants of the given folder; the caller
        /// writes the root's own permissions.
        /// </summary>
        private int FillCSVRecursive(StreamWriter streamWriter, Folder folder, int rowIndex)
        {
            foreach (var childFolder in folder.ChildFolders)
            {
                foreach (var folderPermission in childFolder.FolderPermissions)
                {
                    rowIndex = FillCSV(streamWriter, childFolder, folderPermission, rowIndex);
                    foreach (var folderGroupMemberPermission in folderPermission.GroupMemberPermissions)
                    {
                        rowIndex = FillCSV(streamWriter, childFolder, folderGroupMemberPermission, rowIndex);
                    }
                }
                cancellationToken.ThrowIfCancellationRequested();

                rowIndex = FillCSVRecursive(streamWriter, childFolder, rowIndex);
            }
            return rowIndex;
        }

        /// <summary>
        /// Writes one account-view row. rowIndex is raised first, and if it passes XLSX_ROW_LIMIT a
        /// new sheet with its own header row is created and the ref MigrantRange is swapped to that
        /// sheet. The caller's range then keeps pointing at the current sheet for the following
        /// rows.
        /// </summary>
        private int FillXLSX(IWorkbook workbook, ref IMigrantRange migrantRange, AccountData accountData, FolderLight folderLight, int rowIndex)
        {
            rowIndex++;
            if (!CheckExcelLimits(rowIndex))
            {
                // Replace the Excel Migrant Range with a new Worksheet
                var newWorksheet = workbook.Worksheets.Create();
                CreateXLSXColumns(newWorksheet, workbook.Worksheets.Count, 1);
                migrantRange = newWorksheet.MigrantRange;

                _log.LogInformation("Excel row limit reached! Creating a new worksheet.");
                rowIndex = 1 + 1; // One for new worksheet plus one for header row
            }
            var columnIndex = 1;

            columnIndex = FillXLSXColumn(ExportColumn.PrincipalAccountName, migrantRange, columnIndex, rowIndex, folderLight, accountData);
            columnIndex = FillXLSXColumn(ExportColumn.PrincipalDisplayName, migrantRange, columnIndex, rowIndex, folderLight, accountData);
            columnIndex = FillXLSXColumn(ExportColumn.PrincipalAccountType, migrantRange, columnIndex, rowIndex, folderLight, accountData);
            columnIndex = FillXLSXColumn(ExportColumn.PrincipalParentGroup, migrantRange, columnIndex, rowIndex, folderLight, accountData);
            columnIndex = FillXLSXColumn(ExportColumn.PrincipalSID, migrantRange, columnIndex, rowIndex, folderLight, accountData);
            columnIndex = FillXLSXColumn(ExportColumn.PrincipalDescription, migrantRange, columnIndex, rowIndex, folderLight, accountData);
            columnIndex = FillXLSXColumn(ExportColumn.PrincipalManager, migrantRange, columnIndex, rowIndex, folderLight, accountData);
            columnIndex = FillXLSXColumn(ExportColumn.PrincipalDepartment, migrantRange, columnIndex, rowIndex, folderLight, accountData);
            columnIndex = FillXLSXColumn(ExportColumn.PrincipalJobTitle, migrantRange, columnIndex, rowIndex, folderLight, accountData);
            columnIndex = FillXLSXColumn(ExportColumn.PrincipalAccountDisabled, migrantRange, columnIndex, rowIndex, folderLight, accountData);
            columnIndex = FillXLSXColumn(ExportColumn.FolderName, migrantRange, columnIndex, rowIndex, folderLight, accountData);
            columnIndex = FillXLSXColumn(ExportColumn.FolderPath, migrantRange, columnIndex, rowIndex, folderLight, accountData);
            columnIndex = FillXLSXColumn(ExportColumn.FolderOwner, migrantRange, columnIndex, rowIndex, folderLight, accountData);
            columnIndex = FillXLSXColumn(ExportColumn.FolderInherited, migrantRange, columnIndex, rowIndex, folderLight, accountData);
            columnIndex = FillXLSXColumn(ExportColumn.FolderModified, migrantRange, columnIndex, rowIndex, folderLight, accountData);
            columnIndex = FillXLSXColumn(ExportColumn.PermissionType, migrantRange, columnIndex, rowIndex, folderLight, accountData);
            columnIndex = FillXLSXColumn(ExportColumn.PermissionBasic, migrantRange, columnIndex, rowIndex, folderLight, accountData);
            columnIndex = FillXLSXColumn(ExportColumn.PermissionAdvanced, migrantRange, columnIndex, rowIndex, folderLight, accountData);
            columnIndex = FillXLSXColumn(ExportColumn.PermissionAppliesTo, migrantRange, columnIndex, rowIndex, folderLight, accountData);
            columnIndex = FillXLSXColumn(ExportColumn.PermissionInherited, migrantRange, columnIndex, rowIndex, folderLight, accountData);

            return rowIndex;
        }

        /// <summary>
        /// Folder-view row writer with the same overflow handling. The overflow check runs before
        /// the filter check; cells are then written only when both filter states pass, and
        /// otherwise rowIndex is rolled back by one.
        /// </summary>
        private int FillXLSX(IWorkbook workbook, ref IMigrantRange migrantRange, Folder folder, Permission folderPermission, int rowIndex)
        {
            rowIndex++;
            if (!CheckExcelLimits(rowIndex))
            {
                // Replace the Excel Migrant Range with a new Worksheet
                var newWorksheet = workbook.Worksheets.Create();
                CreateXLSXColumns(newWorksheet, workbook.Worksheets.Count, 1);
                migrantRange = newWorksheet.MigrantRange;

                _log.LogInformation("Excel row limit reached! Creating a new worksheet.");
                rowIndex = 1 + 1; // One for new worksheet plus one for header row
            }

            if (CheckFilterState(folder.FilterState) && CheckFilterState(folderPermission.FilterState))
            {
                var columnIndex = 1;

                columnIndex = FillXLSXColumn(ExportColumn.FolderName, migrantRange, columnIndex, rowIndex, folder, folderPermission);
                columnIndex = FillXLSXColumn(ExportColumn.FolderPath, migrantRange, columnIndex, rowIndex, folder, folderPermission);
                columnIndex = FillXLSXColumn(ExportColumn.FolderOwner, migrantRange, columnIndex, rowIndex, folder, folderPermission);
                columnIndex = FillXLSXColumn(ExportColumn.FolderInherited, migrantRange, columnIndex, rowIndex, folder, folderPermission);
                columnIndex = FillXLSXColumn(ExportColumn.FolderModified, migrantRange, columnIndex, rowIndex, folder, folderPermission);
                columnIndex = FillXLSXColumn(ExportColumn.PathType, migrantRange, columnIndex, rowIndex, folder, folderPermission);

                columnIndex = FillXLSXColumn(ExportColumn.PrincipalAccountName, migrantRange, columnIndex, rowIndex, folder, folderPermission);
                columnIndex = FillXLSXColumn(ExportColumn.PrincipalDisplayName, migrantRange, columnIndex, rowIndex, folder, folderPermission);
                columnIndex = FillXLSXColumn(ExportColumn.PrincipalAccountType, migrantRange, columnIndex, rowIndex, folder, folderPermission);
                columnIndex = FillXLSXColumn(ExportColumn.PrincipalParentGroup, migrantRange, columnIndex, rowIndex, folder, folderPermission);
                columnIndex = FillXLSXColumn(ExportColumn.PrincipalSID, migrantRange, columnIndex, rowIndex, folder, folderPermission);
                columnIndex = FillXLSXColumn(ExportColumn.PrincipalDescription, migrantRange, columnIndex, rowIndex, folder, folderPermission);
                columnIndex = FillXLSXColumn(ExportColumn.PrincipalManager, migrantRange, columnIndex, rowIndex, folder, folderPermission);
                columnIndex = FillXLSXColumn(ExportColumn.PrincipalDepartment, migrantRange, columnIndex, rowIndex, folder, folderPermission);
                columnIndex = FillXLSXColumn(ExportColumn.PrincipalJobTitle, migrantRange, columnIndex, rowIndex, folder, folderPermission);
                columnIndex = FillXLSXColumn(ExportColumn.PrincipalAccountDisabled, migrantRange, columnIndex, rowIndex, folder, folderPermission);

                columnIndex = FillXLSXColumn(ExportColumn.PermissionType, migrantRange, columnIndex, rowIndex, folder, folderPermission);
                columnIndex = FillXLSXColumn(ExportColumn.PermissionBasic, migrantRange, columnIndex, rowIndex, folder, folderPermission);
                columnIndex = FillXLSXColumn(ExportColumn.PermissionAdvanced, migrantRange, columnIndex, rowIndex, folder, folderPermission);
                columnIndex = FillXLSXColumn(ExportColumn.PermissionAppliesTo, migrantRange, columnIndex, rowIndex, folder, folderPermission);
                columnIndex = FillXLSXColumn(ExportColumn.PermissionInherited, migrantRange, columnIndex, rowIndex, folder, folderPermission);
                return rowIndex;
            }

            return rowIndex - 1;
        }

        /// <summary>
        /// Writes the descendants of a folder with the same checkNeedToExport and filter rules as
        /// the root loop in ExportXLSX. The MigrantRange is passed by ref, so a sheet switch deep
        /// in the tree carries over to the following rows.
        /// </summary>
        private int FillXLSXRecursive(IWorkbook workbook, ref IMigrantRange migrantRange, Folder folder, int rowIndex)
        {
            foreach (var childFolder in folder.ChildFolders)
            {
                foreach (var folderPermission in childFolder.FolderPermissions)
                {
                    if (checkNeedToExport(folderPermission.AccountData.Type, folderPermission.ParentGroupName))
                        rowIndex = FillXLSX(workbook, ref migrantRange, childFolder, folderPermission, rowIndex);
                    foreach (var folderGroupMemberPermission in folderPermission.GroupMemberPermissions)
                    {
                        if (checkNeedToExport(folderGroupMemberPermission.AccountData.Type, folderGroupMemberPermission.ParentGroupName))
                            rowIndex = FillXLSX(workbook, ref migrantRange, childFolder, folderGroupMemberPermission, rowIndex);
                    }
                }
                cancellationToken.ThrowIfCancellationRequested();

                rowIndex = FillXLSXRecursive(workbook, ref migrantRange, childFolder, rowIndex);
            }
            return rowIndex;
        }

        /// <summary>
        /// Writes one cell when the column is selected and returns the next column index. A hidden
        /// column returns the same index, so hidden columns leave no gap.
        /// </summary>
        private int FillXLSXColumn(ExportColumn column, IMigrantRange migrantRange, int columnIndex, int rowIndex, Folder folder, Permission folderPermission)
        {
            if (folderViewColumns.Contains(column))
            {
                migrantRange.ResetRowColumn(rowIndex, columnIndex);

                if (column == ExportColumn.FolderModified)
                {
                    // Modified is written as text with a leading apostrophe, so Excel keeps it as
                    // a string rather than a date. A missing date is written as the text of
                    // DateTime.MinValue, the default GetValueOrDefault returns.
                    migrantRange.Value = "'" + folder.Modified.GetValueOrDefault().ToString();
                }
                else if (column == ExportColumn.PermissionBasic)
                {
                    migrantRange.Text = GetColumnValue(column, folder, folderPermission);

                    if (folderPermission.BasicPermissionsBGColor != null)
                    {
                        //Get the color whose background should be changed in Excel
                        System.Windows.Media.Color mediaColor = folderPermission.BasicPermissionsBGColor.Color;
                        // The colour channels of the media colour, alpha included, are copied one
                        // to one into a System.Drawing colour for the cell fill; rows with no
                        // colour keep the default fill.
                        System.Drawing.Color excelActualColor = System.Drawing.Color.FromArgb(mediaColor.A, mediaColor.R, mediaColor.G, mediaColor.B);
                        //convert System.Windows.Media Color to System.Drawing Color And pass it to cell color
                        migrantRange.CellStyle.Color = excelActualColor;
                    }
                }
                else
                {
                    migrantRange.Text = GetColumnValue(column, folder, folderPermission);
                }
                return columnIndex + 1;
            }
            return columnIndex;
        }

        /// <summary>
        /// Account-view cell writer with the same rules, checked against principalViewColumns;
        /// FolderLight.Modified is written through its own ToString.
        /// </summary>
        private int FillXLSXColumn(ExportColumn column, IMigrantRange migrantRange, int columnIndex, int rowIndex, FolderLight folderLight, AccountData accountData)
        {
            if (principalViewColumns.Contains(column))
            {
                migrantRange.ResetRowColumn(rowIndex, columnIndex);

                if (column == ExportColumn.FolderModified)
                {
                    migrantRange.Value = "'" + folderLight.Modified.ToString();
                }
                else if (column == ExportColumn.PermissionBasic)
                {
                    migrantRange.Text = GetColumnValue(column, folderLight, accountData);

                    if (folderLight.BasicPermissionsBGColor != null)
                    {
                        //Get the color whose background should be changed in Excel
                        System.Windows.Media.Color mediaColor = folderLight.BasicPermissionsBGColor.Color;
                        System.Drawing.Color excelActualColor = System.Drawing.Color.FromArgb(mediaColor.A, mediaColor.R, mediaColor.G, mediaColor.B);
                        //convert System.Windows.Media Color to System.Drawing Color And pass it to cell color
                        migrantRange.CellStyle.Color = excelActualColor;
                    }
                }
                else
                {
                    migrantRange.Text = GetColumnValue(column, folderLight, accountData);
                }
                return columnIndex + 1;
            }
            return columnIndex;
        }

        /// <summary>
        /// Maps a column to display text for a folder-view row. A root folder uses the last segment
        /// of its path through DirectoryInfo, so D:\Projects gives Projects, while other folders
        /// use their stored name. Columns without a case return an empty string.
        /// </summary>
        private string GetColumnValue(ExportColumn exportColumn, Folder folder, Permission permission)
        {
            var rslt = string.Empty;
            switch (exportColumn)
            {
                case ExportColumn.FolderName:
                    if (folder.IsRoot)
                    {
                        return new DirectoryInfo(folder.Path).Name;
                    }
                    else
                    {
                        return folder.Name;
                    }
                case ExportColumn.FolderPath:
                    return folder.Path;
                case ExportColumn.FolderOwner:
                    return folder.Owner;
                case ExportColumn.FolderInherited:
                    if (!folder.Inherited)
                    {
                        return "Disabled";
                    }
                    return "Enabled";
                case ExportColumn.FolderModified:
                    return folder.Modified.GetValueOrDefault().ToString();
                case ExportColumn.PathType:
                    return GetPathType(folder);
                case ExportColumn.PrincipalAccountName:
                    return permission.AccountName;
                case ExportColumn.PrincipalDisplayName:
                    return permission.DisplayName;
                case ExportColumn.PrincipalAccountType:
                    return permission.TypeString;
                case ExportColumn.PrincipalParentGroup:
                    return permission.ParentGroupName;
                case ExportColumn.PrincipalSID:
                    return permission.SidString;
                case ExportColumn.PrincipalAccountDisabled:
                    if (!permission.Disabled)
                    {
                        return "No";
                    }
                    return "Yes";
                case ExportColumn.PrincipalDescription:
                    return permission.Description;
                case ExportColumn.PrincipalJobTitle:
                    return permission.JobTitle;
                case ExportColumn.PrincipalManager:
                    return permission.Manager;
                case ExportColumn.PrincipalDepartment:
                    return permission.Department;
                case ExportColumn.PermissionType:
                    return permission.AllowText;
                case ExportColumn.PermissionBasic:
                    return permission.BasicPermissions;
                case ExportColumn.PermissionAdvanced:
                    return permission.AdvancedPermissions;
                case ExportColumn.PermissionAppliesTo:
                    return permission.AppliesToText;
                case ExportColumn.PermissionInherited:
                    if (!permission.IsInherited)
                    {
                        return "No";
                    }
                    return "Yes";
            }
            return rslt;
        }

        /// <summary>
        /// Account-view counterpart that reads from the FolderLight projection and the account.
        /// PathType is decided from the path alone, so a share root is recognised only by the
        /// \\server\share shape. PrincipalParentGroup comes from the folder entry's
        /// ParentGroupPath.
        /// </summary>
        private string GetColumnValue(ExportColumn exportColumn, FolderLight folderLight, AccountData accountData)
        {
            var rslt = string.Empty;
            switch (exportColumn)
            {
                case ExportColumn.FolderName:
                    return folderLight.Name;
                case ExportColumn.FolderPath:
                    return folderLight.Path;
                case ExportColumn.FolderOwner:
                    return folderLight.Owner;
                case ExportColumn.FolderInherited:
                    return folderLight.Inheritance;
                case ExportColumn.FolderModified:
                    return folderLight.Modified.ToString();
                case ExportColumn.PathType:
                    return GetPathType(folderLight.Path, false);
                case ExportColumn.PrincipalAccountName:
                    return accountData.AccountName;
                case ExportColumn.PrincipalDisplayName:
                    return accountData.DisplayName;
                case ExportColumn.PrincipalAccountType:
                    return accountData.TypeString;
                case ExportColumn.PrincipalParentGroup:
                    return folderLight.ParentGroupPath;
                case ExportColumn.PrincipalSID:
                    return accountData.SidValue;
                case ExportColumn.PrincipalAccountDisabled:
                    if (!accountData.Disabled)
                    {
                        return "No";
                    }
                    return "Yes";
                case ExportColumn.PrincipalDescription:
                    return accountData.Description;
                case ExportColumn.PrincipalJobTitle:
                    return accountData.JobTitle;
                case ExportColumn.PrincipalManager:
                    return accountData.Manager;
                case ExportColumn.PrincipalDepartment:
                    return accountData.Department;
                case ExportColumn.PermissionType:
                    return folderLight.AllowText;
                case ExportColumn.PermissionBasic:
                    return folderLight.BasicPermissions;
                case ExportColumn.PermissionAdvanced:
                    return folderLight.AdvancedPermissions;
                case ExportColumn.PermissionAppliesTo:
                    return folderLight.AppliesToText;
                case ExportColumn.PermissionInherited:
                    return folderLight.PermissionInherited;
            }
            return rslt;
        }

        /// <summary>
        /// A folder counts as a share root when it holds at least one share permission; the path
        /// check is the fallback.
        /// </summary>
        private string GetPathType(Folder folder)
        {
            bool hasShareAcl = folder.SharedPermissions != null && folder.SharedPermissions.Count > 0;
            return GetPathType(folder.Path, hasShareAcl);
        }

        /// <summary>
        /// Classifies a path. It is a share root when flagged or exactly \\server\share, and Local
        /// when it starts with a drive letter and a colon, as in C:\Data. Everything else is
        /// Subfolder / UNC, including null or empty paths and deeper UNC paths such as
        /// \\srv\data\x.
        /// </summary>
        private string GetPathType(string path, bool hasShareAcl)
        {
            if (hasShareAcl || IsExactSharePath(path)) return "Share Root";
            if (!string.IsNullOrEmpty(path) && path.Length >= 2 && char.IsLetter(path[0]) && path[1] == ':') return "Local";
            return "Subfolder / UNC";
        }

        /// <summary>
        /// Leading and trailing backslashes are trimmed before splitting, so \\srv\data and
        /// \\srv\data\ both give two segments and match, while \\srv alone or \\srv\data\x do not.
        /// </summary>
        private bool IsExactSharePath(string path)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith("\\\\")) return false;
            return path.Trim('\\').Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).Length == 2;
        }

        /// <summary>
        /// Converts a one-based column number to letters in bijective base 26. 1 gives A. 26 gives
        /// Z: 25 mod 26 is 25, and (26-25)/26 is 0. 28 gives AB: 27 mod 26 is 1 for B, and 27/26 is
        /// 1 for A. Zero or negative input returns an empty string.
        /// </summary>
        private string GetExcelColumnName(int columnNumber)
        {
            var dividend = columnNumber;
            string columnName = string.Empty;
            int modulo;

            while (dividend > 0)
            {
                modulo = (dividend - 1) % 26;
                columnName = Convert.ToChar(65 + modulo) + columnName;
                dividend = (dividend - modulo) / 26;
            }
            return columnName;
        }

        /// <summary>
        /// Pixel width per column. FolderInherited, FolderModified and any other column without a
        /// case get 100.
        /// </summary>
        private int GetExcelColumnWidth(ExportColumn exportColumn)
        {
            switch (exportColumn)
            {
                case ExportColumn.FolderName:
                    return 200;
                case ExportColumn.FolderPath:
                    return 250;
                case ExportColumn.FolderOwner:
                    return 150;
                case ExportColumn.PathType:
                    return 110;
                case ExportColumn.PrincipalAccountName:
                case ExportColumn.PrincipalDisplayName:
                    return 150;
                case ExportColumn.PrincipalParentGroup:
                    return 150;
                case ExportColumn.PrincipalSID:
                    return 150;
                case ExportColumn.PrincipalDescription:
                    return 200;
                case ExportColumn.PrincipalManager:
                case ExportColumn.PrincipalJobTitle:
                case ExportColumn.PrincipalDepartment:
                    return 150;
                case ExportColumn.PrincipalAccountType:
                case ExportColumn.PermissionType:
                    return 64;
                case ExportColumn.PermissionBasic:
                    return 100;
                case ExportColumn.PermissionAdvanced:
                    return 200;
                case ExportColumn.PermissionAppliesTo:
                    return 200;
                case ExportColumn.PermissionInherited:
                    return 80;
            }
            return 100;
        }

        /// <summary>
        /// True while rowIndex fits on a sheet; row 1,048,577 is the first row that forces a new
        /// worksheet.
        /// </summary>
        private bool CheckExcelLimits(int rowIndex)
        {
            if (rowIndex > XLSX_ROW_LIMIT)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A row is exported when the item matches the filter, when there is no filter, or when a
        /// child or child member matches; any other state excludes it.
        /// </summary>
        private bool CheckFilterState(FilterItem.FilterStates filterState)
        {
            return filterState == FilterItem.FilterStates.MeetFilterConditions
                    || filterState == FilterItem.FilterStates.NoFilterConditions
                    || filterState == FilterItem.FilterStates.ChildMeetFilterConditions
                    || filterState == FilterItem.FilterStates.ChildMemberMeetFilterConditions;
        }

        /// <summary>
        /// Streaming applies only to an account-view export without folder view, for a report
        /// stored with a positive id and a known database, when no filter is active, and only for
        /// Excel, CSV, HTML or XML. An account-view PDF always uses the in-memory tree.
        /// </summary>
        private bool IsStreamedAccountView(ExportFormats exportFormat)
        {
            if (!principalView || folderView) return false;              // account view only
            if (reportData == null || reportData.Id <= 0 || string.IsNullOrEmpty(dbLocation)) return false;
            if (IsFilterActive()) return false;                          // in-memory path applies the filter
            return exportFormat == ExportFormats.Excel || exportFormat == ExportFormats.CSV
                || exportFormat == ExportFormats.HTML || exportFormat == ExportFormats.XML;
        }

        private bool IsFilterActive()
        {
            if (callerFilterActive) return true;
            if (_reportProfile is null) return false;
            if (_reportProfile.ShowOnlyChangedFolders) return true;
            // A base filter group counts as active only when it has at least one filter item; an
            // empty group does not.
            return _reportProfile.BaseFilterGroup is not null
                && _reportProfile.BaseFilterGroup.FilterItems is not null
                && _reportProfile.BaseFilterGroup.FilterItems.Count > 0;
        }

        // Streams account-view rows (AccountData/FolderLight projections) from SQLite.
        // One ExportAccountRows scan, joined to AccountData + Folders, ORDER BY principal.
        private bool ExportAccountViewStreamed(ExportFormats exportFormat)
        {
            var rslt = false;
            try
            {
                // dbLocation serves as the connection string. The busy timeout of 10000 lets
                // statements wait while another connection holds a lock.
                exportConn = new SQLiteConnection(dbLocation);
                exportConn.Open();
                exportConn.BusyTimeout = 10000;

                // Order matters here. The cache must exist before BuildExportAccountRows builds
                // Permission objects from it and before StreamAccountRows resolves ids.
                // streamedAccountView is set last, so the writers take the streamed branch only
                // once the temp table and shares are ready.
                exportCache = EnsureAccountCache();
                BuildExportAccountRows();
                LoadStreamedShares();
                streamedAccountView = true;

                switch (exportFormat)
                {
                    case ExportFormats.Excel: rslt = ExportXLSX(); break;
                    case ExportFormats.CSV: rslt = ExportCSV(); break;
                    case ExportFormats.HTML: rslt = ExportHTML(); break;
                    case ExportFormats.XML: rslt = ExportXML(); break;
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Streamed account-view export failed!");
                throw;
            }
            finally
            {
                // Clears the streaming state and closes the connection, also after a failure, so
                // later exports on this instance use the in-memory path again.
                streamedAccountView = false;
                streamedShares = null;
                exportCache = null;
                if (exportConn != null)
                {
                    exportConn.Close();
                    exportConn.Dispose();
                    exportConn = null;
                }
            }
            return rslt;
        }

        // Use the AccountData cache of the report when it is filled;
        // otherwise load the report's accounts from the DB.
        private Cache EnsureAccountCache()
        {
            // Reuses the report's cache when it already holds accounts. Otherwise it loads the
            // report's accounts through exportConn into a fresh cache, blocking on the async
            // loader.
            var cache = reportData._cache;
            if (cache == null || cache.AccountDataCache == null || cache.AccountDataCache.IsEmpty)
            {
                cache = new Cache();
                AccountData.LoadAsync(exportConn, null, reportData.Id, cache).GetAwaiter().GetResult();
            }
            // Builds the map from database id to SID when the cache lacks one; a reused report
            // cache gets its map filled in place. StreamAccountRows resolves every row through
            // this map and then through AccountDataCache, so each account id in the rows must be
            // present in both.
            if (cache.AccountDataIDMapping.Count == 0)
            {
                foreach (var acc in cache.AccountDataCache.Values)
                {
                    cache.AccountDataIDMapping[acc.Id] = acc.SidValue;
                }
            }
            return cache;
        }

        // Materialize the permission list, including group member permissions, into a temp table once.
        private void BuildExportAccountRows()
        {

            // IF NOT EXISTS together with the DELETE below lets this run again on the same
            // connection: the table is created once and emptied on every run.
            using (var create = new SQLiteCommand(
                "CREATE TEMP TABLE IF NOT EXISTS ExportAccountRows (AccountDataId INTEGER, FolderId INTEGER, IsInherited INTEGER, Allow INTEGER, AppliesTo INTEGER, PermissionRights INTEGER, ParentGroupName TEXT);",
                exportConn))
            {
                create.ExecuteNonQuery();
            }

            using (var clear = new SQLiteCommand("DELETE FROM ExportAccountRows;", exportConn))
            {
                clear.ExecuteNonQuery();
            }

            const string insertSql = "INSERT INTO ExportAccountRows (AccountDataId, FolderId, IsInherited, Allow, AppliesTo, PermissionRights, ParentGroupName) VALUES (@AccountDataId, @FolderId, @IsInherited, @Allow, @AppliesTo, @PermissionRights, @ParentGroupName)";

            var counter = 0;
            // All inserts run in one transaction that is committed after the last row. An
            // exception skips Commit, and disposing the uncommitted transaction rolls the inserts
            // back.
            using (var tx = exportConn.BeginTransaction())
            {
                using (var insertCmd = new SQLiteCommand(insertSql, exportConn, tx))
                {
                    var pAcc = insertCmd.Parameters.Add("@AccountDataId", System.Data.DbType.Int32);
                    var pFolder = insertCmd.Parameters.Add("@FolderId", System.Data.DbType.Int32);
                    var pInh = insertCmd.Parameters.Add("@IsInherited", System.Data.DbType.Int32);
                    var pAllow = insertCmd.Parameters.Add("@Allow", System.Data.DbType.Int32);
                    var pApp = insertCmd.Parameters.Add("@AppliesTo", System.Data.DbType.Int32);
                    // Rights are stored as 64-bit integers; WriteAccountRow does the conversion.
                    var pRights = insertCmd.Parameters.Add("@PermissionRights", System.Data.DbType.Int64);
                    var pParent = insertCmd.Parameters.Add("@ParentGroupName", System.Data.DbType.String);

                    // SELECT on a separate connection while inserting through exportConn.
                    using (var conn2 = new SQLiteConnection(dbLocation))
                    {
                        conn2.Open();
                        // Reads all permissions of this report in folder order. Each row is
                        // rebuilt as a Permission, so its group-member permissions are expanded
                        // using the report's nested-member setting.
                        using (var selCmd = new SQLiteCommand(
                            "SELECT Id, FolderId, IsInherited, Allow, AppliesTo, PermissionRights, AccountDataId, ParentGroupName FROM Permission WHERE ReportId = @reportId ORDER BY FolderId", conn2))
                        {
                            selCmd.Parameters.AddWithValue("@reportId", reportData.Id);
                            using (var reader = selCmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    var folderId = Convert.ToInt32(reader["FolderId"]);
                                    var perm = new Permission(reader["Id"], reader["AccountDataId"], reader["IsInherited"],
                                                              reader["Allow"], reader["AppliesTo"], reader["PermissionRights"], reader["ParentGroupName"],
                                                              reportData.GetNestedGroupMembers, exportCache);

                                    WriteAccountRow(insertCmd, pAcc, pFolder, pInh, pAllow, pApp, pRights, pParent,
                                                    perm.AccountData.Id, folderId, perm.IsInherited, perm.Allow, perm.AppliesTo, perm.PermissionRights, perm.ParentGroupName);
                                    // Each group-member permission becomes its own row under the
                                    // same folder, carrying its parent group name, so members
                                    // appear as account rows of their own.
                                    foreach (var ge in perm.GroupMemberPermissions)
                                    {
                                        WriteAccountRow(insertCmd, pAcc, pFolder, pInh, pAllow, pApp, pRights, pParent,
                                                        ge.AccountData.Id, folderId, ge.IsInherited, ge.Allow, ge.AppliesTo, ge.PermissionRights, ge.ParentGroupName);
                                    }

                                    // Cleanup runs on each Permission once its rows are written.
                                    // The token is checked every 2000 source permissions, not
                                    // every written row.
                                    perm.Cleanup();
                                    if (++counter % 2000 == 0)
                                        cancellationToken.ThrowIfCancellationRequested();
                                }
                            }
                        }
                    }
                }
                tx.Commit();
            }
            // The index on account id and folder id is created after the bulk insert and backs the
            // join in StreamAccountRows.
            using (var ix = new SQLiteCommand("CREATE INDEX IF NOT EXISTS ix_ear ON ExportAccountRows(AccountDataId, FolderId);", exportConn))
            {
                ix.ExecuteNonQuery();
            }

        }

        /// <summary>
        /// Sets the reused parameters and runs the insert. Booleans are stored as 1 or 0, and a
        /// null parent group as an empty string.
        /// </summary>
        private void WriteAccountRow(SQLiteCommand cmd, SQLiteParameter pAcc, SQLiteParameter pFolder,
                                     SQLiteParameter pInherited, SQLiteParameter pAllow, SQLiteParameter pApplies,
                                     SQLiteParameter pRights, SQLiteParameter pParent,
                                     int accountDataId, int folderId, bool isInherited, bool allow, int appliesTo, System.Security.AccessControl.FileSystemRights rights, string parentGroup)
        {
            pAcc.Value = accountDataId;
            pFolder.Value = folderId;
            pInherited.Value = isInherited ? 1 : 0;
            pAllow.Value = allow ? 1 : 0;
            pApplies.Value = appliesTo;
            // FileSystemRights is cast to int and then widened, so the stored number is the signed
            // 32-bit value; FullControl is stored as 2032127, and StreamAccountRows reads it back
            // with Convert.ToInt32.
            pRights.Value = (long)(int)rights;
            pParent.Value = parentGroup ?? string.Empty;
            cmd.ExecuteNonQuery();
        }

        // Stream rows ordered by principal; a principal's ChildFolders stay contiguous.
        private IEnumerable<(AccountData accountData, FolderLight fl)> StreamAccountRows()
        {
            // Joins each temp row to its folder and to its account, keeping only accounts of this
            // report. Rows are sorted by display name ignoring case, then by account id so two
            // accounts with the same display name stay apart, then by folder path. ExportXML
            // relies on that order to group rows per principal.
            const string sql = @"
        SELECT r.AccountDataId, r.FolderId, r.IsInherited, r.Allow, r.AppliesTo, r.PermissionRights, r.ParentGroupName,
               f.Name, f.Path, f.Owner, f.Inherited, f.Modified, f.Type, f.ParentFolderID
        FROM ExportAccountRows r
        JOIN Folders f ON r.FolderId = f.Id
        JOIN AccountData a ON r.AccountDataId = a.Id AND a.ReportId = @reportId
        ORDER BY a.DisplayName COLLATE NOCASE, a.Id, f.Path COLLATE NOCASE";

            // The iterator is lazy: the command and reader stay open until the caller's foreach
            // ends or is abandoned, and each new enumeration runs the query again.
            var counter = 0;
            using (var cmd = new SQLiteCommand(sql, exportConn))
            {
                cmd.Parameters.AddWithValue("@reportId", reportData.Id);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var accountId = Convert.ToInt32(reader["AccountDataId"]);
                        // Resolves the stored id to a SID and then to the cached AccountData, so
                        // every row of one account yields the same object.
                        var accountData = exportCache.AccountDataCache[exportCache.AccountDataIDMapping[accountId]];

                        var perm = new Permission(accountData);
                        perm.IsInherited = Convert.ToBoolean(reader["IsInherited"]);
                        // Allow is set only when the column is not NULL; otherwise the value from
                        // the Permission constructor stays.
                        if (!DBNull.Value.Equals(reader["Allow"])) perm.Allow = Convert.ToBoolean(reader["Allow"]);
                        // AppliesTo must fit in a byte; a stored value above 255 would make
                        // Convert.ToByte throw OverflowException.
                        perm.AppliesTo = Convert.ToByte(reader["AppliesTo"]);
                        perm.PermissionRights = (System.Security.AccessControl.FileSystemRights)Convert.ToInt32(reader["PermissionRights"]);
                        perm.ParentGroupName = Convert.ToString(reader["ParentGroupName"]);

                        // The folder is rebuilt from the joined columns, with 0 and an empty
                        // string for the remaining constructor arguments, and it lives only for
                        // this row.
                        var folder = new Folder(reader["FolderId"], reader["Name"], reader["Path"], reader["Modified"], reader["Owner"], reader["Inherited"], reader["Type"],
                                                0, reader["ParentFolderID"], string.Empty);
                        // Mark non-root folders with a shared placeholder parent.
                        if (folder.ParentFolderId.HasValue && folder.ParentFolderId.Value > 0)
                        {
                            folder.ParentFolder = NonRootMarker;
                        }

                        // FolderLight combines the folder and the permission into the row object
                        // that the account-view writers and GetColumnValue read.
                        var fl = new FolderLight(folder, perm);
                        if (++counter % 2000 == 0)
                            cancellationToken.ThrowIfCancellationRequested();

                        // The token is checked every 2000 rows before yielding, so a cancellation
                        // takes effect between rows.
                        yield return (accountData, fl);
                    }
                }
            }
        }

        // Pull all folder-scoped shares from SQLite (Pro). Used by streamed account-view export.
        private void LoadStreamedShares()
        {
            // Without proVersion, streamedShares stays null and HasShareSection returns false
            // anyway, so no share data is read.
            if (!proVersion) return;
            var list = new List<KeyValuePair<string, SharePermission>>();
            // Shares come sorted by folder path ignoring case, then by id, each paired with the
            // path of its folder.
            const string sql = "SELECT s.Id, s.AccountDataId, s.AccessLevel, s.Allow, f.Path FROM SharePermissions s JOIN Folders f ON s.FolderId = f.Id WHERE s.ReportId = @reportId ORDER BY f.Path COLLATE NOCASE, s.Id";
            using (var cmd = new SQLiteCommand(sql, exportConn))
            {
                cmd.Parameters.AddWithValue("@reportId", reportData.Id);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var sp = new SharePermission(reader["Id"], reader["AccountDataId"], reader["AccessLevel"], reader["Allow"], exportCache);
                        list.Add(new KeyValuePair<string, SharePermission>(Convert.ToString(reader["Path"]), sp));
                    }
                }
            }
            streamedShares = list;
        }

        /// <summary>
        /// Yields (folder path, share permission) pairs. They come from the streamed list when one
        /// was loaded, otherwise from every folder of the in-memory tree in depth-first order,
        /// skipping folders without a share list.
        /// </summary>
        private IEnumerable<KeyValuePair<string, SharePermission>> GetAllSharePermissions()
        {
            if (streamedShares != null)
            {
                foreach (var kv in streamedShares) yield return kv;
                yield break;
            }
            if (reportData != null && reportData.FolderTree != null)
            {
                foreach (var root in reportData.FolderTree)
                {
                    foreach (var folder in GetAllFolders(root))
                    {
                        if (folder.SharedPermissions == null) continue;
                        foreach (var sp in folder.SharedPermissions)
                            yield return new KeyValuePair<string, SharePermission>(folder.Path, sp);
                    }
                }
            }
        }

        /// <summary>
        /// True only when proVersion is set and at least one share exists; Any stops at the first
        /// pair it finds.
        /// </summary>
        private bool HasShareSection()
        {
            return proVersion && GetAllSharePermissions().Any();
        }

        /// <summary>
        /// Adds a sheet at the end of the workbook with a styled header row and one row per share
        /// permission, checking the token on each row. Nothing is added when there are no shares.
        /// </summary>
        private void AddSharePermissionsWorksheet(IWorkbook workbook, IStyle headerStyle)
        {
            if (!HasShareSection()) return;

            var ws = workbook.Worksheets.Create();
            ws.Name = "Share Permissions";
            ws.Range[1, 1].Text = "Share Path";
            ws.Range[1, 2].Text = "Principal";
            ws.Range[1, 3].Text = "Access Level";
            ws.Range[1, 4].Text = "Allow/Deny";
            ws.Rows[0].CellStyle = headerStyle;

            // Data starts on row 2, below the header row written above.
            int row = 2;
            foreach (var kvp in GetAllSharePermissions())
            {
                cancellationToken.ThrowIfCancellationRequested();
                ws.Range[row, 1].Text = kvp.Key;
                ws.Range[row, 2].Text = kvp.Value.AccountName;
                ws.Range[row, 3].Text = kvp.Value.AccessText;
                ws.Range[row, 4].Text = kvp.Value.AllowText;
                row++;
            }

            ws.SetColumnWidthInPixels(1, 300);
            ws.SetColumnWidthInPixels(2, 200);
            ws.SetColumnWidthInPixels(3, 100);
            ws.SetColumnWidthInPixels(4, 80);
        }

        /// <summary>
        /// Appends a second HTML table with the share rows, using the same cell escaping as the
        /// main table.
        /// </summary>
        private void WriteShareHTML(StreamWriter streamWriter)
        {
            if (!HasShareSection()) return;

            streamWriter.WriteLine("<h3>Share Permissions</h3>");
            streamWriter.WriteLine("<table>");
            streamWriter.WriteLine("<thead>");
            streamWriter.WriteLine("<tr>");
            streamWriter.WriteLine("<th>" + SpecialHTMLChars("Share Path") + "</th>");
            streamWriter.WriteLine("<th>" + SpecialHTMLChars("Principal") + "</th>");
            streamWriter.WriteLine("<th>" + SpecialHTMLChars("Access Level") + "</th>");
            streamWriter.WriteLine("<th>" + SpecialHTMLChars("Allow/Deny") + "</th>");
            streamWriter.WriteLine("</tr>");
            streamWriter.WriteLine("</thead>");
            streamWriter.WriteLine("<tbody>");

            foreach (var kvp in GetAllSharePermissions())
            {
                cancellationToken.ThrowIfCancellationRequested();
                streamWriter.WriteLine("<tr>");
                streamWriter.WriteLine("<td>" + GetHTMLCellValue(kvp.Key) + "</td>");
                streamWriter.WriteLine("<td>" + GetHTMLCellValue(kvp.Value.AccountName) + "</td>");
                streamWriter.WriteLine("<td>" + GetHTMLCellValue(kvp.Value.AccessText) + "</td>");
                streamWriter.WriteLine("<td>" + GetHTMLCellValue(kvp.Value.AllowText) + "</td>");
                streamWriter.WriteLine("</tr>");
            }

            streamWriter.WriteLine("</tbody>");
            streamWriter.WriteLine("</table>");
        }

        private void WriteShareCSV(StreamWriter streamWriter)
        {
            if (!HasShareSection()) return;

            // The blank line and the title line separate the share section from the main rows. The
            // section has its own four-column header, and its values are written in quotes.
            streamWriter.WriteLine();
            streamWriter.WriteLine("\"Share Permissions\"");
            streamWriter.Write("\"Share Path\"");
            streamWriter.Write(",\"Principal\"");
            streamWriter.Write(",\"Access Level\"");
            streamWriter.Write(",\"Allow/Deny\"");
            streamWriter.WriteLine();

            foreach (var kvp in GetAllSharePermissions())
            {
                cancellationToken.ThrowIfCancellationRequested();
                streamWriter.Write("\"" + kvp.Key + "\"");
                streamWriter.Write(",\"" + kvp.Value.AccountName + "\"");
                streamWriter.Write(",\"" + kvp.Value.AccessText + "\"");
                streamWriter.Write(",\"" + kvp.Value.AllowText + "\"");
                streamWriter.WriteLine();
            }
        }

        /// <summary>
        /// Adds a sharePermissions element as the last child of the existing root. Without a root,
        /// as when no view was exported, nothing is added.
        /// </summary>
        private void AppendShareXML(XDocument doc)
        {
            if (!HasShareSection() || doc.Root == null) return;

            var sharesElement = new XElement("sharePermissions");
            foreach (var kvp in GetAllSharePermissions())
            {
                cancellationToken.ThrowIfCancellationRequested();
                sharesElement.Add(new XElement("share",
                    new XElement("sharepath", kvp.Key),
                    new XElement("principal", kvp.Value.AccountName),
                    new XElement("accesslevel", kvp.Value.AccessText),
                    new XElement("allow", kvp.Value.AllowText)));
            }
            doc.Root.Add(sharesElement);
        }

        /// <summary>
        /// Puts the share table on a new page after the main table, with a bold title near the top
        /// and the table 35 points down. The new page also gets the document's header and footer
        /// templates.
        /// </summary>
        private void AppendSharePDF(Syncfusion.Pdf.PdfDocument doc)
        {
            if (!HasShareSection()) return;

            var page = doc.Pages.Add();
            var titleFont = new Syncfusion.Pdf.Graphics.PdfStandardFont(Syncfusion.Pdf.Graphics.PdfFontFamily.TimesRoman, 14f, Syncfusion.Pdf.Graphics.PdfFontStyle.Bold);
            page.Graphics.DrawString("Share Permissions", titleFont, Syncfusion.Pdf.Graphics.PdfBrushes.Black, new PointF(10, 10));

            var dataTable = new DataTable();
            dataTable.Columns.Add("Share Path");
            dataTable.Columns.Add("Principal");
            dataTable.Columns.Add("Access Level");
            dataTable.Columns.Add("Allow/Deny");

            foreach (var kvp in GetAllSharePermissions())
            {
                cancellationToken.ThrowIfCancellationRequested();
                dataTable.Rows.Add(kvp.Key, kvp.Value.AccountName, kvp.Value.AccessText, kvp.Value.AllowText);
            }

            var pdfGrid = new Syncfusion.Pdf.Tables.PdfLightTable();
            pdfGrid.DataSource = dataTable;
            pdfGrid.ApplyBuiltinStyle(Syncfusion.Pdf.PdfLightTableBuiltinStyle.MediumShading1Accent5);
            pdfGrid.Style.ShowHeader = true;
            pdfGrid.Draw(page, new PointF(10, 35));
        }
    }
}
