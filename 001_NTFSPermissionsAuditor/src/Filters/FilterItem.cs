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
        public const int NO_LINK = -1;
        public const int AND_LINK = 0;
        public const int OR_LINK = 1;

        [NotMapped]
        public bool TempFilter { get; set; }

        public int Id { get; set; }

        [ObservableProperty]
        private int field;

        [ObservableProperty]
        private int operation;

        [ObservableProperty]
        private string filterValue;

        [ObservableProperty]
        private int filterLink;

        [ObservableProperty]
        private int filterGroupId;

        [ObservableProperty]
        [ForeignKey("FilterGroupId")]
        private FilterGroup parentFilterGroup;

        partial void OnFieldChanged(int value)
        {
            if (!TempFilter)
            {
                FilterEditor = GetFilterControl(value);
            }
        }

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

        private IFilterEditor GetFilterControl(int fieldType, bool readOnly = false)
        {
            switch (fieldType)
            {
                case FieldType.ACCOUNT_NAME:
                case FieldType.ACCOUNT_SID:
                case FieldType.FOLDER_OWNER:
                case FieldType.ACCOUNT_DOMAIN:
                case FieldType.DOMAIN_NAME_DNS:
                case FieldType.ACCOUNT_DOMAIN_SID:
                case FieldType.FOLDER_FILTER_STATUS:
                case PrincipalFieldType.MANAGER:
                case PrincipalFieldType.DEPARTMENT:
                case PrincipalFieldType.JOB_TITLE:
                    return new StringFilterEditor(this, readOnly);
                case FieldType.PERMISSION_ALLOW_DENY:
                case FieldType.IS_INHERITED:
                case FieldType.FOLDER_INHERITED:
                case FieldType.NO_GROUP_MEMBERS:
                case FieldType.CANNOT_FIND_SID:
                case FieldType.ACCOUNT_DISABLED:
                case FieldType.INHERITS_PERM_FROM_PARENT:
                    return new BooleanFilterEditorUserControl(this, readOnly);
                case FieldType.ACCOUNT_TYPE:
                case FieldType.PERMISSION_TYPE:
                case FieldType.BASIC_PERMISSION_TYPE:
                case FieldType.ADVANCED_PERMISSION_TYPE:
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

            switch (Field)
            {
                case FieldType.PERMISSION_TYPE:
                    return new AppliesToType();
                case FieldType.ACCOUNT_TYPE:
                    return new AccountType();
                case FieldType.BASIC_PERMISSION_TYPE:
                    return new BasicPermissionType();
                case FieldType.ADVANCED_PERMISSION_TYPE:
                    return new AdvancedPermissionType();

                default:
                    return null;
            }
        }

        public BoolType GetBoolType()
        {
            if (Field == 0)
                throw new ArgumentException("Field is null!");

            switch (Field)
            {
                case FieldType.PERMISSION_ALLOW_DENY:
                    return BoolType.AllowDeny;
                case FieldType.CANNOT_FIND_SID:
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
            this.field = AvailableFieldTypes.First(x => x.Key == FieldType.ACCOUNT_NAME).Key;
        }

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

        private static FilterStates GetFolderPermissionFilterState(Folder folder, IList<Permission> folderPermissions, List<FilterLinkGroup> reportFilterGroups)
        {
            FilterStates folderFilterState = FilterStates.DoesNotMatch;

            foreach (Permission permission in folderPermissions)
            {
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
                    permMeetsFilterState = tempFilterState;
                }
                
                //Check Group Member State
                FilterStates groupMemberState = GetFolderPermissionFilterState(folder, permission.GroupMemberPermissions, reportFilterGroups);
                if (groupMemberState == FilterStates.MeetFilterConditions)
                {
                    permMemberMeetsFilterState = true;
                    permMeetsFilterState = true;
                }

                if (permMeetsFilterState)
                {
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

        public enum FilterStates
        {
            NotFiltered,
            MeetFilterConditions,
            DoesNotMatch,
            ChildMeetFilterConditions,
            ChildMemberMeetFilterConditions
        }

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
            if (deleteNoMatches)
                toDelete = new List<Folder>();
            foreach (Folder childFolder in folder.ChildFolders)
            {
                FilterStates tempState = GetFilterState(childFolder, reportFilterGroups);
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
                case FieldType.ACCOUNT_NAME:
                    filterValue = permission.AccountName;
                    break;
                case FieldType.ACCOUNT_SID:
                    filterValue = permission.SidString;
                    break;
                case FieldType.ACCOUNT_TYPE:
                    filterValue = permission.Type;
                    break;
                case FieldType.PERMISSION_TYPE:
                    filterValue = permission.AppliesTo;
                    break;
                case FieldType.BASIC_PERMISSION_TYPE:
                    filterValue = permission.BasicPermList;
                    break;
                case FieldType.ADVANCED_PERMISSION_TYPE:
                    filterValue = permission.PermissionRights;
                    break;
                case FieldType.PERMISSION_ALLOW_DENY:
                    filterValue = permission.Allow ? 1 : 0;
                    break;
                case FieldType.IS_INHERITED:
                    filterValue = permission.IsInherited ? 1 : 0;
                    break;
                case FieldType.ACCOUNT_DOMAIN:
                    filterValue = permission.AccountData.DomainNameNetBIOS;
                    break;
                case FieldType.DOMAIN_NAME_DNS:
                    filterValue = permission.AccountData.DomainNameDNS;
                    break;
                case FieldType.ACCOUNT_DOMAIN_SID:
                    filterValue = permission.AccountData.Sid.AccountDomainSid == null ? string.Empty : permission.AccountData.Sid.AccountDomainSid.Value;
                    break;
                case FieldType.NO_GROUP_MEMBERS:
                    filterValue = permission.AccountData.NoGroupMembers ? 1 : 0;
                    break;
                case FieldType.CANNOT_FIND_SID:
                    filterValue = permission.AccountData.CannotFindSIDDetails ? 1 : 0;
                    break;
                case FieldType.ACCOUNT_DISABLED:
                    filterValue = permission.AccountData.Disabled ? 1 : 0;
                    break;
                case PrincipalFieldType.MANAGER:
                    filterValue = permission.Manager;
                    break;
                case PrincipalFieldType.DEPARTMENT:
                    filterValue = permission.Department;
                    break;
                case PrincipalFieldType.JOB_TITLE:
                    filterValue = permission.JobTitle;
                    break;
            }

            if (filterValue != null)
            {
                return FilterByOperation(filterValue);
            }

            return filtered;
        }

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

            switch (this.Field)
            {
                case FieldType.FOLDER_OWNER:
                    filterValue = folder.Owner;
                    break;
                case FieldType.INHERITS_PERM_FROM_PARENT:
                    filterValue = 0; //not inherits
                    if (folder.ParentFolder == null) //Top Folder, does not inherit
                        return true;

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

                case FieldType.FOLDER_INHERITED:
                    filterValue = folder.Inherited ? 1 : 0;
                    break;

                case FieldType.FOLDER_FILTER_STATUS:
                    filterValue = bool.FalseString; //default
                    FilterItem permissionFilter = new FilterItem(true);
                    permissionFilter.Field = FieldType.ACCOUNT_NAME; 
                    permissionFilter.Operation = (int)FilterOperation.Equal;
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

        private bool FilterByOperation(object filterValue)
        {
            switch (this.Field)
            {
                //BooleanType Filters
                case FieldType.FOLDER_FILTER_STATUS:
                    switch (this.Operation)
                    {
                        case (int)FilterOperation.Contains:
                            {
                                return filterValue.Equals(bool.TrueString);
                            }
                        case (int)FilterOperation.Not_Contains:
                            {
                                return filterValue.Equals(bool.FalseString);
                            }
                    }
                    break;

                //Enum Filters
                case FieldType.ADVANCED_PERMISSION_TYPE:
                    switch (this.Operation)
                    {
                        case (int)FilterOperation.Contains:
                            {
                                return (((int)(FileSystemRights)filterValue & Convert.ToInt32(this.FilterValue)) == Convert.ToInt32(this.FilterValue));
                            }
                        case (int)FilterOperation.Not_Contains:
                            {
                                return ((((int)(FileSystemRights)filterValue & Convert.ToInt32(this.FilterValue)) == Convert.ToInt32(this.FilterValue)) ? false : true);
                            }
                    }
                    break;
                //NumericSubEnum /List<int> Filters
                case FieldType.BASIC_PERMISSION_TYPE:
                    switch (this.Operation)
                    {
                        case (int)FilterOperation.Contains:
                            {
                                return ((List<int>)filterValue).Contains(Convert.ToInt32(this.FilterValue));
                            }
                        case (int)FilterOperation.Not_Contains:
                            {
                                return (((List<int>)filterValue).Contains(Convert.ToInt32(this.FilterValue)) ? false : true);
                            } 
                    }
                    break;

                // String LIKE Filter
                default:
                    switch (this.Operation)
                    {
                        case (int)FilterOperation.Equal:
                            {
                                return Convert.ToString(filterValue).ToLower().Equals(this.FilterValue.ToLower());
                            }
                        case (int)FilterOperation.Not_Equal:
                            {
                                return (Convert.ToString(filterValue).ToLower().Equals(this.FilterValue.ToLower()) ? false : true);
                            }
                        case (int)FilterOperation.Contains:
                            {
                                return Convert.ToString(filterValue).ToLower().Contains(this.FilterValue.ToLower());
                            }
                        case (int)FilterOperation.Not_Contains:
                            {
                                return (Convert.ToString(filterValue).ToLower().Contains(this.FilterValue.ToLower()) ? false : true);
                            }
                        case (int)FilterOperation.Starts_With:
                            {
                                return Convert.ToString(filterValue).ToLower().StartsWith(this.FilterValue.ToLower());
                            }
                        case (int)FilterOperation.Ends_With:
                            {
                                return Convert.ToString(filterValue).ToLower().EndsWith(this.FilterValue.ToLower());
                            }
                        case (int)FilterOperation.Not_Starts_With:
                            {
                                return (Convert.ToString(filterValue).ToLower().StartsWith(this.FilterValue.ToLower()) ? false : true);
                            }
                        case (int)FilterOperation.Not_Ends_With:
                            {
                                return (Convert.ToString(filterValue).ToLower().EndsWith(this.FilterValue.ToLower()) ? false : true);
                            }
                        case (int)FilterOperation.Is_Blank:
                            {
                                return string.IsNullOrEmpty(Convert.ToString(filterValue));
                            }
                        case (int)FilterOperation.Not_Is_Blank:
                            {
                                return (string.IsNullOrEmpty(Convert.ToString(filterValue)) ? false : true);
                            }
                    }
                    break;
            }
            //default: no filter
            return false;
        }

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
