/*
 * Lists the scopes that a permission entry can apply to, as codes 1 to 7 with display names for
 * filtering. The codes combine as bits: 1 is this folder, 2 is subfolders and 4 is files. So 3 is
 * 1 plus 2 (this folder and subfolders), 6 is 2 plus 4 (subfolders and files only) and 7 covers
 * all three.
 */
using System.Collections.Generic;
using System.Security.AccessControl;

using NTFSPermissionsAuditor.Filters;

namespace NTFSPermissionsAuditor.Enums
{
    public class AppliesToType : IFilterValue
    {
        /// <summary>
        /// Zero means no scope bit is set; GetDictionary leaves it out, so it can never be picked
        /// as a filter value.
        /// </summary>
        public const int Unknown = 0;
        public const int ThisFolderOnly = 1;
        public const int SubFoldersOnly = 2;
        public const int ThisFolderAndSubFolders = 3;
        public const int FilesOnly = 4;
        public const int ThisFolderAndFiles = 5;
        public const int SubFoldersAndFilesOnly = 6;
        public const int ThisFolderSubFoldersAndFiles = 7;

        public Dictionary<int, string> GetDictionary()
        {
            return new Dictionary<int, string>
            {
                { ThisFolderOnly, GetEnumName(ThisFolderOnly) },
                { SubFoldersOnly, GetEnumName(SubFoldersOnly) },
                { ThisFolderAndSubFolders, GetEnumName(ThisFolderAndSubFolders) },
                { FilesOnly, GetEnumName(FilesOnly) },
                { ThisFolderAndFiles, GetEnumName(ThisFolderAndFiles) },
                { SubFoldersAndFilesOnly, GetEnumName(SubFoldersAndFilesOnly) },
                { ThisFolderSubFoldersAndFiles, GetEnumName(ThisFolderSubFoldersAndFiles) }
            };
        }
        /// <summary>
        /// The order of the cases does not matter, because each matches one exact value; 0 and
        /// anything outside 1 to 7 fall to "Unknown".
        /// </summary>
        public string GetEnumName(int enumKey)
        {
            switch (enumKey)
            {
                case ThisFolderOnly:
                    return "This folder only";
                case ThisFolderSubFoldersAndFiles:
                    return "This folder, subfolders and files";
                case ThisFolderAndSubFolders:
                    return "This folder and subfolders";
                case ThisFolderAndFiles:
                    return "This folder and files";
                case SubFoldersAndFilesOnly:
                    return "Subfolders and files only";
                case SubFoldersOnly:
                    return "Subfolders only";
                case FilesOnly:
                    return "Files only";
                default:
                    return "Unknown";
            }
        }
    }
}
