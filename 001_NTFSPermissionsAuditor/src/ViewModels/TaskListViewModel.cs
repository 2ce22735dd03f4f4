/*
 * Loads the saved audit tasks from the SQLite context, ordered by name and with their profiles
 * included, and matches each one to a Windows Task Scheduler entry by task name. Commands for new,
 * edit, clone, delete, run and stop act on SelectedTask. The list is rebuilt from the database
 * after a dialog returns Save and after a delete. Changing the selection reloads that task's run
 * history, ordered by start time. An idle-priority dispatcher timer calls CheckState on every
 * listed task every two seconds.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Threading;
using AdysTech.CredentialManager;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.TaskScheduler;
using NTFSPermissionsAuditor.Database;
using NTFSPermissionsAuditor.Dialogs;
using NTFSPermissionsAuditor.Models;
using NTFSPermissionsAuditor.Utils;
using Task = System.Threading.Tasks.Task;

namespace NTFSPermissionsAuditor.ViewModels
{
	public partial class TaskListViewModel : ViewModelBaseWithId
	{
		/// <summary>
		/// ApplicationIdle priority means ticks are handled only after higher-priority UI work such
		/// as input and rendering.
		/// </summary>
		private readonly DispatcherTimer _timer = new(DispatcherPriority.ApplicationIdle);
		private readonly ILogger<TaskListViewModel> _log;
		private readonly SQLiteDbContext _db;
		private readonly IDialogFacade _dialog;

		[ObservableProperty]
		private ObservableCollection<Models.Task> taskList;

		[ObservableProperty]
		private ObservableCollection<TaskHistoryItem> taskHistory;

		[ObservableProperty]
		[NotifyCanExecuteChangedFor(nameof(EditTaskCommand))]
		[NotifyCanExecuteChangedFor(nameof(DeleteTaskCommand))]
		[NotifyCanExecuteChangedFor(nameof(CloneTaskCommand))]
		[NotifyCanExecuteChangedFor(nameof(StopTaskCommand))]
		[NotifyCanExecuteChangedFor(nameof(RunTaskCommand))]
		private Models.Task selectedTask;

		public override int ViewModelId => _viewModelId;
		private int _viewModelId = MainViewModel.TaskListViewModelId;

		private int defaultProfileId = -1;

		public TaskListViewModel(
			SQLiteDbContext dbContext,
			ILogger<TaskListViewModel> logger,
			IDialogFacade dialogFacade)
		{
			_db = dbContext;
			_log = logger;
			_dialog = dialogFacade;

			// This must run before the timer starts, because the Tick handler enumerates TaskList
			// and a null list would throw.
			RefreshTaskList();

			// The handler reads TaskList on each tick, so it always walks the collection most
			// recently assigned by RefreshTaskList.
			_timer.Tick += (sender, e) =>
			{
				//Refresh Task States
				foreach (var task in TaskList)
				{
					task.CheckState();
				}
			};
			// Two seconds (days, hours, minutes, seconds).
			_timer.Interval = new TimeSpan(0, 0, 0, 2);
			_timer.Start();
		}

		/// <summary>
		/// This is the CanExecute predicate for the selection-based commands, re-evaluated each
		/// time SelectedTask changes because of the NotifyCanExecuteChangedFor attributes.
		/// </summary>
		private bool HaveSelectedTask() => SelectedTask != null;

		[RelayCommand]
		private void CopyCmdLine()
		{
			// With no selection, content is null, and null or empty text skips the clipboard call.
			string content = SelectedTask?.CommandLine;

			if (!string.IsNullOrEmpty(content))
				System.Windows.Clipboard.SetText(content);
		}

		[RelayCommand(CanExecute = nameof(HaveSelectedTask))]
		private void CloneTask(object owner)
		{
			SelectedTask.RefreshTriggers();

			// Only the listed settings are copied and Id is not, and the name gets a suffix, so
			// "Weekly" becomes "Weekly - clone".
			var newTask = new Models.Task()
			{
				ProfileId = this.SelectedTask.ProfileId,
				Name = this.SelectedTask.Name + " - clone",
				ExportMode = this.SelectedTask.ExportMode,
				ExportFormat = this.SelectedTask.ExportFormat,
				ExportPath = this.SelectedTask.ExportPath,
				TaskMode = this.SelectedTask.TaskMode,
				EmailTo = this.SelectedTask.EmailTo,
				EmailIfHaveChanges = this.SelectedTask.EmailIfHaveChanges,
				EmailToRootOwner = this.SelectedTask.EmailToRootOwner,
				CustomEmailBodyText = this.SelectedTask.CustomEmailBodyText,
				RunAsUsername = this.SelectedTask.RunAsUsername,
				DailyInterval = this.SelectedTask.DailyInterval
			};

			// The command parameter must be a Window or null, because any other object makes the
			// cast throw InvalidCastException.
			var dialogResult = _dialog.ShowTaskDialog((System.Windows.Window)owner, newTask);

			if (dialogResult.DialogResult == DialogResult.Save)
				RefreshTaskList();
		}

		[RelayCommand]
		private void RefreshTaskState()
		{
			RefreshTaskList();
		}

		[RelayCommand(CanExecute = nameof(HaveSelectedTask))]
		private void StopTask()
		{
			// The task is stopped only when a scheduler entry exists and is running; otherwise
			// nothing happens.
			if (SelectedTask.ScheduledTask != null && SelectedTask.ScheduledTask.State == TaskState.Running)
			{
				TaskSchedulerHelper.StopTask(SelectedTask);
			}
		}

		[RelayCommand(CanExecute = nameof(HaveSelectedTask))]
		private void RunTask()
		{
			// The task is started only from the Ready state, so running, disabled or unmatched
			// tasks are left alone.
			if (SelectedTask.ScheduledTask != null && SelectedTask.ScheduledTask.State == TaskState.Ready)
			{
				TaskSchedulerHelper.RunTask(SelectedTask);
			}
		}

		[RelayCommand(CanExecute = nameof(HaveSelectedTask))]
		private void DeleteTask(object owner)
		{
			// The command can also be invoked directly without checking CanExecute, so the
			// selection is checked again here.
			if (SelectedTask == null)
				return;

			var dialogResult = _dialog.ShowYesNoQuestionDialog(
				(System.Windows.Window)owner,
				"Confirm deletion",
				"Are you sure you want to delete the selected task?",
				"Yes",
				"No",
				false);

			if (dialogResult.DialogResult == DialogResult.Yes)
			{
				// The database row is removed before the scheduler entry. If SaveChanges throws,
				// the scheduler entry and the list stay unchanged.
				_db.Entry(SelectedTask).State = EntityState.Deleted;
				_db.SaveChanges();

				TaskSchedulerHelper.DeleteTask(SelectedTask);

				RefreshTaskList();
			}
		}

		[RelayCommand(CanExecute = nameof(HaveSelectedTask))]
		private void EditTask(object owner)
		{
			var dialogResult = _dialog.ShowTaskDialog((System.Windows.Window)owner, SelectedTask);

			//Refresh Task View.
			if (dialogResult.DialogResult == DialogResult.Save)
				RefreshTaskList();
		}

		[RelayCommand]
		private void NewTask(object owner)
		{
			var dialogResult = _dialog.ShowTaskDialog((System.Windows.Window)owner, null);

			//Refresh Task View.
			if (dialogResult.DialogResult == DialogResult.Save)
				RefreshTaskList();
		}

		[RelayCommand]
		private void OpenWinTaskScheduler()
		{
			// If windir is unset, the concatenation yields the relative path
			// "\system32\taskschd.msc".
			string filePath = Environment.GetEnvironmentVariable("windir") + @"\system32\taskschd.msc";
			// A .msc file is not an executable, so it must be opened through the shell's file
			// association.
			var startInfo = new System.Diagnostics.ProcessStartInfo
			{
				FileName = filePath,
				UseShellExecute = true
			};
			try
			{
				System.Diagnostics.Process.Start(startInfo);
			}
			catch (Exception ex)
			{
				_log.LogError(ex, "Failed to open Windows Task Scheduler.");
				System.Windows.MessageBox.Show("Failed to open Task Scheduler: " + ex.Message);
			}
		}

		private void RefreshTaskList()
		{
			// A new collection replaces the old one, so bound views rebind to it instead of
			// receiving per-item change notifications.
			TaskList = new ObservableCollection<Models.Task>(_db.Tasks
				.Include(x => x.Profile)
				.OrderBy(x => x.Name)
				.ToList());

			if (SelectedTask != null)
			{
				// AsNoTracking keeps history rows out of the context's change tracker, since they
				// are only displayed.
				TaskHistory = new ObservableCollection<TaskHistoryItem>(_db.TaskHistory
				.AsNoTracking()
				.Where(x => x.TaskId == SelectedTask.Id)
				.OrderBy(x => x.StartTime)
				.ToList());
			}

			foreach (var task in TaskList)
			{
				// A task whose name has no scheduler entry gets null here and keeps its stored
				// RunAsUsername.
				task.ScheduledTask = TaskSchedulerHelper.GetTaskByName(task.Name);
				if (task.ScheduledTask != null)
				{
					task.RunAsUsername = task.TaskRunAsUsername;
				}
			}
		}

		
		/// <summary>
		/// This generated hook runs after SelectedTask is assigned. A null selection leaves the
		/// previous history in place.
		/// </summary>
		partial void OnSelectedTaskChanged(Models.Task value)
		{
			if (value != null)
				TaskHistory = new ObservableCollection<TaskHistoryItem>(_db.TaskHistory
				.AsNoTracking()
				.Where(x => x.TaskId == value.Id)
				.OrderBy(x => x.StartTime)
				.ToList());
		}
	}
}
