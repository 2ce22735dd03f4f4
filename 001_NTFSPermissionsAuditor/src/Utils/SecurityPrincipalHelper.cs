/*
 * Defines SecurityPrincipalData, a holder for an account's SID, name, domain and SidType, used to
 * describe a security principal.
 */
using System;
using System.Security.Principal;
using System.DirectoryServices;
using System.Data.SQLite;
using Alphaleonis.Win32.Filesystem;
using System.Resources;
using System.Security.AccessControl;

namespace NTFSPermissionsAuditor.Utils
{
    public class SecurityPrincipalHelper
    {
        public class SecurityPrincipalData
        {
            /// <summary>
            /// The numbers matter: PermissionsTypeToIcon compares raw ints against these values, so
            /// renumbering them changes which icon is shown.
            /// </summary>
            public enum SidType
            {
                User = 1,
                Computer = 2,
                Group = 3,
                Domain = 4,
                Other = 5
            };

            public SecurityIdentifier SID { get; set; }

            public string Name { get; set; }

            public string AccountName { get; set; }

            public string DisplayName { get; set; }

            public string Domain { get; set; }

            public SidType Type { get; set; }

            /// <summary>
            /// AccountName and DisplayName are not set here and stay null until assigned.
            /// </summary>
            public SecurityPrincipalData(SecurityIdentifier PrincipalSid, string PrincipalDomain, string PrincipalName, SidType PrincipalType)
            {
                this.SID = PrincipalSid;
                this.Name = PrincipalName;
                this.Domain = PrincipalDomain;
                this.Type = PrincipalType;
            }
        }
    }
}
