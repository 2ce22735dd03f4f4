/*
 * Models one access-control entry for one account on a folder, built either from a
 * FileSystemAccessRule read from disk or from a row of the PERMISSIONS table. Each constructor
 * that takes a rule or a row normalizes the rights, sets the AppliesTo scope code and expands the
 * account's group members into child Permission objects that copy the same rights. The display
 * properties derive from PermissionRights and AppliesTo: a basic-permission list (cached
 * statically per rights and scope) and a per-bit advanced list. These feed the text, check-box and
 * brush properties a WPF view binds to. Save writes one row; Load reads every row of a report back
 * and groups them by folder id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.SQLite;
using System.Linq;
using System.Security.Principal;
using System.Security.AccessControl;
using System.IO;
using Alphaleonis.Win32.Security;
using System.Windows.Media;
using Alphaleonis.Win32.Filesystem;
using GalaSoft.MvvmLight;
using NTFSPermissionsAuditor.Utils;
using NTFSPermissionsAuditor.Core;
using NTFSPermissionsAuditor.Filters;
using CommonServiceLocator;

namespace NTFSPermissionsAuditor.Model
{
	/// <summary>
	/// One allow or deny entry for one account. Members reached through the account's groups are
	/// kept as extra Permission objects in GroupMemberPermissions. ObservableObject supplies the
	/// Set calls that raise change notifications, and the Equals method at the end meets
	/// IEquatable.
	/// </summary>
	public class Permission : ObservableObject,  IEquatable<Permission>
	{

        /// <summary>
        /// Table name pasted into the SQL text of both Save and Load, so both must agree on the
        /// same table.
        /// </summary>
        public static readonly string TABLE_NAME = "PERMISSIONS";

        /// <summary>
        /// Marker placed in basic-permission lists for rights that fit none of the named basic
        /// groups. Its value differs from every FileSystemRights value those lists hold, so
        /// Contains checks can tell them apart.
        /// </summary>
        private const int SpecialPermission = 999999999;

        /// <summary>
        /// Rule passed to the file-system constructor; the other constructors leave it null.
        /// </summary>
        private FileSystemAccessRule fileSystemAccessRule;
        /// <summary>
        /// Holds the list returned by GetBasicPermissionsList after the first read of
        /// BasicPermList. It can be the very same List object that the static cache hands to other
        /// instances.
        /// </summary>
        private List<int> basicPermList;
        /// <summary>
        /// SIDs of groups already expanded for this root permission. It exists only while a
        /// constructor runs and is set back to null before the constructor returns.
        /// </summary>
        private List<string> groupSIDs;
        /// <summary>
        /// Basic permission codes (FileSystemRights values plus SpecialPermission) derived from
        /// PermissionRights and AppliesTo. The list is computed once, on first read, and never
        /// refreshed. PermissionRights and AppliesTo must therefore hold their final values before
        /// this, BasicPermissions, any BP property or BasicPermissionsBGColor is read.
        /// </summary>
        public List<int> BasicPermList
        {
            get 
            {
                if (basicPermList == null)
                {
                    basicPermList = GetBasicPermissionsList();
                    
                }
                return basicPermList;
            }
        }


#region public properties

#region model properties

        /// <summary>
        /// Stays -1 for objects not read from the database; Load gives it the table's ID column.
        /// </summary>
        public int ID
		{
			get;
			set;
		}

        
        /// <summary>
        /// True = Inherited, 0 = No
        /// </summary>
        public bool IsInherited
		{
            get;
            internal set;
		}
        public bool Allow
		{
			get;
			internal set;
		}
        public FileSystemRights PermissionRights
        {
            get;
            internal set;
        }
        /// <summary>
        /// One of the Folder scope constants, set by GetAppliesTo or read from the APPLIES_TO
        /// column. Together with PermissionRights it forms the key of the basic-permission cache.
        /// </summary>
        public int AppliesTo
        {
            get;
            set;
        }

        public const string AccountDataPropertyName = "AccountData";
        private AccountData _accountData;

        /// <summary>
        /// Never returns null: a missing value is replaced by a new empty AccountData on first
        /// read. This also happens after Cleanup has set it to null.
        /// </summary>
        public AccountData AccountData
        {
            get
            {
                if (this._accountData == null)
                {
                    this._accountData = new AccountData();
                }
                return this._accountData;
            }
            set
            {
                // Set stores the value and raises a change notification under
                // AccountDataPropertyName.
                this.Set<AccountData>(AccountDataPropertyName, ref this._accountData, value);
            }
        }

#endregion

#region manipulation properties

        public const string FilterStatePropertyName = "FilterState";
        private FilterItem.FilterStates _filterState;

        /// <summary>
        /// Match state written by the filtering code; ForeGroundColor reads it to grey out rows.
        /// </summary>
        public FilterItem.FilterStates FilterState
        {
            get
            {
                return this._filterState;
            }
            set
            {
                this.Set<FilterItem.FilterStates>(FilterStatePropertyName, ref this._filterState, value);
            }
        }

        public const string ForeGroundColorPropertyName = "ForeGroundColor";
        /// <summary>
        /// Only the DoesNotMatch state gives the dark gray brush; every other filter state gives
        /// black.
        /// </summary>
        public SolidColorBrush ForeGroundColor
        {
            get
            {
                if (this.FilterState == FilterItem.FilterStates.DoesNotMatch)
                {
                    return ColorBrushDarkGray;
                }
                else
                {
                    return ColorBrushBlack;
                }
            }
        }

#endregion

#region surrogate properties

        /// <summary>
        /// The pass-through properties from here on read AccountData, so a view can bind account
        /// columns directly on the permission row.
        /// </summary>
        public string TypeString
        {
            get
            {
                return this.AccountData.TypeString;
            }
        }
        public string DisplayName
        {
            get
            {
                return this.AccountData.DisplayName;
            }
        }
        public string Description
        {
            get
            {
                return this.AccountData.Description;
            }
        }
        public string AccountName
        {
            get
            {
                return this.AccountData.AccountName;
            }
        }
        public string Manager
        {
            get
            {
                return this.AccountData.Manager;
            }
        }

        public string Department
        {
            get
            {
                return this.AccountData.Department;
            }
        }


        public string JobTitle
        {
            get
            {
                return this.AccountData.JobTitle;
            }
        }

        public bool NoGroupMembers
        {
            get
            {
                return this.AccountData.NoGroupMembers;
            }
        }

        public bool ShowIsGroupEmpty
        {
            get
            {
                return this.AccountData.ShowIsGroupEmpty;
            }
        }

        public bool IsAccountType
        {
            get
            {
                return this.AccountData.IsAccountType;
            }
        }

        public string SidString
        {
            get
            {
                return this.AccountData.SIDValue;
            }
        }

        private string parentGroupName;
        /// <summary>
        /// Chain of group names through which this member was reached, joined by "-&gt;", e.g.
        /// "Staff-&gt;Team" for a member of Team found inside Staff. A null or empty value reads as
        /// "N/A", but the field itself keeps the empty value.
        /// </summary>
        public string ParentGroupName
        {
            get
            {
                if (!string.IsNullOrEmpty(this.parentGroupName))
                {
                    return this.parentGroupName;
                }
                return "N/A";
            }
            set
            {
                // The expression form of Set raises the notification under the name
                // ParentGroupName.
                this.Set<string>(() => this.ParentGroupName, ref this.parentGroupName, value);
            }
        }

        public string AllowText
        {
            get
            {
                // A deny rule, and a database row whose ALLOW column was null, both show as
                // "Deny".
                return this.Allow ? "Allow" : "Deny";
            }
        }

        public bool Disabled
        {
            get
            {
                return this.AccountData.Disabled;
            }
        }

        /// <summary>
        /// Turns the Folder scope code into display text. Any value outside these seven cases, such
        /// as the result of a flag pair GetAppliesTo does not match, gives "Unknown".
        /// </summary>
        public string AppliesToText
        {
            get
            {
                switch (this.AppliesTo)
                {
                    case Folder.This_Folder_Only:
                        return "This folder only";
                    case Folder.This_Folder_subfolders_And_Files:
                        return "This folder, subfolders and files";
                    case Folder.This_folder_And_Subfolders:
                        return "This folder and subfolders";
                    case Folder.This_Folder_And_Files:
                        return "This folder and files";
                    case Folder.Subfolders_And_Files_Only:
                        return "Subfolders and files only";
                    case Folder.Subfolders_Only:
                        return "Subfolders only";
                    case Folder.Files_Only:
                        return "Files only";
                    default:
                        return "Unknown";
                }
            }
        }
#endregion

#endregion

        /// <summary>
        /// Background brushes chosen by BasicPermissionsBGColor, one per category of basic
        /// permission.
        /// </summary>
        private static readonly SolidColorBrush FullControlColor =
            new SolidColorBrush(Color.FromRgb(0xEF, 0x9A, 0x9A));

        private static readonly SolidColorBrush SpecialColor =
            new SolidColorBrush(Color.FromRgb(0x81, 0xD4, 0xFA));

        private static readonly SolidColorBrush ModifyColor =
            new SolidColorBrush(Color.FromRgb(0xFF, 0xF5, 0x9D));
        
        private static readonly SolidColorBrush ReadColor =
            new SolidColorBrush(Color.FromRgb(0xA5, 0xD6, 0xA7));

        /// <summary>
        /// Public, frozen brushes shared by ForeGroundColor for every row.
        /// </summary>
        public static readonly SolidColorBrush ColorBrushBlack =
            new SolidColorBrush(Colors.Black);

        public static readonly SolidColorBrush ColorBrushDarkGray =
            new SolidColorBrush(Colors.DarkGray);

        /// <summary>
        /// Shared by all instances. It maps a (PermissionRights, AppliesTo) pair to the list
        /// GeneratePermissionsList built for it, so every permission with the same rights and scope
        /// receives the same List object. Callers must therefore never modify a list obtained
        /// through BasicPermList.
        /// </summary>
        private static readonly Dictionary<Tuple<FileSystemRights, int>, List<int>> 
            BasicPermissionListCache = new Dictionary<Tuple<FileSystemRights,int>,List<int>>();

        //sorted all permission in order
        private static readonly List<int> SortedAllBasicPermissions = new List<int>() 
        {
            ((int)FileSystemRights.FullControl), 
            (int)(FileSystemRights.Modify),
            (int)(FileSystemRights.ReadAndExecute),
            ((int)FileSystemRights.ListDirectory),
            ((int)FileSystemRights.Read),
            ((int)FileSystemRights.Write),
            SpecialPermission
        };

        /// <summary>
        /// Fixed display order for AdvancedPermissionsList and hence for the AdvancedPermissions
        /// text. Synchronize is not among the entries, so it never appears in the advanced view.
        /// </summary>
        private static readonly List<FileSystemRights> SortedAllAdvancedPermissions = new List<FileSystemRights>() 
        {
            FileSystemRights.FullControl,
            FileSystemRights.ExecuteFile,
            FileSystemRights.ReadData,
            FileSystemRights.ReadAttributes,
            FileSystemRights.ReadExtendedAttributes,
            FileSystemRights.WriteData,
            FileSystemRights.AppendData,
            FileSystemRights.WriteAttributes,
            FileSystemRights.WriteExtendedAttributes,
            FileSystemRights.DeleteSubdirectoriesAndFiles,
            FileSystemRights.Delete,
            FileSystemRights.ReadPermissions,
            FileSystemRights.ChangePermissions,
            FileSystemRights.TakeOwnership
        };

        /// <summary>
        /// Freezing makes the shared static brushes immutable, which lets WPF use them from any
        /// thread without change tracking.
        /// </summary>
        static Permission()
        {
            FullControlColor.Freeze();
            SpecialColor.Freeze();
            ModifyColor.Freeze();
            ReadColor.Freeze();
            ColorBrushBlack.Freeze();
            ColorBrushDarkGray.Freeze();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Permission"/>.
        /// </summary>
        /// <param name="accountData">The account data.</param>
        public Permission(AccountData accountData)
        {
            // Used for group-member entries: ProcessGroupMembers sets Allow, IsInherited,
            // PermissionRights, AppliesTo and ParentGroupName afterwards, and this constructor
            // expands no groups itself.
            this.ID = -1;

            this.AccountData = accountData;

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Permission"/>.
        /// </summary>
        /// <param name="fsar">The FSAR.</param>
        /// <param name="accountData">The account data.</param>
        public Permission(FileSystemAccessRule fsar, AccountData accountData, bool processNestedMembers = true)
        {
            this.ID = -1;
            this.AccountData = accountData;

            this.fileSystemAccessRule = fsar;
            // Only AccessControlType.Allow gives true; a deny rule gives false.
            this.Allow = fsar.AccessControlType == AccessControlType.Allow;
            this.IsInherited = fsar.IsInherited;
            // Rights are normalized first so that the basic and advanced checks see explicit right
            // bits rather than the high bits FileSystemRightsCorrector expands.
            this.PermissionRights = FileSystemRightsCorrector(fsar.FileSystemRights);
            // Converts the rule's inheritance and propagation flags into one Folder scope code.
            this.AppliesTo = GetAppliesTo(fsar.InheritanceFlags, fsar.PropagationFlags);

            // A fresh visited list for each root, so expansion state never leaks between
            // permissions.
            this.groupSIDs = new List<string>();

            // The account's own SID seeds the visited list, so a group that contains itself
            // further down is not expanded again.
            this.ProcessGroupMembers(this, this.AccountData.GroupMembers, this.AccountData.SID, this.AccountData.AccountName, processNestedMembers);

            //release memory
            this.groupSIDs.Clear();
            // From here on groupSIDs is null, so ProcessGroupMembers can only run inside a
            // constructor.
            this.groupSIDs = null;
        }

        public Permission(object id, object accountDataId, object inherited, object allow, object appliesTo, object rights, object parentGroup, bool processNestedMembers = true)
        {
            this.ID = Convert.ToInt32(id);
            // Maps the database ACCOUNT_DATA_ID to a cache key, then to the shared AccountData
            // held by the Cache service. Both lookups need the account data already loaded into
            // that cache before Load is called.
            string accountDataCacheKey = ServiceLocator.Current.GetInstance<Cache>().AccountDataIDMapping[Convert.ToInt32(accountDataId)];
            this.AccountData = ServiceLocator.Current.GetInstance<Cache>().AccountDataCache[accountDataCacheKey];

            this.IsInherited = Convert.ToBoolean(inherited);
            // A null ALLOW column leaves Allow at its default false, which displays as Deny.
            if (!DBNull.Value.Equals(allow))
            {
                this.Allow = Convert.ToBoolean(allow);
            }
            // Convert.ToByte throws OverflowException for a stored value outside 0 to 255.
            this.AppliesTo = Convert.ToByte(appliesTo);
            // Rights are cast back as stored, without FileSystemRightsCorrector; values written by
            // Save come from PermissionRights, which is already corrected.
            this.PermissionRights = (FileSystemRights)Convert.ToInt32(rights);

            // Convert.ToString turns a null column (DBNull) into an empty string, which
            // ParentGroupName then shows as "N/A".
            this.parentGroupName = Convert.ToString(parentGroup);

            this.groupSIDs = new List<string>();

            // Same expansion as for a rule read from disk, so group members are rebuilt from
            // account data on every load instead of being read from the table.
            this.ProcessGroupMembers(this, this.AccountData.GroupMembers, this.AccountData.SID, this.AccountData.AccountName, processNestedMembers);

            //release memory
            this.groupSIDs.Clear();
            this.groupSIDs = null;
        }

        private void ProcessGroupMembers(Permission rootPermission,  List<AccountData> groupMembers, SecurityIdentifier objectSID, string groupName, bool processNestedMembers = true)
        {
            // A group is expanded only if it has members and its SID is not yet in the root's
            // visited list. This ends the recursion when groups contain each other. Example: if A
            // contains B and B contains A, A is recorded, then B's members are processed; when A
            // is met again it is skipped.
            if (groupMembers.Count > 0 && !rootPermission.groupSIDs.Contains(objectSID.Value))
            {
                rootPermission.groupSIDs.Add(objectSID.Value);
                foreach (AccountData item in groupMembers)
                {
                    // Each member gets its own Permission carrying the root's allow flag,
                    // inheritance, rights and scope, so members show the access granted to the
                    // group.
                    Permission perm = new Permission(item);
                    perm.Allow = rootPermission.Allow;
                    perm.IsInherited = rootPermission.IsInherited;
                    perm.PermissionRights = rootPermission.PermissionRights;
                    perm.AppliesTo = rootPermission.AppliesTo;
                    perm.ParentGroupName = groupName;
                    // Deeper members are added to the root's flat GroupMemberPermissions, not to
                    // perm. Because the recursive call runs before perm is added, a nested group's
                    // members come before the entry for that group itself.
                    if (processNestedMembers && item.GroupMembers.Count > 0) //go deeper
                    {
                        // The chain of names grows with each level, so a member two levels down
                        // gets a ParentGroupName such as "Root->Sub".
                        ProcessGroupMembers(rootPermission, item.GroupMembers, item.SID, groupName + "->" + item.AccountName);
                    }
                    rootPermission.GroupMemberPermissions.Add(perm);
                    
                }
            }
        }

        private Byte GetAppliesTo(InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags)
        {
            // Folder.None is returned when no pair below matches, for example any pair that
            // includes NoPropagateInherit, or InheritOnly with no inheritance flags.
            Byte result = Folder.None;

            // The first chain covers PropagationFlags.None. The second chain, starting below,
            // covers InheritOnly. Both test the propagation value exactly, so at most one chain
            // can match and the second never overwrites a result of the first.
            if (propagationFlags == PropagationFlags.None && inheritanceFlags == (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit))
            {
                result = Folder.This_Folder_subfolders_And_Files;
            }
            else if (propagationFlags == PropagationFlags.None && inheritanceFlags == InheritanceFlags.ContainerInherit)
            {
                result = Folder.This_folder_And_Subfolders;
            }

            else if (propagationFlags == PropagationFlags.None && inheritanceFlags == InheritanceFlags.None)
            {
                result = Folder.This_Folder_Only;
            }


            else if (propagationFlags == PropagationFlags.None && inheritanceFlags == InheritanceFlags.ObjectInherit)
            {
                result = Folder.This_Folder_And_Files;
            }

            // Example: ContainerInherit plus ObjectInherit with InheritOnly gives
            // Subfolders_And_Files_Only; the same inheritance flags with no propagation matched
            // the first chain as This_Folder_subfolders_And_Files.
            if (propagationFlags == PropagationFlags.InheritOnly && inheritanceFlags == (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit))
            {
                result = Folder.Subfolders_And_Files_Only;
            }
            else if (propagationFlags == PropagationFlags.InheritOnly && inheritanceFlags == InheritanceFlags.ContainerInherit)
            {
                result = Folder.Subfolders_Only;
            }


            else if (propagationFlags == PropagationFlags.InheritOnly && inheritanceFlags == InheritanceFlags.ObjectInherit)
            {
                result = Folder.Files_Only;
            }

            return result;
        }

        /// <summary>
        /// Each of the four highest bits of the mask, when set, is replaced by the explicit rights
        /// ORed in below. The mask afterwards clears those four bits, so only bits below 0x10000000
        /// remain. Example: a mask of 0x80000000 alone becomes ReadData, ReadExtendedAttributes,
        /// ReadAttributes, ReadPermissions and Synchronize, which is Read plus Synchronize.
        /// </summary>
        private FileSystemRights FileSystemRightsCorrector(FileSystemRights fsRights) 
        {
            // unchecked is needed because 0x80000000 is above int.MaxValue and FileSystemRights is
            // backed by int.
            if ((fsRights & unchecked((FileSystemRights)0x80000000)) != 0)
                fsRights |= FileSystemRights.ReadData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize;
            if ((fsRights & (FileSystemRights)0x40000000) != 0)
                fsRights |= FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize;
            if ((fsRights & (FileSystemRights)0x20000000) != 0)
                fsRights |= FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize;
            // This bit expands to the whole FullControl mask, which GeneratePermissionsList then
            // reports as Full Control.
            if ((fsRights & (FileSystemRights)0x10000000) != 0)
                fsRights |= FileSystemRights.FullControl;
            // strip non-handled flags
            fsRights &= unchecked((FileSystemRights)0x0fffffff);
            return fsRights;

        }

        /// <summary>
        /// Looks up the list built for this rights-and-scope pair. Only the first instance with a
        /// new pair calls GeneratePermissionsList, and every later one reuses that list.
        /// </summary>
        private List<int> GetBasicPermissionsList()
        {
            Tuple<FileSystemRights, int> cacheKey = Tuple.Create(this.PermissionRights, this.AppliesTo);
            if (!BasicPermissionListCache.ContainsKey(cacheKey))
            {
                BasicPermissionListCache[cacheKey] = GeneratePermissionsList();
            }

            return BasicPermissionListCache[cacheKey];
        }

        /// <summary>
        /// Sorts the rights into basic groups, testing FullControl, Modify, Write, ReadAndExecute
        /// and Read in that order. It removes each matched group's bits, and any bits left over,
        /// other than Synchronize, add SpecialPermission.
        /// </summary>
        private List<int> GeneratePermissionsList()
        {
            FileSystemRights fsr = this.PermissionRights;

            // FullControl contains every bit of the other groups, so all six named groups are
            // listed. SpecialPermission is never added in this case.
            if ((fsr & FileSystemRights.FullControl) == FileSystemRights.FullControl)
            {
                // has full control...need nothing else
                return new List<int>() { 
                    ((int)FileSystemRights.FullControl), 
                    (int)(FileSystemRights.Modify),
                    (int)(FileSystemRights.ReadAndExecute),
                    ((int)FileSystemRights.ListDirectory),
                    ((int)FileSystemRights.Read),
                    ((int)FileSystemRights.Write)
                };
            }

            List<int> rightsList = new List<int>();

            // Example: Modify plus Synchronize gives the five groups and leaves only Synchronize,
            // so no Special. Modify plus TakeOwnership leaves TakeOwnership, so Special is
            // appended.
            if ((fsr & FileSystemRights.Modify) == FileSystemRights.Modify)
            {
                rightsList.Add((int)(FileSystemRights.Modify));
                rightsList.Add((int)(FileSystemRights.ReadAndExecute));
                rightsList.Add((int)(FileSystemRights.ListDirectory));
                rightsList.Add((int)(FileSystemRights.Read));
                rightsList.Add((int)(FileSystemRights.Write));

                // XOR clears exactly the Modify bits, since the test above proved they are all
                // set; only the leftover rights are then checked.
                fsr = fsr ^ FileSystemRights.Modify;
                if (fsr != FileSystemRights.Synchronize && fsr != FileSystemRights.None)
                {
                    rightsList.Add(SpecialPermission);
                }
                return rightsList;
            }

            if ((fsr & FileSystemRights.Write) == FileSystemRights.Write)
            {
                rightsList.Add((int)(FileSystemRights.Write));
                // The Write bits are cleared so the leftover check at the end does not count them
                // as special.
                fsr = fsr ^ FileSystemRights.Write;
            }

            // How ReadAndExecute is shown depends on the scope. For this folder and subfolders it
            // becomes List Folder Contents. For this folder, subfolders and files it becomes Read
            // and Execute, Read and List Folder Contents. Any other scope gives Special and
            // returns at once, keeping a Write already added.
            if ((fsr & FileSystemRights.ReadAndExecute) == FileSystemRights.ReadAndExecute)
            {
                if (this.AppliesTo == Folder.This_folder_And_Subfolders)
                {
                    rightsList.Add((int)(FileSystemRights.ListDirectory));
                }
                else if (this.AppliesTo == Folder.This_Folder_subfolders_And_Files)
                {
                    // Example: ReadAndExecute plus Synchronize with
                    // This_Folder_subfolders_And_Files ends as [ReadAndExecute, Read,
                    // ListDirectory], because the leftover Synchronize adds nothing to a non-empty
                    // list.
                    rightsList.Add((int)FileSystemRights.ReadAndExecute);
                    rightsList.Add((int)FileSystemRights.Read);
                    rightsList.Add((int)FileSystemRights.ListDirectory);
                }
                else
                {
                    rightsList.Add(SpecialPermission);
                    return rightsList;
                }
                // Read is part of ReadAndExecute, so this XOR also clears the Read bits and the
                // Read step below does not add Read a second time.
                fsr = fsr ^ FileSystemRights.ReadAndExecute;
            }

            // Reached with the Read bits still set only when ReadAndExecute was not fully present,
            // e.g. Read plus Synchronize, which gives [Read].
            if ((fsr & FileSystemRights.Read) == FileSystemRights.Read)
            {
                rightsList.Add((int)(FileSystemRights.Read));
                fsr = fsr ^ FileSystemRights.Read;
            }

            // Leftover bits decide Special. None or Synchronize alone add Special only when
            // nothing else matched, so Synchronize by itself gives [Special]. Any other leftover,
            // such as ExecuteFile without the Read bits, always adds Special.
            switch (fsr)
            {
                case FileSystemRights.None:
                case FileSystemRights.Synchronize:
                    if (rightsList.Count == 0)
                    {
                        rightsList.Add(SpecialPermission);
                    }
                    ; break;
                
                default:
                    rightsList.Add(SpecialPermission);
                    break;
            }

            return rightsList;

        }

        /// <summary>
        /// Recursively empties the member tree and drops the account reference. After this, reading
        /// AccountData yields a new empty instance rather than null.
        /// </summary>
        public void Cleanup() 
        {
            foreach (var permission in GroupMemberPermissions)
            {
                permission.Cleanup();
            }
            this.GroupMemberPermissions.Clear();
            this.AccountData = null;
        }

        
        #region Permission rights

        /// <summary>
        /// Rebuilt from BasicPermList on every read; nothing is stored.
        /// </summary>
        public string BasicPermissions
        {
            get
            {
                return GetBasicPermissionsString();
            }
        }

        /// <summary>
        /// Builds a new advanced list on every read and joins the names of the rights that are
        /// present.
        /// </summary>
        public string AdvancedPermissions
        {
            get
            {
                return GetAdvancedPermissionsString();
            }
        }

        /// <summary>
        /// The checks run in priority order: full control, then any special rights, then write or
        /// modify, then no read-type group at all (also special), and otherwise read. Example:
        /// [Write, Special] gives SpecialColor because Special is tested before Write, and [Read]
        /// gives ReadColor.
        /// </summary>
        public SolidColorBrush BasicPermissionsBGColor
        {
            get
            {
                if (this.BasicPermList.Contains((int)FileSystemRights.FullControl))
                    return FullControlColor;
                else if (this.BasicPermList.Contains(SpecialPermission))
                    return SpecialColor;
                else if (this.BasicPermList.Contains((int)FileSystemRights.Write) ||
                         this.BasicPermList.Contains((int)(FileSystemRights.Modify)))
                    return ModifyColor;
                else if (!this.BasicPermList.Contains((int)FileSystemRights.ListDirectory) &&
                         !this.BasicPermList.Contains((int)FileSystemRights.Read) &&
                         !this.BasicPermList.Contains((int)FileSystemRights.ReadAndExecute))
                    return SpecialColor;
                else
                    return ReadColor;
            }
        }

        public const string GroupMemberPermissionsPropertyName = "GroupMemberPermissions";
        private ObservableCollection<Permission> _groupMemberPermissions = null;
        /// <summary>
        /// Created empty on first read. The constructors fill it through ProcessGroupMembers as one
        /// flat list covering every nesting level.
        /// </summary>
        public ObservableCollection<Permission> GroupMemberPermissions
        {
            get
            {
                if (this._groupMemberPermissions == null)
                {
                    this._groupMemberPermissions = new ObservableCollection<Permission>();
                }

                return this._groupMemberPermissions;
            }

            set
            {
                this.Set<ObservableCollection<Permission>>(GroupMemberPermissionsPropertyName, ref this._groupMemberPermissions, value);
            }
        }

        /// <summary>
        /// One PermissionItem for each of the seven codes in SortedAllBasicPermissions, in that
        /// order. Codes found in BasicPermList are built with this rule's Allow value, and the rest
        /// with the name only.
        /// </summary>
        public List<PermissionItem> BasicPermissionsList
        {
            get
            {
                List<PermissionItem> basicPermissions = new List<PermissionItem>();
             
                foreach (int permission in SortedAllBasicPermissions)
                {
                    if (this.BasicPermList.Contains(permission))
                    {
                        basicPermissions.Add(new PermissionItem(GetBasicPermissionsString(permission), this.Allow));
                    }
                    else
                    {
                        basicPermissions.Add(new PermissionItem(GetBasicPermissionsString(permission)));
                    }
                }
                return basicPermissions;
            }
        }

        /// <summary>
        /// An entry counts as present only when all of its bits are set. The Full Control entry,
        /// for example, needs the whole FullControl mask, not just part of it.
        /// </summary>
        public List<PermissionItem> AdvancedPermissionsList
        {
            get
            {
                List<PermissionItem> advancedPermissions = new List<PermissionItem>();

                foreach (FileSystemRights permission in SortedAllAdvancedPermissions)
                {
                    if ((this.PermissionRights & permission) != permission)
                    {
                        advancedPermissions.Add(new PermissionItem(GetAdvancedPermissionsString(permission)));
                    }
                    else
                    {
                        advancedPermissions.Add(new PermissionItem(GetAdvancedPermissionsString(permission), this.Allow));
                    }
                }
                return advancedPermissions;
            }
        }

        /// <summary>
        /// Account type taken from AccountData; Equals compares it.
        /// </summary>
        public Int32 Type
        {
            get
            {
                return this.AccountData.Type;
            }
        }

        /// <summary>
        /// Each BP property tests membership in the cached BasicPermList, so it reflects the rights
        /// and scope in place at the first read.
        /// </summary>
        public bool BPFullControl
        {
            get { return this.BasicPermList.Contains((int)FileSystemRights.FullControl); }
        }

        public bool BPModify
        {
            get { return this.BasicPermList.Contains((int)FileSystemRights.Modify); }
        }

        // Read permissions sometimes in the "Read and execute" object
        public bool BPReadAndExecute
        {
            get { return this.BasicPermList.Contains((int)FileSystemRights.ReadAndExecute); }
        }

        public bool BPListFolderContents
        {
            get { return this.BasicPermList.Contains((int)FileSystemRights.ListDirectory); }
        }

        // Read permissions sometimes in the "Read and execute" object
        public bool BPRead
        {
            get { return this.BasicPermList.Contains((int)FileSystemRights.Read); }
        }

        public bool BPWrite
        {
            get { return this.BasicPermList.Contains((int)FileSystemRights.Write); }
        }

        public bool BPSpecial
        {
            get { return this.BasicPermList.Contains(SpecialPermission); }
        }

        /// <summary>
        /// Each AP property is true only when every bit of that right is set in PermissionRights.
        /// No basic-group logic or scope applies here.
        /// </summary>
        public bool APFullControl
        {
            get { return (this.PermissionRights & FileSystemRights.FullControl) == FileSystemRights.FullControl; }
        }

        public bool APExecuteFile
        {
            get { return (this.PermissionRights & FileSystemRights.ExecuteFile) == FileSystemRights.ExecuteFile; }
        }

        public bool APReadData
        {
            get { return (this.PermissionRights & FileSystemRights.ReadData) == FileSystemRights.ReadData; }
        }

        public bool APReadAttributes
        {
            get { return (this.PermissionRights & FileSystemRights.ReadAttributes) == FileSystemRights.ReadAttributes; }
        }

        public bool APReadExtendedAttributes
        {
            get { return (this.PermissionRights & FileSystemRights.ReadExtendedAttributes) == FileSystemRights.ReadExtendedAttributes; }
        }

        public bool APWriteData
        {
            get { return (this.PermissionRights & FileSystemRights.WriteData) == FileSystemRights.WriteData; }
        }

        public bool APAppendData
        {
            get {  return (this.PermissionRights & FileSystemRights.AppendData) == FileSystemRights.AppendData; }
        }

        public bool APWriteAttributes
        {
            get { return (this.PermissionRights & FileSystemRights.WriteAttributes) == FileSystemRights.WriteAttributes; }
        }

        public bool APWriteExtendedAttributes
        {
            get { return (this.PermissionRights & FileSystemRights.WriteExtendedAttributes) == FileSystemRights.WriteExtendedAttributes; }
        }

        public bool APDeleteSubdirectoriesAndFiles
        {
            get { return (this.PermissionRights & FileSystemRights.DeleteSubdirectoriesAndFiles) == FileSystemRights.DeleteSubdirectoriesAndFiles; }
        }

        public bool APDelete
        {
            get { return (this.PermissionRights & FileSystemRights.Delete) == FileSystemRights.Delete; }
        }

        public bool APReadPermissions
        {
            get { return (this.PermissionRights & FileSystemRights.ReadPermissions) == FileSystemRights.ReadPermissions; }
        }

        public bool APChangePermissions
        {
            get { return (this.PermissionRights & FileSystemRights.ChangePermissions) == FileSystemRights.ChangePermissions; }
        }

        public bool APTakeOwnership
        {
            get { return (this.PermissionRights & FileSystemRights.TakeOwnership) == FileSystemRights.TakeOwnership; }
        }

        private string GetAdvancedPermissionsString()
        {
            string allAdvancedPermissions = string.Empty;
            // Keeps each item whose Allow or Deny flag is set, in the order of
            // SortedAllAdvancedPermissions.
            foreach (PermissionItem permission in this.AdvancedPermissionsList)
            {
                if (permission.Allow || permission.Deny)
                {
                    allAdvancedPermissions += permission.Name + ", ";
                }
            }
            // The loop leaves a trailing ", ". Trim removes the space and TrimEnd the comma, so
            // "Read Attributes, Delete, " becomes "Read Attributes, Delete". With no items the
            // result is an empty string.
            return allAdvancedPermissions.Trim().TrimEnd(',');
        }

        /// <summary>
        /// Full Control returns alone, and Modify returns with at most ", Special". Otherwise the
        /// parts are joined in a fixed order. Example: [Write, ListDirectory, Special] gives "List
        /// Folder Contents, Write, Special".
        /// </summary>
        private string GetBasicPermissionsString()
        {
            string basicPermission = string.Empty;
            if (this.BasicPermList.Contains((int)FileSystemRights.FullControl))
            {
                return "Full Control";
            }
            else if (this.BasicPermList.Contains((int)(FileSystemRights.Modify)))
            {
                basicPermission = "Modify";
                if (this.BasicPermList.Contains(SpecialPermission))
                {
                    basicPermission += ", Special";
                }
                return basicPermission; //special stuff
            }

            // Read and Execute replaces both Read and List Folder Contents, since
            // GeneratePermissionsList lists those two together with it.
            if (this.BasicPermList.Contains((int)(FileSystemRights.ReadAndExecute)))
            {
                basicPermission = "Read and Execute";
            }
            else
            {
                if (this.BasicPermList.Contains((int)FileSystemRights.Read))
                {
                    basicPermission = "Read";
                }

                if (this.BasicPermList.Contains((int)FileSystemRights.ListDirectory))
                {
                    basicPermission += (!string.IsNullOrEmpty(basicPermission)) ? ", List Folder Contents" : "List Folder Contents";
                }
            }

            if (this.BasicPermList.Contains((int)FileSystemRights.Write))
            {
                basicPermission += (!string.IsNullOrEmpty(basicPermission)) ? ", Write" : "Write";
            }

            if (this.BasicPermList.Contains(SpecialPermission))
            {
                basicPermission += (!string.IsNullOrEmpty(basicPermission)) ? ", Special" : "Special";
            }

            // An empty result still shows as "Special", so the column is never blank.
            if (string.IsNullOrEmpty(basicPermission))
            {
                return "Special";
            }

            return basicPermission;
        }



        /// <summary>
        /// Maps one basic code to its display name. SpecialPermission, like any value not matched
        /// above, falls through to "Special".
        /// </summary>
        private string GetBasicPermissionsString(int Permissions)
        {
            if (Permissions == (int)FileSystemRights.FullControl)
            {
                return "Full Control";
            }
            else if (Permissions == ((int)(FileSystemRights.Modify)))
            {
                return "Modify";
            }
            else if (Permissions == ((int)(FileSystemRights.ReadAndExecute)))
            {
                return "Read and Execute";
            }
            else if (Permissions == ((int)(FileSystemRights.Read)))
            {
                return "Read";
            }
            else if (Permissions == ((int)(FileSystemRights.Write)))
            {
                return "Write";
            }
            else if (Permissions == ((int)(FileSystemRights.ListDirectory)))
            {
                return "List Folder Contents";
            }
            else
            {
                return "Special";
            }
        }

        /// <summary>
        /// Maps one entry of SortedAllAdvancedPermissions to its display name. The comparison is
        /// exact, so a combined mask other than FullControl gives "Unknown".
        /// </summary>
        private string GetAdvancedPermissionsString(FileSystemRights Permissions)
        {
            if (Permissions == FileSystemRights.FullControl)
            {
                return "Full Control";
            }
            else if (Permissions == FileSystemRights.ExecuteFile)
            {
                return "Traverse Folder / Execute File";
            }
            else if (Permissions == (FileSystemRights.ReadData))
            {
                return "List Folder / Read Data";
            }
            else if (Permissions == FileSystemRights.ReadAttributes)
            {
                return "Read Attributes";
            }
            else if (Permissions == FileSystemRights.ReadExtendedAttributes)
            {
                return "Read Extended Attributes";
            }
            else if (Permissions == FileSystemRights.WriteData)
            {
                return "Create Files / Write Data";
            }
            else if (Permissions == FileSystemRights.AppendData)
            {
                return "Create Folders / Append Data";
            }
            else if (Permissions == FileSystemRights.WriteAttributes)
            {
                return "Write Attributes";
            }
            else if (Permissions == FileSystemRights.WriteExtendedAttributes)
            {
                return "Write Extended Attributes";
            }
            else if (Permissions == FileSystemRights.DeleteSubdirectoriesAndFiles)
            {
                return "Delete Subfolders and Files";
            }
            else if (Permissions == FileSystemRights.Delete)
            {
                return "Delete";
            }
            else if (Permissions == (FileSystemRights.ReadPermissions))
            {
                return "Read Permissions";
            }
            else if (Permissions == (FileSystemRights.ChangePermissions))
            {
                return "Change Permissions";
            }
            else if (Permissions == (FileSystemRights.TakeOwnership))
            {
                return "Take Ownership";
            }
            else
            {
                return "Unknown";
            }
        }
        #endregion

        #region DB operations
        /// <summary>
        /// Inserts one row for this permission only; GroupMemberPermissions is not written. Load
        /// rebuilds the members from account data instead.
        /// </summary>
        public void Save(SQLiteConnection dbConn, SQLiteTransaction transaction, int reportID, int folderID)
        {
            // folderID must be 0 or more, so a folder that has not been saved yet is refused.
            if (folderID <= -1)
                throw new ArgumentException("Incorrect folder ID!", "folderID");

            string sql = "";

            try
            {
                // The parentGroupName field is written, not the property, so a top-level entry
                // stores its empty or null value rather than "N/A". ACCOUNT_DATA_ID must be an id
                // that the cache mapping used by the database constructor can resolve later.
                SQLiteParameter[] param = new SQLiteParameter[8] {
                                                    new SQLiteParameter("@FOLDER_ID", folderID),
                                                    new SQLiteParameter("@REPORT_ID", reportID),
                                                    new SQLiteParameter("@INHERITED", this.IsInherited),
                                                    new SQLiteParameter("@ALLOW", this.Allow),
                                                    new SQLiteParameter("@APPLIES_TO", this.AppliesTo),
                                                    new SQLiteParameter("@RIGHTS", this.PermissionRights),
                                                    new SQLiteParameter("@ACCOUNT_DATA_ID", this.AccountData.ID),
                                                    new SQLiteParameter("@PARENT_GROUP", this.parentGroupName)
                                             };
                
                // Only the table name is pasted into the text; every value travels as a parameter.
                sql = "INSERT INTO " + TABLE_NAME +
                            " (FOLDER_ID, REPORT_ID, INHERITED, ALLOW, APPLIES_TO, RIGHTS, ACCOUNT_DATA_ID, PARENT_GROUP)" +
                            " VALUES (@FOLDER_ID, @REPORT_ID, @INHERITED, @ALLOW, @APPLIES_TO, @RIGHTS, @ACCOUNT_DATA_ID, @PARENT_GROUP)";

                try
                {
                    // Runs on the caller's connection and transaction; committing or rolling back
                    // is left to the caller.
                    using (SQLiteCommand comm = new SQLiteCommand(sql, dbConn, transaction))
                    {
                        comm.Parameters.AddRange(param);
                        comm.ExecuteNonQuery();
                        this.ID = -100; //not needed keep for debug
                    }
                }
                catch (Exception ex)
                {
                    throw ExceptionHelperLog.Log(ex, "Problems while saving permission. SQL: " + sql);
                }
            }
            catch (Exception ex)
            {
                throw ExceptionHelperLog.Log(ex, "Problems while preparing save permission. SQL: " + sql);
            }
        }
        /// <summary>
        /// Load and return all permissions associated to the folders of the selected report.
        /// </summary>
        /// <param name="dbConn"></param>
        /// <param name="transaction"></param>
        /// <param name="reportID"></param>
        /// <param name="getNestedMembers"></param>
        /// <returns>Dictionary with folderID = Permissions that are associated to folder = foldertID key and list of permissions of that folder.</returns>
        public static Dictionary<int, ObservableRangeCollection<Permission>> Load(SQLiteConnection dbConn, SQLiteTransaction transaction, int reportID, bool getNestedMembers)
        {
            Dictionary<int, ObservableRangeCollection<Permission>> permissions = new Dictionary<int, ObservableRangeCollection<Permission>>();

            // Rows are ordered by FOLDER_ID, so each folder's permissions are added together and
            // keep their read order inside the folder.
            string sql = "select ID, FOLDER_ID, INHERITED, ALLOW, APPLIES_TO, RIGHTS, ACCOUNT_DATA_ID, PARENT_GROUP from " + TABLE_NAME + " where REPORT_ID = @REPORT_ID order by FOLDER_ID";

            try
            {
                using (SQLiteCommand comm = new SQLiteCommand(sql, dbConn, transaction))
                {
                    comm.Parameters.Add(new SQLiteParameter("@REPORT_ID", reportID));
                    using (SQLiteDataReader reader = comm.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            int folderId = Convert.ToInt32(reader["FOLDER_ID"]);
                            // Each row goes through the database constructor. It always adds the
                            // account's direct group members; getNestedMembers only decides
                            // whether members of those member groups are expanded as well.
                            Permission item = new Permission(reader["ID"], reader["ACCOUNT_DATA_ID"], reader["INHERITED"], reader["ALLOW"], reader["APPLIES_TO"], reader["RIGHTS"], reader["PARENT_GROUP"], getNestedMembers);
                            // Folders are created in the dictionary on their first row, so a
                            // folder with no permission rows has no key at all.
                            if (permissions.ContainsKey(folderId))
                            {
                                permissions[folderId].Add(item);
                            }
                            else
                            {
                                permissions.Add(folderId, new ObservableRangeCollection<Permission> { item });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ExceptionHelperLog.Log(ex, "Could not load folder permissions. SQL: " + sql);
            }

            // Empty when the report has no rows.
            return permissions;
        }


        #endregion

        /// <summary>
        /// Determines whether the specified <see cref="NTFSPermissionsAuditor.Model.Permission"/> is equal to the current <see cref="System.Object"/>.
        /// </summary>
        /// <param name="other">The <see cref="System.Object"/> to compare with the current <see cref="System.Object"/>.</param>
        /// <returns><c>true</c> if the specified <see cref="System.Object"/> is equal to the current
        /// <see cref="System.Object"/>; otherwise, <c>false</c>.</returns>
        public bool Equals(Permission other)
        {
            // Two entries are equal when the account type, the rights and the SID match. Allow,
            // IsInherited, AppliesTo and ID are ignored, so an allow and a deny entry for the same
            // account and rights compare equal.
            return this.Type == other.Type && this.PermissionRights == other.PermissionRights && this.SidString.Equals(other.SidString);
        }
    }
}
