/*
 * Integer codes for the account, folder and permission properties a filter can test, with a
 * display name for each. GetDictionary wraps all 21 codes in FilterTypeField entries and sorts
 * them for display, and GetEnumName supplies the labels. FilterOperation uses these codes to
 * decide which operators a property allows, and IsPermissionField separates four folder-level
 * properties from the rest.
 */
using System.Collections.Generic;

using NTFSPermissionsAuditor.Filters;

namespace NTFSPermissionsAuditor.Enums
{
    public static class FieldType
    {
        /// <summary>
        /// The codes are not contiguous: none uses 13 or 18, so a new code cannot be assumed from
        /// the highest one.
        /// </summary>
        public const int AccType = 1;
        public const int AccName = 2;
        public const int AccSID = 3;
        public const int AccDisabled = 4;
        public const int DirectoryOwner = 5;

        /// <summary>
        /// Properties of a single permission entry or of its folder begin here.
        /// </summary>
        public const int PermApplyScope = 6;
        public const int DirectoryFullPerm = 7;
        public const int PermBasic = 8;
        public const int PermAdvanced = 9;
        public const int PermAllowAccess = 10;
        public const int IsInherited = 11;
        public const int DirectoryInherits = 12;

        public const int AccDomainNameNetBios = 14; // Backward compatibility: Otherwise "Domain name" filtering is lost after upgrade.
        public const int AccDomainSid = 15;

        /// <summary>
        /// Account states derived during lookup: an empty group, or an account whose details could
        /// not be found.
        /// </summary>
        public const int AccGroupNoMembers = 16;
        public const int AccLookupFailed = 17;
        public const int PermMatchParent = 19;

        /// <summary>
        /// Directory attributes of the account, shown as free text.
        /// </summary>
        public const int AccManager = 20;
        public const int AccDepartment = 21;
        public const int AccJobTitle = 22;
        public const int AccDomainNameDns = 23;


        /// <summary>
        /// A new list is built on each call, with one entry for each constant declared above.
        /// </summary>
        public static List<FilterTypeField> GetDictionary()
        {
            List<FilterTypeField> retVal = new List<FilterTypeField>()
            {
                new FilterTypeField(FieldType.AccType, GetEnumName(FieldType.AccType)),
                new FilterTypeField(FieldType.PermApplyScope, GetEnumName(FieldType.PermApplyScope)),
                new FilterTypeField(FieldType.PermAllowAccess, GetEnumName(FieldType.PermAllowAccess)),
                new FilterTypeField(FieldType.DirectoryInherits, GetEnumName(FieldType.DirectoryInherits)),
                new FilterTypeField(FieldType.DirectoryFullPerm, GetEnumName(FieldType.DirectoryFullPerm)),
                new FilterTypeField(FieldType.AccDomainNameNetBios, GetEnumName(FieldType.AccDomainNameNetBios)),
                new FilterTypeField(FieldType.AccDomainNameDns, GetEnumName(FieldType.AccDomainNameDns)),
                new FilterTypeField(FieldType.AccDomainSid, GetEnumName(FieldType.AccDomainSid)),
                new FilterTypeField(FieldType.AccGroupNoMembers, GetEnumName(FieldType.AccGroupNoMembers)),
                new FilterTypeField(FieldType.IsInherited, GetEnumName(FieldType.IsInherited)),
                new FilterTypeField(FieldType.PermAdvanced, GetEnumName(FieldType.PermAdvanced)),
                new FilterTypeField(FieldType.PermBasic, GetEnumName(FieldType.PermBasic)),
                new FilterTypeField(FieldType.PermMatchParent, GetEnumName(FieldType.PermMatchParent)),
                new FilterTypeField(FieldType.AccLookupFailed, GetEnumName(FieldType.AccLookupFailed)),
                new FilterTypeField(FieldType.AccName, GetEnumName(FieldType.AccName)),
                new FilterTypeField(FieldType.AccSID, GetEnumName(FieldType.AccSID)),
                new FilterTypeField(FieldType.AccDisabled, GetEnumName(FieldType.AccDisabled)),
                new FilterTypeField(FieldType.DirectoryOwner, GetEnumName(FieldType.DirectoryOwner)),
                new FilterTypeField(FieldType.AccManager, GetEnumName(FieldType.AccManager)),
                new FilterTypeField(FieldType.AccDepartment, GetEnumName(FieldType.AccDepartment)),
                new FilterTypeField(FieldType.AccJobTitle, GetEnumName(FieldType.AccJobTitle)),
            };
            // List.Sort with no comparer uses FilterTypeField's own comparison, so the displayed
            // order comes from that type and not from the listing above.
            retVal.Sort();

            return retVal;
        }

        public static string GetEnumName(int type)
        {
            switch (type)
            {
                case FieldType.AccType:
                    return "Account type";
                case FieldType.AccName:
                    return "Account name";
                case FieldType.AccSID:
                    return "Account SID";
                case FieldType.AccDisabled:
                    return "Account disabled";
                case FieldType.DirectoryOwner:
                    return "Folder owner";

                case FieldType.AccDomainNameNetBios:
                    return "Domain name (NetBIOS)";
                case FieldType.AccDomainNameDns:
                    return "Domain name (DNS)";
                case FieldType.AccDomainSid:
                    return "Domain SID";

                case FieldType.AccGroupNoMembers:
                    return "Group is empty";
                case FieldType.AccLookupFailed:
                    return "Cannot find account details";

                case FieldType.PermApplyScope:
                    return "Applies to";
                case FieldType.PermAllowAccess:
                    return "Permission type";

                case FieldType.PermMatchParent:
                    return "Permissions are identical to parent directory";

                case FieldType.DirectoryFullPerm:
                    return "Directory all permissions";
                case FieldType.PermBasic:
                    return "Basic permissions";
                case FieldType.PermAdvanced:
                    return "Advanced permissions";
                case FieldType.IsInherited:
                    return "Permission is inherited";
                case FieldType.DirectoryInherits:
                    return "Directory inherits permissions";

                case FieldType.AccManager:
                    return "Manager";
                case FieldType.AccDepartment:
                    return "Department";
                case FieldType.AccJobTitle:
                    return "Job title";

                // An unknown code returns a message string instead of throwing.
                default:
                    return "Unrecognised target property type";
            }
        }

        /// <summary>
        /// Used when setting key fields.
        /// Permissions are not key values.
        /// </summary>
        public static bool IsPermissionField(int type)
        {
            // Only the four folder-level properties return false; every other code returns true,
            // including PermBasic, PermAdvanced and any number not defined above.
            switch (type)
            {
                case DirectoryOwner:
                case DirectoryFullPerm:
                case DirectoryInherits:
                case PermMatchParent:
                    return false;
                default:
                    return true;
            }
        }
    }
}
