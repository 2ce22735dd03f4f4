/*
 * Runs the main window's tab area. It keeps the list of shown views, tracks which one is active,
 * and opens profile and report tabs when other view models ask. Fixed views are resolved from the
 * service provider and added when first shown. Profile and report tabs get ids from 1000 upward
 * and are announced to MainWindow through OnNewTab and OnRemoveTab. The class also holds the
 * licence state for Pro-only features and the reminder. Once MainFormLoaded becomes true, it runs
 * the first-start licence prompt, then the old database migration, then a background update check.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NTFSPermissionsAuditor.Dialogs;
using NTFSPermissionsAuditor.Models;
using NTFSPermissionsAuditor.Utils;
using Task = System.Threading.Tasks.Task;

namespace NTFSPermissionsAuditor.ViewModels;

/* View model of the main window: the tabs (fixed views and opened profiles and reports), the
 * licence, and what runs once the window has loaded (old database migration, update check).
 */
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Ids of the fixed views. MainWindow passes these to SwitchActiveActionsAsync, and
    /// GetFixedViewModel maps them to views.
    /// </summary>
    public const int HomeViewModelId = 1;
    public const int SettingsViewModelId = 2;
    public const int TaskListViewModelId = 5;
    public const int FilterListViewModelId = 6;
    public const int HistoryViewModelId = 7;

    // Opened tabs are numbered from here, above every fixed id.
    private const int FirstTabViewModelId = 1000;

    private readonly ILogger<MainViewModel> _log;
    private readonly IServiceProvider _services;
    private readonly UserSettingsHelper _settings;
    private readonly LicenseHelper _license;
    private readonly IDialogFacade _dialog;

    /// <summary>
    /// Grows by one for each opened tab and is never reset, so a closed tab's id is not reused
    /// while the program runs.
    /// </summary>
    private int _nextTabViewModelId = FirstTabViewModelId;
    /// <summary>
    /// Keeps the OnFiltersEdited handler from being added again each time the FilterListViewModel
    /// getter runs.
    /// </summary>
    private bool _filterListSubscribed;

    /// <summary>
    /// OpenTab raises OnNewTab before showing the tab so that a handler can set MenuText on the
    /// args. CloseTab raises OnRemoveTab after the view has been removed.
    /// </summary>
    public event EventHandler<NewTabEventArgs>? OnNewTab;
    public event EventHandler<RemoveTabEventArgs>? OnRemoveTab;

    /// <summary>
    /// The views shown in the tab area: the fixed ones once they have been opened, and every
    /// opened profile and report.
    /// </summary>
    public ObservableCollection<ViewModelBaseWithId> ActionViewModels { get; } = new();

    [ObservableProperty]
    private ViewModelBaseWithId? activeViewModel;

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private bool mainFormLoaded;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LicenseMode))]
    [NotifyPropertyChangedFor(nameof(AppTitle))]
    private LicenseInfo licenseInfo = new();

    [ObservableProperty]
    private bool showLicenseReminder;

    public LicenseInfo.LicenseMode LicenseMode => LicenseInfo.Mode;

    /// <summary>
    /// The mode name appears only while IsPro holds; otherwise the title says Free, whatever mode
    /// is stored.
    /// </summary>
    public string AppTitle => "NTFS Permissions Auditor " + (IsPro() ? LicenseInfo.Mode.ToString() : "Free") + " " + VersionUtils.GetCurrentVersionNumber();

    /// <summary>
    /// Switches to the view with the given ViewModelId. (MainWindow binds it by this name.)
    /// </summary>
    public IAsyncRelayCommand<int> SwitchActiveActionsAsyncCommand { get; }

    // The fixed views query the database in their constructors, so they are built on first use,
    // after the schema migration has run.
    public HomeViewModel HomeViewModel => _services.GetRequiredService<HomeViewModel>();
    public SettingsViewModel SettingsViewModel => _services.GetRequiredService<SettingsViewModel>();
    public TaskListViewModel TaskListViewModel => _services.GetRequiredService<TaskListViewModel>();
    public HistoryViewModel HistoryViewModel => _services.GetRequiredService<HistoryViewModel>();
    public FilterListViewModel FilterListViewModel
    {
        get
        {
            var vm = _services.GetRequiredService<FilterListViewModel>();
            if (!_filterListSubscribed)
            {
                vm.OnFiltersEdited += FilterListViewModel_OnFiltersEdited;
                _filterListSubscribed = true;
            }
            return vm;
        }
    }

    public MainViewModel(
        ILogger<MainViewModel> logger,
        IServiceProvider services,
        UserSettingsHelper userSettings,
        LicenseHelper licenseHelper,
        IDialogFacade dialogFacade)
    {
        _log = logger;
        _services = services;
        _settings = userSettings;
        _license = licenseHelper;
        _dialog = dialogFacade;

        SwitchActiveActionsAsyncCommand = new AsyncRelayCommand<int>(SwitchActiveActionsAsync);

        // The licence is read before the first view is shown, so IsPro already has data when Home
        // becomes the first and active tab.
        RefreshLicenseInfo();
        ShowViewModel(HomeViewModel);
    }

    #region Tabs

    /// <summary>
    /// Returns null for ids that have no fixed view, which turns the switch into a no-op.
    /// </summary>
    private ViewModelBaseWithId? GetFixedViewModel(int viewModelId)
    {
        switch (viewModelId)
        {
            case HomeViewModelId: return HomeViewModel;
            case SettingsViewModelId: return SettingsViewModel;
            case TaskListViewModelId: return TaskListViewModel;
            case FilterListViewModelId: return FilterListViewModel;
            case HistoryViewModelId: return HistoryViewModel;
            default: return null;
        }
    }

    private void ShowViewModel(ViewModelBaseWithId viewModel)
    {
        // The ProVersionOnly handler is attached only when a view is first added, so showing the
        // view again does not attach it twice. CloseTab detaches it.
        if (!ActionViewModels.Contains(viewModel))
        {
            viewModel.ProVersionOnly += OnProVersionOnly;
            ActionViewModels.Add(viewModel);
        }
        ActiveViewModel = viewModel;
    }

    private async Task SwitchActiveActionsAsync(int viewModelId)
    {
        // The task list is checked before any lookup, so a non-Pro user only sees the Pro message
        // and the view is never built.
        if (viewModelId == TaskListViewModelId && !IsPro())
        {
            ShowProOnlyMessage("Scheduled tasks are a Pro feature that runs saved audits, exports and e-mails them on a schedule.");
            return;
        }
        // A view that is already shown takes precedence. Fixed views are resolved only when they
        // are not in the list yet.
        var viewModel = ActionViewModels.FirstOrDefault(x => x.ViewModelId == viewModelId) ?? GetFixedViewModel(viewModelId);
        if (viewModel == null || viewModel == ActiveViewModel)
        {
            return;
        }

        // MainWindow clears IsLoading once the tab control has changed its selection.
        IsLoading = true;
        // Yielding lets the UI thread process the IsLoading change before the refresh and the
        // switch run.
        await Task.Yield();

        // History and settings reload only if they were shown before; on first use, their
        // construction already reads current data.
        if (viewModel is HistoryViewModel history && ActionViewModels.Contains(history))
        {
            history.RefreshDataCommand.Execute(null);
        }
        if (viewModel is SettingsViewModel settings && ActionViewModels.Contains(settings))
        {
            settings.LoadSettings();
        }
        ShowViewModel(viewModel);
    }

    /// <summary>
    /// Adds an opened profile or report as a tab with a new id, lets MainWindow add its menu
    /// entry, and shows it.
    /// </summary>
    private NewTabEventArgs OpenTab(ViewModelBaseWithId viewModel, string tabName, ButtonTypes buttonType)
    {
        // The post-increment gives the first tab 1000 and the next one 1001.
        viewModel.ViewModelId = _nextTabViewModelId++;

        var args = new NewTabEventArgs { ViewModelId = viewModel.ViewModelId, TabName = tabName, ButtonType = buttonType };
        OnNewTab?.Invoke(this, args);

        // Set only when a view was already active, so that a selection change follows to end the
        // loading state.
        IsLoading = ActiveViewModel != null;
        ShowViewModel(viewModel);
        return args;
    }

    [RelayCommand]
    private void CloseTab(int viewModelId)
    {
        // The lower bound on the id excludes the fixed views, so this command can never close
        // them.
        var viewModel = ActionViewModels.FirstOrDefault(x => x.ViewModelId == viewModelId && x.ViewModelId >= FirstTabViewModelId);
        if (viewModel == null)
        {
            return;
        }

        if (viewModel is ReportViewModel report && !StopReportBeforeClose(report))
        {
            return;
        }

        viewModel.ProVersionOnly -= OnProVersionOnly;
        ActionViewModels.Remove(viewModel);
        OnRemoveTab?.Invoke(this, new RemoveTabEventArgs { ActionViewModelId = viewModelId });

        // Closing the active tab falls back to Home.
        if (ActiveViewModel == viewModel)
        {
            ShowViewModel(HomeViewModel);
        }
    }

    /// <summary>
    /// Returns true when the report may be closed: at once if it is idle, or after the user agrees
    /// to stop it. In the second case, StopReportGenerationCommand runs first.
    /// </summary>
    private bool StopReportBeforeClose(ReportViewModel report)
    {
        if (!report.IsRunning)
        {
            return true;
        }

        var result = _dialog.ShowYesNoQuestionDialog(null, "Close", "This tab is still working. Do you want to stop it and close the tab?", "Yes", "No", false);
        if (result.DialogResult != DialogResult.Yes)
        {
            return false;
        }

        report.StopReportGenerationCommand.Execute(null);
        return true;
    }

    public void OpenProfile(Profile? profile)
    {
        var viewModel = _services.GetRequiredService<ProfileViewModel>();
        viewModel.LoadProfile(profile);

        // The tab title comes from the profile LoadProfile selected, or is "New profile" while
        // that name is empty.
        var args = OpenTab(viewModel, string.IsNullOrEmpty(viewModel.SelectedProfile.Name) ? "New profile" : viewModel.SelectedProfile.Name, ButtonTypes.Profile);
        // MenuText is read back from the args after the OnNewTab handlers have run.
        viewModel.MenuTextBlock = args.MenuText;
    }

    private ReportViewModel OpenReport(string tabName)
    {
        var viewModel = _services.GetRequiredService<ReportViewModel>();

        var args = OpenTab(viewModel, tabName, ButtonTypes.GenerateReport);
        viewModel.MenuTextBlock = args.MenuText;
        return viewModel;
    }

    public void StartAudit(Profile profile)
    {
        OpenReport(profile.Name).StartAudit(profile);
    }

    public void ShowResults(int reportId)
    {
        // Loading is not awaited. The tab appears at once and fills in when LoadReportAsync
        // completes.
        _ = OpenReport("Report").LoadReportAsync(reportId);
    }

    public void CompareReports(ReportHistory first, ReportHistory second)
    {
        _ = OpenReport("Comparison").CompareReportAsync(first.ReportID, second.ReportID);
    }

    /// <summary>
    /// Each open report and profile tab re-reads its filters whenever the filter list is edited.
    /// </summary>
    private void FilterListViewModel_OnFiltersEdited(object? sender, EventArgs e)
    {
        foreach (var report in ActionViewModels.OfType<ReportViewModel>())
        {
            report.RefreshFilters();
        }
        foreach (var profile in ActionViewModels.OfType<ProfileViewModel>())
        {
            profile.RefreshFilters();
        }
    }

    #endregion

    #region Licence

    /// <summary>
    /// True with a valid Pro licence or a trial that has not expired.
    /// </summary>
    public bool IsPro()
    {
        // Without licence data, the result is not Pro whatever Mode holds.
        return LicenseInfo.HaveLicenseData
            && (LicenseInfo.Mode == LicenseInfo.LicenseMode.Pro || LicenseInfo.Mode == LicenseInfo.LicenseMode.Trial);
    }

    /// <summary>
    /// Reads the licence again (it is kept, as IsPro is asked often).
    /// </summary>
    public void RefreshLicenseInfo()
    {
        // Setting LicenseInfo also notifies LicenseMode and AppTitle through the attributes on its
        // field.
        LicenseInfo = _license.GetLicenseInfo();
        ShowLicenseReminder = NeedsLicenseReminder();
    }

    private void OnProVersionOnly(object? sender, ProOnlyEventArgs e)
    {
        // The args carry the answer back to the raising view: CanContinue tells it whether to go
        // on.
        e.CanContinue = IsPro();
        if (!e.CanContinue)
        {
            ShowProOnlyMessage(e.ProOnlyMessage);
        }
    }

    private void ShowProOnlyMessage(string message)
    {
        var result = _dialog.ShowYesNoQuestionDialog(null, "Pro feature",
            message + Environment.NewLine + Environment.NewLine + "This feature needs a Pro licence. You can register a licence key now.",
            "Register licence", "Close", false);
        if (result.DialogResult == DialogResult.Yes)
        {
            RegisterLicense(null);
        }
    }

    [RelayCommand]
    public void RegisterLicense(object? owner)
    {
        var result = _dialog.ShowRegisterLicenseDialog((Window)owner);
        if (result.DialogResult == DialogResult.Save)
        {
            RefreshLicenseInfo();
        }
    }

    /// <summary>
    /// At the first start there is no licence data: offer to register a key, else continue as Free.
    /// </summary>
    private void CheckFirstStart()
    {
        if (LicenseInfo.HaveLicenseData)
        {
            return;
        }

        // Any result other than Save, including simply closing the dialog, registers the Free
        // licence.
        var result = _dialog.ShowRegisterLicenseDialog(null);
        if (result.DialogResult != DialogResult.Save)
        {
            _license.RegisterFree();
        }
        RefreshLicenseInfo();
    }

    public int GetDismissCount()
    {
        return _settings.LicenseDismissCount;
    }

    /// <summary>
    /// Days the licence reminder stays hidden after its n-th dismissal (n from 0). MainWindow
    /// labels its button with the same table.
    /// </summary>
    public static int GetDismissDays(int dismissCount)
    {
        // For example, the first dismissal (count 0) hides the reminder for 2 days, and the fourth
        // and every later one hide it for 30.
        if (dismissCount == 0) return 2;
        if (dismissCount == 1) return 5;
        if (dismissCount == 2) return 15;
        return 30;
    }

    [RelayCommand]
    private void DismissLicenseReminder()
    {
        int dismissCount = _settings.LicenseDismissCount;
        // The time is stored before the count grows, and NeedsLicenseReminder reads both of them.
        _settings.LastLicenseReminderDismissed = DateTime.Now;
        _settings.LicenseDismissCount = dismissCount + 1;
        ShowLicenseReminder = false;
    }

    /// <summary>
    /// The reminder is shown for an expired trial or a Pro licence past its end date, unless it
    /// was dismissed and its days have not passed.
    /// </summary>
    private bool NeedsLicenseReminder()
    {
        // A Pro licence without an end date (the default value) never counts as overdue. Because
        // only dates are compared, the reminder starts on the day after the end date.
        bool overdue = LicenseInfo.Mode == LicenseInfo.LicenseMode.Expired
            || (LicenseInfo.Mode == LicenseInfo.LicenseMode.Pro && LicenseInfo.LicenseEndDate != default && LicenseInfo.LicenseEndDate.Date < DateTime.Today);
        if (!overdue)
        {
            return false;
        }

        int dismissCount = _settings.LicenseDismissCount;
        // The wait uses the count as it stood before the last dismissal. After two dismissals the
        // count is 2, GetDismissDays(1) gives 5, and the reminder returns 5 days after the last
        // dismissal.
        return dismissCount == 0 || DateTime.Now >= _settings.LastLicenseReminderDismissed.AddDays(GetDismissDays(dismissCount - 1));
    }

    #endregion

    #region Startup

    /// <summary>
    /// Called on every change of MainFormLoaded but acts only when it becomes true. The update
    /// check is started without being awaited.
    /// </summary>
    partial void OnMainFormLoadedChanged(bool value)
    {
        if (!value)
        {
            return;
        }

        CheckFirstStart();
        MigrateOldDatabase();
        if (_settings.AutoUpdateCheck)
        {
            _ = CheckForUpdatesAsync();
        }
    }

    /// <summary>
    /// Offers to copy the profiles, filters and tasks of the old version's database, until the
    /// user has answered Yes or No. The state is kept in the OldDbMigrateState setting.
    /// </summary>
    public DbMigrateStates MigrateOldDatabase()
    {
        var state = _settings.OldDbMigrateState;
        // Only None and AskLater lead to a check; any other stored state is returned at once.
        if (state != DbMigrateStates.None && state != DbMigrateStates.AskLater)
        {
            return state;
        }

        DBHelper dbHelper;
        try
        {
            // Its constructor throws when there is no old database.
            dbHelper = _services.GetRequiredService<DBHelper>();
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "No old database found.");
            // NotFound is stored, so later starts skip the check.
            _settings.OldDbMigrateState = DbMigrateStates.NotFound;
            return DbMigrateStates.NotFound;
        }

        try
        {
            if (!dbHelper.Init())
            {
                // The state is returned without being stored, so the check repeats at the next
                // start.
                return state;
            }

            int filterCount = dbHelper.ReadFilterGroups();
            int profileCount = dbHelper.ReadProfiles();
            int taskCount = dbHelper.ReadTaskList();
            // An old database with nothing to copy is marked done without asking the user.
            if (filterCount + profileCount + taskCount == 0)
            {
                state = DbMigrateStates.MigrationDone;
            }
            else
            {
                var result = _dialog.ShowYesNoQuestionDialog(null, "Old database found",
                    $"A database of an older version was found ({dbHelper.DBLocationInfo}) with {profileCount} profile(s), {filterCount} filter(s) and {taskCount} task(s).{Environment.NewLine}Do you want to copy them into this version?",
                    "Yes", "No", true);

                switch (result.DialogResult)
                {
                    case DialogResult.Yes:
                        dbHelper.MigrateProfiles();
                        dbHelper.MigrateTasks();
                        state = DbMigrateStates.MigrationDone;
                        // The home list is reloaded so that the copied profiles appear.
                        HomeViewModel.RefreshProfiles();
                        break;
                    case DialogResult.No:
                        state = DbMigrateStates.DontMigrate;
                        break;
                    // Any other result, such as closing the dialog, leaves the question for a
                    // later start.
                    default:
                        state = DbMigrateStates.AskLater;
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Old database migration failed.");
            // After a failure, the earlier state is returned without being saved, so the offer
            // comes back next time.
            return state;
        }

        _settings.OldDbMigrateState = state;
        return state;
    }

    private async Task CheckForUpdatesAsync()
    {
        // The licence is read on the calling thread before the request moves to the thread pool.
        bool isPro = IsPro();
        NewVersionInfo? newVersion = await Task.Run(() => GetVersionUpdates(isPro));

        // Not while an audit or export is running.
        if (newVersion != null && !ActionViewModels.OfType<ReportViewModel>().Any(x => x.IsRunning))
        {
            _dialog.ShowUpdateDialog(null, newVersion);
        }
    }

    /// <summary>
    /// Asks the version server; its answer is "version=x.y.z;changelog=line&lt;br&gt;line...".
    /// Returns null unless that version is newer than this one.
    /// </summary>
    private NewVersionInfo? GetVersionUpdates(bool isPro)
    {
        try
        {
            string currentVersion = VersionUtils.GetCurrentVersionNumber();
            string response = VersionUtils.SendRequest(currentVersion, string.Empty, isPro);
            if (string.IsNullOrEmpty(response))
            {
                return null;
            }

            // For example, a reply with version=1.10 and two changelog lines gives the newest
            // version 1.10 and a two-item array. Empty pieces between separators are dropped.
            string[] responses = response.Split(';');
            if (responses.Length > 1 && responses[0].StartsWith("version=") && responses[1].StartsWith("changelog="))
            {
                string newestVersion = responses[0].Substring("version=".Length);
                string[] changelog = responses[1].Substring("changelog=".Length).Split("<br>", StringSplitOptions.RemoveEmptyEntries);

                // System.Version compares each part as a number, so 1.10 counts as newer than 1.9.
                // A malformed string throws, which ends in the catch and gives null.
                if (new Version(newestVersion) > new Version(currentVersion))
                {
                    return new NewVersionInfo(newestVersion, changelog);
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Update check failed.");
        }
        return null;
    }

    #endregion
}
