/*
 * Audits NTFS permissions for a directory tree and resolves the account behind every access rule,
 * either against the local or share machine or against Active Directory. AuditRootDirectory
 * connects alternative credentials, audits the root folder and its share ACL, and then
 * AuditSubDirectories walks the tree depth-first with a stack, auditing children one by one or in
 * parallel. Each folder's rules pass through GetPermissionItems into GetAccountData.
 * GetAccountData keeps one AccountData per SID in the report's cache and coordinates threads
 * through a per-account lock with Monitor.Wait and PulseAll. In streaming mode folders are written
 * to the report as they are found; otherwise the whole tree stays in memory and the profile
 * filters run once at the end.
 */
using Alphaleonis.Win32.Filesystem;
using Microsoft.Extensions.Logging;
using NTFSPermissionsAuditor.Models;
using NTFSPermissionsAuditor.Utils;
using Task = System.Threading.Tasks.Task;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static System.Collections.Specialized.BitVector32;
using static NTFSPermissionsAuditor.Utils.WindowsAPI;

namespace NTFSPermissionsAuditor.Core
{
    /// <summary>
    /// Holds the state for an audit run. AuditRootDirectory sets the share server, the credential
    /// path and the filter groups, and the lookup helpers then read them from worker threads.
    /// Account, domain controller and credential caches live in SelectedReport._cache, so they are
    /// shared by every Generator that uses the same report.
    /// </summary>
    public class Generator
    {
        private readonly ILogger _log;

        /// <summary>
        /// Read only for GetGroupEmptyStatusCached, which decides whether a group's emptiness is
        /// queried when its members are not being loaded.
        /// </summary>
        private readonly UserSettingsHelper _settings;
        /// <summary>
        /// Set by AuditRootDirectory from PathUtils.GetShareServer. When it is non-empty, SID name
        /// lookups, the machine PrincipalContext and the domain controller lookups are all directed
        /// at this machine, and alternative credentials connect to its IPC$ share.
        /// </summary>
        private string shareServer;
        /// <summary>
        /// Stays null when alternative credentials are off or no path applies, and
        /// SetServerCredentials resets it on every call.
        /// </summary>
        private string remoteUncPath; // first UNC path set for alternative credentials, used to disconnect at the end

        /// <summary>
        /// Built by InitFilters at the start of each AuditRootDirectory call. A null value means no
        /// profile filters, and the list is only applied in the non-streaming filter pass.
        /// </summary>
        private List<Filters.FilterLinkGroup> reportFilterGroups;

        /// <summary>
        /// Checked before almost every step. ThrowIfCancellationRequested ends the walk with
        /// OperationCanceledException. In the parallel branch of AuditSubDirectories, the exception
        /// reaches the caller wrapped in an AggregateException.
        /// </summary>
        public CancellationToken Cancellation { get; set; }

        // When true, the Generator appends folder rows straight to the report
        // database as the walk progresses instead of accumulating the entire
        // tree in memory.
        public bool Streaming { get; set; }

        /// <summary>
        /// Supplies the shared _cache dictionaries and the streaming persistence calls. It must be
        /// non-null, which the constructor enforces.
        /// </summary>
        private Report SelectedReport { get; }
        /// <summary>
        /// Supplies every option the audit reads: exclusions, depth limit, group member expansion
        /// and alternative credentials.
        /// </summary>
        private Profile SelectedProfile { get; }
        /// <summary>
        /// Receives non-fatal problems as ErrorLog entries. It is also invoked from
        /// Parallel.ForEach worker threads, so it can be called concurrently.
        /// </summary>
        private Action<ErrorLog> ErrorCallback { get; set; }

        /// <summary>
        /// Optional sink. Two counters are reported: the running folder count, with the root path
        /// as Type, and the size of the account cache, with Type "Principals processed".
        /// </summary>
        public IProgress<ProgressChangedArgs> Progress { get; set; }
        /// <summary>
        /// Progress holds a number rendered as text, and Type tells which counter it belongs to.
        /// </summary>
        public class ProgressChangedArgs : EventArgs
        {
            public string Progress { get; private set; }
            public string Type { get; private set; }
            public ProgressChangedArgs(string progress, string type)
            {
                Progress = progress;
                Type = type;
            }
        }

        /// <summary>
        /// A null Progress silently drops reports. Calls also come from worker threads during
        /// account lookups.
        /// </summary>
        protected void OnProgressChanged(ProgressChangedArgs e)
        {
            if (Progress != null)
            {
                Progress.Report(e);
            }
        }

        /// <summary>
        /// The profile, the error callback and the report are required and throw
        /// ArgumentNullException when missing. The logger and the settings are stored without
        /// checks.
        /// </summary>
        public Generator(ILogger<Generator> logger, UserSettingsHelper settings, Profile selectedProfile, Action<ErrorLog> errorCallback, Report selectedReport)
        {
            _log = logger;
            _settings = settings;
            this.SelectedProfile = selectedProfile ?? throw new ArgumentNullException(nameof(selectedProfile));
            ErrorCallback = errorCallback ?? throw new ArgumentNullException(nameof(errorCallback));
            this.SelectedReport = selectedReport ?? throw new ArgumentNullException(nameof(selectedReport));
        }

