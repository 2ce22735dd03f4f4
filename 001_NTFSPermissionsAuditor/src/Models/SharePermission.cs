/*
 * Holds one allow or deny entry from a shared folder's share-level permissions, and exposes it to
 * views through observable properties generated from its fields. An entry is built either directly
 * from an account and a level, or from a stored database row whose account is resolved through the
 * loaded report's cache. AccountName, AccessText and AllowText turn it into display text; any
 * level other than FullControl or Change shows as Read.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using NTFSPermissionsAuditor.Core;

namespace NTFSPermissionsAuditor.Models
{
    /// <summary>
    /// Share-level (SMB) permission entry of a shared root folder
    /// </summary>
    public partial class SharePermission : ObservableObject
    {
        [ObservableProperty] private int id;
        public int ReportId { get; set; }
        [ObservableProperty] private int accountDataId;
        [ObservableProperty] private AccountData accountData;
        [ObservableProperty] private SharePermissionLevel accessLevel;
        [ObservableProperty] private bool allow;

        public SharePermission() { }

        public SharePermission(AccountData account, SharePermissionLevel level, bool allow)
        {
            AccountData = account;
            AccessLevel = level;
            Allow = allow;
        }

        /// <summary>
        /// Creates the entry from a database row; the account is taken from the cache of the loaded report.
        /// </summary>
        public SharePermission(object id, object accountDataId, object accessLevel, object allow, Cache cache)
        {
            Id = Convert.ToInt32(id);
            AccountDataId = Convert.ToInt32(accountDataId);
            // The row stores only the account's id. The cache maps that id to a SID string, which
            // then keys the account cache, so both cache maps must already hold this report's
            // accounts.
            string sidValue = cache.AccountDataIDMapping[AccountDataId];
            AccountData = cache.AccountDataCache[sidValue];
            AccessLevel = (SharePermissionLevel)Convert.ToInt32(accessLevel);
            Allow = Convert.ToBoolean(allow);
        }

        public string AccountName => AccountData?.AccountName;

        public string AccessText => AccessLevel switch
        {
            SharePermissionLevel.FullControl => "Full Control",
            SharePermissionLevel.Change => "Change",
            _ => "Read"
        };

        public string AllowText => Allow ? "Allow" : "Deny";
    }
}
