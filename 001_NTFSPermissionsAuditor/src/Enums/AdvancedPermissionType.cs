/*
 * Lists single NTFS access rights as integer constants with display names for use as filter
 * values. Each value equals the System.Security.AccessControl.FileSystemRights member of the same
 * name, and all but FullControl are single bits. GetDictionary offers all fourteen rights, and
 * GetEnumName turns one code back into its label.
 */
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;

using NTFSPermissionsAuditor.Filters;

namespace NTFSPermissionsAuditor.Enums
{
    public class AdvancedPermissionType : IFilterValue
    {
        /// <summary>
        /// FullControl is 2032127: the thirteen single bits below add up to 983551 (511 for the low
        /// nine plus 983040 for Delete, ReadPermissions, ChangePermissions and TakeOwnership), and
        /// the Synchronize bit 1048576 makes up the rest.
        /// </summary>
        public const int FullControl = 2032127;
        public const int ExecuteFile = 32;
        public const int ReadData = 1;
        public const int ReadAttributes = 128;
        public const int ReadExtendedAttributes = 8;
        public const int WriteData = 2;
        public const int AppendData = 4;
        public const int WriteAttributes = 256;
        public const int WriteExtendedAttributes = 16;
        public const int DeleteSubdirectoriesAndFiles = 64;
        public const int Delete = 65536;
        public const int ReadPermissions = 131072;
        public const int ChangePermissions = 262144;
        public const int TakeOwnership = 524288;

        public Dictionary<int, string> GetDictionary()
        {
            // Entries are added in listing order, not numeric order, and every constant appears
            // once.
            return new Dictionary<int, string>
            {
                { FullControl, GetEnumName(FullControl) },
                { ExecuteFile, GetEnumName(ExecuteFile) },
                { ReadData, GetEnumName(ReadData) },
                { ReadAttributes, GetEnumName(ReadAttributes) },
                { ReadExtendedAttributes, GetEnumName(ReadExtendedAttributes) },
                { WriteData, GetEnumName(WriteData) },
                { AppendData, GetEnumName(AppendData) },
                { WriteAttributes, GetEnumName(WriteAttributes) },
                { WriteExtendedAttributes, GetEnumName(WriteExtendedAttributes) },
                { DeleteSubdirectoriesAndFiles, GetEnumName(DeleteSubdirectoriesAndFiles) },
                { Delete, GetEnumName(Delete) },
                { ReadPermissions, GetEnumName(ReadPermissions) },
                { ChangePermissions, GetEnumName(ChangePermissions) },
                { TakeOwnership, GetEnumName(TakeOwnership) },
            };
        }
        /// <summary>
        /// Only exact values match, so a combined mask such as 3 (ReadData plus WriteData) gets
        /// "Unknown".
        /// </summary>
        public string GetEnumName(int enumKey)
        {
            switch (enumKey)
            {
                case FullControl:
                    return "Full Control";
                case ExecuteFile:
                    // A label names both the folder and the file meaning because the same bit
                    // applies to directories and files.
                    return "Traverse Folder / Execute File";
                case ReadData:
                    return "List Folder / Read Data";
                case ReadAttributes:
                    return "Read Attributes";
                case ReadExtendedAttributes:
                    return "Read Extended Attributes";
                case WriteData:
                    return "Create Files / Write Data";
                case AppendData:
                    return "Create Folders / Append Data";
                case WriteAttributes:
                    return "Write Attributes";
                case WriteExtendedAttributes:
                    return "Write Extended Attributes";
                case DeleteSubdirectoriesAndFiles:
                    return "Delete Subfolders and Files";
                case Delete:
                    return "Delete";
                case ReadPermissions:
                    return "Read Permissions";
                case ChangePermissions:
                    return "Change Permissions";
                case TakeOwnership:
                    return "Take Ownership";
                default:
                    return "Unknown";
            }
        }
    }
}
