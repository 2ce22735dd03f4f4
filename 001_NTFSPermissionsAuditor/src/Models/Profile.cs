namespace NTFSPermissionsAuditor.Models
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Linq;

    using CommunityToolkit.Mvvm.ComponentModel;

    using NTFSPermissionsAuditor.Filters;
    using NTFSPermissionsAuditor.Utils;

    /// <summary>
    /// Class for storing settings
    /// </summary>
    public class Profile : ObservableObject
    {
        private List<DirectoryItem> removeDirectoryItems = new List<DirectoryItem>();
        private List<ExcludeItem> removeExcludeItems = new List<ExcludeItem>();
        private string altPasswordCrypted;
        /// <summary>
        /// The <see cref="HaveAnyDirectories" /> property's name.
        /// </summary>
        public const string HaveAnyDirectoriesPropertyName = "HaveAnyDirectories";
        /// <summary>
        /// The <see cref="Directories" /> property's name.
        /// </summary>
        public const string DirectoriesPropertyName = "Directories";

        private ObservableRangeCollection<DirectoryItem> _directories = new ObservableRangeCollection<DirectoryItem>();

        private ObservableCollection<ExcludeItem> _excludedItems = new ObservableCollection<ExcludeItem>();

        /// <summary>
        /// The <see cref="ExcludedDirectories" /> property's name.
        /// </summary>
        public const string ExcludedDirectoriesPropertyName = "ExcludedDirectories";

        private ObservableCollection<ExcludeItem> _excludedDirectories = new ObservableCollection<ExcludeItem>();

        /// <summary>
        /// The <see cref="ExcludedAccounts" /> property's name.
        /// </summary>
        public const string ExcludedAccountsPropertyName = "ExcludedAccounts";

        private ObservableCollection<ExcludeItem> _excludedAccounts = new ObservableCollection<ExcludeItem>();

        /// <summary>
        /// The <see cref="FilterGroupID" /> property's name.
        /// </summary>
        public const string FilterGroupIDPropertyName = "FilterGroupID";

        private int? _filterGroupID = null;
        /// <summary>
        /// The <see cref="BaseFilterGroup" /> property's name.
        /// </summary>
        public const string BaseFilterGroupPropertyName = "BaseFilterGroup";

        private FilterGroup _baseFilterGroup = null;

        /// <summary>
        /// The <see cref="GetGroupMembers" /> property's name.
        /// </summary>
        public const string GetGroupMembersPropertyName = "GetGroupMembers";

        private bool _getGroupMembers;

        /// <summary>
        /// The <see cref="GetNestedGroupMembers" /> property's name.
        /// </summary>
        public const string GetNestedGroupMembersPropertyName = "GetNestedGroupMembers";

        private bool _getNestedGroupMembers;

        /// <summary>
        /// The <see cref="UseAltCredentials" /> property's name.
        /// </summary>
        public const string UseAltCredentialsPropertyName = "UseAltCredentials";

        private bool _useAltCredentials = false;

        /// <summary>
        /// The <see cref="AltUsername" /> property's name.
        /// </summary>
        public const string AltUsernamePropertyName = "AltUsername";

        private string _altUsername = string.Empty;

        /// <summary>
        /// The <see cref="ExcludeSystemDirectories" /> property's name.
        /// </summary>
        public const string ExcludeSystemDirectoriesPropertyName = "ExcludeSystemDirectories";

        private bool _excludeSystemDirectories = true;

        /// <summary>
        /// The <see cref="ExcludeReparsePoints" /> property's name.
        /// </summary>
        public const string ExcludeReparsePointsPropertyName = "ExcludeReparsePoints";

        private bool _excludeReparsePoints = true;

        /// <summary>
        /// The <see cref="LimitDepth" /> property's name.
        /// </summary>
        public const string LimitDepthPropertyName = "LimitDepth";

        private bool _limitDepth = default(bool);

        /// <summary>
        /// The <see cref="LimitDepthLevel" /> property's name.
        /// </summary>
        public const string LimitDepthLevelPropertyName = "LimitDepthLevel";

        private int _limitDepthLevel = default(int);

        /// <summary>
        /// The <see cref="ExcludeDisabledAccounts" /> property's name.
        /// </summary>
        public const string ExcludeDisabledAccountsPropertyName = "ExcludeDisabledAccounts";

        private bool _excludeDisabledAccounts = default(bool);

        private bool _excludeUnresolvedAccounts = default(bool);

        private bool _excludeGroupsFromXLSXExport = default(bool);

        private bool _enablePrivilege = default(bool);

        private bool _showOnlyChangedFolders = default(bool);

        /// <summary>
        /// The <see cref="Name" /> property's name.
        /// </summary>
        public const string NamePropertyName = "Name";

        private string _name = string.Empty;

        /// <summary>
        /// Initializes a new instance of the Profile class.
        /// </summary>
        /// <remarks>
        /// Constructor for a new object
        /// </remarks>
        public Profile()
        {
            this.Name = "Profile_" + DateTime.Now.ToString("yyyyMMddHHmmss");
        }

        /// <summary>
        /// Gets or sets storedSettings id in database
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the encrypted password of an alternative user, as stored in database.
        /// </summary>
        [Column("AltPassword")]
        public string? AltPasswordCrypted
        {
            get => this.altPasswordCrypted;
            set => this.altPasswordCrypted = value;
        }

        /// <summary>
        /// Gets or sets password of an alternative user, which is stored encrypted and decrypted only when read.
        /// </summary>
        [NotMapped]
        public string AltPassword 
        {
            get
            {
                return Crypto.Decrypt(this.altPasswordCrypted);
            }

            set
            {
                this.altPasswordCrypted = Crypto.Encrypt(value);
            }
        }

        /// <summary>
        /// Gets or sets path of last directory for this profile
        /// </summary>
        public string? LastDirectory { get; set; }

        /// <summary>
        /// Gets or sets password given on the command line for this run (not persisted in database)
        /// </summary>
        [NotMapped]
        public string CmdPassword { get; set; }

        /// <summary>
        /// Gets a value indicating whether there are any directories selected
        /// </summary>
        [NotMapped]
        public bool HaveAnyDirectories 
        {
            get
            {
                return Directories.Count > 0;
            }
        }

        /// <summary>
        /// Gets or sets collection of storedSettings directories. They will be check in a report.
        /// </summary>
        public ObservableRangeCollection<DirectoryItem> Directories
        {
            get
            {
                return this._directories;
            }

            set
            {
                SetProperty(ref this._directories, value);
            }
        }
        
        /// <summary>
        /// Gets or sets all exclude items of the profile (directories and accounts), as stored in database
        /// </summary>
        public ObservableCollection<ExcludeItem> ExcludedItems
        {
            get
            {
                return this._excludedItems;
            }

            set
            {
                SetProperty(ref this._excludedItems, value);
            }
        }

        /// <summary>
        /// Gets or sets collection of storedSettings excluded directories. They will be excluded from searching for accounts with given permissions withing Directories
        /// </summary>
        [NotMapped]
        public ObservableCollection<ExcludeItem> ExcludedDirectories
        {
            get
            {
                return this._excludedDirectories;
            }

            set
            {
                SetProperty(ref this._excludedDirectories, value);
            }
        }

        /// <summary>
        /// Gets or sets collection of storedSettings excluded principals. They will be excluded during adding from account search
        /// </summary>
        [NotMapped]
        public ObservableCollection<ExcludeItem> ExcludedAccounts
        {
            get
            {
                return this._excludedAccounts;
            }

            set
            {
                SetProperty(ref this._excludedAccounts, value);
            }
        }

        /// <summary>
        /// Gets or sets filter group ID to which current profile belongs
        /// </summary>
        public int? FilterGroupID
        {
            get
            {
                return this._filterGroupID;
            }

            set
            {
                SetProperty(ref this._filterGroupID, value);
            }
        }

        /// <summary>
        /// Gets or sets currently used filter group to which current profile belongs
        /// </summary>
        [ForeignKey(nameof(FilterGroupID))]
        public FilterGroup BaseFilterGroup {
            get
            {
                return this._baseFilterGroup;
            }

            set
            {
                SetProperty(ref this._baseFilterGroup, value);

                if (this._baseFilterGroup != null && this._baseFilterGroup.Id > 0) {
                    this.FilterGroupID = this._baseFilterGroup.Id;
                }
                else {
                    this.FilterGroupID = null;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether given report action is get group members
        /// </summary>
        public bool GetGroupMembers
        {
            get
            {
                return this._getGroupMembers;
            }

            set
            {
                SetProperty(ref this._getGroupMembers, value);

                // if group member getting is turned off then turn off also nested get group members
                if (!this._getGroupMembers)
                {
                    this.GetNestedGroupMembers = false;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether given report action is get nested group members
        /// </summary>
        public bool GetNestedGroupMembers
        {
            get
            {
                return this._getNestedGroupMembers;
            }

            set
            {
                SetProperty(ref this._getNestedGroupMembers, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether given report action should used alternative credentials
        /// </summary>
        public bool UseAltCredentials
        {
            get
            {
                return this._useAltCredentials;
            }

            set
            {
                SetProperty(ref this._useAltCredentials, value);

                // if use alternative crediantials was set to false then clear username and encrypted password
                if (!this._useAltCredentials)
                {
                    this.AltUsername = string.Empty;
                    this.altPasswordCrypted = string.Empty;
                }
            }
        }

        /// <summary>
        /// Gets or sets alternative username to be used within report
        /// </summary>
        public string? AltUsername
        {
            get
            {
                return this._altUsername;
            }

            set
            {
                SetProperty(ref this._altUsername, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether system directories should be excluded (generally default true)
        /// </summary>
        public bool ExcludeSystemDirectories 
        { 
            get
            {
                return this._excludeSystemDirectories;
            }

            set
            {
                SetProperty(ref this._excludeSystemDirectories, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether reparse points directories should be excluded (generally default true)
        /// </summary>
        public bool ExcludeReparsePoints 
        {
            get
            {
                return this._excludeReparsePoints;
            }

            set
            {
                SetProperty(ref this._excludeReparsePoints, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether only the specific depth from the selected directory should be searched for accounts
        /// </summary>
        public bool LimitDepth 
        {
            get
            {
                return this._limitDepth;
            }

            set
            {
                SetProperty(ref this._limitDepth, value);
            }
        }

        /// <summary>
        /// Gets or sets the specific depth level that will be examined when LimitDepth is true
        /// </summary>
        public int LimitDepthLevel 
        {
            get
            {
                return this._limitDepthLevel;
            }

            set
            {
                SetProperty(ref this._limitDepthLevel, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether disabled accounts should be excluded from the search of accounts with access to the selected directories
        /// </summary>
        public bool ExcludeDisabledAccounts 
        {
            get
            {
                return this._excludeDisabledAccounts;
            }

            set
            {
                SetProperty(ref this._excludeDisabledAccounts, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether accounts whose SID cannot be resolved should be excluded
        /// </summary>
        public bool ExcludeUnresolvedAccounts
        {
            get
            {
                return this._excludeUnresolvedAccounts;
            }

            set
            {
                SetProperty(ref this._excludeUnresolvedAccounts, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether groups are left out of the XLSX export
        /// </summary>
        public bool ExcludeGroupsFromXLSXExport
        {
            get
            {
                return this._excludeGroupsFromXLSXExport;
            }

            set
            {
                SetProperty(ref this._excludeGroupsFromXLSXExport, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the backup and restore privileges are enabled for the audit
        /// </summary>
        public bool EnablePrivilege
        {
            get
            {
                return this._enablePrivilege;
            }

            set
            {
                SetProperty(ref this._enablePrivilege, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether only folders whose permissions differ from the parent are shown
        /// </summary>
        public bool ShowOnlyChangedFolders
        {
            get
            {
                return this._showOnlyChangedFolders;
            }

            set
            {
                SetProperty(ref this._showOnlyChangedFolders, value);
            }
        }

        /// <summary>
        /// Gets or sets storedSettings name
        /// </summary>
        public string Name
        {
            get
            {
                return this._name;
            }

            set
            {
                SetProperty(ref this._name, value);
            }
        }

        /// <summary>
        /// Override Tostring
        /// </summary>
        /// <returns>Sting with storedSettings name</returns>
        public override string ToString()
        {
            return this.Name;
        }
       
        /// <summary>
        /// Remove all selected directory items from Directories
        /// </summary>
        public void RemoveSelectedDirectories()
        {
            foreach (DirectoryItem directoryItem in this.Directories)
            {
                if (directoryItem.IsSelected)
                {
                    this.removeDirectoryItems.Add(directoryItem);
                }
            }

            foreach (DirectoryItem item in this.removeDirectoryItems)
            {
                if (this.Directories.Contains(item))
                {
                    this.Directories.Remove(item);
                }
            }

            this.OnPropertyChanged(HaveAnyDirectoriesPropertyName);
        }

        /// <summary>
        /// Remove directory exclude item.
        /// </summary>
        /// <param name="excludeItem">Exclude item to remove.</param>
        public void RemoveSelectedDirectoryExclude(ExcludeItem excludeItem)
        {
            this.removeExcludeItems.Add(excludeItem);
            this.ExcludedDirectories.Remove(excludeItem);
        }

        /// <summary>
        /// Remove principal exclude item.
        /// </summary>
        /// <param name="excludeItem">Exclude item to remove.</param>
        public void RemoveSelectedPrincipalExclude(ExcludeItem excludeItem)
        {
            this.removeExcludeItems.Add(excludeItem);
            this.ExcludedAccounts.Remove(excludeItem);
        }
    }
}
