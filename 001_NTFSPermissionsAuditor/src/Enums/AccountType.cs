/*
 * Maps account-type integer codes to display names for filters through IFilterValue. GetDictionary
 * offers only User, Group and Computer as choices, while GetEnumName also names Other and returns
 * "Unknown" for every other code, including NotSet and Unknown.
 */
using System.Collections.Generic;

using NTFSPermissionsAuditor.Filters;

namespace NTFSPermissionsAuditor.Enums
{
    public class AccountType : IFilterValue
    {
        public const int NotSet = 0;
        public const int User = 1;
        public const int Group = 3;
        public const int Computer = 4;
        public const int Unknown = 6;
        public const int Other = 7;

        /// <summary>
        /// A new dictionary is built on each call, so callers may change it freely.
        /// </summary>
        public Dictionary<int, string> GetDictionary()
        {
            return new Dictionary<int, string>
            {
                { User, GetEnumName(User) },
                { Group, GetEnumName(Group) },
                { Computer, GetEnumName(Computer) }
            };
        }
        public string GetEnumName(int enumKey)
        {
            switch (enumKey)
            {
                case User:
                    return "User";
                case Group:
                    return "Group";
                case Computer:
                    return "Computer";
                case Other:
                    return "Other";
                default:
                    return "Unknown";
            }
        }
    }
}
