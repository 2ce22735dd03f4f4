using Microsoft.Extensions.Logging;
using NTFSPermissionsAuditor.Filters;
using NTFSPermissionsAuditor.Models;
using System.Collections.Generic;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Windows;
using static NTFSPermissionsAuditor.Filters.FilterItem;

namespace NTFSPermissionsAuditor.Core
{
    public class PrincipalViewGenerator
    {
        private readonly ILogger<PrincipalViewGenerator> _log;
        private Report selectedReport;

        public PrincipalViewGenerator(ILogger<PrincipalViewGenerator> logger)
        {
            _log = logger;
        }

        /// <summary>
        /// Generate account view async
        /// </summary>
        /// <param name="SelectedReport"></param>
        /// <returns>List AccountData</returns>
        public async Task<List<AccountData>> PreparePrincipalView(Report SelectedReport)
        {
            selectedReport = SelectedReport;

            return await Task.Run(() =>
            {
                List<AccountData> resultList = new List<AccountData>();
                Dictionary<string, AccountData>? resultDictionary = null;

                try
                {
                    resultDictionary = new Dictionary<string, AccountData>();

                    foreach (Folder rootFolder in SelectedReport.FolderTree)
                    {
                        ProcessPrincipalView(rootFolder, resultDictionary, true);
                    }

                    // Get the final result list
                    resultList.AddRange(resultDictionary.Values);
                    resultList.Sort();
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Failed to prepare Account view.");
                }
                finally
                {
                    resultDictionary?.Clear();
                    resultDictionary = null;
                }

                return resultList;
            });
        }

        /// <summary>
        /// Adds to the AccountData.ChildFolders list the folders where it has permissions
        /// If the cached AccountData does not exist, the account is skipped. This can happen
        /// if an account is still listed in the permissions list, but deleted in the AD or local
        /// </summary>
        /// <param name="rootFolder">The folder to process, including its child folders</param>
        /// <param name="resultDictionary">The dictionary that will store the account data</param>
        private void ProcessPrincipalView(Folder rootFolder, Dictionary<string, AccountData> resultDictionary, bool filterResults = false)
        {
            // Process every permission entry for a root folder
            foreach (Permission permission in rootFolder.FolderPermissions)
            {
                if (filterResults)
                {
                    if (permission.FilterState != FilterStates.DoesNotMatch)
                    {
                        if (permission.FilterState != FilterStates.ChildMemberMeetFilterConditions)
                        {
                            ProcessAccountData(permission, rootFolder, resultDictionary);
                        }
                        foreach (Permission memberPermission in permission.GroupMemberPermissions)
                        {
                            if (memberPermission.FilterState != FilterStates.DoesNotMatch)
                            {
                                ProcessAccountData(memberPermission, rootFolder, resultDictionary);
                            }
                        }
                    }
                }
                else
                {
                    ProcessAccountData(permission, rootFolder, resultDictionary);
                    foreach (Permission memberPermission in permission.GroupMemberPermissions)
                    {
                        ProcessAccountData(memberPermission, rootFolder, resultDictionary);
                    }
                }
            }

            foreach (Folder childFolder in rootFolder.ChildFolders)
            {
                ProcessPrincipalView(childFolder, resultDictionary, filterResults);
            }
        }

        /// <summary>
        /// Adds to the list the AccountData
        /// </summary>
        /// <param name="perm">Permission entry to add</param>
        /// <param name="rootFolder">The folder where it has permissions</param>
        /// <param name="resultDictionary">Where the AccountData will be stored</param>
        private void ProcessAccountData(Permission perm, Folder rootFolder, Dictionary<string, AccountData> resultDictionary)
        {
            if (resultDictionary.ContainsKey(perm.SidString))
            {
                resultDictionary[perm.SidString].ChildFolders.Add(new FolderLight(rootFolder, perm));
            }
            else
            {
                AccountData? ac = null;

                if (selectedReport._cache.AccountDataCache.TryGetValue(perm.SidString, out ac))
                {
                    resultDictionary.Add(perm.SidString, ac);
                    ac.ChildFolders.Clear(); // the cached account may still hold the folders of an earlier account view
                    resultDictionary[perm.SidString].ChildFolders.Add(new FolderLight(rootFolder, perm));
                }
                else
                {
                    //This should not happen, because the account was already searched and should be added at the previous step
                    _log.LogInformation($"Could not find SID {perm.SidString} in cache.");
                }
            }
        }
    }
}
