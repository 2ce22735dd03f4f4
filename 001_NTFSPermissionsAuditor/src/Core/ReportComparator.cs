using Microsoft.Extensions.Logging;
using NTFSPermissionsAuditor.Filters;
using NTFSPermissionsAuditor.Models;
using System.Linq;
using Task = System.Threading.Tasks.Task;

namespace NTFSPermissionsAuditor.Core
{
    public class ReportComparator
    {
        private readonly ILogger<ReportComparator> _log;
        PermissionComparer permissionComparer = new PermissionComparer();

        public ReportComparator(ILogger<ReportComparator> logger)
        {
            _log = logger;
        }

        /// <summary>
        /// Compares 2 reports and returns the changes
        /// </summary>
        /// <param name="oldReport">The current report</param>
        /// <param name="newReport">The new report to comapre to the current one</param>
        /// <returns>The changes in the new report</returns>
        public List<ReportChanges> Compare(Report oldReport, Report newReport)
        {
            List<ReportChanges> changes = new List<ReportChanges>();

            foreach (Folder oldFolder in oldReport.FolderTree)
            {
                foreach (Folder newFolder in newReport.FolderTree)
                {
                    if (oldFolder.Path.Equals(newFolder.Path, StringComparison.InvariantCultureIgnoreCase))
                    {
                        CompareFolders(oldFolder, newFolder, changes);
                        _log.LogInformation($"Root folder found. Start compare old {oldFolder.Path} to new {newFolder.Path}");
                    }
                }
            }

            return changes;
        }

        /// <summary>
        /// An async that compares 2 reports and returns the changes
        /// </summary>
        /// <param name="oldReport">The current report</param>
        /// <param name="newReport">The new report to comapre to the current one</param>
        /// <returns>The changes in the new report</returns>
        public async Task<List<ReportChanges>> CompareAsync(Report oldReport, Report newReport)
        {
            return await Task.Run(() =>
            {
                List<ReportChanges> changes = new List<ReportChanges>();

                // Double-check for null reports
                if (oldReport?.FolderTree == null || newReport?.FolderTree == null)
                {
                    _log.LogError("FolderTree is null in one of the reports during comparison.");
                    return changes; // Return empty list to prevent exceptions
                }

                foreach (Folder oldFolder in oldReport.FolderTree)
                {
                    if (oldFolder == null)
                    {
                        _log.LogError("Encountered null folder in oldReport.FolderTree. Skipping...");
                        continue;
                    }

                    foreach (Folder newFolder in newReport.FolderTree)
                    {
                        if (newFolder == null)
                        {
                            _log.LogError("Encountered null folder in newReport.FolderTree. Skipping...");
                            continue;
                        }

                        // Check for empty or null Paths
                        if (string.IsNullOrEmpty(oldFolder.Path) || string.IsNullOrEmpty(newFolder.Path))
                        {
                            _log.LogError("Encountered null folder.path. Skipping...");
                            continue;
                        }

                        if (oldFolder.Path.Equals(newFolder.Path, StringComparison.InvariantCultureIgnoreCase))
                        {
                            try
                            {
                                CompareFolders(oldFolder, newFolder, changes);
                                _log.LogInformation($"Root folder found. Start compare old {oldFolder.Path} to new {newFolder.Path}");
                            }
                            catch (Exception ex)
                            {
                                _log.LogError(ex, $"Error while comparing folders {oldFolder.Path} and {newFolder.Path}.");
                            }
                        }
                    }
                }

                return changes;
            });
        }

