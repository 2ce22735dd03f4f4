/*
 * Main view model for a WPF permissions auditing app: it holds the profiles, saved report history,
 * filter groups and error log that the main window binds to, and wires every toolbar and menu
 * command in its constructor. The long operations are auditing, loading, comparing, filtering,
 * exporting and building the account view. Each one runs on a Task.Factory.StartNew task, sets
 * IsRunning plus the progress message and animation, and returns collection changes to the UI
 * thread through DispatcherHelper. Audits and file exports share the one tokenSource for
 * cancellation. They register for NotificationMessage<string> status messages before starting and
 * unregister in their finally block. InitProfileSettings must run after construction, because the
 * constructor opens the database and the profile list is loaded only later. In ScheduleMode,
 * ProcessCmd runs a stored task: the audit, then ExportScheduleReport, an optional e-mail and
 * application shutdown.
 */
using Alphaleonis.Win32.Filesystem;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using Microsoft.Win32;
using NTFSPermissionsAuditor.Core;
using NTFSPermissionsAuditor.Export;
using NTFSPermissionsAuditor.Filters;
using NTFSPermissionsAuditor.Model;
using NTFSPermissionsAuditor.Utils;
using NTFSPermissionsAuditor.View;
using Syncfusion.Pdf;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.Grid.Converter;
using Syncfusion.Windows.Controls.Notification;
using Syncfusion.XlsIO;
using Syncfusion.XlsIO.Implementation;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using Task = System.Threading.Tasks.Task;

namespace NTFSPermissionsAuditor.ViewModel
{
    /// <summary>
    /// This class contains properties that the main View can data bind to.
    /// <para>
    /// Use the <strong>mvvminpc</strong> snippet to add bindable properties to this ViewModel.
    /// </para>
    /// <para>
    /// You can also use Blend to data bind with the tool's support.
    /// </para>
    /// <para>
    /// See http://www.galasoft.ch/mvvm
    /// </para>
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Base texts for two menu labels. The IsProVersion setter uses them as they are when the
        /// flag is true, and adds IsProVersionText to them when it is false.
        /// </summary>
        private const string CUSTOMIZE_COLUMNS = "Customize columns";
        private const string TASK_MANAGER = "Task manager";

        private const string EXPORT_XLSX = "XLSX";
        private const string EXPORT_HTML = "HTML";
        private const string EXPORT_XML = "XML";
        private const string EXPORT_PDF = "PDF";

        /// <summary>
        /// Export modes compared against the exportMode argument of ExportReport and
        /// PreparePrincipalView. Scheduled tasks pass task.ExportMode straight through, so stored
        /// tasks must use these same numbers: 1 for the folder report, 2 for the account report.
        /// </summary>
        private int EXPORT_MODE_FOLDERS = 1;
        private int EXPORT_MODE_USERS = 2;

        /// <summary>
        /// Every long operation picks a random entry of animationTypesList for
        /// AuditProgressAnimation. The constructor removes several entries first, so only the
        /// remaining types are ever drawn.
        /// </summary>
        private Random random = new Random();
        private List<AnimationTypes> animationTypesList = Enum.GetValues(typeof(AnimationTypes)).Cast<AnimationTypes>().ToList();

        /// <summary>
        /// Set from the executing assembly's file version in the constructor. It is put into
        /// AppFullName, sent with the update request, and parsed with System.Version in
        /// GetVersionUpdates to compare against the server's version.
        /// </summary>
        private string CurrentVersion = string.Empty;

        /// <summary>
        /// Holds the source of whichever cancellable run started last. Audits and file exports
        /// create it inside their background task, and dispose and null it in their finally block.
        /// CancelReport therefore uses a null-conditional call, because between runs, and during
        /// runs that never create one, the field is null.
        /// </summary>
        private CancellationTokenSource tokenSource;
        private CancellationToken token;

        /// <summary>
        /// Database helper instance
        /// </summary>
        DBHelper dbHelper;

        /// <summary>
        /// Password box for passing to ViewModel.
        /// </summary>
        private PasswordBox _altPasswordBox;

        /// <summary>
        /// Directory view model.
        /// </summary>
        private DirectoryViewModel directoryViewModel;

        /// <summary>
        /// Currently selected profile.
        /// </summary>
        private Profile selectedProfile;

        /// <summary>
        /// List of profiles.
        /// </summary>
        private ObservableCollection<Profile> profileList;

        /// <summary>
        /// Currently selected report.
        /// </summary>
        private Report selectedReport;
        #region Error logs fields
        /// <summary>
        /// Log-level visibility flags bound by the view. The constructor turns on warnings and
        /// errors, so info entries start hidden.
        /// </summary>
        private bool showInfoLogs = false;
        private bool showWarningLogs = false;
        private bool showErrorLogs = false;
        #endregion

        /// <summary>
        /// Stores created filter links.
        /// </summary>
        private List<FilterLinkGroup> reportFilterGroups;

        /// <summary>
        /// True until a report exists. It is set back to false after every audit and every report
        /// load, so the account view is rebuilt for the new report on demand. PreparePrincipalView
        /// sets it to true before its background work starts, so a second request during the build
        /// does nothing. ExportReport checks it before an account export.
        /// </summary>
        public bool PrincipalViewPrepared { get; set; } = true;

        /// <summary>
        /// Initial animation only. Each operation replaces it with a random pick before setting
        /// IsRunning.
        /// </summary>
        private AnimationTypes _auditProgressAnimation = AnimationTypes.fadeWithSlideToRight;
        
