/*
 * Lists the basic permission levels as combined access-right masks with display names for
 * filtering. Using AdvancedPermissionType's bits, Write 278 is WriteData, AppendData,
 * WriteExtendedAttributes and WriteAttributes; Read 131209 is ReadData, ReadExtendedAttributes,
 * ReadAttributes and ReadPermissions; ReadAndExecute 131241 adds ExecuteFile 32; Modify 197055 is
 * ReadAndExecute plus Write plus Delete 65536.
 */
using System.Collections.Generic;
using System.Security.AccessControl;

using NTFSPermissionsAuditor.Filters;

namespace NTFSPermissionsAuditor.Enums
{
    public class BasicPermissionType : IFilterValue
    {
        public const int FullControl = 2032127;
        public const int Modify = 197055;
        public const int ReadAndExecute = 131241;
        /// <summary>
        /// This is the single ReadData bit on its own.
        /// </summary>
        public const int ListFolderContents = 1;
        public const int Read = 131209;
        public const int Write = 278;
        public const int Special = 999999999;

        public Dictionary<int, string> GetDictionary()
        {
            return new Dictionary<int, string>
            {
                { FullControl, GetEnumName(FullControl) },
                { Modify, GetEnumName(Modify) },
                { ReadAndExecute, GetEnumName(ReadAndExecute) },
                { ListFolderContents, GetEnumName(ListFolderContents) },
                { Read, GetEnumName(Read) },
                { Write, GetEnumName(Write) },
                { Special, GetEnumName(Special) },
            };
        }
        /// <summary>
        /// Any mask other than the six exact values, including the Special constant itself, falls
        /// to the default and is labelled "Special".
        /// </summary>
        public string GetEnumName(int enumKey)
        {
            switch (enumKey)
            {
                case FullControl:
                    return "Full Control";
                case Modify:
                    return "Modify";
                case ReadAndExecute:
                    return "Read and Execute";
                case Read:
                    return "Read";
                case Write:
                    return "Write";
                case ListFolderContents:
                    return "List Folder Contents";
                default:
                    return "Special";
            }
        }
    }
}