        /// <summary>
        /// Comapres 2 foders
        /// </summary>
        /// <param name="oldFolder">The old folder to compare</param>
        /// <param name="newFolder">The new folder to compare</param>
        /// <param name="reportChanges">The list where the changes will be added</param>
        private void CompareFolders(Folder oldFolder, Folder newFolder, List<ReportChanges> reportChanges)
        {
            _log.LogInformation($"Comparing old {oldFolder.Path} ({oldFolder.Type.ToString()}) to new {newFolder.Path}");
            if (oldFolder.Type != Folder.FolderType.Complete && oldFolder.Type != Folder.FolderType.AccessDenied)
            {
                //Do not compare unfinished folders
                return;
            }

            //Compare the folder attributes
            if (!String.Equals(oldFolder.Owner, newFolder.Owner, StringComparison.InvariantCultureIgnoreCase))
            {
                //Changed folder owner to
                reportChanges.Add(new ReportChanges(ReportChanges.ChangeType.FolderOwnerChanged, oldFolder.Path, $"Owner changed from {oldFolder.Owner} to {newFolder.Owner}"));
            }

            if (oldFolder.Inherited != newFolder.Inherited)
            {
                //Changed folder inheritance
                reportChanges.Add(new ReportChanges(ReportChanges.ChangeType.FolderInheritanceChanged, oldFolder.Path, $"Inheritance changed from {oldFolder.Inherited} to {newFolder.Inherited}"));
            }

            if (oldFolder.Modified != newFolder.Modified)
            {
                //Changed folder modification date
                reportChanges.Add(new ReportChanges(ReportChanges.ChangeType.FolderModifiedChanged, oldFolder.Path, $"Modified changed from {oldFolder.Modified} to {newFolder.Modified}"));
            }

            //Find new, deleted or changed permissions
            foreach (Permission oldPerm in oldFolder.FolderPermissions)
            {
                bool found = false;

                foreach (Permission newPerm in newFolder.FolderPermissions)
                {
                    //Compare by SID, type, inheritance, scope and rights
                    if (oldPerm.SidString.Equals(newPerm.SidString, StringComparison.InvariantCultureIgnoreCase)
                        && oldPerm.Allow == newPerm.Allow
                        && oldPerm.IsInherited == newPerm.IsInherited
                        && oldPerm.AppliesTo == newPerm.AppliesTo
                        && oldPerm.PermissionRights == newPerm.PermissionRights)
                    {
                        found = true;

                        #region Compare group members
                        //Find new and deleted group members
                        foreach (Permission deleted in oldPerm.GroupMemberPermissions.Except(newPerm.GroupMemberPermissions, permissionComparer))
                        {
                            reportChanges.Add(new ReportChanges(ReportChanges.ChangeType.GroupMemberDeleted, oldFolder.Path, $"Group member {deleted.DisplayName} removed from {oldPerm.DisplayName}"));
                        }

                        foreach (Permission added in newPerm.GroupMemberPermissions.Except(oldPerm.GroupMemberPermissions, permissionComparer))
                        {
                            string parentGoupName = (!string.IsNullOrEmpty(added.ParentGroupName) && !(added.ParentGroupName.Equals("N/A")) ? added.ParentGroupName : newPerm.DisplayName);

                            reportChanges.Add(new ReportChanges(ReportChanges.ChangeType.GroupMemberAdded, oldFolder.Path, $"Group member {added.DisplayName} added to {parentGoupName}"));
                        }
                        #endregion

                        break; //Finish compare for this permission, since found the same permission
                    }
                }

                if (!found)
                {
                    //Permission was not found, it was deleted
                    var change = new ReportChanges(ReportChanges.ChangeType.PermissionDeleted, oldFolder.Path, $"Removed permission - {oldPerm.DisplayName} {oldPerm.AllowText} {oldPerm.BasicPermissions} {oldPerm.AppliesToText}");
                    
                    if (IsCriticalPermission(change))
                    {
                        change.Changes = "[NIS2 CRITICAL] " + change.Changes;
                    }
                    
                    reportChanges.Add(change);
                }
            }

            //Find new, deleted or changed sub-folders (recursion)
            foreach (Folder oldSubFolder in oldFolder.ChildFolders)
            {
                bool found = false;
                Folder? foundFolder = null;

                foreach (Folder newSubFolder in newFolder.ChildFolders)
                {
                    if (oldSubFolder.Name.Equals(newSubFolder.Name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        found = true;
                        foundFolder = newSubFolder;
                        break;
                    }
                }

                if (!found)
                {
                    //Folder was not found, it was deleted
                    reportChanges.Add(new ReportChanges(ReportChanges.ChangeType.FolderDeleted, oldSubFolder.Path, $"Directory removed"));
                }
                else
                {
                    //Found the directory in the new report. Compare it
                    CompareFolders(oldSubFolder, foundFolder, reportChanges);
                }
            }

            //Find new permissions (permissions that were no found in the old folder)
            foreach (Permission newPerm in newFolder.FolderPermissions)
            {
                bool found = false;

                foreach (Permission oldPerm in oldFolder.FolderPermissions)
                {
                    if (oldPerm.SidString.Equals(newPerm.SidString, StringComparison.InvariantCultureIgnoreCase)
                        && oldPerm.Allow == newPerm.Allow
                        && oldPerm.IsInherited == newPerm.IsInherited
                        && oldPerm.AppliesTo == newPerm.AppliesTo
                        && oldPerm.PermissionRights == newPerm.PermissionRights)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    //Permission was not found, it is new
                    var change = new ReportChanges(ReportChanges.ChangeType.PermissionNew, newFolder.Path, $"New permission - {newPerm.DisplayName} {newPerm.AllowText} {newPerm.BasicPermissions} {newPerm.AppliesToText}");
                    
                    if (IsCriticalPermission(change))
                    {
                        change.Changes = "[NIS2 CRITICAL] " + change.Changes;
                    }
                    
                    reportChanges.Add(change);
                }
            }

            //Find new folders
            foreach (Folder newSubFolder in newFolder.ChildFolders)
            {
                bool found = false;

                foreach (Folder oldSubFolder in oldFolder.ChildFolders)
                {
                    if (newSubFolder.Name.Equals(oldSubFolder.Name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    //Folder was not found, it is new
                    reportChanges.Add(new ReportChanges(ReportChanges.ChangeType.FolderNew, newSubFolder.Path, $"Directory added"));
                    foreach (Permission newPerm in newSubFolder.FolderPermissions)
                    {
                        reportChanges.Add(new ReportChanges(ReportChanges.ChangeType.PermissionInitial, newSubFolder.Path, $"Initial permission - {newPerm.DisplayName} {newPerm.AllowText} {newPerm.BasicPermissions} {newPerm.AppliesToText}"));
                    }
                }
            }
        }

        /// <summary>
        /// Identifies if a permission change is critical for NIS2 compliance
        /// </summary>
        /// <param name="change">The permission change to evaluate</param>
        /// <returns>True if the change is critical</returns>
        private bool IsCriticalPermission(ReportChanges change)
        {
            // Check for Full Control
            if (change.Changes.Contains("Full Control"))
                return true;
            
            // Check for overly broad groups
            if (change.Changes.Contains("Everyone") || 
                change.Changes.Contains("Authenticated Users") ||
                change.Changes.Contains("ANONYMOUS LOGON"))
                return true;
            
            // Check for sensitive folders
            string[] sensitiveFolders = { "\\finance\\", "\\hr\\", "\\admin\\", "\\backup\\", "\\security\\", "\\confidential\\", "\\management\\" };
            if (sensitiveFolders.Any(folder => (change.FolderPath.ToLower() + "\\").Contains(folder)))
                return true;
            
            // Check for external accounts
            if (change.Changes.Contains("@") && !change.Changes.Contains($"@{Environment.UserDomainName}"))
                return true;
            
            // Check for service accounts
            if (change.Changes.Contains("svc_") || change.Changes.Contains("service"))
                return true;
                
            return false;
        }
    }
}
