/*
 * Describes a scheduled audit run: what it exports, where it e-mails, which mode and account it
 * runs as, and the live Windows Task Scheduler entry it is tied to through ScheduledTask. Stored
 * properties raise change notifications through SetProperty. The NotMapped schedule properties are
 * instead computed from ScheduledTask on every read. Because those computed properties have no
 * setters, CheckState re-reads the scheduler entry and raises their notifications by the
 * *PropertyName constants. RefreshTriggers copies the single trigger's start date and daily
 * interval back into the editable StartDate and DailyInterval.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32.TaskScheduler;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using NTFSPermissionsAuditor.Enums;
using NTFSPermissionsAuditor.Export;
using NTFSPermissionsAuditor.Utils;

namespace NTFSPermissionsAuditor.Models
{
    public class Task : ObservableObject
    {
        public int Id { get; set; }

        public int ProfileId { get; set; }

        public Profile Profile { get; set; }

        /// <summary>
        /// When the scheduler's LastRunTime equals this date, LastRun reports DateTime.MinValue
        /// instead of the date itself.
        /// </summary>
        private readonly DateTime m_DateNotScheduled = new DateTime(1999, 11, 30);

        public const string NamePropertyName = "Name";
        private string _name = string.Empty;

        public string Name
        {
            get
            {
                return _name;
            }

            set
            {
                SetProperty(ref _name, value);
            }
        }

        public const string NameReadOnlyPropertyName = "NameReadOnly";
        private bool _nameReadOnly = false;

        [NotMapped]
        public bool NameReadOnly
        {
            get
            {
                return _nameReadOnly;
            }

            set
            {
                SetProperty(ref _nameReadOnly, value);
            }
        }

        public const string ExportFormatPropertyName = "ExportFormat";
        private ExportFormats _exportFormat = ExportFormats.CSV;

        public ExportFormats ExportFormat
        {
            get
            {
                return _exportFormat;
            }

            set
            {
                SetProperty(ref _exportFormat, value);
            }
        }

        public const string ExportPathPropertyName = "ExportPath";
        private string _exportPath = string.Empty;

        public string ExportPath
        {
            get
            {
                return _exportPath;
            }

            set
            {
                SetProperty(ref _exportPath, value);
            }
        }

        public const string EmailToPropertyName = "EmailTo";
        private string _emailTo = string.Empty;

        public string EmailTo
        {
            get
            {
                return _emailTo;
            }

            set
            {
                SetProperty(ref _emailTo, value);
            }
        }

        public string? EmailCc { get; set; }

        public bool EmailIfHaveChanges { get; set; }

        public bool EmailToRootOwner { get; set; }

        public string? CustomEmailBodyText { get; set; }

        /// <summary>
        /// Enums.TaskMode: audit or compare with the previous report
        /// </summary>
        public int TaskMode { get; set; } = Enums.TaskMode.AuditMode;

        public TaskUserMode TaskUserMode { get; set; } = TaskUserMode.RunWhetherUserIsLoggedOnOrNot;

        public string? RunAsUsername { get; set; }

        public bool EnableDebugLogging { get; set; }

        /// <summary>
        /// Whether the dialog creates/updates the task in Windows Task Scheduler
        /// </summary>
        [NotMapped]
        public bool CreateWinTask { get; set; } = true;

        /// <summary>
        /// Command line which runs this task
        /// </summary>
        [NotMapped]
        public string CommandLine => "\"" + System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "NTFSPermissionsAuditorCmd.exe") + "\" -t " + Id + (EnableDebugLogging ? " -d" : "");

        /// <summary>
        /// User which runs the scheduled task
        /// </summary>
        [NotMapped]
        public string TaskRunAsUsername => ScheduledTask?.Definition.Principal.UserId;

        public const string ExportModePropertyName = "ExportMode";
        /// <summary>
        /// Holds an ExportModes value as an int, starting at FolderView.
        /// </summary>
        private int _exportMode = (int)ExportModes.FolderView;

        public int ExportMode
        {
            get
            {
                return _exportMode;
            }

            set
            {
                SetProperty(ref _exportMode, value);
            }
        }

        /// <summary>
        /// CheckState passes this name to OnPropertyChanged. TaskState has no setter, so these
        /// notifications are the only way a bound view learns that its value changed.
        /// </summary>
        public const string TaskStatePropertyName = "TaskState";

        [NotMapped]
        public string TaskState
        {
            // Reads ScheduledTask.State on every call. With no scheduler entry attached, the text
            // is "Error" rather than a state name.
            get
            {
                if (ScheduledTask != null)
                {
                    return ScheduledTask.State.ToString();
                }
                else
                {
                    return "Error";
                }
            }
        }

        public const string LastRunPropertyName = "LastRun";

        [NotMapped]
        public DateTime? LastRun
        {
            // Null means no scheduler entry is attached. DateTime.MinValue means the entry's
            // LastRunTime equals m_DateNotScheduled. Any other value is the entry's own last run
            // time.
            get
            {
                if (ScheduledTask != null)
                {
                    if (ScheduledTask.LastRunTime == m_DateNotScheduled)
                    {
                        return DateTime.MinValue;
                    }
                    else
                    {
                        return ScheduledTask.LastRunTime;
                    }
                }
                else
                {
                    return null;
                }
            }
        }

        public const string NextRunPropertyName = "NextRun";

        [NotMapped]
        public DateTime? NextRun
        {
            get
            {
                if (ScheduledTask != null)
                {
                    return ScheduledTask.NextRunTime;
                }
                else
                {
                    return null;
                }
            }
        }

        public const string TaskSchedulePropertyName = "TaskSchedule";

        [NotMapped]
        public string TaskSchedule
        {
            // Shows the text of the first trigger only, so an entry with several triggers still
            // shows just one. An entry with no triggers gives an empty string, and no entry at all
            // gives "Unknown".
            get
            {
                if (ScheduledTask != null)
                {
                    if (ScheduledTask.Definition.Triggers.Count > 0)
                    {
                        return ScheduledTask.Definition.Triggers[0].ToString();
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
                else
                {
                    return "Unknown";
                }
            }
        }

        public const string StartDatePropertyName = "StartDate";
        /// <summary>
        /// Defaults to the moment the object is created. RefreshTriggers overwrites it from the
        /// scheduler trigger when the entry has exactly one.
        /// </summary>
        private DateTime _startDate = DateTime.Now;

        public DateTime StartDate
        {
            get
            {
                return _startDate;
            }

            set
            {
                SetProperty(ref _startDate, value);
            }
        }

        public const string DailyIntervalPropertyName = "DailyInterval";
        /// <summary>
        /// Days between runs of a daily trigger; 1 means every day.
        /// </summary>
        private int _dailyInterval = 1;

        public int DailyInterval
        {
            get
            {
                return _dailyInterval;
            }

            set
            {
                SetProperty(ref _dailyInterval, value);
            }
        }

        /// <summary>
        /// The live Task Scheduler object. It is not stored in the database, so it stays null until
        /// something attaches it, and the schedule properties above fall back to their null-entry
        /// values meanwhile.
        /// </summary>
        [NotMapped]
        public Microsoft.Win32.TaskScheduler.Task ScheduledTask { get; set; }

        public Task()
        {
            Name = "New task " + DateTime.Now.ToString("yyyyMMddHHmmss");
            RunAsUsername = Environment.UserDomainName + "\\" + Environment.UserName;
        }

        /// <summary>
        /// Re-reads the scheduler entry by its path so that state, run times and triggers are
        /// current, then notifies the four computed properties. If no entry is attached, or the
        /// lookup returns null, nothing changes and the old entry is kept.
        /// </summary>
        public void CheckState()
        {
            if (ScheduledTask != null)
            {
                var task = TaskSchedulerHelper.GetTaskState(ScheduledTask.Path);
                if (task != null)
                {
                    ScheduledTask = task;
                    OnPropertyChanged(TaskStatePropertyName);
                    OnPropertyChanged(LastRunPropertyName);
                    OnPropertyChanged(NextRunPropertyName);
                    OnPropertyChanged(TaskSchedulePropertyName);
                }
            }
        }

        /// <summary>
        /// Copies the schedule back only when the entry has exactly one trigger, since StartDate
        /// and DailyInterval can describe just one. The start date is taken from any trigger type,
        /// but DailyInterval changes only for a daily trigger and otherwise keeps its previous
        /// value.
        /// </summary>
        public void RefreshTriggers()
        {
            if ((ScheduledTask != null) && (ScheduledTask.Definition.Triggers.Count == 1))
            {
                StartDate = ScheduledTask.Definition.Triggers[0].StartBoundary;
                if (ScheduledTask.Definition.Triggers[0].TriggerType == TaskTriggerType.Daily)
                {
                    DailyInterval = (ScheduledTask.Definition.Triggers[0] as DailyTrigger).DaysInterval;
                }
            }
        }
    }
}
