/*
 * Drives MainViewModel as the running program would, through tab handling, the first-start licence
 * prompt, the Free licence's refusal of the task list, the licence reminder and the old-database
 * migration. The constructor gives each test its own temp folder, SQLite database and service
 * provider, and Dispose undoes all three and restores the environment variable it changed. Dialog
 * answers come from RecordingDialogs: a test sets Answer before the call that shows a dialog, then
 * checks the names recorded in Shown. WriteOldDatabase writes the old database into the redirected
 * data folder, where MigrateOldDatabase then finds it.
 */
using System.Windows;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NTFSPermissionsAuditor.Core;
using NTFSPermissionsAuditor.Database;
using NTFSPermissionsAuditor.Dialogs;
using NTFSPermissionsAuditor.Export;
using NTFSPermissionsAuditor.Models;
using NTFSPermissionsAuditor.Utils;
using NTFSPermissionsAuditor.ViewModels;

namespace NTFSPermissionsAuditor.Tests;

/// <summary>
/// MainViewModel with the services App.ConfigureServices registers, on a temp database migrated as
/// App.Application_Startup does, and a recording IDialogFacade in place of the WPF dialogs.
/// The local application-data folder (where the old database is looked for) is pointed at a temp folder, which is
/// process-wide, so these tests run in the console program's collection.
/// Not here (it can't run on Linux): the ProVersionOnly answer (only ReportViewModel raises it, and each way of
/// opening a report tab goes on into App, WPF or an NTFS audit).
/// </summary>
[Collection(nameof(CmdTests))]
public sealed class MainViewModelTests : IDisposable
{
    /// <summary>
    /// Kept so Dispose can put the variable back. On Linux, .NET takes the local application-data
    /// folder from XDG_DATA_HOME, so changing it redirects where the old database is looked for.
    /// </summary>
    private readonly string? oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own uniquely named folder
    /// for both databases.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("ntfspa-vm-").FullName;
    private readonly RecordingDialogs dialogs = new();
    private readonly ServiceProvider services;

    public MainViewModelTests()
    {
        // Set before anything is resolved, so every lookup of the data folder during the test
        // lands under the temp folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "data"));
        string dbLocation = "Data Source=" + Path.Combine(dir, "ntfspa.db");
        var sc = new ServiceCollection();
        // Both contexts open the same file. Resolved from the root provider, as these tests do, a
        // scoped context is one instance for the provider's whole life.
        sc.AddDbContext<SQLiteDbContext>(o => o.UseSqlite(dbLocation), ServiceLifetime.Scoped, ServiceLifetime.Scoped);
        sc.AddDbContext<ReadonlySQLiteDBContext>(o => o.UseSqlite(dbLocation), ServiceLifetime.Scoped, ServiceLifetime.Scoped);
        sc.AddSingleton<MainViewModel>();
        sc.AddSingleton<HomeViewModel>();
        sc.AddSingleton<SettingsViewModel>();
        sc.AddSingleton<TaskListViewModel>();
        sc.AddSingleton<FilterListViewModel>();
        sc.AddSingleton<HistoryViewModel>();
        sc.AddTransient<ProfileViewModel>();
        sc.AddTransient<ReportViewModel>();
        // The recorder is registered as the very instance the tests hold, so they can set its
        // answer and read what was shown.
        sc.AddSingleton<IDialogFacade>(dialogs);
        sc.AddSingleton<UserSettingsHelper>();
        sc.AddTransient<Generator>();
        sc.AddTransient<ExportGenerator>();
        sc.AddTransient<PrincipalViewGenerator>();
        sc.AddTransient<ReportComparator>();
        sc.AddSingleton<LicenseHelper>();
        sc.AddSingleton<DBHelper>();
        sc.AddLogging();
        services = sc.BuildServiceProvider();
        // Applied before any view model is resolved, so the tables exist when MainViewModel and
        // the helpers first touch the database.
        services.GetRequiredService<SQLiteDbContext>().Database.Migrate();
    }

