/*
 * Moves data from an older SQLite database into the current data model. Raw ADO.NET queries read
 * the old rows into private Old* classes held in lists on this object, and MigrateProfiles and
 * MigrateTasks copy those objects into new entities saved through the injected SQLiteDbContext.
 * The constructor resolves the old database file and builds one shared connection. Each method
 * opens that connection and closes it again before returning. Call order matters: ReadProfiles
 * should come before ReadTaskList so tasks get profile names, and ReadProfiles and
 * ReadFilterGroups must come before MigrateProfiles, which in turn must come before MigrateTasks,
 * because each step relies on IDs or lists filled by the one before.
 */
using Microsoft.Extensions.Logging;
using NTFSPermissionsAuditor.Database;
using System;
using System.Data.SQLite;
using NTFSPermissionsAuditor.Export;
using NTFSPermissionsAuditor.Models;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using NTFSPermissionsAuditor.Filters;
using NTFSPermissionsAuditor.Enums;
using System.IO;
using System.Windows.Forms;
using System.Linq;


namespace NTFSPermissionsAuditor.Utils


{
    /// <summary>
    /// The list fields further down are never cleared, so calling a Read method twice appends every
    /// row again and the migration would then import duplicates.
    /// </summary>
    public class DBHelper
    {
        /// <summary>
        /// Target context for the migrated entities, separate from the raw connection used to read
        /// the old rows.
        /// </summary>
        private readonly SQLiteDbContext _db;
        private readonly ILogger<DBHelper> _log;

        /// <summary>
        /// Building the connection does not open it, but GetConnectionString can throw
        /// ApplicationException when no database file is found, so constructing this helper can
        /// fail.
        /// </summary>
        public DBHelper(SQLiteDbContext dbContext, ILogger<DBHelper> logger)
        {
            _db = dbContext;
            _log = logger;
            // This single connection is shared by every method below; each method opens and closes
            // it, so the methods must not run at the same time or nest inside one another, since
            // opening an already open connection throws.
            dbConnection = new SQLiteConnection(GetConnectionString());
        }


        private SQLiteConnection dbConnection = null;
        /// <summary>
        /// Filled by Init with the file name the connection reports; it stays empty if Init fails
        /// or finds the database read-only.
        /// </summary>
        public string DBLocationInfo = "";

        /// <summary>
        /// The {0} placeholder receives the resolved file path; Version=3 selects the SQLite 3 file
        /// format.
        /// </summary>
        private const string ConnectionString = "Data Source={0};Version=3";

        /// <summary>
        /// Bare file name, combined with either the local app data folder or the executable folder
        /// by GetConnectionString.
        /// </summary>
        private const string DBFilePath = "NTFSPermissionsAuditor.db";

