/*
 * Drives the report screen. It runs audits over a profile's selected directories, loads saved
 * reports, compares two reports, applies filter groups, builds the account view, and exports
 * folder, account, change and NIS2 reports. An audit starts one Generator task per selected root
 * directory, and all of them share one cancellation source. OnAllAuditsCompleted then either
 * commits the streamed save and reloads the report from the database, or inserts the in-memory
 * roots in sorted order. Every export follows the same path: a Pro prompt, a save dialog, a
 * progress-message registration, then a Do…Async method that disposes its token source and
 * unregisters in finally. Error logs and progress rows are changed through the WPF dispatcher,
 * because audits and exports report from worker threads.
 */
using System.CodeDom.Compiler;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using NTFSPermissionsAuditor.Core;
using NTFSPermissionsAuditor.Database;
using NTFSPermissionsAuditor.Dialogs;
using NTFSPermissionsAuditor.Export;
using NTFSPermissionsAuditor.Filters;
using NTFSPermissionsAuditor.Models;
using NTFSPermissionsAuditor.Utils;
using NTFSPermissionsAuditor.Views;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Syncfusion.Windows.Controls.Notification;
using static NTFSPermissionsAuditor.Core.Generator;
using static NTFSPermissionsAuditor.Filters.FilterItem;
using static NTFSPermissionsAuditor.Models.ProfileReportDto;
using static NTFSPermissionsAuditor.Models.Task;
using static NTFSPermissionsAuditor.Utils.WindowsAPI;
using Task = System.Threading.Tasks.Task;
namespace NTFSPermissionsAuditor.ViewModels;

public partial class ReportViewModel : ViewModelBaseWithId
{
    /// <summary>
    /// Backing value for ViewModelId, starting at 400. The setter overwrites it without raising a
    /// property change.
    /// </summary>
    private int _viewModelId = 400;

    public override int ViewModelId
    {
        get => _viewModelId;
        set
        {
            _viewModelId = value;
        }
    }

    /// <summary>
    /// Raised from the HaveLogs getter, with a null sender, whenever it is read while errors exist.
    /// The view uses it to open the error log splitter.
    /// </summary>
    public event EventHandler OnExpandErrorLogSplitter;
    /// <summary>
    /// Raised from the HaveLogs getter, with a null sender, whenever it is read while the error
    /// list is empty.
    /// </summary>
    public event EventHandler OnCollapseErrorLogSplitter;
    /// <summary>
    /// Raised after filtering, clearing a filter, or finishing an audit, so the view can rebuild
    /// its folder tree display.
    /// </summary>
    public event EventHandler OnResetFolderTree;

    /// <summary>
    /// Export mode codes passed to ExportReport and DoExportReportAsync. 1 is the folder view and 2
    /// the account view. They become the two boolean view flags handed to ExportGenerator.Init.
    /// </summary>
    private int EXPORT_MODE_FOLDERS = 1;
    private int EXPORT_MODE_USERS = 2;
    /// <summary>
    /// Cancellation source for the export in progress. Each Do…Async method creates it and disposes
    /// and nulls it in finally, so StopReportGeneration only cancels it while an export is live.
    /// </summary>
    private CancellationTokenSource tokenSource;
    /// <summary>
    /// Token of tokenSource, stored for folder, account and change exports. The NIS2 export keeps
    /// its token in a local instead.
    /// </summary>
    private CancellationToken token;