    public void Dispose()
    {
        // The provider is disposed first so its contexts release their connections. Both SQLite
        // libraries' pools are then cleared, since a pooled connection would keep the database
        // files open when the folder is deleted.
        services.Dispose();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldDataHome);
        SqliteConnection.ClearAllPools();
        System.Data.SQLite.SQLiteConnection.ClearAllPools();
        Directory.Delete(dir, true);
    }

    private MainViewModel Main => services.GetRequiredService<MainViewModel>();

    [Fact]
    public async System.Threading.Tasks.Task Tabs_OpenSwitchAndClose_WithTheirOwnIds()
    {
        // Saved first so the profile has a database Id and a name to open as a tab.
        var db = services.GetRequiredService<SQLiteDbContext>();
        var saved = new Profile { Name = "Shares" };
        db.Profiles.Add(saved);
        db.SaveChanges();

        var main = Main;
        var opened = new List<NewTabEventArgs>();
        var removed = new List<int>();
        main.OnNewTab += (_, e) => opened.Add(e);
        main.OnRemoveTab += (_, e) => removed.Add(e.ActionViewModelId);
        Assert.Same(main.HomeViewModel, main.ActiveViewModel);

        main.OpenProfile(saved);
        // Null opens a new, unsaved profile, whose Id stays 0, and its tab takes whatever name the
        // new profile gets.
        main.OpenProfile(null);
        var newProfile = Assert.IsType<ProfileViewModel>(main.ActiveViewModel).SelectedProfile;
        Assert.Equal(0, newProfile.Id);
        Assert.Equal(new[] { "Shares", newProfile.Name }, opened.Select(x => x.TabName));
        Assert.All(opened, x => Assert.Equal(ButtonTypes.Profile, x.ButtonType));
        // Each opened tab reports its own id, and the last one opened becomes the active view.
        int first = opened[0].ViewModelId, second = opened[1].ViewModelId;
        Assert.Equal(second, main.ActiveViewModel.ViewModelId);

        await main.SwitchActiveActionsAsyncCommand.ExecuteAsync(first);
        Assert.Equal("Shares", Assert.IsType<ProfileViewModel>(main.ActiveViewModel).SelectedProfile.Name);
        // A fixed view is switched to by its constant id rather than an id from a tab event.
        await main.SwitchActiveActionsAsyncCommand.ExecuteAsync(MainViewModel.FilterListViewModelId);
        Assert.Same(main.FilterListViewModel, main.ActiveViewModel);
        var ids = main.ActionViewModels.Select(x => x.ViewModelId).ToList();
        // Four views are open at this point, and no two share an id.
        Assert.Equal(4, ids.Count);
        Assert.Equal(ids.Count, ids.Distinct().Count());

        main.CloseTabCommand.Execute(MainViewModel.HomeViewModelId); // a fixed view has no close
        main.CloseTabCommand.Execute(first);
        // Only the first profile tab is reported removed: closing Home raised no event, and
        // closing an inactive tab leaves the filter list active.
        Assert.Equal(new[] { first }, removed);
        Assert.Same(main.FilterListViewModel, main.ActiveViewModel);

        // Closing the active tab moves the active view back to Home, and no profile views are
        // left.
        await main.SwitchActiveActionsAsyncCommand.ExecuteAsync(second);
        main.CloseTabCommand.Execute(second);
        Assert.Equal(new[] { first, second }, removed);
        Assert.Same(main.HomeViewModel, main.ActiveViewModel);
        Assert.DoesNotContain(main.ActionViewModels, x => x is ProfileViewModel);
    }

    [Fact]
    public void FirstStart_WithoutLicence_OffersRegistrationThenContinuesAsFreeNotPro()
    {
        services.GetRequiredService<UserSettingsHelper>().AutoUpdateCheck = false; // no request to the version server
        var main = Main;
        Assert.False(main.LicenseInfo.HaveLicenseData);
        Assert.False(main.IsPro());

        // Cancel is the answer the registration dialog gets when it is shown.
        dialogs.Answer = DialogResult.Cancel;
        // Setting MainFormLoaded runs the start-up licence check, which, finding no licence data,
        // shows the registration dialog.
        main.MainFormLoaded = true;

        Assert.Contains(nameof(IDialogFacade.ShowRegisterLicenseDialog), dialogs.Shown);
        // Cancelling the registration still leaves licence data behind, in Free mode, so the
        // program carries on without Pro features.
        Assert.True(main.LicenseInfo.HaveLicenseData);
        Assert.Equal(LicenseInfo.LicenseMode.Free, main.LicenseMode);
        Assert.False(main.IsPro());
    }

    [Fact]
    public async System.Threading.Tasks.Task Tasks_WithAFreeLicence_ShowTheProOnlyAnswerAndLeaveTheActiveView()
    {
        services.GetRequiredService<UserSettingsHelper>().AutoUpdateCheck = false; // no request to the version server
        var main = Main;
        dialogs.Answer = DialogResult.Cancel;
        main.MainFormLoaded = true; // first start without a key: Free
        Assert.Equal(LicenseInfo.LicenseMode.Free, main.LicenseMode);
        // Cleared so that only dialogs shown by the switch below are counted.
        dialogs.Shown.Clear();

        // With a Free licence, switching to the task list shows one yes/no question, answered
        // Cancel here. It neither opens the task list nor changes the active view.
        await main.SwitchActiveActionsAsyncCommand.ExecuteAsync(MainViewModel.TaskListViewModelId);

        Assert.Same(main.HomeViewModel, main.ActiveViewModel);
        Assert.DoesNotContain(main.ActionViewModels, x => x is TaskListViewModel);
        Assert.Equal([nameof(IDialogFacade.ShowYesNoQuestionDialog)], dialogs.Shown);
    }

    [Fact]
    public void DismissLicenseReminder_CountsAndStampsTheDismissal()
    {
        var main = Main;
        var settings = services.GetRequiredService<UserSettingsHelper>();
        Assert.Equal(0, main.GetDismissCount());

        // Each dismissal adds one to the count, hides the reminder and stores the current time as
        // the last dismissal.
        main.DismissLicenseReminderCommand.Execute(null);
        main.DismissLicenseReminderCommand.Execute(null);

        Assert.Equal(2, main.GetDismissCount());
        Assert.False(main.ShowLicenseReminder);
        Assert.InRange(settings.LastLicenseReminderDismissed, DateTime.Now.AddMinutes(-1), DateTime.Now);
    }

    [Fact]
    public void OldDatabase_IsCopiedWhenTheUserSaysYes_AndIsNotFoundWhenThereIsNone()
    {
        // With no old database file in the redirected data folder, the call reports NotFound.
        Assert.Equal(DbMigrateStates.NotFound, Main.MigrateOldDatabase());
        var settings = services.GetRequiredService<UserSettingsHelper>();
        // The stored state is put at AskLater before the old database is written, and the next
        // call, finding the file, asks the yes/no question.
        settings.OldDbMigrateState = DbMigrateStates.AskLater;
        // Profile 7 points at filter group 3 and has LIMIT_DEPTH 1 and LIMIT_DEPTH_LEVEL 4, two
        // excludes and one task. The migrated records are checked below by name, not by these old
        // ids.
        WriteOldDatabase(@"
INSERT INTO FILTER_GROUPS VALUES (3, 'Admins');
INSERT INTO PROFILE VALUES (7, 'File server', 0, '', '', 1, 0, 'D:\', 3, 1, 1, 1, 4, 0, 0, 0);
INSERT INTO PROFILE_DIRECTORIES VALUES (1, 7, '\\srv\data', 1);
INSERT INTO PROFILE_EXCLUDES VALUES (1, 7, 2, 'temp', NULL, 0), (2, 7, 3, 'CORP\guest', 'S-1-5-21-1-2-3-501', 0);
INSERT INTO TASKS VALUES (1, 'Nightly', 7, 1, 2, 'D:\reports', 'it@example.com', 1, 0, 1, '', 0);");

        // Answering Yes copies the rows, and the state is stored as MigrationDone.
        dialogs.Answer = DialogResult.Yes;
        Assert.Equal(DbMigrateStates.MigrationDone, Main.MigrateOldDatabase());

        Assert.Contains(nameof(IDialogFacade.ShowYesNoQuestionDialog), dialogs.Shown);
        Assert.Equal(DbMigrateStates.MigrationDone, settings.OldDbMigrateState);
        var db = services.GetRequiredService<SQLiteDbContext>();
        var profile = db.Profiles.Include(x => x.Directories).Include(x => x.ExcludedItems).Include(x => x.BaseFilterGroup).Single();
        // LIMIT_DEPTH 1 comes back as LimitDepth true, with level 4 kept.
        Assert.Equal(("File server", true, 4), (profile.Name, profile.LimitDepth, profile.LimitDepthLevel));
        Assert.Equal("Admins", profile.BaseFilterGroup.Name);
        Assert.Equal(@"\\srv\data", Assert.Single(profile.Directories).DirectoryPath);
        // Old exclude types 2 and 3 become DirectoryName and PrincipalAccountName, and sorting by
        // type fixes the order compared.
        Assert.Equal(new[] { (ExcludeItem.ExcludeType.DirectoryName, "temp"), (ExcludeItem.ExcludeType.PrincipalAccountName, @"CORP\guest") },
            profile.ExcludedItems.OrderBy(x => x.Type).Select(x => (x.Type, x.Value)));
        var task = db.Tasks.Single();
        // The task is linked to the profile's new Id, not the old id 7, and keeps export mode 2
        // and its path.
        Assert.Equal(("Nightly", profile.Id, 2, "D:\\reports"), (task.Name, task.ProfileId, task.ExportMode, task.ExportPath));
    }

    [Fact]
    public void OldDatabase_KeepsPasswordAndTaskMode_AndGetsPastAMissingFilterGroupOrProfile()
    {
        var settings = services.GetRequiredService<UserSettingsHelper>();
        settings.OldDbMigrateState = DbMigrateStates.AskLater;
        // Profile 7's password is stored encrypted with Crypto.Encrypt, and its FILTER_GROUP_ID is
        // -1. Profile 8 points at group 9, and task "Orphan" points at profile 5, neither of which
        // exists. There are no FILTER_GROUPS rows at all.
        WriteOldDatabase(@"
INSERT INTO PROFILE VALUES (7, 'File server', 1, 'CORP\auditor', '" + Crypto.Encrypt("S3cret!") + @"', 1, 0, 'D:\', -1, 1, 1, 0, 0, 0, 0, 0);
INSERT INTO PROFILE VALUES (8, 'Web server', 0, '', '', 1, 0, 'E:\', 9, 1, 1, 0, 0, 0, 0, 0);
INSERT INTO TASKS VALUES (1, 'Changes', 7, 1, 2, 'D:\reports', 'it@example.com', 2, 0, 1, '', 0);
INSERT INTO TASKS VALUES (2, 'Orphan', 5, 1, 2, 'D:\reports', 'it@example.com', 1, 0, 1, '', 0);");

        dialogs.Answer = DialogResult.Yes;
        Assert.Equal(DbMigrateStates.MigrationDone, Main.MigrateOldDatabase());

        var db = services.GetRequiredService<SQLiteDbContext>();
        var profiles = db.Profiles.OrderBy(x => x.Name).ToList();
        Assert.Equal(new[] { "File server", "Web server" }, profiles.Select(x => x.Name));
        // The password comes back decrypted, as the plain text it was encrypted from.
        Assert.Equal((true, @"CORP\auditor", "S3cret!"), (profiles[0].UseAltCredentials, profiles[0].AltUsername, profiles[0].AltPassword));
        // A missing filter group leaves the profile without one instead of stopping the migration.
        Assert.Null(profiles[1].FilterGroupID);
        // Only "Changes" is copied, since the task whose profile is missing is left out, and old
        // task mode 2 becomes ChangeMode.
        var task = db.Tasks.Single();
        Assert.Equal(("Changes", profiles[0].Id, Enums.TaskMode.ChangeMode), (task.Name, task.ProfileId, task.TaskMode));
    }

    /// <summary>Writes an old version's database, with its tables and the given rows, where DBHelper looks for it.</summary>
    private static void WriteOldDatabase(string rows)
    {
        // The file name and folder are where DBHelper looks, under the data folder the constructor
        // redirected, and opening the connection creates the file.
        using var conn = new System.Data.SQLite.SQLiteConnection("Data Source=" + Path.Combine(VersionUtils.GetLocalAppDataFolder(), "NTFSPermissionsAuditor.db"));
        conn.Open();
        using var cmd = conn.CreateCommand();
        // The columns are untyped, which SQLite accepts, and the caller's INSERT statements run
        // after the CREATE statements in the same command.
        cmd.CommandText = @"
CREATE TABLE PROFILE(ID, NAME, ALT_ENABLED, ALT_USERNAME, ALT_PASSWORD, GET_MEMBERS, GET_NESTED_MEMBERS, LAST_DIRECTORY, FILTER_GROUP_ID,
  EXCLUDE_SYS_DIR, EXCLUDE_REPARSE, LIMIT_DEPTH, LIMIT_DEPTH_LEVEL, EXCLUDE_DISABLED, EXCLUDE_UNRESOLVED, EXCLUDE_GROUPS_FROM_XLSX_EXPORT);
CREATE TABLE PROFILE_DIRECTORIES(ID, PROFILE_ID, DIRECTORY_PATH, IS_SELECTED);
CREATE TABLE PROFILE_EXCLUDES(ID, PROFILE_ID, EXCLUDE_TYPE, EXCLUDE_VALUE, EXCLUDE_SID_VALUE, EXCLUDE_DEPTH_LIMIT);
CREATE TABLE FILTER_GROUPS(ID, NAME);
CREATE TABLE FILTER_ITEMS(ID, FIELD, OPERATION, VALUE, FILTER_LINK, FILTER_GROUP_ID);
CREATE TABLE TASKS(ID, NAME, PROFILE_ID, EXPORT_FORMAT, EXPORT_MODE, EXPORT_PATH, EMAIL_TO, TASK_MODE, EMAIL_IF_HAVE_CHANGES, TASK_USER_MODE,
  CUSTOM_EMAIL_BODY_TEXT, EMAIL_TO_ROOT_OWNER);" + rows;
        cmd.ExecuteNonQuery();
    }

    /// <summary>Answers every dialog with <see cref="Answer"/> and records which were shown.</summary>
    private sealed class RecordingDialogs : IDialogFacade
    {
        /// <summary>
        /// Defaults to No. A test sets it before the call whose dialog it answers, and every dialog
        /// shown afterwards gets the same answer.
        /// </summary>
        public DialogResult Answer = DialogResult.No;
        public List<string> Shown { get; } = new();

        /// <summary>
        /// Records the method name and returns a new result of that method's own return type
        /// carrying Answer. Its other fields keep whatever a new instance holds.
        /// </summary>
        private T Show<T>(string name) where T : DialogResultBase, new()
        {
            Shown.Add(name);
            return new T { DialogResult = Answer };
        }

        public AddFolderDialogResult ShowAddFolderDialog(Window owner, string lastDirectory) => Show<AddFolderDialogResult>(nameof(ShowAddFolderDialog));
        public ImportFolderDialogResult ShowImportFoldersDialog(Window owner, string lastDirectory) => Show<ImportFolderDialogResult>(nameof(ShowImportFoldersDialog));
        public FindSharesDialogResult ShowFindSharesDialog(Window owner, string lastDirectory) => Show<FindSharesDialogResult>(nameof(ShowFindSharesDialog));
        public DialogResultBase ShowUpdateDialog(Window owner, NewVersionInfo versionInfo) => Show<DialogResultBase>(nameof(ShowUpdateDialog));
        public DialogResultBase ShowRegisterLicenseDialog(Window owner) => Show<DialogResultBase>(nameof(ShowRegisterLicenseDialog));
        public DialogResultBase ShowColumnSettingsDialog(Window owner) => Show<DialogResultBase>(nameof(ShowColumnSettingsDialog));
        public DialogResultBase ShowFilterManagerDialog(Window owner, Filters.FilterGroup editFilterGroup) => Show<DialogResultBase>(nameof(ShowFilterManagerDialog));
        public DialogResultBase ShowTaskDialog(Window owner, Models.Task editTask) => Show<DialogResultBase>(nameof(ShowTaskDialog));
        public DialogResultBase ShowYesNoQuestionDialog(Window owner, string title, string question, string positiveLabel, string negativeLabel, bool showAskLater)
            => Show<DialogResultBase>(nameof(ShowYesNoQuestionDialog));
        public CustomizeEmailDialogResult ShowCustomizeEmailDialog(Window owner, string title, string to, string cc, string subject, string body)
            => Show<CustomizeEmailDialogResult>(nameof(ShowCustomizeEmailDialog));
        /// <summary>
        /// Both overloads record the same name, so Shown can't tell them apart.
        /// </summary>
        public CustomizeEmailDialogResult ShowCustomizeEmailDialog(Window owner, string title, EmailHelper.EmailSettings emailSettings, string buttonCaption)
            => Show<CustomizeEmailDialogResult>(nameof(ShowCustomizeEmailDialog));
        public ExcludeItemDialogResult ShowExcludeItemDialog(Window owner, ExcludeItem.ExcludeType excludeType) => Show<ExcludeItemDialogResult>(nameof(ShowExcludeItemDialog));
        public ExcludePrincipalDialogResult ShowExcludePrincipalDialog(Window owner, Profile profile) => Show<ExcludePrincipalDialogResult>(nameof(ShowExcludePrincipalDialog));
    }
}
