/*
 * Creates, runs, stops, finds and deletes Windows Task Scheduler entries for audit tasks in the
 * scheduler's root folder. Each entry is registered under task.Name with a daily trigger and an
 * action that starts the command-line executable next to the running assembly, passing the task
 * Id. Lookup, deletion and re-registration all use that same name as the key.
 */
using Microsoft.Win32.TaskScheduler;
using NTFSPermissionsAuditor.Enums;
using NTFSPermissionsAuditor.Models;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TaskScheduler = Microsoft.Win32.TaskScheduler;

namespace NTFSPermissionsAuditor.Utils
{
    public class TaskSchedulerHelper
    {
        /// <summary>
        /// Registers with an empty password, which only matters for the Password logon branch.
        /// </summary>
        public static void CreateOrUpdateTask(Models.Task task)
        {
            CreateOrUpdateTask(task, string.Empty);
        }

        public static void CreateOrUpdateTask(Models.Task task, string pwd)
        {
            // Create a new task definition and assign properties
            var definition = TaskService.Instance.NewTask();
            definition.RegistrationInfo.Description = "NTFS Permissions Auditor Pro automatic task";
            definition.RegistrationInfo.Author = "NTFS Permissions Auditor Pro";
            // A Queue policy makes a trigger that fires during a running instance wait, and the
            // new run starts after the first one ends.
            definition.Settings.Hidden = true;
            definition.Settings.MultipleInstances = TaskInstancesPolicy.Queue;
            // Run level is part of the 1.2 scheduler schema, so older schedulers register the task
            // without requesting elevation.
            if (TaskService.Instance.HighestSupportedVersion >= new Version(1, 2))
                definition.Principal.RunLevel = TaskRunLevel.Highest;

            // Create a trigger that will fire every day
            var trigger = new DailyTrigger();
            trigger.StartBoundary = task.StartDate;
            // DaysInterval is a short; for example, 2 fires every second day counting from
            // StartDate.
            trigger.DaysInterval = (short)task.DailyInterval;
            definition.Triggers.Add(trigger);

            // The executable path is quoted so spaces survive, and the same folder becomes the
            // working directory; for Id 7 with debug logging, the arguments are " -t 7 -d".
            var execLocal = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // Create an action that will launch NTFSPermissionsAuditorCmd.exe
            definition.Actions.Add("\"" + Path.Combine(execLocal, "NTFSPermissionsAuditorCmd.exe") + "\"", " -t " + task.Id + (task.EnableDebugLogging ? " -d" : ""), execLocal);

            // InteractiveToken needs no password and runs only while RunAsUsername is logged on;
            // the other branch stores pwd so the task can run without a session.
            if (task.TaskUserMode == TaskUserMode.RunOnlyWhenUserIsLoggedOn)
            {
                // Register the task in our user's tasks in Windows Scheduler library
                // Login type 3 for current identity
                TaskService.Instance.RootFolder.RegisterTaskDefinition(task.Name, definition, TaskCreation.CreateOrUpdate, task.RunAsUsername, null, TaskLogonType.InteractiveToken, null);
            }
            else
            {
                // Register the task in our user's tasks in Windows Scheduler library
                // Login type 1 for password
                TaskService.Instance.RootFolder.RegisterTaskDefinition(task.Name, definition, TaskCreation.CreateOrUpdate, task.RunAsUsername, pwd, TaskLogonType.Password, null);
            }
        }

        public static void DeleteTask(Models.Task task)
        {
            // Passing false keeps DeleteTask from throwing when no task of that name exists.
            TaskService.Instance.RootFolder.DeleteTask(task.Name, false);
        }

        public static void RunTask(Models.Task task)
        {
            task.ScheduledTask.Run();
        }

        public static void StopTask(Models.Task task)
        {
            task.ScheduledTask.Stop();
        }
        public static TaskScheduler.Task GetTaskByName(string taskName)
        {
            try
            {
                // Get the task from our user's tasks in Windows Scheduler library
                return TaskService.Instance.RootFolder.GetTasks(new Regex("^" + Regex.Escape(taskName) + "$", RegexOptions.IgnoreCase)).FirstOrDefault();
            }
            catch (Exception ex)
            {
                GlobalLogger.LogError(ex, "Failed to find task by name - '" + taskName + "' - in Windows Task Scheduler library.");
                return null;
            }
        }

        public static TaskScheduler.Task GetTaskState(string taskPath)
        {
            return TaskService.Instance.RootFolder.TaskService.GetTask(taskPath);
        }
    }
}
