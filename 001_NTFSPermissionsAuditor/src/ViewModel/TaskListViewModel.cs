/*
 * Lists the scheduled tasks stored through DBHelper and ties each one to a Windows Task Scheduler
 * task by name. Init must run first, since it supplies the DBHelper, the profiles and the default
 * profile id used by RefreshTaskList and NewTask. New, Edit and Save work through a modal
 * TaskWindow and the shared SelectedTask. Save writes the task to the database, asks for
 * credentials, and then creates or updates the scheduler task. A timer asks every task to check
 * its state while the UI is idle.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using NTFSPermissionsAuditor.Model;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using NTFSPermissionsAuditor.Utils;
using System.Windows.Input;
using NTFSPermissionsAuditor.View;
using System.Windows.Forms;
using System.Windows.Threading;

namespace NTFSPermissionsAuditor.ViewModel
{
    public class TaskListViewModel : ViewModelBase
    {
        public ICommand SaveCommand { get; set; }
        public ICommand NewTaskCommand { get; set; }
        public ICommand EditTaskCommand { get; set; }
        public ICommand DeleteTaskCommand { get; set; }
        public ICommand RunTaskCommand { get; set; }
        public ICommand StopTaskCommand { get; set; }
        public ICommand RefreshTasksCommand { get; set; }
        public ICommand BrowseCommand { get; set; }
        /// <summary>
        /// Event to close the window
        /// </summary>
        public event EventHandler CloseWindow;
        /// <summary>
        /// Ticks every 2000 ms at ApplicationIdle priority, so state checks wait until the
        /// dispatcher has no higher-priority work.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer(System.Windows.Threading.DispatcherPriority.ApplicationIdle) { Interval = new TimeSpan(0, 0, 0, 0, 2000) };

        /// <summary>
        /// The <see cref="ProfileList" /> property's name.
        /// </summary>
        public const string ProfileListPropertyName = "ProfileList";

        private ObservableCollection<Profile> _profileList;
        public ObservableCollection<Profile> ProfileList
        {
            get
            {
                return _profileList;
            }

            set
            {
                Set<ObservableCollection<Profile>>(ProfileListPropertyName, ref _profileList, value);
            }
        }

        /// <summary>
        /// The <see cref="TaskList" /> property's name.
        /// </summary>
        public const string TaskListPropertyName = "TaskList";

        private ObservableCollection<Model.Task> _taskList = new ObservableCollection<Model.Task>();
        public ObservableCollection<Model.Task> TaskList
        {
            get
            {
                return _taskList;
            }

            set
            {
                Set<ObservableCollection<Model.Task>>(TaskListPropertyName, ref _taskList, value);
            }
        }

        /// <summary>
        /// The <see cref="SelectedTask" /> property's name.
        /// </summary>
        public const string SelectedTaskPropertyName = "SelectedTask";

        private Model.Task _selectedTask;
        public Model.Task SelectedTask
        {
            get
            {
                return _selectedTask;
            }

            set
            {
                Set<Model.Task>(SelectedTaskPropertyName, ref _selectedTask, value);
            }
        }

        public TaskListViewModel()
        {
            SaveCommand = new RelayCommand(SaveTask);
            NewTaskCommand = new RelayCommand(NewTask);
            // Edit, delete, run and stop are enabled only while a task is selected.
            EditTaskCommand = new RelayCommand(EditTask, () => SelectedTask != null);
            DeleteTaskCommand = new RelayCommand(DeleteTask, () => SelectedTask != null);
            RunTaskCommand = new RelayCommand(RunTask, () => SelectedTask != null);
            StopTaskCommand = new RelayCommand(StopTask, () => SelectedTask != null);
            RefreshTasksCommand = new RelayCommand(RefreshTaskState);
            BrowseCommand = new RelayCommand(BrowseExportPath);
            // Each tick calls CheckState on every task in the current list.
            _timer.Tick += (sender, e) => { foreach (Model.Task taskUI in TaskList) { taskUI.CheckState(); } };
            _timer.Start();
        }

        private void BrowseExportPath()
        {
            using (FolderBrowserDialog folderBrowser = new FolderBrowserDialog())
            {
                folderBrowser.Description = "Select export directory";
                if (folderBrowser.ShowDialog() == DialogResult.OK)
                {
                    // Cancelling the dialog leaves ExportPath unchanged.
                    SelectedTask.ExportPath = folderBrowser.SelectedPath;
                }
            }
        }

        private void RefreshTaskState()
        {
            RefreshTaskList();
        }

        private void StopTask()
        {
            // Stopping is tried only when the scheduler reports the task as Running.
            if(SelectedTask.ScheduledTask != null && SelectedTask.ScheduledTask.State == Microsoft.Win32.TaskScheduler.TaskState.Running)
            {
                TaskSchedulerHelper.StopTask(SelectedTask);
            }
        }

        private void RunTask()
        {
            // Only a task in the Ready state is started; tasks in any other state are left alone.
            if (SelectedTask.ScheduledTask != null && SelectedTask.ScheduledTask.State == Microsoft.Win32.TaskScheduler.TaskState.Ready)
            {
                TaskSchedulerHelper.RunTask(SelectedTask);
            }
        }

        private void DeleteTask()
        {
            // Removes the database record first, then the scheduler task, then reloads the list.
            if (SelectedTask != null)
            {
                SelectedTask.Delete(dBHelper);
            }
            TaskSchedulerHelper.DeleteTask(SelectedTask);
            RefreshTaskList();
        }

        private void EditTask()
        {
            // The triggers are refreshed before the edit dialog opens.
            SelectedTask.RefreshTriggers();
            // Clears CloseWindow handlers left from an earlier dialog before a new one opens.
            CloseWindow = null;
            TaskWindow taskWindow = new TaskWindow();
            taskWindow.Owner = System.Windows.Application.Current.MainWindow;
            // ShowDialog blocks until the window is closed.
            taskWindow.ShowDialog();
        }

        private void NewTask()
        {
            CloseWindow = null;
            SelectedTask = null;
            SelectedTask = new Model.Task();
            // The new task starts under the profile id given to Init, or -1 if Init has not run.
            SelectedTask.ProfileID = defaultProfileId;
            TaskWindow taskWindow = new TaskWindow();
            taskWindow.Owner = System.Windows.Application.Current.MainWindow;
            taskWindow.ShowDialog();
        }

        private void SaveTask()
        {
            if (SelectedTask != null)
            {
                // The database copy is saved before credentials are asked for, so it is kept even
                // if the credentials dialog is cancelled.
                SelectedTask.Save(dBHelper);
            }
            UserCredentialsWindow userCredWin = new UserCredentialsWindow();
            userCredWin.Owner = System.Windows.Application.Current.MainWindow;
            if (userCredWin.ShowDialog() == true)
            {
                // Only after credentials are confirmed is the scheduler task written, the window
                // closed and the list reloaded.
                TaskSchedulerHelper.CreateOrUpdateTask(SelectedTask, userCredWin.Username, userCredWin.Password);
                CloseWindow?.Invoke(this, new EventArgs());
                RefreshTaskList();
            }
        }

        DBHelper dBHelper;
        /// <summary>
        /// -1 until Init supplies the profile a new task belongs to.
        /// </summary>
        int defaultProfileId = -1;

        public void Init(DBHelper dbHelper, ObservableCollection<Profile> profiles, int profileId)
        {
            dBHelper = dbHelper;
            ProfileList = profiles;
            defaultProfileId = profileId;
            RefreshTaskList();
        }

        private void RefreshTaskList()
        {
            // The list is reread from the database on every refresh, and each entry is then
            // matched to its scheduler task by Name.
            TaskList = dBHelper.ReadTaskList(ProfileList);
            foreach (Model.Task taskUI in TaskList)
            {
                taskUI.ScheduledTask = TaskSchedulerHelper.GetTaskByName(taskUI.Name);
            }
        }
    }
}
