/*
 * Backs the task editor dialog. NewTask or EditTask first loads SelectedTask, and the two
 * view-mode flags are then bound to that task's single ExportMode value. SaveData validates the
 * task and then writes it through the injected context. If the task asks for it, SaveData next
 * registers the task in the Windows Task Scheduler. When the task runs whether the user is logged
 * on or not, a credentials window first asks for the password.
 */
using AdysTech.CredentialManager;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using NTFSPermissionsAuditor.Database;
using NTFSPermissionsAuditor.Enums;
using NTFSPermissionsAuditor.Export;
using NTFSPermissionsAuditor.Models;
using NTFSPermissionsAuditor.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Task = NTFSPermissionsAuditor.Models.Task;

namespace NTFSPermissionsAuditor.Dialogs;

public partial class TaskDialogViewModel : DialogViewModelBase
{
    /// <summary>
    /// Updates are only written if the edited Task is tracked by this same context, because the
    /// update branch of SaveData calls SaveChanges without attaching anything.
    /// </summary>
    private readonly SQLiteDbContext _db;
    private readonly UserSettingsHelper _settings;

    #region Observable Properties
    [ObservableProperty]
    private Task selectedTask;
    #endregion

    /// <summary>
    /// Each read runs a new untracked query sorted by name and returns a new collection; NewTask
    /// uses its first entry as the default profile.
    /// </summary>
    public ObservableCollection<Profile> ProfileList => new(_db.Profiles.AsNoTracking().OrderBy(x => x.Name).ToList());
    public Dictionary<int, string> TaskModeList => TaskMode.GetDictionary();
    public List<ExportFormats> ExportFormats => [.. typeof(ExportFormats).GetEnumValues().Cast<ExportFormats>()];
    /// <summary>
    /// This flag and IsAccountViewMode act as a radio pair over one ExportMode integer. Setting
    /// either to false is ignored. Setting one to true raises change events for both, so the other
    /// one clears.
    /// </summary>
    public bool IsFolderViewMode
    {
        get => SelectedTask?.ExportMode == (int)ExportModes.FolderView;
        set
        {
            if (value && SelectedTask != null)
            {
                SelectedTask.ExportMode = (int)ExportModes.FolderView;
                OnPropertyChanged(nameof(IsFolderViewMode));
                OnPropertyChanged(nameof(IsAccountViewMode));
            }
        }
    }

    public bool IsAccountViewMode
    {
        get => SelectedTask?.ExportMode == (int)ExportModes.AccountView;
        set
        {
            if (value && SelectedTask != null)
            {
                SelectedTask.ExportMode = (int)ExportModes.AccountView;
                OnPropertyChanged(nameof(IsFolderViewMode));
                OnPropertyChanged(nameof(IsAccountViewMode));
            }
        }
    }

    [ObservableProperty]
    private string errorMessage = string.Empty;

    public TaskDialogViewModel(ILogger<DialogViewModelBase> logger, SQLiteDbContext dbContext, UserSettingsHelper settings) : base(logger)
    {
        _db = dbContext;
        _settings = settings;
    }

    public override bool SaveData(object owner)
    {
        if (Validate())
        {
            bool isOk;

            // An Id of 0 marks a task not yet stored. An insert counts as success only if at least
            // one row was written, while an update always counts as success.
            if (SelectedTask.Id == 0)
            {
                _db.Tasks.Add(SelectedTask);
                isOk = _db.SaveChanges() > 0;
            }
            else //update
            {
                _db.SaveChanges();
                isOk = true;
            }

            //create/update task in Windows Task Scheduler
            if (isOk && SelectedTask.CreateWinTask)
            {
                // If the user cancels the credentials window, no scheduler task is created, but
                // SaveData still returns the database result.
                if (SelectedTask.TaskUserMode == TaskUserMode.RunWhetherUserIsLoggedOnOrNot)
                {
                    var ucForm = new UserCredentialsDialogWindow(SelectedTask.RunAsUsername)
                    {
                        Owner = Application.Current.MainWindow
                    };

                    if (ucForm.ShowDialog() == true)
                    {
                        try
                        {
                            TaskSchedulerHelper.CreateOrUpdateTask(SelectedTask, ucForm.Password);
                        }
                        catch (Exception e)
                        {
                            // A scheduler failure is only shown to the user; the task stays saved
                            // and the return value is unchanged.
                            System.Windows.Forms.MessageBox.Show($"Failed to create/update task in Task Scheduler: {e.Message}");
                        }
                    }
                }
                else
                {
                    try
                    {
                        TaskSchedulerHelper.CreateOrUpdateTask(SelectedTask);
                    }
                    catch (Exception e)
                    {
                        System.Windows.Forms.MessageBox.Show($"Failed to create/update task in Task Scheduler: {e.Message}");
                    }
                }

            }

            return isOk;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// The checks run in order, so only the first missing field is reported; a passing check clears
    /// any earlier message.
    /// </summary>
    private bool Validate()
    {
        if (string.IsNullOrEmpty(SelectedTask.Name))
        {
            ErrorMessage = "Task name required!";
            return false;
        }

        if (string.IsNullOrEmpty(SelectedTask.ExportPath))
        {
            ErrorMessage = "Please specify the export path!\nAll reports will be stored there to make it easier to track tasks.";
            return false;
        }

        ErrorMessage = string.Empty;
        return true;
    }

    /// <summary>
    /// The toolkit generates BrowseExportPathCommand from this method; cancelling the folder picker
    /// leaves the current path unchanged.
    /// </summary>
    [RelayCommand]
    private void BrowseExportPath()
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog();
        dialog.Description = "Select export directory";
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            SelectedTask.ExportPath = dialog.SelectedPath;
        }
    }

    public void NewTask()
    {
        // Clearing to null first makes the property raise a change, so bindings refresh even when
        // the new value would compare equal.
        SelectedTask = null;
        SelectedTask = new Task();
        SelectedTask.ExportMode = (int)ExportModes.FolderView;
        // With no default recipient configured, the field starts as an empty string rather than
        // null.
        SelectedTask.EmailTo = _settings.SMTPDefaultEmailRecipient ?? string.Empty;
        SelectedTask.CustomEmailBodyText = _settings.CustomEmailBodyText;

        var fp = ProfileList?.FirstOrDefault();
        if (fp != null) 
        { 
            SelectedTask.ProfileId = fp.Id; 
        }

        // ExportMode was set on the task directly, bypassing the flag setters, so both flags must
        // be announced here.
        OnPropertyChanged(nameof(IsFolderViewMode));
        OnPropertyChanged(nameof(IsAccountViewMode));
    }

    public void EditTask(Task editTask)
    {
        // Setting null first forces a change event even when the same Task instance is edited
        // again.
        SelectedTask = null;
        editTask.NameReadOnly = editTask.Id != 0; // the Windows task is found by its name
        SelectedTask = editTask;

        OnPropertyChanged(nameof(IsFolderViewMode));
        OnPropertyChanged(nameof(IsAccountViewMode));
    }
}
