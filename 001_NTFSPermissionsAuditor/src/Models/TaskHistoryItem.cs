/*
 * Records one run of a task: its start and end times, the user and machine, the export path, the
 * email recipient and any errors. The toolkit generates a change-notifying property for each
 * private field.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;

namespace NTFSPermissionsAuditor.Models
{
    public partial class TaskHistoryItem: ObservableObject
    {
        [ObservableProperty]
        private int id;
        /// <summary>
        /// Key of the owning task; the ForeignKey attribute below names TaskId, the property
        /// generated from this field.
        /// </summary>
        [ObservableProperty]
        private int taskId;
        [ObservableProperty]
        [ForeignKey("TaskId")]
        private Task task;
        [ObservableProperty]
        private DateTime startTime;
        [ObservableProperty]
        private DateTime endTime;
        [ObservableProperty]
        private string emailSentTo;
        [ObservableProperty]
        private string auditExportedPath;
        [ObservableProperty]
        private string username;
        [ObservableProperty]
        private string machineName;
        [ObservableProperty]
        private string errors;

    }
}
