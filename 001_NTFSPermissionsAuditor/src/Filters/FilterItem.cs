/*
 * Holds one stored filter condition (field code, operation, value text and link to the item before
 * it) and evaluates it against scanned folders and their permissions. PrepareFilterLinkGroups
 * splits an ordered list of items into groups at each AND link; items inside a group are ORed, and
 * the groups are ANDed. GetFilterState walks a folder tree and calls
 * GetFolderPermissionFilterState for each folder, which tests each permission, and recursively its
 * group members, and writes FilterState onto permissions and folders, optionally pruning child
 * folders with no match. Each item picks its source value in DoFilter and compares it in
 * FilterByOperation. The same object also lazily builds the WPF editor control that matches its
 * field type.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using NTFSPermissionsAuditor.Enums;
using NTFSPermissionsAuditor.FilterControls;
using NTFSPermissionsAuditor.Models;

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace NTFSPermissionsAuditor.Filters
{
    public partial class FilterItem : ObservableObject
    {
        /// <summary>
        /// Link values tie an item to the one before it: NO_LINK and OR_LINK keep it in the current
        /// OR group, and AND_LINK starts a new group (see PrepareFilterLinkGroups). FilterLink's
        /// default 0 equals AND_LINK.
        /// </summary>
        public const int NO_LINK = -1;
        public const int AND_LINK = 0;
        public const int OR_LINK = 1;

        /// <summary>
        /// Marks an item built only for internal evaluation; when set, changing Field creates no
        /// editor controls. It is not stored.
        /// </summary>
        [NotMapped]
        public bool TempFilter { get; set; }

        public int Id { get; set; }

        /// <summary>
        /// FieldType code that chooses the editor control, the source value read in DoFilter and
        /// the comparison branch in FilterByOperation; 0 means no field is chosen yet.
        /// </summary>
        [ObservableProperty]
        private int field;

        /// <summary>
        /// FilterOperation code; which operations have an effect depends on Field (see
        /// FilterByOperation).
        /// </summary>
        [ObservableProperty]
        private int operation;

        /// <summary>
        /// Comparison value as text; for PermAdvanced and PermBasic it must be integer text, since
        /// FilterByOperation runs Convert.ToInt32 on it.
        /// </summary>
        [ObservableProperty]
        private string filterValue;

        [ObservableProperty]
        private int filterLink;

        [ObservableProperty]
        private int filterGroupId;

        [ObservableProperty]
        [ForeignKey("FilterGroupId")]
        private FilterGroup parentFilterGroup;

        /// <summary>
        /// Rebuilds the editable control for the new field and drops the read-only one so that its
        /// getter rebuilds it when next read. A Field code that GetFilterControl does not handle
        /// throws here unless TempFilter is set.
        /// </summary>
        partial void OnFieldChanged(int value)
        {
            if (!TempFilter)
            {
                FilterEditor = GetFilterControl(value);
                ReadOnlyFilterEditor = null; // built again for the new field when next shown
            }
        }

        /// <summary>
        /// FilterLinkString is computed, so its change notification has to be raised by hand
        /// whenever FilterLink changes.
        /// </summary>
        partial void OnFilterLinkChanged(int value)
        {
            OnPropertyChanged(nameof(FilterLinkString));
        }

        public string FilterLinkString
        {
            get
            {
                if (FilterLink == AND_LINK)
                    return "AND";

                if (FilterLink == OR_LINK)
                    return "OR";

                return string.Empty;
            }
        }

        /// <summary>
        /// Built once per item on first read; the parameterless constructor reads it, so each
        /// FilterItem() fills this list.
        /// </summary>
        [NotMapped]
        public List<FilterTypeField> AvailableFieldTypes
        {
            get
            {
                if (_availableFieldTypes == null)
                {
                    _availableFieldTypes = FieldType.GetDictionary();
                }
                return _availableFieldTypes;
            }
        }

        private List<FilterTypeField> _availableFieldTypes;


        [NotMapped]
        public IFilterEditor FilterEditor
        {
            get
            {
                // Created on first read once a field is set; with Field 0 the getter returns null
                // instead of calling GetFilterControl, which would throw.
                if (_filterEditor == null && Field > 0)
                {
                    _filterEditor = GetFilterControl(Field);
                }
                return _filterEditor;
            }
            set { SetProperty(ref _filterEditor, value); }
        }

        [NotMapped]
        public IFilterEditor ReadOnlyFilterEditor
        {
            get
            {
                if (_readOnlyFilterEditor == null && Field > 0)
                {
                    _readOnlyFilterEditor = GetFilterControl(Field, true);
                }
                return _readOnlyFilterEditor;
            }
            set { SetProperty(ref _readOnlyFilterEditor, value); }
        }

        /// <summary>
        /// Text fields get StringFilterEditor, yes/no fields get BooleanFilterEditorUserControl and
        /// list fields get DropDownFilterEditorUserControl. Each control receives this item and
        /// builds its own view model around it. Unlisted codes, including 0, throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private IFilterEditor GetFilterControl(int fieldType, bool readOnly = false)
        {
            switch (fieldType)
            {
                case FieldType.AccName:
                case FieldType.AccSID:
                case FieldType.DirectoryOwner:
                case FieldType.AccDomainNameNetBios:
                case FieldType.AccDomainNameDns:
                case FieldType.AccDomainSid:
                case FieldType.DirectoryFullPerm:
                case FieldType.AccManager:
                case FieldType.AccDepartment:
                case FieldType.AccJobTitle:
                    return new StringFilterEditor(this, readOnly);
                case FieldType.PermAllowAccess:
                case FieldType.IsInherited:
                case FieldType.DirectoryInherits:
                case FieldType.AccGroupNoMembers:
                case FieldType.AccLookupFailed:
                case FieldType.AccDisabled:
                case FieldType.PermMatchParent:
                    return new BooleanFilterEditorUserControl(this, readOnly);
                case FieldType.AccType:
                case FieldType.PermApplyScope:
                case FieldType.PermBasic:
                case FieldType.PermAdvanced:
                    return new DropDownFilterEditorUserControl(this, readOnly);

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private IFilterEditor _filterEditor;
        private IFilterEditor _readOnlyFilterEditor;

        /// <summary>
        /// Get additional value context
        /// E.g. Drop-down values
        /// </summary>
        /// <returns></returns>
        public IFilterValue GetFilterValue()
        {
            if (Field == 0)
                throw new ArgumentException("Field is null!");

            // Only the four drop-down fields have a value provider; every other field returns
            // null.
            switch (Field)
            {
                case FieldType.PermApplyScope:
                    return new AppliesToType();
                case FieldType.AccType:
                    return new AccountType();
                case FieldType.PermBasic:
                    return new BasicPermissionType();
                case FieldType.PermAdvanced:
                    return new AdvancedPermissionType();

                default:
                    return null;
            }
        }

        public BoolType GetBoolType()
        {
            if (Field == 0)
                throw new ArgumentException("Field is null!");

            // Two fields get their own label pair; every other field, including non-boolean ones,
            // falls back to TrueFalse.
            switch (Field)
            {
                case FieldType.PermAllowAccess:
                    return BoolType.AllowDeny;
                case FieldType.AccLookupFailed:
                    return BoolType.YesNo;
                default:
                    return BoolType.TrueFalse;
            }
        }

        public enum BoolType
        {
            TrueFalse,
            AllowDeny,
            YesNo
        }

        public FilterItem()
        {
            // Assigns the backing field directly, so OnFieldChanged does not run and no control is
            // built here; the FilterEditor getter builds it later. A new item starts on the
            // account-name field.
            this.field = AvailableFieldTypes.First(x => x.Key == FieldType.AccName).Key;
        }

        /// <summary>
        /// Leaves Field at 0 and skips the field list. Callers set TempFilter before they assign
        /// Field, so no editor control is built.
        /// </summary>
        public FilterItem(bool tempFilter)
        {
            TempFilter = tempFilter;
        }

        /// <summary>
        /// Create new dummy filter item to parse Filter Item Link ("AND" / "OR")
        /// </summary>
        /// <param name="filterLink">Value to be parsed</param>
        public FilterItem(string filterLink) : this()
        {
            // Null or empty gives NO_LINK, and "OR" and "AND" map to their constants, matched
            // case-sensitively. Any other text leaves FilterLink at its default 0, which equals
            // AND_LINK.
            if (string.IsNullOrEmpty(filterLink))
            {
                this.FilterLink = NO_LINK;
                return;
            }
            else if (filterLink == "OR")
            {
                this.FilterLink = OR_LINK;
            }

            if (filterLink == "AND")
            {
                this.FilterLink = AND_LINK;
                return;
            }
        }

        /// <summary>
        /// For each permission the groups are checked in order. A group passes when at least one of
        /// its items matches; an item on a folder field is tested against the folder itself. The
        /// first failing group stops the loop. The permission's group members are then checked by
        /// recursion with the same folder, and a matching member makes the permission pass too.
        /// Returns MeetFilterConditions if any permission passes, otherwise DoesNotMatch, which is
        /// also the result for an empty list.
        /// </summary>
        private static FilterStates GetFolderPermissionFilterState(Folder folder, IList<Permission> folderPermissions, List<FilterLinkGroup> reportFilterGroups)
        {
            FilterStates folderFilterState = FilterStates.DoesNotMatch;

            foreach (Permission permission in folderPermissions)
            {
                // Starts true so that the first group is checked; each group then overwrites it
                // with its own result.
                bool permMeetsFilterState = true;
                bool permMemberMeetsFilterState = false;


                foreach (FilterLinkGroup filterLinkGroup in reportFilterGroups)
                {
                    if (!permMeetsFilterState) //Group Filter not met, don't bother checking all the other Filter Link Groups.
                        break;

                    bool tempFilterState = false;
                    foreach (FilterItem item in filterLinkGroup.Group)
                    {
                        //Check Permissions Properties
                        if (FieldType.IsPermissionField(item.Field))
                        {
                            if (item.FilterPermission(permission))
                                tempFilterState = true;
                        }
                        else //Check Folder Properties
                        {
                            if (item.FilterFolder(folder))
                                tempFilterState = true;
                        }
                    }
                    // E.g. groups [[A,B],[C]]: if A fails and B matches, the first group passes;
                    // if C then fails, the permission fails.
                    permMeetsFilterState = tempFilterState;
                }
                
                //Check Group Member State
                FilterStates groupMemberState = GetFolderPermissionFilterState(folder, permission.GroupMemberPermissions, reportFilterGroups);
                // The recursion runs for every permission, whether it matched or not, so member
                // FilterState values are always written. A member match overrides a failed group
                // check.
                if (groupMemberState == FilterStates.MeetFilterConditions)
                {
                    permMemberMeetsFilterState = true;
                    permMeetsFilterState = true;
                }

                if (permMeetsFilterState)
                {
                    // ChildMemberMeetFilterConditions wins whenever a member matched, even if the
                    // permission also matched on its own.
                    if (permMemberMeetsFilterState)
                    {
                        permission.FilterState = FilterStates.ChildMemberMeetFilterConditions;
                    }
                    else
                    {
                        permission.FilterState = FilterStates.MeetFilterConditions;
                    }
                    folderFilterState = FilterStates.MeetFilterConditions;

                }
                else
                {
                    permission.FilterState = FilterStates.DoesNotMatch;
                }
            }
            return folderFilterState;
        }

        /// <summary>
        /// The permission check produces only MeetFilterConditions, ChildMemberMeetFilterConditions
        /// and DoesNotMatch; GetFilterState adds ChildMeetFilterConditions for folders.
        /// </summary>
        public enum FilterStates
        {
            NotFiltered,
            MeetFilterConditions,
            DoesNotMatch,
            ChildMeetFilterConditions,
            ChildMemberMeetFilterConditions,
            // Other names of the "no filter applied" state
            NotApplicable = NotFiltered,
            NoFilterConditions = NotFiltered
        }

        /// <summary>
        /// Evaluates a folder tree depth-first and writes FilterState onto each evaluated folder.
        /// With no groups it returns MeetFilterConditions at once and writes nothing. A folder with
        /// a matching descendant gets ChildMeetFilterConditions, which replaces
        /// MeetFilterConditions when both hold. With deleteNoMatches, children that return
        /// DoesNotMatch are removed from ChildFolders, so the pruned tree keeps only branches that
        /// match.
        /// </summary>
        public static FilterStates GetFilterState(Folder folder, List<FilterLinkGroup> reportFilterGroups, bool deleteNoMatches = false)
        {
            if (reportFilterGroups == null || reportFilterGroups.Count == 0)
                return FilterStates.MeetFilterConditions;

            //Check Folder State

            FilterStates folderFilterState = GetFolderPermissionFilterState(folder, folder.FolderPermissions, reportFilterGroups);
            if (folderFilterState == FilterStates.DoesNotMatch)
            {
                //reset state of folder
                foreach (Permission permission in folder.FolderPermissions)
                {
                    permission.FilterState = FilterStates.DoesNotMatch;
                    foreach(Permission member in permission.GroupMemberPermissions)
                    {
                        member.FilterState = FilterStates.DoesNotMatch;
                    }
                }
            }

            //Check Child-Folder State
            List<Folder> toDelete = null;
            // The list exists only when pruning is on, so the later Add and Remove calls sit
            // behind the same flag.
            if (deleteNoMatches)
                toDelete = new List<Folder>();
            foreach (Folder childFolder in folder.ChildFolders)
            {
                // Every child is evaluated, so deeper folders get their state and pruning before
                // this folder's state is set.
                FilterStates tempState = GetFilterState(childFolder, reportFilterGroups, deleteNoMatches);
                if (tempState != FilterStates.DoesNotMatch)
                {
                    folderFilterState = FilterStates.ChildMeetFilterConditions;
                }
                else
                {
                    //Mark Child Folders to be deleted
                    if (deleteNoMatches)
                        toDelete.Add(childFolder);
                }
            }

            //Delete Child Folders that don't match this Filter
            if (deleteNoMatches)
            {
                // Removal waits until the loop has ended, because changing ChildFolders while it
                // is being enumerated would break the foreach.
                if (toDelete.Count > 0)
                {
                    foreach (Folder badFolder in toDelete)
                    {
                        folder.ChildFolders.Remove(badFolder);
                    }
                    toDelete.Clear();
                }
            }

            folder.FilterState = folderFilterState;
            return folderFilterState;
        }

        public bool FilterPermission(Permission permission)
        {
            return DoFilter(permission);
        }

        public bool FilterFolder(Folder folder)
        {
            return DoFilter(folder);
        }

        /// <summary>
        /// Filter Permission items
        /// </summary>
        /// <param name="permission"></param>
        /// <returns></returns>
        private bool DoFilter(Permission permission)
        {
            bool filtered = false;
            object filterValue = null;
            switch (this.Field)
            {
                case FieldType.AccName:
                    filterValue = permission.AccountName;
                    break;
                case FieldType.AccSID:
                    filterValue = permission.SidString;
                    break;
                case FieldType.AccType:
                    filterValue = permission.Type;
                    break;
                case FieldType.PermApplyScope:
                    filterValue = permission.AppliesTo;
                    break;
                case FieldType.PermBasic:
                    filterValue = permission.BasicPermList;
                    break;
                case FieldType.PermAdvanced:
                    filterValue = permission.PermissionRights;
                    break;
                case FieldType.PermAllowAccess:
                    // Booleans become 1 or 0 and reach the text branch of FilterByOperation, where
                    // they are compared as "1" or "0" with FilterValue.
                    filterValue = permission.Allow ? 1 : 0;
                    break;
                case FieldType.IsInherited:
                    filterValue = permission.IsInherited ? 1 : 0;
                    break;
                case FieldType.AccDomainNameNetBios:
                    filterValue = permission.AccountData.DomainNameNetBIOS;
                    break;
                case FieldType.AccDomainNameDns:
                    filterValue = permission.AccountData.DomainNameDNS;
                    break;
                case FieldType.AccDomainSid:
                    // A SID with no account domain is matched as an empty string, so IsEmpty can
                    // select such accounts.
                    filterValue = permission.AccountData.Sid.AccountDomainSid == null ? string.Empty : permission.AccountData.Sid.AccountDomainSid.Value;
                    break;
                case FieldType.AccGroupNoMembers:
                    filterValue = permission.AccountData.NoGroupMembers ? 1 : 0;
                    break;
                case FieldType.AccLookupFailed:
                    filterValue = permission.AccountData.CannotFindSIDDetails ? 1 : 0;
                    break;
                case FieldType.AccDisabled:
                    filterValue = permission.AccountData.Disabled ? 1 : 0;
                    break;
                case FieldType.AccManager:
                    filterValue = permission.Manager;
                    break;
                case FieldType.AccDepartment:
                    filterValue = permission.Department;
                    break;
                case FieldType.AccJobTitle:
                    filterValue = permission.JobTitle;
                    break;
            }

            // Fields not listed above, such as the folder fields, leave the value null. A null
            // source value, for example an unset AccountName, makes the item fail for every
            // operation, IsEmpty included.
            if (filterValue != null)
            {
                return FilterByOperation(filterValue);
            }

            return filtered;
        }

        /// <summary>
        /// Static wrapper that evaluates a permission with a given item; DoFilter(Folder) uses it
        /// for its temporary account-name item.
        /// </summary>
        public static bool DoFilter(FilterItem filterItem, Permission permission)
        {
            return filterItem.DoFilter(permission);
        }

        /// <summary>
        /// Filter Folder items
        /// </summary>
        /// <param name="folder">Folder to be filtered</param>
        /// <returns>true to include, false to exclude</returns>
        private bool DoFilter(Folder folder)
        {
            bool filtered = false;
            object filterValue = null;

            // Only DirectoryOwner, PermMatchParent, DirectoryInherits and DirectoryFullPerm read
            // the folder; any other field returns false.
            switch (this.Field)
            {
                case FieldType.DirectoryOwner:
                    filterValue = folder.Owner;
                    break;
                case FieldType.PermMatchParent:
                    // PermMatchParent yields 1 only when the folder and its parent hold the same
                    // number of permissions and each set contains every entry of the other, as
                    // judged by Contains. A top folder always yields 0. E.g. parent {P1,P2} and
                    // child {P1,P3}: the counts match, but P2 is missing from the child, so 0.
                    filterValue = 0; //not inherits
                    if (folder.ParentFolder == null) //Top Folder, does not inherit
                        return FilterByOperation(filterValue);

                    if (folder.ParentFolder.PermissionsCount != folder.PermissionsCount)
                    {
                        filterValue = 0; //not inherits
                    }
                    else
                    {
                        bool inherits = true;
                        //Check Parent Permissions
                        foreach (Permission p in folder.ParentFolder.FolderPermissions)
                        {
                            if (!folder.FolderPermissions.Contains(p))
                            {
                                inherits = false;
                                break;
                            }
                        }

                        if (inherits)
                        {
                            //Check Folder Permissions
                            foreach (Permission p in folder.FolderPermissions)
                            {
                                if (!folder.ParentFolder.FolderPermissions.Contains(p))
                                {
                                    inherits = false;
                                    break;
                                }
                            }
                        }
                        filterValue = inherits ? 1 : 0;
                    }

                    break;

                case FieldType.DirectoryInherits:
                    filterValue = folder.Inherited ? 1 : 0;
                    break;

                case FieldType.DirectoryFullPerm:
                    // Asks whether any permission's account name equals FilterValue, ignoring
                    // case; the answer is carried as bool.TrueString or bool.FalseString to
                    // FilterByOperation.
                    filterValue = bool.FalseString; //default
                    // TempFilter is set in the constructor, before Field is assigned, so
                    // OnFieldChanged builds no editor control for this helper item.
                    FilterItem permissionFilter = new FilterItem(true);
                    permissionFilter.Field = FieldType.AccName; 
                    permissionFilter.Operation = FilterOperation.IsEqual;
                    permissionFilter.FilterValue = this.FilterValue;

                    foreach (Permission p in folder.FolderPermissions)
                    {
                        if (DoFilter(permissionFilter, p))
                        {
                            filterValue = bool.TrueString;
                            break;
                        }
                    }
                    break;

                default:
                    break;
            }

            if (filterValue != null)
            {
                return FilterByOperation(filterValue);
            }

            return filtered;
        }

        /// <summary>
        /// Compares the source value with FilterValue according to Operation. Any pairing of field
        /// and operation without a case here returns false.
        /// </summary>
        private bool FilterByOperation(object filterValue)
        {
            switch (this.Field)
            {
                //BooleanType Filters
                case FieldType.DirectoryFullPerm:
                    // Only Contains (an account found) and NotContains (none found) have an effect
                    // for this field.
                    switch (this.Operation)
                    {
                        case FilterOperation.Contains:
                            {
                                return filterValue.Equals(bool.TrueString);
                            }
                        case FilterOperation.NotContains:
                            {
                                return filterValue.Equals(bool.FalseString);
                            }
                    }
                    break;

                //Enum Filters
                case FieldType.PermAdvanced:
                    switch (this.Operation)
                    {
                        case FilterOperation.Contains:
                            {
                                // Contains needs every bit of the numeric FilterValue to be set in
                                // the rights. E.g. FilterValue "3" with rights 7: 7 & 3 = 3, so
                                // true; with rights 5: 5 & 3 = 1, so false. A non-numeric
                                // FilterValue makes Convert.ToInt32 throw.
                                return (((int)(FileSystemRights)filterValue & Convert.ToInt32(this.FilterValue)) == Convert.ToInt32(this.FilterValue));
                            }
                        case FilterOperation.NotContains:
                            {
                                return ((((int)(FileSystemRights)filterValue & Convert.ToInt32(this.FilterValue)) == Convert.ToInt32(this.FilterValue)) ? false : true);
                            }
                    }
                    break;
                //NumericSubEnum /List<int> Filters
                case FieldType.PermBasic:
                    switch (this.Operation)
                    {
                        case FilterOperation.Contains:
                            {
                                // The source is a list of int codes; the check looks for the
                                // single code given in FilterValue.
                                return ((List<int>)filterValue).Contains(Convert.ToInt32(this.FilterValue));
                            }
                        case FilterOperation.NotContains:
                            {
                                return (((List<int>)filterValue).Contains(Convert.ToInt32(this.FilterValue)) ? false : true);
                            } 
                    }
                    break;

                // String LIKE Filter
                default:
                    // Both sides are lower-cased with the current culture, so these comparisons
                    // ignore case. FilterValue must be non-null for every operation except IsEmpty
                    // and NotEmpty.
                    switch (this.Operation)
                    {
                        case FilterOperation.IsEqual:
                            {
                                return Convert.ToString(filterValue).ToLower().Equals(this.FilterValue.ToLower());
                            }
                        case FilterOperation.NotEquals:
                            {
                                return (Convert.ToString(filterValue).ToLower().Equals(this.FilterValue.ToLower()) ? false : true);
                            }
                        case FilterOperation.Contains:
                            {
                                return Convert.ToString(filterValue).ToLower().Contains(this.FilterValue.ToLower());
                            }
                        case FilterOperation.NotContains:
                            {
                                return (Convert.ToString(filterValue).ToLower().Contains(this.FilterValue.ToLower()) ? false : true);
                            }
                        case FilterOperation.StartsWith:
                            {
                                return Convert.ToString(filterValue).ToLower().StartsWith(this.FilterValue.ToLower());
                            }
                        case FilterOperation.EndsWith:
                            {
                                return Convert.ToString(filterValue).ToLower().EndsWith(this.FilterValue.ToLower());
                            }
                        case FilterOperation.NotStartsWith:
                            {
                                return (Convert.ToString(filterValue).ToLower().StartsWith(this.FilterValue.ToLower()) ? false : true);
                            }
                        case FilterOperation.NotEndsWith:
                            {
                                return (Convert.ToString(filterValue).ToLower().EndsWith(this.FilterValue.ToLower()) ? false : true);
                            }
                        case FilterOperation.IsEmpty:
                            {
                                // A value that gets here is never null, so IsEmpty matches only
                                // empty text, such as a missing domain SID.
                                return string.IsNullOrEmpty(Convert.ToString(filterValue));
                            }
                        case FilterOperation.NotEmpty:
                            {
                                return (string.IsNullOrEmpty(Convert.ToString(filterValue)) ? false : true);
                            }
                    }
                    break;
            }
            //default: no filter
            return false;
        }

        /// <summary>
        /// Splits the ordered items into AND-joined groups of OR-joined items. E.g. A (NO_LINK), B
        /// (OR), C (AND), D (OR) gives [[A,B],[C,D]], read as (A or B) and (C or D). An AND on the
        /// first item just opens the first group, and items with any other link value are skipped.
        /// The order of FilterItems therefore decides the grouping.
        /// </summary>
        public static List<FilterLinkGroup> PrepareFilterLinkGroups(FilterGroup SelectedFilterGroup)
        {
            List<FilterLinkGroup> Result = new List<FilterLinkGroup>();
            foreach (FilterItem item in SelectedFilterGroup.FilterItems)
            {
                if ((item.FilterLink == FilterItem.NO_LINK) || (item.FilterLink == FilterItem.OR_LINK))
                {
                    if (Result.Count == 0)
                        Result.Add(new FilterLinkGroup());

                    Result[Result.Count - 1].Group.Add(item);
                }
                else if (item.FilterLink == FilterItem.AND_LINK)
                {
                    Result.Add(new FilterLinkGroup());
                    Result[Result.Count - 1].Group.Add(item);
                }
            }

            return Result;
        }
    }

    /// <summary>
    /// One OR-group: it passes when any item in Group matches, and a list of these groups is
    /// combined with AND. An empty Group never passes.
    /// </summary>
    public class FilterLinkGroup
    {
        public List<FilterItem> Group { get; set; }

        public bool FilterResult { get; set; }

        public FilterLinkGroup()
        {
            Group = new List<FilterItem>();
        }
    }
}
