/*
 * Wraps one NTFS access-control entry for an account as a bindable WPF model. A
 * FileSystemAccessRule or a saved database row becomes allow/deny, inheritance, an applies-to code
 * and normalised FileSystemRights, and the account's group membership is expanded into flat child
 * Permission entries. From the rights and the applies-to code it derives the basic permission set
 * shown in the Windows security dialog, which is cached per instance and in a static table shared
 * by all instances. It also derives advanced right flags, display strings and background brushes.
 * Save writes one row inside a caller-supplied transaction, and LoadAsync reads a report's rows
 * back, grouped by folder, rebuilding each entry's member expansion through the shared account
 * cache.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NTFSPermissionsAuditor.Core;
using NTFSPermissionsAuditor.Enums;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Media;



namespace NTFSPermissionsAuditor.Models;

public partial class Permission : ObservableObject, IEquatable<Permission>
{
    #region Static Fields and Properties

    /// <summary>
    /// These are frozen in the static constructor so that one brush instance can be shared by every
    /// Permission; BasicPermissionsBGColor picks among these four.
    /// </summary>
    private static readonly SolidColorBrush FullControlColor = new(System.Windows.Media.Color.FromRgb(239, 154, 154));
    private static readonly SolidColorBrush SpecialColor = new(System.Windows.Media.Color.FromRgb(129, 212, 250));
    private static readonly SolidColorBrush ModifyColor = new(System.Windows.Media.Color.FromRgb(255, 245, 157));
    private static readonly SolidColorBrush ReadColor = new(System.Windows.Media.Color.FromRgb(165, 214, 167));
    /// <summary>
    /// These are public brushes for row text: ForeGroundColor returns dark gray for entries whose
    /// filter state is DoesNotMatch and black otherwise.
    /// </summary>
    public static readonly SolidColorBrush ColorBrushBlack = new(Colors.Black);
    public static readonly SolidColorBrush ColorBrushDarkGray = new(Colors.DarkGray);

    /// <summary>
    /// Maps a (rights, applies-to) pair to its computed basic permission list, so each distinct
    /// combination is generated once. The same List instance is handed to every Permission with
    /// that pair, so callers must not modify it.
    /// </summary>
    private static readonly Dictionary<Tuple<FileSystemRights, int>, List<int>> BasicPermissionListCache = new();
    /// <summary>
    /// Fixed display order for BasicPermissionsList; each code becomes one row whether or not the
    /// entry holds it.
    /// </summary>
    private static readonly List<int> SortedAllBasicPermissions = new() { BasicPermissionType.FullControl, BasicPermissionType.Modify, BasicPermissionType.ReadAndExecute, BasicPermissionType.ListFolderContents, BasicPermissionType.Read, BasicPermissionType.Write, BasicPermissionType.Special };
    /// <summary>
    /// Fixed display order for AdvancedPermissionsList; each right is tested against
    /// PermissionRights as a full bit mask.
    /// </summary>
    private static readonly List<FileSystemRights> SortedAllAdvancedPermissions = new()
    {
        FileSystemRights.FullControl, FileSystemRights.ExecuteFile, FileSystemRights.ListDirectory,
        FileSystemRights.ReadAttributes, FileSystemRights.ReadExtendedAttributes, FileSystemRights.CreateFiles,
        FileSystemRights.AppendData, FileSystemRights.WriteAttributes, FileSystemRights.WriteExtendedAttributes,
        FileSystemRights.DeleteSubdirectoriesAndFiles, FileSystemRights.Delete, FileSystemRights.ReadPermissions,
        FileSystemRights.ChangePermissions, FileSystemRights.TakeOwnership
    };

    /// <summary>
    /// Generic rights occupy the top four bits of an access mask; the top bit is written as
    /// int.MinValue because that bit pattern does not fit a positive int literal.
    /// </summary>
    private const FileSystemRights GenericRead = (FileSystemRights)int.MinValue;
    private const FileSystemRights GenericWrite = (FileSystemRights)0x40000000;
    private const FileSystemRights GenericExecute = (FileSystemRights)0x20000000;
    private const FileSystemRights GenericAll = (FileSystemRights)0x10000000;
    /// <summary>
    /// AND with this mask clears the four generic bits and keeps the lower 28.
    /// </summary>
    private const FileSystemRights StandardRightsMask = (FileSystemRights)0x0FFFFFFF;

    static Permission()
    {
        // Freezing makes the brushes immutable, which WPF requires before a brush can be used from
        // threads other than the one that created it.
        FullControlColor.Freeze();
        SpecialColor.Freeze();
        ModifyColor.Freeze();
        ReadColor.Freeze();
        ColorBrushBlack.Freeze();
        ColorBrushDarkGray.Freeze();
    }
    #endregion

    #region Constructors

    public Permission() { }

    public Permission(AccountData accountData) => AccountData = accountData;

    /// <summary>
    /// Rights are normalised and the inheritance flags are reduced to an applies-to code before any
    /// member expansion, because ProcessGroupMembers copies those values into every child entry.
    /// </summary>
    public Permission(FileSystemAccessRule fsar, AccountData accountData, bool processNestedMembers = true, bool processMembers = true)
    {
        AccountData = accountData;
        fileSystemAccessRule = fsar;
        Allow = fsar.AccessControlType == AccessControlType.Allow;
        IsInherited = fsar.IsInherited;
        PermissionRights = FileSystemRightsCorrector(fsar.FileSystemRights);
        AppliesTo = GetAppliesTo(fsar.InheritanceFlags, fsar.PropagationFlags);
        if (processMembers)
        {
            // groupSIDs exists only during expansion. It records each group already expanded under
            // this root, so a group reached twice, including through a membership cycle, is not
            // expanded again; it is released afterwards.
            groupSIDs = [];
            ProcessGroupMembers(this, AccountData.GroupMembers, AccountData.Sid, AccountData.AccountName, processNestedMembers);
            groupSIDs.Clear(); groupSIDs = null;
        }
    }

    /// <summary>
    /// Rebuilds an entry from a database row whose values arrive as raw reader objects. The account
    /// is found by mapping the stored account id to a SID string and then reading the shared
    /// account cache, so both must already hold that account.
    /// </summary>
    public Permission(object id, object accountDataId, object inherited, object allow, object appliesTo, object rights, 
                        object parentGroup, bool processNestedMembers, Core.Cache cache)
    {
        Id = Convert.ToInt32(id);
        string sidValue = cache.AccountDataIDMapping[Convert.ToInt32(accountDataId)];
        AccountData = cache.AccountDataCache[sidValue];
        IsInherited = Convert.ToBoolean(inherited);
        // A database NULL leaves Allow at its default of false, so such rows display as Deny.
        if (!DBNull.Value.Equals(allow)) Allow = Convert.ToBoolean(allow);
        AppliesTo = Convert.ToByte(appliesTo);
        // Stored rights were already normalised before saving, so no generic-bit mapping is
        // applied here.
        PermissionRights = (FileSystemRights)Convert.ToInt32(rights);
        // Save writes the ParentGroupName property, which yields N/A for an empty name, so
        // top-level entries come back holding the literal N/A.
        ParentGroupName = Convert.ToString(parentGroup);
        // Unlike the rule constructor, expansion always runs here; processNestedMembers only
        // controls whether it goes deeper than the direct members.
        groupSIDs = [];
        ProcessGroupMembers(this, AccountData.GroupMembers, AccountData.Sid, AccountData.AccountName, processNestedMembers);
        groupSIDs.Clear(); groupSIDs = null;
    }
    #endregion

    #region Private Methods

    private FileSystemAccessRule fileSystemAccessRule;
    private List<string> groupSIDs;
    /// <summary>
    /// Adds one child Permission per group member to rootPermission.GroupMemberPermissions, copying
    /// the root's allow flag, inheritance, rights and applies-to code. Every level lands in the
    /// root's single flat collection. A nested group's members are added before the entry for that
    /// group itself, because the recursion runs first.
    /// </summary>
    private void ProcessGroupMembers(Permission rootPermission, List<AccountData> groupMembers, SecurityIdentifier objectSID, string groupName, bool processNestedMembers = true)
    {
        // Groups larger than MaxInlineMemberExpansion are skipped entirely, at the top level and
        // at any nesting depth; with the limit at 1000, a 1001-member group yields no child
        // entries.
        if (MaxInlineMemberExpansion > 0 && groupMembers.Count > MaxInlineMemberExpansion)
            return;

        // Empty groups and plain accounts add nothing; the SID check against the root's list stops
        // repeated or cyclic expansion.
        if (groupMembers.Count > 0 && !rootPermission.groupSIDs.Contains(objectSID.Value))
        {
            rootPermission.groupSIDs.Add(objectSID.Value);
            foreach (AccountData groupMember in groupMembers)
            {
                Permission p = new(groupMember);
                p.Allow = rootPermission.Allow;
                p.IsInherited = rootPermission.IsInherited;
                p.PermissionRights = rootPermission.PermissionRights;
                p.AppliesTo = rootPermission.AppliesTo;
                // ParentGroupName records the path of groups: members of Admins get Admins, and
                // members of a nested Ops group get Admins->Ops.
                p.ParentGroupName = groupName;
                if (processNestedMembers && groupMember.GroupMembers.Count > 0)
                    ProcessGroupMembers(rootPermission, groupMember.GroupMembers, groupMember.Sid, groupName + "->" + groupMember.AccountName);
                rootPermission.GroupMemberPermissions.Add(p);
            }
        }
    }

    /// <summary>
    /// Only None and InheritOnly propagation are recognised. Any other combination, such as
    /// NoPropagateInherit, or InheritOnly with no inheritance flags, gives Unknown.
    /// </summary>
    private byte GetAppliesTo(InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags)
    {
        if (propagationFlags == PropagationFlags.None && (inheritanceFlags == (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit)))
            return AppliesToType.ThisFolderSubFoldersAndFiles;
        else if (propagationFlags == PropagationFlags.None && inheritanceFlags == InheritanceFlags.ContainerInherit)
            return AppliesToType.ThisFolderAndSubFolders;
        else if (propagationFlags == PropagationFlags.None && inheritanceFlags == InheritanceFlags.None)
            return AppliesToType.ThisFolderOnly;
        else if (propagationFlags == PropagationFlags.None && inheritanceFlags == InheritanceFlags.ObjectInherit)
            return AppliesToType.ThisFolderAndFiles;
        else if (propagationFlags == PropagationFlags.InheritOnly && (inheritanceFlags == (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit)))
            return AppliesToType.SubFoldersAndFilesOnly;
        else if (propagationFlags == PropagationFlags.InheritOnly && inheritanceFlags == InheritanceFlags.ContainerInherit)
            return AppliesToType.SubFoldersOnly;
        else if (propagationFlags == PropagationFlags.InheritOnly && inheritanceFlags == InheritanceFlags.ObjectInherit)
            return AppliesToType.FilesOnly;
        else
            return AppliesToType.Unknown;
    }

    /// <summary>
    /// The four generic checks are independent and can all apply. Example: GenericRead with
    /// GenericExecute gives ListDirectory, ReadExtendedAttributes, ReadAttributes, ExecuteFile,
    /// ReadPermissions and Synchronize, which is ReadAndExecute plus Synchronize once the generic
    /// bits are stripped.
    /// </summary>
    private FileSystemRights FileSystemRightsCorrector(FileSystemRights fsRights)
    {
        // Generic rights are mapped to the specific rights they stand for
        if ((fsRights & GenericRead) != 0)
            { fsRights |= FileSystemRights.ListDirectory | FileSystemRights.ReadExtendedAttributes | 
                                                                                FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize; }
        if ((fsRights & GenericWrite) != 0)
            { fsRights |= FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes |
                                                                                FileSystemRights.WriteAttributes | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize; }
        if ((fsRights & GenericExecute) != 0)
            { fsRights |= FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes |
                                                                                FileSystemRights.ReadPermissions | FileSystemRights.Synchronize; }
        // GenericAll adds the whole FullControl mask, so GeneratePermissionsList later classifies
        // the entry as Full Control.
        if ((fsRights & GenericAll) != 0)
            { fsRights |= FileSystemRights.FullControl; }

        fsRights &= StandardRightsMask; // strip the generic rights bits

        return fsRights;
    }
    private List<int> basicPermList;
    /// <summary>
    /// The list is computed on first read and kept for the instance's lifetime. Later changes to
    /// PermissionRights or AppliesTo do not refresh it, so both must be set before anything reads a
    /// derived property.
    /// </summary>
    public List<int> BasicPermList => basicPermList ??= GetBasicPermissionsList();
    private List<int> GetBasicPermissionsList()
    {
        // AppliesTo is part of the key because the ReadAndExecute branch of
        // GeneratePermissionsList depends on it.
        var key = Tuple.Create(PermissionRights, AppliesTo);
        if (!BasicPermissionListCache.ContainsKey(key))
            BasicPermissionListCache[key] = GeneratePermissionsList();

        return BasicPermissionListCache[key];
    }

    /// <summary>
    /// Classifies PermissionRights into basic permission codes. Each group of bits is XOR-ed out
    /// only after an AND test has proved all its bits set, so the XOR clears them; whatever remains
    /// other than Synchronize marks the entry as Special.
    /// </summary>
    private List<int> GeneratePermissionsList()
    {
        FileSystemRights remainingPermissionRights = PermissionRights;
        List<int> localBasicPermList = [];

        // Full Control implies every other basic permission and returns without checking for
        // leftover bits, so Special is never added here.
        if ((remainingPermissionRights & FileSystemRights.FullControl) == FileSystemRights.FullControl)
            return [BasicPermissionType.FullControl, BasicPermissionType.Modify, BasicPermissionType.ReadAndExecute, BasicPermissionType.ListFolderContents, BasicPermissionType.Read, BasicPermissionType.Write];

        if ((remainingPermissionRights & FileSystemRights.Modify) == FileSystemRights.Modify)
        {
            localBasicPermList.Add(BasicPermissionType.Modify);
            localBasicPermList.Add(BasicPermissionType.ReadAndExecute);
            localBasicPermList.Add(BasicPermissionType.ListFolderContents);
            localBasicPermList.Add(BasicPermissionType.Read);
            localBasicPermList.Add(BasicPermissionType.Write);
            // Example: Modify plus Synchronize leaves only Synchronize, so no Special is added;
            // Modify plus ChangePermissions leaves ChangePermissions and adds Special.
            remainingPermissionRights ^= FileSystemRights.Modify;
            if (remainingPermissionRights != FileSystemRights.Synchronize && remainingPermissionRights != 0)
                localBasicPermList.Add(BasicPermissionType.Special);
            return localBasicPermList;
        }

        if ((remainingPermissionRights & FileSystemRights.Write) == FileSystemRights.Write)
        {
            localBasicPermList.Add(BasicPermissionType.Write);
            remainingPermissionRights ^= FileSystemRights.Write;
        }

        // The codes produced depend on scope. Folder-and-subfolders gives List Folder Contents
        // only; folder-subfolders-and-files gives Read and Execute, Read and List Folder Contents.
        // Any other scope marks Special and returns at once, keeping Write if it was already
        // added.
        if ((remainingPermissionRights & FileSystemRights.ReadAndExecute) == FileSystemRights.ReadAndExecute)
        {
            if (AppliesTo == AppliesToType.ThisFolderAndSubFolders) { localBasicPermList.Add(BasicPermissionType.ListFolderContents); }
            else if (AppliesTo == AppliesToType.ThisFolderSubFoldersAndFiles)
            {
                localBasicPermList.Add(BasicPermissionType.ReadAndExecute);
                localBasicPermList.Add(BasicPermissionType.Read);
                localBasicPermList.Add(BasicPermissionType.ListFolderContents);
            }
            else { localBasicPermList.Add(BasicPermissionType.Special); return localBasicPermList; }
            // ReadAndExecute contains all of Read's bits, so after this XOR the Read test below
            // cannot match.
            remainingPermissionRights ^= FileSystemRights.ReadAndExecute;
        }

        if ((remainingPermissionRights & FileSystemRights.Read) == FileSystemRights.Read)
        {
            localBasicPermList.Add(BasicPermissionType.Read);
            remainingPermissionRights ^= FileSystemRights.Read;
        }

        // When nothing but Synchronize is left, Special is added only if no basic code matched, so
        // an entry with no rights or with Synchronize alone still shows Special. Example: Read
        // plus Write plus Synchronize gives Write, then Read.
        if (remainingPermissionRights == 0 || remainingPermissionRights == FileSystemRights.Synchronize)
        {
            if (localBasicPermList.Count == 0) localBasicPermList.Add(BasicPermissionType.Special);
        }
        else { localBasicPermList.Add(BasicPermissionType.Special); }

        return localBasicPermList;
    }
    #endregion

    #region Public Methods

    /// <summary>
    /// Joins with commas the names of advanced items whose Allow or Deny flag is set. Example:
    /// "Delete, Read Permissions, " is trimmed to "Delete, Read Permissions," and then the final
    /// comma is removed. No set flags gives an empty string.
    /// </summary>
    private string GetAdvancedPermissionsString()
    {
        string perms = string.Empty;
        foreach (PermissionItem obj in AdvancedPermissionsList)
        {
            if (obj.Allow || obj.Deny) // Check if either flag is explicitly true
                perms += obj.Name + ", "; // Add the name to the permissions string
        }
        return perms.Trim().TrimEnd(',');
    }

    /// <summary>
    /// Builds the grid summary from BasicPermList. Full Control short-circuits, Modify reports only
    /// itself plus Special, and Read and Execute hides Read and List Folder Contents; Write and
    /// Special are then appended. Example: [Write, Read] gives "Read, Write", and an empty result
    /// falls back to Special.
    /// </summary>
    private string GetBasicPermissionsString()
    {
        string strPermissions = string.Empty;
        if (BasicPermList.Contains(BasicPermissionType.FullControl)) return "Full Control";
        if (BasicPermList.Contains(BasicPermissionType.Modify)) { strPermissions = "Modify"; if (BasicPermList.Contains(BasicPermissionType.Special)) strPermissions += ", Special"; return strPermissions; }
        if (BasicPermList.Contains(BasicPermissionType.ReadAndExecute)) strPermissions = "Read and Execute";
        else
        {
            if (BasicPermList.Contains(BasicPermissionType.Read)) strPermissions = "Read";
            if (BasicPermList.Contains(BasicPermissionType.ListFolderContents)) { if (!string.IsNullOrEmpty(strPermissions)) strPermissions += ", "; strPermissions += "List Folder Contents"; }
        }
        if (BasicPermList.Contains(BasicPermissionType.Write)) { if (!string.IsNullOrEmpty(strPermissions)) strPermissions += ", "; strPermissions += "Write"; }
        if (BasicPermList.Contains(BasicPermissionType.Special)) { if (!string.IsNullOrEmpty(strPermissions)) strPermissions += ", "; strPermissions += "Special"; }
        if (string.IsNullOrEmpty(strPermissions)) return "Special";
        return strPermissions;
    }

    /// <summary>
    /// Display name for one basic code; any code not listed, including Special, gives Special.
    /// </summary>
    private string GetBasicPermissionsString(int Permissions)
    {
        if (Permissions == BasicPermissionType.FullControl) return "Full Control";
        if (Permissions == BasicPermissionType.Modify) return "Modify";
        if (Permissions == BasicPermissionType.ReadAndExecute) return "Read and Execute";
        if (Permissions == BasicPermissionType.Read) return "Read";
        if (Permissions == BasicPermissionType.Write) return "Write";
        if (Permissions == BasicPermissionType.ListFolderContents) return "List Folder Contents";
        return "Special";
    }

    /// <summary>
    /// Display name for a single advanced right, matched by exact value, so any combined mask other
    /// than FullControl gives Unknown.
    /// </summary>
    private string GetAdvancedPermissionsString(FileSystemRights Permissions)
    {
        if (Permissions == FileSystemRights.FullControl) return "Full Control";
        if (Permissions == FileSystemRights.ExecuteFile) return "Traverse Folder / Execute File";
        if (Permissions == FileSystemRights.ListDirectory) return "List Folder / Read Data";
        if (Permissions == FileSystemRights.ReadAttributes) return "Read Attributes";
        if (Permissions == FileSystemRights.ReadExtendedAttributes) return "Read Extended Attributes";
        if (Permissions == FileSystemRights.CreateFiles) return "Create Files / Write Data";
        if (Permissions == FileSystemRights.AppendData) return "Create Folders / Append Data";
        if (Permissions == FileSystemRights.WriteAttributes) return "Write Attributes";
        if (Permissions == FileSystemRights.WriteExtendedAttributes) return "Write Extended Attributes";
        if (Permissions == FileSystemRights.DeleteSubdirectoriesAndFiles) return "Delete Subfolders and Files";
        if (Permissions == FileSystemRights.Delete) return "Delete";
        if (Permissions == FileSystemRights.ReadPermissions) return "Read Permissions";
        if (Permissions == FileSystemRights.ChangePermissions) return "Change Permissions";
        if (Permissions == FileSystemRights.TakeOwnership) return "Take Ownership";

        return "Unknown";
    }

    #endregion
    #region Save and Load

    /// <summary>
    /// Save a Permission object to a Report in the NTFSAuditDB database
    /// </summary>
    /// <param name="dbConn">DB connection to use</param>
    /// <param name="transaction">Current Transaction.  This is handled outside of this function</param>
    /// <param name="reportID">Report ID where this permission will be added</param>
    /// <param name="folderID">Folder ID where permission is found on the report</param>
    public void Save(System.Data.SQLite.SQLiteConnection dbConn, System.Data.SQLite.SQLiteTransaction transaction, int reportID, int folderID)
    {
        // Negative folder ids are rejected with ArgumentException before any SQL runs.
        if (folderID > -1)
        {
            // Values are bound as named parameters matching the INSERT placeholders; AccountData
            // must be set, since its Id supplies AccountDataId.
            System.Data.SQLite.SQLiteParameter[] p =
                {
                new System.Data.SQLite.SQLiteParameter("@FolderId", folderID),
                new System.Data.SQLite.SQLiteParameter("@ReportId", reportID),
                new System.Data.SQLite.SQLiteParameter("@IsInherited", IsInherited),
                new System.Data.SQLite.SQLiteParameter("@Allow", Allow),
                new System.Data.SQLite.SQLiteParameter("@AppliesTo", AppliesTo),
                new System.Data.SQLite.SQLiteParameter("@PermissionRights", PermissionRights),
                new System.Data.SQLite.SQLiteParameter("@AccountDataId", AccountData.Id),
                new System.Data.SQLite.SQLiteParameter("@ParentGroupName", ParentGroupName)
            };
            using (System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand("INSERT INTO Permission (FolderId, ReportId, IsInherited, Allow, AppliesTo, PermissionRights, AccountDataId, ParentGroupName) VALUES (@FolderId, @ReportId, @IsInherited, @Allow, @AppliesTo, @PermissionRights, @AccountDataId, @ParentGroupName)", dbConn, transaction))
            {
                command.Parameters.AddRange(p);
                command.ExecuteNonQuery();
            }
        }
        else
            throw new ArgumentException("Incorrect folder ID!", nameof(folderID));
    }

    /// <summary>
    /// Load Permissions from a Report
    /// </summary>
    /// <param name="dbConn">DB connection to use</param>
    /// <param name="transaction">Current Transaction.  This is handled outside of this function</param>
    /// <param name="reportID">Report ID to load permissions from</param>    
    /// <param name="getNestedMembers">If true will recurse group members of group members</param>
    public static async Task<Dictionary<int, Utils.ObservableRangeCollection<Models.Permission>>> LoadAsync(System.Data.SQLite.SQLiteConnection dbConn,
                                                                System.Data.SQLite.SQLiteTransaction transaction, int reportID, bool getNestedMembers, Core.Cache cache)
    {
        // Maps each FolderId to the entries found on that folder for the report; folders without
        // entries get no key.
        Dictionary<int, Utils.ObservableRangeCollection<Permission>> Permissions = new Dictionary<int, Utils.ObservableRangeCollection<Permission>>();
        string loadPermissionsSQL = @"
        SELECT Id, FolderId, ReportId, IsInherited, Allow, AppliesTo, PermissionRights, AccountDataId, ParentGroupName 
        FROM Permission 
        WHERE ReportId = @reportId 
        ORDER BY FolderID";
        // Rows arrive ordered by folder, but grouping goes through a dictionary, so the result
        // does not depend on that order.
        using (var command = new System.Data.SQLite.SQLiteCommand(loadPermissionsSQL, dbConn))
        {
            command.Transaction = transaction;
            command.Parameters.AddWithValue("@reportId", reportID);
            using (DbDataReader reader = await command.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    int currentFolderid = Convert.ToInt32(reader["FolderId"]);
                    // Each row rebuilds its member expansion through the Permission constructor,
                    // so load time grows with group sizes as well as with row count.
                    Permission p = new Permission(reader["Id"], reader["AccountDataId"], reader["IsInherited"], 
                                                    reader["Allow"], reader["AppliesTo"], reader["PermissionRights"], reader["ParentGroupName"], getNestedMembers, cache);
                    if (Permissions.ContainsKey(currentFolderid))
                        Permissions[currentFolderid].Add(p);
                    else
                        Permissions[currentFolderid] = new Utils.ObservableRangeCollection<Permission>() { p };
                }
            }
        }

        return Permissions;
    }

    #endregion

    #region Properties

    /// <summary>
    /// The ObservableProperty fields generate public Id, AccountDataId and AccountData properties
    /// that raise change notifications; the plain auto-properties beside them do not.
    /// </summary>
    [ObservableProperty] private int id;
    public int ReportId { get; set; }
    public bool IsInherited { get; internal set; }
    public bool Allow { get; internal set; }
    public int AppliesTo { get; set; }
    public FileSystemRights PermissionRights { get; internal set; }

    [ObservableProperty] private int accountDataId;
    [ObservableProperty] private AccountData accountData;

    /// <summary>
    /// Backing field for FilterState. Setting FilterState also raises a change for ForeGroundColor,
    /// because that brush is derived from it.
    /// </summary>
    private Filters.FilterItem.FilterStates filterState = Filters.FilterItem.FilterStates.NotApplicable;
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public Filters.FilterItem.FilterStates FilterState { get => filterState; set { SetProperty(ref filterState, value); OnPropertyChanged(nameof(ForeGroundColor)); } }
    public SolidColorBrush ForeGroundColor => FilterState == Filters.FilterItem.FilterStates.DoesNotMatch ? ColorBrushDarkGray : ColorBrushBlack;


    /// <summary>
    /// These pass-through properties read AccountData directly, so they cannot be read after
    /// Cleanup has set it to null.
    /// </summary>
    public string TypeString => AccountData.TypeString;
    public string DisplayName => AccountData.DisplayName;
    public string Description => AccountData.Description;
    public string AccountName => AccountData.AccountName;
    public string Manager => AccountData.Manager;
    public string Department => AccountData.Department;
    public string JobTitle => AccountData.JobTitle;
    public bool NoGroupMembers => AccountData.NoGroupMembers;
    public bool ShowIsGroupEmpty => AccountData.ShowIsGroupEmpty;
    public bool IsAccountType => AccountData.IsAccountType;
    public string SidString => AccountData.SidValue;
    private string _parentGroupName = null;
    /// <summary>
    /// A null or empty stored name reads back as N/A.
    /// </summary>
    public string ParentGroupName { get { return string.IsNullOrEmpty(_parentGroupName) ? "N/A" : _parentGroupName; } set => SetProperty(ref _parentGroupName, value); }

    public string AllowText => Allow ? "Allow" : "Deny";

    public bool Disabled => AccountData.Disabled;
    /// <summary>
    /// Text for each applies-to code set by GetAppliesTo; codes outside the seven known ones show
    /// Unknown.
    /// </summary>
    public string AppliesToText
    {
        get
        {
            switch (AppliesTo)
            {
                case AppliesToType.ThisFolderOnly: return "This folder only";
                case AppliesToType.ThisFolderSubFoldersAndFiles: return "This folder, subfolders and files";
                case AppliesToType.ThisFolderAndSubFolders: return "This folder and subfolders";
                case AppliesToType.ThisFolderAndFiles: return "This folder and files";
                case AppliesToType.SubFoldersAndFilesOnly: return "Subfolders and files only";
                case AppliesToType.SubFoldersOnly: return "Subfolders only";
                case AppliesToType.FilesOnly: return "Files only";
                default: return "Unknown";
            }
        }
    }
    /// <summary>
    /// Releases child entries recursively first, then drops this entry's account reference.
    /// </summary>
    public void Cleanup()
    {
        foreach (Permission p in GroupMemberPermissions) p.Cleanup();
        GroupMemberPermissions.Clear();
        AccountData = null;

    }


    public string BasicPermissions => GetBasicPermissionsString(); public string AdvancedPermissions => GetAdvancedPermissionsString();

    /// <summary>
    /// Brush priority is Full Control, then Special, then Write or Modify, then any read-type code;
    /// an entry with none of these uses the Special colour. Example: [Write, Read] is
    /// Modify-coloured, while [Read, Special] is Special-coloured.
    /// </summary>
    public SolidColorBrush BasicPermissionsBGColor =>
        BasicPermList.Contains(BasicPermissionType.FullControl) ? FullControlColor :
        BasicPermList.Contains(BasicPermissionType.Special) ? SpecialColor :
        BasicPermList.Contains(BasicPermissionType.Write) || BasicPermList.Contains(BasicPermissionType.Modify) ? ModifyColor :
        !BasicPermList.Contains(BasicPermissionType.ListFolderContents) && !BasicPermList.Contains(BasicPermissionType.Read) && !BasicPermList.Contains(BasicPermissionType.ReadAndExecute) ? SpecialColor : ReadColor;


    ObservableCollection<Permission> _groupMemberPermissions = null;
    /// <summary>
    /// The limit is read on each expansion, so a change affects only entries built afterwards.
    /// </summary>
    public static int MaxInlineMemberExpansion = 1000;   // groups with more members than this are not expanded; 0 means unlimited
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public ObservableCollection<Permission> GroupMemberPermissions
    {
        // The collection is created on first access, so the getter never returns null unless null
        // was assigned.
        get => _groupMemberPermissions ??= new ObservableCollection<Permission>();
        set
        {
            // Only a different collection instance raises a change notification.
            if (_groupMemberPermissions != value)
            {
                _groupMemberPermissions = value;
                OnPropertyChanged(nameof(GroupMemberPermissions));
            }
        }
    }
    /// <summary>
    /// Builds seven items in SortedAllBasicPermissions order; held codes get the entry's Allow
    /// flag, and the others use the single-argument constructor.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public List<PermissionItem> BasicPermissionsList
    {
        get
        {
            List<PermissionItem> perms = [];
            foreach (int p in SortedAllBasicPermissions)
            {
                if (BasicPermList.Contains(p))
                    perms.Add(new PermissionItem(GetBasicPermissionsString(p), Allow));
                else
                    perms.Add(new PermissionItem(GetBasicPermissionsString(p)));
            }
            return perms;
        }
    }

    /// <summary>
    /// One item per right in SortedAllAdvancedPermissions. A right counts as held only when every
    /// bit of its mask is set, so FullControl needs the complete mask.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public List<PermissionItem> AdvancedPermissionsList
    {
        get
        {
            List<PermissionItem> advancedPerms = [];
            foreach (FileSystemRights p in SortedAllAdvancedPermissions)
            {
                if ((PermissionRights & p) != p) advancedPerms.Add(new PermissionItem(GetAdvancedPermissionsString(p)));
                else advancedPerms.Add(new PermissionItem(GetAdvancedPermissionsString(p), Allow));
            }
            return advancedPerms;
        }
    }

    public int Type => AccountData.Type;

    /// <summary>
    /// Per-column flags for the basic codes, read from the cached BasicPermList.
    /// </summary>
    public bool BPFullControl => BasicPermList.Contains(BasicPermissionType.FullControl);
    public bool BPModify => BasicPermList.Contains(BasicPermissionType.Modify);
    public bool BPReadAndExecute => BasicPermList.Contains(BasicPermissionType.ReadAndExecute);
    public bool BPListFolderContents => BasicPermList.Contains(BasicPermissionType.ListFolderContents);
    public bool BPRead => BasicPermList.Contains(BasicPermissionType.Read);
    public bool BPWrite => BasicPermList.Contains(BasicPermissionType.Write);
    public bool BPSpecial => BasicPermList.Contains(BasicPermissionType.Special);

    /// <summary>
    /// Each advanced-right flag tests the full mask of its right against PermissionRights, matching
    /// the test in AdvancedPermissionsList.
    /// </summary>
    public bool APFullControl => (PermissionRights & FileSystemRights.FullControl) == FileSystemRights.FullControl;
    public bool APExecuteFile => (PermissionRights & FileSystemRights.ExecuteFile) == FileSystemRights.ExecuteFile;
    public bool APReadData => (PermissionRights & FileSystemRights.ListDirectory) == FileSystemRights.ListDirectory;
    public bool APReadAttributes => (PermissionRights & FileSystemRights.ReadAttributes) == FileSystemRights.ReadAttributes;
    public bool APReadExtendedAttributes => (PermissionRights & FileSystemRights.ReadExtendedAttributes) == FileSystemRights.ReadExtendedAttributes;
    public bool APWriteData => (PermissionRights & FileSystemRights.CreateFiles) == FileSystemRights.CreateFiles;
    public bool APAppendData => (PermissionRights & FileSystemRights.AppendData) == FileSystemRights.AppendData;
    public bool APWriteAttributes => (PermissionRights & FileSystemRights.WriteAttributes) == FileSystemRights.WriteAttributes;
    public bool APWriteExtendedAttributes => (PermissionRights & FileSystemRights.WriteExtendedAttributes) == FileSystemRights.WriteExtendedAttributes;
    public bool APDeleteSubdirectoriesAndFiles => (PermissionRights & FileSystemRights.DeleteSubdirectoriesAndFiles) == FileSystemRights.DeleteSubdirectoriesAndFiles;
    public bool APDelete => (PermissionRights & FileSystemRights.Delete) == FileSystemRights.Delete;
    public bool APReadPermissions => (PermissionRights & FileSystemRights.ReadPermissions) == FileSystemRights.ReadPermissions;
    public bool APChangePermissions => (PermissionRights & FileSystemRights.ChangePermissions) == FileSystemRights.ChangePermissions;
    public bool APTakeOwnership => (PermissionRights & FileSystemRights.TakeOwnership) == FileSystemRights.TakeOwnership;
    #endregion


    /// <summary>
    /// Two entries are equal when account type, rights mask and SID string match; allow or deny,
    /// inheritance and applies-to scope are not compared.
    /// </summary>
    public bool Equals(Permission other)
    {
        return Type == other.Type && PermissionRights == other.PermissionRights && SidString.Equals(other.SidString);
    }

}
