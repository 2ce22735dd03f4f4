namespace NTFSPermissionsAuditor.Model
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Data.SQLite;
    using System.Linq;

    using GalaSoft.MvvmLight;

    using NTFSPermissionsAuditor.Core;
    using NTFSPermissionsAuditor.Filters;
    using NTFSPermissionsAuditor.Utils;

    /// <summary>
    /// Class for storing settings
    /// </summary>
    public class Profile : ObservableObject
    {
        private string TABLE_NAME = "PROFILE";
        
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

        private int _filterGroupID = default(int);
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
            this.ID = -1;
            this.FilterGroupID = -1;

            this.Name = "Profile_" + DateTime.Now.ToString("yyyyMMddHHmmss");
        }

        /// <summary>
        /// Initializes a new instance of the Profile class.
        /// </summary>
        /// <remarks>
        /// Main Constructor for StoredSettings
        /// </remarks>
        /// <param name="id">ID of a StoredSettings</param>
        /// <param name="name">Name of StoredSettings which will be later shown in TreeView</param>
        public Profile(int id, string name)
        {
            this.ID = id;
            this.Name = name;
        }

        /// <summary>
        /// Initializes a new instance of the Profile class.
        /// </summary>
        /// <remarks>
        /// Constructor for getting a StoredSettings from DB
        /// </remarks>
        /// <param name="id">StoredSettings ID</param>
        /// <param name="name">StoredSettings name</param>
        /// <param name="useAltCredentials">StoredSettings indicates to use alternative credentials for depending computers</param>
        /// <param name="altUsername">StoredSettings alternative username, which needs to be filled only if useAltCredentials is true</param>
        /// <param name="altPassword">StoredSettings alternative password, stored encrypted and decrypted only when needed</param>
        /// <param name="getMembers">StoredSettings indicates whether to get members of the groups</param>
        /// <param name="getNestedMembers">StoredSettings indicates whether to get nested members of the groups</param>
        /// <param name="lastDirectory">Path of a last directory of a StoredSettings or list</param>
        /// <param name="filterGroupId">ID of a last loaded filter group of a StoredSettings</param>
        /// <param name="excludeSysDir">Whether profile has set exclude system directories.</param>
        /// <param name="excludeReparse">Whether profile has set exclude reparse points.</param>
        /// <param name="limitDepth">Whether profile has set limit depth.</param>
        /// <param name="limitDepthLevel">Level of limit depth in profile.</param>
        /// <param name="excludeDisabled">Whether profile has set exclude disabled accounts</param>
        public Profile(object id, object name, object useAltCredentials, object altUsername, object altPassword, object getMembers, object getNestedMembers, object lastDirectory, object filterGroupId, object excludeSysDir, object excludeReparse, object limitDepth, object limitDepthLevel, object excludeDisabled)
        {
            this.ID = Convert.ToInt32(id);
            this.Name = Convert.ToString(name);
            this.UseAltCredentials = Convert.ToBoolean(useAltCredentials);
            this.AltUsername = Convert.ToString(altUsername);
            this.altPasswordCrypted = Convert.ToString(altPassword);
            this.GetGroupMembers = Convert.ToBoolean(getMembers);
            this.GetNestedGroupMembers = Convert.ToBoolean(getNestedMembers);
            this.LastDirectory = Convert.ToString(lastDirectory);
            this.FilterGroupID = Convert.ToInt32(filterGroupId);

            if (excludeSysDir != null && excludeSysDir != DBNull.Value)
            {
                this.ExcludeSystemDirectories = Convert.ToBoolean(excludeSysDir);
            }

            if (excludeReparse != null && excludeReparse != DBNull.Value)
            {
                this.ExcludeReparsePoints = Convert.ToBoolean(excludeReparse);
            }

            if (limitDepth != null && limitDepth != DBNull.Value)
            {
                this.LimitDepth = Convert.ToBoolean(limitDepth);
            }

            if (limitDepthLevel != null && limitDepthLevel != DBNull.Value)
            {
                this.LimitDepthLevel = Convert.ToInt32(limitDepthLevel);
            }

            if (excludeDisabled != null && excludeDisabled != DBNull.Value)
            {
                this.ExcludeDisabledAccounts = Convert.ToBoolean(excludeDisabled);
            }
        }

        /// <summary>
        /// Gets or sets storedSettings id in database
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// Gets or sets password of an alternative user, which is stored encrypted and decrypted only when read.
        /// </summary>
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
        public string LastDirectory { get; set; }

        /// <summary>
        /// Gets a value indicating whether there are any directories selected
        /// </summary>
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
                this.Set<ObservableRangeCollection<DirectoryItem>>(DirectoriesPropertyName, ref this._directories, value);
            }
        }
        
        /// <summary>
        /// Gets or sets collection of storedSettings excluded directories. They will be excluded from searching for accounts with given permissions withing Directories
        /// </summary>
        public ObservableCollection<ExcludeItem> ExcludedDirectories
        {
            get
            {
                return this._excludedDirectories;
            }

            set
            {
                this.Set<ObservableCollection<ExcludeItem>>(ExcludedDirectoriesPropertyName, ref this._excludedDirectories, value);
            }
        }

        /// <summary>
        /// Gets or sets collection of storedSettings excluded principals. They will be excluded during adding from account search
        /// </summary>
        public ObservableCollection<ExcludeItem> ExcludedAccounts
        {
            get
            {
                return this._excludedAccounts;
            }

            set
            {
                this.Set<ObservableCollection<ExcludeItem>>(ExcludedAccountsPropertyName, ref this._excludedAccounts, value);
            }
        }

        /// <summary>
        /// Gets or sets filter group ID to which current profile belongs
        /// </summary>
        public int FilterGroupID
        {
            get
            {
                return this._filterGroupID;
            }

            set
            {
                this.Set<int>(FilterGroupIDPropertyName, ref this._filterGroupID, value);
            }
        }

        /// <summary>
        /// Gets or sets currently used filter group to which current profile belongs
        /// </summary>
        public FilterGroup BaseFilterGroup {
            get
            {
                return this._baseFilterGroup;
            }

            set
            {
                this.Set<FilterGroup>(BaseFilterGroupPropertyName, ref this._baseFilterGroup, value);

                if (this._baseFilterGroup != null && this._baseFilterGroup.ID > 0) {
                    this.FilterGroupID = this._baseFilterGroup.ID;
                }
                else {
                    this.FilterGroupID = -1;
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
                this.Set<bool>(GetGroupMembersPropertyName, ref this._getGroupMembers, value);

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
                this.Set<bool>(GetNestedGroupMembersPropertyName, ref this._getNestedGroupMembers, value);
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
                this.Set<bool>(UseAltCredentialsPropertyName, ref this._useAltCredentials, value);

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
        public string AltUsername
        {
            get
            {
                return this._altUsername;
            }

            set
            {
                this.Set<string>(AltUsernamePropertyName, ref this._altUsername, value);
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
                this.Set<bool>(ExcludeSystemDirectoriesPropertyName, ref this._excludeSystemDirectories, value);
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
                this.Set<bool>(ExcludeReparsePointsPropertyName, ref this._excludeReparsePoints, value);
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
                this.Set<bool>(LimitDepthPropertyName, ref this._limitDepth, value);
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
                this.Set<int>(LimitDepthLevelPropertyName, ref this._limitDepthLevel, value);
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
                this.Set<bool>(ExcludeDisabledAccountsPropertyName, ref this._excludeDisabledAccounts, value);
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
                this.Set<string>(NamePropertyName, ref this._name, value);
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

            this.RaisePropertyChanged(HaveAnyDirectoriesPropertyName);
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

        /// <summary>
        /// Save profile to database along with its sub items
        /// </summary>
        /// <param name="dbEngine">DBHelper object class instance</param>
        /// <returns>Id of the profile in the database</returns>
        public int Save(DBHelper dbEngine)
        {
            // case just saving new profile to database
            if (this.ID == -1)
            {
                long id = dbEngine.InsertObject(this.TABLE_NAME, new string[] { "NAME", "ALT_ENABLED", "ALT_USERNAME", "ALT_PASSWORD", "GET_MEMBERS", "GET_NESTED_MEMBERS", "LAST_DIRECTORY", "FILTER_GROUP_ID", "EXCLUDE_SYS_DIR", "EXCLUDE_REPARSE", "LIMIT_DEPTH", "LIMIT_DEPTH_LEVEL", "EXCLUDE_DISABLED" },
                                                                        new SQLiteParameter[] { new SQLiteParameter("@NAME", this.Name), new SQLiteParameter("@ALT_ENABLED", this.UseAltCredentials), new SQLiteParameter("@ALT_USERNAME", this.AltUsername), new SQLiteParameter("@ALT_PASSWORD", this.altPasswordCrypted), new SQLiteParameter("@GET_MEMBERS", this.GetGroupMembers), new SQLiteParameter("@GET_NESTED_MEMBERS", this.GetNestedGroupMembers), new SQLiteParameter("@LAST_DIRECTORY", this.LastDirectory), new SQLiteParameter("@FILTER_GROUP_ID", this.FilterGroupID), new SQLiteParameter("@EXCLUDE_SYS_DIR", this.ExcludeSystemDirectories), new SQLiteParameter("@EXCLUDE_REPARSE", this.ExcludeReparsePoints), new SQLiteParameter("@LIMIT_DEPTH", this.LimitDepth), new SQLiteParameter("@LIMIT_DEPTH_LEVEL", this.LimitDepthLevel), new SQLiteParameter("@EXCLUDE_DISABLED", this.ExcludeDisabledAccounts) },
                                                                        false);

                if (id > 0)
                {
                    this.ID = (int)id;
                }

                foreach (Model.DirectoryItem item in this.Directories)
                {
                    item.Save(dbEngine, this.ID, true);
                }

                foreach (ExcludeItem exItem in this.ExcludedDirectories)
                {
                    exItem.Save(dbEngine, this.ID, true);
                }

                foreach (ExcludeItem exItem in this.ExcludedAccounts)
                {
                    exItem.Save(dbEngine, this.ID, true);
                }
            }

            // case just updating profile to database
            else
            {
                dbEngine.UpdateObject(this.TABLE_NAME, new string[] { "NAME", "ALT_ENABLED", "ALT_USERNAME", "ALT_PASSWORD", "GET_MEMBERS", "GET_NESTED_MEMBERS", "LAST_DIRECTORY", "FILTER_GROUP_ID", "EXCLUDE_SYS_DIR", "EXCLUDE_REPARSE", "LIMIT_DEPTH", "LIMIT_DEPTH_LEVEL", "EXCLUDE_DISABLED" },
                                                                        new SQLiteParameter[] { new SQLiteParameter("@NAME", this.Name), new SQLiteParameter("@ALT_ENABLED", this.UseAltCredentials), new SQLiteParameter("@ALT_USERNAME", this.AltUsername), new SQLiteParameter("@ALT_PASSWORD", this.altPasswordCrypted), new SQLiteParameter("@GET_MEMBERS", this.GetGroupMembers), new SQLiteParameter("@GET_NESTED_MEMBERS", this.GetNestedGroupMembers), new SQLiteParameter("@LAST_DIRECTORY", this.LastDirectory), new SQLiteParameter("@FILTER_GROUP_ID", this.FilterGroupID), new SQLiteParameter("@EXCLUDE_SYS_DIR", this.ExcludeSystemDirectories), new SQLiteParameter("@EXCLUDE_REPARSE", this.ExcludeReparsePoints), new SQLiteParameter("@LIMIT_DEPTH", this.LimitDepth), new SQLiteParameter("@LIMIT_DEPTH_LEVEL", this.LimitDepthLevel), new SQLiteParameter("@EXCLUDE_DISABLED", this.ExcludeDisabledAccounts), new SQLiteParameter("@ID", this.ID) });

                foreach (Model.DirectoryItem item in this.Directories)
                {
                    item.Save(dbEngine, this.ID, false);
                }

                foreach (ExcludeItem exItem in this.ExcludedDirectories)
                {
                    exItem.Save(dbEngine, this.ID, false);
                }

                foreach (ExcludeItem exItem in this.ExcludedAccounts)
                {
                    exItem.Save(dbEngine, this.ID, false);
                }

                // delete all storedSettings directories that are marked for deletion
                foreach (DirectoryItem item in this.removeDirectoryItems)
                {
                    item.Delete(dbEngine);
                }

                this.removeDirectoryItems.Clear();

                // delete all storedSettings exclude items that are marked for deletion
                foreach (ExcludeItem item in this.removeExcludeItems)
                {
                    item.Delete(dbEngine);
                }

                this.removeExcludeItems.Clear();
            }

            return this.ID;
        }
        
        /// <summary>
        /// Delete storedSettings, its reports and its sub items (directories and exclude items)
        /// </summary>
        /// <param name="dbEngine">DBHelper object class instance</param>
        public void Delete(DBHelper dbEngine)
        {
            // zero entities in database has -1 id, so if profile doesnt have -1 tries to delete within DB
            if (this.ID > -1)
            {
                dbEngine.DeleteObjects(Permission.TABLE_NAME, " where " + Permission.TABLE_NAME + ".REPORT_ID IN (SELECT REPORTS.ID FROM " + Report.TABLE_NAME + " WHERE REPORTS.PROFILE_ID=" + this.ID + ")");
                dbEngine.DeleteObjects(AccountData.TABLE_NAME, " where " + AccountData.TABLE_NAME + ".REPORT_ID IN (SELECT REPORTS.ID FROM " + Report.TABLE_NAME + " WHERE REPORTS.PROFILE_ID=" + this.ID + ")");
                dbEngine.DeleteObjects(Folder.TABLE_NAME, " where " + Folder.TABLE_NAME + ".REPORT_ID IN (SELECT REPORTS.ID FROM " + Report.TABLE_NAME + " WHERE REPORTS.PROFILE_ID=" + this.ID + ")");
                dbEngine.DeleteObjects(Report.TABLE_NAME, " where PROFILE_ID=" + this.ID);
                
                dbEngine.DeleteObject(TABLE_NAME, new SQLiteParameter[] { new SQLiteParameter("@ID", this.ID) });
                
                foreach (DirectoryItem item in this.Directories)
                {
                    item.Delete(dbEngine);
                }

                foreach (ExcludeItem exItem in this.ExcludedDirectories)
                {
                    exItem.Delete(dbEngine);
                }
                
                foreach (ExcludeItem exItem in this.ExcludedAccounts)
                {
                    exItem.Delete(dbEngine);
                }
            }
        }
    }
}