    /// <summary>
    /// Cancellation source shared by all Generator tasks of one audit. StartAudit creates it and
    /// OnAllAuditsCompleted disposes it after reading whether cancellation was requested.
    /// </summary>
    private CancellationTokenSource CTSource { get; set; }
    private readonly SQLiteDbContext _db;
    private readonly ILogger<ReportViewModel> _log;
    private readonly ILogger<Generator> _logGenerator;
    private readonly UserSettingsHelper _settings;
    private readonly PrincipalViewGenerator _principalViewGenerator;
    private readonly ReportComparator _comparator;
    private readonly IDialogFacade _dialog;
    /// <summary>
    /// Each long operation picks a random entry from animationTypesList as its progress animation,
    /// using this generator.
    /// </summary>
    private Random random = new Random();
    /// <summary>
    /// Every value of AnimationTypes, listed once so an index from random.Next(Count) always lands
    /// on a valid value.
    /// </summary>
    private List<AnimationTypes> animationTypesList = Enum.GetValues(typeof(AnimationTypes)).Cast<AnimationTypes>().ToList();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyFilterCommand))] // WICHTIG: Benachrichtigt den Button-Status über Änderungen der Filter-Auswahl
    private FilterGroup selectedFilterGroup;
    [ObservableProperty]
    private ObservableCollection<FilterGroup> filterGroups;
    /// <summary>
    /// Filter link groups built from SelectedFilterGroup by PrepareFilterLinkGroups. They are
    /// replaced on each apply and read by the background filtering task.
    /// </summary>
    private List<FilterLinkGroup> reportFilterGroups;
    /// <summary>
    /// Optional menu label. When set, its Text shows the profile name plus a bracketed state such
    /// as [Loading], [Comparing] or the report state, and every use checks it for null first.
    /// </summary>
    [ObservableProperty]
    private TextBlock menuTextBlock;
    [ObservableProperty]
    private Profile selectedProfile;
    [ObservableProperty]
    private bool isRunning;
    [ObservableProperty]
    private string startTime;
    [ObservableProperty]
    private bool showReportTimes;
    [ObservableProperty]
    private string progressMessage;
    [ObservableProperty]
    private bool isProgressCancelEnabled = true;
    [ObservableProperty]
    private AnimationTypes auditProgressAnimation = AnimationTypes.SlideLeftFadeIn;
    [ObservableProperty]
    private string endTime;
    [ObservableProperty]
    private string stopButtonLabel = "Stop";
    [ObservableProperty]
    private bool showProfileInfo = true;
    [ObservableProperty]
    private string reportTitle;
    [ObservableProperty]
    private Report selectedReport;
    [ObservableProperty]
    private int selectedTabIndex;
    [ObservableProperty]
    private bool principalViewPrepared;
    /// <summary>
    /// One row per progress key, matched by ProgressItem. ClearProgressLogs creates it on first
    /// use, so it must run before anything adds rows; StartAudit calls it before adding the root
    /// header row.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<AuditProgressItem> auditorFolderProgress;
    /// <summary>
    /// Change it only through AddErrorLog and ClearErrorLogs. Those raise the notifications for
    /// ErrorText, HaveLogs and HaveLogsBool, which are computed from this list.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ErrorLog> errorsCollection = new ObservableCollection<ErrorLog>();
    /// <summary>
    /// Result of CompareReportAsync and the input snapshot for the change report export.
    /// </summary>
    [ObservableProperty]
    private ObservableRangeCollection<ReportChanges> changeReport;
    /// <summary>
    /// Switching this also switches the visible tab through OnShowChangeReportChanged.
    /// </summary>
    [ObservableProperty]
    private bool showChangeReport;
    /// <summary>
    /// Folders of the selected report that carry share permissions. RefreshShareView replaces the
    /// whole collection instead of editing it.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Folder> shareFolders = new ObservableCollection<Folder>();
    [ObservableProperty]
    private bool showSharePermissions;

    /// <summary>
    /// Each label appends "(Pro only)" when IsProVersion is false, for example "Customize
    /// columns(Pro only)". Each read resolves MainViewModel through IsProVersion.
    /// </summary>
    public string CustomizeColumnsLabel => "Customize columns" + (IsProVersion ? "" : "(Pro only)");
    public string ExportFolderViewLabel => "Export Folder view" + (IsProVersion ? "" : "(Pro only)");
    public string ExportAccountViewLabel => "Export Account View" + (IsProVersion ? "" : "(Pro only)");

    /// <summary>
    /// Read straight from the user settings on every access, with no change notification of its
    /// own.
    /// </summary>
    public bool HideNIS2Features => _settings.HideNIS2Features;

    /// <summary>
    /// Pass-through to UserSettingsHelper: the view model keeps no copy and only raises the change
    /// so bindings refresh. The other export option properties below follow the same pattern.
    /// </summary>
    public bool ExportIncludeMetadata
    {
        get { return _settings.ExportIncludeMetadata; }
        set
        {
            _settings.ExportIncludeMetadata = value;
            OnPropertyChanged(nameof(ExportIncludeMetadata));
        }
    }

    public bool ExportExcludeEmptyMetadataFields
    {
        get { return _settings.ExportExcludeEmptyMetadataFields; }
        set
        {
            _settings.ExportExcludeEmptyMetadataFields = value;
            OnPropertyChanged(nameof(ExportExcludeEmptyMetadataFields));
        }
    }

    public bool ImproveExportPerformance
    {
        get { return _settings.ImproveExportPerformance; }
        set
        {
            _settings.ImproveExportPerformance = value;
            OnPropertyChanged(nameof(ImproveExportPerformance));
        }
    }

    public bool ExportIncludeCellBorders
    {
        get { return _settings.ExportIncludeCellBorders; }
        set
        {
            _settings.ExportIncludeCellBorders = value;
            OnPropertyChanged(nameof(ExportIncludeCellBorders));
        }
    }

    public bool ExportSplitByTopFolder
    {
        get { return _settings.ExportSplitByTopFolder; }
        set
        {
            _settings.ExportSplitByTopFolder = value;
            OnPropertyChanged(nameof(ExportSplitByTopFolder));
        }
    }

    public bool ExportIncludeMembers
    {
        get { return _settings.ExportIncludeMembers; }
        set
        {
            _settings.ExportIncludeMembers = value;
            OnPropertyChanged(nameof(ExportIncludeMembers));
        }
    }

    public bool ExportExcludeMembersFromMain
    {
        get { return _settings.ExportExcludeMembersFromMain; }
        set
        {
            _settings.ExportExcludeMembersFromMain = value;
            OnPropertyChanged(nameof(ExportExcludeMembersFromMain));
        }
    }

    /// <summary>
    /// This getter has a side effect. AddErrorLog and ClearErrorLogs raise a change for HaveLogs,
    /// bindings re-read it, and each read fires the expand or collapse event that opens or closes
    /// the error splitter.
    /// </summary>
    public Visibility HaveLogs 
    {
        get
        {
            // Events für Expander ausfeuern
            if (ErrorsCollection.Count > 0)
            {
                OnExpandErrorLogSplitter?.Invoke(null, new EventArgs());
                return Visibility.Visible;
            }

            OnCollapseErrorLogSplitter?.Invoke(null, new EventArgs());
            return Visibility.Collapsed;
        } 
    }

    /// <summary>
    /// Same test as HaveLogs but without firing the splitter events.
    /// </summary>
    public bool HaveLogsBool
    {
        get
        {
            return ErrorsCollection.Count > 0;
        }
    }

    /// <summary>
    /// Recomputed from ErrorsCollection on every read; refreshed in the UI only when ErrorText
    /// change notifications are raised.
    /// </summary>
    public string ErrorText { get => GetErrorOverview(); }

    /// <summary>
    /// Populate ShareFolders from the currently selected report.
    /// Iterates the folder tree and collects all folders that have shared permissions.
    /// </summary>
    public void RefreshShareView()
    {
        // The new collection is filled separately and then assigned, so bindings see a single
        // replacement. Without Pro or without a folder tree it stays empty and
        // ShowSharePermissions becomes false. Any exception is only logged, leaving the previous
        // share view in place.
        try
        {
            var newShareFolders = new ObservableCollection<Folder>();

            if (IsProVersion && SelectedReport?.FolderTree != null)
            {
                foreach (var folder in SelectedReport.FolderTree)
                {
                    CollectShareFolders(folder, newShareFolders);
                }
            }

            ShareFolders = newShareFolders;
            ShowSharePermissions = newShareFolders.Count > 0;
        }
        catch (Exception e)
        {
            _log?.LogError(e, "Failed to refresh share permissions view");
        }
    }

    /// <summary>
    /// Depth-first, pre-order walk: a folder is added before its children, so parents always
    /// precede their descendants in the result. A null folder or a null child list ends that
    /// branch.
    /// </summary>
    private void CollectShareFolders(Folder folder, ObservableCollection<Folder> result)
    {
        if (folder == null)
        {
            return;
        }

        if (folder.SharedPermissions != null && folder.SharedPermissions.Count > 0)
        {
            result.Add(folder);
        }

        if (folder.ChildFolders != null)
        {
            foreach (var child in folder.ChildFolders)
            {
                CollectShareFolders(child, result);
            }
        }
    }

    /// <summary>
    /// Not cached: each read resolves MainViewModel from the service provider. GetRequiredService
    /// throws if MainViewModel is not registered.
    /// </summary>
    public bool IsProVersion
    {
        get
        {
            // Pro-Status wird zentral in der MainView verwaltet
            var mainViewModel = App.ServiceProvider.GetRequiredService<MainViewModel>();
            return mainViewModel.IsPro();
        }
    }

    /// <summary>
    /// RefreshFilters runs here, so constructing the view model already queries the filter groups
    /// from the database.
    /// </summary>
    public ReportViewModel(ILogger<ReportViewModel> logger,
        UserSettingsHelper userSettingsHelper,
        SQLiteDbContext db,
        PrincipalViewGenerator principalViewGenerator,
        ReportComparator comparator,
        IDialogFacade dialog,
        ILogger<Generator> generatorLogger)
    {
        _log = logger;
        _settings = userSettingsHelper;
        _db = db;
        _principalViewGenerator = principalViewGenerator;
        _comparator = comparator;
        _dialog = dialog;
        _logGenerator = generatorLogger;
        RefreshFilters();
    }

    /// <summary>
    /// The export runs only if the OnProVersionOnly handler leaves CanContinue true. Cancelling the
    /// save dialog returns before anything is registered. Afterwards the user is offered to open
    /// the written PDF with the shell.
    /// </summary>
    [RelayCommand]
    private async void ExportNIS2Report()
    {
        const string proOnlyMessage = "NIS2 Compliance Reports are a Pro feature that helps demonstrate compliance with EU cybersecurity regulations.";
        var proEventArgs = new ProOnlyEventArgs { ProOnlyMessage = proOnlyMessage };
        OnProVersionOnly(proEventArgs);
        if (!proEventArgs.CanContinue)
        {
            return;
        }

        _log.LogInformation("Export: NIS2 Compliance Report");
        // Empties the progress rows left over from the previous operation.
        ClearProgressLogs();

        var saveFileDialog = new SaveFileDialog
        {
            Filter = "PDF file(*.pdf)|*.pdf",
            FileName = "NIS2_Compliance_Report"
        };

        if (saveFileDialog.ShowDialog() != true)
        {
            return;
        }

        string savePath = saveFileDialog.FileName;

        // Registers for ProgressStatusMessage so the generator's progress messages reach
        // AuditorFolderProgress. DoExportNIS2ReportAsync unregisters in its finally.
        RegisterMessanger();

        var result = await DoExportNIS2ReportAsync(savePath);

        if (result.Ok)
        {
            if (MessageBox.Show("NIS2 Compliance Report export done!\nWould you like to open the file now?", "Success", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = savePath,
                    UseShellExecute = true
                });
            }
        }
        else
        {
            MessageBox.Show(result.ErrorMsg, "Failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task<ExportResult> DoExportNIS2ReportAsync(string savePath)
    {
        ExportResult result = null;
        // Stored in the field so StopReportGeneration can cancel this export.
        tokenSource = new CancellationTokenSource();
        CancellationToken cancelToken = tokenSource.Token;

        try
        {
            StartTime = DateTime.Now.ToString("HH:mm:ss");
            ShowReportTimes = true;
            ProgressMessage = "Generating NIS2 compliance report...";
            IsProgressCancelEnabled = true;
            AuditProgressAnimation = animationTypesList[random.Next(animationTypesList.Count)];
            IsRunning = true;

            var colSettings = _settings.ExportColumnSettings;
            Profile profile = null;
            try
            {
                // The profile is reloaded with its excluded items and directories. A profile from
                // LoadReportAsync comes from a no-tracking query that includes only the base
                // filter group.
                profile = _db.Profiles
                    .Include(p => p.ExcludedItems)
                    .Include(p => p.Directories)
                    .FirstOrDefault(x => x.Id == SelectedReport.Profile.Id);

                if (profile == null)
                {
                    // Returning here still runs the finally block, so running state, token and
                    // messenger are reset.
                    _log.LogError($"No profile found with ID: {SelectedReport.Profile?.Id}");
                    return new ExportResult($"Export failed! Error: No profile found with ID: {SelectedReport.Profile?.Id}");
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Error loading profile");
                // The rethrow reaches the outer catch, which logs again, adds an error log entry
                // and returns a failure result.
                throw;
            }
            _log.LogDebug($"Profile is loaded from DB. Try to get exclude items.");

            // Exclude items are split by type. The two account types become ExcludedAccounts and
            // every other type becomes ExcludedDirectories; for example, an AccountNameContains
            // item is only an account exclusion.
            var allExcludes = profile.ExcludedItems.ToList();
            _log.LogDebug("All exclude items loaded.");

            profile.ExcludedDirectories = new ObservableCollection<ExcludeItem>(allExcludes.Where(x => x.Type != ExcludeItem.ExcludeType.PrincipalAccountName && x.Type != ExcludeItem.ExcludeType.AccountNameContains));
            _log.LogDebug($"ExcludedDirectories loaded");

            profile.ExcludedAccounts = new ObservableCollection<ExcludeItem>(allExcludes.Where(x => x.Type == ExcludeItem.ExcludeType.PrincipalAccountName || x.Type == ExcludeItem.ExcludeType.AccountNameContains));
            _log.LogDebug($"ExcludedAccounts loaded");

            var exportGenerator = App.ServiceProvider.GetRequiredService<ExportGenerator>();
            // Unlike the folder and account exports, this passes false for both view flags, an
            // empty string where they pass App.DbLocation, and false where they pass
            // IsExportFilterActive().
            exportGenerator.Init(SelectedReport, savePath, false, false, IsProVersion, colSettings, cancelToken, profile, "", false);

            // Runs on a pool thread. The token given to Task.Run only stops a task that has not
            // started yet; stopping during the export depends on the generator observing the token
            // it received in Init.
            var exportSuccess = await Task.Run(() => exportGenerator.Export(ExportFormats.NIS2ComplianceReport), cancelToken);
            if (exportSuccess)
            {
                result = new ExportResult();
            }
            else
            {
                result = new ExportResult("NIS2 report export failed!");
            }
        }
        catch (OperationCanceledException)
        {
            result = new ExportResult("NIS2 report export canceled!");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "DoExportNIS2ReportAsync failed!");
            AddErrorLog(new ErrorLog(ex, "", "NIS2 report export failed"));
            result = new ExportResult("NIS2 report export failed! Error: " + ex.Message);
        }
        finally
        {
            // Disposing and nulling here lets StopReportGeneration skip this source once the
            // export has ended.
            tokenSource.Dispose();
            tokenSource = null;
            UnRegisterMessanger();
            IsRunning = false;
            IsProgressCancelEnabled = true;
            EndTime = DateTime.Now.ToString("HH:mm:ss");
        }
         
        return result;
    }

    /// <summary>
    /// Loads the profile by SelectedReport.ProfileId with its directories and exclusions, or
    /// returns null when no row matches.
    /// </summary>
    private Profile GetProfileForReport()
    {
        return _db.Profiles
                    .Include(p => p.Directories)
                    .Include(p => p.ExcludedItems)
                    .FirstOrDefault(p => p.Id == SelectedReport.ProfileId);
    }


    public void RefreshFilters()
    {
        // AsNoTracking means edits to these groups are not tracked by the context. The whole
        // collection is replaced on each refresh.
        FilterGroups = new ObservableCollection<FilterGroup>(_db.FilterGroups.Include(o => o.FilterItems).AsNoTracking().ToList());
    }

    [RelayCommand]
    private void ShowProOnly()
    {
        // Only shows the Pro prompt; CanContinue is not checked afterwards.
        const string proOnlyMessage = "Filtering is a Pro feature that helps you identify specific permissions issues in your audit data.";
        var proEventArgs = new ProOnlyEventArgs { ProOnlyMessage = proOnlyMessage };
        OnProVersionOnly(proEventArgs);
    }

    /// <summary>
    /// A no-tracking query loads the first report with its profile, for labels only. Both full
    /// reports come from Report.LoadAsync. The inner finally shows the outcome dialog; the outer
    /// catch only logs, for example when no report has firstId and the profile name lookup throws.
    /// </summary>
    public async Task CompareReportAsync(int firstId, int secondId)
    {
        Report firstReportDto = null;
        try
        {
            firstReportDto = _db.Reports.AsNoTracking().Include(x => x.Profile).FirstOrDefault(x => x.Id == firstId);
            ShowChangeReport = false;
            
            if (MenuTextBlock != null)
            {
                MenuTextBlock.Text = firstReportDto.Profile.Name + " [Comparing]";
            }
            ReportTitle = firstReportDto.Profile.Name + "| Comparison";
            
            ShowProfileInfo = false;
            ProgressMessage = "Comparing...";
            // Comparisons cannot be stopped, so the cancel button is disabled.
            IsProgressCancelEnabled = false;
            AuditProgressAnimation = animationTypesList[random.Next(animationTypesList.Count)];
            IsRunning = true;

            ClearProgressLogs();
            StartTime = DateTime.Now.ToString("HH:mm:ss");
            ShowReportTimes = true;
            // Setting null and then a new collection raises two changes, so bindings drop the
            // previous comparison before the new list arrives.
            ChangeReport = null;
            ChangeReport = new ObservableRangeCollection<ReportChanges>();
            string errorMessage = string.Empty;
            try
            {
                Report firstReport = await Report.LoadAsync(firstId, App.DbLocation);
                Report secondReport = await Report.LoadAsync(secondId, App.DbLocation);

                var result = await _comparator.CompareAsync(firstReport, secondReport);
                // All differences are added in one AddRange call instead of one notification per
                // item.
                ChangeReport.AddRange(result, false);

                // Only the change list is kept, so both full reports are cleaned up right after
                // comparing.
                firstReport.Cleanup();
                secondReport.Cleanup();
                firstReport = null;
                secondReport = null;
            }
            catch (Exception e)
            {
                _log.LogError(e, "Report comparisons failed!");
                errorMessage = e.Message;
            }
            finally
            {
                IsRunning = false;
                EndTime = DateTime.Now.ToString("HH:mm:ss");
                IsProgressCancelEnabled = true;
                // An empty errorMessage means success. Zero changes leaves the change tab hidden
                // and shows "No differences"; any caught error shows its message instead.
                if (string.IsNullOrEmpty(errorMessage))
                {
                    ShowChangeReport = ChangeReport.Count > 0;
                    if (!ShowChangeReport)
                    {
                        MessageBox.Show("No differences have been found!", "No differences", MessageBoxButton.OK, MessageBoxImage.Information);
                    }

                }
                else
                {
                    MessageBox.Show("Comparison failed with error: " + errorMessage, "Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
        catch (Exception e)
        {
            _log.LogError(e, "Failed to compare reports");
        }
        finally
        {
            // Restores the plain profile name in the menu; it is skipped when the first report was
            // never found.
            IsRunning = false;
            if (MenuTextBlock != null && firstReportDto != null)
            {
                MenuTextBlock.Text = firstReportDto.Profile.Name;
            }
        }
    }


    /// <summary>
    /// Loads the report for the specified reportId from the database and updates the UI labels accordingly.
    /// </summary>
    /// <param name="reportId">The Id of the report to load.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task LoadReportAsync(int reportId)
    {
        Report reportData = null;
        try
        {
            // Get profile data, but we only need the data for the labels
            // If we load all report data here, it takes much longer and ist not necessary for this current situation
            reportData = _db.Reports.AsNoTracking()
                .Include(x => x.Profile)
                    .ThenInclude(p => p.BaseFilterGroup)
                        .ThenInclude(g => g.FilterItems)
                .FirstOrDefault(x => x.Id == reportId);

            if (MenuTextBlock != null)
            {
                MenuTextBlock.Text = reportData.Profile.Name + " [Loading]";
            }

            // Picks a random progress animation before showing the loading state.
            AuditProgressAnimation = animationTypesList[random.Next(animationTypesList.Count)];
            ProgressMessage = "Loading...";
            IsRunning = true;
            // The full folder tree comes from this second load. The lighter profile from the first
            // query is attached to it, since that query holds the base filter group.
            Report report = await Report.LoadAsync(reportId, App.DbLocation);
            report.Profile = reportData.Profile;

            // Reapply the profile's saved base filter group (filters and changes) to the loaded report
            var filterGroups = Generator.BuildProfileFilterGroups(report.Profile);
            // Filters are applied on a pool thread before the report is assigned, so the UI never
            // binds to a partly filtered tree. The last argument is true here, as in
            // OnAllAuditsCompleted, while quick filters pass false.
            if (filterGroups != null && filterGroups.Count > 0)
            {
                await Task.Run(() =>
                {
                    foreach (var folder in report.FolderTree)
                    {
                        FilterItem.GetFilterState(folder, filterGroups, true);
                    }
                });
            }

            // The assignment runs OnSelectedReportChanged, which rebuilds the share view for the
            // new report.
            SelectedReport = report;
            ReportTitle = reportData.Profile.Name;
            ShowProfileInfo = true;
        }
        catch (Exception e)
        {
            _log.LogError(e, "Failed to load report from DB");
            MessageBox.Show("Failed to load the report.\n\n" + e.Message, "Load Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsRunning = false;
            if (MenuTextBlock != null && reportData != null)
            {
                MenuTextBlock.Text = reportData.Profile.Name;
            }
        }
    }

    [RelayCommand]
    private void CustomizeColumns(object owner)
    {
        // The command parameter must be the owning Window; any other type makes the cast throw.
        _dialog.ShowColumnSettingsDialog((Window)owner);
    }


    [RelayCommand]
    private void ExportFolderView(int exportFormat)
    {
        // The command parameter is the numeric value of ExportFormats and is cast directly to the
        // enum.
        ExportReport(EXPORT_MODE_FOLDERS, (ExportFormats)exportFormat);
    }

    [RelayCommand]
    private void ExportAccountView(int exportFormat)
    {
        // Account view export; it may first prepare the principal view inside ExportReport.
        ExportReport(EXPORT_MODE_USERS, (ExportFormats)exportFormat);
    }

    [RelayCommand]
    private void ExportChangeReport(int exportFormat)
    {
        // Forwards to the private overload, using its defaults for the task and the e-mail info.
        ExportChangeReport((ExportFormats)exportFormat);
    }

    /// <summary>
    /// This async void entry point validates targets, optionally opens a streaming save, then
    /// starts one generator per selected root. It always finishes through OnAllAuditsCompleted,
    /// whether the audit ends normally, faults or is cancelled.
    /// </summary>
    public async void StartAudit(Profile profile)
    {
        SelectedProfile = profile;
        // progress track
        var progressTracker = new Progress<ProgressChangedArgs>(args =>
        {
            foreach (var progressItem in AuditorFolderProgress)
            {
                if (progressItem.ProgressItem.Equals(args.Type))
                {
                    progressItem.ProgressValue = args.Progress;
                    return;
                }
            }

            AuditorFolderProgress.Add(new AuditProgressItem(args.Type, args.Progress));
        });

        // Created before any task starts; every generator reads this token.
        CTSource = new CancellationTokenSource();

        // Resets the label that StopReportGeneration changed to "Stopping...".
        StopButtonLabel = "Stop";
        ClearErrorLogs();

        // The previous report is cleaned up first. ClearProgressLogs then guarantees
        // AuditorFolderProgress exists before the header row is added.
        ClearSelectedReport();
        ClearProgressLogs();

        StartTime = DateTime.Now.ToString("HH:mm:ss");
        ShowReportTimes = true;
        AuditorFolderProgress.Add(new AuditProgressItem("Root path", "Folders processed"));

        // Same split as in the exports: the two account exclude types go to ExcludedAccounts, all
        // other types to ExcludedDirectories.
        SelectedProfile.ExcludedDirectories = new ObservableCollection<ExcludeItem>(
            SelectedProfile.ExcludedItems
                .Where(x => x.Type != ExcludeItem.ExcludeType.PrincipalAccountName
                            && x.Type != ExcludeItem.ExcludeType.AccountNameContains)
                .ToList());
        SelectedProfile.ExcludedAccounts = new ObservableCollection<ExcludeItem>(
            SelectedProfile.ExcludedItems
                .Where(x => x.Type == ExcludeItem.ExcludeType.PrincipalAccountName
                            || x.Type == ExcludeItem.ExcludeType.AccountNameContains)
                .ToList());

        // Enable privileged access to more sensitive files
        if (SelectedProfile.EnablePrivilege)
        {
            try
            {
                // A failure to enable the backup or restore privilege is only logged, and the
                // audit continues without it.
                EnablePrivilege(SecurityEntity.SE_BACKUP_NAME);
                EnablePrivilege(SecurityEntity.SE_RESTORE_NAME);
            }
            catch (Exception e)
            {
                _log.LogError(e, "Could not enable privileges.");
            }
        }

        // A fresh report in the Running state, carrying the profile's nested-group setting.
        SelectedReport = new Report();
        SelectedReport.Profile = SelectedProfile;
        SelectedReport.GetNestedGroupMembers = SelectedProfile.GetNestedGroupMembers;
        SelectedReport.State = Report.ReportState.Running;
        if (MenuTextBlock != null)
        {
            MenuTextBlock.Text = SelectedProfile.Name + " [" + SelectedReport.State.ToString() + "]";
        }

        AuditProgressAnimation = animationTypesList[random.Next(animationTypesList.Count)];
        ProgressMessage = "Auditing...";
        IsRunning = true;

        // Generators call this from worker threads; AddErrorLog marshals each entry to the UI
        // thread.
        Action<ErrorLog> errorCallback = AddErrorLog;

        // Returns before any streaming save or generator starts, with the report marked Failed.
        if (!SelectedProfile.Directories.Any(i => i.IsSelected))
        {
            MessageBox.Show(
                $"No directories are selected in profile '{SelectedProfile.Name}'. Open the profile, tick the checkboxes next to each target directory, and save.",
                "No targets selected",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            SelectedReport.State = Report.ReportState.Failed;
            IsRunning = false;
            if (MenuTextBlock != null)
            {
                MenuTextBlock.Text = SelectedProfile.Name + " [" + SelectedReport.State.ToString() + "]";
            }
            return;
        }

        // Save reports as they are audited (bounded memory / disk-swap risk); disable via the
        // "Auto-save reports" user setting.
        bool streaming = _settings.AutoSaveReports;
        if (streaming)
        {
            try
            {
                SelectedReport.State = Report.ReportState.Saving;
                // If the save cannot begin, for example because the database is locked, the audit
                // is abandoned and marked Failed before any generator runs.
                SelectedReport.BeginStreamingSave("");
            }
            catch (Exception e)
            {
                _log.LogError(e, "Failed to begin streaming save");
                AddErrorLog(new ErrorLog(e, "", "Failed to begin saving the report"));
                MessageBox.Show(
                    "Failed to begin saving the report.\n\n" + e.Message +
                    "\n\nThe report database may be locked by an audit running in another tab or another open instance of NTFS Permissions Auditor. Close other instances or wait for running audits to finish, then start the audit again.",
                    "Save Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                SelectedReport.State = Report.ReportState.Failed;
                IsRunning = false;
                if (MenuTextBlock != null)
                {
                    MenuTextBlock.Text = SelectedProfile.Name + " [" + SelectedReport.State.ToString() + "]";
                }
                return;
            }
        }

        // Collects one task per root so OnAllAuditsCompleted can read each result.
        var tasks = new ConcurrentBag<Task<Folder>>();

        // Reads the backing field of SelectedProfile, the same object. Roots run in DirectoryPath
        // order, and each one gets its own progress row starting at "0".
        foreach (var dir in selectedProfile.Directories
                     .Where(i => i.IsSelected)
                     .OrderBy(dir => dir.DirectoryPath))
        {
            // AddSeparators normalises the configured path before the long-path DirectoryInfo is
            // built.
            var rootDirInfo = new Alphaleonis.Win32.Filesystem.DirectoryInfo(
                Utils.PathUtils.AddSeparators(dir.DirectoryPath));
            AuditorFolderProgress.Add(new AuditProgressItem(rootDirInfo.FullName, "0"));
            // Each root gets its own Generator on a pool task. All of them share the profile, the
            // report, the token, the progress tracker and the streaming flag. A task whose token
            // is already cancelled when it is scheduled ends as canceled without running.
            var t = Task.Factory.StartNew(() =>
            {
                var generator = new Core.Generator(_logGenerator, _settings, SelectedProfile, errorCallback, SelectedReport);
                generator.Cancellation = CTSource.Token;
                generator.Progress = progressTracker;
                generator.Streaming = streaming;
                return generator.AuditRootDirectory(rootDirInfo);
            }, CTSource.Token);
            tasks.Add(t);
        }

        // Wait for the audit to complete. OnAllAuditsCompleted (called in the finally block) runs
        // for every exit path — cancellation, faults, or normal completion — so the streaming
        // save transaction is always committed or rolled back and the report is persisted.
        try
        {
            await Task.WhenAll(tasks);
        }
        catch (AggregateException ae)
        {
            // Unwraps nested aggregates one level deep and logs every inner exception, with the
            // task id for cancellations.
            foreach (var ex in ae.InnerExceptions)
            {
                if (ex is TaskCanceledException)
                {
                    _log.LogError(ex, $"TaskCanceledException: Task {((TaskCanceledException)ex).Task.Id}");
                }
                else if (ex is AggregateException)
                {
                    foreach (var e in ((AggregateException)ex).InnerExceptions)
                    {
                        if (e is TaskCanceledException)
                        {
                            _log.LogError(e, $"TaskCanceledException: Task {((TaskCanceledException)e).Task.Id}");
                        }
                        else
                        {
                            _log.LogError(e, $"Exception: {e.GetType().Name}");
                        }
                    }
                }
                else
                {
                    _log.LogError(ex, $"Exception: {ex.GetType().Name}");
                }
            }
        }
        catch (System.OperationCanceledException)
        {
            _log.LogDebug("Audit cancelled by user.");
        }
        catch (Exception ex)
        {
            // await rethrows a faulted audit task's own exception, not an AggregateException
            _log.LogError(ex, $"Exception: {ex.GetType().Name}");
        }
        finally
        {
            // Always finalize the report (commit or roll back the in-progress save) so the
            // streaming transaction is never left open and the report row is stored.
            await OnAllAuditsCompleted(tasks);
        }
    }

    /// <summary>
    /// Reads the cancellation flag before disposing the source. It then takes one of three paths:
    /// abort and mark Cancelled; commit the streamed save and reload the report; or insert the
    /// in-memory roots. Any failure aborts a streaming save and shows a save error.
    /// </summary>
    private async Task OnAllAuditsCompleted(ConcurrentBag<Task<Folder>> tasks)
    {
        var cancelled = CTSource.IsCancellationRequested;
        CTSource.Dispose();
        CTSource = null;

        bool streaming = _settings.AutoSaveReports;
        try
        {
            if (cancelled)
            {
                if (streaming)
                {
                    // Remove the in-progress report: its open piece and the folders already committed.
                    SelectedReport.AbortStreamingSave();
                }

                // if user has canceled
                SelectedReport.State = Report.ReportState.Cancelled;
            }
            else
            {
                // The streamed folders are committed on a pool thread. The report is then reloaded
                // under its new Id, and the profile's saved filters are reapplied before it is
                // shown.
                if (streaming)
                {
                    // Folders were streamed to the database as they were audited; just commit them
                    // and then load the saved report (it is the only copy we keep in memory).
                    SelectedReport.State = Report.ReportState.Saving;
                    ProgressMessage = "Saving...";
                    _log.LogDebug("Save report to DB");
                    await Task.Run(() =>
                    {
                        SelectedReport.FinishStreamingSave(Report.ReportState.Done);
                    });
                    _log.LogDebug("Report saved: Id = " + SelectedReport.Id);

                    var profileData = SelectedProfile;
                    var loaded = await Report.LoadAsync(SelectedReport.Id, App.DbLocation);
                    loaded.Profile = profileData;
                    var filterGroups = Generator.BuildProfileFilterGroups(profileData);
                    if (filterGroups != null && filterGroups.Count > 0)
                    {
                        foreach (var folder in loaded.FolderTree)
                        {
                            FilterItem.GetFilterState(folder, filterGroups, true);
                        }
                    }

                    // Assigning a new object runs OnSelectedReportChanged, so the share view is
                    // rebuilt here without calling RefreshShareView.
                    SelectedReport = loaded;
                }
                else
                {
                    // In-memory path: the report holds the full folder tree from the audit.
                    var folderNodeComparer = new Folder.FolderNodeComparer();
                    foreach (var task in tasks)
                    {
                        // Every task has finished once WhenAll returned or threw, so reading
                        // Result does not block. Canceled, faulted and null results are skipped,
                        // and the others are inserted in FolderNodeComparer order.
                        if (!task.IsCanceled && !task.IsFaulted && task.Result != null)
                        {
                            CollectionUtils.InsertSorted(SelectedReport.FolderTree, task.Result, folderNodeComparer);
                        }
                    }

                    SelectedReport.State = Report.ReportState.Done;
                    SelectedReport.ReportCreatedDT = DateTime.Now;
                    // The same report object stays selected, so the change hook does not fire; the
                    // share view is refreshed explicitly.
                    RefreshShareView();
                }
            }

            if (MenuTextBlock != null)
            {
                // The text change is marshalled to the thread that owns the text block.
                MenuTextBlock.Dispatcher.Invoke(() =>
                {
                    MenuTextBlock.Text = SelectedProfile.Name + " [" + SelectedReport.State.ToString() + "]";
                });
            }
        }
        catch (Exception ex)
        {
            if (streaming)
            {
                // Rolls back the open save so no half-written report remains.
                SelectedReport.AbortStreamingSave();
            }
            _log.LogError(ex, "Report saving failed" + ex.Message);
            AddErrorLog(new ErrorLog(ex, "", "Report saving failed"));

            Application.Current.Dispatcher.Invoke(() =>
            {
                MessageBox.Show(
                    "Audit completed but failed to save the report to history.\n\n" + ex.Message,
                    "Save Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            });
        }
        finally
        {
            IsRunning = false;
            // The account view belongs to the previous report and must be rebuilt for this one.
            PrincipalViewPrepared = false;
            EndTime = DateTime.Now.ToString("HH:mm:ss");
            ReportTitle = SelectedReport.Profile.Name;
            ShowProfileInfo = true;

            if (SelectedReport.FolderTree.Count > 0)
            {
                // Opens and selects the first root, then queues the tree reset at ContextIdle so
                // it runs after pending binding updates.
                SelectedReport.FolderTree[0].Expanded = true;
                SelectedReport.FolderTree[0].IsSelected = true;
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
                {
                    OnResetFolderTree?.Invoke(this, EventArgs.Empty);
                }));
            }
        }
    }

    /// <summary>
    /// Clearing raises the three error notifications; HaveLogs is then re-read and fires the
    /// collapse event.
    /// </summary>
    private void ClearErrorLogs()
    {
        ErrorsCollection.Clear();
        OnPropertyChanged(nameof(ErrorText));
        OnPropertyChanged(nameof(HaveLogs));
        OnPropertyChanged(nameof(HaveLogsBool));
    }

    /// <summary>
    /// Runs on the UI thread, directly or through a synchronous Invoke. An existing collection is
    /// cleared so bindings keep the same instance; a new one is created only the first time.
    /// </summary>
    private void ClearProgressLogs()
    {
        if (System.Windows.Application.Current.Dispatcher.CheckAccess())
        {
            if (AuditorFolderProgress is not null)
            {
                AuditorFolderProgress.Clear();
            }
            else
            {
                AuditorFolderProgress = new ObservableCollection<AuditProgressItem>();
            }
        }
        else
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (AuditorFolderProgress is not null)
                {
                    AuditorFolderProgress.Clear();
                }
                else
                {
                    AuditorFolderProgress = new ObservableCollection<AuditProgressItem>();
                }
            });
        }
    }

    /// <summary>
    /// Cleans up the old report before dropping it. Setting null rebuilds the share view, which
    /// then becomes empty.
    /// </summary>
    private void ClearSelectedReport()
    {
        if (SelectedReport is not null)
        {
            SelectedReport.Cleanup();
            SelectedReport = null;
        }

    }

    /// <summary>
    /// Cancels whichever of the audit and export sources exists. Only StartAudit resets the label
    /// back to "Stop".
    /// </summary>
    [RelayCommand]
    private void StopReportGeneration()
    {
        if (CTSource is not null)
        {
            CTSource.Cancel();
        }
        if (this.tokenSource is not null)
        {
            this.tokenSource.Cancel();
        }
        StopButtonLabel = "Stopping...";
    }

    /// <summary>
    /// On the UI thread the entry is added immediately. From a worker it is queued with
    /// BeginInvoke, so the worker is not blocked and the entry appears later.
    /// </summary>
    private void AddErrorLog(ErrorLog newError)
    {
        if (System.Windows.Application.Current.Dispatcher.CheckAccess())
        {
            ErrorsCollection.Add(newError);
            OnPropertyChanged(nameof(ErrorText));
            OnPropertyChanged(nameof(HaveLogs));
            OnPropertyChanged(nameof(HaveLogsBool));
        }
        else 
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                ErrorsCollection.Add(newError);
                OnPropertyChanged(nameof(ErrorText));
                OnPropertyChanged(nameof(HaveLogs));
                OnPropertyChanged(nameof(HaveLogsBool));
            }));
        }
    }

    /// <summary>
    /// For example, 5 entries with 1 info, 3 warning and 1 error give " - 5 total (1 info, 3
    /// warning, 1 error)". Types other than these three count only toward the total. With no
    /// entries the result is an empty string.
    /// </summary>
    private string GetErrorOverview()
    {
        if (ErrorsCollection.Count > 0)
        {
            string infoCount = ErrorsCollection.Count(e => e.Type == ErrorLog.LogType.Info).ToString();
            string warningCount = ErrorsCollection.Count(e => e.Type == ErrorLog.LogType.Warning).ToString();
            string errorCount = ErrorsCollection.Count(e => e.Type == ErrorLog.LogType.Error).ToString();
            return $" - {ErrorsCollection.Count} total ({infoCount} info, {warningCount} warning, {errorCount} error)";
        }
        return "";
    }

    // progress

    private void ReceiveAuditorStatusMessage(ProgressStatusMessage action)
    {
        Application.Current.Dispatcher.Invoke(new Action(() =>
        {
            foreach (var progressItem in AuditorFolderProgress)
            {
                if (progressItem.ProgressItem.Equals(action.Notification))
                {
                    progressItem.ProgressValue = action.Content;
                    return;
                }
            }
            AuditorFolderProgress.Add(new AuditProgressItem(action.Notification, action.Content));
        }));
    }

    /// <summary>
    /// Register and unregister calls must pair. The messenger rejects a second registration of the
    /// same recipient for the same message type, so each export registers only after its save
    /// dialog succeeds, and its Do…Async method unregisters.
    /// </summary>
    private void RegisterMessanger()
    {
        WeakReferenceMessenger.Default.Register<ProgressStatusMessage>(this, (recipient, message) =>
        {
            ReceiveAuditorStatusMessage(message);
        });
    }

    private void UnRegisterMessanger() 
    {
        WeakReferenceMessenger.Default.Unregister<ProgressStatusMessage>(this);
    }

    /// <summary>
    /// True when any active filter will restrict what an export contains:
    /// a quick filter group selected in the UI, or the report profile's saved
    /// "show only changed folders" setting or base filter group. Used to decide
    /// whether the principal view's TreeAsList cache applies to the export.
    /// </summary>
    private bool IsExportFilterActive()
    {
        if (SelectedFilterGroup != null)
        {
            return true;
        }

        var activeProfile = SelectedReport?.Profile;
        if (activeProfile == null)
        {
            return false;
        }

        if (activeProfile.ShowOnlyChangedFolders)
        {
            return true;
        }

        // A base filter group with no items counts as no filter.
        return activeProfile.BaseFilterGroup != null
            && activeProfile.BaseFilterGroup.FilterItems != null
            && activeProfile.BaseFilterGroup.FilterItems.Count > 0;
    }

    /// <summary>
    /// Example: an account view CSV export of saved report 12 with no active filter can reuse the
    /// saved data, so it goes straight to the dialog. A PDF account export with an unprepared view
    /// calls PreparePrincipalView, which calls this method again once PrincipalViewPrepared is
    /// true; a failed preparation clears callExport, which ends the cycle.
    /// </summary>
    private async void ExportReport(int exportMode, ExportFormats exportFormat)
    {
        const string proOnlyMessage = "Export functionality is a Pro feature that lets you save reports in various formats for documentation and sharing.";
        var proEventArgs = new ProOnlyEventArgs { ProOnlyMessage = proOnlyMessage };
        OnProVersionOnly(proEventArgs);
        if (!proEventArgs.CanContinue)
        {
            return;
        }

        _log.LogInformation("Export: " + exportMode.ToString() + " " + exportFormat.ToString());
        // A saved report may be exported from its account view without preparing it first,
        // unless the export is a PDF or an active filter restricts its content.
        bool canReuseTreeAsList = exportMode == EXPORT_MODE_USERS
            && exportFormat != ExportFormats.PDF
            && SelectedReport != null
            && SelectedReport.Id > 0
            && !IsExportFilterActive();

        if (exportMode == EXPORT_MODE_USERS && !PrincipalViewPrepared && !canReuseTreeAsList)
        {
            // user wants to export account view, prepare it first
            PreparePrincipalView(true, exportMode, exportFormat);
        }
        else
        {
            ClearProgressLogs();
            string savePath = string.Empty;
            string saveFilter = string.Empty;

            // A format not listed here leaves the dialog filter empty.
            switch (exportFormat)
            {
                case ExportFormats.Excel:
                    saveFilter = "Excel file(*.xlsx)|*.xlsx";
                    break;
                case ExportFormats.HTML:
                    saveFilter = "HTML file(*.html)|*.html";
                    break;
                case ExportFormats.CSV:
                    saveFilter = "CSV file(*.csv)|*.csv";
                    break;
                case ExportFormats.XML:
                    saveFilter = "XML file(*.xml)|*.xml";
                    break;
                case ExportFormats.PDF:
                    saveFilter = "PDF file(*.pdf)|*.pdf";
                    break;
            }

            // Get a save location from the user
            var dialog = new SaveFileDialog
            {
                Filter = saveFilter,
                FileName = exportMode == EXPORT_MODE_USERS ? "AccountPermissionsReport" : "FolderPermissionReport",
            };
            bool? result = dialog.ShowDialog();
            if (result == true)
            {
                savePath = dialog.FileName;
            }
            else
            {
                return;
            }

            RegisterMessanger();

            var exportResult = await DoExportReportAsync(savePath, exportMode, exportFormat);
            if (exportResult.Ok)
            {
                if (MessageBox.Show("Export done!\nWould you like to open the file now?", "Success", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // For a folder-view Excel export split by top folder, the folder containing
                    // savePath is opened instead of the file itself.
                    string pathToOpen = exportFormat == ExportFormats.Excel && exportMode == EXPORT_MODE_FOLDERS && ExportSplitByTopFolder ? System.IO.Path.GetDirectoryName(savePath) : savePath;
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = pathToOpen,
                        UseShellExecute = true
                    });
                }
            }
            else
            {
                MessageBox.Show(exportResult.ErrorMsg, "Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

    }

    /// <summary>
    /// Same sequence as the NIS2 export, but the view flags come from exportMode and it passes
    /// App.DbLocation and the current filter state. Modes 1 and 2 each set exactly one of the two
    /// flags.
    /// </summary>
    private async Task<ExportResult> DoExportReportAsync(string savePath, int exportMode, ExportFormats exportFormat)
    {
        ExportResult result = null;
        tokenSource = new CancellationTokenSource();
        token = tokenSource.Token;
        try
        {
            StartTime = DateTime.Now.ToString("HH:mm:ss");
            ShowReportTimes = true;
            ProgressMessage = "Exporting...";
            IsProgressCancelEnabled = true;
            AuditProgressAnimation = animationTypesList[random.Next(animationTypesList.Count)];
            IsRunning = true;

            var colSettings = _settings.ExportColumnSettings;
            Profile profile = null;
            try
            {
                // Reloaded with exclusions and directories, since a profile attached by
                // LoadReportAsync lacks them.
                profile = _db.Profiles
                    .Include(p => p.ExcludedItems)
                    .Include(p => p.Directories)
                    .FirstOrDefault(x => x.Id == SelectedReport.Profile.Id);

                if (profile == null)
                {
                    _log.LogError($"No profile found with ID: {SelectedReport.Profile?.Id}");
                    return new ExportResult($"Export failed! Error: No profile found with ID: {SelectedReport.Profile?.Id}");
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Error loading profile");
                throw;
            }
            _log.LogDebug($"Profile is loaded from DB. Try to get exclude items.");

            var allExcludes = profile.ExcludedItems.ToList();
            _log.LogDebug("All exclude items loaded.");

            profile.ExcludedDirectories = new ObservableCollection<ExcludeItem>(allExcludes.Where(x => x.Type != ExcludeItem.ExcludeType.PrincipalAccountName && x.Type != ExcludeItem.ExcludeType.AccountNameContains));
            _log.LogDebug($"ExcludedDirectories loaded");

            profile.ExcludedAccounts = new ObservableCollection<ExcludeItem>(allExcludes.Where(x => x.Type == ExcludeItem.ExcludeType.PrincipalAccountName || x.Type == ExcludeItem.ExcludeType.AccountNameContains));
            _log.LogDebug($"ExcludedAccounts loaded");

            var exportGenerator = App.ServiceProvider.GetRequiredService<ExportGenerator>();
            exportGenerator.Init(SelectedReport, savePath, exportMode == EXPORT_MODE_FOLDERS, exportMode == EXPORT_MODE_USERS, IsProVersion, colSettings, token, profile, App.DbLocation, IsExportFilterActive());
            
            // Cancelling token stops a task that has not started; once running, stopping depends
            // on the generator checking the token passed to Init.
            var exportSuccess = await Task.Run(() => exportGenerator.Export(exportFormat), token);
            if (exportSuccess)
            {
                result = new ExportResult();
            }
            else
            {
                result = new ExportResult("Export failed!");
            }
        }
        catch (OperationCanceledException)
        {
            result = new ExportResult("Export canceled!");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "DoExportReportAsync failed!");
            AddErrorLog(new ErrorLog(ex, "", "Export failed"));
            result = new ExportResult("Export failed! Error: " + ex.Message);
        }
        finally
        {
            tokenSource.Dispose();
            tokenSource = null;
            UnRegisterMessanger();
            IsRunning = false;
            IsProgressCancelEnabled = true;
            EndTime = DateTime.Now.ToString("HH:mm:ss");
        } 

        return result;
    }

    /// <summary>
    /// Prepares the user/principal view for the currently selected report.
    /// Builds the account/group tree (PreparePrincipalView) that the account view and the
    /// Accounts/Groups/Status ... filters operate on; required before exporting the account view.
    /// </summary>
    public async void PreparePrincipalView(bool callExport = false, int exportMode = 0, ExportFormats exportFormat = ExportFormats.CSV)
    {
        if (PrincipalViewPrepared)
        {
            return;
        }

        PrincipalViewPrepared = true;

        ClearProgressLogs();
        StartTime = DateTime.Now.ToString("HH:mm:ss");
        ShowReportTimes = true;

        ProgressMessage = "Preparing account view...";
        IsProgressCancelEnabled = false;
        AuditProgressAnimation = animationTypesList[random.Next(animationTypesList.Count)];
        IsRunning = true;

        try
        {
            // Builds the account and group tree from the report's folder data.
            var resultTree = await _principalViewGenerator.PreparePrincipalView(SelectedReport);
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Clear and AddRange run inside Invoke so the bound collection is only changed on
                // the UI thread.
                SelectedReport.PrincipalTree.Clear();
                SelectedReport.PrincipalTree.AddRange(resultTree, false);
            });
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "An error occurred while preparing the principal view.");
            PrincipalViewPrepared = false;
            callExport = false;
        }
        finally
        {
            IsRunning = false;
            IsProgressCancelEnabled = true;
            EndTime = DateTime.Now.ToString("HH:mm:ss");

            if (callExport)
            {
                ExportReport(exportMode, exportFormat);
            }
        }
    }

    /// <summary>
    /// No Pro prompt runs here; DoExportChangeReportAsync passes IsProVersion to InitChanges. The
    /// dialog and open flow are the same as in ExportReport, with "ChangeReport" as the default
    /// name.
    /// </summary>
    private async void ExportChangeReport(ExportFormats exportFormat, Models.Task task=null, string addEmailInfo = null)
    {
        ClearProgressLogs();
        string savePath = string.Empty;
        string saveFilter = string.Empty;

        switch (exportFormat)
        {
            case ExportFormats.Excel:
                saveFilter = "Excel file(*.xlsx)|*.xlsx";
                break;
            case ExportFormats.HTML:
                saveFilter = "HTML file(*.html)|*.html";
                break;
            case ExportFormats.CSV:
                saveFilter = "CSV file(*.csv)|*.csv";
                break;
            case ExportFormats.XML:
                saveFilter = "XML file(*.xml)|*.xml";
                break;
            case ExportFormats.PDF:
                saveFilter = "PDF file(*.pdf)|*.pdf";
                break;
        }

        // Get a save location from the user
        var dialog = new SaveFileDialog
        {
            Filter = saveFilter,
            FileName = "ChangeReport",
        };
        var result = dialog.ShowDialog();
        if (result == true)
        {
            savePath = dialog.FileName;
        }
        else
        {
            return;
        }

        RegisterMessanger();

        var exportResult = await DoExportChangeReportAsync(savePath, exportFormat);
        if (exportResult.Ok)
        {
            if (MessageBox.Show("Export done!\nWould you like to open the file now?", "Success", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = savePath,
                    UseShellExecute = true
                });
            }
        }
        else
        {
            MessageBox.Show(exportResult.ErrorMsg, "Failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// ChangeReport.ToList() makes a new list on the calling thread, so the generator works from
    /// that list while the bound collection can change. Failures add an error log entry but are not
    /// written to the logger.
    /// </summary>
    private async Task<ExportResult> DoExportChangeReportAsync(string savePath, ExportFormats exportFormat)
    {
        ExportResult result = null;
        tokenSource = new CancellationTokenSource();
        token = tokenSource.Token;
        try
        {
            StartTime = DateTime.Now.ToString("HH:mm:ss");
            ShowReportTimes = true;
            ProgressMessage = "Exporting...";
            IsProgressCancelEnabled = true;
            AuditProgressAnimation = animationTypesList[random.Next(animationTypesList.Count)];
            IsRunning = true;

            var exportGenerator = App.ServiceProvider.GetRequiredService<ExportGenerator>();

            exportGenerator.InitChanges(ChangeReport.ToList(), savePath, token, IsProVersion);
            result = await Task.Run(() => exportGenerator.ExportChangeReport(exportFormat), token) ? new ExportResult() : new ExportResult("Export failed!");
        }
        catch (OperationCanceledException)
        {
            result = new ExportResult("Export canceled!");
        }
        catch (Exception ex)
        {
            AddErrorLog(new ErrorLog(ex, "", "Change report export failed"));
            result = new ExportResult("Export failed!");
        }
        finally
        {
            tokenSource.Dispose();
            tokenSource = null;
            UnRegisterMessanger();
            IsRunning = false;
            IsProgressCancelEnabled = true;
            EndTime = DateTime.Now.ToString("HH:mm:ss");
        }

        return result;
    }

    /// <summary>
    /// The message constructor sets HaveError and leaves Ok false; the parameterless one sets only
    /// Ok. Callers test Ok.
    /// </summary>
    class ExportResult
    {

        public bool HaveError { get; set; }
        public string ErrorMsg { get; set; }
        public bool Ok { get; set; }
        public ExportResult(string err)
        {
            HaveError = true;
            ErrorMsg = err;
        }

        public ExportResult()
        {
            Ok = true;
        }
    }

    /// <summary>
    /// Every assignment, including null, rebuilds the share view.
    /// </summary>
    partial void OnSelectedReportChanged(Report value)
    {
        RefreshShareView();
    }

    /// <summary>
    /// Showing the change report switches to tab 2; hiding it returns to tab 0.
    /// </summary>
    partial void OnShowChangeReportChanged(bool value)
    {
        if (value)
        {
            SelectedTabIndex = 2;
        }
        else
        {
            SelectedTabIndex = 0;
        }
    }

    /// <summary>
    /// CanExecute for ApplyFilterCommand, re-evaluated whenever SelectedFilterGroup changes.
    /// </summary>
    private bool IsFilterSelected => SelectedFilterGroup != null;

    [RelayCommand(CanExecute = nameof(IsFilterSelected))]
    private void ApplyFilter()
    {
        ApplySelectedFilterGroup();
    }

    /// <summary>
    /// The generated command keeps this method's spelling, ClearAplliedFilterGroupCommand, so
    /// bindings must use that name.
    /// </summary>
    [RelayCommand]
    private void ClearAplliedFilterGroup()
    {
        ClearCurrentFilter();
    }

    /// <summary>
    /// Link groups are built on the calling thread from the current selection. A pool task then
    /// resets every filter state, applies the groups with the last argument false, and raises
    /// OnResetFolderTree, whose handlers therefore run on that pool thread.
    /// </summary>
    private void ApplySelectedFilterGroup()
    {
        ClearProgressLogs();

        const string proOnlyMessage = "Advanced filtering options are only available in the Pro version to help refine your audit results.";
        var proEventArgs = new ProOnlyEventArgs { ProOnlyMessage = proOnlyMessage };
        OnProVersionOnly(proEventArgs);
        if (!proEventArgs.CanContinue)
        {
            return;
        }

        if (reportFilterGroups != null)
        {
            reportFilterGroups.Clear();
            reportFilterGroups = null;
        }
        reportFilterGroups = PrepareFilterLinkGroups(SelectedFilterGroup);

        // Captured before the task starts. If the account view was built, it is rebuilt after
        // filtering, by clearing the flag that would otherwise make PreparePrincipalView return at
        // once.
        bool needRefreshPrincipalView = PrincipalViewPrepared;

        System.Threading.Tasks.Task.Factory.StartNew(() =>
        {
            try
            {
                ProgressMessage = "Filtering...";
                IsProgressCancelEnabled = false;
                AuditProgressAnimation = animationTypesList[random.Next(animationTypesList.Count)];
                IsRunning = true;
                foreach (var folder in SelectedReport.FolderTree)
                {
                    // Every old state is reset first, so folders or permissions matched by an
                    // earlier filter do not stay marked.
                    ClearFilterState(folder);
                }

                if (SelectedFilterGroup != null)
                {
                    foreach (var folder in SelectedReport.FolderTree)
                    {
                        FilterItem.GetFilterState(folder, reportFilterGroups, false);
                    }
                    ResetTreeState();
                }
            }
            finally
            {
                IsRunning = false;
                IsProgressCancelEnabled = true;
                // Rebuild the PrincipalTree so the account view matches the new filter.
                if (needRefreshPrincipalView)
                {
                    PrincipalViewPrepared = false;
                    PreparePrincipalView();
                }
            }
        });

    }

    private void ResetTreeState()
    {
        OnResetFolderTree?.Invoke(null, new EventArgs());
    }

    /// <summary>
    /// Recursively resets the folder, each of its permissions and each group member permission to
    /// NotFiltered. FolderPermissions, GroupMemberPermissions and ChildFolders are iterated
    /// directly and must not be null.
    /// </summary>
    private void ClearFilterState(Folder folder)
    {
        folder.FilterState = FilterItem.FilterStates.NotFiltered;

        foreach (var perm in folder.FolderPermissions)
        {
            perm.FilterState = FilterItem.FilterStates.NotFiltered;

            foreach (var groupPerm in perm.GroupMemberPermissions)
            {
                groupPerm.FilterState = FilterItem.FilterStates.NotFiltered;
            }
        }

        // Rekursiver Aufruf für die Unterordner
        foreach (var childFolder in folder.ChildFolders)
        {
            ClearFilterState(childFolder);
        }
    }

    /// <summary>
    /// Resets all filter states on a pool task and rebuilds the account view if it was built. The
    /// tree reset event fires even when no report is selected.
    /// </summary>
    private void ClearCurrentFilter()
    {
        bool needRefreshPrincipalView = PrincipalViewPrepared;
        System.Threading.Tasks.Task.Factory.StartNew(() =>
        {
            try
            {
                ProgressMessage = "Clearing...";
                IsProgressCancelEnabled = false;
                AuditProgressAnimation = animationTypesList[random.Next(animationTypesList.Count)];
                IsRunning = true;
                // Stelle sicher, dass SelectedReport nicht null ist, falls ein Bericht geladen ist
                if (SelectedReport != null)
                {
                    foreach (var folder in SelectedReport.FolderTree)
                    {
                        ClearFilterState(folder);
                    }
                }
                ResetTreeState();
            }
            finally
            {
                IsRunning = false;
                IsProgressCancelEnabled = true;
                // Rebuild the PrincipalTree so the account view matches the cleared filter.
                if (needRefreshPrincipalView)
                {
                    PrincipalViewPrepared = false;
                    PreparePrincipalView();
                }
            }
        });
        // Runs on the calling thread right after the task is scheduled; the task does not read the
        // selection. Clearing it also disables ApplyFilterCommand.
        SelectedFilterGroup = null;
    }
}
