/*
 * Builds a tree of stored audit reports (profile, year, month, day, report) for the history view,
 * lets the user pick two reports to compare or open one, and deletes reports one at a time, by
 * profile or by age. Reads go through the Entity Framework context _db, while deletes use separate
 * raw SQLite connections on App.DbLocation, with one transaction per report. After a delete that
 * reports success, the whole tree is rebuilt from the context. Opening and comparing are handed to
 * MainViewModel, resolved from App.ServiceProvider. FirstReport and SecondReport feed the
 * CanExecute state of CompareReportsCommand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NTFSPermissionsAuditor.Database;
using NTFSPermissionsAuditor.Dialogs;
using NTFSPermissionsAuditor.Models;

namespace NTFSPermissionsAuditor.ViewModels;

public partial class HistoryViewModel : ViewModelBaseWithId
{
    #region Private Fields

    private readonly ILogger<HistoryViewModel> _log;
    private readonly SQLiteDbContext _db;
    private readonly IDialogFacade _dialog;

    /// <summary>
    /// Fixed to MainViewModel.HistoryViewModelId and returned by the ViewModelId override.
    /// </summary>
    private int _viewModelId = MainViewModel.HistoryViewModelId;

    #endregion

    #region Observable Properties

    /// <summary>
    /// Holds one root node per profile; it is replaced as a whole on each reload rather than edited
    /// in place.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ReportHistory> reportHistoryTree;

    /// <summary>
    /// Setting this makes CompareReportsCommand re-query CanCompareReports, so the command becomes
    /// enabled once both reports are chosen.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CompareReportsCommand))]
    private ReportHistory firstReport;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CompareReportsCommand))]
    private ReportHistory secondReport;

    /// <summary>
    /// Status text such as "Deleted: 3", set only by the profile and age-based deletes; the
    /// single-report delete leaves it unchanged.
    /// </summary>
    [ObservableProperty]
    private string deletedItemsCount;

    #endregion

    public override int ViewModelId => _viewModelId;

    public HistoryViewModel(ILogger<HistoryViewModel> logger, SQLiteDbContext dbContext, IDialogFacade dialog)
    {
        _log = logger;
        _db = dbContext;
        _dialog = dialog;

        // Loads the tree synchronously from the database during construction, so the view has data
        // on its first display.
        ReloadReportHistoryData();
    }

    #region Commands

    /// <summary>
    /// Leaves FirstReport unchanged when the node's ReportID is zero or negative; a null argument
    /// would throw.
    /// </summary>
    [RelayCommand]
    private void SelectFirstReport(ReportHistory reportHistory)
    {
        if (reportHistory.ReportID > 0)
        {
            FirstReport = reportHistory;
        }
    }

    /// <summary>
    /// No ReportID check here: the node's ProfileID selects every report of that profile. The count
    /// is shown even when it is zero, which happens for a profile without reports or when the first
    /// delete fails.
    /// </summary>
    [RelayCommand]
    private void DeleteProfile(ReportHistory reportHistory)
    {
        var confirmation = _dialog.ShowYesNoQuestionDialog(
            owner: null,
            title: "Confirm deletion",
            question: "Do you really want to delete all audit reports for this profile?",
            positiveLabel: "Yes",
            negativeLabel: "No");

        if (confirmation.DialogResult == DialogResult.Yes)
        {
            int deletedCount = DeleteProfileHistory(reportHistory.ProfileID);
            DeletedItemsCount = $"Deleted: {deletedCount}";
            if (deletedCount > 0)
            {
                // reload history data
                ReloadReportHistoryData();
            }
        }
    }

    /// <summary>
    /// Nodes without a positive ReportID are ignored before any dialog appears. DeleteReportHistory
    /// returns 1 on success and 0 on failure, and shows its own error box in the failure case.
    /// </summary>
    [RelayCommand]
    private void DeleteReport(ReportHistory reportHistory)
    {
        if (reportHistory.ReportID <= 0)
        {
            return;
        }

        var confirmation = _dialog.ShowYesNoQuestionDialog(
            owner: null,
            title: "Confirm deletion",
            question: "Are you sure you want to delete this selected audit report?",
            positiveLabel: "Yes",
            negativeLabel: "No");

        if (confirmation.DialogResult == DialogResult.Yes)
        {
            if (DeleteReportHistory(reportHistory.ReportID) > 0)
            {
                // reload history data
                ReloadReportHistoryData();
            }
        }
    }

    /// <summary>
    /// The command parameter is cast to Window to own the dialog; null passes through as no owner,
    /// and a non-Window object throws InvalidCastException.
    /// </summary>
    [RelayCommand]
    private void DeleteReport1year(object owner)
    {
        var confirmation = _dialog.ShowYesNoQuestionDialog(
            owner: (System.Windows.Window)owner,
            title: "Confirm deletion",
            question: "Do you really want to delete all audit reports older than 1 year?",
            positiveLabel: "Yes",
            negativeLabel: "No");

        if (confirmation.DialogResult == DialogResult.Yes)
        {
            int deletedCount = DeleteReportHistory1YearOld();
            DeletedItemsCount = $"Deleted: {deletedCount}";
            if (deletedCount > 0)
            {
                // reload history data
                ReloadReportHistoryData();
            }
        }
    }

    /// <summary>
    /// Same flow as the one-year delete, but with a two-year cutoff.
    /// </summary>
    [RelayCommand]
    private void DeleteReport2year(object owner)
    {
        var confirmation = _dialog.ShowYesNoQuestionDialog(
            owner: (System.Windows.Window)owner,
            title: "Confirm deletion",
            question: "Do you really want to delete all audit reports older than 2 years?",
            positiveLabel: "Yes",
            negativeLabel: "No");

        if (confirmation.DialogResult == DialogResult.Yes)
        {
            int deletedCount = DeleteReportHistory2YearOld();
            DeletedItemsCount = $"Deleted: {deletedCount}";
            if (deletedCount > 0)
            {
                // reload history data
                ReloadReportHistoryData();
            }
        }
    }

    [RelayCommand]
    private void RefreshData()
    {
        // reload history data
        ReloadReportHistoryData();
    }

    [RelayCommand]
    private void SelectSecondReport(ReportHistory reportHistory)
    {
        if (reportHistory.ReportID > 0)
        {
            SecondReport = reportHistory;
        }
    }

    /// <summary>
    /// Only the report id is passed on; MainViewModel loads and shows the results itself.
    /// </summary>
    [RelayCommand]
    private void LoadReport(ReportHistory reportHistory)
    {
        if (reportHistory.ReportID > 0)
        {
            App.ServiceProvider.GetRequiredService<MainViewModel>().ShowResults(reportHistory.ReportID);
        }
    }

    private bool CanCompareReports()
    {
        return FirstReport != null && SecondReport != null;
    }

    /// <summary>
    /// CanCompareReports keeps the command disabled until both reports are set; these message boxes
    /// cover an Execute call that skips that check.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCompareReports))]
    private void CompareReports()
    {
        if (FirstReport == null)
        {
            _ = MessageBox.Show("Please select the first report to continue comparison!", "No report selected", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (SecondReport == null)
        {
            _ = MessageBox.Show("Please select the second report to continue comparison!", "No report selected", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        App.ServiceProvider.GetRequiredService<MainViewModel>().CompareReports(FirstReport, SecondReport);
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Assigning null first means bindings see two changes: the tree empties, then receives the
    /// newly built collection.
    /// </summary>
    private void ReloadReportHistoryData()
    {
        ReportHistoryTree = null;
        ReportHistoryTree = ReadReportHistoryTree();
    }

    /// <summary>
    /// Loads all profiles and all reports into memory, then groups each profile's reports by year,
    /// month name (ToString("MMMM"), current culture) and day number. Each leaf is labelled with
    /// the full ReportCreatedDT text and carries rep.Id. Nodes keep database order and are not
    /// sorted. For example, two March reports of one profile on days 5 and 20 produce one year
    /// node, one month node and two day nodes, each with one leaf. A profile with no reports still
    /// appears as an empty root.
    /// </summary>
    private ObservableCollection<ReportHistory> ReadReportHistoryTree()
    {
        var collection = new ObservableCollection<ReportHistory>();

        List<Profile> profiles = _db.Profiles.ToList();
        List<Report> reports = _db.Reports.ToList();

        foreach (Profile item in profiles)
        {
            var profileItem = new ReportHistory(item.Name, item);
            collection.Add(profileItem);

            List<Report> itemReports = reports.Where(x => x.ProfileId == item.Id).ToList();
            if (itemReports != null)
            {
                foreach (Report rep in itemReports)
                {
                    // Find-or-create at each level: once a level is missing, every level below it
                    // is new too, so the whole chain down to the leaf is created at once.
                    if (!profileItem.ChildHistoryItems.Any(x => x.Name == rep.ReportCreatedDT.Year.ToString()))
                    {
                        var y = new ReportHistory(rep.ReportCreatedDT.Year.ToString());
                        profileItem.ChildHistoryItems.Add(y);

                        var m = new ReportHistory(rep.ReportCreatedDT.ToString("MMMM"));
                        y.ChildHistoryItems.Add(m);

                        var d = new ReportHistory(rep.ReportCreatedDT.Day.ToString());
                        m.ChildHistoryItems.Add(d);

                        d.ChildHistoryItems.Add(new ReportHistory(rep.ReportCreatedDT.ToString(), rep.Id));
                    }
                    else
                    {
                        ReportHistory y = profileItem.ChildHistoryItems.First(x => x.Name == rep.ReportCreatedDT.Year.ToString());

                        if (!y.ChildHistoryItems.Any(x => x.Name == rep.ReportCreatedDT.ToString("MMMM")))
                        {
                            var m = new ReportHistory(rep.ReportCreatedDT.ToString("MMMM"));
                            y.ChildHistoryItems.Add(m);

                            var d = new ReportHistory(rep.ReportCreatedDT.Day.ToString());
                            m.ChildHistoryItems.Add(d);

                            d.ChildHistoryItems.Add(new ReportHistory(rep.ReportCreatedDT.ToString(), rep.Id));
                        }
                        else
                        {
                            ReportHistory m = y.ChildHistoryItems.First(x => x.Name == rep.ReportCreatedDT.ToString("MMMM"));

                            if (!m.ChildHistoryItems.Any(x => x.Name == rep.ReportCreatedDT.Day.ToString()))
                            {
                                var d = new ReportHistory(rep.ReportCreatedDT.Day.ToString());
                                m.ChildHistoryItems.Add(d);

                                d.ChildHistoryItems.Add(new ReportHistory(rep.ReportCreatedDT.ToString(), rep.Id));
                            }
                            else
                            {
                                ReportHistory d = m.ChildHistoryItems.First(x => x.Name == rep.ReportCreatedDT.Day.ToString());

                                d.ChildHistoryItems.Add(new ReportHistory(rep.ReportCreatedDT.ToString(), rep.Id));
                            }
                        }
                    }
                }
            }
        }

        return collection;
    }

    /// <summary>
    /// Cutoff is local DateTime.Now minus one year, and the comparison is strict: a report created
    /// exactly at the cutoff is kept. All reports are loaded without tracking and filtered in
    /// memory. Each matching report is deleted in its own transaction, so an exception partway
    /// through leaves earlier deletions in place. It is logged, and the count so far is returned.
    /// </summary>
    private int DeleteReportHistory1YearOld()
    {
        int result = 0;

        try
        {
            List<Report> reports = _db.Reports.AsNoTracking().ToList();
            DateTime dt = DateTime.Now.AddYears(-1);

            using (var dbConnection = new SQLiteConnection(App.DbLocation))
            {
                foreach (Report item in reports)
                {
                    if (item.ReportCreatedDT < dt)
                    {
                        // The connection is reopened for each matching report because it is closed
                        // at the end of the previous iteration.
                        dbConnection.Open();
                        using (SQLiteTransaction transaction = dbConnection.BeginTransaction())
                        {
                            using var command = new SQLiteCommand(dbConnection);
                            _ = command.Parameters.AddWithValue("@reportId", item.Id);

                            // One command is reused with a shared @reportId parameter. Rows in
                            // AccountData, Permission and Folders that reference the report are
                            // removed before the Reports row itself. All four statements commit
                            // together, and disposing the transaction uncommitted after an
                            // exception rolls them back.
                            command.CommandText = "DELETE FROM AccountData WHERE ReportId = @reportId";
                            _ = command.ExecuteNonQuery();

                            command.CommandText = "DELETE FROM Permission WHERE ReportId = @reportId";
                            _ = command.ExecuteNonQuery();

                            command.CommandText = "DELETE FROM Folders WHERE ReportId = @reportId";
                            _ = command.ExecuteNonQuery();

                            command.CommandText = "DELETE FROM Reports WHERE Id = @reportId";
                            _ = command.ExecuteNonQuery();

                            // Only after this commit does the report count toward result.
                            transaction.Commit();
                        }
                        dbConnection.Close();

                        result++;
                    }
                }

                // VACUUM rebuilds the database file to reclaim space freed by the deletes. It runs
                // only when something was deleted, on a connection cloned from the now-closed one,
                // after every transaction has committed.
                if (result > 0)
                {
                    // compress SQLite3 database
                    using (var conn = new SQLiteConnection(dbConnection))
                    {
                        conn.Open();
                        using var command = new SQLiteCommand("VACUUM;", conn);
                        command.ExecuteNonQuery();
                    }
                }
            }

        }
        catch (Exception ex)
        {
            // Errors are only logged; the caller still shows the partial count and reloads if it
            // is above zero.
            _log.LogError(ex, "DeleteReportHistory1YearOld. Problems while deleting data.");

        }
        return result;
    }

    /// <summary>
    /// Same per-report transactional delete and VACUUM as the one-year variant, with the cutoff at
    /// DateTime.Now minus two years.
    /// </summary>
    private int DeleteReportHistory2YearOld()
    {
        int result = 0;

        try
        {
            List<Report> reports = _db.Reports.AsNoTracking().ToList();
            // Strict comparison below: a report created exactly two years before the call is kept.
            DateTime dt = DateTime.Now.AddYears(-2);

            using (var dbConnection = new SQLiteConnection(App.DbLocation))
            {
                foreach (Report item in reports)
                {
                    if (item.ReportCreatedDT < dt)
                    {
                        dbConnection.Open();
                        using (SQLiteTransaction transaction = dbConnection.BeginTransaction())
                        {
                            using var command = new SQLiteCommand(dbConnection);
                            _ = command.Parameters.AddWithValue("@reportId", item.Id);

                            command.CommandText = "DELETE FROM AccountData WHERE ReportId = @reportId";
                            _ = command.ExecuteNonQuery();

                            command.CommandText = "DELETE FROM Permission WHERE ReportId = @reportId";
                            _ = command.ExecuteNonQuery();

                            command.CommandText = "DELETE FROM Folders WHERE ReportId = @reportId";
                            _ = command.ExecuteNonQuery();

                            command.CommandText = "DELETE FROM Reports WHERE Id = @reportId";
                            _ = command.ExecuteNonQuery();

                            transaction.Commit();
                        }
                        dbConnection.Close();

                        result++;
                    }
                }

                if (result > 0)
                {
                    // compress SQLite3 database
                    using (var conn = new SQLiteConnection(dbConnection))
                    {
                        conn.Open();
                        using var command = new SQLiteCommand("VACUUM;", conn);
                        command.ExecuteNonQuery();
                    }
                }
            }

        }
        catch (Exception ex)
        {
            _log.LogError(ex, "DeleteReportHistory2YearOld. Problems while deleting data.");

        }
        return result;
    }

    /// <summary>
    /// The ProfileId filter runs in the database query. Only the profile's reports and their child
    /// rows are deleted; the Profiles row stays, so the profile reappears as an empty root after
    /// reload.
    /// </summary>
    private int DeleteProfileHistory(int profileId)
    {
        int result = 0;

        try
        {
            List<Report> reports = _db.Reports.AsNoTracking().Where(x => x.ProfileId == profileId).ToList();

            using (var dbConnection = new SQLiteConnection(App.DbLocation))
            {
                foreach (Report item in reports)
                {
                    // Opened per report because the previous iteration closed it.
                    dbConnection.Open();
                    using (SQLiteTransaction transaction = dbConnection.BeginTransaction())
                    {
                        using var command = new SQLiteCommand(dbConnection);
                        _ = command.Parameters.AddWithValue("@reportId", item.Id);

                        command.CommandText = "DELETE FROM AccountData WHERE ReportId = @reportId";
                        _ = command.ExecuteNonQuery();

                        command.CommandText = "DELETE FROM Permission WHERE ReportId = @reportId";
                        _ = command.ExecuteNonQuery();

                        command.CommandText = "DELETE FROM Folders WHERE ReportId = @reportId";
                        _ = command.ExecuteNonQuery();

                        command.CommandText = "DELETE FROM Reports WHERE Id = @reportId";
                        _ = command.ExecuteNonQuery();

                        transaction.Commit();
                    }
                    dbConnection.Close();

                    result++;
                }

                // Compacts the file only when at least one report was removed, as in the age-based
                // deletes.
                if (result > 0)
                {
                    // compress SQLite3 database
                    using (var conn = new SQLiteConnection(dbConnection))
                    {
                        conn.Open();
                        using var command = new SQLiteCommand("VACUUM;", conn);
                        command.ExecuteNonQuery();
                    }
                }
            }

        }
        catch (Exception ex)
        {
            // A failure mid-loop returns the count of reports already committed.
            _log.LogError(ex, "DeleteProfileHistory. Problems while deleting data.");

        }
        return result;
    }

    /// <summary>
    /// Deletes a single report and its AccountData, Permission and Folders rows in one transaction,
    /// without a VACUUM afterwards. Returns 1 once the commit succeeds and 0 on any exception. It
    /// is the only delete helper that also shows the error to the user.
    /// </summary>
    private int DeleteReportHistory(int reportId)
    {
        int result = 0;

        try
        {
            using (var dbConnection = new SQLiteConnection(App.DbLocation))
            {
                dbConnection.Open();
                using (SQLiteTransaction transaction = dbConnection.BeginTransaction())
                {
                    using var command = new SQLiteCommand(dbConnection);
                    _ = command.Parameters.AddWithValue("@reportId", reportId);

                    command.CommandText = "DELETE FROM AccountData WHERE ReportId = @reportId";
                    _ = command.ExecuteNonQuery();

                    command.CommandText = "DELETE FROM Permission WHERE ReportId = @reportId";
                    _ = command.ExecuteNonQuery();

                    command.CommandText = "DELETE FROM Folders WHERE ReportId = @reportId";
                    _ = command.ExecuteNonQuery();

                    command.CommandText = "DELETE FROM Reports WHERE Id = @reportId";
                    _ = command.ExecuteNonQuery();

                    transaction.Commit();
                }
                dbConnection.Close();

                // Reached only when no exception occurred, so the result is 1 even if no row
                // matched reportId.
                result++;
            }

        }
        catch (Exception ex)
        {
            _log.LogError(ex, "DeleteReportHistory. Problems while deleting data.");
            // The message box is shown from inside the helper, so the DeleteReport command never
            // sees the exception, only the 0 result.
            _ = MessageBox.Show("The audit report could not be deleted: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);

        }
        return result;
    }


    #endregion
}
