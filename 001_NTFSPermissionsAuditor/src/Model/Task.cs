/*
 * Describes one export task of a profile, combining fields stored in the TASKS table with a live
 * Windows Task Scheduler task held in ScheduledTask. TaskState, LastRun, NextRun and TaskSchedule
 * have no setters and are computed from ScheduledTask on each read, with fallback values when it
 * is null. CheckState reloads ScheduledTask by its path through TaskSchedulerHelper and raises
 * change notifications for those four properties, since nothing else announces their changes.
 * RefreshTriggers copies the single trigger's start and daily interval into the editable StartDate
 * and DailyInterval. Save inserts or updates the row depending on whether ID is still -1, and
 * Delete removes it.
 */
using GalaSoft.MvvmLight;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Data.SQLite;
using NTFSPermissionsAuditor.Export;
using NTFSPermissionsAuditor.Utils;

namespace NTFSPermissionsAuditor.Model
{
    public class Task : ObservableObject
    {
        public int ID { get; set; }

        public int ProfileID { get; set; }

        /// <summary>
        /// Sentinel compared against ScheduledTask.LastRunTime; when the scheduler reports exactly
        /// this date, LastRun returns DateTime.MinValue instead.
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
                Set(NamePropertyName, ref _name, value);
            }
        }

        /// <summary>
        /// False for tasks made by the parameterless constructor and true for tasks built from
        /// stored values.
        /// </summary>
        public const string NameReadOnlyPropertyName = "NameReadOnly";
        private bool _nameReadOnly = false;

        public bool NameReadOnly
        {
            get
            {
                return _nameReadOnly;
            }

            set
            {
                Set(NameReadOnlyPropertyName, ref _nameReadOnly, value);
            }
        }

        public const string ProfileNamePropertyName = "ProfileName";
        private string _profileName = string.Empty;

        public string ProfileName
        {
            get
            {
                return _profileName;
            }

            set
            {
                Set(ProfileNamePropertyName, ref _profileName, value);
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
                Set(ExportFormatPropertyName, ref _exportFormat, value);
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
                Set(ExportPathPropertyName, ref _exportPath, value);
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
                Set(EmailToPropertyName, ref _emailTo, value);
            }
        }

        public const string ExportModePropertyName = "ExportMode";
        /// <summary>
        /// Stored and restored as a plain integer, defaulting to 1.
        /// </summary>
        private int _exportMode = 1;

        public int ExportMode
        {
            get
            {
                return _exportMode;
            }

            set
            {
                Set(ExportModePropertyName, ref _exportMode, value);
            }
        }

        public const string TaskStatePropertyName = "TaskState";

        /// <summary>
        /// Returns the scheduler state enum as text, or "Error" when no scheduled task is attached.
        /// </summary>
        public string TaskState
        {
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

        /// <summary>
        /// Three outcomes: null without a scheduled task, DateTime.MinValue when LastRunTime equals
        /// the sentinel date, otherwise the reported last run time.
        /// </summary>
        public DateTime? LastRun
        {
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

        /// <summary>
        /// Describes only the first trigger: its ToString text, an empty string when the task has
        /// no triggers, or "Unknown" when no scheduled task is attached.
        /// </summary>
        public string TaskSchedule
        {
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

        private string TABLE_NAME = "TASKS";

        public const string StartDatePropertyName = "StartDate";
        /// <summary>
        /// Defaults to the moment the object is created until RefreshTriggers copies a trigger's
        /// start boundary.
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
                Set(StartDatePropertyName, ref _startDate, value);
            }
        }

        public const string DailyIntervalPropertyName = "DailyInterval";
        private int _dailyInterval = 1;

        public int DailyInterval
        {
            get
            {
                return _dailyInterval;
            }

            set
            {
                Set(DailyIntervalPropertyName, ref _dailyInterval, value);
            }
        }

        /// <summary>
        /// Set from outside this class; while it is null, the derived properties return their
        /// fallback values and CheckState and RefreshTriggers do nothing.
        /// </summary>
        public Microsoft.Win32.TaskScheduler.Task ScheduledTask { get; set; }

        /// <summary>
        /// ID -1 makes the first Save insert a row. The default name appends a 14-digit timestamp
        /// (year, month, day, hour, minute, second), so tasks created in different seconds get
        /// different names.
        /// </summary>
        public Task()
        {
            ID = -1;
            Name = "New task " + DateTime.Now.ToString("yyyyMMddHHmmss");
        }

        /// <summary>
        /// ExportFormat is restored by casting the stored integer to the enum. ScheduledTask is not
        /// set here, so the derived properties report fallbacks until it is assigned.
        /// </summary>
        public Task(object id, object name, object profileId, object exportFormat,
            object exportMode, object exportPath, object emailTo)
        {
            ID = Convert.ToInt32(id);
            Name = Convert.ToString(name);
            ProfileID = Convert.ToInt32(profileId);
            ExportFormat = (ExportFormats)Convert.ToInt32(exportFormat);
            ExportMode = Convert.ToInt32(exportMode);
            ExportPath = Convert.ToString(exportPath);
            EmailTo = Convert.ToString(emailTo);
            NameReadOnly = true;
        }

        /// <summary>
        /// Does nothing without a current ScheduledTask. If the helper returns null, the old object
        /// is kept and no notifications are raised; otherwise the new object replaces it and the
        /// four computed properties are announced so bindings re-read them.
        /// </summary>
        public void CheckState()
        {
            if (ScheduledTask != null)
            {
                var task = TaskSchedulerHelper.GetTaskState(ScheduledTask.Path);
                if (task != null)
                {
                    ScheduledTask = task;
                    RaisePropertyChanged(TaskStatePropertyName);
                    RaisePropertyChanged(LastRunPropertyName);
                    RaisePropertyChanged(NextRunPropertyName);
                    RaisePropertyChanged(TaskSchedulePropertyName);
                }
            }
        }

        /// <summary>
        /// Acts only when there is exactly one trigger. StartDate always takes its start boundary,
        /// but DailyInterval changes only for a daily trigger, e.g. a trigger every 3 days sets 3,
        /// while other trigger types leave the previous interval.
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

        #region DATABASEOPERATIONS
        /// <summary>
        /// Unlike the update in the directory item, this update also writes PROFILE_ID, so moving a
        /// task to another profile is persisted. Returns ID, which stays -1 if the insert yields no
        /// positive ID.
        /// </summary>
        public int Save(DBHelper dbEngine)
        {
            if (ID == -1)
            {
                // ExportFormat is passed as the enum value itself, while the constructor reads it
                // back with Convert.ToInt32.
                long newId = dbEngine.InsertObject(
                                TABLE_NAME,
                                new string[]
                                {
                                    "PROFILE_ID",
                                    "NAME",
                                    "EXPORT_FORMAT",
                                    "EXPORT_PATH",
                                    "EMAIL_TO",
                                    "EXPORT_MODE",
                                },
                                new SQLiteParameter[]
                                {
                                    new SQLiteParameter("@PROFILE_ID", ProfileID),
                                    new SQLiteParameter("@NAME", Name),
                                    new SQLiteParameter("@EXPORT_FORMAT", ExportFormat),
                                    new SQLiteParameter("@EXPORT_PATH", ExportPath),
                                    new SQLiteParameter("@EMAIL_TO", EmailTo),
                                    new SQLiteParameter("@EXPORT_MODE", ExportMode)
                                }, false);
                if (newId > 0)
                {
                    ID = (int)newId;
                }
            }
            else
            {
                dbEngine.UpdateObject(
                                TABLE_NAME,
                                new string[]
                                {
                                    "PROFILE_ID",
                                    "NAME",
                                    "EXPORT_FORMAT",
                                    "EXPORT_PATH",
                                    "EMAIL_TO",
                                    "EXPORT_MODE",
                                },
                                new SQLiteParameter[]
                                {
                                    new SQLiteParameter("@PROFILE_ID", ProfileID),
                                    new SQLiteParameter("@NAME", Name),
                                    new SQLiteParameter("@EXPORT_FORMAT", ExportFormat),
                                    new SQLiteParameter("@EXPORT_PATH", ExportPath),
                                    new SQLiteParameter("@EMAIL_TO", EmailTo),
                                    new SQLiteParameter("@EXPORT_MODE", ExportMode),
                                    new SQLiteParameter("@ID", ID)
                                });
            }

            return ID;
        }

        /// <summary>
        /// Removes only the table row and only for a saved task; ScheduledTask and ID are left
        /// unchanged.
        /// </summary>
        public void Delete(DBHelper dbEngine)
        {
            if (ID > -1)
            {
                dbEngine.DeleteObject(
                        TABLE_NAME,
                        new SQLiteParameter[]
                        {
                            new SQLiteParameter("@ID", ID)
                        });
            }
        }
        #endregion
    }
}
