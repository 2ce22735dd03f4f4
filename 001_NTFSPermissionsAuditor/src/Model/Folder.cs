/*
 * Represents one scanned directory as a node of a bindable tree that the UI shows with its
 * permissions, load state and filter colouring. A node is built either from a live FileSystemInfo
 * during a scan, linked to its parent and taking its depth from it, or from a database row by the
 * object constructor. Save writes the node, then its permissions, then its children recursively
 * inside the caller's transaction, passing each new row ID down as the parent ID. Load reads every
 * folder of a report, attaches permissions by folder ID and rebuilds the tree from the
 * PARENT_FOLDER_ID column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alphaleonis.Win32.Filesystem;
using NTFSPermissionsAuditor.Utils;
using Alphaleonis.Win32.Security;
using GalaSoft.MvvmLight;
using NTFSPermissionsAuditor.Resources;
using System.Resources;
using System.Data.SQLite;
using System.Globalization;
using System.Windows.Media;
using NTFSPermissionsAuditor.Filters;

namespace NTFSPermissionsAuditor.Model
{
    public class Folder : ObservableObject
    {
        public static readonly string TABLE_NAME = "FOLDERS";

        /// <summary>
        /// This enum contains states of the folder
        /// </summary>
        public enum FolderType { Processing = 0, Complete = 1, Failed = 2, Canceled = 3, AccessDenied = 4 };

        /// <summary>
        /// This class is used to sort folders list
        /// </summary>
        public class FolderNodeComparer : IComparer<Folder>
        {
            /// <summary>
            /// Delegates to CompareTo, so folders are ordered by full path, ignoring case; Load
            /// passes this comparer to InsertSorted.
            /// </summary>
            public int Compare(Folder x, Folder y)
            {
                return x.CompareTo(y);
            }

        }

        /// <summary>
        /// Creates instance of folder node using DirectoryInfo
        /// </summary>
        /// <param name="dirInfo"></param>
        /// <param name="parent"></param>
        public Folder(FileSystemInfo dirInfo, Folder parent)
        {
            //defaults
            this.ID = -1;
            ParentFolderID = -1;
            ChildFolders = new ObservableRangeCollection<Folder>();
            FolderPermissions = new ObservableRangeCollection<Permission>();

            //bind to existing folder
            this.Parent = parent;

            // Depth counts levels below the scan root: a root is 0, its child 1 and a grandchild
            // 2. A root also keeps its full path as Name, so the top of the tree shows where the
            // scan started, while children show only their own name.
            this.Depth = (parent==null) ? 0 : parent.Depth+1;

            //Values
            this.Name = (parent == null) ? dirInfo.FullName : dirInfo.Name;
            this.Path = dirInfo.FullName;
            this.Modified = dirInfo.LastWriteTime;
            // A scanned node starts as Processing, which the icon converter shows with the
            // play-folder icon.
            this.Type = FolderType.Processing;
        }

        /// <summary>
        /// Creates instance of folder node using data from the database
        /// </summary>
        public Folder(Object id,
                        Object name, 
                        Object path,
                        Object modified, 
                        Object owner,
                        Object inherited, 
                        Object type,
                        Object depth,
                        Object parentFolderId)
        {
            //defaults
            this.ID = Convert.ToInt32(id);

            //Values
            Name = Convert.ToString(name);
            Path = Convert.ToString(path);

            // DateTime.Now is only a starting value for the out parameter. If the stored text does
            // not parse exactly as yyyyMMddHHmmss, the format Save writes, Modified is not
            // assigned and stays null.
            DateTime dt = DateTime.Now;
            if(DateTime.TryParseExact(Convert.ToString(modified), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                this.Modified = dt;

            Owner = Convert.ToString(owner);
            Inherited = Convert.ToBoolean(inherited);
            Type = (FolderType)Convert.ToInt32(type);
            Depth = Convert.ToInt32(depth);
            // ParentFolderID is kept only so that Load can link the node to its parent. Parent,
            // FolderPermissions and the children are filled in by Load after every row has been
            // read.
            ParentFolderID = Convert.ToInt32(parentFolderId);

            //default wait on recursive parsing
            ChildFolders = new ObservableRangeCollection<Folder>();
        }

        /// <summary>
        /// Recursively frees the resources of the folder and its children
        /// </summary>
        public void Cleanup()
        {
            // Children are cleaned before the collections are cleared, so every node in the
            // subtree and each of its permissions is cleaned. The permission loop needs
            // FolderPermissions to be set, which Load does for nodes built from the database.
            foreach (var child in ChildFolders)
            {
                child.Cleanup();
            }
            this.ChildFolders.Clear();

            foreach (var permission in FolderPermissions)
            {
                permission.Cleanup();
            }
            this.FolderPermissions.Clear();
        }


        bool expanded = false;
        /// <summary>
        /// Gets and sets weither the item is expanded (should only be accessed in the ViewModel)
        /// </summary>
        public bool Expanded
        {
            get
            {
                return expanded;
            }
            set
            {
                // Returning early skips Set and its change notification when the value has not
                // changed.
                if (expanded == value) return;
                Set(() => Expanded, ref expanded, value);
            }
        }

        public const string NamePropertyName = "Name";
        private string _name = string.Empty;
        /// <summary>
        /// Gets and sets the name of the directory
        /// </summary>
        public string Name   
        {
            get
            {
                return _name;
            }
            set
            {
                Set<string>( NamePropertyName, ref _name , value);
            }
        }

        public const string PathPropertyName = "Path";
        private string _path = string.Empty;
        /// <summary>
        /// Gets and sets the path of the directory
        /// </summary>
        public string Path
        {
            get
            {
                return _path;
            }
            set
            {
                Set<string>(PathPropertyName, ref _path, value);
            }
        }

        /// <summary>
        /// Gets and sets the child nodes of the directory
        /// </summary>
        public ObservableRangeCollection<Folder> ChildFolders { get; set; }

        /// <summary>
        /// Gets and sets the time the directory was last modified
        /// </summary>
        public DateTime? Modified { get; set; }

        public const string OwnerPropertyName = "Owner";
        private string _owner = string.Empty;

        /// <summary>
        /// Gets and sets the owner of the directory
        /// </summary>
        public string Owner
        {
            get
            {
                return _owner;
            }
            set
            {
                Set<string>(OwnerPropertyName, ref _owner, value);
            }
        }

        /// <summary>
        /// Backs Type. A node built from the database holds Processing only until its TYPE column
        /// is applied.
        /// </summary>
        private FolderType state = FolderType.Processing;

        /// <summary>
        /// Gets and sets weither the parent folder permissions are inherited
        /// </summary>
        public bool Inherited { get; set; }

        /// <summary>
        /// Gets and sets the type of folder (the state of loading)
        /// </summary>
        public FolderType Type
        {
            get
            {
                return state;
            }
            set
            {
                Set(() => Type, ref state, value);
            }
        }

        /// <summary>
        /// Permissions on this specific folder
        /// </summary>
        public ObservableRangeCollection<Permission> FolderPermissions { get; set; }

        public Permission PrincipalPermission { get; set; }

        /// <summary>
        /// The database ID of the object, -1 if the item is not saved in database
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// Only the database constructor sets a real value; scanned nodes keep -1. Load treats
        /// values above 0 as a reference to a parent and anything else as a root.
        /// </summary>
        private int ParentFolderID { get; set; }

        public int Depth { get; set; }

        /// <summary>
        /// Null marks a root, which IsRoot reports.
        /// </summary>
        public Folder Parent { get; set; }

        public const string FilterStatePropertyName = "FilterState";
        private FilterItem.FilterStates _filterState;
        /// <summary>
        /// Setting FilterState also raises ForeGroundColor, because that property is computed from
        /// FilterState and has no setter of its own to raise a notification.
        /// </summary>
        public FilterItem.FilterStates FilterState { get { return _filterState; } set { Set(FilterStatePropertyName,ref _filterState,value); RaisePropertyChanged(ForeGroundColorPropertyName); } }

        public const string ForeGroundColorPropertyName = "ForeGroundColor";
        /// <summary>
        /// Folders that do not match the filter are drawn dark gray, and all others black.
        /// </summary>
        public SolidColorBrush ForeGroundColor { get { return (FilterState == FilterItem.FilterStates.DoesNotMatch) ? Permission.ColorBrushDarkGray : Permission.ColorBrushBlack; } }

        public const string IsSelectedPropertyName = "IsSelected";
        private bool _isSelected = false;
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                Set(IsSelectedPropertyName, ref _isSelected, value);
            }
        }

        public int PermissionsCount
        {
            get
            {
                // The database constructor leaves FolderPermissions null until Load assigns it, so
                // the count falls back to 0 in that case.
                if (FolderPermissions != null)
                    return FolderPermissions.Count;

                return 0;
            }
        }

        public bool IsRoot
        {
            get
            {
                return (this.Parent == null);
            }
        }

        /// <summary>
        /// Full paths are compared with the invariant culture, ignoring case. Any argument that is
        /// not a Folder, including null, throws ArgumentException.
        /// </summary>
        public int CompareTo(object folder)
        {
            if (folder is Folder)
            {
                return string.Compare(this.Path, ((Folder)folder).Path, StringComparison.InvariantCultureIgnoreCase);
            }
            else
                throw new ArgumentException("Invalid object type", "folder");
        }

        /// <summary>
        /// Needs an open connection and the transaction shared by the whole report. The folder row
        /// is inserted first so that its new ID can serve as the parent ID for its permissions and
        /// child folders, which makes the save depth-first.
        /// </summary>
        public void Save(SQLiteConnection dbConn, SQLiteTransaction transaction, Int32 reportID, Int32 parentFolderID)
        {
            string sql = "";
            try
            {
                // @MODIFIED is null when Modified is unset; otherwise it is the yyyyMMddHHmmss
                // text that the database constructor parses back.
                SQLiteParameter[] folderCommandParameters = new SQLiteParameter[] {
                    new SQLiteParameter("@REPORT_ID", reportID),
                    new SQLiteParameter("@NAME", Name),
                    new SQLiteParameter("@PATH", Path),
                    new SQLiteParameter("@MODIFIED", Modified?.ToString("yyyyMMddHHmmss")),
                    new SQLiteParameter("@OWNER", Owner),
                    new SQLiteParameter("@INHERITED", Inherited),
                    new SQLiteParameter("@TYPE", Type),
                    new SQLiteParameter("@DEPTH", Depth),
                    new SQLiteParameter("@PARENT_FOLDER_ID", parentFolderID)};

                sql = "INSERT INTO " + TABLE_NAME + " (REPORT_ID, NAME, PATH, MODIFIED, OWNER, INHERITED, TYPE, DEPTH, PARENT_FOLDER_ID) " +
                                            "VALUES (@REPORT_ID, @NAME, @PATH, @MODIFIED, @OWNER, @INHERITED, @TYPE, @DEPTH, @PARENT_FOLDER_ID)";

                try
                {
                    using (SQLiteCommand command = new SQLiteCommand(sql, dbConn, transaction))
                    {
                        command.Parameters.AddRange(folderCommandParameters);
                        command.ExecuteNonQuery();
                        // LastInsertRowId is read right after the insert on the same connection,
                        // narrowed to Int32, and becomes this node's ID for the nested saves
                        // below.
                        ID = (Int32)dbConn.LastInsertRowId;
                    }

                    //save all permissions
                    foreach (var permission in FolderPermissions)
                    {
                        permission.Save(dbConn, transaction, reportID, ID);
                    }

                    //save all nested folders
                    foreach (var folder in ChildFolders)
                    {
                        folder.Save(dbConn, transaction, reportID, ID);
                    }
                }
                catch (Exception ex)
                {
                    // What the inner catch throws is caught again by the outer catch, so a failure
                    // passes through ExceptionHelperLog.Log at both levels of every enclosing
                    // Save.
                    throw ExceptionHelperLog.Log(ex, "Problems while saving folder. SQL: " + sql);
                }
            }
            catch (Exception ex)
            {
                throw ExceptionHelperLog.Log(ex, "Problems while preparing save folder. SQL: " + sql);
            }

        }

        /// <summary>
        /// Needs report.ID to be set and report.FolderTree to exist, since top-level folders are
        /// inserted into FolderTree.
        /// </summary>
        public static void Load(SQLiteConnection dbConn, SQLiteTransaction transaction, Report report)
        {
            Dictionary<int, Folder> folders = new Dictionary<int, Folder>();

            // Linking does not depend on the PARENT_FOLDER_ID ordering, because all rows are
            // collected into the dictionary before any parent is looked up.
            string sql = "select ID, NAME, PATH, MODIFIED, OWNER, INHERITED, TYPE, DEPTH, PARENT_FOLDER_ID from " + TABLE_NAME + " where REPORT_ID = " + report.ID + " order by PARENT_FOLDER_ID";
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(sql, dbConn, transaction))
                using (SQLiteDataReader dataReader = command.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        Folder folder = new Folder(
                                                    dataReader["ID"],
                                                    dataReader["NAME"],
                                                    dataReader["PATH"],
                                                    dataReader["MODIFIED"],
                                                    dataReader["OWNER"],
                                                    dataReader["INHERITED"],
                                                    dataReader["TYPE"],
                                                    dataReader["DEPTH"],
                                                    dataReader["PARENT_FOLDER_ID"]);

                        // Dictionary.Add throws on a duplicate ID; the catch below logs that and
                        // rethrows.
                        folders.Add(folder.ID, folder);
                    }
                }

                //get permissions
                Dictionary<int,ObservableRangeCollection<Permission>> permissions = Permission.Load(dbConn, transaction, report.ID,report.GetNestedGroupMembers);

                //loop through all the folders
                var comparer = new FolderNodeComparer();
                foreach (Folder folder in folders.Values)
                {
                    // The indexer needs Permission.Load to return an entry for every folder ID; a
                    // folder without one throws KeyNotFoundException.
                    folder.FolderPermissions = permissions[folder.ID];

                    //determine the parent
                    if (folder.ParentFolderID > 0)
                    {
                        // For example, a row with PARENT_FOLDER_ID 7 is attached under the folder
                        // whose ID is 7. A parent ID of 0 or -1 makes the folder a root instead.
                        Folder parentFolder = folders[folder.ParentFolderID];
                        folder.Parent = parentFolder;

                        parentFolder.ChildFolders.InsertSorted(folder, comparer);
                    }
                    else
                    {
                        report.FolderTree.InsertSorted(folder, comparer);
                    }
                }
                // Clearing empties only the lookup tables; the folders stay reachable through
                // report.FolderTree.
                permissions.Clear();
                folders.Clear();

            }
            catch (Exception ex)
            {
                throw ExceptionHelperLog.Log(ex, "Could not load folders. SQL: " + sql);
            }
        }
    }
}
