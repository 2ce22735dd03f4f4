/*
 * Defines the comparison operators a filter can apply, as integer codes with display names.
 * GetDictionary picks which operators suit a FieldType code: text properties get all ten, yes/no
 * and enumerated properties get only equality, and permission masks get only Contains and Does not
 * contain. Each of the 21 FieldType codes falls into exactly one of these three groups.
 */
using System.Collections.Generic;

namespace NTFSPermissionsAuditor.Enums
{
    public static class FilterOperation
    {
        /// <summary>
        /// Codes come in pairs: each odd value is an operator and the even value after it is its
        /// negation.
        /// </summary>
        public const int IsEqual = 1;
        public const int NotEquals = 2;
        public const int Contains = 3;
        public const int NotContains = 4;
        public const int StartsWith = 5;
        public const int NotStartsWith = 6;
        public const int EndsWith = 7;
        public const int NotEndsWith = 8;
        public const int IsEmpty = 9;
        public const int NotEmpty = 10;


        /// <summary>
        /// The key is a FieldType code; the result holds code and label pairs for the operators
        /// that property allows.
        /// </summary>
        public static Dictionary<int, string> GetDictionary(int fieldKey)
        {
            switch (fieldKey)
            {
                case FieldType.AccName:
                case FieldType.AccSID:
                case FieldType.DirectoryOwner:
                case FieldType.AccDomainNameNetBios:
                case FieldType.AccDomainSid:
                case FieldType.AccManager:
                case FieldType.AccDepartment:
                case FieldType.AccJobTitle:
                case FieldType.AccDomainNameDns:
                    // Text-valued properties such as names, SIDs, domains and directory attributes
                    // support every operator, including the empty checks.
                    return new Dictionary<int, string>
                    {
                        { IsEqual, GetEnumName(IsEqual) },
                        { NotEquals, GetEnumName(NotEquals) },
                        { Contains, GetEnumName(Contains) },
                        { NotContains, GetEnumName(NotContains) },
                        { StartsWith, GetEnumName(StartsWith) },
                        { EndsWith, GetEnumName(EndsWith) },
                        { NotStartsWith, GetEnumName(NotStartsWith) },
                        { NotEndsWith, GetEnumName(NotEndsWith) },
                        { IsEmpty, GetEnumName(IsEmpty) },
                        { NotEmpty, GetEnumName(NotEmpty) },
                    };
                case FieldType.AccType:
                case FieldType.AccDisabled:
                case FieldType.PermApplyScope:
                case FieldType.PermAllowAccess:
                case FieldType.DirectoryInherits:
                case FieldType.IsInherited:
                case FieldType.AccGroupNoMembers:
                case FieldType.AccLookupFailed:
                case FieldType.PermMatchParent:
                    // Properties whose value is a flag or a code from a fixed list can only be
                    // compared for equality.
                    return new Dictionary<int, string>
                    {
                        { IsEqual, GetEnumName(IsEqual) },
                        { NotEquals, GetEnumName(NotEquals) }
                    };
                case FieldType.DirectoryFullPerm:
                case FieldType.PermBasic:
                case FieldType.PermAdvanced:
                    // Permission-mask properties offer only Contains and Does not contain, never
                    // equality.
                    return new Dictionary<int, string>
                    {
                        { Contains, GetEnumName(Contains) },
                        { NotContains, GetEnumName(NotContains) }
                    };
                default:
                    // A code outside FieldType, such as 13 or 18, gets an empty dictionary, so no
                    // operator can be chosen for it.
                    return new Dictionary<int, string>();
            }
        }

        /// <summary>
        /// Turns an operator code into its label; any other value returns a fixed message instead
        /// of throwing.
        /// </summary>
        public static string GetEnumName(int enumKey)
        {
            switch (enumKey)
            {
                case IsEqual:
                    return "Is equal to";
                case NotEquals:
                    return "Is not equal to";
                case Contains:
                    return "Contains";
                case NotContains:
                    return "Does not contain";
                case StartsWith:
                    return "Begins with";
                case EndsWith:
                    return "Ends with";
                case NotStartsWith:
                    return "Does not begin with";
                case NotEndsWith:
                    return "Does not end with";
                case IsEmpty:
                    return "Is empty";
                case NotEmpty:
                    return "Not empty";
                default:
                    return "Unrecognised property operator type";
            }
        }
    }
}