        /// <summary>
        /// Get connection string to database
        /// </summary>
        /// <returns>Connection string to DB</returns>
        public static string GetConnectionString()
        {
            // Search order: a user-set path if one is given and exists; otherwise the copy in
            // local app data; if that is missing, a seed copy from the executable's Database
            // subfolder is copied into local app data; if nothing is found there either, a file
            // sitting directly next to the executable is used. The first file that exists is the
            // one formatted into the connection string; if none exists the method throws.
            bool localDBExists = false;
            // Preferred location, and the target of the seed copy below.
            string localDBPath = Path.Combine(VersionUtils.GetLocalAppDataFolder(), DBFilePath);
            string connectionDBPath = string.Empty;

            string userSetDB = string.Empty;
            
            // When a user path is set and the file exists, localDBExists becomes true and the
            // whole fallback search below is skipped.
            if (!string.IsNullOrEmpty(userSetDB))
            {

                localDBExists = File.Exists(userSetDB);
                connectionDBPath = userSetDB;
            }
            // Reached when no user path was given, or the given one does not exist.
            if (!localDBExists)
            {
                localDBExists = File.Exists(localDBPath);

                if (!localDBExists)
                {
                    //mam kopiu DB v executable folder?
                    string executableDBPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Database", DBFilePath);
                    // Seeding only happens when the local copy is missing, so an existing local
                    // database is never replaced by the one shipped with the executable.
                    if (File.Exists(executableDBPath))
                    {
                        try
                        {
                            //vytvorim folder ak neexistuje
                            string localDataDir = VersionUtils.GetLocalAppDataFolder();
                            // File.Copy does not create missing folders, so the target folder has
                            // to exist before the copy runs.
                            if (!Directory.Exists(localDataDir))
                            {
                                Directory.CreateDirectory(localDataDir);
                            }
                            //skopirujeme si DB v exe folder do local Appdata
                            File.Copy(executableDBPath, localDBPath);
                            // File.Copy is called without the overwrite flag; existence is checked
                            // again afterwards, so localDBExists reflects whether the copy
                            // actually produced the file.
                            localDBExists = File.Exists(localDBPath);
                        }
                        catch (Exception ex)
                        {
                            // Any failure while creating the folder or copying is wrapped together
                            // with both paths, so the caller sees which source and target were
                            // involved.
                            throw new ApplicationException("Cannot copy database from " + executableDBPath + " to " + localDBPath, ex);
                        }
                    }
                }

                // The path is set to the local app data location even when that file is missing;
                // the block below replaces it in that case.
                connectionDBPath = Path.Combine(VersionUtils.GetLocalAppDataFolder(), DBFilePath);

                // Last fallback is the executable's own folder, not its Database subfolder; for
                // example, with the executable in C:\App the path becomes
                // C:\App\NTFSPermissionsAuditor.db.
                if (!localDBExists)
                {
                    localDBExists = File.Exists(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), DBFilePath));
                    connectionDBPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), DBFilePath);
                }
            }

            // Example: with the file found in local app data, the result is "Data Source="
            // followed by that full path, then ";Version=3".
            if (localDBExists)
            {
                return string.Format(ConnectionString, connectionDBPath);
            }
            else
            {
                // The message names only the local app data path, although the executable folders
                // were searched as well.
                throw new ApplicationException("DB could not be found! (" + localDBPath + ")");
            }
        }

        #region "Migration old profiles and tasks"

        //stary profile len na read kvoli migracii
        private class OldProfile
        {
            /// <summary>
            /// Row ID from the old PROFILE table; tasks and child rows refer to profiles by this
            /// value.
            /// </summary>
            public int ID { get; set; }
            /// <summary>
            /// Set by MigrateProfiles to the Id the new profile receives after SaveChanges;
            /// MigrateTasks reads it to link tasks, and it stays 0 until that migration has run.
            /// </summary>
            public int NewID { get; set; }
            public bool GetGroupMembers = false;
            public bool GetNestedGroupMembers = false;
            public bool ExcludeGroupsFromXLSXExport = false;
            public bool UseAltCredentials = false;
            /// <summary>
            /// Filled by ReadProfiles from PROFILE_DIRECTORIES, matched by profile ID.
            /// </summary>
            public ObservableRangeCollection<OldDirectoryItem> Directories = new ObservableRangeCollection<OldDirectoryItem>();
            /// <summary>
            /// Zero means no filter group; MigrateProfiles only looks up a group when this value is
            /// greater than zero.
            /// </summary>
            public int FilterGroupID = 0;
            /// <summary>
            /// Holds every exclude type other than the two account types; ReadProfiles decides the
            /// split.
            /// </summary>
            public ObservableCollection<OldExcludeItem> ExcludedDirectories = new ObservableCollection<OldExcludeItem>();
            public ObservableCollection<OldExcludeItem> ExcludedAccounts = new ObservableCollection<OldExcludeItem>();
            public bool LimitDepth = false;
            public int LimitDepthLevel = 0;
            /// <summary>
            /// Keeps the stored text exactly as read from the column; decryption happens only when
            /// AltPassword is read.
            /// </summary>
            private string altPasswordCrypted;
            public string AltPassword
            {
                // Each read runs Crypto.Decrypt, so MigrateProfiles copies the decrypted text into
                // the new profile's AltPassword.
                get { return Crypto.Decrypt(altPasswordCrypted); }
                set { altPasswordCrypted = Crypto.Encrypt(value); }
            }
            public string LastDirectory { get; set; }
            public bool HaveAnyDirectories
            {
                get { return Directories.Count > 0; }
            }
            public bool ExcludeDisabledAccounts = false;
            
            public bool ExcludeUnresolvedAccounts = false;
            
            /// <summary>
            /// Takes raw reader values as objects. The required columns are converted directly, and
            /// Convert.ToInt32 and Convert.ToBoolean throw on DBNull, so a NULL in one of them
            /// makes ReadProfiles fail. Columns that may be NULL are checked first and keep their
            /// field defaults when empty.
            /// </summary>
            public OldProfile(object id, object name, object useAltCredentials, object altUsername, object altPassword, object getMembers, object getNestedMembers, object lastDirectory, object filterGroupId
                , object excludeSysDir, object excludeReparse, object limitDepth, object limitDepthLevel
                , object excludeDisabled, object excludeUnresolved , object excludeGroupsFromXLSXExport)
            {
                ID = Convert.ToInt32(id);
                Name = Convert.ToString(name);
                UseAltCredentials = Convert.ToBoolean(useAltCredentials);
                AltUsername = Convert.ToString(altUsername);
                altPasswordCrypted = Convert.ToString(altPassword);
                GetGroupMembers = Convert.ToBoolean(getMembers);
                GetNestedGroupMembers = Convert.ToBoolean(getNestedMembers);
                LastDirectory = Convert.ToString(lastDirectory);
                FilterGroupID = Convert.ToInt32(filterGroupId);
                // A NULL here leaves ExcludeSystemDirectories at its declared default of true, and
                // the same holds for ExcludeReparsePoints; the other optional flags default to
                // false.
                if (excludeSysDir != null && excludeSysDir != DBNull.Value)
                {
                    ExcludeSystemDirectories = Convert.ToBoolean(excludeSysDir);  
                }
                if (excludeReparse != null && excludeReparse != DBNull.Value)
                {
                    ExcludeReparsePoints = Convert.ToBoolean(excludeReparse);
                }
                if (limitDepth != null && limitDepth != DBNull.Value)
                {
                    LimitDepth = Convert.ToBoolean(limitDepth);
                }
                if (limitDepthLevel != null && limitDepthLevel != DBNull.Value)
                {
                    LimitDepthLevel = Convert.ToInt32(limitDepthLevel);
                }
                if (excludeDisabled != null && excludeDisabled != DBNull.Value)
                {
                    ExcludeDisabledAccounts = Convert.ToBoolean(excludeDisabled);
                }
                if (excludeUnresolved != null && excludeUnresolved != DBNull.Value)
                {
                    ExcludeUnresolvedAccounts = Convert.ToBoolean(excludeUnresolved);
                }
                if (excludeGroupsFromXLSXExport != null && excludeGroupsFromXLSXExport != DBNull.Value)
                {
                    ExcludeGroupsFromXLSXExport = Convert.ToBoolean(excludeGroupsFromXLSXExport);
                }
            }

            /// <summary>
            /// These defaults of true only survive when the matching column is NULL, because the
            /// constructor sets the fields otherwise.
            /// </summary>
            public bool ExcludeSystemDirectories = true;
            public bool ExcludeReparsePoints = true;
            public string AltUsername = string.Empty;
            public string Name = string.Empty;
        }

        //stari directory item
        private class OldDirectoryItem
        {
            public bool IsSelected;
            public string DirectoryPath = string.Empty;
            public int ID;
            public int ProfileID;

            /// <summary>
            /// ProfileID is the link ReadProfiles uses to attach this directory to its owning
            /// profile.
            /// </summary>
            public OldDirectoryItem(int id, string path, bool isSelected, int profileID)
            {
                ID = id;
                DirectoryPath = path;
                IsSelected = isSelected;
                this.ProfileID = profileID;
            }

            /// <summary>
            /// Converts raw reader values; a NULL in any of the four columns throws during
            /// conversion and aborts ReadProfiles.
            /// </summary>
            public OldDirectoryItem(object id, object path, object isSelected, object profileId)
                : this(Convert.ToInt32(id), Convert.ToString(path), Convert.ToBoolean(isSelected), Convert.ToInt32(profileId))
            {

            }
        }

        /// <summary>
        /// True only when the value is neither a null reference nor DBNull.Value, which is how a
        /// NULL column arrives from the data reader.
        /// </summary>
        private static bool CheckNotNull(object obj)
        {
            if (obj != null && obj != DBNull.Value)
            {
                return true;
            }
            return false;
        }

        //star exclude item
        private class OldExcludeItem
        {
            /// <summary>
            /// The numbers match the stored EXCLUDE_TYPE values. MigrateProfiles casts them
            /// straight to ExcludeItem.ExcludeType, so the values carry over by number, not by
            /// name.
            /// </summary>
            public enum OldExcludeType
            {
                DirectoryPath = 1,
                DirectoryName = 2,
                PrincipalAccountName = 3,
                DirectoryLimit = 4,
                AccountNameContains = 5,
            }

            public int ID;
            public OldExcludeType Type;
            public string Value = string.Empty;
            public string SIDValue = string.Empty;
            public int ProfileID;
            public int ExcludeDepthLimit;

            /// <summary>
            /// Builds an item in memory with ID -1 and ProfileID left at 0.
            /// </summary>
            public OldExcludeItem(OldExcludeType excludeType, string excludeValue, string sidValue = "", int depthLimit = 0)
            {
                ID = -1;
                Type = excludeType;
                Value = excludeValue;
                SIDValue = sidValue;
                ExcludeDepthLimit = depthLimit;
            }

            /// <summary>
            /// The cast to OldExcludeType does no range check, so a stored number outside 1 to 5 is
            /// kept as a raw value and ends up in the directory list.
            /// </summary>
            public OldExcludeItem(object id, object excludeType, object excludeValue, object profileId, object sidValue, object depthLimit)
            {
                ID = Convert.ToInt32(id);
                Type = (OldExcludeType)Convert.ToInt32(excludeType);
                Value = Convert.ToString(excludeValue);
                ProfileID = Convert.ToInt32(profileId);
                if (CheckNotNull(sidValue))
                {
                    SIDValue = Convert.ToString(sidValue);
                }
                if (CheckNotNull(depthLimit))
                {
                    ExcludeDepthLimit = Convert.ToInt32(depthLimit);
                }               
            }
        }


        //stara trieda filter group
        private class OldFilterGroup
        {
            public int ID = 0;
            /// <summary>
            /// Set by MigrateProfiles once the new group is saved; profiles read it to find their
            /// new FilterGroupID.
            /// </summary>
            public int NewID = 0;
            public string Name = string.Empty;
            public ObservableCollection<FilterItem> FilterItems = null;

            private string TABLE_NAME = "FILTER_GROUPS";

            public OldFilterGroup()
            {
                ID = -1;
                FilterItems = new ObservableCollection<FilterItem>();
            }

            /// <summary>
            /// FilterItems starts empty; the group's items are read later, during migration, by
            /// ReadFilterItems.
            /// </summary>
            public OldFilterGroup(object id, object name)
            {
                ID = Convert.ToInt32(id);
                Name = Convert.ToString(name);
                FilterItems = new ObservableCollection<FilterItem>();
            }
        }

        //sta trieda filter item
        private class OldFilterItem
        {
            public bool TempFilter; //not saved, true must filter rows
            public int ID = 0;
            public int Field = 0;
            public int Operation = 0;
            public string FilterValue = string.Empty;
            public int FilterLink = 0;
            /// <summary>
            /// FILTER_LINK values: NO_LINK marks a missing link, and AND_LINK and OR_LINK are the
            /// stored values.
            /// </summary>
            public const int NO_LINK = -1;
            public const int AND_LINK = 0;
            public const int OR_LINK = 1;

            /// <summary>
            /// NO_LINK and any unknown number map to an empty string.
            /// </summary>
            public string FilterLinkString
            {
                get
                {
                    switch (FilterLink)
                    {
                        case AND_LINK: return "AND";
                        case OR_LINK: return "OR";
                        default: return string.Empty;
                    }
                }
            }

            public enum OldBoolType 
            {
                TrueFalse = 0, AllowDeny = 1, YesNo = 2
            }

            List<FilterTypeField> _availableFieldTypes;
            public List<FilterTypeField> AvailableFieldTypes
            {
                get
                {
                    return _availableFieldTypes;
                }
            }


            public enum OldFilterStates
            {
                NotFiltered = 0,
                MeetFilterConditions = 1,
                DoesNotMatch = 2,
                ChildMeetFilterConditions = 3,
                ChildMemberMeetFilterConditions = 4
            }

            public OldFilterItem()
            {
            }

             
            public OldFilterItem(bool tempFilter)
            {
                ID = -1;
                TempFilter = tempFilter;
            }

          

            /// <summary>
            /// "OR" maps to OR_LINK, and null or an empty string to NO_LINK; any other non-empty
            /// text, "AND" included, ends up as AND_LINK (0), because that is the field's default.
            /// </summary>
            public OldFilterItem(string filterLink) : this()
            {
                if (!string.IsNullOrEmpty(filterLink))
                {
                    if (filterLink == "OR") this.FilterLink = OR_LINK;
                    if (filterLink == "AND")
                    {
                        this.FilterLink = AND_LINK;
                    }
                }
                else
                {
                    this.FilterLink = NO_LINK;
                }
            }

            /// <summary>
            /// The operation must appear among the keys FilterOperation.GetDictionary returns for
            /// this field; otherwise First throws, and ReadFilterItems turns that into
            /// ApplicationException. The key it finds equals operationID, so the value is only
            /// checked, not changed.
            /// </summary>
            public OldFilterItem(object id, object field, object operation, object value, object filterLink)
                : this()
            {
                ID = Convert.ToInt32(id);
                int fieldTypeValue = Convert.ToInt32(field);
                int operationID = Convert.ToInt32(operation);

                Field = fieldTypeValue;
                Operation = FilterOperation.GetDictionary(Field).First(x => x.Key == operationID).Key;
                FilterValue = Convert.ToString(value);
                // A NULL FILTER_LINK becomes NO_LINK rather than AND_LINK.
                if (filterLink != null && filterLink != DBNull.Value)
                {
                    FilterLink = Convert.ToInt32(filterLink);
                }
                else
                {
                    FilterLink = NO_LINK;
                }
            }

            /// <summary>
            /// Unlike the other reader constructor, this one does not chain to this() and marks the
            /// item as temporary.
            /// </summary>
            public OldFilterItem(bool isTest, object id, object field, object operation, object value, object filterLink)
            {
                TempFilter = true;
                ID = Convert.ToInt32(id);
                int fieldTypeValue = Convert.ToInt32(field);
                int operationID = Convert.ToInt32(operation);

                Field = fieldTypeValue;
                Operation = FilterOperation.GetDictionary(Field).First(x => x.Key == operationID).Key;
                FilterValue = Convert.ToString(value);
                if (filterLink != null && filterLink != DBNull.Value)
                {
                    FilterLink = Convert.ToInt32(filterLink);
                }
                else
                {
                    FilterLink = NO_LINK;
                }
            }
        }

        //stary task
        private class OldTask
        {
            public int ID;
            public int ProfileID;
            

            private string TABLE_NAME = "TASKS";

            /// <summary>
            /// ID -1 and an editable name describe a task that has never been saved; the name ends
            /// in a yyyyMMddHHmmss timestamp.
            /// </summary>
            public OldTask()
            {
                this.ID = -1;
                this.Name = "New task " + DateTime.Now.ToString("yyyyMMddHHmmss");
                this.NameReadOnly = false;
                // Only this parameterless constructor fills RunAsUsername, from the current
                // Windows identity.
                this.RunAsUsername = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            }

            /// <summary>
            /// ID, Name, ExportPath and EmailTo are converted unconditionally. The other columns
            /// keep their field defaults when NULL, so a NULL PROFILE_ID leaves ProfileID at 0.
            /// Loaded tasks are marked with a read-only name.
            /// </summary>
            public OldTask(object id, object name, object profileId, object exportFormat, object exportMode, object exportPath, object emailTo, object taskMode, object emailIfHaveChanges, object taskUserMode 
                , object customEmailBodyText, object emailToRootOwner)
            {
                ID = Convert.ToInt32(id);
                Name = Convert.ToString(name);
                if (CheckNotNull(profileId))
                {
                    ProfileID = Convert.ToInt32(profileId);
                }
                if (CheckNotNull(exportFormat))
                {
                    // The stored integer is cast without a range check, so an unknown format
                    // number is carried over as it is.
                    ExportFormat = (ExportFormats)Convert.ToInt32(exportFormat);
                }
                if (CheckNotNull(exportMode))
                {
                    ExportMode = Convert.ToInt32(exportMode);
                }
                ExportPath = Convert.ToString(exportPath);
                EmailTo = Convert.ToString(emailTo);
                this.NameReadOnly = true;
                if (CheckNotNull(taskMode))
                {
                    TaskMode = Convert.ToInt32(taskMode);
                }
                if (CheckNotNull(taskUserMode))
                {
                    TaskUserMode = (TaskUserMode)Convert.ToInt32(taskUserMode);
                }
                if (CheckNotNull(emailIfHaveChanges))
                {
                    this.EmailIfHaveChanges = Convert.ToBoolean(emailIfHaveChanges);
                }
                if (CheckNotNull(customEmailBodyText))
                {
                    this.CustomEmailBodyText = Convert.ToString(customEmailBodyText);
                }
                if (CheckNotNull(emailToRootOwner))
                {
                    this.EmailToRootOwner = Convert.ToBoolean(emailToRootOwner);
                }
            }

            public string Name = string.Empty;
            public string ProfileName = string.Empty;
            public bool NameReadOnly = false;
            /// <summary>
            /// Defaults below apply whenever the matching column is NULL.
            /// </summary>
            public ExportFormats ExportFormat = ExportFormats.CSV;
            public string ExportPath = string.Empty;
            public string EmailTo = string.Empty;
            public bool EmailIfHaveChanges = false;
            public bool EmailToRootOwner = false;
            public int ExportMode = 1;
            public int TaskMode = Enums.TaskMode.AuditMode;

            private readonly DateTime noTriggerSetDate = new DateTime(1999, 11, 30);

            public TaskUserMode TaskUserMode = TaskUserMode.RunWhetherUserIsLoggedOnOrNot;
            /// <summary>
            /// Stays empty for tasks built from the database, and MigrateTasks copies it as is.
            /// </summary>
            public string RunAsUsername = string.Empty;
            /// <summary>
            /// Not read from the database: a loaded task gets the construction time here and
            /// DailyInterval 1, and MigrateTasks passes both on.
            /// </summary>
            public DateTime StartDate = DateTime.Now;
            public int DailyInterval = 1;
            /// <summary>
            /// True only when TaskMode equals Enums.TaskMode.ChangeMode.
            /// </summary>
            public bool IsChangeReportMode { get { return (this.TaskMode == Enums.TaskMode.ChangeMode); } }
            public string CustomEmailBodyText = "";           
        }
            
        #endregion

        #region Variables        

        /// <summary>
        /// Filled by ReadProfiles and given NewID values by MigrateProfiles; MigrateTasks uses it
        /// to check and translate profile IDs.
        /// </summary>
        List<OldProfile> profileList = new List<OldProfile>();
        /// <summary>
        /// Filled by ReadFilterGroups; MigrateProfiles saves each entry and maps old group IDs to
        /// new ones through it.
        /// </summary>
        List<OldFilterGroup> filterGroups = new List<OldFilterGroup>();

        /// <summary>
        /// Filled by ReadTaskList and copied by MigrateTasks.
        /// </summary>
        List<OldTask> taskList = new List<OldTask>();

        #endregion

        #region Methods

        /// <summary>
        /// Returns true only when the database opens and the connection does not report it as
        /// read-only. Any exception, such as a missing or locked file, is logged and turned into
        /// false instead of being thrown.
        /// </summary>
        public bool Init()
        {            
            try
            {
                //skusime ci sa da otvorit a resp. ci ma prava
                dbConnection.Open();
                if (dbConnection.IsReadOnly(null))
                {
                    GlobalLogger.LogDebug("Database is in ReadOnly mode.");
                    dbConnection.Close();
                    return false;
                }
                {
                    // Recorded only after the read-only check passes.
                    DBLocationInfo = dbConnection.FileName;
                }
                dbConnection.Close();

            }
            catch (Exception ex)
            {
                GlobalLogger.LogError(ex, "Cannot open database.");
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Runs three queries on one open connection. Profiles are loaded first, so the directory
        /// and exclude rows read afterwards can be attached to them by profile ID. Returns the
        /// total number of profiles now in the list.
        /// </summary>
        public int ReadProfiles()
        {
            string sql = "";
            try
            {
                dbConnection.Open();
                sql = "select ID, NAME, ALT_ENABLED, ALT_USERNAME, ALT_PASSWORD, GET_MEMBERS, GET_NESTED_MEMBERS, LAST_DIRECTORY" +
                    ", FILTER_GROUP_ID, EXCLUDE_SYS_DIR, EXCLUDE_REPARSE, LIMIT_DEPTH, LIMIT_DEPTH_LEVEL" +
                    ", EXCLUDE_DISABLED, EXCLUDE_UNRESOLVED, EXCLUDE_GROUPS_FROM_XLSX_EXPORT" +
                    " from PROFILE order by NAME COLLATE NOCASE";

                using (SQLiteCommand command = new SQLiteCommand(sql, dbConnection))
                {
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        // Rows are added in case-insensitive name order, as set by the query.
                        while (reader.Read())
                        {
                            profileList.Add(new OldProfile(reader["ID"], reader["NAME"], reader["ALT_ENABLED"], reader["ALT_USERNAME"], reader["ALT_PASSWORD"], reader["GET_MEMBERS"], reader["GET_NESTED_MEMBERS"], reader["LAST_DIRECTORY"], reader["FILTER_GROUP_ID"]
                                , reader["EXCLUDE_SYS_DIR"], reader["EXCLUDE_REPARSE"], reader["LIMIT_DEPTH"], reader["LIMIT_DEPTH_LEVEL"]
                                , reader["EXCLUDE_DISABLED"], reader["EXCLUDE_UNRESOLVED"], reader["EXCLUDE_GROUPS_FROM_XLSX_EXPORT"])
                                );
                        }
                    }
                }                

                sql = "select ID, PROFILE_ID, DIRECTORY_PATH, IS_SELECTED from PROFILE_DIRECTORIES order by ID";
                using (SQLiteCommand command = new SQLiteCommand(sql, dbConnection))
                {
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            OldDirectoryItem directory = new OldDirectoryItem(reader["ID"], reader["DIRECTORY_PATH"], reader["IS_SELECTED"], reader["PROFILE_ID"]);
                            // A directory whose PROFILE_ID matches no loaded profile is dropped
                            // without notice, because of the null-conditional call.
                            profileList.FirstOrDefault(profile => profile.ID == directory.ProfileID)?.Directories.Add(directory);
                        }
                    }
                }

                sql = "select ID, PROFILE_ID, EXCLUDE_TYPE, EXCLUDE_VALUE, EXCLUDE_SID_VALUE, EXCLUDE_DEPTH_LIMIT from PROFILE_EXCLUDES order by ID";
                using (SQLiteCommand command = new SQLiteCommand(sql, dbConnection))
                {
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            OldExcludeItem exItem = new OldExcludeItem(reader["ID"], reader["EXCLUDE_TYPE"], reader["EXCLUDE_VALUE"], reader["PROFILE_ID"]
                                , reader["EXCLUDE_SID_VALUE"], reader["EXCLUDE_DEPTH_LIMIT"]);
                            // Types 3 and 5 go to ExcludedAccounts and every other type to
                            // ExcludedDirectories; MigrateProfiles later merges both lists into
                            // one collection.
                            if (exItem.Type == OldExcludeItem.OldExcludeType.PrincipalAccountName || exItem.Type == OldExcludeItem.OldExcludeType.AccountNameContains)
                            {
                                profileList.FirstOrDefault(profile => profile.ID == exItem.ProfileID)?.ExcludedAccounts.Add(exItem);
                            }
                            else
                            {
                                profileList.FirstOrDefault(profile => profile.ID == exItem.ProfileID)?.ExcludedDirectories.Add(exItem);
                            }
                        }
                    }
                }                
                // Closing here rather than in a finally means the catch block has to close as
                // well.
                dbConnection.Close();
            }
            catch (Exception ex)
            {
                // The connection is closed before rethrowing so that later calls can open it
                // again; the logged SQL shows which of the three queries failed.
                dbConnection.Close();
                _log.LogError(ex, "Problems while reading profiles from DB. SQl: " + sql);
                throw new ApplicationException("Unexpected database error!", ex);
            }

            // Counts the whole list, including profiles added by earlier calls.
            return profileList.Count();
        }

        /// <summary>
        /// Reads only group IDs and names; MigrateProfiles fetches each group's items one group at
        /// a time with ReadFilterItems.
        /// </summary>
        public int ReadFilterGroups()
        {
            string sql = "";
            try
            {
                dbConnection.Open();
                sql = "select ID, NAME from FILTER_GROUPS order by NAME COLLATE NOCASE";

                using (SQLiteCommand command = new SQLiteCommand(sql, dbConnection))
                {
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            filterGroups.Add(new OldFilterGroup(reader["ID"], reader["NAME"]));
                        }
                    }
                }
              

                dbConnection.Close();
            }
            catch (Exception ex)
            {
                dbConnection.Close();
                _log.LogError(ex, "Problems while reading profiles from DB. SQl: " + sql);
                throw new ApplicationException("Unexpected database error!", ex);
            }

            return filterGroups.Count();
        }

        /// <summary>
        /// Returns the items of one group in ID order, using the group ID as a query parameter. It
        /// opens and closes the shared connection itself, so it may only be called while no other
        /// method holds the connection open, which is the case inside MigrateProfiles.
        /// </summary>
        private List<OldFilterItem> ReadFilterItems(int filterGroupId)
        {
            List<OldFilterItem> result = new List<OldFilterItem>();

            string sql = "";
            try
            {                
                dbConnection.Open();
                sql = "select ID, FIELD, OPERATION, VALUE, FILTER_LINK from FILTER_ITEMS where FILTER_GROUP_ID = @id order by ID";
                using (SQLiteCommand command = new SQLiteCommand(sql, dbConnection))
                {
                    command.Parameters.Add(new SQLiteParameter("@id", filterGroupId));
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            result.Add(new OldFilterItem(reader["ID"], reader["FIELD"], reader["OPERATION"], reader["VALUE"], reader["FILTER_LINK"]));
                        }
                    }
                }               

                dbConnection.Close();
            }
            catch (Exception ex)
            {
                dbConnection.Close();
                _log.LogError(ex, "Problems while reading profiles from DB. SQl: " + sql);
                throw new ApplicationException("Unexpected database error!", ex);
            }

            return result;
        }

        /// <summary>
        /// Failures are handled in two layers: the inner try skips one bad row after logging it, so
        /// the remaining tasks still load, while the outer catch covers query and connection errors
        /// and rethrows. Returns the total task count.
        /// </summary>
        public int ReadTaskList()
        {
            string sql = "";
            try
            {
                dbConnection.Open();
                sql = "select ID, NAME, PROFILE_ID, EXPORT_FORMAT, EXPORT_MODE, EXPORT_PATH, EMAIL_TO, TASK_MODE, EMAIL_IF_HAVE_CHANGES" +
                    ", TASK_USER_MODE, CUSTOM_EMAIL_BODY_TEXT, EMAIL_TO_ROOT_OWNER" +
                    " from TASKS order by ID";
                using (SQLiteCommand command = new SQLiteCommand(sql, dbConnection))
                {
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            OldTask task = null;

                            try
                            {
                                task = new OldTask(reader["ID"], reader["NAME"], reader["PROFILE_ID"], reader["EXPORT_FORMAT"], reader["EXPORT_MODE"], reader["EXPORT_PATH"]
                                    , reader["EMAIL_TO"], reader["TASK_MODE"], reader["EMAIL_IF_HAVE_CHANGES"], reader["TASK_USER_MODE"]
                                    , reader["CUSTOM_EMAIL_BODY_TEXT"], reader["EMAIL_TO_ROOT_OWNER"]
                                    );
                                // A profile name is only filled when profiles were loaded before
                                // this call and the task has a positive profile ID; a NULL
                                // PROFILE_ID leaves 0 and skips the lookup.
                                if (task.ProfileID > 0 && profileList != null && profileList.Count > 0)
                                {
                                    OldProfile p = profileList.FirstOrDefault(x => x.ID.Equals(task.ProfileID));
                                    if (p != null)
                                    {
                                        task.ProfileName = p.Name;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _log.LogError(ex, "Problems while creating task object");
                                // Setting null makes the check below skip this row.
                                task = null;
                            }

                            if (task != null)
                            {
                                taskList.Add(task);
                            }
                        }
                    }
                }
                             

                dbConnection.Close();
            }
            catch (Exception ex)
            {
                dbConnection.Close();
                _log.LogError(ex, "Problems while reading tasks from DB. SQl: " + sql);
                throw new ApplicationException("Unexpected database error!", ex);
            }

            return taskList.Count();
        }

        /// <summary>
        /// Filter groups are migrated before profiles so that each group's new Id exists when a
        /// profile refers to it. Each group and each profile is saved with its own SaveChanges
        /// call, so the generated Id can be read immediately and stored as NewID.
        /// </summary>
        public void MigrateProfiles()
        {
            foreach (OldFilterGroup filterGroup in filterGroups)
            {
                //new filter group
                FilterGroup fg = new FilterGroup()
                {
                    Name = filterGroup.Name
                };
                //nacitat jeho itemy
                List<OldFilterItem> itemsToAdd = ReadFilterItems(filterGroup.ID);
                // Every item keeps its field, operation, value and link, and points back to the
                // new group, so saving the group also stores its items.
                foreach (OldFilterItem item in itemsToAdd)
                {
                    FilterItem fi = new FilterItem()
                    {
                        Field = item.Field,
                        Operation = item.Operation,
                        FilterValue = item.FilterValue,
                        FilterLink = item.FilterLink,
                        ParentFilterGroup = fg
                    };
                    fg.FilterItems.Add(fi);
                }
                _db.FilterGroups.Add(fg);
                _db.SaveChanges();
                GlobalLogger.LogDebug("Imported Filter with Id " + fg.Id.ToString());
                // This mapping from old to new ID is what the profile loop below depends on.
                filterGroup.NewID = fg.Id;
            }


            foreach (OldProfile profile in profileList)
            {
                NTFSPermissionsAuditor.Models.Profile p = new Models.Profile()
                {
                    Name = profile.Name,
                    GetNestedGroupMembers = profile.GetNestedGroupMembers,
                    GetGroupMembers = profile.GetGroupMembers,
                    ExcludeGroupsFromXLSXExport = profile.ExcludeGroupsFromXLSXExport,
                    ExcludeDisabledAccounts = profile.ExcludeDisabledAccounts,
                    ExcludeReparsePoints = profile.ExcludeReparsePoints,
                    ExcludeSystemDirectories = profile.ExcludeSystemDirectories,
                    ExcludeUnresolvedAccounts = profile.ExcludeUnresolvedAccounts,
                    LastDirectory = profile.LastDirectory,
                    LimitDepth = profile.LimitDepth,
                    LimitDepthLevel = profile.LimitDepthLevel,
                    UseAltCredentials = profile.UseAltCredentials,
                    AltUsername = profile.AltUsername,
                    AltPassword = profile.AltPassword
                };

                // Example: an old profile with FilterGroupID 7 whose group was saved with new Id 2
                // gets FilterGroupID 2. If no migrated group has ID 7, fg is null and
                // FilterGroupID is set to null.
                if (profile.FilterGroupID > 0)
                {
                    var fg = filterGroups.FirstOrDefault(x => x.ID == profile.FilterGroupID);
                    p.FilterGroupID = fg?.NewID;
                }

                // Old directory IDs are not carried over, so the new rows get new IDs.
                foreach (var d in profile.Directories)
                {
                    p.Directories.Add(new DirectoryItem()
                    {
                        DirectoryPath = d.DirectoryPath,
                        IsSelected = d.IsSelected,
                        Profile = p
                    });
                }

                // Directory excludes and account excludes both go into the same ExcludedItems
                // collection, and the exclude type still tells them apart.
                foreach (var exclude in profile.ExcludedDirectories)
                {
                    p.ExcludedItems.Add(new ExcludeItem()
                    {
                        Type = (ExcludeItem.ExcludeType)exclude.Type,
                        Value = exclude.Value,
                        SidValue = exclude.SIDValue,
                        ExcludeDepthLimit = exclude.ExcludeDepthLimit,
                        Profile = p
                    });
                }

                foreach (var exclude in profile.ExcludedAccounts)
                {
                    p.ExcludedItems.Add(new ExcludeItem()
                    {
                        Type = (ExcludeItem.ExcludeType)exclude.Type,
                        Value = exclude.Value,
                        SidValue = exclude.SIDValue,
                        ExcludeDepthLimit = exclude.ExcludeDepthLimit,
                        Profile = p
                    });
                }

                _db.Profiles.Add(p);
                _db.SaveChanges();
                GlobalLogger.LogDebug("Imported Profile with Id " + p.Id.ToString());
                // MigrateTasks reads this value to set each task's ProfileId.
                profile.NewID = p.Id;
            }
        }

        /// <summary>
        /// Only tasks whose ProfileID matches a loaded profile are migrated; the others, including
        /// those with ProfileID 0, are skipped. Example: an old task with ProfileID 5, where
        /// profile 5 was saved with new Id 12, gets ProfileId 12. If MigrateProfiles has not run,
        /// NewID is still 0 and every task is linked to 0.
        /// </summary>
        public void MigrateTasks()
        {
            foreach (var oldTask in taskList.Where(x => profileList.Any(p => p.ID == x.ProfileID)))
            {
                var t = new NTFSPermissionsAuditor.Models.Task()
                {
                    Name = oldTask.Name,
                    ProfileId = profileList.FirstOrDefault(x => x.ID == oldTask.ProfileID).NewID,
                    ExportMode = oldTask.ExportMode,
                    ExportFormat = oldTask.ExportFormat,
                    ExportPath = oldTask.ExportPath,
                    EmailIfHaveChanges = oldTask.EmailIfHaveChanges,
                    EmailTo = oldTask.EmailTo,
                    EmailToRootOwner = oldTask.EmailToRootOwner,
                    CustomEmailBodyText = oldTask.CustomEmailBodyText,
                    StartDate = oldTask.StartDate,
                    DailyInterval = oldTask.DailyInterval,
                    RunAsUsername = oldTask.RunAsUsername,
                    TaskUserMode = oldTask.TaskUserMode,
                    TaskMode = oldTask.TaskMode
                };

                _db.Tasks.Add(t);
                _db.SaveChanges();
                GlobalLogger.LogDebug("Imported Task with Id " + t.Id.ToString());
            }
        }

        /// <summary>
        /// Returns the VALUE of the first row whose NAME matches. The result is an empty string
        /// when no row matches, when the value is NULL (Convert.ToString turns DBNull into an empty
        /// string), or when any error occurs, which is logged instead of thrown.
        /// </summary>
        public string GetSettingsValue(string settingName)
        {
            try
            {
                string sql = "select VALUE from SETTINGS where NAME=@name";
                dbConnection.Open();
                // The inner finally closes the connection even when the method returns from inside
                // the reader loop.
                try
                {
                    using (SQLiteCommand command = new SQLiteCommand(sql, dbConnection))
                    {
                        command.Parameters.Add(new SQLiteParameter("@name", settingName));
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                return Convert.ToString(reader["VALUE"]);
                            }
                        }
                    }
                }
                finally
                {
                    dbConnection.Close();
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Could not get '" + settingName + "' value.");
            }

            return string.Empty;
        }

        #endregion
    }
}