        /// <summary>
        /// Returns true only when this call has just opened a new connection, and
        /// AuditRootDirectory uses that result to decide whether to disconnect. It returns false
        /// when alternative credentials are off, when no path applies, when the path is already in
        /// the cache or when the connection fails. The path is added to the cache before
        /// connecting, so a path that failed to connect is not retried during the same report.
        /// </summary>
        private bool SetServerCredentials(string uncPath)
        {
            _log.LogDebug("SetServerCredentials - uncPath: " + uncPath);
            // Cleared first so that UnsetServerCredentials only ever acts on the path chosen by
            // this call.
            remoteUncPath = null;
            if (SelectedProfile.UseAltCredentials)
            {
                // If explicit share server was provided use it, otherwise use remote UNC path
                if (string.IsNullOrEmpty(shareServer))
                {
                    if (!string.IsNullOrEmpty(uncPath))
                    {
                        remoteUncPath = uncPath;
                    }

                }
                else
                {
                    // For example, shareServer "fs01" gives "\\fs01\IPC$". The IPC$ share is used
                    // instead of the audited share when an explicit server is known.
                    remoteUncPath = @"\\" + shareServer + @"\IPC$";
                    _log.LogDebug("Alternative credentials remoteUncPath " + remoteUncPath);
                }
                if (!string.IsNullOrEmpty(remoteUncPath))
                {
                    if (!SelectedReport._cache.AlternativeServerCredentialCache.ContainsKey(remoteUncPath))
                    {
                        SelectedReport._cache.AlternativeServerCredentialCache.TryAdd(remoteUncPath, true);
                        // A non-empty CmdPassword takes precedence over the stored AltPassword.
                        // ConnectToRemote returns null on success and error text otherwise.
                        var alternativeCredentialErrorText = ConnectToRemote(remoteUncPath, SelectedProfile.AltUsername, (!string.IsNullOrEmpty(SelectedProfile.CmdPassword)) ? SelectedProfile.CmdPassword : SelectedProfile.AltPassword);
                        if (alternativeCredentialErrorText != null)
                        {
                            _log.LogDebug("Authentication failed for share server using alternative credentials. " + alternativeCredentialErrorText + ", remoteUncPath - " + remoteUncPath);
                            ErrorCallback.Invoke(new ErrorLog("Authentication failed for share server using alternative credentials. " + alternativeCredentialErrorText, remoteUncPath));
                            return false;
                        }
                        else
                        {
                            _log.LogDebug("Authentication succeeded to share server, remoteUncPath - " + remoteUncPath);
                            return true;
                        }

                    }
                    else
                    {
                        _log.LogInformation("Alternative credentials already set for " + remoteUncPath);
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Disconnects the path stored in remoteUncPath; the path argument only labels the error
        /// entry. The cache entry is removed before disconnecting, so a later SetServerCredentials
        /// call for the same path would connect again. Every exception is logged and reported,
        /// never thrown.
        /// </summary>
        private void UnsetServerCredentials(string path)
        {
            try
            {
                if (SelectedReport._cache.AlternativeServerCredentialCache.ContainsKey(remoteUncPath))
                {
                    SelectedReport._cache.AlternativeServerCredentialCache.TryRemove(remoteUncPath, out _);
                    var disconnectError = DisconnectRemote(remoteUncPath);
                    if (disconnectError != null)
                    {
                        ErrorCallback.Invoke(new ErrorLog(disconnectError, path));
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to unset server credentials.");
                ErrorCallback.Invoke(new ErrorLog("Failed to disconnect from share server. Error:" + ex.Message, remoteUncPath));
            }
        }

        /// <summary>
        /// Must run before the walk so the final filter pass in AuditRootDirectory sees this run's
        /// profile.
        /// </summary>
        void InitFilters()
        {
            reportFilterGroups = BuildProfileFilterGroups(SelectedProfile);
        }

        // Profile-time filters (BaseFilterGroup + ShowOnlyChangedFolders shortcut). Returned
        // list is non-null when at least one filter is active; null means "no profile filters".
        //
        // ShowOnlyChangedFolders expands to "permissions are not identical to the parent
        // directory": a folder whose permissions match its parent's is filtered out (the top
        // folder always stays), and its parents stay visible when a child folder differs.
        public static List<Filters.FilterLinkGroup> BuildProfileFilterGroups(Profile profile)
        {
            List<Filters.FilterLinkGroup> groups = null;
            if (profile.BaseFilterGroup != null)
            {
                groups = Filters.FilterItem.PrepareFilterLinkGroups(profile.BaseFilterGroup);
            }
            // When BaseFilterGroup is null and only this flag is set, the returned list holds just
            // the changed-folders group.
            if (profile.ShowOnlyChangedFolders)
            {
                if (groups == null)
                {
                    groups = new List<Filters.FilterLinkGroup>();
                }
                // A "must-stay" criterion: permissions differ from the parent's ("1" = identical).
                Filters.FilterLinkGroup changedFoldersGroup = new Filters.FilterLinkGroup();
                changedFoldersGroup.Group.Add(new Filters.FilterItem(true) { Field = Enums.FieldType.PermMatchParent, Operation = Enums.FilterOperation.NotEquals, FilterValue = "1", FilterLink = Filters.FilterItem.NO_LINK });
                // Appended after the profile's own groups, so the base filters keep their
                // positions in the list.
                groups.Add(changedFoldersGroup);
            }
            return groups;
        }

        /// <summary>
        /// Steps run in this order: build filters, resolve share server, connect credentials, check
        /// existence, audit root, collect share ACL, persist root, walk subfolders, set final type,
        /// and run the in-memory filter pass. Returns null when the root is missing or its audit
        /// failed, and otherwise returns the root Folder, whose children are only kept in memory
        /// when not streaming.
        /// </summary>
        public Folder AuditRootDirectory(DirectoryInfo rootDirectoryInfo)
        {
            this.InitFilters();
            string shareServerName = null;
            // GetShareServer returns the server and fills shareServerName through ref. That value
            // is then passed on as the UNC path for the credential connection and the share ACL
            // lookup.
            shareServer = PathUtils.GetShareServer(rootDirectoryInfo.FullName, ref shareServerName);
            var setCryddentials = SetServerCredentials(shareServerName);
            if (!Directory.Exists(rootDirectoryInfo.FullName))
            {
                ErrorCallback.Invoke(new ErrorLog(rootDirectoryInfo.FullName + " don't exists!", rootDirectoryInfo.FullName));
                return null;
            }
            Folder result = null;
            try
            {
                result = AuditDirectory(rootDirectoryInfo);
                // AuditDirectory returns null after it has already logged and reported an error,
                // so nothing more is done for a null result.
                if (result != null)
                {
                    CollectShareSecurity(result, rootDirectoryInfo.FullName, shareServerName);
                    if (Streaming)
                    {
                        SelectedReport.PersistFolderStreaming(result, -10); //set to -10 to signal that this is root folder
                    }
                }
                if (result == null)
                {
                    return null;
                }
                AuditSubDirectories(result, rootDirectoryInfo);
                // Set only after the whole walk. A cancellation seen at this point marks the root
                // Cancelled instead of Successful.
                result.Type = Cancellation.IsCancellationRequested ? Folder.FolderType.Cancelled : Folder.FolderType.Successful;
                // Only folders with a positive Id get a streaming type update.
                if (Streaming && result.Id > 0)
                {
                    SelectedReport.UpdateFolderTypeStreaming(result.Id, result.Type);
                }
                if (!Streaming)
                {
                    // The pass runs only on the full in-memory tree. In streaming mode
                    // AuditSubDirectories clears each folder's children after pushing them, so no
                    // tree is left to filter.
                    Filters.FilterItem.GetFilterState(result, reportFilterGroups, true);
                }
            }
            finally
            {
                // The finally block disconnects even when the walk throws or is cancelled, but
                // only if this call opened the connection.
                if (setCryddentials)
                {
                    UnsetServerCredentials(rootDirectoryInfo.FullName);
                }
            }
            return result;
        }

        // Collect share-level ACL for a UNC share root. shareServer + uncPath arrive
        // from the caller's GetShareServer split. Non-UNC paths bail early since there
        // is no share concept to query.
        private void CollectShareSecurity(Folder rootFolder, string fullPath, string uncPath)
        {
            try
            {
                string host = null;
                string shareName = null;
                if (PathUtils.IsUNCPath(fullPath))
                {
                    string[] parts = fullPath.Trim('\\').Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2)
                    {
                        host = parts[0];
                        shareName = parts[1];
                    }
                }
                else if (!string.IsNullOrEmpty(uncPath))
                {
                    // For a non-UNC path, the share is taken from uncPath only when fullPath is
                    // its own drive root. For example, "Z:\" has root "Z:\", the two match after
                    // trimming, and uncPath "\\srv\data" supplies host and share. "Z:\sub" does
                    // not match and returns early.
                    string root = System.IO.Path.GetPathRoot(fullPath);
                    if (!string.IsNullOrEmpty(root) && string.Equals(root.TrimEnd('\\'), fullPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    {
                        string[] parts = uncPath.Trim('\\').Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length == 2)
                        {
                            host = parts[0];
                            shareName = parts[1];
                        }
                    }
                }
                if (string.IsNullOrEmpty(shareName))
                {
                    return;
                }
                var entries = SharesHelper.GetShareSecurity(
                    host, shareName,
                    sid =>
                    {
                        return GetAccountData(sid, fullPath, getGroupMembers: false, isRootAccountData: true);
                    });
                if (entries != null && entries.Count > 0)
                {
                    // An empty or null result leaves SharedPermissions untouched.
                    rootFolder.SharedPermissions.AddRange(entries);
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to collect share-level ACL for " + fullPath);
            }
        }

        /// <summary>
        /// Builds one Folder from its ACL (Access and Owner sections only), its owner and its
        /// protection flag. rootFolder is the parent node: it is null only for the audit root, so
        /// exclusions are never applied to the root. Returns null when the folder is excluded or
        /// fails before the Folder is created. A failure after creation still returns the partly
        /// filled Folder. Errors are logged and reported rather than thrown.
        /// </summary>
        private Folder AuditDirectory(DirectoryInfo directoryInfo, Folder rootFolder = null)
        {
            Cancellation.ThrowIfCancellationRequested();
            Folder result = null;

            try
            {
                // DirectoryExcluded reads rootFolder.Path and Depth, so it may only be called when
                // a parent exists.
                if (rootFolder != null && DirectoryExcluded(directoryInfo, rootFolder))
                {
                    return null;
                }
                DirectorySecurity directorySecurity = directoryInfo.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
                result = new Folder(directoryInfo, rootFolder);
                var folderPermissions = GetPermissionItems(directoryInfo, directorySecurity);
                result.FolderPermissions.AddRange(folderPermissions);

                string ownerName = "Unknown";
                var ownerSID = (SecurityIdentifier)directorySecurity.GetOwner(typeof(SecurityIdentifier));
                // An owner lookup failure does not fail the folder. The owner then shows as the
                // raw SID string, and OwnerEmail stays unset.
                try
                {
                    var ownerAD = GetAccountData(ownerSID, directoryInfo.FullName, false, true);
                    ownerName = ownerAD.AccountName;
                    result.OwnerEmail = ownerAD.Email;
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Failed to get folder owner for " + ownerSID.Value);
                    ErrorCallback.Invoke(new ErrorLog(ex, directoryInfo.FullName, "Failed to get folder owner"));
                    ownerName = ownerSID.Value;
                }
                result.Owner = ownerName;
                // Inheritance counts as on whenever the DACL is not protected against inherited
                // rules.
                result.Inherited = !directorySecurity.AreAccessRulesProtected;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Error processing directory: " + directoryInfo.FullName);
                ErrorCallback.Invoke(new ErrorLog(ex, directoryInfo.FullName));
                // The catch above also traps OperationCanceledException raised by
                // GetPermissionItems or GetAccountData. Checking the token again here lets
                // cancellation escape instead of being recorded as a folder error.
                Cancellation.ThrowIfCancellationRequested();
            }
            return result;
        }

        /// <summary>
        /// The first matching rule wins. A DirectoryPath item needs an exact, case-insensitive full
        /// path. A DirectoryName item needs a case-sensitive substring of the folder name. A
        /// DirectoryLimit item matches on the parent's path and compares the parent's Depth with
        /// the item's limit. After the list, system-attribute, reparse-point and global depth rules
        /// are checked. For example, with LimitDepthLevel 3 and a parent at Depth 3, every child of
        /// that parent is excluded.
        /// </summary>
        private bool DirectoryExcluded(DirectoryInfo directoryInfo, Folder rootFolder)
        {
            _log.LogDebug("IsDirectoryExcluded, " + directoryInfo.FullName);

            foreach (var excludeItem in SelectedProfile.ExcludedDirectories)
            {
                if (excludeItem.Type == ExcludeItem.ExcludeType.DirectoryPath)
                {
                    if (directoryInfo.FullName.Equals(excludeItem.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                else if (excludeItem.Type == ExcludeItem.ExcludeType.DirectoryName)
                {
                    if (directoryInfo.Name.Contains(excludeItem.Value))
                    {
                        return true;
                    }
                }
                else if (excludeItem.Type == ExcludeItem.ExcludeType.DirectoryLimit)
                {
                    // rootFolder is the parent here, so the limit excludes the children of the
                    // named folder once that folder's depth reaches ExcludeDepthLimit.
                    if (rootFolder.Path.Equals(excludeItem.Value, StringComparison.OrdinalIgnoreCase) && rootFolder.Depth >= excludeItem.ExcludeDepthLimit)
                    {
                        return true;
                    }
                }
            }



            if (SelectedProfile.ExcludeSystemDirectories && directoryInfo.Attributes.HasFlag(System.IO.FileAttributes.System))
            {
                _log.LogDebug("ExcludeSystemDirectories=True");
                return true;
            }
            else if (SelectedProfile.ExcludeReparsePoints && directoryInfo.Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint))
            {
                _log.LogDebug("ExcludeReparsePoints=True");
                return true;
            }
            else if (SelectedProfile.LimitDepth && rootFolder.Depth >= SelectedProfile.LimitDepthLevel)
            {
                _log.LogDebug("LimitDepth=True");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compares against SidValue of every excluded item, whatever its type. GetPermissionItems
        /// and the member loops call it before any lookup, which avoids a directory query for SIDs
        /// excluded outright.
        /// </summary>
        private bool AccountSIDExcluded(string sidString)
        {
            foreach (var excludeItem in SelectedProfile.ExcludedAccounts)
            {
                if (sidString.Equals(excludeItem.SidValue, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs after the account has been resolved. An AccountNameContains item matches a
        /// lower-cased substring of AccountName, and every other item type needs an exact
        /// case-insensitive AccountName match. The disabled and unresolved profile flags then
        /// exclude accounts by their looked-up state.
        /// </summary>
        private bool AccountExcluded(AccountData account)
        {
            foreach (var excludeItem in SelectedProfile.ExcludedAccounts)
            {
                if (excludeItem.Type == ExcludeItem.ExcludeType.AccountNameContains)
                {
                    if (account.AccountName.ToLower().Contains(excludeItem.Value.ToLower()))
                    {
                        _log.LogDebug("AccountExcluded by AccountNameContains for " + account.Name);
                        return true;
                    }
                }
                else
                {
                    if (account.AccountName.Equals(excludeItem.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        _log.LogDebug("AccountExcluded by not (AccountNameContains) for " + account.Name);
                        return true;
                    }
                }
            }
            if (SelectedProfile.ExcludeDisabledAccounts && account.Disabled)
            {
                _log.LogDebug("AccountExcluded by ExcludeDisabledAccounts for " + account.Name);
                return true;
            }
            if (SelectedProfile.ExcludeUnresolvedAccounts && account.CannotFindSIDDetails)
            {
                _log.LogDebug("AccountExcluded by ExcludeUnresolvedAccounts for " + account.Name);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Walks the tree iteratively: the variable named queue is a Stack, so the order is
        /// depth-first, and the last child pushed is visited next. For each popped folder it lists
        /// the subfolders, audits them, inserts them sorted into ChildFolders, marks the folder's
        /// outcome and pushes the children. Returns the number of subfolders attempted, including
        /// excluded and failed ones, because the count rises for every entry of subDirs.
        /// </summary>
        public int AuditSubDirectories(Folder rootFolder, DirectoryInfo root)
        {
            _log.LogDebug("AuditSubDirectories for " + root.FullName);
            Cancellation.ThrowIfCancellationRequested();
            var compareFolderNode = new Folder.FolderNodeComparer();
            int dirCount = 0;
            int processorCount = Environment.ProcessorCount;
            var queue = new Stack<Folder>();

            if (!Directory.Exists(root.FullName))
            {
                ErrorCallback.Invoke(new ErrorLog(root.FullName + " don't exists!", root.FullName));
                return 0;
            }

            queue.Push(rootFolder);
            while (queue.Count > 0)
            {
                Cancellation.ThrowIfCancellationRequested();
                var currentDir = queue.Pop();
                // A fresh DirectoryInfo is built from the stored path, so the walk needs only the
                // Folder objects on the stack.
                DirectoryInfo di = new DirectoryInfo(currentDir.Path);
                // An empty array keeps the later loops harmless if listing fails before
                // assignment.
                DirectoryInfo[] subDirs = new DirectoryInfo[0];

                try
                {
                    subDirs = di.GetDirectories();
                    _log.LogDebug("Found " + subDirs.Length + " SubDirectories.");
                }
                catch (UnauthorizedAccessException ex)
                {
                    _log.LogError(ex, "Do not have discovery permission on the directory.");
                    ErrorCallback.Invoke(new ErrorLog(ex, di.FullName, "Do not have discovery permission on the directory"));
                    //This folder should not discovery linked folders!
                    currentDir.Type = Folder.FolderType.AccessDenied;
                    if (Streaming && currentDir.Id > 0)
                    {
                        SelectedReport.UpdateFolderTypeStreaming(currentDir.Id, currentDir.Type);
                    }

                    continue; // No permissions to get this directory's info.
                }
                catch (System.IO.DirectoryNotFoundException ex)
                {
                    _log.LogError(ex, "Another process has deleted the directory after we retrieved its name.");
                    // Folders removed between listing and descent are marked Failed and skipped,
                    // not treated as fatal.
                    currentDir.Type = Folder.FolderType.Failed;
                    if (Streaming && currentDir.Id > 0)
                    {
                        SelectedReport.UpdateFolderTypeStreaming(currentDir.Id, currentDir.Type);
                    }

                    continue; //This folder was probably deleted.
                }
                catch (System.IO.IOException ex)
                {
                    _log.LogError(ex, ex.Message);
                    currentDir.Type = Folder.FolderType.Failed;
                    if (Streaming && currentDir.Id > 0)
                    {
                        SelectedReport.UpdateFolderTypeStreaming(currentDir.Id, currentDir.Type);
                    }

                    continue;
                }

                try
                {
                    // Small folders are audited on the calling thread. For example, with 8
                    // processors, 3 subfolders run sequentially and 20 run through
                    // Parallel.ForEach.
                    if (subDirs.Length < processorCount)
                    {
                        foreach (var subDir in subDirs)
                        {
                            var node = AuditDirectory(subDir, currentDir);
                            if (node != null)
                            {
                                if (Streaming)
                                {
                                    // The parent was persisted before it was pushed, as root or as
                                    // someone's child, so currentDir.Id is already available as
                                    // the parent id.
                                    SelectedReport.PersistFolderStreaming(node, currentDir.Id);
                                }
                                // No lock is needed here because only this thread touches
                                // ChildFolders in the sequential branch.
                                currentDir.ChildFolders.InsertSorted(node, compareFolderNode);
                            }
                            ++dirCount;
                        }
                    }
                    else
                    {
                        // Each partition counts in its own localCount starting at 0, and the
                        // finally delegate adds it to dirCount once. For example, partitions that
                        // handled 12 and 8 subfolders add 20 through two Interlocked.Add calls.
                        Parallel.ForEach(subDirs, () => 0, (subDir, loopState, localCount) =>
                        {
                            var node = AuditDirectory(subDir, currentDir);
                            if (node != null)
                            {
                                if (Streaming)
                                {
                                    SelectedReport.PersistFolderStreaming(node, currentDir.Id);
                                }
                                // Workers share currentDir.ChildFolders, so InsertSorted is
                                // serialized on the list itself to keep the ordering intact.
                                lock (currentDir.ChildFolders)
                                {
                                    currentDir.ChildFolders.InsertSorted(node, compareFolderNode);
                                }
                            }
                            return ++localCount;
                        }, (c) => Interlocked.Add(ref dirCount, c));
                    }

                }
                catch (AggregateException ae)
                {
                    // UnauthorizedAccessException inside the parallel loop is logged and
                    // swallowed, and the folder still gets its outcome and children below. Any
                    // other inner exception is logged and causes Handle to rethrow an
                    // AggregateException, which ends AuditSubDirectories.
                    ae.Handle((ex) =>
                    {
                        if (ex is UnauthorizedAccessException)
                        {
                            _log.LogError(ex, "Error in AuditSubDirectories");
                            return true;
                        }
                        _log.LogError(ex, "Error in AuditSubDirectories");
                        return false;
                    });
                }

                // Reported once per processed folder with the running total. Type carries the
                // audit root path rather than the current folder.
                OnProgressChanged(new ProgressChangedArgs(dirCount.ToString(), rootFolder.Path));

                // Set after all children are audited. A folder whose parallel loop swallowed
                // access errors is still marked Successful.
                currentDir.Type = Cancellation.IsCancellationRequested ? Folder.FolderType.Cancelled : Folder.FolderType.Successful;
                if (Streaming && currentDir.Id > 0)
                {
                    SelectedReport.UpdateFolderTypeStreaming(currentDir.Id, currentDir.Type);
                }
                // Pushed after the type update, so each child's own pass can only mark that child,
                // never its parent.
                foreach (var childFolderNode in currentDir.ChildFolders)
                {
                    if (childFolderNode != null)
                    {
                        queue.Push(childFolderNode);
                    }
                }
                // Free the children - their data is already persisted and they are
                // now on the stack for their own pass.
                if (Streaming)
                {
                    currentDir.ChildFolders.Clear();
                }
            }
            return dirCount;
        }

        /// <summary>
        /// Reads explicit and inherited rules with identities as SIDs. Each rule then goes through
        /// the SID exclusion, the account resolution (with members when the profile asks), the name
        /// and state exclusion, and the merge with matching rules. Any exception stops the loop and
        /// returns the rules gathered so far. Cancellation caught this way is raised again by the
        /// final token check.
        /// </summary>
        private ObservableRangeCollection<Permission> GetPermissionItems(DirectoryInfo directoryInfo, DirectorySecurity accessControl)
        {
            Cancellation.ThrowIfCancellationRequested();
            ObservableRangeCollection<Permission> folderPermissions = new ObservableRangeCollection<Permission>();

            //Get all access rules on the folder
            try
            {
                var _accessRules = accessControl.GetAccessRules(true, true, typeof(SecurityIdentifier));
                foreach (FileSystemAccessRule fsAccessRule in _accessRules)
                {
                    SecurityIdentifier sid = (SecurityIdentifier)fsAccessRule.IdentityReference;
                    if (AccountSIDExcluded(sid.ToString()))
                    {
                        _log.LogDebug("Account excluded by SID value " + sid.ToString());
                        continue;
                    }
                    // The account object comes from the report-wide cache, so the same SID on many
                    // folders is resolved once.
                    var accountData = GetAccountData(sid, directoryInfo.FullName, SelectedProfile.GetGroupMembers, true);
                    if (AccountExcluded(accountData))
                    {
                        continue;
                    }
                    Permission folderPermission = new Permission(fsAccessRule, accountData, SelectedProfile.GetNestedGroupMembers, !Streaming);
                    // Duplicate rules that differ only in inheritance scope are folded into an
                    // existing entry instead of being added.
                    if (NeedToAddFolderPermission(folderPermissions, folderPermission))
                    {
                        folderPermissions.Add(folderPermission);
                    }
                    Cancellation.ThrowIfCancellationRequested();
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to get permissions for folder - " + directoryInfo.FullName);
            }
            Cancellation.ThrowIfCancellationRequested();
            return folderPermissions;
        }

        /// <summary>
        /// Only warns; the cap itself belongs to Permission. A limit of zero or less disables the
        /// warning. For example, with a limit of 500, a group with 750 collected members triggers
        /// one log entry and one callback entry for the folder.
        /// </summary>
        private void WarnIfMemberExpansionCapped(string groupName, int memberCount, string folderPath)
        {
            if (Permission.MaxInlineMemberExpansion > 0 && memberCount > Permission.MaxInlineMemberExpansion)
            {
                string msg = $"Group '{groupName}' has {memberCount} members - inline member rows are not generated (limit {Permission.MaxInlineMemberExpansion}). Group membership itself is still audited and saved. Adjust the limit in Settings > General if needed.";
                _log.LogWarning(msg);
                ErrorCallback.Invoke(new ErrorLog(msg, folderPath));
            }
        }

        /// <summary>
        /// Starts four lookups of the same SID at once, one with group members, so the cache, the
        /// JustCreated hand-off and the waiting paths run under contention. The fixed folder path
        /// only labels error entries.
        /// </summary>
        public void GetAccountDataTest(string SID)
        {
            var tasks = new ConcurrentBag<Task>();
            tasks.Add(Task.Factory.StartNew(() => { GetAccountData(new SecurityIdentifier(SID), "UnitTestFolderPath", false, true); }));
            tasks.Add(Task.Factory.StartNew(() => { GetAccountData(new SecurityIdentifier(SID), "UnitTestFolderPath", true, true); }));
            tasks.Add(Task.Factory.StartNew(() => { GetAccountData(new SecurityIdentifier(SID), "UnitTestFolderPath", false, true); }));
            tasks.Add(Task.Factory.StartNew(() => { GetAccountData(new SecurityIdentifier(SID), "UnitTestFolderPath", false, true); }));
            Task.WaitAll(tasks.ToArray());
        }

        /// <summary>
        /// A single root-level lookup, with member loading chosen by the caller.
        /// </summary>
        public AccountData GetAccountDataTest(string SID, bool getMembers)
        {
            return GetAccountData(new SecurityIdentifier(SID), "UnitTestFolderPath", getMembers, true);
        }

        /// <summary>
        /// Returns the one cached AccountData for the SID, and only the thread that finds it
        /// JustCreated performs the lookup. Other threads return at once, wait for Processed, or
        /// take over a members-only reload when a group was first resolved without members.
        /// isRootAccountData marks a top-level call. Nested member calls pass rootAccountData, the
        /// top group being expanded, whose GroupSIDs starts with its own SID so the root is not
        /// expanded again inside itself.
        /// </summary>
        private AccountData GetAccountData(SecurityIdentifier sid, string folderPath, bool getGroupMembers = false, bool isRootAccountData = false, AccountData rootAccountData = null)
        {
            Cancellation.ThrowIfCancellationRequested();
            _log.LogInformation("Thread - " + Thread.CurrentThread.ManagedThreadId + ": Start: Get account data for " + sid.Value + " (getGroupMembers=" + getGroupMembers + ")");

            //Guarantee single AccountData is readed for each user!
            var accountData = SelectedReport._cache.AccountDataCache.GetOrAdd(sid.Value, _ => { return new AccountData(sid); });

            var getMembersOnly = false;
            bool doProcess = false;
            // Testing and clearing JustCreated under the account lock lets exactly one caller
            // claim the lookup.
            lock (accountData.accountStateLock)
            {
                if (accountData.JustCreated)
                {
                    doProcess = true;
                    accountData.JustCreated = false;
                }
            }

            if (!doProcess)
            {
                if (accountData.Processed)
                {
                    //Account is processed
                    //If this is a group:
                    //    It might need to get group members
                    //    Wait for another thread to process if processing was in progress
                    //If this is not a group:
                    //    It has been processed, nothing more needs to be done!
                    if (accountData.Type == SidType.SidTypeGroup && accountData.GroupMembers.Count == 0 && getGroupMembers && accountData.GroupMembersNotLoaded)
                    {
                        bool processIt = false;
                        lock (accountData.accountStateLock)
                        {
                            // When the account is still Processed, this thread claims the reload:
                            // Processed is reset so others wait, and getMembersOnly skips the name
                            // and attribute lookups below.
                            if (accountData.Processed)
                            {
                                //This account is already processed but not with getMembers=true
                                _log.LogInformation("AccountData.Processed=true, but need to get getMembersOnly");
                                accountData.Processed = false;
                                accountData.GroupMembersNotLoaded = false;
                                getMembersOnly = true;
                            }
                            else
                            {
                                //Someone told Processes=true, but never pulsed. Process it.
                                processIt = true;
                            }
                        }

                        // Process this account if needed
                        if (processIt)
                        {
                            // This is a small extra safeguard to periodically "update" this thread so it don't stay in a non-responding state
                            int WaitCount = 0;
                            // After the last timeout the account is returned in whatever state it
                            // has reached, so a caller can get partial data instead of blocking
                            // indefinitely.
                            const int MaxWaitCount = 5;
                            lock (accountData.accountStateLock)
                            {
                                //Ok last resort, something went wrong so Wait for max 5 seconds for some other thread to finish this account. Max 5 * 5 sec.
                                while (!accountData.Processed && WaitCount < MaxWaitCount)
                                {
                                    WaitCount++;
                                    _log.LogInformation("Thread - " + Thread.CurrentThread.ManagedThreadId + " Waiting 3 for " + accountData.DisplayName + " (getMembersOnly=" + getMembersOnly + ") to be processed...");
                                    Monitor.Wait(accountData.accountStateLock, 5000);
                                }
                            }
                            _log.LogInformation("Thread - " + Thread.CurrentThread.ManagedThreadId + " Done Waiting 3 for " + accountData.DisplayName + " (getMembersOnly=" + getMembersOnly + ") to be processed...");
                            return accountData;
                        }
                    }
                    else
                    {
                        return accountData;
                    }
                }
                else
                {
                    //Account is being processed
                    if (!accountData.Processed && !getMembersOnly)
                    {
                        //Checking if this group is a child group?
                        if (!isRootAccountData && rootAccountData.GroupSIDs.Contains(accountData.Sid))
                        {
                            return accountData;
                        }
                        // This is a small extra safeguard to periodically "update" this thread so it don't stay in a non-responding state
                        int WaitCount = 0;
                        const int MaxWaitCount = 5;
                        lock (accountData.accountStateLock)
                        {
                            //Ok last resort, something went wrong so Wait for max 5 seconds for some other thread to finish this account. Max 5 * 5 sec.
                            while (!accountData.Processed && WaitCount < MaxWaitCount)
                            {
                                WaitCount++;
                                _log.LogInformation("Thread - " + Thread.CurrentThread.ManagedThreadId + " Waiting 1 for " + accountData.DisplayName + " (getMembersOnly=" + getMembersOnly + ") to be processed...");
                                Monitor.Wait(accountData.accountStateLock, 5000);
                            }
                        }
                        _log.LogInformation("Thread - " + Thread.CurrentThread.ManagedThreadId + " Done Waiting 1 for " + accountData.DisplayName + " (getMembersOnly=" + getMembersOnly + ") to be processed...");
                        // The owner of the first pass may have skipped members, so the same reload
                        // check runs again once the wait ends.
                        if (accountData.Type == SidType.SidTypeGroup && accountData.GroupMembers.Count == 0 && getGroupMembers && accountData.GroupMembersNotLoaded)
                        {
                            bool processIt = false;
                            lock (accountData.accountStateLock)
                            {
                                if (accountData.Processed)
                                {
                                    //This account is already processed but not with getMembers=true
                                    _log.LogInformation("AccountData.Processed=true, but need to get getMembersOnly");
                                    accountData.Processed = false;
                                    accountData.GroupMembersNotLoaded = false;
                                    getMembersOnly = true;
                                }
                                else
                                {
                                    //Someone told Processes=true, but never pulsed. Process it.
                                    processIt = true;
                                }
                            }
                            // Process this account if needed
                            if (processIt)
                            {
                                // This is a small extra safeguard to periodically "update" this thread so it don't stay in a non-responding state
                                int MembersWaitCount = 0;
                                const int MaxMembersWaitCount = 5;
                                lock (accountData.accountStateLock)
                                {
                                    //Ok last resort, something went wrong so Wait for max 5 seconds for some other thread to finish this account. Max 5 * 5 sec.
                                    while (!accountData.Processed && MembersWaitCount < MaxMembersWaitCount)
                                    {
                                        MembersWaitCount++;
                                        _log.LogInformation("Thread - " + Thread.CurrentThread.ManagedThreadId + " Waiting 2 for " + accountData.DisplayName + " (getMembersOnly=" + getMembersOnly + ") to be processed...");
                                        Monitor.Wait(accountData.accountStateLock, 5000);
                                    }
                                }
                                _log.LogInformation("Thread - " + Thread.CurrentThread.ManagedThreadId + " Done Waiting 2 for " + accountData.DisplayName + " (getMembersOnly=" + getMembersOnly + ") to be processed...");
                                return accountData;
                            }
                        }
                        else
                        {
                            return accountData;
                        }
                    }
                }
            }
            try
            {
                // The members-only pass skips the SID-to-name lookup because the first pass
                // already did it. The lookup targets shareServer when one is set.
                if (!getMembersOnly && !accountData.LookupAccountSid(shareServer))
                {
                    ErrorCallback.Invoke(new ErrorLog("No mapping between account names and security IDs was done - " + accountData.SidValue, folderPath));
                    _log.LogInformation("No mapping between account names and security IDs was done - " + accountData.SidValue);
                }
                // The prefix tests split accounts into the S-1-5-21 and S-1-5-32 families. Both
                // families get display names and group members from the principal, while other
                // SIDs keep the name found by LookupAccountSid.
                bool isDomainAccoount = sid.Value.StartsWith("S-1-5-21");
                bool isBuiltInAccount = sid.Value.StartsWith("S-1-5-32");
                Principal principal = null;
                // A SID that LookupAccountSid could not resolve is not searched again through a
                // PrincipalContext.
                if (!accountData.CannotFindSIDDetails)
                {
                    principal = GetPrincipalBySID(sid.Value, folderPath);
                }

                // A non-domain SID without a principal has no other source and is reported. A
                // domain SID without a principal falls through to the LDAP branch below.
                if (!isDomainAccoount && principal == null)
                {
                    ErrorCallback.Invoke(new ErrorLog("Error retrieving account information from local machine for SID: " + sid.Value, folderPath));
                    _log.LogInformation("Error retrieving account information from local machine for SID: " + sid.Value);
                }

                //If account is local account add AD information!
                if (principal != null)
                {
                    if (!getMembersOnly)
                    {
                        if (principal is ComputerPrincipal && accountData.Type != SidType.SidTypeComputer)
                        {
                            accountData.Type = SidType.SidTypeComputer;
                        }

                        // The non-short-circuit | is fine here because both operands are plain
                        // bools. A principal DisplayName is preferred, and Name is the fallback.
                        if (isDomainAccoount | isBuiltInAccount)
                        {
                            if (!string.IsNullOrEmpty(principal.DisplayName))
                            {
                                accountData.DisplayName = principal.DisplayName;
                            }
                            else if (!string.IsNullOrEmpty(principal.Name))
                            {
                                accountData.DisplayName = principal.Name;
                            }
                        }
                        if (!string.IsNullOrEmpty(principal.Description))
                        {
                            accountData.Description = principal.Description;
                        }

                        if (accountData.Type == SidType.SidTypeUser || accountData.Type == SidType.SidTypeComputer)
                        {
                            AuthenticablePrincipal principalUserAccount = principal as AuthenticablePrincipal;
                            // Enabled is nullable; only an explicit false marks the account
                            // disabled, so an unknown state counts as enabled.
                            if (principalUserAccount != null && principalUserAccount.Enabled != null && principalUserAccount.Enabled == false)
                            {
                                accountData.Disabled = true;
                            }
                        }
                        if (accountData.Type == SidType.SidTypeUser)
                        {
                            UserPrincipal userPrincipal = principal as UserPrincipal;
                            if (userPrincipal != null)
                            {
                                accountData.Email = userPrincipal.EmailAddress;
                            }
                        }
                        try
                        {
                            // Only a principal backed by a DirectoryEntry can supply manager data.
                            // The first value of manager is used, or managedBy when manager is
                            // absent, and the DN is reduced to its first RDN value by
                            // GetManagerName.
                            DirectoryEntry principalDE = principal.GetUnderlyingObject() as DirectoryEntry;
                            if (principalDE != null)
                            {
                                if (principalDE.Properties.Contains("manager"))//user and computer
                                {
                                    accountData.Manager = GetManagerName(Convert.ToString(principalDE.Properties["manager"][0]));
                                }
                                else if (principalDE.Properties.Contains("managedBy"))//group?
                                {
                                    accountData.Manager = GetManagerName(Convert.ToString(principalDE.Properties["managedBy"][0]));
                                }
                            }
                        }
                        catch (InvalidOperationException ioex) when (ioex.Message.Contains("well-known SID"))
                        {
                            // Well-known SIDs (BUILTIN\Users, BUILTIN\Administrators, etc.)
                            // don't map to a directory entry. This is expected - do not
                            // surface it as an error.
                            _log.LogDebug("Cannot get manager for well-known SID " + accountData.Name + ": " + ioex.Message);
                        }
                        catch (Exception mex)
                        {
                            _log.LogError(mex, "Failed to get Manager attribute value for " + accountData.Name);
                            ErrorCallback.Invoke(new ErrorLog("Failed to get Manager details for " + accountData.Name + ". Error: " + mex.Message, folderPath));
                        }
                    }
                    // Only load local groups(SID start with S1-5-21 or S-1-5-32) - the rest for nested groups - if not found in initial list
                    if (accountData.Type == SidType.SidTypeGroup && (isDomainAccoount | isBuiltInAccount))
                    {
                        // A group resolved without members gets GroupMembersNotLoaded, which lets
                        // a later caller that wants members trigger the reload path above.
                        if (getGroupMembers)
                        {
                            GroupPrincipal groupPrincipal = principal as GroupPrincipal;
                            if (groupPrincipal != null)
                            {
                                if (isRootAccountData)
                                {
                                    _log.LogInformation("Start group member processing for group - " + groupPrincipal.Name);
                                    // The root's GroupSIDs is reset to just this group before
                                    // expansion, and the finally block clears it again afterwards.
                                    accountData.GroupSIDs.Clear();
                                    accountData.GroupSIDs.Add(groupPrincipal.Sid);
                                    ProcessGroupMembers(groupPrincipal, accountData.GroupMembers, accountData);
                                    // Members are ordered by DisplayName, case-insensitively, once
                                    // collection ends, because ProcessGroupMembers appends them in
                                    // enumeration order.
                                    accountData.GroupMembers.Sort((x, y) => string.Compare(x.DisplayName, y.DisplayName, StringComparison.OrdinalIgnoreCase));
                                    _log.LogInformation("End group member processing for group - " + groupPrincipal.Name + " - total member count - " + accountData.GroupMembers.Count);
                                    WarnIfMemberExpansionCapped(groupPrincipal.Name, accountData.GroupMembers.Count, folderPath);
                                }
                                else
                                {
                                    if (!rootAccountData.GroupSIDs.Contains(groupPrincipal.Sid))
                                    {
                                        _log.LogInformation("Start NESTED group member processing for group - " + groupPrincipal.Name);
                                        ProcessGroupMembers(groupPrincipal, accountData.GroupMembers, rootAccountData);
                                        accountData.GroupMembers.Sort((x, y) => string.Compare(x.DisplayName, y.DisplayName, StringComparison.OrdinalIgnoreCase));
                                        _log.LogInformation("End NESTED group member processing for group - " + groupPrincipal.Name + " - total member count - " + accountData.GroupMembers.Count);
                                    }
                                }
                            }
                        }
                        else
                        {
                            accountData.GroupMembersNotLoaded = true;
                        }

                        try
                        {
                            // Passing true as isLocalGroup means only the Members enumeration is
                            // checked; no primary-group search runs on this path.
                            if (getGroupMembers || _settings.GetGroupEmptyStatusCached)
                            {
                                using (DirectoryEntry groupEntry = (DirectoryEntry)principal.GetUnderlyingObject())
                                {
                                    accountData.NoGroupMembers = GroupHaveNoMembers(groupEntry, null, true, folderPath);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _log.LogError(ex, "Failed to determine group member count for " + accountData.DisplayName);
                            ErrorCallback.Invoke(new ErrorLog(ex, folderPath, "Failed to determine group member count for " + accountData.DisplayName));
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(accountData.DomainNameNetBIOS) & isDomainAccoount)
                {
                    _log.LogInformation("Account is domain account, start gathering information using LDAP.");
                    try
                    {
                        string domainNameDNS = accountData.DomainNameDNS;
                        // GetDirectoryEntry may correct the DNS domain name through ref, and the
                        // corrected name is stored back on the account.
                        using (DirectoryEntry RootDE = GetDirectoryEntry(accountData.DomainNameNetBIOS, ref domainNameDNS))
                        {
                            accountData.DomainNameDNS = domainNameDNS;
                            RootDE.AuthenticationType = AuthenticationTypes.Secure;
                            using (DirectorySearcher adSearcher = new DirectorySearcher(RootDE))
                            {
                                // A non-zero PageSize turns FindAll into a paged search, so a
                                // result set larger than the server's size limit is still returned
                                // in full.
                                adSearcher.PageSize = 1000;
                                adSearcher.PropertiesToLoad.AddRange(new string[] { "cn", "sAMAccountType", "objectSid", "displayName", "name", "description", "userAccountControl", "department", "title", "manager", "managedBy", "mail" });
                                // The binary SID is written as escaped hex bytes, the form an LDAP
                                // filter needs for binary attributes; a byte 0x0a, for example,
                                // becomes "\0a".
                                var buffer = new byte[accountData.Sid.BinaryLength];
                                accountData.Sid.GetBinaryForm(buffer, 0);
                                StringBuilder strSID = new StringBuilder();
                                for (var temp = 0; temp < buffer.Length; temp++)
                                {
                                    strSID.AppendFormat(@"\{0:x2}", buffer[temp]);
                                }
                                // Matching sidHistory as well finds migrated accounts whose ACL
                                // still holds their previous SID.
                                adSearcher.Filter = "(|(objectSid=" + strSID.ToString() + ")(sidHistory=" + strSID.ToString() + "))";
                                using (SearchResultCollection AdResults = adSearcher.FindAll())
                                {
                                    SearchResult AdObject = null;
                                    if (AdResults == null || AdResults.Count == 0)
                                    {
                                        ErrorCallback.Invoke(new ErrorLog("Can not find any objects with SID - " + accountData.Sid.Value, folderPath));
                                        // Early returns still pass through the finally block, so
                                        // the account is marked Processed and waiting threads are
                                        // released.
                                        return accountData;
                                    }
                                    else if (AdResults.Count > 1)
                                    {
                                        // Prefer a non-FSP result when one exists. FSPs live under
                                        // CN=ForeignSecurityPrincipals and are not the source of truth
                                        // for the account's attributes (Department/Manager/Email).
                                        foreach (SearchResult r in AdResults)
                                        {
                                            bool isFsp = false;
                                            if (r.Properties.Contains("objectClass"))
                                            {
                                                foreach (var oc in r.Properties["objectClass"])
                                                {
                                                    if (string.Equals(Convert.ToString(oc), "foreignSecurityPrincipal", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        isFsp = true;
                                                        break;
                                                    }
                                                }
                                            }
                                            // The first result that is not a foreign security
                                            // principal wins. If every result is one, AdObject
                                            // ends as the last result seen.
                                            if (!isFsp)
                                            {
                                                AdObject = r;
                                                break;
                                            }
                                            AdObject = r; // fall back to whatever we have; iterate further for non-FSP
                                        }
                                        if (AdObject == null)
                                        {
                                            _log.LogInformation("Multiple objects were found in the domain with the SID " + accountData.Sid.Value + " and it was impossible to determine which should be used.");
                                        }
                                    }
                                    else
                                    {
                                        AdObject = AdResults[0];
                                    }
                                    if (AdObject == null)
                                    {
                                        ErrorCallback.Invoke(new ErrorLog("Can not find any objects with SID - " + accountData.Sid.Value, folderPath));
                                        return accountData;
                                    }
                                    // A SID reported as a user whose sAMAccountType is a machine
                                    // account is reclassified as a computer.
                                    if ((accountData.Type == SidType.SidTypeUser) && ((AdObject.Properties.Contains("sAMAccountType")) && (Convert.ToInt32(AdObject.Properties["sAMAccountType"][0]) == (int)ACCOUNT_TYPE.SAM_MACHINE_ACCOUNT)))
                                    {
                                        accountData.Type = SidType.SidTypeComputer;
                                    }
                                    // The display name is taken from displayName, or from name
                                    // when that is empty or whitespace, and is trimmed in both
                                    // cases.
                                    if (AdObject.Properties.Contains("displayName") && !string.IsNullOrWhiteSpace(Convert.ToString(AdObject.Properties["displayName"][0])))
                                    {
                                        accountData.DisplayName = Convert.ToString(AdObject.Properties["displayName"][0]).Trim();
                                    }
                                    else if (AdObject.Properties.Contains("name") && !string.IsNullOrWhiteSpace(Convert.ToString(AdObject.Properties["name"][0])))
                                    {
                                        accountData.DisplayName = Convert.ToString(AdObject.Properties["name"][0]).Trim();
                                    }
                                    if (AdObject.Properties.Contains("description"))
                                    {
                                        accountData.Description = Convert.ToString(AdObject.Properties["description"][0]);
                                    }

                                    if (AdObject.Properties.Contains("department"))
                                    {
                                        accountData.Department = Convert.ToString(AdObject.Properties["department"][0]);
                                    }

                                    if (AdObject.Properties.Contains("title"))
                                    {
                                        accountData.JobTitle = Convert.ToString(AdObject.Properties["title"][0]);
                                    }

                                    if (AdObject.Properties.Contains("manager"))//account
                                    {
                                        accountData.Manager = GetManagerName(Convert.ToString(AdObject.Properties["manager"][0]));
                                    }
                                    else if (AdObject.Properties.Contains("managedBy"))//group?
                                    {
                                        accountData.Manager = GetManagerName(Convert.ToString(AdObject.Properties["managedBy"][0]));
                                    }
                                    if (AdObject.Properties.Contains("mail"))
                                    {
                                        accountData.Email = Convert.ToString(AdObject.Properties["mail"][0]);
                                    }

                                    if ((accountData.Type == SidType.SidTypeUser) || (accountData.Type == SidType.SidTypeComputer))
                                    {
                                        if (AdObject.Properties.Contains("userAccountControl"))
                                        {
                                            int userAccountControl = Convert.ToInt32(AdObject.Properties["userAccountControl"][0]);

                                            // A value of 0 is read as an unreadable attribute
                                            // rather than an enabled account, and is reported.
                                            if (userAccountControl == 0)
                                            {
                                                ErrorCallback.Invoke(new ErrorLog("Can not get account disabled state for " + (accountData).Name + ". You may not have permission to read the userAccountControl attribute.", folderPath));
                                            }
                                            else
                                            {
                                                // Bit 0x2 is the account-disabled flag. For example,
                                                // 514 (512 | 2) marks the account disabled, while
                                                // 512 leaves it enabled.
                                                if (((userAccountControl & 0x2) == 0x2))
                                                {
                                                    accountData.Disabled = true;
                                                }
                                            }
                                        }
                                    }
                                    if ((accountData.Type == SidType.SidTypeGroup))
                                    {
                                        if (getGroupMembers)
                                        {
                                            if (isRootAccountData)
                                            {
                                                _log.LogInformation("AD: Start group member processing for group - " + accountData.Name);
                                                accountData.GroupSIDs.Clear();
                                                accountData.GroupSIDs.Add(accountData.Sid);
                                                // RootDE is passed along so that primary-group
                                                // members can be searched in the same domain.
                                                ProcessADGroupMembers(accountData, AdObject, folderPath, RootDE, accountData.GroupMembers, accountData);
                                                accountData.GroupMembers.Sort((x, y) => string.Compare(x.DisplayName, y.DisplayName, StringComparison.OrdinalIgnoreCase));
                                                _log.LogInformation("AD: End group member processing for group - " + accountData.Name + " - total member count - " + accountData.GroupMembers.Count);
                                                WarnIfMemberExpansionCapped(accountData.Name, accountData.GroupMembers.Count, folderPath);
                                            }
                                            else
                                            {
                                                if (!rootAccountData.GroupSIDs.Contains(accountData.Sid))
                                                {
                                                    _log.LogInformation("AD: Start NESTED group member processing for group - " + accountData.Name + " and root " + rootAccountData.DisplayName);
                                                    ProcessADGroupMembers(accountData, AdObject, folderPath, RootDE, accountData.GroupMembers, rootAccountData);
                                                    accountData.GroupMembers.Sort((x, y) => string.Compare(x.DisplayName, y.DisplayName, StringComparison.OrdinalIgnoreCase));
                                                    _log.LogInformation("AD: End NESTED group member processing for group - " + accountData.Name + " - total member count - " + accountData.GroupMembers.Count + " and root " + rootAccountData.DisplayName);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            accountData.GroupMembersNotLoaded = true;
                                        }
                                        // Without loaded members, emptiness is queried only when
                                        // the setting asks for it, including the primary-group
                                        // search. With loaded members, a group counts as empty
                                        // when no member survived exclusion, so a group whose
                                        // members were all excluded is also marked empty.
                                        if (!getGroupMembers && _settings.GetGroupEmptyStatusCached)
                                        {
                                            try
                                            {
                                                using (DirectoryEntry groupEntry = AdObject.GetDirectoryEntry())
                                                {
                                                    accountData.NoGroupMembers = GroupHaveNoMembers(groupEntry, RootDE, false, folderPath);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                _log.LogError(ex, "Failed to determine number of group members in group " + accountData.DisplayName);
                                                ErrorCallback.Invoke(new ErrorLog(ex, folderPath, "Failed to determine number of group members in group " + accountData.DisplayName));
                                            }
                                        }
                                        else if (getGroupMembers)
                                        {
                                            accountData.NoGroupMembers = accountData.GroupMembers.Count == 0;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Every LDAP failure for this account, including a missing domain
                        // controller from GetDirectoryEntry, ends here as a report entry. The
                        // partly filled account is still returned.
                        _log.LogError(ex, "AD Processing failed for " + accountData.Name);
                        ErrorCallback.Invoke(new ErrorLog("Failed to get account details for " + accountData.Name + ". Error: " + ex.Message, folderPath));
                    }
                }
            }
            finally
            {
                _log.LogInformation("Thread - " + Thread.CurrentThread.ManagedThreadId + ":End: Get account data for " + sid.Value + ". Found " + accountData.DisplayName);
                // Processed is set and all waiters are pulsed under the same lock they wait on, so
                // every Monitor.Wait loop above can re-check Processed and exit.
                lock (accountData.accountStateLock)
                {
                    accountData.Processed = true;
                    Monitor.PulseAll(accountData.accountStateLock);//Tell other threads that this account is now processed
                }
                accountData.GroupSIDs.Clear();
                accountData.GroupSIDs.TrimExcess(); // the account may be processed again for its members

                // The principal counter reports the cache size, which includes accounts other
                // threads are still resolving.
                OnProgressChanged(new ProgressChangedArgs(SelectedReport._cache.AccountDataCache.Count.ToString(), "Principals processed"));
            }
            return accountData;
        }

        /// <summary>
        /// Returns the value of the first RDN of a DN. For example, "CN=Manager
        /// One,OU=Staff,DC=example,DC=com" gives "Manager One". A parsing exception is logged and
        /// the whole DN is returned. An empty input returns an empty string.
        /// </summary>
        private string GetManagerName(string managerDN)
        {
            if (string.IsNullOrEmpty(managerDN))
            {
                return string.Empty;
            }
            string Result = managerDN;
            // Result = CN=Name LastName
            try
            {
                List<string> parsedDN = GetParts(managerDN);
                // Everything up to and including the first '=' is cut from the first part. Escaped
                // commas stay in the result with their backslash.
                Result = parsedDN[0].Remove(0, parsedDN[0].IndexOf('=') + 1);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Error parsing DN " + managerDN);
            }
            return Result;
        }

        /// <summary>
        /// Splits a DN at commas not preceded by a backslash. The appended comma makes the last
        /// component end like the others. For example, "CN=A,DC=x" becomes "CN=A,DC=x," and yields
        /// "CN=A" and "DC=x".
        /// </summary>
        private static List<string> GetParts(string dn)
        {
            List<string> parts = new List<string>();
            int start = 0;
            dn += ",";

            for (int i = 0; i < dn.Length; ++i)
            {
                if (dn[i] == ',' && dn[i - 1] != '\\')
                {
                    parts.Add(dn.Substring(start, i - start));
                    start = i + 1;
                }
            }

            return parts;
        }

        /// <summary>
        /// Collects an AD group's members in two phases: direct members from the Members
        /// enumeration, then accounts whose primary group is this group. Each new SID is screened
        /// by SID exclusion, resolved recursively through GetAccountData with the profile's
        /// nested-members flag and the same root, screened again by name and state, and appended.
        /// Both callers pass accountData.GroupMembers as groupMembers, so the duplicate check sees
        /// the members added in the first phase. Any exception ends collection and is reported, and
        /// the group entry is always closed.
        /// </summary>
        private void ProcessADGroupMembers(AccountData accountData, SearchResult AdObject, string folderPath, DirectoryEntry RootDE, List<AccountData> groupMembers, AccountData rootAccountData)
        {
            DirectoryEntry dirEntry = null;
            try
            {
                dirEntry = AdObject.GetDirectoryEntry();
                var memberList = GetADGroupMembers(dirEntry);
                for (int i = 0; i < memberList.Count; i++)
                {
                    // SIDs already collected, from either phase, are skipped, so a direct member
                    // that also has this group as primary group is added only once.
                    if (!groupMembers.Exists((accData) => { return accData.SidValue == memberList[i]; }))
                    {
                        var memberSID = new SecurityIdentifier(memberList[i]);
                        if (AccountSIDExcluded(memberSID.ToString()))
                        {
                            _log.LogDebug("Account excluded by SID value " + memberSID.ToString());
                            continue;
                        }
                        var memeberAccountData = GetAccountData(memberSID, folderPath, SelectedProfile.GetNestedGroupMembers, false, rootAccountData);
                        _log.LogInformation("GetAdGroupMembers - Group/Nested group - GetAccountData - for " + accountData.DisplayName + "; group member - " + memeberAccountData.DisplayName + "; root group - " + rootAccountData.DisplayName);
                        if (AccountExcluded(memeberAccountData))
                        {
                            continue;
                        }
                        accountData.GroupMembers.Add(memeberAccountData);
                    }
                }

                Cancellation.ThrowIfCancellationRequested();
                // The group's own SID string gives the primary group id, and the search runs
                // against the domain root RootDE.
                var prMemberList = GetADPrimaryGroupMembers(RootDE, accountData.SidValue, folderPath);
                for (int i = 0; i < prMemberList.Count; i++)
                {
                    if (!groupMembers.Exists((accData) => { return accData.SidValue == prMemberList[i]; }))
                    {
                        var memberSID = new SecurityIdentifier(prMemberList[i]);
                        if (AccountSIDExcluded(memberSID.ToString()))
                        {
                            _log.LogDebug("Account excluded by SID value " + memberSID.ToString());
                            continue;
                        }
                        var memeberAccountData = GetAccountData(memberSID, folderPath, SelectedProfile.GetNestedGroupMembers, false, rootAccountData);
                        _log.LogInformation("GetAdGroupMembers - Primary Group - GetAccountData - for " + accountData.DisplayName + "; group member - " + memeberAccountData.DisplayName + "; root group - " + rootAccountData.DisplayName);
                        if (AccountExcluded(memeberAccountData))
                        {
                            continue;
                        }
                        accountData.GroupMembers.Add(memeberAccountData);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to get group members for " + accountData.Name);
                ErrorCallback.Invoke(new ErrorLog("Failed to get group members for " + accountData.Name + ". Error: " + ex.Message, folderPath));
            }
            finally
            {
                if (dirEntry != null)
                {
                    dirEntry.Close();
                }
            }
        }

        private DirectoryEntry GetDirectoryEntry(string domainNameNetBios, ref string domainNameDns)
        {
            // Domain controller info is cached per NetBIOS domain for the whole report, so the
            // lookup against shareServer runs once per domain.
            var domainControllerInfo = SelectedReport._cache.DCInfoCache.GetOrAdd(domainNameNetBios, (domainName) => { return GetDomainControllerFromDomainName(domainName, shareServer, true); });

            if (domainControllerInfo != null)
            {
                domainNameDns = domainControllerInfo.DomainName;
                string LDAPBindString = domainControllerInfo.DomainName;
                // Flags records how the domain should be bound: 0 means not yet tested, 1 means
                // binding by DNS domain name worked, and 2 means it failed. In the last case the
                // domain controller address is used from then on. The probe runs only while Flags
                // is 0.
                if (domainControllerInfo.Flags == 0)
                {
                    try
                    {
                        var context = new System.DirectoryServices.ActiveDirectory.DirectoryContext(System.DirectoryServices.ActiveDirectory.DirectoryContextType.Domain, domainControllerInfo.DomainName);
                        if (SelectedProfile.UseAltCredentials)
                        {
                            context = new System.DirectoryServices.ActiveDirectory.DirectoryContext(System.DirectoryServices.ActiveDirectory.DirectoryContextType.Domain, domainControllerInfo.DomainName, SelectedProfile.AltUsername, (!string.IsNullOrEmpty(SelectedProfile.CmdPassword)) ? SelectedProfile.CmdPassword : SelectedProfile.AltPassword);
                        }
                        using (System.DirectoryServices.ActiveDirectory.Domain domain = System.DirectoryServices.ActiveDirectory.Domain.GetDomain(context))
                        {
                            domainControllerInfo.Flags = 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        domainControllerInfo.Flags = 2;
                        _log.LogError(ex, "Error binding to domain " + domainControllerInfo.DomainName + " using domain name");
                    }
                }
                if (domainControllerInfo.Flags == 2)
                {
                    // The leading "\\" of the domain controller address is removed, so "\\dc1"
                    // becomes "dc1".
                    LDAPBindString = domainControllerInfo.DomainControllerAddress.Replace("\\\\", string.Empty);
                }

                string ServerPath = "LDAP://" + LDAPBindString + "/DC=" + domainControllerInfo.DomainName.TrimEnd(new char[] { '.' }).Replace(".", ",DC=");
                if (!SelectedProfile.UseAltCredentials)
                {
                    return new DirectoryEntry(ServerPath);
                }
                else
                {
                    return new DirectoryEntry(ServerPath, SelectedProfile.AltUsername, (!string.IsNullOrEmpty(SelectedProfile.CmdPassword)) ? SelectedProfile.CmdPassword : SelectedProfile.AltPassword, System.DirectoryServices.AuthenticationTypes.Secure);
                }
            }
            else
            {
                // A missing DNS domain name fails the whole LDAP branch, where GetAccountData's
                // catch reports it for the account.
                throw new System.ApplicationException("DNS domain name for domain " + domainNameNetBios + " could not be found");
            }
        }
        private static List<string> GetADGroupMembers(DirectoryEntry groupEntry)
        {
            // Members without a readable SID are skipped.
            List<string> RetVal = new List<string>();
            // Members is invoked on the native group object, and each returned member is wrapped
            // in its own DirectoryEntry, which is disposed after its SID is read.
            foreach (object groupMember in (IEnumerable)groupEntry.Invoke("Members"))
            {
                using (DirectoryEntry member = new DirectoryEntry(groupMember))
                {
                    if (member.Properties.Contains("objectSid") && member.Properties["objectSid"].Value != null)
                    {
                        RetVal.Add(new SecurityIdentifier((byte[])member.Properties["objectSid"].Value, 0).Value);
                    }
                }
            }
            return RetVal;
        }

        /// <summary>
        /// The primary group id is the last dash-separated component of the group SID. For example,
        /// a SID ending in "-1105" yields the filter "primaryGroupID=1105". Any failure is logged
        /// and reported, and the SIDs found so far are returned.
        /// </summary>
        private List<string> GetADPrimaryGroupMembers(DirectoryEntry rootEntry, string groupSID, string folderPath)
        {
            List<string> RetVal = new List<string>();
            try
            {
                string[] parts = groupSID.Split(new char[] { '-' });
                if (parts.Length < 2)
                {
                    _log.LogInformation("Invalid objectSid. Not possible to get primary group members for group " + groupSID);
                    ErrorCallback.Invoke(new ErrorLog("Invalid objectSid. Not possible to get primary group members for group " + groupSID, folderPath));
                }
                string primaryGroupID = parts[parts.Length - 1];
                using (DirectorySearcher adSearcher = new DirectorySearcher(rootEntry))
                {
                    adSearcher.Filter = "primaryGroupID=" + primaryGroupID;
                    adSearcher.PageSize = 1000;
                    adSearcher.PropertiesToLoad.Add("objectSid");
                    using (SearchResultCollection AdResults = adSearcher.FindAll())
                    {
                        foreach (SearchResult sr in AdResults)
                        {
                            RetVal.Add(new SecurityIdentifier((byte[])sr.Properties["objectSid"][0], 0).Value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to get primary group members for " + groupSID);
                ErrorCallback.Invoke(new ErrorLog("Failed to get primary group members for " + groupSID, folderPath));
            }
            return RetVal;
        }

        //This will detect if this is an empty group or not. If it has no members from groupEntry.Invoke("Members", null)) and no any primary group members then this is an empty group!
        public bool GroupHaveNoMembers(DirectoryEntry groupEntry, DirectoryEntry rootEntry, bool isLocalGroup, string folderPath)
        {
            // One enumerated member is enough to prove the group is not empty, so the loop returns
            // on its first item.
            foreach (object groupMember in (IEnumerable)groupEntry.Invoke("Members"))
            {
                return false;
            }

            //If its not local group then we have already checked for primary group users no need to check for ad.
            if (isLocalGroup)
            {
                // A local group has no primary-group members to search for, so an empty Members
                // enumeration settles it.
                return true;
            }

            // An AD group can have members that appear only through primaryGroupID, so an empty
            // Members list is confirmed with that search before the group counts as empty.
            SecurityIdentifier groupSID = new SecurityIdentifier((byte[])groupEntry.Properties["objectSid"].Value, 0);
            return !HavePrimaryGroupMebers(rootEntry, groupSID.Value, folderPath);
        }
        /// <summary>
        /// Returns false when the search throws, after logging and reporting it. For
        /// GroupHaveNoMembers, that failure then reads as an empty group. Only distinguishedName is
        /// loaded, because only the number of results matters.
        /// </summary>
        public bool HavePrimaryGroupMebers(DirectoryEntry rootEntry, string groupSID, string folderPath)
        {
            bool haveMembers = false;
            try
            {
                string[] parts = groupSID.Split(new char[] { '-' });
                if (parts.Length < 2)
                {
                    _log.LogInformation("Invalid objectSid. Not possible to get primary group members for group " + groupSID);
                    ErrorCallback.Invoke(new ErrorLog("Invalid objectSid. Not possible to get primary group members for group " + groupSID, folderPath));
                }
                string primaryGroupID = parts[parts.Length - 1];

                using (DirectorySearcher adSearcher = new DirectorySearcher(rootEntry))
                {
                    adSearcher.Filter = "primaryGroupID=" + primaryGroupID;
                    adSearcher.PageSize = 1000;
                    adSearcher.PropertiesToLoad.Add("distinguishedName");
                    using (SearchResultCollection AdResults = adSearcher.FindAll())
                    {
                        haveMembers = AdResults.Count > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to check if this group (" + groupSID + ") is used as primary group for any object.");
                ErrorCallback.Invoke(new ErrorLog("Failed to get primary group members for " + groupSID, folderPath));
            }
            return haveMembers;
        }

        /// <summary>
        /// Enumerates a machine or builtin group's members through its DirectoryEntry and resolves
        /// each new SID recursively under the same root, with the profile's nested-members flag.
        /// Exceptions are not caught here; they leave GetAccountData after its finally has marked
        /// the account processed. Members are resolved with an empty folder path, so their error
        /// entries carry no folder.
        /// </summary>
        private void ProcessGroupMembers(GroupPrincipal groupPrincipal, List<AccountData> groupMembers, AccountData rootAccountData)
        {
            var principalMembers = (IEnumerable)((DirectoryEntry)groupPrincipal.GetUnderlyingObject()).Invoke("Members", null);
            foreach (var principalMember in principalMembers)
            {
                using (DirectoryEntry member = new DirectoryEntry(principalMember))
                {
                    if (member.Properties.Contains("objectSid"))
                    {
                        SecurityIdentifier memberSID = new SecurityIdentifier((byte[])member.Properties["objectSid"].Value, 0);
                        // SIDs already in the list are skipped, so a member returned twice by the
                        // enumeration is added once.
                        if (groupMembers.Exists((accountData) => { return accountData.Sid == memberSID; }))
                        {
                            continue;
                        }

                        if (AccountSIDExcluded(memberSID.ToString()))
                        {
                            _log.LogDebug("Account excluded by SID value " + memberSID.ToString());
                            continue;
                        }

                        var memeberAccountData = GetAccountData(memberSID, string.Empty, SelectedProfile.GetNestedGroupMembers, false, rootAccountData);
                        if (AccountExcluded(memeberAccountData))
                        {
                            continue;
                        }
                        groupMembers.Add(memeberAccountData);
                    }
                    else
                    {
                        // A member without an objectSid is reported and left out of the list.
                        _log.LogInformation("Cannot get SID from group member - " + principalMember.ToString());
                        ErrorCallback.Invoke(new ErrorLog("Cannot get SID from group member - " + principalMember.ToString()));
                    }
                }
            }
        }

        /// <summary>
        /// Folds a new rule into an existing one that has the same inheritance state, the same
        /// rights, the same SID (case-insensitive) and the same allow or deny kind. AppliesTo is
        /// OR-ed into the existing entry, and false is returned. For example, two allow rules with
        /// equal rights for one SID, one for this folder and one for subfolders, end as a single
        /// entry covering both.
        /// </summary>
        private bool NeedToAddFolderPermission(ObservableRangeCollection<Permission> folderPermissions, Permission newFolderPermission)
        {
            bool result = true;
            foreach (var perm in folderPermissions)
            {
                if (perm.IsInherited == newFolderPermission.IsInherited && perm.PermissionRights == newFolderPermission.PermissionRights)
                {
                    if (string.Compare(perm.SidString, newFolderPermission.SidString, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        if ((perm.Allow && newFolderPermission.Allow) || (!perm.Allow && !newFolderPermission.Allow))
                        {
                            perm.AppliesTo |= newFolderPermission.AppliesTo;
                            result = false;
                            break;
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Looks the SID up in a machine context: on shareServer, with the alternative credentials
        /// when enabled, or on the local machine otherwise. Returns null when nothing is found or
        /// any step throws, and the failure is only logged at information level, never reported.
        /// </summary>
        private Principal GetPrincipalBySID(string SID, string folderPath)
        {
            string PrincipalLocation = string.Empty;
            Principal principal = null;
            try
            {
                PrincipalContext principalContext;
                if (!string.IsNullOrEmpty(shareServer))
                {
                    if (!SelectedProfile.UseAltCredentials)
                    {
                        principalContext = new PrincipalContext(ContextType.Machine, shareServer);
                    }
                    else
                    {
                        principalContext = new PrincipalContext(ContextType.Machine, shareServer, SelectedProfile.AltUsername, (!string.IsNullOrEmpty(SelectedProfile.CmdPassword)) ? SelectedProfile.CmdPassword : SelectedProfile.AltPassword);
                    }
                }
                else
                {
                    principalContext = new PrincipalContext(ContextType.Machine);
                }
                PrincipalLocation = principalContext.ContextType.ToString();
                principal = Principal.FindByIdentity(principalContext, IdentityType.Sid, SID);
                _log.LogDebug("GetPrincipalBySID found - " + principal.Name);
            }
            catch (Exception ex)
            {
                _log.LogInformation(ex, "Failed to find principal by object SID - " + SID + " in " + PrincipalLocation);

            }
            return principal;
        }
    }
}
