/*
 * Persists user preferences as text rows in the UserSettings table of a SQLite Entity Framework
 * Core context, keyed by UserSetting.Option. Most properties read through ReadValue, which returns
 * null for a missing row, and convert the text with their own default. They write through
 * WriteValue, which inserts or updates the row and saves at once. The two license-reminder
 * properties repeat that insert-or-update inline. The SMTP password alone lives in the Windows
 * Credential Manager instead. The constructor and the MaxInlineGroupMemberExpansion setter also
 * copy the expansion limit into the static Permission.MaxInlineMemberExpansion.
 */
using NTFSPermissionsAuditor.Database;
using NTFSPermissionsAuditor.Models;
using System;
using System.Linq;
using AdysTech.CredentialManager;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace NTFSPermissionsAuditor.Utils
{
    public class UserSettingsHelper
    {
        /// <summary>
        /// A single context is used for every read and write; because each setter saves
        /// immediately, callers never call SaveChanges themselves.
        /// </summary>
        private readonly SQLiteDbContext _db;
        private readonly ILogger<UserSettingsHelper> _log;
        public const string DTFormat = "yyyyMMddHHmmss";

        public UserSettingsHelper(ILogger<UserSettingsHelper> log, SQLiteDbContext dBContext)
        {
            _log = log;
            _db = dBContext;
            // push the persisted inline-expansion limit into the perm-count
            // computation domain. A corrupt or missing setting must not prevent
            // startup - fall back to the hard-coded default
            try
            {
                // Reading this getter queries the database, so a failed query lands in the catch
                // and leaves Permission.MaxInlineMemberExpansion unchanged.
                Permission.MaxInlineMemberExpansion = MaxInlineGroupMemberExpansion;
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Could not read the inline group member expansion limit at startup, using the default.");
            }
        }

        public int LastUsedProfileId
        {
            get
            {
                var val = ReadValue(UserSetting.Option.LastUsedProfileId);

                // A missing row gives 0, and non-numeric text makes Convert.ToInt32 throw.
                return string.IsNullOrEmpty(val) ? 0 : Convert.ToInt32(val);
            }
            set
            {
                WriteValue(UserSetting.Option.LastUsedProfileId, value.ToString());
            }
        }

        public bool AutoSaveReports
        {
            get
            {
                var val = ReadValue(UserSetting.Option.AutoSaveToDB);

                // When there is no row, auto-save is on. Values are stored through bool.ToString
                // as "True"/"False", and any other text makes bool.Parse throw.
                return string.IsNullOrEmpty(val) ? true : bool.Parse(val);
            }
            set
            {
                WriteValue(UserSetting.Option.AutoSaveToDB, value.ToString());
            }
        }
        public int MaxInlineGroupMemberExpansion
        {
            get
            {
                var val = ReadValue(UserSetting.Option.MaxInlineGroupMemberExpansion);

                // Missing, non-numeric or negative values all give 1000; for example, "-5" gives
                // 1000, "250" gives 250 and "0" gives 0.
                return string.IsNullOrEmpty(val) || !int.TryParse(val, out int parsed) || parsed < 0
                    ? 1000
                    : parsed;
            }
            set
            {
                WriteValue(UserSetting.Option.MaxInlineGroupMemberExpansion, value.ToString());
                // keep the per-permission cap in sync with the persisted preference
                Permission.MaxInlineMemberExpansion = value;
            }
        }
        /// <summary>
        /// Null means the value has not been loaded yet; the first read of
        /// GetGroupEmptyStatusCached fills it from the database, and later reads reuse it for the
        /// life of this instance.
        /// </summary>
        private bool? getGroupEmptyStatusCached;
        public bool GetGroupEmptyStatusCached { get {
                if(getGroupEmptyStatusCached == null)
                {
                    getGroupEmptyStatusCached = GetGroupEmptyStatus;
                   
                }
                return getGroupEmptyStatusCached ?? false;
            } }
        public DbMigrateStates OldDbMigrateState
        {
            get
            {
                var val = ReadValue(UserSetting.Option.OldDbMigrateState);

                // Enum.TryParse accepts either a member name or numeric text; anything unparseable
                // maps to None, just like a missing row.
                return string.IsNullOrEmpty(val) ? DbMigrateStates.None : (Enum.TryParse<DbMigrateStates>(val, out var state) ? state : DbMigrateStates.None);
            }
            set
            {
                WriteValue(UserSetting.Option.OldDbMigrateState, value.ToString());
            }
        }
        public bool GetGroupEmptyStatus
        {
            get
            {
                var val = ReadValue(UserSetting.Option.GetGroupEmptyStatus);

                return string.IsNullOrEmpty(val) ? false : bool.Parse(val);
            }
            set
            {
                WriteValue(UserSetting.Option.GetGroupEmptyStatus, value.ToString());
                // Clearing the cache makes the next GetGroupEmptyStatusCached read reload the
                // value that was just written.
                getGroupEmptyStatusCached = null;
            }
        }
        public bool AutoUpdateCheck
        {
            get
            {
                var val = ReadValue(UserSetting.Option.AutoCheckForUpdates);

                // The value is stored as "1" or "0". An empty or missing value means checking is
                // on, and any other text means off.
                return string.IsNullOrEmpty(val) ? true : val == "1" ? true : false;
            }
            set
            {
                WriteValue(UserSetting.Option.AutoCheckForUpdates, value ? "1" : "0");
            }
        }

        public bool ExportExcludeEmptyMetadataFields
        {
            get
            {
                var val = ReadValue(UserSetting.Option.ExportExcludeEmptyMetadataFields);

                return string.IsNullOrEmpty(val) ? true : bool.Parse(val);
            }
            set
            {
                WriteValue(UserSetting.Option.ExportExcludeEmptyMetadataFields, value.ToString());
            }
        }

        // Last time the overdue-license reminder was dismissed.
        public DateTime LastLicenseReminderDismissed
        {
            get
            {
                // This property queries the table directly instead of using ReadValue. Missing,
                // blank or unparseable text all give DateTime.MinValue, which sorts before any
                // real dismissal time.
                var setting = _db.UserSettings.FirstOrDefault(x => x.Id == UserSetting.Option.LastLicenseReminderDismissed);
                if (setting == null || string.IsNullOrWhiteSpace(setting.Value))
                {
                    return DateTime.MinValue;
                }
                return DateTime.TryParse(setting.Value, out var dt) ? dt : DateTime.MinValue;
            }
            set
            {
                var setting = _db.UserSettings.FirstOrDefault(x => x.Id == UserSetting.Option.LastLicenseReminderDismissed);
                if (setting == null)
                {
                    // The value is written with DateTime.ToString in the current culture, so
                    // DateTime.TryParse in the getter reads it back only under a compatible
                    // culture.
                    _db.UserSettings.Add(new UserSetting { Id = UserSetting.Option.LastLicenseReminderDismissed, Value = value.ToString() });
                }
                else
                {
                    setting.Value = value.ToString();
                }
                _db.SaveChanges();
            }
        }

        // Counts how many times the overdue-license reminder has been dismissed.
        public int LicenseDismissCount
        {
            get
            {
                // Missing, blank or non-numeric text all read as 0, so the first increment stores
                // 1.
                var setting = _db.UserSettings.FirstOrDefault(x => x.Id == UserSetting.Option.LicenseDismissCount);
                if (setting == null || string.IsNullOrWhiteSpace(setting.Value))
                {
                    return 0;
                }
                return int.TryParse(setting.Value, out var count) ? count : 0;
            }
            set
            {
                // This uses the same insert-or-update as WriteValue, saving straight away.
                var setting = _db.UserSettings.FirstOrDefault(x => x.Id == UserSetting.Option.LicenseDismissCount);
                if (setting == null)
                {
                    _db.UserSettings.Add(new UserSetting { Id = UserSetting.Option.LicenseDismissCount, Value = value.ToString() });
                }
                else
                {
                    setting.Value = value.ToString();
                }
                _db.SaveChanges();
            }
        }

        public bool ExportExcludeMembersFromMain
        {
            get
            {
                var val = ReadValue(UserSetting.Option.ExportExcludeMembersFromMain);

                return string.IsNullOrEmpty(val) ? false : bool.Parse(val);
            }
            set
            {
                WriteValue(UserSetting.Option.ExportExcludeMembersFromMain, value.ToString());
            }
        }

        public bool ExportIncludeMetadata
        {
            get
            {
                var val = ReadValue(UserSetting.Option.ExportIncludeMetadata);

                return string.IsNullOrEmpty(val) ? true : bool.Parse(val);
            }
            set
            {
                WriteValue(UserSetting.Option.ExportIncludeMetadata, value.ToString());
            }
        }

        public bool ExportIncludeMembers
        {
            get
            {
                var val = ReadValue(UserSetting.Option.ExportIncludeMembers);

                return string.IsNullOrEmpty(val) ? true : bool.Parse(val);
            }
            set
            {
                WriteValue(UserSetting.Option.ExportIncludeMembers, value.ToString());
            }
        }

        public bool ImproveExportPerformance
        {
            get
            {
                var val = ReadValue(UserSetting.Option.ImproveExportPerformance);

                return string.IsNullOrEmpty(val) ? false : bool.Parse(val);
            }
            set
            {
                WriteValue(UserSetting.Option.ImproveExportPerformance, value.ToString());
            }
        }

        public bool ExportIncludeCellBorders
        {
            get
            {
                var val = ReadValue(UserSetting.Option.ExportIncludeCellBorders);

                return string.IsNullOrEmpty(val) ? false : bool.Parse(val);
            }
            set
            {
                WriteValue(UserSetting.Option.ExportIncludeCellBorders, value.ToString());
            }
        }

        public bool ExportSplitByTopFolder
        {
            get
            {
                var val = ReadValue(UserSetting.Option.ExportSplitByTopFolder);

                return string.IsNullOrEmpty(val) ? false : bool.Parse(val);
            }
            set
            {
                WriteValue(UserSetting.Option.ExportSplitByTopFolder, value.ToString());
            }
        }

        public bool HideNIS2Features
        {
            get
            {
                var val = ReadValue(UserSetting.Option.HideNIS2Features);

                // NIS2 features stay hidden unless "False" has been stored.
                return string.IsNullOrEmpty(val) ? true : bool.Parse(val);
            }
            set
            {
                WriteValue(UserSetting.Option.HideNIS2Features, value.ToString());
            }
        }

        public string ExportColumnSettings
        {
            get
            {
                // This returns null when the setting was never saved, as do the other string
                // properties below.
                return ReadValue(UserSetting.Option.ExportColumnSettings);
            }
            set
            {
                WriteValue(UserSetting.Option.ExportColumnSettings, value);
            }
        }

        public string CustomEmailBodyText
        {
            get
            {
                return ReadValue(UserSetting.Option.CustomEmailBodyText);
            }
            set
            {
                WriteValue(UserSetting.Option.CustomEmailBodyText, value);
            }
        }

        public string SMTPServer
        {
            get
            {
                return ReadValue(UserSetting.Option.SMTPServerName);
            }
            set
            {
                WriteValue(UserSetting.Option.SMTPServerName, value);
            }
        }

        public string SMTPServerPort
        {
            get
            {
                return ReadValue(UserSetting.Option.SMTPServerPort);
            }
            set
            {
                WriteValue(UserSetting.Option.SMTPServerPort, value);
            }
        }

        public string SMTPEmailFrom
        {
            get
            {
                return ReadValue(UserSetting.Option.SMTPEmailFrom);
            }
            set
            {
                WriteValue(UserSetting.Option.SMTPEmailFrom, value);
            }
        }

        public string SMTPDefaultEmailRecipient
        {
            get
            {
                return ReadValue(UserSetting.Option.SMTPDefaultEmail);
            }
            set
            {
                WriteValue(UserSetting.Option.SMTPDefaultEmail, value);
            }
        }

        public bool SMTPServerUseSSL
        {
            get
            {
                var val = ReadValue(UserSetting.Option.SMTPUseSSL);

                // This uses the same "1"/"0" encoding as AutoUpdateCheck, except that an empty
                // value means SSL is off.
                return string.IsNullOrEmpty(val) ? false : (val == "1" ? true : false);
            }
            set
            {
                WriteValue(UserSetting.Option.SMTPUseSSL, value ? "1" : "0");
            }
        }

        public bool HaveValidEmailSettings()
        {
            // Only the presence of the values is checked; the port text is parsed as a number
            // later, in GetEmailSettings.
            return !string.IsNullOrEmpty(SMTPServer) && !string.IsNullOrEmpty(SMTPServerPort) && !string.IsNullOrEmpty(SMTPEmailFrom);
        }

        public string SMTPUserName
        {
            get
            {
                return ReadValue(UserSetting.Option.SMTPUserName);
            }
            set
            {
                WriteValue(UserSetting.Option.SMTPUserName, value);
            }
        }

        public string SMTPUserPass
        {
            get
            {
                // The credential is looked up under a fixed generic target name; when none is
                // found, an empty string is returned rather than null.
                var cred = CredentialManager.GetCredentials("NTFSPermissionsAuditor:SMTP", CredentialType.Generic);
                if (cred != null)
                {
                    return cred.Password;
                }
                return string.Empty;
            }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    // The saved credential records the current SMTPUserName, so when both change,
                    // set the user name first.
                    var cred = new System.Net.NetworkCredential(SMTPUserName, value);
                    CredentialManager.SaveCredentials("NTFSPermissionsAuditor:SMTP", cred, CredentialType.Generic, false, Persistence.LocalMachine);
                }
                else
                {
                    try
                    {
                        // An empty or null value deletes the stored credential; any failure is
                        // logged and the setter returns normally.
                        CredentialManager.RemoveCredentials("NTFSPermissionsAuditor:SMTP", CredentialType.Generic);
                    }
                    catch (Exception ex)
                    {
                        _log.LogError(ex, "Failed to delete SMTP password");
                    }
                }
            }
        }

        public EmailHelper.EmailSettings GetEmailSettings()
        {
            var ret = new EmailHelper.EmailSettings();

            try
            {
                ret.SMTPAddress = SMTPServer;
                // int.Parse throws on an empty or non-numeric port. The catch then returns ret
                // with only SMTPAddress set and the fields below left at their defaults.
                ret.Port = int.Parse(SMTPServerPort);
                ret.SSL = SMTPServerUseSSL;
                ret.Username = SMTPUserName;
                ret.Password = SMTPUserPass;
                ret.FromEmail = SMTPEmailFrom;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Unexpected error while reading email settings.");
            }

            return ret;
        }

        private void WriteValue(UserSetting.Option key, string value)
        {
            // Each call runs its own query and SaveChanges: a new key is inserted and an existing
            // one is overwritten, so duplicate rows are never added by this path.
            var dbItem = _db.UserSettings.FirstOrDefault(x => x.Id == key);
            if (dbItem == null)
            {
                _db.UserSettings.Add(new UserSetting() { Id = key, Value = value });
                _db.SaveChanges();
            }
            else
            {
                dbItem.Value = value;
                _db.SaveChanges();
            }
        }

        private string ReadValue(UserSetting.Option key)
        {
            // This returns null both for a missing row and for a row whose Value is null; the
            // getters above treat either one as empty.
            var dbItem = _db.UserSettings.FirstOrDefault(x => x.Id == key);
            if (dbItem == null)
            {
                return null;
            }
            return dbItem.Value;
        }
    }
}
