/*
 * Stores one user setting as a database row keyed by an Option value. The value is kept as
 * nullable text, and callers convert it to the type they need.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace NTFSPermissionsAuditor.Models
{
    /// <summary>
    /// One user setting (key/value) stored in database
    /// </summary>
    public class UserSetting
    {
        /// <summary>
        /// Setting keys. The numbers are stored in database: never change or reuse them.
        /// </summary>
        public enum Option
        {
            LastUsedProfileId = 1,
            AutoSaveToDB = 2,
            MaxInlineGroupMemberExpansion = 3,
            OldDbMigrateState = 4,
            GetGroupEmptyStatus = 5,
            AutoCheckForUpdates = 6,
            ExportExcludeEmptyMetadataFields = 7,
            LastLicenseReminderDismissed = 8,
            LicenseDismissCount = 9,
            ExportExcludeMembersFromMain = 10,
            ExportIncludeMetadata = 11,
            ExportIncludeMembers = 12,
            ImproveExportPerformance = 13,
            ExportIncludeCellBorders = 14,
            ExportSplitByTopFolder = 15,
            HideNIS2Features = 16,
            ExportColumnSettings = 17,
            CustomEmailBodyText = 18,
            SMTPServerName = 19,
            SMTPServerPort = 20,
            SMTPEmailFrom = 21,
            SMTPDefaultEmail = 22,
            SMTPUseSSL = 23,
            SMTPUserName = 24,
            LicenseKey = 25,
            FreeKey = 26
        }

        /// <summary>
        /// The key is the Option number itself and the database does not generate it. Each option
        /// therefore has at most one row, and its row id is the enum value; for example,
        /// LastUsedProfileId is row 1.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public Option Id { get; set; }

        public string? Value { get; set; }
    }
}
