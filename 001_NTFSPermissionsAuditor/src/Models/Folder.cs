using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Alphaleonis.Win32.Filesystem;
using NTFSPermissionsAuditor.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Globalization;
using System.Windows.Media;
using NTFSPermissionsAuditor.Filters;

namespace NTFSPermissionsAuditor.Models
{
    public class Folder : ObservableObject
    {

        /// <summary>
        /// This enum contains states of the folder
        /// </summary>
        public enum FolderType { Processing = 0, Complete = 1, Successful = Complete, Failed = 2, Canceled = 3, Cancelled = Canceled, AccessDenied = 4 };

        /// <summary>
        /// This class is used to sort folders list
        /// </summary>
        public class FolderNodeComparer : IComparer<Folder>
        {
            public int Compare(Folder x, Folder y)
            {
                return x.CompareTo(y);
            }

        }

        public Folder()
        {
            ChildFolders = new ObservableRangeCollection<Folder>();
            FolderPermissions = new ObservableRangeCollection<Permission>();
            SharedPermissions = new ObservableRangeCollection<SharePermission>();
        }

        /// <summary>
        /// Creates instance of folder node using DirectoryInfo
        /// </summary>
        /// <param name="dirInfo"></param>
        /// <param name="parent"></param>
        public Folder(FileSystemInfo dirInfo, Folder parent) : this()
        {
            //bind to existing folder
            this.ParentFolder = parent;

            this.Depth = (parent==null) ? 0 : parent.Depth+1;

            //Values
            this.Name = (parent == null) ? dirInfo.FullName : dirInfo.Name;
            this.Path = dirInfo.FullName;
            this.Modified = dirInfo.LastWriteTime;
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
                        Object parentFolderId,
                        string ownerEmail) : this()
        {
            //defaults
            this.Id = Convert.ToInt32(id);

            //Values
            Name = Convert.ToString(name);
            Path = Convert.ToString(path);

            DateTime dt = DateTime.Now;
            if (modified is DateTime modifiedDT)
                this.Modified = modifiedDT;
            else if(DateTime.TryParseExact(Convert.ToString(modified), Report.DB_DATETIME_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                this.Modified = dt;

            Owner = Convert.ToString(owner);
            Inherited = Convert.ToBoolean(inherited);
            Type = (FolderType)Convert.ToInt32(type);
            Depth = Convert.ToInt32(depth);
            if (parentFolderId != null && parentFolderId != DBNull.Value)
                ParentFolderId = Convert.ToInt32(parentFolderId);
            OwnerEmail = ownerEmail;
        }

        /// <summary>
        /// Recursively frees the resources of the folder and its children
        /// </summary>
        public void Cleanup()
        {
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
        [NotMapped]
        public bool Expanded
        {
            get
            {
                return expanded;
            }
            set
            {
                if (expanded == value) return;
                SetProperty(ref expanded, value);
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
                SetProperty(ref _name, value);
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
                SetProperty(ref _path, value);
            }
        }

        /// <summary>
        /// Gets and sets the child nodes of the directory
        /// </summary>
        [InverseProperty(nameof(ParentFolder))]
        public ObservableRangeCollection<Folder> ChildFolders { get; set; }

        /// <summary>
        /// Gets and sets the time the directory was last modified
        /// </summary>
        public DateTime? Modified { get; set; }

        /// <summary>
        /// Gets and sets the e-mail of the directory owner (empty when the owner has none)
        /// </summary>
        public string? OwnerEmail { get; set; }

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
                SetProperty(ref _owner, value);
            }
        }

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
                SetProperty(ref state, value);
            }
        }

        /// <summary>
        /// Permissions on this specific folder
        /// </summary>
        [ForeignKey("FolderId")]
        public ObservableRangeCollection<Permission> FolderPermissions { get; set; }

        /// <summary>
        /// Share-level permissions (only on the root folder of a share)
        /// </summary>
        [ForeignKey("FolderId")]
        public ObservableRangeCollection<SharePermission> SharedPermissions { get; set; }

        /// <summary>
        /// The database ID of the object, 0 if the item is not saved in database
        /// </summary>
        public int Id { get; set; }

        public int ReportId { get; set; }

        [Column("ParentFolderID")]
        public int? ParentFolderId { get; set; }

        public int Depth { get; set; }

        [ForeignKey(nameof(ParentFolderId))]
        public Folder ParentFolder { get; set; }

        public const string FilterStatePropertyName = "FilterState";
        private FilterItem.FilterStates _filterState;
        [NotMapped]
        public FilterItem.FilterStates FilterState { get { return _filterState; } set { SetProperty(ref _filterState,value); OnPropertyChanged(ForeGroundColorPropertyName); } }

        public const string ForeGroundColorPropertyName = "ForeGroundColor";
        public SolidColorBrush ForeGroundColor { get { return (FilterState == FilterItem.FilterStates.DoesNotMatch) ? Permission.ColorBrushDarkGray : Permission.ColorBrushBlack; } }

        public const string IsSelectedPropertyName = "IsSelected";
        private bool _isSelected = false;
        [NotMapped]
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                SetProperty(ref _isSelected, value);
            }
        }

        public int PermissionsCount
        {
            get
            {
                if (FolderPermissions != null)
                    return FolderPermissions.Count;

                return 0;
            }
        }

        public bool IsRoot
        {
            get
            {
                return (this.ParentFolder == null);
            }
        }

        public int CompareTo(object folder)
        {
            if (folder is Folder)
            {
                return string.Compare(this.Path, ((Folder)folder).Path, StringComparison.InvariantCultureIgnoreCase);
            }
            else
                throw new ArgumentException("Invalid object type", "folder");
        }
    }
}
