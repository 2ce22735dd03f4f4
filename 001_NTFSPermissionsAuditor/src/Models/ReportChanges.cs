/*
 * Holds one detected difference for the notification window: the kind of change, the folder path
 * it concerns and a text describing it. Each stored value is set through SetProperty, so views
 * bound to FolderPath, Type or Changes are told when it changes. TypeText turns the kind into a
 * display label.
 */
namespace NTFSPermissionsAuditor.Models
{
    using CommunityToolkit.Mvvm.ComponentModel;

    /// <summary>
    /// Class for storing information about report changes for notification window.
    /// </summary>
    public class ReportChanges : ObservableObject
    {
        /// <summary>
        /// Starts as an empty string rather than null. The constructor then overwrites it with the
        /// given path, which may itself be null.
        /// </summary>
        private string _folderPath = string.Empty;
        /// <summary>
        /// The <see cref="FolderPath" /> property's name.
        /// </summary>
        public const string FolderPathPropertyName = "FolderPath";

        /// <summary>
        /// Defaults to FolderNew, the member with value 0, until the constructor assigns it.
        /// </summary>
        private ChangeType _type;
        /// <summary>
        /// The <see cref="Type" /> property's name.
        /// </summary>
        public const string TypePropertyName = "Type";

        private string _changes = string.Empty;
        /// <summary>
        /// The <see cref="Changes" /> property's name.
        /// </summary>
        public const string ChangesPropertyName = "Changes";

        /// <summary>
        /// The <see cref="TypeText" /> property's name.
        /// </summary>
        public const string TypeTextPropertyName = "TypeText";

        /// <summary>
        /// Initializes a new instance of the ReportChanges class.
        /// </summary>
        /// <param name="type">Change type.</param>
        /// <param name="path">FolderPath</param>
        /// <param name="changes">Changes</param>
        public ReportChanges(ChangeType type, string path, string changes)
        {
            // Assigning through the properties goes through SetProperty, which raises
            // PropertyChanged only when the new value differs from the field. For example, type
            // FolderNew equals the default _type and raises nothing.
            this.Type = type;
            this.FolderPath = path;
            this.Changes = changes;
        }

        /// <summary>
        /// Members take the values 0 to 9 in declaration order, and TypeText gives each of the ten
        /// its own label.
        /// </summary>
        public enum ChangeType
        {
            FolderNew,
            FolderDeleted,
            FolderOwnerChanged,
            FolderInheritanceChanged,
            FolderModifiedChanged,
            PermissionNew,
            PermissionDeleted,
            GroupMemberDeleted,
            GroupMemberAdded,
            PermissionInitial
        }
        public string FolderPath
        {
            get
            {
                return this._folderPath;
            }

            set
            {
                SetProperty(ref this._folderPath, value);
            }
        }

        public ChangeType Type
        {
            get
            {
                return this._type;
            }

            set
            {
                SetProperty(ref this._type, value);
            }
        }
        public string Changes
        {
            get
            {
                return this._changes;
            }

            set
            {
                SetProperty(ref this._changes, value);
            }
        }

        public string TypeText 
        {
            get 
            { 
                // Any value outside the ten named members, such as (ChangeType)42 cast from an
                // int, falls to the default case and shows "Unknown".
                switch (this.Type) 
                { 
                    case ChangeType.FolderDeleted:
                        return "Directory removed";
                    case ChangeType.FolderInheritanceChanged:
                        return "Directory inheritance changed";
                    case ChangeType.FolderModifiedChanged:
                        return "Directory modified changed";
                    case ChangeType.FolderNew:
                        return "Directory added";
                    case ChangeType.FolderOwnerChanged:
                        return "Directory owner changed";
                    // PermissionDeleted is labelled as removed or changed, so one kind covers both
                    // cases; GroupMemberDeleted below is labelled the same way.
                    case ChangeType.PermissionDeleted:
                        return "Permission removed/changed";
                    case ChangeType.PermissionNew:
                        return "Permission added";
                    case ChangeType.GroupMemberAdded :
                        return "Group member added";
                    case ChangeType.GroupMemberDeleted:
                        return "Group member removed/changed";
                    case ChangeType.PermissionInitial:
                        return "Initial permission";
                    default:
                        return "Unknown";
                } 
            } 
        }
    }
}
