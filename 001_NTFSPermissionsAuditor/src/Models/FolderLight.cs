/*
 * Flattens one Folder and one of its Permission entries into a single object whose properties
 * notify bindings when set. The constructor does all the work. It copies the folder's name, path,
 * owner, inheritance and modified time, then the permission's texts and its basic and advanced
 * permission flags. Only PrincipalPermission is linked back, and BasicPermissionsBGColor reads
 * through it. Every other value is copied once, so later changes to the Folder or Permission do
 * not reach an existing FolderLight.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using AlphaFS = Alphaleonis.Win32.Filesystem;

namespace NTFSPermissionsAuditor.Models
{
    /// <summary>
    /// Every property follows one pattern: a PropertyName constant, a backing field with a default,
    /// and a setter that goes through SetProperty. As a result, PropertyChanged fires only on a
    /// real change.
    /// </summary>
    public class FolderLight : ObservableObject
    {
        #region Properties

        /// <summary>
        /// Name is the text shown for the folder. For a root folder, the constructor sets it to the
        /// last path segment instead of the stored full path.
        /// </summary>
        public const string NamePropertyName = "Name";
        private string _name = string.Empty;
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

        /// <summary>
        /// Path is the folder's full path, copied unchanged from Folder.Path.
        /// </summary>
        public const string PathPropertyName = "Path";
        private string _path = string.Empty;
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
        /// Owner is copied as text from Folder.Owner, and an empty owner stays an empty string.
        /// </summary>
        public const string OwnerPropertyName = "Owner";
        private string _owner = string.Empty;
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

        /// <summary>
        /// Inheritance turns Folder.Inherited into the word "Enabled" or "Disabled" rather than
        /// keeping a bool. Its backing field is named _inherited.
        /// </summary>
        public const string InheritancePropertyName = "Inheritance";
        private string _inherited = string.Empty;
        public string Inheritance
        {
            get
            {
                return _inherited;
            }

            set
            {
                SetProperty(ref _inherited, value);
            }
        }

        /// <summary>
        /// Modified is not nullable. A Folder with no modified time yields DateTime.MinValue, which
        /// is what GetValueOrDefault returns in the constructor.
        /// </summary>
        public const string ModifiedPropertyName = "Modified";
        /// <summary>
        /// The field starts at new DateTime(), the same MinValue that a missing source time
        /// produces.
        /// </summary>
        private DateTime _modified = new DateTime();
        public DateTime Modified
        {
            get
            {
                return _modified;
            }

            set
            {
                SetProperty(ref _modified, value);
            }
        }

        /// <summary>
        /// PermissionInherited holds "Yes" or "No" from Permission.IsInherited. It describes the
        /// permission entry, not the folder-level setting kept in Inheritance.
        /// </summary>
        public const string PermissionInheritedPropertyName = "PermissionInherited";
        private string _permissionInherited = string.Empty;
        public string PermissionInherited
        {
            get
            {
                return _permissionInherited;
            }

            set
            {
                SetProperty(ref _permissionInherited, value);
            }
        }

        /// <summary>
        /// PrincipalPermission is the Permission passed to the constructor. The other permission
        /// properties are read from it once, at construction.
        /// </summary>
        public const string PrincipalPermissionPropertyName = "PrincipalPermission";
        /// <summary>
        /// The field starts null, so BasicPermissionsBGColor returns null until it is set.
        /// </summary>
        private Permission _principalPermission = null;
        public Permission PrincipalPermission
        {
            get
            {
                return _principalPermission;
            }

            set
            {
                SetProperty(ref _principalPermission, value);
            }
        }

        /// <summary>
        /// This value is computed on every read from PrincipalPermission and is null while
        /// PrincipalPermission is null. Setting PrincipalPermission raises no PropertyChanged for
        /// this property.
        /// </summary>
        public SolidColorBrush BasicPermissionsBGColor => PrincipalPermission?.BasicPermissionsBGColor;

        /// <summary>
        /// ParentGroupPath is filled from Permission.ParentGroupName, even though the names differ.
        /// </summary>
        public const string ParentGroupPathPropertyName = "ParentGroupPath";
        private string _parentGroupPath = string.Empty;
        public string ParentGroupPath
        {
            get
            {
                return _parentGroupPath;
            }

            set
            {
                SetProperty(ref _parentGroupPath, value);
            }
        }

        /// <summary>
        /// AllowText and AppliesToText are the permission's display texts, copied word for word.
        /// </summary>
        public const string AllowTextPropertyName = "AllowText";
        private string _allowText = string.Empty;
        public string AllowText
        {
            get
            {
                return _allowText;
            }

            set
            {
                SetProperty(ref _allowText, value);
            }
        }

        public const string AppliesToTextPropertyName = "AppliesToText";
        private string _appliesToText = string.Empty;
        public string AppliesToText
        {
            get
            {
                return _appliesToText;
            }

            set
            {
                SetProperty(ref _appliesToText, value);
            }
        }

        /// <summary>
        /// BasicPermissions and AdvancedPermissions are text copies taken from the Permission. The
        /// BP and AP flags below are its individual bools.
        /// </summary>
        public const string BasicPermissionsPropertyName = "BasicPermissions";
        private string _basicPermissions = string.Empty;
        public string BasicPermissions
        {
            get
            {
                return _basicPermissions;
            }

            set
            {
                SetProperty(ref _basicPermissions, value);
            }
        }

        public const string AdvancedPermissionsPropertyName = "AdvancedPermissions";
        private string _advancedPermissions = string.Empty;
        public string AdvancedPermissions
        {
            get
            {
                return _advancedPermissions;
            }

            set
            {
                SetProperty(ref _advancedPermissions, value);
            }
        }

        /// <summary>
        /// The seven BP flags mirror Permission's basic permissions, from Full Control down to
        /// Special. Each one starts false and is set once by the constructor.
        /// </summary>
        public const string BPFullControlPropertyName = "BPFullControl";
        /// <summary>
        /// This field and every other flag field start false, so a flag that is never copied reads
        /// false.
        /// </summary>
        private bool _BPFullControl = false;
        public bool BPFullControl
        {
            get
            {
                return _BPFullControl;
            }

            set
            {
                SetProperty(ref _BPFullControl, value);
            }
        }

        public const string BPModifyPropertyName = "BPModify";
        private bool _BPModify = false;
        public bool BPModify
        {
            get
            {
                return _BPModify;
            }

            set
            {
                SetProperty(ref _BPModify, value);
            }
        }

        public const string BPReadAndExecutePropertyName = "BPReadAndExecute";
        private bool _BPReadAndExecute = false;
        public bool BPReadAndExecute
        {
            get
            {
                return _BPReadAndExecute;
            }

            set
            {
                SetProperty(ref _BPReadAndExecute, value);
            }
        }

        public const string BPListFolderContentsPropertyName = "BPListFolderContents";
        private bool _BPListFolderContents = false;
        public bool BPListFolderContents
        {
            get
            {
                return _BPListFolderContents;
            }

            set
            {
                SetProperty(ref _BPListFolderContents, value);
            }
        }

        public const string BPReadPropertyName = "BPRead";
        private bool _BPRead = false;
        public bool BPRead
        {
            get
            {
                return _BPRead;
            }

            set
            {
                SetProperty(ref _BPRead, value);
            }
        }

        public const string BPWritePropertyName = "BPWrite";
        private bool _BPWrite = false;
        public bool BPWrite
        {
            get
            {
                return _BPWrite;
            }

            set
            {
                SetProperty(ref _BPWrite, value);
            }
        }

        /// <summary>
        /// BPSpecial is copied like the other flags. Nothing here derives it from the advanced
        /// flags.
        /// </summary>
        public const string BPSpecialPropertyName = "BPSpecial";
        private bool _BPSpecial = false;
        public bool BPSpecial
        {
            get
            {
                return _BPSpecial;
            }

            set
            {
                SetProperty(ref _BPSpecial, value);
            }
        }

        /// <summary>
        /// The fourteen AP flags mirror Permission's advanced permissions one to one, from Full
        /// Control through Take Ownership.
        /// </summary>
        public const string APFullControlPropertyName = "APFullControl";
        private bool _APFullControl = false;
        public bool APFullControl
        {
            get
            {
                return _APFullControl;
            }

            set
            {
                SetProperty(ref _APFullControl, value);
            }
        }

        public const string APExecuteFilePropertyName = "APExecuteFile";
        private bool _APExecuteFile = false;
        public bool APExecuteFile
        {
            get
            {
                return _APExecuteFile;
            }

            set
            {
                SetProperty(ref _APExecuteFile, value);
            }
        }

        public const string APReadDataPropertyName = "APReadData";
        private bool _APReadData = false;
        public bool APReadData
        {
            get
            {
                return _APReadData;
            }

            set
            {
                SetProperty(ref _APReadData, value);
            }
        }

        /// <summary>
        /// Read attributes and read extended attributes are kept as two separate flags.
        /// </summary>
        public const string APReadAttributesPropertyName = "APReadAttributes";
        private bool _APReadAttributes = false;
        public bool APReadAttributes
        {
            get
            {
                return _APReadAttributes;
            }

            set
            {
                SetProperty(ref _APReadAttributes, value);
            }
        }

        public const string APReadExtendedAttributesPropertyName = "APReadExtendedAttributes";
        private bool _APReadExtendedAttributes = false;
        public bool APReadExtendedAttributes
        {
            get
            {
                return _APReadExtendedAttributes;
            }

            set
            {
                SetProperty(ref _APReadExtendedAttributes, value);
            }
        }

        /// <summary>
        /// The write group (data, append, attributes, extended attributes) follows the read group.
        /// This order matches the order of the copies in the constructor.
        /// </summary>
        public const string APWriteDataPropertyName = "APWriteData";
        private bool _APWriteData = false;
        public bool APWriteData
        {
            get
            {
                return _APWriteData;
            }

            set
            {
                SetProperty(ref _APWriteData, value);
            }
        }

        public const string APAppendDataPropertyName = "APAppendData";
        private bool _APAppendData = false;
        public bool APAppendData
        {
            get
            {
                return _APAppendData;
            }

            set
            {
                SetProperty(ref _APAppendData, value);
            }
        }

        public const string APWriteAttributesPropertyName = "APWriteAttributes";
        private bool _APWriteAttributes = false;
        public bool APWriteAttributes
        {
            get
            {
                return _APWriteAttributes;
            }

            set
            {
                SetProperty(ref _APWriteAttributes, value);
            }
        }

        public const string APWriteExtendedAttributesPropertyName = "APWriteExtendedAttributes";
        private bool _APWriteExtendedAttributes = false;
        public bool APWriteExtendedAttributes
        {
            get
            {
                return _APWriteExtendedAttributes;
            }

            set
            {
                SetProperty(ref _APWriteExtendedAttributes, value);
            }
        }

        /// <summary>
        /// Delete subfolders and files and Delete are independent flags, so a row can show one
        /// without the other.
        /// </summary>
        public const string APDeleteSubdirectoriesAndFilesPropertyName = "APDeleteSubdirectoriesAndFiles";
        private bool _APDeleteSubdirectoriesAndFiles = false;
        public bool APDeleteSubdirectoriesAndFiles
        {
            get
            {
                return _APDeleteSubdirectoriesAndFiles;
            }

            set
            {
                SetProperty(ref _APDeleteSubdirectoriesAndFiles, value);
            }
        }

        public const string APDeletePropertyName = "APDelete";
        private bool _APDelete = false;
        public bool APDelete
        {
            get
            {
                return _APDelete;
            }

            set
            {
                SetProperty(ref _APDelete, value);
            }
        }

        /// <summary>
        /// The last three flags cover reading permissions, changing permissions and taking
        /// ownership.
        /// </summary>
        public const string APReadPermissionsPropertyName = "APReadPermissions";
        private bool _APReadPermissions = false;
        public bool APReadPermissions
        {
            get
            {
                return _APReadPermissions;
            }

            set
            {
                SetProperty(ref _APReadPermissions, value);
            }
        }

        public const string APChangePermissionsPropertyName = "APChangePermissions";
        private bool _APChangePermissions = false;
        public bool APChangePermissions
        {
            get
            {
                return _APChangePermissions;
            }

            set
            {
                SetProperty(ref _APChangePermissions, value);
            }
        }

        public const string APTakeOwnershipPropertyName = "APTakeOwnership";
        private bool _APTakeOwnership = false;
        public bool APTakeOwnership
        {
            get
            {
                return _APTakeOwnership;
            }

            set
            {
                SetProperty(ref _APTakeOwnership, value);
            }
        }

        #endregion

        /// <summary>
        /// Both arguments are dereferenced, so passing null for either throws a
        /// NullReferenceException. Apart from the Yes/No and Enabled/Disabled texts, no value is
        /// checked or converted.
        /// </summary>
        public FolderLight(Folder sourceFolder, Permission permission)
        {
            // IsRoot tests only ParentFolder, so a Folder whose ParentFolder reference is unset
            // also takes this branch. Here Name becomes the last segment of Path; for example,
            // "D:\Shares\Finance" gives "Finance". This is needed because a root built from
            // FileSystemInfo stores its full path in Name.
            if (sourceFolder.IsRoot) Name = new AlphaFS.DirectoryInfo(sourceFolder.Path).Name;
            else Name = sourceFolder.Name;
            // Path is taken unchanged for roots and child folders alike.
            Path = sourceFolder.Path;
            Owner = sourceFolder.Owner;
            Inheritance = sourceFolder.Inherited ? "Enabled" : "Disabled";
            // A null Modified becomes DateTime.MinValue instead of causing an error.
            Modified = sourceFolder.Modified.GetValueOrDefault();
            // The Permission is stored first, and every line after this one reads from the same
            // instance.
            PrincipalPermission = permission;
            // Shortcuts to some Principal Permission properties
            ParentGroupPath = permission.ParentGroupName;
            // These texts are copied once, so later changes on the Permission leave these strings
            // as they were.
            AllowText = permission.AllowText;
            AppliesToText = permission.AppliesToText;
            PermissionInherited = (permission.IsInherited) ? "Yes" : "No";
            BasicPermissions = permission.BasicPermissions;
            AdvancedPermissions = permission.AdvancedPermissions;
            // Basic Permission bools
            BPFullControl = permission.BPFullControl;
            // Each setter raises PropertyChanged, but nothing can be subscribed yet during
            // construction, so these notifications reach no one.
            BPModify = permission.BPModify;
            BPReadAndExecute = permission.BPReadAndExecute;
            BPListFolderContents = permission.BPListFolderContents;
            BPRead = permission.BPRead;
            BPWrite = permission.BPWrite;
            BPSpecial = permission.BPSpecial;
            // Advanced Permission bools
            APFullControl = permission.APFullControl;
            // The advanced flags are copied in declaration order. Adding a flag needs both a
            // property above and a line in this block.
            APExecuteFile = permission.APExecuteFile;
            APReadData = permission.APReadData;
            APReadAttributes = permission.APReadAttributes;
            APReadExtendedAttributes = permission.APReadExtendedAttributes;
            APWriteData = permission.APWriteData;
            APAppendData = permission.APAppendData;
            APWriteAttributes = permission.APWriteAttributes;
            APWriteExtendedAttributes = permission.APWriteExtendedAttributes;
            APDeleteSubdirectoriesAndFiles = permission.APDeleteSubdirectoriesAndFiles;
            APDelete = permission.APDelete;
            APReadPermissions = permission.APReadPermissions;
            APChangePermissions = permission.APChangePermissions;
            // No flag is derived from another; each is copied exactly as the Permission reports
            // it.
            APTakeOwnership = permission.APTakeOwnership;
        }
    }
}