        #region Command dictionary
        /// <summary>
        /// Gets or sets the GenerateBtn command.
        /// </summary>
        public ICommand GenerateBtnClick
        {
            // Takes a bool telling whether the account (principal) view should be built once the
            // audit finishes. It can run only with a profile selected, no edit in progress and
            // nothing running.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the AddFolder command.
        /// </summary>
        public ICommand AddFolderCommand
        {
            // Takes an int mode that is stored on the shared DirectoryViewModel before the folder
            // dialog opens.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the RemoveFolderBtn command.
        /// </summary>
        public ICommand RemoveFolderBtnClick
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the SelectAllBtn command.
        /// </summary>
        public ICommand SelectAllBtnClick
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the DeselectAllBtn command.
        /// </summary>
        public ICommand DeselectAllBtnClick
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the CancelBtn command.
        /// </summary>
        public ICommand CancelBtnClick
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the SaveProfileBtn command.
        /// </summary>
        public ICommand SaveProfileBtnClick
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the SaveAsProfileBtn command.
        /// </summary>
        public ICommand SaveAsProfileBtnClick
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the DeleteProfileBtn command.
        /// </summary>
        public ICommand DeleteProfileBtnClick
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the LoadReportBtn command.
        /// </summary>
        public ICommand LoadReportBtnClick
        {
            // Takes the ReportHistory node to load. Nodes whose ReportID is zero or below are
            // refused by the can-execute check.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the SaveReportBtn command.
        /// </summary>
        public ICommand SaveReportBtnClick
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Quick Export command.
        /// </summary>
        public ICommand QuickExportBtnClick
        {
            // Takes an int that is cast to ExportFormats. It exports whatever the PrincipalView
            // grid currently shows.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Export Folder Report command.
        /// </summary>
        public ICommand ExportFolderBtnClick
        {
            // Takes an int cast to ExportFormats and exports the selected report in folder mode.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Export Principal Report command.
        /// </summary>
        public ICommand ExportPrincipalBtnClick
        {
            // Takes an int cast to ExportFormats and exports the selected report in account mode.
            // The account tree is built first if PrincipalViewPrepared is false.
            get;
            set;
        }

        /// <summary> 
        /// Gets or sets the NewFilterGroup command.
        /// </summary>
        public ICommand NewFilterGroupCommand
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the EditFilterGroup command.
        /// </summary>
        public ICommand EditFilterGroupCommand
        {
            get;
            set;
        }
       
        /// <summary>
        /// Gets or sets the DeleteFilterGroup command.
        /// </summary>
        public ICommand DeleteFilterGroupCommand
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the ApplyFilter command.
        /// </summary>
        public ICommand ApplyFilterCommand
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the NewProfileBtn command.
        /// </summary>
        public ICommand NewProfileBtnClick
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the EditProfileBtn command.
        /// </summary>
        public ICommand EditProfileBtnClick
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the CancelProfileBtn command.
        /// </summary>
        public ICommand CancelProfileBtnClick
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the ClearFilterSelectedProfile command.
        /// </summary>
        public ICommand ClearSelectedProfileFilterCommand
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the ClearFilter command.
        /// </summary>
        public ICommand ClearAplliedFilterGroupCommand
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the ExpandAuditHistory command.
        /// </summary>
        public ICommand ExpandAuditHistory
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the OptionsDialogShow command.
        /// </summary>
        public ICommand OptionsDialogShow
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the ExitApp command.
        /// </summary>
        public ICommand ExitApp
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the ActivateProVersion command.
        /// </summary>
        public ICommand ActivateProVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the SeeUpdateChanges command.
        /// </summary>
        public ICommand SeeUpdateChanges
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the ShowCustomizeColumns command.
        /// </summary>
        public ICommand CustomizeColumnsCommand
        {
            // Enabled only while IsProVersion is true; the label carries the extra suffix
            // otherwise.
            get;
            set;
        }
        #endregion

        /// <summary>
        /// Gets or sets the ExcludeItem command.
        /// </summary>
        public ICommand AddExcludeItem
        {
            // Takes an int that is cast to ExcludeItem.ExcludeType and passed to the exclude
            // dialog. It is enabled only while a profile is being edited.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the RemoveItem command.
        /// </summary>
        public ICommand RemoveExcludeItem
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the AddPrincipalExcludeItem command.
        /// </summary>
        public ICommand AddPrincipalExcludeItem
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the RemovePrincipalExcludeItem command.
        /// </summary>
        public ICommand RemovePrincipalExcludeItem
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the CompareReports command.
        /// </summary>
        public ICommand CompareReportsCommand
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the SelectFirstReport command.
        /// </summary>
        public ICommand SelectFirstReport
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the SelectSecondReport command.
        /// </summary>
        public ICommand SelectSecondReport
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the ExportChangeReport command.
        /// </summary>
        public ICommand ExportChangeReportCommand
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the BuyProVersion command.
        /// </summary>
        public ICommand BuyProVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the ShowProOnly command.
        /// </summary>
        public ICommand ShowProOnlyCommand
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the OnlineHelpCommand command.
        /// </summary>
        public ICommand OnlineHelpCommand
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the FeedbackCommand command.
        /// </summary>
        public ICommand FeedbackCommand
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the TaskManagerCommand command.
        /// </summary>
        public ICommand TaskManagerCommand
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the MainWindow.
        /// </summary>
        public Window MainWindow
        {
            // Several methods cast this to the concrete MainWindow type: for message boxes, the
            // error log splitter and the PrincipalView grid. It must therefore hold that window
            // type before those paths run. The IsRunning setter also uses its TaskbarItemInfo.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the PasswordBox passed from View.
        /// </summary>
        public PasswordBox AltPasswordBox
        {
            // PasswordBox.Password cannot be data-bound in WPF, so the view hands over the control
            // itself. The view model reads the typed password from it when saving, auditing or
            // excluding accounts.
            get => _altPasswordBox;
            set
            {
                // Assigning the box immediately fills it: the selected profile's stored password
                // if that profile uses alternate credentials, otherwise an empty string.
                _altPasswordBox = value;
                _altPasswordBox.Password = selectedProfile != null && selectedProfile.UseAltCredentials ? selectedProfile.AltPassword : string.Empty;
            }
        }
        
        /// <summary>
        /// Set before ProcessCmd in ScheduleMode. Any value of zero or below, including the default
        /// -1, makes ProcessCmd log that no task was given and stop.
        /// </summary>
        public int TaskId { get; set; } = -1;

        /// <summary>
        /// Log entries shown in the error pane. AddErrorLog and ClearErrorLogs change it, and each
        /// of them raises ErrorText, HaveLogs and HaveLogsBool, because those are computed from it.
        /// </summary>
        public ObservableCollection<ErrorLog> ErrorsCollection
        {
            get
            {
                return _errorsCollection;
            }

            set
            {
                Set(ErrorsCollectionPropertyName, ref _errorsCollection, value);
            }
        }

        #region Backing fields

        /// <summary>
        /// The <see cref="ErrorsCollection" /> property's name.
        /// </summary>
        public const string ErrorsCollectionPropertyName = "ErrorsCollection";

        /// <summary>
        /// Backing field for ErrorsCollection property.
        /// </summary>
        private ObservableCollection<ErrorLog> _errorsCollection = new ObservableCollection<ErrorLog>();

        /// <summary>
        /// The <see cref="StartTime" /> property's name.
        /// </summary>
        public const string StartTimePropertyName = "StartTime";

        /// <summary>
        /// Backing field for StartTime property.
        /// </summary>
        private string _startTime = string.Empty;

        /// <summary>
        /// The <see cref="EndTime" /> property's name.
        /// </summary>
        public const string EndimePropertyName = "EndTime";

        /// <summary>
        /// Backing field for EndTime property.
        /// </summary>
        private string _endTime = string.Empty;

        /// <summary>
        /// The <see cref="ReportHistoryTree" /> property's name.
        /// </summary>
        public const string ReportHistoryTreePropertyName = "ReportHistoryTree";


        /// <summary>
        /// Report view history.
        /// </summary>
        private ObservableCollection<ReportHistory> _reportHistoryTree;

        /// <summary>
        /// The <see cref="FilterGroups" /> property's name.
        /// </summary>
        public const string FilterGroupsPropertyName = "FilterGroups";

        /// <summary>
        /// Available filter groups in list.
        /// </summary>
        private ObservableCollection<FilterGroup> _filterGroups;

        /// <summary>
        /// The <see cref="EditProfile" /> property's name.
        /// </summary>
        public const string EditProfilePropertyName = "EditProfile";

        /// <summary>
        /// Backing field for EditProfile property.
        /// </summary>
        private bool _editProfile;

        /// <summary>
        /// The <see cref="IsProgressCancelEnabled" /> property's name.
        /// </summary>
        public const string IsProgressCancelEnabledPropertyName = "IsProgressCancelEnabled";

        /// <summary>
        /// Backing field for IsProgressCancelEnabled property.
        /// </summary>
        private bool _isProgressCancelEnabled = true;

        /// <summary>
        /// The <see cref="ProgressMessage" /> property's name.
        /// </summary>
        public const string ProgressMessagePropertyName = "ProgressMessage";

        /// <summary>
        /// Backing field for ProgressMessage property.
        /// </summary>
        private string _progressMessage = string.Empty;

        /// <summary>
        /// The <see cref="IsRunning" /> property's name.
        /// </summary>
        public const string IsRunningPropertyName = "IsRunning";

        /// <summary>
        /// Backing field for IsRunning property.
        /// </summary>
        private bool _isRunning;

        /// <summary>
        /// Bound flag that reveals the StartTime/EndTime display. Each operation sets it to true
        /// after setting StartTime.
        /// </summary>
        public const string ShowReportTimesPropertyName = "ShowReportTimes";
        private bool _showReportTimes;

        /// <summary>
        /// The <see cref="DisableControls" /> property's name.
        /// </summary>
        public const string DisableControlsPropertyName = "DisableControls";

        /// <summary>
        /// The <see cref="AuditHistoryExpanded" /> property's name.
        /// </summary>
        public const string AuditHistoryExpandedPropertyName = "AuditHistoryExpanded";


        /// <summary>
        /// Backing field for AuditHistoryExpanded property.
        /// </summary>
        private bool _auditHistoryExpanded;

        /// <summary>
        /// The <see cref="SelectedFilterGroup" /> property's name.
        /// </summary>
        public const string SelectedFilterGroupPropertyName = "SelectedFilterGroup";

        /// <summary>
        /// Backing field for SelectedFilterGroup property.
        /// </summary>
        private FilterGroup _selectedFilterGroup;

        /// <summary>
        /// The <see cref="AuditProgressAnimation" /> property's name.
        /// </summary>
        public const string AuditProgressAnimationPropertyName = "AuditProgressAnimation";

        /// <summary>
        /// The <see cref="AuditorFolderProgress" /> property's name.
        /// </summary>
        public const string AuditorFolderProgressPropertyName = "AuditorFolderProgress";

        /// <summary>
        /// Backing field for AuditorFolderProgress property.
        /// </summary>
        private ObservableCollection<AuditProgressItem> _auditorFolderProgress;

        /// <summary>
        /// GuideVisibility and InfoVisibility have no backing fields. The setters of
        /// SelectedProfile, SelectedReport and IsRunning raise these names so the bindings re-read
        /// the computed values.
        /// </summary>
        public const string GuideVisibilityPropertyName = "GuideVisibility";
        public const string InfoVisibilityPropertyName = "InfoVisibility";
        /// <summary>
        /// Title text, rewritten by the IsProVersion setter. GetIsTrialVersion appends the trial
        /// end to it.
        /// </summary>
        public const string AppFullNamePropertyName = "AppFullName";

        /// <summary>
        /// Backing field for AppFullName property.
        /// </summary>
        private string _appFullName = string.Empty;

        public const string IsProVersionPropertyName = "IsProVersion";

        /// <summary>
        /// Backing field for IsProVersion property.
        /// </summary>
        private bool _isProVersion;

        public const string IsTrialVersionPropertyName = "IsTrialVersion";

        /// <summary>
        /// Backing field for IsTrialVersion property.
        /// </summary>
        private bool _isTrialVersion;

        /// <summary>
        /// Suffix placed after the customize-columns and task-manager labels. It is empty when
        /// IsProVersion is true and a short restriction note otherwise.
        /// </summary>
        public const string IsProVersionTextPropertyName = "IsProVersionText";
        private string _isProVersionText = string.Empty;

        public const string CustomizeColumnsLabelPropertyName = "CustomizeColumnsLabel";
        private string _customizeColumnsLabel = CUSTOMIZE_COLUMNS;

        public const string TaskManagerLabelPropertyName = "TaskManagerLabel";
        private string _taskManagerLabel = TASK_MANAGER;

        /// <summary>
        /// The directory exclude entry highlighted in the profile editor. RemoveExcludeItem is
        /// enabled only while it is non-null.
        /// </summary>
        public const string SelectedDirectoryExcludeItemPropertyName = "SelectedDirectoryExcludeItem";

        /// <summary>
        /// Backing field for SelectedExcludeItem property.
        /// </summary>
        private ExcludeItem _selectedDirectoryExcludeItem;

        /// <summary>
        /// The account exclude entry highlighted in the profile editor. RemovePrincipalExcludeItem
        /// is enabled only while it is non-null.
        /// </summary>
        public const string SelectedAccountExcludeItemPropertyName = "SelectedAccountExcludeItem";

        /// <summary>
        /// Backing field for SelectedAccountExcludeItem property.
        /// </summary>
        private ExcludeItem _selectedAccountExcludeItem;

        /// <summary>
        /// The <see cref="FirstReport" /> property's name.
        /// </summary>
        public const string FirstReportPropertyName = "FirstReport";


        /// <summary>
        /// First report selected for comparison.
        /// </summary>
        private ReportHistory _firstReport;

        /// <summary>
        /// The <see cref="SecondReport" /> property's name.
        /// </summary>
        public const string SecondReportPropertyName = "SecondReport";


        /// <summary>
        /// Second report selected for comparison.
        /// </summary>
        private ReportHistory _secondReport;

        /// <summary>
        /// The <see cref="ChangeReport" /> property's name.
        /// </summary>
        public const string ChangeReportPropertyName = "ChangeReport";

        /// <summary>
        /// The report of changes between the two reports.
        /// </summary>
        private ObservableRangeCollection<ReportChanges> _changeReport;

        /// <summary>
        /// The <see cref="ShowChangeReport" /> property's name.
        /// </summary>
        public const string ShowChangeReportPropertyName = "ShowChangeReport";


        /// <summary>
        /// Backing field for ShowChangeReport property.
        /// </summary>
        private bool _showChangeReport;

        /// <summary>
        /// The <see cref="SelectedTabIndex" /> property's name.
        /// </summary>
        public const string SelectedTabIndexPropertyName = "SelectedTabIndex";


        /// <summary>
        /// Backing field for SelectedTabIndex property.
        /// </summary>
        private int _selectedTabIndex;

        /// <summary>
        /// The <see cref="UpdateAvailable" /> property's name.
        /// </summary>
        public const string UpdateAvailablePropertyName = "UpdateAvailable";

        /// <summary>
        /// Backing field for UpdateAvailable property.
        /// </summary>
        private bool _updateAvailable;
        #endregion

        /// <summary>
        /// Filled on the UI thread by CheckForUpdatesStartup when the server reports a newer
        /// version. ShowUpdateChanges passes it to UpdateWindow, so it is null there if no newer
        /// version was found.
        /// </summary>
        public NewVersionInfo UpdateInfo { get; set; }

        /// <summary>
        /// When true, ProcessCmd runs a stored task without interaction. ExportReport then skips
        /// the save dialog, builds a timestamped file name, optionally e-mails the file and shuts
        /// the application down.
        /// </summary>
        public bool ScheduleMode { get; set; }

        #region Properties
        /// <summary>
        /// Gets or sets the currently selected report.
        /// </summary>
        public Report SelectedReport
        {
            get
            {
                return selectedReport;
            }

            set
            {
                // InfoVisibility depends on SelectedReport, so it is raised alongside the report
                // itself.
                Set(() => SelectedReport, ref selectedReport, value);
                RaisePropertyChanged(InfoVisibilityPropertyName);
            }
        }

        /// <summary>
        /// Gets the state of the currently selected report.
        /// </summary>
        public Report.ReportState ReportState
        {
            get
            {
                // The report's State is not observed here. Code that changes State raises
                // "ReportState" by hand afterwards. With no report the view sees Ready.
                if (SelectedReport != null) {
                    return SelectedReport.State;
                }
                return Report.ReportState.Ready;
            }
        }

        public string StartTime
        {
            get
            {
                return _startTime;
            }

            set
            {
                // Every new start time wipes EndTime, so the view never pairs a new start with an
                // old end. Operations must set StartTime first and EndTime only when they finish.
                Set(StartTimePropertyName, ref _startTime, value);
                EndTime = string.Empty;
            }
        }

        public string EndTime
        {
            get
            {
                return _endTime;
            }

            set
            {
                Set(EndimePropertyName, ref _endTime, value);
            }
        }

        /// <summary>
        /// Read-only for bindings. RefreshProfileList replaces the field and raises the change
        /// itself.
        /// </summary>
        public ObservableCollection<Profile> ProfileList
        {
            get
            {
                return profileList;
            }
        }

        public ObservableCollection<ReportHistory> ReportHistoryTree
        {
            get
            {
                return _reportHistoryTree;
            }

            set
            {
                // Replaced as a whole by RefreshReportList, which sets it to null first and then
                // to a fresh tree read from the database.
                Set(ReportHistoryTreePropertyName, ref _reportHistoryTree, value);
            }
        }

        public ObservableCollection<FilterGroup> FilterGroups
        {
            get
            {
                return _filterGroups;
            }

            set
            {
                // After a new list arrives, the selected profile's BaseFilterGroup is looked up
                // again by FilterGroupID, because the old group objects are gone. An ID of zero or
                // below means no filter and gives null, and so does an ID no longer in the list.
                // RefreshFilterGroups sets null first, which skips this step, and then sets the
                // real list.
                Set(FilterGroupsPropertyName, ref _filterGroups, value);
                if (selectedProfile != null && _filterGroups != null) {
                    selectedProfile.BaseFilterGroup = selectedProfile.FilterGroupID > 0 ? FilterGroups.FirstOrDefault(x => x.ID == selectedProfile.FilterGroupID) : null;
                }
            }
        }

        public Profile SelectedProfile
        {
            get
            {
                return selectedProfile;
            }

            set
            {
                // Selecting a profile stores its ID as Options.LastUsedProfile, or -1 for none. It
                // also leaves edit mode, which puts the tab index back to 0.
                Set(() => SelectedProfile, ref selectedProfile, value);
                Options.LastUsedProfile = selectedProfile != null ? selectedProfile.ID : -1;
                EditProfile = false;

                // Loads the stored password of the newly selected profile into the password box,
                // or clears the box, so a password typed for another profile does not carry over.
                if (AltPasswordBox != null) {
                    AltPasswordBox.Password = selectedProfile != null && selectedProfile.UseAltCredentials ? selectedProfile.AltPassword : string.Empty;
                }

                // This lookup reads FilterGroups, so filter groups must already be loaded before a
                // profile with FilterGroupID above zero is selected. InitProfileSettings keeps
                // that order.
                if (selectedProfile != null) {
                    selectedProfile.BaseFilterGroup = selectedProfile.FilterGroupID > 0 ? FilterGroups.FirstOrDefault(x => x.ID == selectedProfile.FilterGroupID) : null;
                }

                RaisePropertyChanged(GuideVisibilityPropertyName);
                RaisePropertyChanged(InfoVisibilityPropertyName);
            }
        }

        public Visibility HaveLogs
        {
            get
            {
                // Reading this property also expands or collapses the error log splitter on the
                // main window. The layout therefore follows every "HaveLogs" change notification.
                if (_errorsCollection.Count > 0) {
                    if (MainWindow != null) {
                        ((MainWindow)MainWindow).ExpandErrorLogSplitter();
                    }
                    return Visibility.Visible;
                }

                if (MainWindow != null) {
                    ((MainWindow)MainWindow).CollapseErrorLogSplitter();
                }
                return Visibility.Collapsed;
            }
        }

        public bool HaveLogsBool
        {
            get
            {
                // Plain-bool twin of HaveLogs, without the splitter side effect.
                return _errorsCollection.Count > 0;
            }
        }

        public bool EditProfile
        {
            get
            {
                return _editProfile;
            }

            set
            {
                // Tab switching keyed to edit mode. Entering edit mode hides the change report and
                // selects tab 3; leaving it selects tab 0.
                Set(EditProfilePropertyName, ref _editProfile, value);
                if (_editProfile) {
                    ShowChangeReport = false;
                    SelectedTabIndex = 3;
                } else {
                    SelectedTabIndex = 0;
                }
            }
        }

        public bool IsProgressCancelEnabled
        {
            get
            {
                return _isProgressCancelEnabled;
            }

            set
            {
                Set(IsProgressCancelEnabledPropertyName, ref _isProgressCancelEnabled, value);
            }
        }

        public string ProgressMessage
        {
            get
            {
                return _progressMessage;
            }

            set
            {
                Set(ProgressMessagePropertyName, ref _progressMessage, value);
            }
        }

        public bool IsRunning
        {
            get
            {
                return _isRunning;
            }

            set
            {
                // DisableControls and InfoVisibility are computed from IsRunning, so both are
                // raised with it.
                Set(IsRunningPropertyName, ref _isRunning, value);
                RaisePropertyChanged(DisableControlsPropertyName);
                RaisePropertyChanged(InfoVisibilityPropertyName);

                // IsRunning is set from background tasks, so the taskbar progress state is updated
                // through the UI dispatcher. The taskbar shows an indeterminate bar while running
                // and none otherwise.
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    MainWindow.TaskbarItemInfo.ProgressState = IsRunning ? TaskbarItemProgressState.Indeterminate : TaskbarItemProgressState.None;
                });
            }
        }

        public bool ShowReportTimes
        {
            get
            {
                return _showReportTimes;
            }

            set
            {
                Set(ShowReportTimesPropertyName, ref _showReportTimes, value);
            }
        }

        public bool DisableControls
        {
            get
            {
                // Despite the name, this is true while nothing runs. It is the plain inverse of
                // IsRunning.
                return !IsRunning;
            }
        }

        public bool AuditHistoryExpanded
        {
            get
            {
                return _auditHistoryExpanded;
            }

            set
            {
                Set(AuditHistoryExpandedPropertyName, ref _auditHistoryExpanded, value);
            }
        }

        public FilterGroup SelectedFilterGroup
        {
            get
            {
                return _selectedFilterGroup;
            }

            set
            {
                Set(SelectedFilterGroupPropertyName, ref _selectedFilterGroup, value);
            }
        }

        public bool CanSaveReport
        {
            get
            {
                // An ID of -1 marks a report that has not been stored yet. SaveReport uses the
                // same test.
                return SelectedReport != null && SelectedReport.ID == -1;
            }
        }

        public AnimationTypes AuditProgressAnimation
        {
            get
            {
                return _auditProgressAnimation;
            }

            set
            {
                Set(AuditProgressAnimationPropertyName, ref _auditProgressAnimation, value);
            }
        }

        public ObservableCollection<AuditProgressItem> AuditorFolderProgress
        {
            get
            {
                return _auditorFolderProgress;
            }

            set
            {
                Set(AuditorFolderProgressPropertyName, ref _auditorFolderProgress, value);
            }
        }

        public Visibility GuideVisibility
        {
            get
            {
                if (SelectedProfile != null) {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public Visibility InfoVisibility
        {
            get
            {
                // The info panel shows only when a profile is chosen, no operation runs and no
                // report is on screen. Any one of these turns it off.
                if (SelectedProfile == null || IsRunning || SelectedReport != null) {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public bool ShowInfoLogs
        {
            get
            {
                return showInfoLogs;
            }

            set
            {
                Set(() => ShowInfoLogs, ref showInfoLogs, value);
            }
        }

        public bool ShowWarningLogs
        {
            get
            {
                return showWarningLogs;
            }

            set
            {
                Set(() => ShowWarningLogs, ref showWarningLogs, value);
            }
        }

        public bool ShowErrorLogs
        {
            get
            {
                return showErrorLogs;
            }

            set
            {
                Set(() => ShowErrorLogs, ref showErrorLogs, value);
            }
        }

        public string ErrorText
        {
            get
            {
                // Recomputed from ErrorsCollection on every read. It changes only when "ErrorText"
                // is raised after the log changes.
                return GetErrorOverview();
            }
        }

        public string AppFullName
        {
            get
            {
                return _appFullName;
            }

            set
            {
                Set(AppFullNamePropertyName, ref _appFullName, value);
            }
        }

        public bool IsProVersion
        {
            get
            {
                return _isProVersion;
            }

            set
            {
                Set(IsProVersionPropertyName, ref _isProVersion, value);
                // Switching the flag rewrites the title and the two menu labels together. The
                // title embeds CurrentVersion, so the constructor sets CurrentVersion before it
                // sets this flag.
                if (_isProVersion) {
                    AppFullName = "NTFS Permissions Auditor Pro " + CurrentVersion + " by SyveRio.com";
                    IsProVersionText = string.Empty;
                    CustomizeColumnsLabel = CUSTOMIZE_COLUMNS;
                    TaskManagerLabel = TASK_MANAGER;
                } else {
                    // Anything appended to AppFullName earlier is lost here. GetIsTrialVersion
                    // therefore adds its trial note only after setting the flag.
                    AppFullName = "NTFS Permissions Auditor Free " + CurrentVersion + " by SyveRio.com";
                    IsProVersionText = "(Pro only)";
                    CustomizeColumnsLabel = CUSTOMIZE_COLUMNS + IsProVersionText;
                    TaskManagerLabel = TASK_MANAGER + IsProVersionText;
                }
            }
        }

        public bool IsTrialVersion
        {
            get
            {
                return _isTrialVersion;
            }

            set
            {
                Set(IsTrialVersionPropertyName, ref _isTrialVersion, value);
            }
        }

        public string IsProVersionText
        {
            get
            {
                return _isProVersionText;
            }

            set
            {
                Set(IsProVersionTextPropertyName, ref _isProVersionText, value);
            }
        }

        public string CustomizeColumnsLabel
        {
            get
            {
                return _customizeColumnsLabel;
            }

            set
            {
                Set(CustomizeColumnsLabelPropertyName, ref _customizeColumnsLabel, value);
            }
        }

        public string TaskManagerLabel
        {
            get
            {
                return _taskManagerLabel;
            }

            set
            {
                Set(TaskManagerLabelPropertyName, ref _taskManagerLabel, value);
            }
        }

        public ExcludeItem SelectedDirectoryExcludeItem
        {
            get
            {
                return _selectedDirectoryExcludeItem;
            }

            set
            {
                Set(SelectedDirectoryExcludeItemPropertyName, ref _selectedDirectoryExcludeItem, value);
            }
        }

        public ExcludeItem SelectedAccountExcludeItem
        {
            get
            {
                return _selectedAccountExcludeItem;
            }

            set
            {
                Set(SelectedAccountExcludeItemPropertyName, ref _selectedAccountExcludeItem, value);
            }
        }

        public ReportHistory FirstReport
        {
            get
            {
                return _firstReport;
            }

            set
            {
                Set(FirstReportPropertyName, ref _firstReport, value);
            }
        }

        public ReportHistory SecondReport
        {
            get
            {
                return _secondReport;
            }

            set
            {
                Set(SecondReportPropertyName, ref _secondReport, value);
            }
        }

        public ObservableRangeCollection<ReportChanges> ChangeReport
        {
            get
            {
                return _changeReport;
            }

            set
            {
                Set(ChangeReportPropertyName, ref _changeReport, value);
            }
        }

        public bool ShowChangeReport
        {
            get
            {
                return _showChangeReport;
            }

            set
            {
                // Showing the change report selects tab 2. Hiding it returns to tab 0, unless a
                // profile is being edited, in which case tab 3 stays selected.
                Set(ShowChangeReportPropertyName, ref _showChangeReport, value);
                if (_showChangeReport) {
                    SelectedTabIndex = 2;
                } else if (!EditProfile) {
                    SelectedTabIndex = 0;
                }
            }
        }

        public int SelectedTabIndex
        {
            get
            {
                return _selectedTabIndex;
            }

            set
            {
                Set(SelectedTabIndexPropertyName, ref _selectedTabIndex, value);
            }
        }

        public bool UpdateAvailable
        {
            get
            {
                return _updateAvailable;
            }

            set
            {
                Set(UpdateAvailablePropertyName, ref _updateAvailable, value);
            }
        }
        #endregion

        #region ViewModel
        /// <summary>
        /// Initializes a new instance of the MainViewModel class.
        /// </summary>
        public MainViewModel()
        {
            // Any failure during construction is logged through ExceptionHelperLog and rethrown,
            // so the view model is never left half-initialized.
            try {
                FileVersionInfo ver = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                this.CurrentVersion = ver.FileVersion;
                this.IsProVersion = false;

                // These animation types are removed from the random pool, so progress animations
                // are drawn only from the types that remain.
                animationTypesList.Remove(AnimationTypes.expandHorizontal);
                animationTypesList.Remove(AnimationTypes.puffInCenter);
                animationTypesList.Remove(AnimationTypes.slideFromLeft);
                animationTypesList.Remove(AnimationTypes.slideFromRight);
                animationTypesList.Remove(AnimationTypes.slideFromTop);
                animationTypesList.Remove(AnimationTypes.slideFromBottom);
                animationTypesList.Remove(AnimationTypes.turnDown);
                animationTypesList.Remove(AnimationTypes.turnUp);
                animationTypesList.Remove(AnimationTypes.wind);

                dbHelper = new DBHelper();
               
                // Reaching the database is required. If Init reports failure, construction stops
                // with an ApplicationException, which the catch below logs and rethrows.
                if (!dbHelper.Init()) {
                    throw new ApplicationException("Cannot initialize database.");
                }

                ShowWarningLogs = true;
                ShowErrorLogs = true;

                // One DirectoryViewModel serves every add-folder dialog. Its Save and Cancel
                // events do the real work, and both handlers call Reset so the next dialog starts
                // clean.
                directoryViewModel = new DirectoryViewModel();
                directoryViewModel.Save += new EventHandler(AddFolderModelOnSave);
                directoryViewModel.Cancel += new EventHandler(AddFolderModelOnCancel);

                #region Button events
                this.GenerateBtnClick = new RelayCommand<bool>(
                        (bool isPrincipalViewSelected) => 
                        {
                            InitReportCreation(isPrincipalViewSelected);
                        },
                        (bool isPrincipalViewSelected) => 
                        {
                            // Audit can start only when not editing a profile, not already running
                            // and a profile is selected.
                            return !EditProfile && !IsRunning && SelectedProfile != null; //NotEditProfile && NotRunning && ProfileSelected                         
                        }
                        );

                this.AddFolderCommand = new RelayCommand<int>(
                        (int mode) => 
                        {
                            this.AddDirectory(mode);
                        },
                        (int mode) => 
                        {
                            return !IsRunning;
                        }
                        );

                this.RemoveFolderBtnClick = new RelayCommand(
                        () => 
                        {
                            RemoveDirectory();
                        },
                        () => 
                        {
                            return !IsRunning;
                        }
                        );

                this.SelectAllBtnClick = new RelayCommand(
                        () => 
                        {
                            SelectAllDirectories();
                        },
                        () => 
                        {
                            return !IsRunning;
                        }
                        );

                this.DeselectAllBtnClick = new RelayCommand(
                        () => 
                        {
                            DeselectAllDirectories();
                        },
                        () => 
                        {
                            return !IsRunning;
                        }
                        );

                // Cancel is enabled only while something runs. CancelReport repeats the IsRunning
                // check.
                this.CancelBtnClick = new RelayCommand(
                        () => 
                        {
                            CancelReport();
                        },
                        () => 
                        {
                            return IsRunning;
                        }
                        );


                // Both save commands are enabled only in edit mode. Save as forces the name dialog
                // and a new ID; see SaveProfileDialog.
                this.SaveProfileBtnClick = new RelayCommand(
                        () => 
                        {
                            SaveProfileDialog();
                        },
                        () => 
                        {
                            return EditProfile;
                        }
                        );

                this.SaveAsProfileBtnClick = new RelayCommand(
                        () => 
                        {
                            SaveProfileDialog(true);
                        },
                        () => 
                        {
                            return EditProfile;
                        }
                        );

                this.DeleteProfileBtnClick = new RelayCommand(
                        () => 
                        {
                            DeleteProfile();
                        },
                        () => 
                        {
                            // Deleting needs a selected profile and is blocked while editing or
                            // running.
                            return SelectedProfile != null && !EditProfile && !IsRunning;
                        }
                        );

                this.LoadReportBtnClick = new RelayCommand<ReportHistory>(
                        (ReportHistory reportHistory) => 
                        {
                            LoadReport(reportHistory);
                        },
                        (ReportHistory reportHistory) => 
                        {
                            // ReportHistory nodes with ReportID zero or below are refused, so only
                            // entries that point at a stored report can load.
                            return !IsRunning && reportHistory != null && reportHistory.ReportID > 0;
                        }
                        );

                this.SaveReportBtnClick = new RelayCommand(
                        () => 
                        {
                            SaveReport();
                        },
                        () => 
                        {
                            return !IsRunning;
                        }
                        );

                this.QuickExportBtnClick = new RelayCommand<int>(
                        (int exportFormat) => 
                        {
                            QuickExportReport(exportFormat);
                        },
                        (int exportFormat) => 
                        {
                            // All three export commands need a report on screen. Pro checks happen
                            // inside ExportReport, not here.
                            return SelectedReport != null;
                        }
                        );

                this.ExportFolderBtnClick = new RelayCommand<int>(
                        (int exportFormat) =>
                        {
                            ExportFolderReport(exportFormat);
                        },
                        (int exportFormat) => 
                        {
                            return SelectedReport != null;
                        }
                        );

                this.ExportPrincipalBtnClick = new RelayCommand<int>(
                        (int exportFormat) => 
                        {
                            ExportPrincipalReport(exportFormat);
                        },
                        (int exportFormat) => 
                        {
                            return SelectedReport != null;
                        }
                        );

                this.NewFilterGroupCommand = new RelayCommand(
                        () => 
                        {
                            NewFilterGroup();
                        },
                        () => 
                        {
                            return !IsRunning;
                        }
                        );

                this.EditFilterGroupCommand = new RelayCommand(
                        () => 
                        {
                            EditFilterGroup();
                        },
                        () => 
                        {
                            // Editing or deleting needs a selected filter group and no running
                            // operation.
                            return SelectedFilterGroup != null && !IsRunning;
                        }
                        );

                this.DeleteFilterGroupCommand = new RelayCommand(
                        () => 
                        {
                            DeleteFilterGroup();
                        },
                        () => 
                        {
                            return SelectedFilterGroup != null && !IsRunning;
                        }
                        );

                this.ApplyFilterCommand = new RelayCommand(
                        () => 
                        {
                            ApplySelectedFilterGroup();
                        },
                        () => 
                        {
                            return !IsRunning;
                        }
                        );

                this.NewProfileBtnClick = new RelayCommand(
                        () => 
                        {
                            NewProfile();
                        },
                        () => 
                        {
                            return !EditProfile && !IsRunning;
                        }
                        );

                this.EditProfileBtnClick = new RelayCommand(
                        () => 
                        {
                            // Edit only switches mode. The EditProfile setter moves to tab 3, and
                            // changes stay on the in-memory profile until saved or cancelled.
                            EditProfile = true;
                        },
                        () => 
                        {
                            return !EditProfile && !IsRunning && SelectedProfile != null;
                        }
                        );

                this.CancelProfileBtnClick = new RelayCommand(
                        () => 
                        {
                            CancelProfileChanges();
                        },
                        () => 
                        {
                            return EditProfile;
                        }
                        );

                this.ClearSelectedProfileFilterCommand = new RelayCommand(
                        () => 
                        {
                            // Both the object link and the stored ID are cleared. -1 is treated as
                            // "no filter" by the FilterGroupID > 0 test, so the cleared state
                            // survives a reload.
                            SelectedProfile.BaseFilterGroup = null;
                            SelectedProfile.FilterGroupID = -1;
                        },
                        () => 
                        {
                            return SelectedProfile != null && SelectedProfile.BaseFilterGroup != null;
                        }
                        );

                this.ClearAplliedFilterGroupCommand = new RelayCommand(
                        () => 
                        {
                            // Always enabled. ClearCurrentFilter copes with a missing report by
                            // resetting only the tree view.
                            ClearCurrentFilter();
                        },
                        () => 
                        {
                            return true;
                        }
                        );


                this.ExpandAuditHistory = new RelayCommand(
                        () =>
                        {
                            // Opens the audit history panel. It is blocked during profile editing.
                            AuditHistoryExpanded = true;
                        },
                        () =>
                        {
                            return !EditProfile;
                        }
                        );

               

                this.OptionsDialogShow = new RelayCommand(
                        () =>
                        {
                            ShowOptionsDialog();
                        },
                        () =>
                        {
                            return true;
                        }
                        );

                this.ExitApp = new RelayCommand(
                        () =>
                        {
                            // Closing the main window is the whole exit path; nothing else is
                            // saved here.
                            MainWindow.Close();
                        },
                        () =>
                        {
                            return true;
                        }
                        );
    
                this.ActivateProVersion = new RelayCommand(
                        () =>
                        {
                            ActivateProVersionDialog();
                        },
                        () =>
                        {
                            return true;
                        }
                        );

                this.SeeUpdateChanges = new RelayCommand(
                        () =>
                        {
                            ShowUpdateChanges();
                        },
                        () =>
                        {
                            return true;
                        }
                        );

                this.CustomizeColumnsCommand = new RelayCommand(
                        () => 
                        {
                            CustomizeColumns();
                        },
                        () => 
                        {
                            // Enabled only while IsProVersion is true, so the column settings
                            // window never opens in the other mode.
                            return this.IsProVersion;
                        }
                        );

                this.AddExcludeItem = new RelayCommand<int>(
                        (int excludeType) =>
                        {
                            ExcludeDirectories(excludeType);
                        },
                        (int excludeType) =>
                        {
                            // Adding excludes needs edit mode, because the items go straight into
                            // the selected profile's lists.
                            return EditProfile;
                        }
                        );

                this.RemoveExcludeItem = new RelayCommand(
                        () => 
                        {
                            RemoveExclude();
                        },
                        () => 
                        {
                            return SelectedDirectoryExcludeItem != null;
                        }
                        );

                this.AddPrincipalExcludeItem = new RelayCommand(
                        () =>
                        {
                            ExcludePrincipal();
                        },
                        () =>
                        {
                            return EditProfile;
                        }
                        );

                this.RemovePrincipalExcludeItem = new RelayCommand(
                        () => 
                        {
                            RemovePrincipalExclude();
                        },
                        () => 
                        {
                            return SelectedAccountExcludeItem != null;
                        }
                        );

                // Always enabled. CompareReports does its own IsProVersion and selection checks
                // and explains with a message.
                this.CompareReportsCommand = new RelayCommand(
                        () => 
                        {
                            CompareReports();
                        },
                        () => 
                        {
                            return true;
                        }
                        );

                this.SelectFirstReport = new RelayCommand<ReportHistory>(
                        (ReportHistory reportHistory) => 
                        {
                            FirstReport = reportHistory;
                        },
                        (ReportHistory reportHistory) => 
                        {
                            // The comparison slots accept only nodes that refer to a stored
                            // report, the same rule as loading.
                            return !IsRunning && reportHistory != null && reportHistory.ReportID > 0;
                        }
                        );

                this.SelectSecondReport = new RelayCommand<ReportHistory>(
                        (ReportHistory reportHistory) => 
                        {
                            SecondReport = reportHistory;
                        },
                        (ReportHistory reportHistory) => 
                        {
                            return !IsRunning && reportHistory != null && reportHistory.ReportID > 0;
                        }
                        );

                this.ExportChangeReportCommand = new RelayCommand<int>(
                        (int exportFormat) => 
                        {
                            // The int from the view is cast to ExportFormats. This command has no
                            // can-execute delegate, so it is always enabled.
                            ExportChangeReport((ExportFormats)exportFormat);
                        }
                        );

                // Opens the purchase page in the default browser by handing its address to the
                // shell.
                this.BuyProVersion = new RelayCommand(BuyPro);

                this.ShowProOnlyCommand = new RelayCommand(
                        () => 
                        {
                            ShowProVersionMessage();
                        }
                        );
                this.OnlineHelpCommand = new RelayCommand(
                        () => 
                        {
                            // Process.Start with an address lets the shell open it in the default
                            // browser.
                            Process.Start("https://syverio.com/help/ntfs-permissions-auditor/index.php?utm_source=online_help&utm_campaign=app_link");
                        }
                        );

                this.FeedbackCommand = new RelayCommand(
                        () => 
                        {
                            Process.Start("https://syverio.com/support.php?utm_source=ntfs-permissions-auditor&utm_campaign=app_link");
                        }
                        );

                this.TaskManagerCommand = new RelayCommand(
                        () => 
                        {
                            TaskManager();
                        },
                        () => 
                        {
                            // Task management is enabled only while IsProVersion is true.
                            return this.IsProVersion;
                        }
                        );
                #endregion

                // Generator reports problems through this static callback. AddErrorLog marshals to
                // the UI thread, so audit tasks can call it from any thread.
                Generator.ErrorCallback = new Action<ErrorLog>(this.AddErrorLog);
                // Starts the update check on a background thread, so construction does not wait
                // for the network.
                CheckForUpdates();
            } catch (Exception ex) {
                throw ExceptionHelperLog.Log(ex, "MainViewModel constructor failed!");
            }
        }

        public void ProcessCmd()
        {         
            // Outside ScheduleMode this method does nothing. Each lookup failure below is logged
            // and ends the run quietly, without starting an audit or shutting down.
            if(ScheduleMode) {
                if(TaskId <= 0) {
                    Logger.WriteInfoLog("Task ID not specified!");
                    return;
                }

                // The task list is read with ProfileList, so InitProfileSettings must have loaded
                // the profiles before this runs.
                var tasks = dbHelper.ReadTaskList(ProfileList);
                Model.Task currentTask = tasks.FirstOrDefault(x => x.ID == TaskId);
                if(currentTask == null) {
                    Logger.WriteInfoLog("The task by ID=" +TaskId + " cannot be found in the database.");
                    return;
                }

                // Selecting through the property also records LastUsedProfile and links the
                // profile's filter group, just as a manual selection would.
                SelectedProfile = ProfileList.FirstOrDefault(x => x.ID == currentTask.ProfileID);
                if (SelectedProfile == null) {
                    Logger.WriteInfoLog("The profile by ID=" + currentTask.ProfileID + " cannot be found in the database.");
                    return;
                }

                Logger.WriteInfoLog("--Audit start.");
                // Passing the task makes InitReportCreation run ExportScheduleReport after the
                // audit. That export ends by shutting the application down.
                InitReportCreation(false, currentTask);
            }
        }

        private void TaskManager()
        {
            // The task list view model comes from the service locator and is initialized with the
            // shared database helper, the profile list and the current profile ID. The ID is -1
            // when none is selected.
            var vm = CommonServiceLocator.ServiceLocator.Current.GetInstance<TaskListViewModel>();
            vm.Init(dbHelper, profileList, SelectedProfile != null ? SelectedProfile.ID : -1);

            TaskListWindow win = new TaskListWindow();
            win.Owner = MainWindow;
            win.ShowDialog();
        }
        #endregion
        /// <summary>
        /// Prepare initial settings including logs, profiles, saved reports and etc.
        /// </summary>
        public void InitProfileSettings()
        {
            // Filter groups must be loaded before a profile is selected, because the
            // SelectedProfile setter looks up the profile's base filter group in FilterGroups.
            RefreshProfileList();
            RefreshReportList();
            RefreshFilterGroups();

            // Reopens the last used profile. If it no longer exists, the first profile is taken.
            // With no profiles, SelectedProfile stays null and GuideVisibility shows the guide.
            SelectedProfile = profileList.FirstOrDefault(x => x.ID == Options.LastUsedProfile);
            if (SelectedProfile == null && profileList.Count > 0)
            {
                SelectedProfile = profileList[0];
            }

        }

        /// <summary>
        /// Buy pro version.
        /// </summary>
        private void BuyPro()
        {
            Process.Start(new ProcessStartInfo("https://syverio.com/NTFSPermissionsAuditorPro.php?utm_source=ntfs-permissions-auditor&utm_campaign=main-menu"));
        }

        public void ShowUpdatesIfAvailable()
        {
            // Lets the caller open the update window later. CheckForUpdatesStartup holds the
            // window back while the main window is not loaded, an operation runs, or it is the
            // first start.
            if (UpdateAvailable) {
                ShowUpdateChanges();
            }
        }
        
        private void ExportChangeReport(ExportFormats exportFormat)
        {
            // Resets the progress rows before any dialog, so an old run's rows are gone even if
            // the user cancels the save.
            ClearProgressLogs();

            string savePath = string.Empty;
            string filter = string.Empty;
            switch (exportFormat) {
                case ExportFormats.Excel:
                    filter = "Excel file(*.xlsx)|*.xlsx";
                    break;
                case ExportFormats.HTML:
                    filter = "HTML file(*.html)|*.html";
                    break;
                case ExportFormats.CSV:
                    filter = "CSV file(*.csv)|*.csv";
                    break;
                case ExportFormats.XML:
                    filter = "XML file(*.xml)|*.xml";
                    break;
                case ExportFormats.PDF:
                    filter = "PDF file(*.pdf)|*.pdf";
                    break;
            }

            // The default file name is the literal "ChangeReport" held in
            // ChangeReportPropertyName. Cancelling the dialog returns before any messenger
            // registration or background work.
            var sfd = new SaveFileDialog { Filter = filter, FileName = ChangeReportPropertyName };
            if (sfd.ShowDialog() == true) {
                savePath = sfd.FileName;
            } else {
                return;
            }

            // Registered before the background task so ExportGenerator status messages reach the
            // progress list. The finally block below unregisters it.
            Messenger.Default.Register<NotificationMessage<string>>(this, this.ReceiveAuditorStatusMessage);

            Task.Factory.StartNew(() =>
            {
                // The token source is created on the worker, so CancelReport can act only once
                // this line has run.
                tokenSource = new CancellationTokenSource();
                token = tokenSource.Token;

                bool exportOK = false;

                try {
                    StartTime = DateTime.Now.ToString("HH:mm:ss");
                    ShowReportTimes = true;

                    ProgressMessage = "Exporting...";
                    IsProgressCancelEnabled = true;
                    AuditProgressAnimation = animationTypesList[random.Next(animationTypesList.Count)];
                    IsRunning = true;

                    // ToList passes the generator a separate list holding the current change
                    // items, not the bound observable collection itself.
                    ExportGenerator exportGenerator = new ExportGenerator(ChangeReport.ToList(), savePath, token);
                    exportOK = exportGenerator.ExportChangeReport(exportFormat);

                } catch (AggregateException aex) {
                    // Failures wrapped by tasks are logged up to two levels deep: cancellations by
                    // task ID, everything else by type name. None of them reach the error pane;
                    // only the general catch below adds an error log.
                    foreach (var ex in aex.InnerExceptions) {
                        if (ex is TaskCanceledException) {
                            ExceptionHelperLog.Log(ex, "TaskCanceledException: Task " + ((TaskCanceledException)ex).Task.Id);
                        } else if (ex is AggregateException) {
                            foreach (var ex2 in ((AggregateException)ex).InnerExceptions) {
                                if (ex2 is TaskCanceledException) {
                                    ExceptionHelperLog.Log(ex2, "TaskCanceledException: Task " + ((TaskCanceledException)ex2).Task.Id);
                                } else {
                                    ExceptionHelperLog.Log(ex2, "Exception: " + ex2.GetType().Name);
                                }
                            }
                        } else {
                            ExceptionHelperLog.Log(ex, "Exception: " + ex.GetType().Name);
                        }
                    }
                } catch (Exception ex) {
                    this.AddErrorLog(new ErrorLog(ex, string.Empty, "Change report export failed"));
                } finally {
                    // Cancellation is read before the source is disposed, because the source
                    // cannot be queried afterwards. That flag picks the canceled message when the
                    // export did not succeed.
                    bool canceled = tokenSource.IsCancellationRequested;
                    tokenSource.Dispose();
                    tokenSource = null;
                    Messenger.Default.Unregister<NotificationMessage<string>>(this);
                    IsRunning = false;
                    IsProgressCancelEnabled = true;
                    EndTime = DateTime.Now.ToString("HH:mm:ss");

                    // The outcome is checked in order: success offers to open the file, then
                    // cancellation, then anything else counts as failure.
                    if (exportOK) {
                        if (((MainWindow)MainWindow).ShowMessageBox("Export done!\nWould you like to open the file now?", "Success", false, true) == System.Windows.Forms.DialogResult.Yes) {
                            Process.Start(savePath);
                        }
                    } else if (canceled) {
                        ((MainWindow)MainWindow).ShowMessageBox("Export canceled!", "Canceled", false, false);
                    } else {
                        ((MainWindow)MainWindow).ShowMessageBox("Export failed!", "Failed", true, false);
                    }
                }
            });
        }

        private void CompareReports()
        {
            // Comparison is restricted to IsProVersion mode and needs both slots filled. Each
            // missing piece ends with a message and no work.
            if (!IsProVersion) {
                ShowProVersionMessage();
                return;
            }

            if (FirstReport == null) {
                MessageBox.Show("Please select the first report to continue comparison!", "No report selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (SecondReport == null) {
                MessageBox.Show("Please select the second report to continue comparison!", "No report selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ClearProgressLogs();

            StartTime = DateTime.Now.ToString("HH:mm:ss");
            ShowReportTimes = true;

            // The collection is swapped in two steps: null, then a new empty one. The view sees
            // two changes and drops the old items before new ones arrive.
            ChangeReport = null;
            ChangeReport = new ObservableRangeCollection<ReportChanges>();

            Task.Factory.StartNew(() =>
            {
                string errorMessage = string.Empty;

                try {
                    // The change tab is hidden during the run. The cancel button is disabled
                    // because this path never creates a token source.
                    ShowChangeReport = false;

                    ProgressMessage = "Comparing...";
                    IsProgressCancelEnabled = false;
                    AuditProgressAnimation = animationTypesList[random.Next(animationTypesList.Count)];
                    IsRunning = true;

                    // Both reports are loaded in full from the database by ID. The comparator
                    // returns a list of differences, which is added to ChangeReport in one range.
                    var firstReport = Report.Load(FirstReport.ReportID);
                    var secondReport = Report.Load(SecondReport.ReportID);
                    ReportComparator comparator = new ReportComparator();
                    List<ReportChanges> changeRep = comparator.Compare(firstReport, secondReport);

                    ChangeReport.AddRange(changeRep);

                    // Both loaded reports are cleaned up and released right after comparing,
                    // because only the difference list is kept.
                    firstReport.Cleanup();
                    secondReport.Cleanup();

                    firstReport = null;
                    secondReport = null;
                    comparator = null;

                } catch(Exception ex) {
                    ExceptionHelperLog.Log(ex, "Report comparisons failed!");
                    // The message is kept so the finally block can tell failure from success and
                    // show the text to the user.
                    errorMessage = ex.Message;
                } finally {
                    IsRunning = false;
                    EndTime = DateTime.Now.ToString("HH:mm:ss");
                    IsProgressCancelEnabled = true;

                    if (string.IsNullOrEmpty(errorMessage)) {
                        // The change tab opens only when at least one difference exists. An empty
                        // result gets an information box instead, shown through the UI dispatcher
                        // because this runs on the worker.
                        ShowChangeReport = ChangeReport.Count > 0;
                        if (!ShowChangeReport) {
                            DispatcherHelper.CheckBeginInvokeOnUI(() => { MessageBox.Show("No differences have been found!", "No differences", MessageBoxButton.OK, MessageBoxImage.Asterisk); });
                        }
                    } else {
                        DispatcherHelper.CheckBeginInvokeOnUI(() => { MessageBox.Show("Comparison failed with error: " + errorMessage, "Failed", MessageBoxButton.OK, MessageBoxImage.Warning); });
                    }
                }
            });
        }

        private void RemovePrincipalExclude()
        {
            // Removal is delegated to the profile, which owns the ExcludedAccounts list.
            SelectedProfile.RemoveSelectedPrincipalExclude(SelectedAccountExcludeItem);
        }

        private void ExcludePrincipal()
        {                      
            ExcludePrincipalWindow win = new ExcludePrincipalWindow();
            win.Owner = MainWindow;

            // When the profile audits with alternate credentials, the account picker gets the same
            // user name and the password currently typed in the box. The typed value is used, not
            // the stored one.
            if (SelectedProfile.UseAltCredentials) {
                win.useAltCred = SelectedProfile.UseAltCredentials;
                win.altUsername = SelectedProfile.AltUsername;
                win.altPass = this.AltPasswordBox.Password;
            }

            if (win.ShowDialog() == true) {          
                // The new entry stores both the account name and the SID value returned by the
                // dialog. Nothing is added if the dialog is cancelled.
                this.SelectedProfile.ExcludedAccounts.Add(new ExcludeItem(ExcludeItem.ExcludeType.PrincipalAccountName, win.AccountName, win.AccountSIDValue));
            }
        }

        private void RemoveExclude()
        {
            SelectedProfile.RemoveSelectedDirectoryExclude(SelectedDirectoryExcludeItem);
        }

        private void ExcludeDirectories(int excludeType)
        {
            // The int from the command must match an ExcludeItem.ExcludeType value; it is cast
            // without checking.
            ExcludeItem.ExcludeType type = (ExcludeItem.ExcludeType)excludeType; 

            ExcludeDirectoriesWindow win = new ExcludeDirectoriesWindow(type);
            win.Owner = MainWindow;

            if(win.ShowDialog() == true) {
                    // Directory excludes carry only the entered value; the third field is left
                    // empty.
                    SelectedProfile.ExcludedDirectories.Add(new ExcludeItem(type, win.ExcludeValue, ""));
            }
        }

        private void CustomizeColumns()
        {
            ColumnSettingsWindow win = new ColumnSettingsWindow();
            win.Owner = MainWindow;
            win.ShowDialog();
        }

        private void ShowUpdateChanges()
        {
            UpdateWindow win = new UpdateWindow(UpdateInfo);
            win.Owner = MainWindow;
            win.ShowDialog();
        }

        private void ActivateProVersionDialog()
        {
            // A fixed marker stored as the product key whenever a typed key fails validation.
            string key = "FREE_VERSION";
            ProductKeyWindow pk = new ProductKeyWindow(false);
            pk.Owner = MainWindow;
            if (pk.ShowDialog() == true) {
                // ValidateKey sets IsProVersion to true on success, so activation takes effect at
                // once. A failed key stores the marker but leaves the current mode unchanged.
                // Cancelling the dialog changes nothing.
                if (ValidateKey(pk.ProductKey)) {                  
                    Options.ProductKey = pk.ProductKey;
                    ((MainWindow)MainWindow).ShowMessageBox("NTFS Permissions Auditor Pro version has been successfully activated!", "Product Activation", false, false);
                } else {
                    ((MainWindow)MainWindow).ShowMessageBox("Invalid product key!" +
                                                            "\nWe will continue with Free version." +
                                                            "\nContact support@syverio.com if you have any problems.", "Product Activation", true, false);
                    Options.ProductKey = key;
                }
            } 
        }

        /// <summary>
        /// Show options dialog.
        /// </summary>
        private void ShowOptionsDialog()
        {
            OptionsWindow win = new OptionsWindow();
            win.Owner = MainWindow;
            win.ShowDialog();
        }

        /// <summary>
        /// Cancel profile changes.
        /// </summary>
        private void CancelProfileChanges()
        {
            // The ID is captured first because RefreshProfileList replaces every Profile object,
            // which throws away unsaved edits. A profile that was never saved is not found in the
            // fresh list, so the first profile is chosen instead.
            int currentProfileID = SelectedProfile.ID;
            // Leaving edit mode first sends the view back to tab 0 before the list is replaced.
            EditProfile = false;

            RefreshProfileList();
            SelectedProfile = profileList.FirstOrDefault(x => x.ID == currentProfileID);

            if (SelectedProfile == null && profileList.Count > 0) {
                SelectedProfile = profileList[0];
            }
        }

        /// <summary>
        /// Clears current filter from Folder Reposrt tree.
        /// </summary>
        private void ClearCurrentFilter()
        {
            // Runs on a worker because ClearFilterState dispatches once per folder and waits each
            // time. The cancel button is disabled, since no token source is created here.
            Task.Factory.StartNew(() =>
            {
                try {
                    ProgressMessage = "Clearing...";
                    IsProgressCancelEnabled = false;
                    AuditProgressAnimation = animationTypesList[random.Next(animationTypesList.Count)];
                    IsRunning = true;

                    // Every root of the folder tree is reset recursively. Without a report only
                    // the reset message is sent.
                    if (SelectedReport != null) {
                        foreach (var folder in SelectedReport.FolderTree) {
                            ClearFilterState(folder);
                        }
                    }

                    // Tells the folder tree view, through the messenger, to refresh its state now
                    // that the flags have changed.
                    ResetTreeState();
                } finally {
                    IsRunning = false;
                    IsProgressCancelEnabled = true;
                }
            });
        }

        private void NewProfile()
        {
            // The new profile is selected before EditProfile is set. The SelectedProfile setter
            // forces EditProfile to false, so the other order would leave edit mode off.
            Profile newProfile = new Profile();
            SelectedProfile = newProfile;
            EditProfile = true;
        }

        /// <summary>
        /// Initiates new thread to apply filter group to current report (folder tree).
        /// </summary>
        private void ApplySelectedFilterGroup()
        {
            // The progress list is cleared even when the mode check below stops the command.
            ClearProgressLogs();

            if (!IsProVersion) {
                ShowProVersionMessage();
                return;
            }

            if (SelectedFilterGroup != null) {
                // Filter items are read fresh from the database, so PrepareFilterLinkGroups sees
                // the group's current contents.
                SelectedFilterGroup.ReadFilterItemsDB(dbHelper);
            }

            // The previous link groups are dropped and rebuilt from the selected group; the result
            // may be built from a null group.
            if (reportFilterGroups != null) {
                reportFilterGroups.Clear();
                reportFilterGroups = null;
            }
            reportFilterGroups = FilterItem.PrepareFilterLinkGroups(SelectedFilterGroup);

            Task.Factory.StartNew(() =>
            {
                try {
                    ProgressMessage = "Filtering...";
                    IsProgressCancelEnabled = false;
                    AuditProgressAnimation = animationTypesList[random.Next(animationTypesList.Count)];
                    IsRunning = true;

                    // Old results are always cleared first. A new filter is applied only when a
                    // group is selected, so with no group the command just clears the states.
                    foreach (var folder in SelectedReport.FolderTree) {
                        ClearFilterState(folder);
                    }

                    if (SelectedFilterGroup != null) {
                        foreach (var folder in SelectedReport.FolderTree) {
                            // GetFilterState walks each root folder using the prepared link
                            // groups.
                            FilterItem.GetFilterState(folder, reportFilterGroups, false);
                        }

                        ResetTreeState();
                    }
                } finally {
                    IsRunning = false;
                    IsProgressCancelEnabled = true;
                }
            });
        }

        private void ResetTreeState()
        {
            // Sends a plain notification named "ResetFolderTree" to any registered recipient; the
            // sender is this view model.
            Messenger.Default.Send<NotificationMessage>(new NotificationMessage(this, "ResetFolderTree"));
        }

        private void ClearFilterState(Folder folder)
        {
            // The folder, its permissions and their group member permissions are reset on the UI
            // thread. Wait blocks the worker until that is done. Child folders are then handled
            // from the calling thread, so the recursion goes as deep as the tree.
            DispatcherHelper.RunAsync(() =>
            {
                folder.FilterState = FilterItem.FilterStates.NotFiltered;
                foreach (var perm in folder.FolderPermissions) {
                    perm.FilterState = FilterItem.FilterStates.NotFiltered;
                    foreach (var gperm in perm.GroupMemberPermissions) {
                        gperm.FilterState = FilterItem.FilterStates.NotFiltered;
                    }
                }
            }).Wait();

            foreach (var childFolder in folder.ChildFolders) {
                ClearFilterState(childFolder);
            }
        }

        private void DeleteFilterGroup()
        {
            // The confirmation names the group. Only Yes deletes it.
            MessageBoxResult res = MessageBox.Show("Are you sure want to delete '" + SelectedFilterGroup.Name + "' filter group?", "Delete filter group", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (res == MessageBoxResult.Yes) {
                // The group's items are read before Delete, so the delete runs with the items
                // loaded from the database.
                SelectedFilterGroup.ReadFilterItemsDB(dbHelper);
                SelectedFilterGroup.Delete(dbHelper);
                RefreshFilterGroups();

                // After the reload, if the selection is null and groups remain, the first group is
                // selected.
                if (SelectedFilterGroup == null && FilterGroups.Count > 0) {
                    SelectedFilterGroup = FilterGroups[0];
                }
            }
        }

        private void EditFilterGroup()
        {
            // The shared FilterManagerViewModel from the service locator gets the group with its
            // freshly read items. Save returns the stored group's ID, which is then used to
            // reselect it in the reloaded list.
            if (SelectedFilterGroup != null) {

                SelectedFilterGroup.ReadFilterItemsDB(dbHelper);

                CommonServiceLocator.ServiceLocator.Current
                        .GetInstance<FilterManagerViewModel>().EditFilterGroup(SelectedFilterGroup);

                FilterManagerWindow win = new FilterManagerWindow();
                win.Owner = MainWindow;

                if (win.ShowDialog() == true) {
                    int editedFilterID = CommonServiceLocator.ServiceLocator.Current
                        .GetInstance<FilterManagerViewModel>().Save(dbHelper);

                    RefreshFilterGroups();
                    SelectedFilterGroup = FilterGroups.First(x => x.ID == editedFilterID);
                }
                // Event handler cleanup runs after the dialog closes, whether it was confirmed or
                // cancelled.
                CommonServiceLocator.ServiceLocator.Current
                        .GetInstance<FilterManagerViewModel>().CleanUpEventHandlers();
            }
        }

        private void RefreshFilterGroups()
        {
            // Setting null first means the FilterGroups setter fires twice. The profile filter
            // link is rebuilt only on the second call, against the new list.
            FilterGroups = null;
            FilterGroups = dbHelper.ReadFilterGroups();
        }

        /// <summary>
        /// Open window to create new filter.
        /// </summary>
        private void NewFilterGroup()
        {
            // Same flow as editing, but FilterManagerViewModel starts from an empty group. The new
            // ID returned by Save selects the new group.
            CommonServiceLocator.ServiceLocator.Current
                        .GetInstance<FilterManagerViewModel>().NewFilterGroup();

            FilterManagerWindow win = new FilterManagerWindow();
            win.Owner = MainWindow;

            if (win.ShowDialog() == true) {
                int newFilterID = CommonServiceLocator.ServiceLocator.Current
                    .GetInstance<FilterManagerViewModel>().Save(dbHelper);

                RefreshFilterGroups();
                SelectedFilterGroup = FilterGroups.First(x => x.ID == newFilterID);
            }
            CommonServiceLocator.ServiceLocator.Current
                        .GetInstance<FilterManagerViewModel>().CleanUpEventHandlers();
        }

        private void CheckForUpdates()
        {
            // IsBackground is set so this thread cannot keep the process alive if the user exits
            // during the request.
            System.Threading.Thread th = new System.Threading.Thread(CheckForUpdatesStartup) { IsBackground = true };
            th.Start();
        }
        private void CheckForUpdatesStartup()
        {
            // The network call runs on this background thread. Only the result is marshalled to
            // the UI thread.
            NewVersionInfo newVerInfo = GetVersionUpdates();

            // If there is any newer version, open dialog for update info.
            if (newVerInfo != null) {
                 DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    UpdateAvailable = true;
                    UpdateInfo = newVerInfo;
                    // The update window opens on its own only when the main window is loaded, no
                    // operation is running and it is not the first start. Otherwise
                    // UpdateAvailable and UpdateInfo wait for ShowUpdatesIfAvailable or the menu
                    // command.
                    if (App.Current.MainWindow.IsLoaded && !IsRunning && !((MainWindow)App.Current.MainWindow).FirstStart) {
                        ShowUpdateChanges();
                    }
                });
            }
        }

        private NewVersionInfo GetVersionUpdates()
        {
            // An empty string, which SendRequest returns on a web error, counts as no update.
            string response = SendRequest();
            if (!string.IsNullOrEmpty(response)) {
                string[] responses = response.Split(new char[] { ';' });
                if (responses != null) {

                    // The reply is split on ';'. The first field must begin with "version". Its
                    // first 8 characters are dropped, which is "version" plus one more character.
                    // For example, a first field of "version=2.1.0" leaves "2.1.0".
                    if (responses[0].StartsWith("version")) {
                        string newestVersion = responses[0].Remove(0, 8);
                        // The second field loses its first 10 characters, and each "<br>" becomes
                        // a line break for the update window.
                        string changeLog = responses[1].Remove(0, 10).Replace("<br>", Environment.NewLine);

                        Version newestVer = new Version(newestVersion);
                        Version currentVer = new Version(CurrentVersion);

                        if (newestVer > currentVer) {
                            return new NewVersionInfo(newestVersion, changeLog);
                        }
                    }
                }
            }
            return null;
        }

        private string SendRequest()
        {
            // The app name gets an edition suffix from IsProVersion at the moment of the request.
            // It is posted together with CurrentVersion and Options.UserID.
            string appName = "NTFSPermissionsAuditor" + (this.IsProVersion ? "Pro" : "Free");
            string url = "https://syverio.com/get_version.php";

            System.Collections.Specialized.NameValueCollection PostData = new System.Collections.Specialized.NameValueCollection
            {
                { "app", appName },
                { "version", CurrentVersion },
                { "user",   Options.UserID }                    
            };

            try {
                using (WebClient wb = new WebClient()) {
                    // UploadValues posts the fields as a form; the raw reply bytes are decoded as
                    // UTF-8.
                    byte[] responseArray = wb.UploadValues(url, PostData);
                    return System.Text.Encoding.UTF8.GetString(responseArray);
                }
            } catch (WebException ex) {
                // Only WebException is caught. It is logged and turned into an empty string, which
                // GetVersionUpdates reads as no update.
                ExceptionHelperLog.Log(ex, "Error while receiving data from the server.");
                return string.Empty;
            }
        }

        /// <summary>
        /// Temp folder report export.
        /// </summary>
        public void ExportFolderReport(int exportFormat)
        {
            // Folder export uses mode 1.
            ExportReport(EXPORT_MODE_FOLDERS, (ExportFormats)exportFormat);
        }

        /// <summary>
        /// Temp principal report export.
        /// </summary>
        public void ExportPrincipalReport(int exportFormat)
        {
            // Account export uses mode 2.
            ExportReport(EXPORT_MODE_USERS, (ExportFormats)exportFormat);
        }

        public void ExportScheduleReport(int exportMode, ExportFormats exportFormat, string savePath, Model.Task task)
        {
            // Entry point for scheduled runs, with a target folder and the task whose e-mail
            // settings apply after the export.
            ExportReport(exportMode, exportFormat, savePath, task);
        }

        /// <summary>
        /// Starts new thread for exporting currently selected report.
        /// </summary>
        /// <param name="exportMode">Which report mode to use.</param>
        private void ExportReport(int exportMode, ExportFormats exportFormat, string savePathCmd = "", Model.Task task = null)
        {
            // Exports are restricted to IsProVersion mode. The message dialog is shown and nothing
            // is written otherwise.
            if (!IsProVersion) {
                ShowProVersionMessage();
                return;
            }

            Logger.WriteInfoLog("Export: " + exportMode + " " + exportFormat + " " + savePathCmd);

            // An account export needs the account tree. If it is not built, PreparePrincipalView
            // builds it and then calls back into this method with the same arguments.
            // PrincipalViewPrepared is true by then, so the callback goes straight on.
            if (exportMode == EXPORT_MODE_USERS && !PrincipalViewPrepared) {
                PreparePrincipalView(true, exportMode, exportFormat, savePathCmd, task);
                return;
            } else {
                // In a scheduled run the progress rows from the audit are left in place.
                if (!ScheduleMode) {
                    ClearProgressLogs();
                }
            }

            string savePath = string.Empty;
            string fileName = string.Empty;

            string filter = string.Empty;
            string fileExtension = string.Empty;

            // Each format maps to a dialog filter and a file extension; the extension is used only
            // for scheduled file names.
            switch (exportFormat) {
                case ExportFormats.Excel:
                    filter = "Excel file(*.xlsx)|*.xlsx";
                    fileExtension = "xlsx";
                    break;
                case ExportFormats.HTML:
                    filter = "HTML file(*.html)|*.html";
                    fileExtension = "html";
                    break;
                case ExportFormats.CSV:
                    filter = "CSV file(*.csv)|*.csv";
                    fileExtension = "csv";
                    break;
                case ExportFormats.XML:
                    filter = "XML file(*.xml)|*.xml";
                    fileExtension = "xml";
                    break;
                case ExportFormats.PDF:
                    filter = "PDF file(*.pdf)|*.pdf";
                    fileExtension = "pdf";
                    break;
            }

            // An interactive export asks for the path, with a default name per mode. Cancelling
            // returns before anything is registered or started.
            if (!ScheduleMode) {
                var sfd = new SaveFileDialog { Filter = filter, FileName = (exportMode == EXPORT_MODE_USERS ? "AccountPermissionsReport" : "FolderPermissionReport") };
                if (sfd.ShowDialog() == true) {
                    savePath = sfd.FileName;
                } else {
                    return;
                }
            } else {
                // A scheduled run builds the file name itself. The folder gets a trailing
                // backslash, then the mode prefix, an underscore, the 14-digit local timestamp and
                // the extension. For example, "D:\Reports" in mode 1 with Excel gives
                // "D:\Reports\FolderPermissionReport_<timestamp>.xlsx".
                if (!savePathCmd.EndsWith(@"\")) {
                    savePathCmd += @"\";
                }
                // fileName is set only on this scheduled path. It is used later only as the e-mail
                // attachment name, which is sent only in ScheduleMode.
                fileName = (exportMode == EXPORT_MODE_USERS ? "AccountPermissionsReport" : "FolderPermissionReport") + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "." + fileExtension;
                savePath = savePathCmd + fileName;
            }

            // ExportGenerator status messages feed the progress list while this export runs. The
            // finally block below unregisters it.
            Messenger.Default.Register<NotificationMessage<string>>(this, this.ReceiveAuditorStatusMessage);

            Task.Factory.StartNew(() =>
            {
                // The token source is created on the worker. It is the same shared field that
                // CancelReport signals.
                tokenSource = new CancellationTokenSource();
                token = tokenSource.Token;

                bool exportOK = false;

                try {
                    StartTime = DateTime.Now.ToString("HH:mm:ss");
                    ShowReportTimes = true;

                    ProgressMessage = "Exporting...";
                    IsProgressCancelEnabled = true;
                    AuditProgressAnimation = animationTypesList[random.Next(animationTypesList.Count)];
                    IsRunning = true;

                    // The generator gets the selected report, the target path, flags for folder or
                    // account mode, the IsProVersion state, the saved column settings and the
                    // token.
                    ExportGenerator exportGenerator = new ExportGenerator(SelectedReport, savePath, exportMode == EXPORT_MODE_FOLDERS, exportMode == EXPORT_MODE_USERS, IsProVersion, Options.ColumnSettings, token);
                    exportOK = exportGenerator.Export(exportFormat);

                } catch (AggregateException aex) {
                    // Task failures are logged up to two levels deep. Other exceptions become an
                    // "Export failed" entry in the error pane.
                    foreach(var ex in aex.InnerExceptions) {
                        if(ex is TaskCanceledException) {
                            ExceptionHelperLog.Log(ex, "TaskCanceledException: Task " + ((TaskCanceledException)ex).Task.Id);
                        } else if(ex is AggregateException) {
                            foreach (var ex2 in ((AggregateException)ex).InnerExceptions) {
                                if (ex2 is TaskCanceledException) {
                                    ExceptionHelperLog.Log(ex2, "TaskCanceledException: Task " + ((TaskCanceledException)ex2).Task.Id);
                                } else {
                                    ExceptionHelperLog.Log(ex2, "Exception: " + ex2.GetType().Name);
                                }
                            }
                        } else {
                            ExceptionHelperLog.Log(ex, "Exception: " + ex.GetType().Name);
                        }
                    }
                } catch (Exception ex) {
                    this.AddErrorLog(new ErrorLog(ex, string.Empty, "Export failed"));
                } finally {
                    // The cancel state must be read before Dispose. It decides the message when
                    // the export did not succeed.
                    bool canceled = tokenSource.IsCancellationRequested;
                    tokenSource.Dispose();
                    tokenSource = null;
                    Messenger.Default.Unregister<NotificationMessage<string>>(this);
                    IsRunning = false;
                    IsProgressCancelEnabled = true;
                    EndTime = DateTime.Now.ToString("HH:mm:ss");

                    // On success the follow-up runs on the UI thread, because it shows dialogs,
                    // opens files or shuts the app down.
                    if (exportOK) {
                        DispatcherHelper.CheckBeginInvokeOnUI(() => {

                            if (ScheduleMode) {
                                Logger.WriteInfoLog("--Export end. File - " + savePath);
                                // An e-mail is sent only when the task has recipients. The
                                // finished file is opened as the attachment and disposed in the
                                // finally block, whether or not sending worked.
                                if (!string.IsNullOrEmpty(task.EmailTo)) {
                                    Logger.WriteInfoLog("--Email start.");
                                    System.IO.Stream attachment = null;
                                    try {
                                        attachment = new System.IO.FileStream(savePath, System.IO.FileMode.Open);
                                        if (EmailHelper.SendEmail(Options.GetEmailSettings(), task.EmailTo, string.Empty, task.Name + " audit results", "See audit results in e-mail attachment.", attachment, fileName)) {
                                            Logger.WriteInfoLog("--Email end.");
                                        }
                                    } catch (Exception ex) {
                                        ExceptionHelperLog.Log(ex, "Unexpected error while reading attachment file and sending email.");
                                    } finally { 
                                        if (attachment != null) {
                                            attachment.Dispose();
                                        }
                                    }
                                }
                                Logger.WriteInfoLog("--Close app.");
                                // Shutdown is queued after the logging, so a scheduled run ends
                                // once its export, and any mail, are done.
                                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                                {
                                    App.Current.Shutdown();
                                });
                            } else {
                                // Interactive success offers to open the written file with its
                                // default program.
                                if (((MainWindow)MainWindow).ShowMessageBox("Export done!\nWould you like to open the file now?", "Success", false, true) == System.Windows.Forms.DialogResult.Yes) {
                                    Process.Start(savePath);
                                }
                            }                           
                        });
                    } else if (canceled) {
                        ((MainWindow)MainWindow).ShowMessageBox("Export canceled!", "Canceled", false, false);
                    } else {
                        // Failure is logged as well, so unattended runs leave a trace besides the
                        // message box.
                        Logger.WriteInfoLog("Export failed!");
                        ((MainWindow)MainWindow).ShowMessageBox("Export failed!", "Failed", true, false);
                    }
                }
            });
        }

        public void QuickExportReport(int exportFormatInt)
        {
            // The grid is taken from the main window on the calling thread, before the worker
            // starts. Only the PrincipalView grid is exported, whichever view is active. If no
            // such window exists, the worker stops early and its finally still resets the running
            // state.
            Syncfusion.UI.Xaml.Grid.SfDataGrid reportGrid = null;
            if (MainWindow != null && MainWindow is MainWindow) {
                 reportGrid = ((MainWindow)MainWindow).PrincipalView;
            }

            ClearProgressLogs();

            Task.Factory.StartNew(() =>
            {
                try {
                    StartTime = DateTime.Now.ToString("HH:mm:ss");
                    ShowReportTimes = true;

                    ProgressMessage = "Exporting...";
                    // This export cannot be cancelled; no token source is created.
                    IsProgressCancelEnabled = false;
                    AuditProgressAnimation = animationTypesList[random.Next(animationTypesList.Count)];
                    IsRunning = true;

                    ExportFormats exportFormat = (ExportFormats)exportFormatInt;

                    if (reportGrid == null) {
                        return;
                    }

                    try {
                        IWorkbook workbook = null;
                        PdfDocument pdfDocument = null;

                        // Every format except PDF goes through an Excel workbook built from the
                        // grid. HTML, CSV and XML are then written from that workbook, so they
                        // share its styling and cover every page of the grid's view.
                        if (exportFormat != ExportFormats.PDF) {
                            var excelOptions = new ExcelExportingOptions();
                            excelOptions.ExcelVersion = ExcelVersion.Excel2016;
                            excelOptions.ExportingEventHandler = new GridExcelExportingEventhandler(ExportingHandler);
                            excelOptions.CellsExportingEventHandler = new GridCellExcelExportingEventHandler(CellExportingHandler);
                            excelOptions.ExportPageOptions = ExportPageOptions.ExportAllPages;

                            System.Threading.Thread.Sleep(10);
                            ExcelEngine excelEngine = null;

                            // The grid must be read on the UI thread. The worker waits until the
                            // workbook is built before continuing.
                            DispatcherHelper.RunAsync(() => {
                                excelEngine = reportGrid.ExportToExcel(reportGrid.View, excelOptions);
                            }).Wait();

                            // Only the first workbook of the export engine is saved.
                            workbook = excelEngine.Excel.Workbooks[0];
                            workbook.Version = ExcelVersion.Excel2016;
                        } else {
                            var pdfOptions = new PdfExportingOptions();
                            pdfOptions.AutoColumnWidth = true;
                            pdfOptions.FitAllColumnsInOnePage = true;
                            pdfOptions.ExportDetailsView = true;

                            // PDF export also runs on the UI thread, fitting all columns on one
                            // page with auto widths and detail views included.
                            DispatcherHelper.RunAsync(() => {
                                pdfDocument = reportGrid.ExportToPdf(pdfOptions);
                            }).Wait();
                        }

                        string filter = string.Empty;
                        switch (exportFormat) {
                            case ExportFormats.Excel:
                                filter = "Excel file(*.xlsx)|*.xlsx";
                                break;
                            case ExportFormats.HTML:
                                filter = "HTML file(*.html)|*.html";
                                break;
                            case ExportFormats.CSV:
                                filter = "CSV file(*.csv)|*.csv";
                                break;
                            case ExportFormats.XML:
                                filter = "XML file(*.xml)|*.xml";
                                break;
                            case ExportFormats.PDF:
                                filter = "PDF file(*.pdf)|*.pdf";
                                break;
                        }

                        var sfd = new SaveFileDialog { Filter = filter, FileName = "QuickExport" };
                        // Saving happens only if the user picks a file. The export work done above
                        // is discarded otherwise.
                        if (sfd.ShowDialog() == true) {
                            using (System.IO.Stream stream = sfd.OpenFile()) {
                                switch (exportFormat) {
                                    case ExportFormats.Excel:
                                        workbook.SaveAs(stream);
                                        break;
                                    case ExportFormats.HTML:
                                        workbook.SaveAsHtml(stream, Syncfusion.XlsIO.Implementation.HtmlSaveOptions.Default);
                                        break;
                                    case ExportFormats.CSV:
                                        // CSV is written from the workbook with a comma as the
                                        // separator.
                                        workbook.SaveAs(stream, ",");
                                        break;
                                    case ExportFormats.XML:
                                        workbook.SaveAsXml(stream, ExcelXmlSaveType.MSExcel);
                                        break;
                                    case ExportFormats.PDF:
                                        pdfDocument.Save(stream);
                                        break;
                                }
                            }

                            // After saving, the user may open the file with its default program.
                            if (MessageBox.Show("Do you want to view the export file?", "Export completed", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes) {
                                Process.Start(sfd.FileName);
                            }
                        }
                    } catch (Exception ex) {
                        // Failures are both logged and shown in the error pane; the finally block
                        // still clears the running state.
                        ExceptionHelperLog.Log(ex, "Error while exporting report to file.");
                        AddErrorLog(new ErrorLog(ex, string.Empty, "Error while exporting report to file"));
                    }
                } finally {
                    IsRunning = false;
                    IsProgressCancelEnabled = true;
                    EndTime = DateTime.Now.ToString("HH:mm:ss");
                }
            });
        }

        private static void CellExportingHandler(object sender, GridCellExcelExportingEventArgs e)
        {
            // Every exported cell gets the same font at size 12.
            e.Range.CellStyle.Font.Size = 12;
            e.Range.CellStyle.Font.FontName = "Segoe UI";
        }

        private static void ExportingHandler(object sender, GridExcelExportingEventArgs e)
        {
            // Header cells, group captions and group summaries get their own colours. Every cell
            // gets the common font at size 12, and Handled is set for every cell type.
            if (e.CellType == ExportCellType.HeaderCell) {
                e.CellStyle.BackGroundBrush = new SolidColorBrush(Colors.LightSteelBlue);
                e.CellStyle.ForeGroundBrush = new SolidColorBrush(Colors.DarkRed);
                e.CellStyle.FontInfo.Bold = true;
            } else if (e.CellType == ExportCellType.GroupCaptionCell) {
                e.CellStyle.BackGroundBrush = new SolidColorBrush(Colors.LightSlateGray);
                e.CellStyle.ForeGroundBrush = new SolidColorBrush(Colors.LightYellow);
            } else if (e.CellType == ExportCellType.GroupSummaryCell) {
                e.CellStyle.BackGroundBrush = new SolidColorBrush(Colors.LightGray);
            }

            e.CellStyle.FontInfo.Size = 12;
            e.CellStyle.FontInfo.FontName = "Segoe UI";
            e.Handled = true;
        }

        /// <summary>
        /// Saves currently selected report.
        /// </summary>
        public void SaveReport()
        {       
            // Only a report not yet stored (ID -1) is saved, under the current profile. The state
            // moves to Saving and then Done, and each change is raised by hand because ReportState
            // is computed.
            if (SelectedReport != null && SelectedReport.ID == -1) {
                SelectedReport.State = Report.ReportState.Saving;
                RaisePropertyChanged("ReportState");
                SelectedReport.Save(selectedProfile.ID);
                // The history tree is reloaded so the new entry appears. CanSaveReport is
                // re-queried after the save.
                RefreshReportList();
                SelectedReport.State = Report.ReportState.Done;
                RaisePropertyChanged("ReportState");
                RaisePropertyChanged("CanSaveReport");
            }
        }

        /// <summary>
        /// Loads selected report in new separate thread.
        /// </summary>
        /// <param name="reportHistory">Selected report history.</param>
        public void LoadReport(ReportHistory reportHistory)
        {
            // Loading stored reports is restricted to IsProVersion mode.
            if(!IsProVersion) {
                ShowProVersionMessage();
                return;
            }

            if (reportHistory.ReportID > 0) {

                ClearProgressLogs();
                // The current report is cleaned up and released before loading, so two full
                // reports are not held at once.
                ClearSelectedReport();

                AuditProgressAnimation = animationTypesList[random.Next(animationTypesList.Count)];

                StartTime = DateTime.Now.ToString("HH:mm:ss");
                ShowReportTimes = true;

                Task.Factory.StartNew(() =>
                {
                    // Loading cannot be cancelled; no token source is created.
                    IsProgressCancelEnabled = false;
                    ProgressMessage = "Loading...";
                    IsRunning = true;

                    Report report = null;
                    try {
                        report = Report.Load(reportHistory.ReportID);
                    } catch (Exception ex) {
                        // On failure the error is logged and shown, and the finally block assigns
                        // null, leaving no report selected.
                        ExceptionHelperLog.Log(ex, "Error while loading report.");
                        AddErrorLog(new ErrorLog(ex, string.Empty, "Error while loading report"));
                    } finally {
                        SelectedReport = report;
                        IsRunning = false;
                        // The loaded report has no account tree yet, so the flag is cleared and
                        // the tree is rebuilt when next needed.
                        PrincipalViewPrepared = false;

                        EndTime = DateTime.Now.ToString("HH:mm:ss");
                        // Tab 0 is selected after every load, whether it succeeded or not.
                        SelectedTabIndex = 0;
                    }
                });
            }
        }

        /// <summary>
        /// Open new directory dialog - single or import mode.
        /// </summary>
        /// <param name="mode">Dialog mode</param>
        public void AddDirectory(int mode)
        {
            // The mode goes to the shared dialog view model. Results are applied by
            // AddFolderModelOnSave when the dialog raises Save, not here.
            directoryViewModel.Mode = mode;

            Window win = new DirectoryWindow(directoryViewModel);

            // The dialog starts at the profile's last used folder when one is stored; null and
            // empty are both skipped.
            if (SelectedProfile.LastDirectory != null && SelectedProfile.LastDirectory != string.Empty) {
                directoryViewModel.FolderPath = SelectedProfile.LastDirectory;
            }

            win.Owner = MainWindow;
            win.ShowDialog();
        }

        /// <summary>
        /// Remove selected directories
        /// </summary>
        public void RemoveDirectory()
        {
            // The profile drops every directory whose IsSelected flag is set.
            SelectedProfile.RemoveSelectedDirectories();
        }

        /// <summary>
        /// Select all directories in list.
        /// </summary>
        public void SelectAllDirectories()
        {
            // Selecting sets the IsSelected flag of every directory; InitReportCreation audits
            // only selected directories.
            foreach (var dir in SelectedProfile.Directories) {
                dir.IsSelected = true;
            }
        }

        /// <summary>
        /// Deselect all directories in list.
        /// </summary>
        public void DeselectAllDirectories()
        {
            foreach (var dir in SelectedProfile.Directories) {
                dir.IsSelected = false;
            }
        }

        /// <summary>
        /// Cancels currently running task.
        /// </summary>
        public void CancelReport()
        {
            // Only the shared token source is signalled. Runs that never create one, such as
            // compare, filter or load, keep going. The report state and message change in every
            // case.
            if (IsRunning) {
                tokenSource?.Cancel();
                if (SelectedReport != null) {
                    SelectedReport.State = Report.ReportState.Cancelling;
                }
                RaisePropertyChanged("ReportState");
                ProgressMessage = "Cancelling...";
            }
        }

        public void SaveProfileDialog(bool saveAs = false)
        {
            // A stored profile (ID other than -1) is saved directly. A new profile, or any save
            // as, first asks for a name.
            if (SelectedProfile.ID != -1 && !saveAs) {
                SaveRefreshProfile();
            } else if (saveAs || SelectedProfile.ID == -1) {
                var sd = new ProfileDialog(SelectedProfile.Name);
                sd.Owner = MainWindow;
                // Cancelling the name dialog saves nothing and stays in edit mode.
                if (sd.ShowDialog() == true) {
                    SelectedProfile.Name = sd.ProfileName;
                    // Save as resets the ID to -1, the value a profile not yet saved carries, so
                    // the profile is saved under a new ID as a copy.
                    if (saveAs) {
                        SelectedProfile.ID = -1;
                    }
                    SaveRefreshProfile();
                }
            }
        }

        private void SaveRefreshProfile()
        {
            // Save and refresh profile.
            int profileID = SaveProfile();

            // Edit mode ends before the reload. The saved profile is then picked again by the ID
            // that SaveProfile returned, because RefreshProfileList creates new objects.
            EditProfile = false;
            RefreshProfileList();

            SelectedProfile = profileList.FirstOrDefault(x => x.ID == profileID);
        }

        private void RefreshReportList()
        {
            // Set to null first, then reloaded, so the bound tree fully rebuilds.
            ReportHistoryTree = null;
            ReportHistoryTree = dbHelper.ReadReportHistoryTree();
        }

        /// <summary>
        /// Refresh list of available profiles.
        /// </summary>
        private void RefreshProfileList()
        {
            // The list is replaced, not edited in place. Any old Profile reference no longer
            // belongs to ProfileList afterwards.
            profileList = null;
            profileList = dbHelper.ReadProfileList();

            RaisePropertyChanged("ProfileList");
        }

        public void DeleteProfile()
        {
            // The confirmation text becomes a warning when the profile's history node has child
            // items. Deleting the profile also deletes that history.
            string warningMsg = "Are you sure want to delete '" + selectedProfile.Name + "' profile?";
            MessageBoxImage image = MessageBoxImage.Question;
            // The history node is found by matching ProfileID.
            ReportHistory reportHistory = ReportHistoryTree.Single(x => x.ProfileID == selectedProfile.ID);

            if (reportHistory != null && reportHistory.ChildHistoryItems.Count > 0) {
                warningMsg = "If you delete this profile you will also delete all of its audit results history.\n" + warningMsg;
                image = MessageBoxImage.Warning;
            }

            MessageBoxResult res = MessageBox.Show(warningMsg, "Delete profile", MessageBoxButton.YesNo, image);

            if (res == MessageBoxResult.Yes) {
                SelectedProfile.Delete(dbHelper);
                RefreshProfileList();

                // After deleting, the last used ID is tried first and then the first remaining
                // profile. The history tree is reloaded so the deleted profile's reports
                // disappear.
                SelectedProfile = profileList.FirstOrDefault(x => x.ID == Options.LastUsedProfile);
                if (SelectedProfile == null && profileList.Count > 0) {
                    SelectedProfile = profileList[0];
                }

                RefreshReportList();
            }
        }

        public void RefreshErrorView()
        {
        }

        #region Dialog events
        /// <summary>
        /// Handles the Cancel action on add folder dialog.
        /// </summary>
        private void AddFolderModelOnCancel(object sender, EventArgs e)
        {
            // Resets the shared dialog state so the next add-folder dialog opens blank.
            directoryViewModel.Reset();
        }
        /// <summary>
        /// Handles the Ok action on add folder dialog.
        /// </summary>
        private void AddFolderModelOnSave(object sender, EventArgs e)
        {

            // The three modes are checked separately, so one Save can add from several sources.
            // Each new DirectoryItem starts with ID -1, selected, and tied to the current profile
            // ID.
            if (directoryViewModel.SingleMode) {
                selectedProfile.Directories.Add(new DirectoryItem(-1, directoryViewModel.FolderPath, true, SelectedProfile.ID));
                SelectedProfile.RaisePropertyChanged("HaveAnyDirectories");

                // The single path becomes the profile's LastDirectory, which AddDirectory uses to
                // prefill the next dialog.
                SelectedProfile.LastDirectory = directoryViewModel.FolderPath;
            }
            // Import reads a text file with one path per line and skips blank lines. A missing
            // file adds nothing and reports nothing.
            if (directoryViewModel.ImportMode && directoryViewModel.ImportPath != string.Empty) {
                if (File.Exists(directoryViewModel.ImportPath)) {
                    string[] lines = File.ReadAllLines(directoryViewModel.ImportPath);
                    foreach (var line in lines) {
                        if (!string.IsNullOrWhiteSpace(line)) {
                            selectedProfile.Directories.Add(new DirectoryItem(-1, line, true, SelectedProfile.ID));
                            SelectedProfile.RaisePropertyChanged("HaveAnyDirectories");
                        }
                    }
                }
            }

            // In share mode, only the ticked shares from the dialog list are added, using their
            // paths.
            if (directoryViewModel.ShareMode) {
                if (directoryViewModel.SharesList != null && directoryViewModel.SharesList.Count > 0) {
                    foreach (var share in directoryViewModel.SharesList) {
                        if (share.IsSelected) {
                            selectedProfile.Directories.Add(new DirectoryItem(-1, share.Path, true, SelectedProfile.ID));
                            SelectedProfile.RaisePropertyChanged("HaveAnyDirectories");
                        }
                    }
                }
            }

            directoryViewModel.Reset();
        }
        #endregion

        public int SaveProfile()
        {
            // The password is copied from the box just before saving, because it cannot be bound.
            // The saved profile ID is returned.
            if(SelectedProfile.UseAltCredentials) {
                SelectedProfile.AltPassword = AltPasswordBox.Password;
            }
            return SelectedProfile.Save(dbHelper);
        }

        private void ClearErrorLogs()
        {
            // The collection is cleared in place, so bindings keep the same instance; the three
            // computed properties are raised.
            ErrorsCollection.Clear();
            RaisePropertyChanged("ErrorText");
            RaisePropertyChanged("HaveLogs");
            RaisePropertyChanged("HaveLogsBool");
        }

        /// <summary>
        /// Prepares logging, loads reports for report generation and runs report generation in new thread.
        /// </summary>
        public void InitReportCreation(bool isPrincipalViewSelected, Model.Task task = null)
        {
            // The typed password is copied to the profile before the generator gets it, so the
            // audit uses what is in the box even if unsaved.
            if (SelectedProfile.UseAltCredentials) {
                SelectedProfile.AltPassword = AltPasswordBox.Password;
            }

            if (SelectedProfile.BaseFilterGroup != null) {
                // The base filter group's items are reloaded from the database so the audit
                // filters by their current contents.
                SelectedProfile.BaseFilterGroup.FilterItems = dbHelper.ReadFilterItems(SelectedProfile.BaseFilterGroup.ID);
            }

            // Prepare report generator
            Generator.SelectedProfile = SelectedProfile;
            // The shared account cache is cleared before each audit. PreparePrincipalView later
            // reads account data only from this cache, so it reflects this run.
            var cache = CommonServiceLocator.ServiceLocator.Current.GetInstance<Core.Cache>();
            cache.ClearCache();
            // Show logs
            ClearErrorLogs();
            
            StartTime = DateTime.Now.ToString("HH:mm:ss");
            ShowReportTimes = true;

            // Creating report.
            Messenger.Default.Register<NotificationMessage<string>>(this, this.ReceiveAuditorStatusMessage);            

            Task.Factory.StartNew(() =>
            {
                // The UI-bound state is reset on the dispatcher: the old report is released, the
                // progress rows are cleared and get a header row, and a new report starts in
                // Running state.
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    ClearSelectedReport();
                    ClearProgressLogs();
                    AuditorFolderProgress.Add(new AuditProgressItem("Root path", "Folders processed"));

                    SelectedReport = new Report();
                    SelectedReport.State = Report.ReportState.Running;
                    RaisePropertyChanged("ReportState");
                });

                AuditProgressAnimation = animationTypesList[random.Next(animationTypesList.Count)];
                ProgressMessage = "Auditing...";

                IsRunning = true;
                Task<Folder> task_result;
                ConcurrentBag<Task<Folder>> tasks = new ConcurrentBag<Task<Folder>>();

                // The token source is created on the worker before the root tasks start, and each
                // root task gets its token.
                tokenSource = new CancellationTokenSource();
                token = tokenSource.Token;

                // Only ticked directories are audited, in path order. For example, "D:\b" and
                // "C:\a" start as "C:\a" then "D:\b".
                foreach (DirectoryItem item in selectedProfile.Directories.Where(i => i.IsSelected).OrderBy(dir => dir.DirectoryPath)) {
                    // pathInfo is declared inside the loop, so each task's lambda captures its own
                    // root and not the last one.
                    var pathInfo = new DirectoryInfo(PathUtils.AddSeparators(item.DirectoryPath));

                    // Sends an initial "0" progress value keyed by the root's full path, which
                    // adds one progress row per root.
                    var msg = new NotificationMessage<string>("0", pathInfo.FullName);
                    Messenger.Default.Send<NotificationMessage<string>>(msg);

                    // Each root is audited on its own task by its own Generator, so roots run in
                    // parallel and share only the token and the static settings.
                    task_result = Task.Factory.StartNew(() => 
                    {
                        Generator generator = new Generator(token);
                        return generator.AuditRootDirectory(pathInfo);
                    }, token);

                    tasks.Add(task_result);
                }
                try {
                    // Waits for every root. Failures come wrapped in AggregateException and are
                    // logged up to two levels deep, never rethrown, so the rest of the run always
                    // continues.
                    Task.WaitAll(tasks.ToArray());
                } catch (AggregateException aex) {
                    foreach (var ex in aex.InnerExceptions) {
                        if (ex is TaskCanceledException) {
                            ExceptionHelperLog.Log(ex, "TaskCanceledException: Task " + ((TaskCanceledException)ex).Task.Id);
                        } else if (ex is AggregateException) {
                            foreach (var ex2 in ((AggregateException)ex).InnerExceptions) {
                                if (ex2 is TaskCanceledException) {
                                    ExceptionHelperLog.Log(ex2, "TaskCanceledException: Task " + ((TaskCanceledException)ex2).Task.Id);
                                } else {
                                    ExceptionHelperLog.Log(ex2, "Exception: " + ex2.GetType().Name);
                                }
                            }
                        } else {
                            ExceptionHelperLog.Log(ex, "Exception: " + ex.GetType().Name);
                        }
                    }
                } finally {
                    // Read before Dispose. A cancelled run keeps no results and is not saved.
                    bool canceled = tokenSource.IsCancellationRequested;
                    tokenSource.Dispose();
                    tokenSource = null;
                    Messenger.Default.Unregister<NotificationMessage<string>>(this);

                    if (!canceled) {
                        Folder.FolderNodeComparer comparer = new Folder.FolderNodeComparer();
                        foreach (Task<Folder> result in tasks) {
                            // Roots that faulted, were cancelled or returned null are skipped. The
                            // others are inserted into FolderTree on the UI thread, one at a time,
                            // and the comparer decides the order no matter which task finished
                            // first.
                            if (!result.IsCanceled && !result.IsFaulted && result.Result != null) {
                                
                                DispatcherHelper.RunAsync(() => {              
                                    SelectedReport.FolderTree.InsertSorted(result.Result, comparer);
                                }).Wait();
                            }
                        }
                    }

                    try {
                        // With AutoSaveReports the report is saved under the profile and the
                        // history reloaded. Otherwise it gets a creation time and CanSaveReport is
                        // raised, so the user can save it by hand.
                        if (!canceled && Options.AutoSaveReports) {
                            SelectedReport.State = Report.ReportState.Saving;
                            RaisePropertyChanged("ReportState");
                            ProgressMessage = "Saving...";
                            SelectedReport.Save(selectedProfile.ID);
                            RefreshReportList();
                        } else if (!canceled) {
                            SelectedReport.ReportCreated = DateTime.Now;
                            RaisePropertyChanged("CanSaveReport");
                        }

                        // Done is set after both saved and unsaved runs, and after a cancel, since
                        // that path skips the save block.
                        SelectedReport.State = Report.ReportState.Done;
                        RaisePropertyChanged("ReportState");

                    } catch (Exception ex) {
                        ExceptionHelperLog.Log(ex, "Report saving failed" + ex.Message);
                    } finally {
                        // The run ends here whatever happened above. The account tree flag is
                        // reset because the report is new.
                        IsRunning = false;
                        PrincipalViewPrepared = false;

                        EndTime = DateTime.Now.ToString("HH:mm:ss");
                        
                        // The first root in sorted order is expanded and selected, so the tree
                        // opens on a result.
                        if (SelectedReport.FolderTree.Count > 0) {
                            SelectedReport.FolderTree[0].Expanded = true;
                            SelectedReport.FolderTree[0].IsSelected = true;
                        }

                        // If the account view was selected when the audit started, it is built
                        // right away, without an export afterwards.
                        if (isPrincipalViewSelected) {
                            DispatcherHelper.CheckBeginInvokeOnUI(() => {
                                PreparePrincipalView(false, 0);
                            });
                        }

                        // Scheduled runs go straight on to the export defined by the task. That
                        // export ends the application.
                        if (ScheduleMode) {
                            Logger.WriteInfoLog("--Audit end.");

                            Logger.WriteInfoLog("--Export start.");
                            ExportScheduleReport(task.ExportMode, task.ExportFormat, task.ExportPath, task);
                        }
                    }
                }
            });
        }

        #region Error Logs
        private void AddErrorLog(ErrorLog newError)
        {
            // Safe to call from any thread: the entry is added on the UI thread, and the three
            // computed log properties are raised with it.
            DispatcherHelper.CheckBeginInvokeOnUI(() => {
                ErrorsCollection.Add(newError);
                RaisePropertyChanged("ErrorText");
                RaisePropertyChanged("HaveLogs");
                RaisePropertyChanged("HaveLogsBool");
            });
        }

        private string GetErrorOverview()
        {
            // For example, 5 entries with 1 info, 3 warnings and 1 error give " - 5 total (1 info,
            // 3 warning, 1 error)". The text begins with " - " so it can follow a heading, and an
            // empty log gives an empty string.
            if (ErrorsCollection.Count > 0) {
                string info = ErrorsCollection.Count(e => e.Type == ErrorLog.LogType.Info).ToString();
                string warn = ErrorsCollection.Count(e => e.Type == ErrorLog.LogType.Warning).ToString();
                string error = ErrorsCollection.Count(e => e.Type == ErrorLog.LogType.Error).ToString();

                return String.Format(" - {0} total ({1} info, {2} warning, {3} error)", ErrorsCollection.Count, info, warn, error);
            }
            return "";
        }
        #endregion

        #region Messaging
        private void ReceiveAuditorStatusMessage(NotificationMessage<string> action)
        {        
            // Notification is the row key, here the root path, and Content is the new value. A
            // message for an existing row updates it; an unknown key adds a row. For example,
            // content "0" with a path adds that row, and content "120" with the same path later
            // updates it.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    foreach (var progItem in AuditorFolderProgress) {
                        if (progItem.ProgressItem.Equals(action.Notification)) {
                            progItem.ProgressValue = action.Content;
                            return;
                        }
                    }
                    AuditorFolderProgress.Add(new AuditProgressItem(action.Notification, action.Content));
                });
        }
        #endregion
        #region Report Views
        public void PreparePrincipalView(bool callExport = false, int exportMode = 0, ExportFormats exportFormat = ExportFormats.CSV, string savePathCmd = "", Model.Task task = null)
        {
            // The flag is set at once, so repeat calls during the build do nothing. It is not
            // reset if the build fails.
            if (!PrincipalViewPrepared) {
                PrincipalViewPrepared = true;
                ClearProgressLogs();
                Messenger.Default.Register<NotificationMessage<string>>(this, this.ReceiveAuditorStatusMessage);

                StartTime = DateTime.Now.ToString("HH:mm:ss");
                ShowReportTimes = true;

                List<AccountData> resultTree = new List<AccountData>();

                Task.Factory.StartNew(() => 
                {            
                    Dictionary<string, AccountData> resultDictionary = null;
                    try {

                        ProgressMessage = "Preparing account view...";
                        IsProgressCancelEnabled = false;
                        AuditProgressAnimation = animationTypesList[random.Next(animationTypesList.Count)];
                        IsRunning = true;

                        resultDictionary = new Dictionary<string, AccountData>();
                        // The whole folder tree is walked into a dictionary keyed by SID. The
                        // values are then sorted, which needs AccountData to be comparable.
                        foreach (var folder in SelectedReport.FolderTree) {

                            ProcessPrincipalView(folder, resultDictionary);
                        }

                        resultTree.AddRange(resultDictionary.Values);
                        resultTree.Sort();

                    } catch (Exception ex) {
                       // Failures are only logged, so whatever was gathered before the error still
                       // reaches the view.
                       ExceptionHelperLog.Log(ex, "Failed to prepare Account view.");
                    } finally {
                        Messenger.Default.Unregister<NotificationMessage<string>>(this);

                        if (resultDictionary != null) {
                            resultDictionary.Clear();
                            resultDictionary = null;
                        }

                        // The account list is added to the report's PrincipalTree on the UI
                        // thread, in one range.
                        DispatcherHelper.CheckBeginInvokeOnUI(() => {
                            SelectedReport.PrincipalTree.AddRange(resultTree);
                        });

                        IsRunning = false;
                        IsProgressCancelEnabled = true;
                        EndTime = DateTime.Now.ToString("HH:mm:ss");                     

                        // When an export requested this build, it continues on the UI thread.
                        // PrincipalViewPrepared is already true, so ExportReport does not come
                        // back here.
                        if (callExport) {                    
                            DispatcherHelper.CheckBeginInvokeOnUI(() => {                   
                                ExportReport(exportMode, exportFormat, savePathCmd, task);
                            });   
                        }
                    }
                });
            }
        }
        
        /// <summary>
        /// Depth first: each folder's own permissions and their group member permissions are
        /// recorded before the child folders are visited.
        /// </summary>
        private void ProcessPrincipalView(Folder rootFolder, Dictionary<string, AccountData> resultDictionary)
        {           
            // Add folder permissions
            foreach (var perm in rootFolder.FolderPermissions) {

                ProcessAccountData(perm, rootFolder, resultDictionary);

                foreach (var groupPermission in perm.GroupMemberPermissions) {
                    ProcessAccountData(groupPermission, rootFolder, resultDictionary);
                }
            }

            // Parse children folders
            foreach (var childFolder in rootFolder.ChildFolders) {
                ProcessPrincipalView(childFolder, resultDictionary);
            }          
        }

        private void ProcessAccountData(Permission perm, Folder rootFolder, Dictionary<string, AccountData> resultDictionary)
        {
            // The first time a SID is seen, its AccountData is taken from the audit cache. That
            // entry and later ones get a FolderLight for this folder and permission.
            if (resultDictionary.ContainsKey(perm.SidString)) {
                resultDictionary[perm.SidString].ChildFolders.Add(new FolderLight(rootFolder, perm));
            } else {

                AccountData accountData = null;
                if(CommonServiceLocator.ServiceLocator.Current.GetInstance<Core.Cache>().AccountDataCache.TryGetValue(perm.SidString, out accountData)) {
                    resultDictionary.Add(perm.SidString, accountData);
                    resultDictionary[perm.SidString].ChildFolders.Add(new FolderLight(rootFolder, perm));
                } else {
                    // SIDs missing from the cache are only logged. Their permissions do not appear
                    // in the account view.
                    Logger.WriteInfoLog("Could not find SID " + perm.SidString + " in cache.");
                }           
            }       
        }
        #endregion

        private void ClearProgressLogs()
        {
            // The progress collection is created on first use and cleared afterwards. Audit code
            // adds rows right after calling this, so it must run first.
            if(AuditorFolderProgress != null) {
                AuditorFolderProgress.Clear();
            } else {
                AuditorFolderProgress = new ObservableCollection<AuditProgressItem>();
            }
        }

        private void ClearSelectedReport()
        {
            // The report is cleaned up before the reference is dropped, so its data is released
            // even while bindings still hold the old object.
            if (SelectedReport != null) {
                SelectedReport.Cleanup();
                SelectedReport = null;
            }
        }

        /// <summary>
        /// Gets is current license is trial version.
        /// </summary>
        /// <returns>True if it's trial version.</returns>
        public bool GetIsTrialVersion()
        {
            // The trial state comes from two stored settings: a flag and an end date. The flag
            // alone is not enough; the date must still lie ahead.
            if (dbHelper.GetIsTrialVersion()) {
                DateTime expireDate = dbHelper.GetTrialVersionDate();

                // Check expire date
                if (expireDate > DateTime.Now) {
                    IsTrialVersion = true;
                    IsProVersion = true;
                    // The trial note is added after IsProVersion is set, because that setter
                    // rewrites AppFullName.
                    AppFullName = AppFullName + " (Trial ends on " + expireDate.ToShortDateString() + ")";
                    return true;
                } else {
                    Logger.WriteInfoLog("Trial is ended. Cleaning up trial info!");
                    // An ended trial removes both settings rows and clears the product key. The
                    // method then returns false and leaves the mode flags unchanged.
                    dbHelper.DeleteObject("SETTINGS", new SQLiteParameter[] { new SQLiteParameter("@NAME", "IS_TRIAL_VERSION") }, "NAME");
                    dbHelper.DeleteObject("SETTINGS", new SQLiteParameter[] { new SQLiteParameter("@NAME", "TRIAL_EXPIRE_DATE") }, "NAME");
                    Options.ProductKey = string.Empty;
                }
            }

            return false;
        }

        #region License key
        public bool ValidateKey(string key)
        {
            // A key must have five dash-separated parts. The first four must each pass
            // ValidateKeyParts; checking stops at the first failure. Only then is the fifth part
            // compared with them.
            bool keyIsValid = false;

            if (!string.IsNullOrEmpty(key)) {
                string[] keyParts = key.Split(new char[] { '-' });
                if (keyParts.Length != 5) {
                    return false;
                }

                keyIsValid = ValidateKeyParts(keyParts[0], 1)
                                && ValidateKeyParts(keyParts[1], 2)
                                && ValidateKeyParts(keyParts[2], 3)
                                && ValidateKeyParts(keyParts[3], 4);

                if (keyIsValid) {
                    string[] pKeyParts = key.Split(new char[] { '-' });

                    // The first four characters of the fifth part are read as values. Each is
                    // paired with one character of the first four parts, the first part's first
                    // character, the second's second, and so on. The two values are subtracted,
                    // and 35 is added when the result goes below zero.
                    int pk1 = GetRealPartValue(pKeyParts[4][0]);
                    int pk2 = GetRealPartValue(pKeyParts[4][1]);
                    int pk3 = GetRealPartValue(pKeyParts[4][2]);
                    int pk4 = GetRealPartValue(pKeyParts[4][3]);

                    int d1 = pk1 - GetRealPartValue(pKeyParts[0][0]);
                    if (d1 < 0) {
                        d1 = d1 + 35;
                    }

                    int d2 = pk2 - GetRealPartValue(pKeyParts[1][1]);
                    if (d2 < 0) {
                        d2 = d2 + 35;
                    }

                    int d3 = pk3 - GetRealPartValue(pKeyParts[2][2]);
                    if (d3 < 0) {
                        d3 = d3 + 35;
                    }

                    int d4 = pk4 - GetRealPartValue(pKeyParts[3][3]);
                    if (d4 < 0) {
                        d4 = d4 + 35;
                    }

                    // The four differences are turned back into characters, and the resulting
                    // four-character string goes to DBHelper.ValidateKey for the final decision.
                    keyIsValid = DBHelper.ValidateKey((new string(new char[] { Convert.ToChar(GetPartValue(d1)), Convert.ToChar(GetPartValue(d2)), Convert.ToChar(GetPartValue(d3)), Convert.ToChar(GetPartValue(d4)) })));
                }
            } else {
                keyIsValid = false;
            }

            // A valid key switches on IsProVersion. An invalid one never switches it off.
            if (keyIsValid) {
                IsProVersion = true;
            }

            return keyIsValid;
        }

        private int GetPartValue(int value)
        {
            // Inverse of GetRealPartValue: 0 to 9 become '0' to '9' (48 to 57), and 10 and up
            // become 'A' onwards. For example, 12 becomes 67, 'C'.
            if (value < 10) {
                return value + 48;
            }
            return value + 55;
        }

        private int GetRealPartValue(int value)
        {
            // Character code to value: codes below 65 are digits ('5', code 53, gives 5), and the
            // rest are letters from 'A' as 10 ('C', code 67, gives 12). Lowercase letters are not
            // mapped to the same values.
            if (value < 65) {
                return value - 48;
            }
            return value - 55;
        }

        private bool ValidateKeyParts(string part, int partIndex)
        {
            // Each part must be exactly four characters. Its first two values minus its last two
            // are compared with a fixed number for that part's position. For example, "AB12" gives
            // 10 + 11 - (1 + 2) = 18. Positions outside 1 to 4 always fail.
            if (part.Length != 4) {
                return false;
            }
            int p1 = GetRealPartValue(part[0]);
            int p2 = GetRealPartValue(part[1]);
            int p3 = GetRealPartValue(part[2]);
            int p4 = GetRealPartValue(part[3]);

            switch (partIndex) {
                case 1:
                    return (p1 + p2 - (p3 + p4)) == 19;
                case 2:
                    return (p1 + p2 - (p3 + p4)) == 8;
                case 3:
                    return (p1 + p2 - (p3 + p4)) == 13;
                case 4:
                    return (p1 + p2 - (p3 + p4)) == 12;
                default:
                    return false;
            }
        }
        #endregion

        public void ShowProVersionMessage(bool hideProOnly = false, string customMessage = "")
        {
            // Modal pro-only notice owned by the main window. Callers that hit a restricted
            // feature show it and return.
            ProOnlyDialog win = new ProOnlyDialog(hideProOnly, customMessage);
            win.Owner = MainWindow;
            win.ShowDialog();
        }

        /// <summary>
        /// Class to hold new version information.
        /// </summary>
        public class NewVersionInfo
        {
            /// <summary>
            /// Version holds the raw version text from the server; Changelog holds the change notes
            /// with "&lt;br&gt;" already turned into line breaks.
            /// </summary>
            public string Version { get; set; }
            public string Changelog { get; set; }

            public NewVersionInfo(string version, string changelog)
            {
                this.Version = version;
                this.Changelog = changelog;
            }
        }
    }
}
