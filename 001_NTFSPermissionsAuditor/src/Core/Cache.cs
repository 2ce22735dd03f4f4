/*
 * Holds shared lookup state: accounts keyed by SID string, domain controller details and
 * per-server credential flags in concurrent dictionaries, plus a row-Id-to-SID map that
 * AccountData.LoadAsync uses to link group members.
 */
using System.Collections.Concurrent;
using NTFSPermissionsAuditor.Utils;

namespace NTFSPermissionsAuditor.Core
{
    public class Cache
    {
        public ConcurrentDictionary<String, AccountData> AccountDataCache;
        public ConcurrentDictionary<String, WindowsAPI.DOMAIN_CONTROLLER_INFO> DCInfoCache;
        //<Server Name , bool indicating weather an alternative credential was used in place of impersonation>
        public ConcurrentDictionary<string, bool> AlternativeServerCredentialCache;
        /// <summary>
        /// Unlike the other maps this one is not concurrent, and Add throws on a repeated Id.
        /// </summary>
        public Dictionary<int, string> AccountDataIDMapping;

        public Cache()
        {
            AccountDataCache = new ConcurrentDictionary<String, AccountData>();
            AccountDataIDMapping = new Dictionary<int, String>();
            DCInfoCache = new ConcurrentDictionary<string, WindowsAPI.DOMAIN_CONTROLLER_INFO>();
            AlternativeServerCredentialCache = new ConcurrentDictionary<string, bool>();
        }

        public void ClearCache()
        {
            // Empties each account's ChildFolders before the accounts themselves are dropped.
            foreach(AccountData accountData in AccountDataCache.Values)
            {
                accountData.ChildFolders.Clear();
            }

            AccountDataCache.Clear();

            DCInfoCache.Clear();

            AlternativeServerCredentialCache.Clear();
        }
    }
}
