/*
 * Runs one stored scheduled task from the command line. It loads the task and its profile from the
 * database, audits the profile's selected directories in parallel, and then either compares the
 * new report with the profile's previous one or exports it, emailing the result. DoTaskAsync
 * drives the run. StartAudit fills SelectedProfile and SelectedReport, which CompareReportAsync,
 * ExportChangeReport and ExportReport then read, so the audit must come first. Steps return 0 for
 * success and 100 for failure. Error text, recipients and the export path build up in fields until
 * SaveTaskHistory writes them as one history row.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NTFSPermissionsAuditor.Core;
using NTFSPermissionsAuditor.Database;
using NTFSPermissionsAuditor.Export;
using NTFSPermissionsAuditor.Models;
using NTFSPermissionsAuditor.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace NTFSPermissionsAuditor.ViewModels
{
    /// <summary>
    /// Viewmodel handling task executed with commandline parameters.
    /// </summary>
    public class CmdViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        private readonly NTFSPermissionsAuditor.Core.ReportComparator _compare;
        private readonly UserSettingsHelper _settings;
        private readonly ExportGenerator _export;
        private readonly SQLiteDbContext _db;
        private readonly ILogger<CmdViewModel> _log;
        private readonly ILogger<NTFSPermissionsAuditor.Core.Generator> _logGenerator;
        private readonly NTFSPermissionsAuditor.Core.PrincipalViewGenerator _principalViewGenerator;

        /// <summary>
        /// Assembly version string, added to the comparison-failure email so a failed run can be
        /// matched to the build that produced it.
        /// </summary>
        private readonly string _appVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        private System.Threading.CancellationTokenSource tokenSource;
        /// <summary>
        /// Passed to the export generator's Init and InitChanges calls as their cancellation token.
        /// </summary>
        private System.Threading.CancellationToken token;
        /// <summary>
        /// Set by StartAudit and read later for export settings, filter checks and email text.
        /// </summary>
        private Models.Profile SelectedProfile;
        /// <summary>
        /// Report for the current run. In streaming mode it may be replaced by a copy reloaded from
        /// the database, so never keep an older reference to it.
        /// </summary>
        private Models.Report SelectedReport;
        /// <summary>
        /// Filled by CompareReportAsync and read by ExportChangeReport, which copies it with ToList
        /// before export.
        /// </summary>
        private ObservableRangeCollection<Models.ReportChanges> ChangeReport;
        /// <summary>
        /// One task per selected root directory. It stays null if StartAudit fails before the tasks
        /// are created, and DoTaskAsync checks that before comparing or exporting.
        /// </summary>
        private ConcurrentBag<Task<Models.Folder>> tasks;
        /// <summary>
        /// Keeps the principal tree from being built and appended twice if ExportReport runs more
        /// than once on this instance.
        /// </summary>
        private bool principalViewPrepared;

        /// <summary>
        /// Matched against Task.ExportMode to choose folder-oriented or account-oriented export and
        /// file name.
        /// </summary>
        private readonly int EXPORT_MODE_FOLDERS = 1;
        private readonly int EXPORT_MODE_USERS = 2;

        private string emailSubject = "";
        /// <summary>
        /// Built up by ProcessEmailVariables, which appends to its current value, then sent as the
        /// audit email body.
        /// </summary>
        private string emailBody = "";
        /// <summary>
        /// Passed directly to SQLiteConnection and to the report load and streaming save calls, so
        /// it must be a usable SQLite connection string.
        /// </summary>
        private string DBLocation;

        /// <summary>
        /// Collects error messages from every stage. SaveTaskHistory stores the whole text in the
        /// history row's Errors field.
        /// </summary>
        private StringBuilder errorSB = new StringBuilder();
        private Models.Task SelectedTask;
        private DateTime startTime;
        /// <summary>
        /// Set only after a successful send, so a failed or skipped email leaves it empty in the
        /// history row.
        /// </summary>
        private string emailsSentTo = string.Empty;
        /// <summary>
        /// Set only when an export succeeds, so failed runs record an empty export path.
        /// </summary>
        private string auditExport = string.Empty;

        /// <summary>
        /// Instantiates a new work view model.
        /// </summary>
        public CmdViewModel(SQLiteDbContext dbContext, ILogger<CmdViewModel> logger,
            NTFSPermissionsAuditor.Core.ReportComparator reportComparator, UserSettingsHelper userSettings, ExportGenerator exportGenerator, NTFSPermissionsAuditor.Core.PrincipalViewGenerator principalViewGenerator,
            ILogger<NTFSPermissionsAuditor.Core.Generator> generatorLogger)
        {
            // The constructor only stores its dependencies. All work starts in DoTaskAsync.
            _log = logger;
            _db = dbContext;
            _compare = reportComparator;
            _settings = userSettings;
            _export = exportGenerator;
            _principalViewGenerator = principalViewGenerator;
            _logGenerator = generatorLogger;
        }

        /// <summary>
        /// Executes the specified task.
        /// </summary>
        /// <param name="taskId">The identifier of the task.</param>
        /// <param name="dbLocation">The database location.</param>
        /// <param name="adPwd">The AD password provided by Task Run UI (not persisted in database).</param>
        public async System.Threading.Tasks.Task<int> DoTaskAsync(int taskId, string dbLocation, string adPwd)
        {
            // Returns 100 when the task or its profile is missing or the audit fails. Otherwise it
            // returns the result of the compare or export step.
            Console.WriteLine("**Starting task with id = " + taskId + "**");
            startTime = DateTime.Now;
            DBLocation = dbLocation;

            // Looks the task up by primary key. An unknown id returns 100 before SaveTaskHistory,
            // so no history row is written for it.
            Models.Task task = _db.Tasks.Where(x => x.Id == taskId).FirstOrDefault();
            if (task == null)
            {
                _log.LogDebug("The task by ID=" + taskId + " cannot be found in the database.");
                Console.WriteLine("FAILED!");
                Console.WriteLine("Error:" + "The task by ID=" + taskId + " cannot be found in the database.");
                return 100;
            }

            SelectedTask = task;
            // Loaded with AsNoTracking, so later in-memory changes such as CmdPassword and the
            // split exclusion lists are not tracked and are not written back when SaveTaskHistory
            // calls SaveChanges.
            Models.Profile selectedProfile = _db.Profiles
                .AsNoTracking()
                .Include(x => x.Directories)
                .Include(x => x.ExcludedItems)
                .Include(x => x.BaseFilterGroup)
                .Include(x => x.BaseFilterGroup.FilterItems)
                .Where(x => x.Id == task.ProfileId)
                .FirstOrDefault();

            // Use AD password from Task Run UI if provided (not persisted in database)
            if (!string.IsNullOrEmpty(adPwd) && selectedProfile != null)
            {
                // Task has AD password from UI - use it for this execution
                selectedProfile.CmdPassword = adPwd;
            }

            // A missing profile also returns before SaveTaskHistory, so no history row is written
            // for this case either.
            if (selectedProfile == null)
            {
                _log.LogDebug("The profile by ID=" + task.ProfileId + " cannot be found in the database.");
                Console.WriteLine("FAILED!");
                Console.WriteLine("Error: The profile by ID=" + task.ProfileId + " cannot be found in the database.");
                return 100;
            }

            _log.LogDebug("--Audit start.");
            Console.WriteLine("--Audit start.");
            // StartAudit sets SelectedProfile, SelectedReport and tasks, which both branches below
            // depend on.
            int auditStatus = await this.StartAudit(selectedProfile);
            int res = auditStatus;
            // Compare or export runs only after a successful audit. A failed audit still falls
            // through to SaveTaskHistory with its error text.
            if (auditStatus == 0 && tasks != null)
            {
                _log.LogInformation("--Audit end.");
                if (task.TaskMode == Enums.TaskMode.ChangeMode)//Compare
                {
                    _log.LogInformation("--Compare start.");
                    //Compare audit results with the last audit saved.
                    int lastReportId = -1;
                    // Newest report of the same profile by ReportCreated, excluding
                    // SelectedReport's own Id. For example, if reports 5 and 9 exist, 9 is newer,
                    // and the current report is 12, the comparison runs 9 against 12.
                    Models.Report lastReport = _db.Reports
                        .AsNoTracking()
                        .Where(x => x.ProfileId == selectedProfile.Id && x.Id != SelectedReport.Id)
                        .OrderByDescending(x => x.ReportCreated)
                        .FirstOrDefault();
                    if (lastReport != null)
                        lastReportId = lastReport.Id;
                    // If there's no previous report to compare against, the current
                    // report serves as both sides of the comparison.
                    if (lastReportId == -1)
                        lastReportId = SelectedReport.Id;
                    // The comparison step also exports and emails, so its result replaces the
                    // audit status.
                    res = await CompareReportAsync(lastReportId, SelectedReport.Id, task);
                }
                else //Export
                {
                    _log.LogInformation("--Export start.");
                    // Uses the task's stored mode, format and folder. The file name is generated
                    // inside ExportReport.
                    auditStatus = await this.ExportScheduleReport(task.ExportMode, task.ExportFormat, task.ExportPath, task); //Export audit results.
                    res = auditStatus;
                }
            }
            // Reached for successful, failed-audit, compare and export runs alike once the task
            // and profile have been found.
            SaveTaskHistory();
            return res;
        }

        /// <summary>
        /// Starts the audit to NTFS directory.
        /// </summary>
        /// <param name="profile">Profile used for audit generating.</param>
        private async System.Threading.Tasks.Task<int> StartAudit(Models.Profile profile)
        {
            // Builds a new report for the profile, checks there is something to audit, starts one
            // generator task per selected directory, and assembles or saves the results. Returns 0
            // on success and 100 on any handled failure.
            Console.WriteLine("StartTime: " + DateTime.Now.ToString("HH:mm:ss"));

            SelectedProfile = profile;
            // Starts from a fresh report on each call, marked Running until the streaming save or
            // the export takes over.
            SelectedReport = new Models.Report();
            SelectedReport.Profile = SelectedProfile;
            SelectedReport.State = Models.Report.ReportState.Running;

            // Generator errors reported through this callback go to the console only. They are not
            // added to errorSB.
            Action<Utils.ErrorLog> errorCallback = x =>
            {
                Console.WriteLine($"{x.Type}: {x.Message}");
            };

            // Split excluded items: directories/files go to ExcludedDirectories, accounts to ExcludedAccounts
            SelectedProfile.ExcludedDirectories = new ObservableCollection<Models.ExcludeItem>(
                SelectedProfile.ExcludedItems.Where(x =>
                    x.Type != Models.ExcludeItem.ExcludeType.PrincipalAccountName &&
                    x.Type != Models.ExcludeItem.ExcludeType.AccountNameContains).ToList());
            // The two filters are exact complements, so each excluded item ends up in exactly one
            // of the two lists.
            SelectedProfile.ExcludedAccounts = new ObservableCollection<Models.ExcludeItem>(
                SelectedProfile.ExcludedItems.Where(x =>
                    x.Type == Models.ExcludeItem.ExcludeType.PrincipalAccountName ||
                    x.Type == Models.ExcludeItem.ExcludeType.AccountNameContains).ToList());

            // If enabling the privileges fails, the error is logged and the audit still runs
            // without them.
            if (SelectedProfile.EnablePrivilege)
            {
                try
                {
                    WindowsAPI.EnablePrivilege(WindowsAPI.SecurityEntity.SE_BACKUP_NAME);
                    WindowsAPI.EnablePrivilege(WindowsAPI.SecurityEntity.SE_RESTORE_NAME);
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Could not enable privileges.");
                    Console.WriteLine($"Could not enable privileges:" + ex.Message);
                }
            }

            // Checked before any streaming save begins, so a profile with no ticked directory
            // never creates a report row.
            if (!SelectedProfile.Directories.Any(i => i.IsSelected))
            {
                string errorMsg = $"No directories are selected in profile '{SelectedProfile.Name}'. " +
                                  "Open the profile, tick the checkboxes next to each target directory, and save.";
                _log.LogError(errorMsg);
                errorSB.AppendLine(errorMsg);
                Console.WriteLine("FAILED!");
                Console.WriteLine("Error: " + errorMsg);
                return 100;
            }

            // Servers can enable streaming save so the full audit never has to be
            // held in memory at once. When disabled, the in-memory path is used.
            bool streaming = _settings.AutoSaveReports;

            // Begin the streaming save (creates the Report row) before the audit tasks
            // start so each scanned folder can be persisted as it is produced.
            if (streaming)
            {
                // State is set to Saving before the row is created, so the saved report records
                // that it is being written.
                try
                {
                    SelectedReport.State = Models.Report.ReportState.Saving;
                    // A failure here returns 100 before any audit task starts, so nothing needs to
                    // be aborted.
                    SelectedReport.BeginStreamingSave(DBLocation);
                }
                catch (Exception exb)
                {
                    _log.LogError(exb, "Failed to begin streaming save");
                    errorSB.AppendLine(exb.Message);
                    Console.WriteLine("FAILED!");
                    Console.WriteLine("Error: " + exb.Message);
                    return 100;
                }
            }

            tasks = new ConcurrentBag<Task<Models.Folder>>();
            // Directories start in path order, but the tasks run concurrently and can finish in
            // any order.
            foreach (Models.DirectoryItem dirItemInfo in SelectedProfile.Directories.Where(i => i.IsSelected).OrderBy(dir => dir.DirectoryPath))
            {
                Alphaleonis.Win32.Filesystem.DirectoryInfo rootDirInfo = new Alphaleonis.Win32.Filesystem.DirectoryInfo(PathUtils.AddSeparators(dirItemInfo.DirectoryPath));
                // Each task builds its own Generator but shares SelectedProfile, SelectedReport
                // and the error callback with the others. StartNew schedules the task on the
                // thread pool.
                Task<Models.Folder> task = Task.Factory.StartNew<Models.Folder>(() =>
                {
                    return new NTFSPermissionsAuditor.Core.Generator(_logGenerator, _settings, SelectedProfile, errorCallback, SelectedReport)
                    {
                        Streaming = streaming
                    }.AuditRootDirectory(rootDirInfo);
                });
                tasks.Add(task);
            }
            try
            {
                // If any audit task faults or is cancelled, the await throws and control moves to
                // the catch blocks below.
                await Task.WhenAll(tasks);
                if (streaming)
                {
                    Console.WriteLine("Saving...");
                    // Complete the streaming save (totals + Done state): the report
                    // now lives in the database.
                    SelectedReport.FinishStreamingSave(Models.Report.ReportState.Done);
                    _log.LogDebug($"Report saved: Id = {SelectedReport.Id}");
                    Console.WriteLine($"Report saved: Id = {SelectedReport.Id}");

                    // Only the account-view export can run straight from the database, so only
                    // that case skips rebuilding the in-memory tree.
                    if (IsStreamedAccountViewExport())
                    {
                        // Account-view export is served from the database - no need to
                        // reload the full report. Keep the include-nested-groups flag on
                        // SelectedReport so the export honours it.
                        _log.LogDebug("Streamed account-view export - skipping full report reload.");
                        // The nested-group flag is copied from the profile because the export
                        // reads it from the report.
                        SelectedReport.GetNestedGroupMembers = SelectedProfile.GetNestedGroupMembers;
                    }
                    else
                    {
                        // Need the assembled tree for the export - reload it from the database.
                        // Preserve the live Profile reference.
                        Models.Profile reportProfile = SelectedProfile;
                        // Replaces SelectedReport with a copy loaded from the database. Later
                        // exports and emails read FolderTree from this object.
                        SelectedReport = await Models.Report.LoadAsync(SelectedReport.Id, DBLocation);
                        SelectedReport.Profile = reportProfile;

                        // Re-applies the profile's folder filter groups to each top folder of the
                        // reloaded tree. This is skipped when the profile defines none.
                        List<Filters.FilterLinkGroup> folderFilterGroups = NTFSPermissionsAuditor.Core.Generator.BuildProfileFilterGroups(SelectedProfile);
                        if (folderFilterGroups != null && folderFilterGroups.Count > 0)
                        {
                            foreach (Models.Folder topFolder in SelectedReport.FolderTree)
                            {
                                Filters.FilterItem.GetFilterState(topFolder, folderFilterGroups, true);
                            }
                        }
                    }
                }
                else
                {
                    // In-memory path: inserts each completed root result at its sorted position
                    // using FolderNodeComparer, so the order of FolderTree does not depend on
                    // which task finished first.
                    Models.Folder.FolderNodeComparer comparer = new Models.Folder.FolderNodeComparer();
                    foreach (Task<Models.Folder> task in tasks)
                    {
                        if (!task.IsCanceled && !task.IsFaulted && task.Result != null)
                        {
                            CollectionUtils.InsertSorted(SelectedReport.FolderTree, task.Result, comparer);
                        }
                    }
                }
                // Success code. DoTaskAsync also needs tasks to be non-null before continuing.
                return 0;
            }
            catch (AggregateException audEx)
            {
                // The partial report is removed before the error is reported, so callers never see
                // a half-written report.
                if (streaming)
                {
                    // Remove the partial report so a failed run never leaves a half-built
                    // report in the database.
                    SelectedReport.AbortStreamingSave();
                }
                // Top-level inner exceptions overwrite msg, while nested ones are appended with ";
                // ". For example, top-level errors "A" then "B" leave "B", and one nested group
                // with "X" and "Y" leaves "X; Y; ".
                string msg = String.Empty;
                foreach (var innerEx in audEx.InnerExceptions)
                {
                    if (innerEx is TaskCanceledException)
                    {
                        _log.LogError(innerEx, "TaskCanceledException: Task " + ((TaskCanceledException)innerEx).Task.Id);
                        msg = innerEx.Message;
                    }
                    else if (innerEx is AggregateException)
                    {
                        foreach (var inner in ((AggregateException)innerEx).InnerExceptions)
                        {
                            if (inner is TaskCanceledException)
                                _log.LogError(inner, "TaskCanceledException: Task " + ((TaskCanceledException)inner).Task.Id);
                            else
                                _log.LogError(inner, "Exception: " + inner.GetType().Name);
                            msg = msg + inner.Message + "; ";
                        }
                    }
                    else
                    {
                        _log.LogError(innerEx, "Exception: " + innerEx.GetType().Name);
                        msg = innerEx.Message;
                    }
                }
                // Only the combined message goes into errorSB. Full exception details go to the
                // log.
                errorSB.AppendLine(msg);
                Console.WriteLine("FAILED!");
                Console.WriteLine("Error:" + msg);
                return 100;
            }
            catch (Exception ex)
            {
                // Catches any other failure, including cancellation and errors in the streaming
                // save, reload or tree assembly.
                if (streaming)
                {
                    // Remove the partial report so a failed run never leaves a half-built
                    // report in the database.
                    SelectedReport.AbortStreamingSave();
                }
                // Logs the exception type name so failures in the audit and in the save can be
                // told apart.
                _log.LogError(ex, "Audit/Save failed: " + ex.GetType().Name);
                errorSB.AppendLine(ex.Message);
                Console.WriteLine("FAILED!");
                Console.WriteLine("Error: " + ex.Message);
                return 100;
            }
            finally
            {
                // Runs on both success and failure, so the console always shows the end time.
                Console.WriteLine("EndTime: " + DateTime.Now.ToString("HH:mm:ss"));
            }
        }

        /// <summary>
        /// Loads both reports, builds the change list, and then either exports it with an email,
        /// sends a no-change email, or sends a failure email. Returns the export code, 0, or 100.
        /// </summary>
        private async System.Threading.Tasks.Task<int> CompareReportAsync(int firstId, int secondId, Models.Task task = null)
        {
            // Validate that report 1 exists
            Models.Report report1Check = _db.Reports.AsNoTracking().Include(x => x.Profile).FirstOrDefault(x => x.Id == firstId);
            if (report1Check == null)
            {
                throw new ArgumentException($"Report with ID {firstId} not found");
            }

            // The change list is reset on each call, so earlier comparisons never leak into this
            // export.
            ChangeReport = null;
            ChangeReport = new ObservableRangeCollection<Models.ReportChanges>();
            string firstReportCreated = string.Empty;
            string secondReportCreated = string.Empty;
            int res = 0;
            string errorMessage = string.Empty;

            try
            {
                // Both reports are loaded in full from the database. When DoTaskAsync found no
                // earlier report, both ids are the same and one report is loaded twice.
                Models.Report firstReport = await Models.Report.LoadAsync(firstId, DBLocation);
                Models.Report secondReport = await Models.Report.LoadAsync(secondId, DBLocation);

                // Validate reports were loaded successfully
                if (firstReport == null)
                {
                    throw new ArgumentException($"Failed to load first report with ID {firstId}");
                }
                if (secondReport == null)
                {
                    throw new ArgumentException($"Failed to load second report with ID {secondId}");
                }

                // Validate reports have folder trees
                if (firstReport.FolderTree == null || !firstReport.FolderTree.Any())
                {
                    throw new InvalidOperationException($"First report (ID: {firstId}) has no folder structure");
                }
                if (secondReport.FolderTree == null || !secondReport.FolderTree.Any())
                {
                    throw new InvalidOperationException($"Second report (ID: {secondId}) has no folder structure");
                }

                firstReportCreated = firstReport.ReportCreated.ToString();
                secondReportCreated = secondReport.ReportCreated.ToString();

                // The comparator works on the two fully loaded reports. Its change list is copied
                // into ChangeReport before either report is cleaned up.
                var changes = await _compare.CompareAsync(firstReport, secondReport);
                ChangeReport.AddRange(changes, false);

                // Release both reports' data once the change list is built.
                firstReport.Cleanup();
                secondReport.Cleanup();
                firstReport = null;
                secondReport = null;
            }
            catch (Exception cmpEx)
            {
                errorSB.AppendLine(cmpEx.Message);
                _log.LogError(cmpEx, "Report comparisons failed!");
                Console.WriteLine($"Report comparisons failed: " + cmpEx.Message);
                // A non-empty errorMessage is what selects the failure branch in the finally
                // block.
                errorMessage = cmpEx.Message;
            }
            finally
            {
                _log.LogInformation("--Compare end.");
                // The export and emails run in finally, after the comparison has either succeeded
                // or been caught.
                if (string.IsNullOrEmpty(errorMessage))
                {
                    string addEmailInfo = "The following reports were compared:\n  Previous - " + firstReportCreated + "\n  Current - " + secondReportCreated;
                    // If there are changes, the export step decides the result code. With no
                    // changes the result stays 0.
                    if (ChangeReport.Count > 0)
                    {
                        _log.LogInformation("--Export start.");
                        res = await ExportChangeReport(task.ExportFormat, task, addEmailInfo);
                    }
                    else
                    {
                        // When EmailIfHaveChanges is set, a comparison with no changes sends no
                        // email at all.
                        if (!task.EmailIfHaveChanges)
                        {
                            // Reports identical - no changes detected
                            string emailSubject = task.Name + " task complete";
                            string emailBody = "No differences were found for profile '" + SelectedProfile.Name + "' after comparing audit results\n" + addEmailInfo;
                            _log.LogInformation("--Email start.");
                            NTFSPermissionsAuditor.Utils.EmailHelper.SendEmail(_settings.GetEmailSettings(), task.EmailTo, task.EmailCc, emailSubject, emailBody);
                            _log.LogInformation("--Email end.");
                        }
                        _log.LogInformation("--Close app.");
                    }
                }
                else
                {
                    string errorEmailSubject = "ACTION REQUIRED: " + task.Name + " Task Failed - Needs Investigation";
                    // Falls back to a warning text when no profile is set, so the failure email
                    // can still be built.
                    string profileInfo = SelectedProfile != null ? $"profile '{SelectedProfile.Name}'" : "profile (WARNING: Profile not found in database!)";
                    string errorEmailBody = $"Comparison of audit results for {profileInfo} failed with error message: '{errorMessage}'\n" +
                        "The following reports were compared:\n  Previous - " + firstReportCreated + "\n  Current - " + secondReportCreated + "\n" +
                        "Application version: " + _appVersion;
                    _log.LogInformation("--Email start.");
                    NTFSPermissionsAuditor.Utils.EmailHelper.SendEmail(_settings.GetEmailSettings(), task.EmailTo, task.EmailCc, errorEmailSubject, errorEmailBody);
                    _log.LogInformation("--Email end.");
                    _log.LogInformation("--Close app.");
                    // Any comparison failure ends the run with 100, even after the failure email
                    // has been sent.
                    res = 100;
                }
            }
            return res;
        }

        /// <summary>
        /// Writes ChangeReport to a file named ChangeReport_ plus a 14-digit yyyyMMddHHmmss
        /// timestamp in the task's export folder. If recipients are set, it emails the file.
        /// Returns 0 or 100.
        /// </summary>
        private async System.Threading.Tasks.Task<int> ExportChangeReport(ExportFormats exportFormat, Models.Task task = null, string addEmailInfo = null)
        {
            string savePath = string.Empty;

            string extension = string.Empty;
            string filename = string.Empty;

            // Any format not listed leaves the extension empty, so the file name ends with a bare
            // dot.
            switch (exportFormat)
            {
                case ExportFormats.Excel:
                    extension = "xlsx";
                    break;
                case ExportFormats.HTML:
                    extension = "html";
                    break;
                case ExportFormats.CSV:
                    extension = "csv";
                    break;
                case ExportFormats.XML:
                    extension = "xml";
                    break;
                case ExportFormats.PDF:
                    extension = "pdf";
                    break;
            }
            string exportFolder = task.ExportPath;
            // Makes sure the folder ends with a backslash. For example, "D:\Exports" becomes
            // "D:\Exports\" before the file name is added.
            if (!(exportFolder.EndsWith("\\")))
            {
                exportFolder = exportFolder + "\\";
            }
            filename = "ChangeReport_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "." + extension;
            savePath = exportFolder + filename;

            bool exported = false;
            try
            {
                // Hands the export generator a copied list together with the target path.
                _export.InitChanges(ChangeReport.ToList(), savePath, token, true);
                exported = _export.ExportChangeReport(exportFormat);
                // The return value is fixed here, but the finally block below still runs and does
                // the emailing. Email failures therefore never change the result.
                return exported ? 0 : 100;
            }
            catch (AggregateException exportEx)
            {
                // Inner exceptions are logged one level deep. Only the outer message goes into
                // errorSB.
                errorSB.AppendLine(exportEx.Message);
                foreach (var innerEx in exportEx.InnerExceptions)
                {
                    if (innerEx is TaskCanceledException)
                        _log.LogError(innerEx, "TaskCanceledException: Task " + ((TaskCanceledException)innerEx).Task.Id);
                    else if (innerEx is AggregateException)
                    {
                        foreach (var inner in ((AggregateException)innerEx).InnerExceptions)
                        {
                            if (inner is TaskCanceledException)
                                _log.LogError(inner, "TaskCanceledException: Task " + ((TaskCanceledException)inner).Task.Id);
                            else
                                _log.LogError(inner, "Exception: " + inner.GetType().Name);
                        }
                    }
                    else
                    {
                        _log.LogError(innerEx, "Exception: " + innerEx.GetType().Name);
                    }
                }
                return 100;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Change report export failed");
                errorSB.AppendLine(ex.Message);
                Console.WriteLine("FAILED!");
                Console.WriteLine("Change report export failed:" + ex.Message);
                return 100;
            }
            finally
            {
                // Email is attempted only after a successful export, because it needs the file as
                // an attachment.
                if (exported)
                {
                    _log.LogInformation("--Export end. File - " + savePath);
                    auditExport = savePath;
                    // With no primary recipient, no email is sent even if a CC address is set.
                    if (string.IsNullOrEmpty(task.EmailTo))
                    {
                        // No email addresses - export only.
                        _log.LogInformation("--Close app.");
                    }
                    else
                    {
                        // Send report results to specified email recipients.
                        _log.LogInformation("--Email start.");
                        string messageBody = "Differences have been found after comparing audit results to profile '" + SelectedProfile.Name + "'.\n" + addEmailInfo + "\nSee a detailed overview of the changes in the attachment.";
                        Stream stream = null;
                        try
                        {
                            // Opens the exported file to attach it. The stream is disposed in the
                            // inner finally whether or not sending succeeds.
                            stream = new FileStream(savePath, FileMode.Open);
                            if (NTFSPermissionsAuditor.Utils.EmailHelper.SendEmail(_settings.GetEmailSettings(), task.EmailTo, task.EmailCc, task.Name + " task complete", messageBody, stream, filename))
                            {
                                // The recipient list is recorded only when SendEmail reports
                                // success.
                                emailsSentTo = task.EmailTo;
                                _log.LogInformation("--Email end.");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Email errors are recorded in errorSB but do not change the return
                            // code.
                            errorSB.AppendLine(ex.Message);
                            _log.LogError(ex, "Unexpected error while reading attachment file and sending email.");
                        }
                        finally
                        {
                            if (stream != null)
                                stream.Dispose();
                        }
                        _log.LogInformation("--Close app.");
                    }
                }
            }
        }

        /// <summary>
        /// Exports the audit to file (selected file format) and optionally send the export to recipients via an email.
        /// </summary>
        /// <param name="exportMode">The export mode (folders or users)</param>
        /// <param name="exportFormat">Format for the exported report.</param>
        /// <param name="savePath">Where the report should be saved to.</param>
        /// <param name="task">Related task that started the export</param>
        public async System.Threading.Tasks.Task<int> ExportScheduleReport(int exportMode, ExportFormats exportFormat, string savePath, Models.Task task)
        {
            // Schedule entry point. It delegates directly, so DoTaskAsync and ExportReport use the
            // same export path.
            return await this.ExportReport(exportMode, exportFormat, savePath, task);
        }

        /// <summary>
        /// A streamed export can be produced without the fully assembled in-memory
        /// report tree when:
        /// - streaming save is enabled AND
        /// - the task is not a compare task AND
        /// - the export of the task's mode and format is eligible for streaming.
        /// </summary>
        private bool IsStreamedAccountViewExport()
        {
            // Returns false while no task is selected. All four conditions must hold for the
            // export to skip reloading the full report.
            return SelectedTask != null
                && _settings.AutoSaveReports
                && SelectedTask.TaskMode != Enums.TaskMode.ChangeMode
                && IsStreamedAccountViewEligible(SelectedTask.ExportMode, SelectedTask.ExportFormat);
        }

        /// <summary>
        /// Returns whether an export of the given mode+format can be produced via the
        /// streamed (database-backed) path.
        /// </summary>
        private bool IsStreamedAccountViewEligible(int exportMode, ExportFormats exportFormat)
        {
            // NIS2 compliance reports are built from the in-memory folder tree,
            // so they must not take the streamed path.
            return exportMode == EXPORT_MODE_USERS
                && exportFormat != ExportFormats.PDF
                && exportFormat != ExportFormats.NIS2ComplianceReport
                && !IsProfileFilterActive(SelectedProfile);
        }

        /// <summary>
        /// True when the profile would need the enforced base directory filter to be
        /// applied (incompatible with streamed report generation).
        /// </summary>
        private bool IsProfileFilterActive(Models.Profile profile)
        {
            // A null profile counts as having no filter, which allows the streamed path.
            if (profile == null)
                return false;
            // ShowOnlyChangedFolders on its own is enough to count as an active filter.
            if (profile.ShowOnlyChangedFolders)
                return true;
            // Any base filter item counts as an active filter, whatever its content.
            return profile.BaseFilterGroup != null
                && profile.BaseFilterGroup.FilterItems != null
                && profile.BaseFilterGroup.FilterItems.Count > 0;
        }

        /// <summary>
        /// Reads the root (top-level) folder's OwnerEmail of a saved report from the
        /// database. Returns null when no folder exists, the owner is not set or the
        /// read fails.
        /// </summary>
        private string GetRootOwnerEmail(int reportId)
        {
            // Opens its own short-lived SQLite connection instead of using the EF context, and
            // turns every failure into null after logging it.
            try
            {
                using var conn = new SQLiteConnection(DBLocation);
                conn.Open();
                // When a report has more than one root folder, LIMIT 1 without ORDER BY returns
                // whichever root row SQLite yields first.
                using var cmd = new SQLiteCommand(
                    "SELECT OwnerEmail FROM Folders WHERE ReportId = @reportId AND ParentFolderID IS NULL LIMIT 1",
                    conn);
                cmd.Parameters.AddWithValue("@reportId", reportId);
                object result = cmd.ExecuteScalar();
                // An empty result and a NULL OwnerEmail both come back as null, which tells the
                // caller to keep its existing recipients.
                if (result == null || result == DBNull.Value)
                    return null;
                return Convert.ToString(result);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to read root-owner email for report " + reportId);
                return null;
            }
        }

        /// <summary>
        /// Exports the audit to file (selected file format) and optionally send the export to recipients via an email.
        /// </summary>
        /// <param name="exportMode">The export mode (folders or users)</param>
        /// <param name="exportFormat">Format for the exported report.</param>
        /// <param name="savePathCmd">Export path from cmdline arguments.</param>
        /// <param name="task">Related task that started the export</param>
        private async System.Threading.Tasks.Task<int> ExportReport(int exportMode, ExportFormats exportFormat, string savePathCmd = "", Models.Task task = null)
        {
            // Writes the audit to a file named by export mode and timestamp, then emails it to the
            // task recipients or to the root folder owner. Returns 0 or 100.
            _log.LogInformation($"Export: {exportMode} {exportFormat} {savePathCmd}");
            // Recomputed from the arguments rather than the selected task, because this method
            // receives mode and format directly.
            bool streamedEligible = IsStreamedAccountViewEligible(exportMode, exportFormat)
                && _settings.AutoSaveReports;

            // The account tree is built in memory only for account-mode exports that cannot be
            // served from the database, and only once per instance.
            if (exportMode == EXPORT_MODE_USERS && !principalViewPrepared && !streamedEligible)
            {
                // The principal view is derived from the folder tree currently held in
                // SelectedReport, so the audit or reload must already have filled it.
                SelectedReport.PrincipalTree.AddRange(await _principalViewGenerator.PreparePrincipalView(SelectedReport), false);
                principalViewPrepared = true;
            }
            string savePath = string.Empty;

            string extension = string.Empty;
            string filename = string.Empty;


            switch (exportFormat)
            {
                case ExportFormats.Excel:
                    extension = "xlsx";
                    break;
                case ExportFormats.HTML:
                    extension = "html";
                    break;
                case ExportFormats.CSV:
                    extension = "csv";
                    break;
                case ExportFormats.XML:
                    extension = "xml";
                    break;
                case ExportFormats.PDF:
                // NIS2 compliance reports are written as PDF, so they share the pdf extension.
                case ExportFormats.NIS2ComplianceReport:
                    extension = "pdf";
                    break;
            }
            // The default empty argument becomes a single backslash here.
            string exportFolder = savePathCmd;
            if (!(exportFolder.EndsWith("\\")))
            {
                exportFolder = exportFolder + "\\";
            }
            //Export audit. File name = report type + current date/time + extension
            filename = (exportMode == EXPORT_MODE_USERS ? "AccountPermissionsReport" : "FolderPermissionReport") + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "." + extension;
            savePath = exportFolder + filename;
            bool exported = false;
            try
            {
                Console.WriteLine("Exporting...");
                string columnSettingsJson = _settings.ExportColumnSettings;
                // The export is told whether this is a folder or account view, and is given the
                // column settings JSON, the profile, the database location for streamed reads, and
                // whether a profile filter is active.
                _export.Init(SelectedReport, savePath,
                    exportMode == EXPORT_MODE_FOLDERS, exportMode == EXPORT_MODE_USERS, true,
                    columnSettingsJson, token, SelectedProfile,
                    DBLocation,
                    IsProfileFilterActive(SelectedProfile));
                exported = _export.Export(exportFormat);
                // As in ExportChangeReport, the finally block below still runs after this return,
                // so email outcomes never change the result.
                return exported ? 0 : 100;
            }
            catch (AggregateException exportEx)
            {
                errorSB.AppendLine(exportEx.Message);
                foreach (var innerEx in exportEx.InnerExceptions)
                {
                    if (innerEx is TaskCanceledException)
                        _log.LogError(innerEx, "TaskCanceledException: Task " + ((TaskCanceledException)innerEx).Task.Id);
                    else if (innerEx is AggregateException)
                    {
                        foreach (var inner in ((AggregateException)innerEx).InnerExceptions)
                        {
                            if (inner is TaskCanceledException)
                                _log.LogError(inner, "TaskCanceledException: Task " + ((TaskCanceledException)inner).Task.Id);
                            else
                                _log.LogError(inner, "Exception: " + inner.GetType().Name);
                        }
                    }
                    else
                    {
                        _log.LogError(innerEx, "Exception: " + innerEx.GetType().Name);
                    }
                }
                return 100;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Export failed");
                errorSB.AppendLine(ex.Message);
                Console.WriteLine("FAILED!");
                Console.WriteLine("Error:" + ex.Message);
                return 100;
            }
            finally
            {
                // Nothing is emailed after a failed export. The failure is only logged and
                // printed.
                if (exported)
                {
                    _log.LogInformation("--Export end. File - " + savePath);
                    Console.WriteLine("--Export end. File - " + savePath);
                    auditExport = savePath;
                    // Send report results to specified email recipients.
                    string toEmails = task.EmailTo;
                    if (task.EmailToRootOwner)
                    {
                        // When the report tree is not held in memory (streamed export),
                        // read the root owner from the saved report in the database.
                        Models.Folder topFolder = SelectedReport.FolderTree?.FirstOrDefault();
                        if (topFolder != null)
                        {
                            toEmails = topFolder.OwnerEmail;
                        }
                        else
                        {
                            string dbOwnerEmail = this.GetRootOwnerEmail(SelectedReport.Id);
                            if (!string.IsNullOrEmpty(dbOwnerEmail))
                                toEmails = dbOwnerEmail;
                        }
                    }
                    if (!string.IsNullOrEmpty(toEmails))
                    {
                        _log.LogInformation("--Email start.");
                        Console.WriteLine("--Email start.");
                        Stream stream = null;
                        try
                        {
                            stream = new FileStream(savePath, FileMode.Open);
                            // Build email body
                            string emailMessage = task.CustomEmailBodyText;
                            // Adds the custom text to the emailBody field, falling back to a
                            // default text if both are empty. emailBody is what gets sent.
                            ProcessEmailVariables(emailMessage, 0); // user/folder count not needed for emails
                            // Sends to the chosen recipients with task.EmailTo as the copy
                            // address, attaching the exported file under its generated name.
                            if (NTFSPermissionsAuditor.Utils.EmailHelper.SendEmail(_settings.GetEmailSettings(), toEmails, task.EmailTo, task.Name + " audit results", emailBody, stream, filename))
                            {
                                emailsSentTo = toEmails;
                                _log.LogInformation("--Email end.");
                                Console.WriteLine("--Email end.");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Unlike ExportChangeReport, email failures here are logged only and
                            // are not added to errorSB.
                            _log.LogError(ex, "Unexpected error while reading attachment file and sending email.");
                        }
                        finally
                        {
                            if (stream != null)
                                stream.Dispose();
                        }
                    }
                    // Logged whether or not an email was sent, once a successful export has been
                    // handled.
                    _log.LogInformation("--Close app.");
                }
                else
                {
                    _log.LogInformation("Export failed!");
                    Console.WriteLine("Export failed!");
                }
            }
        }

        /// <summary>
        /// Appends preparedMessage to emailBody on a new line if a body already exists. Otherwise
        /// it uses preparedMessage, or the default text when that is empty. For example, a first
        /// call with "Hi" sets the body to "Hi", and a second call with "Bye" gives "Hi", a
        /// newline, then "Bye".
        /// </summary>
        private void ProcessEmailVariables(string preparedMessage, int totalRecords)
        {
            if (!string.IsNullOrEmpty(emailBody))
            {
                if (!string.IsNullOrEmpty(preparedMessage))
                    emailBody = emailBody + Environment.NewLine + preparedMessage;
            }
            else
            {
                if (!string.IsNullOrEmpty(preparedMessage))
                {
                    emailBody = preparedMessage;
                }
                else
                    emailBody = "Audit result in attachment. This email is automatically generated by NTFS Permissions Auditor Pro.";
            }
        }

        /// <summary>
        /// Writes one history row with the run's times, machine, user, error text, recipients and
        /// export path. SelectedTask must already be set, which DoTaskAsync makes sure of before
        /// calling this.
        /// </summary>
        private void SaveTaskHistory()
        {
            Models.TaskHistoryItem hist = new Models.TaskHistoryItem()
            {
                StartTime = startTime,
                EndTime = DateTime.Now,
                MachineName = Environment.MachineName,
                TaskId = SelectedTask.Id,
                Username = Environment.UserName,
                Errors = errorSB.ToString(),
                EmailSentTo = emailsSentTo,
                AuditExportedPath = auditExport
            };
            _db.TaskHistory.Add(hist);
            // SaveChanges runs on the shared context. The untracked profile loaded earlier is not
            // saved back.
            _db.SaveChanges();
        }
    }
}
