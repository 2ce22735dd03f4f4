/*
 * Looks up Active Directory domains and accounts. GetAvailableDomains returns the current domain
 * plus the domains it trusts in the outbound direction. FindADAccounts builds an LDAP filter for
 * one account kind and escapes the search text with EscapeLdapFilterValue first. It then binds to
 * the domain, with alternate credentials when a username is given, pages through the matches and
 * maps each one to an AccountData. Per-result lookups that fail are swallowed, so an entry can
 * come back only partly filled.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Text;
using NTFSPermissionsAuditor.Core;
using NTFSPermissionsAuditor.Enums;

namespace NTFSPermissionsAuditor.Utils
{
    public class ADUtils
    {
        /// <summary>
        /// Get all the available domains (current+trusted domains).
        /// </summary>
        /// <returns>A <see cref="List{String}"/> object containing all available domains.</returns>
        public static List<string> GetAvailableDomains()
        {
            var domainNames = new List<string>();

            // Get current domain DNS name.
            using (var currentDomain = Domain.GetCurrentDomain())
            {
                domainNames.Add(currentDomain.Name);

                // Get all trusted domains for current domain.
                foreach (TrustRelationshipInformation objRelationship in currentDomain.GetAllTrustRelationships())
                {
                    // Only outbound or bidirectional trusts are kept, meaning the current domain
                    // trusts the target. Accounts from those domains can then be granted access
                    // here. Inbound-only trusts are skipped.
                    if ((objRelationship.TrustDirection == TrustDirection.Outbound) || (objRelationship.TrustDirection == TrustDirection.Bidirectional))
                    {
                        domainNames.Add(objRelationship.TargetName);
                    }
                }
            }
            // The default string sort puts the current domain wherever it falls alphabetically,
            // not first. Duplicates are not removed.
            domainNames.Sort();

            return domainNames;
        }

        /// <summary>
        /// Find AD accounts that contains the filter text.
        /// </summary>
        /// <param name="domainName">Name of the domain.</param>
        /// <param name="type">Type of the account.</param>
        /// <param name="name">Filter text.</param>
        /// <param name="altUsername">Alternate credential username.</param>
        /// <param name="altPassword">Alternate credential password.</param>
        /// <returns> A <see cref="List{AccountData}"/> object containing all available account(s) or empty if none found.</returns>
        public static List<AccountData> FindADAccounts(string domainName, string type, string name, string altUsername, string altPassword)
        {
            var result = new List<AccountData>();

            // Build search filter.
            string filter = string.Empty;
            // The text is escaped before it is concatenated, so special characters match literally
            // while the surrounding asterisks still give a substring match. For example, "a*b"
            // becomes "a\2ab" and only matches names containing "a*b".
            string escapedName = EscapeLdapFilterValue(name);
            // Type is matched exactly and case-sensitively against "User", "Computer" and "Group".
            // Any other value leaves the filter as an empty string.
            if (type.Equals("User"))
            {
                // Matches when the text appears in sAMAccountName, cn or displayName, limited to
                // objects with the given samAccountType.
                filter = "(&(samAccountType=805306368)(|(sAMAccountName=*" + escapedName + "*)(cn=*" + escapedName + "*)(displayName=*" + escapedName + "*)))";
            }
            if (type.Equals("Computer"))
            {
                // Group and standalone managed service accounts are excluded so that only ordinary
                // computer objects remain.
                filter = "(&(objectCategory=computer)(cn=*" + escapedName + "*)(!objectClass=msDS-GroupManagedServiceAccount)(!objectClass=msDS-ManagedServiceAccount))";
            }
            if (type.Equals("Group"))
            {
                filter = "(&(objectCategory=group)(cn=*" + escapedName + "*))";
            }

            // Create directory entry (with alternate credentials if provided).
            using (var objDomain = Domain.GetDomain(string.IsNullOrEmpty(altUsername) ? new DirectoryContext(DirectoryContextType.Domain, domainName)
                                                                                      : new DirectoryContext(DirectoryContextType.Domain, domainName, altUsername, altPassword)))
            {
                using (var objDomainDE = objDomain.GetDirectoryEntry())
                {
                    // The same credentials are also set on the DirectoryEntry, so the search
                    // itself binds as the alternate account using Secure authentication.
                    if (!string.IsNullOrEmpty(altUsername))
                    {
                        objDomainDE.Username = altUsername;
                        objDomainDE.Password = altPassword;
                        objDomainDE.AuthenticationType = AuthenticationTypes.Secure;
                    }

                    // Create the searcher.
                    using (var objDomainSearcher = new DirectorySearcher(objDomainDE))
                    {
                        // A non-zero PageSize turns on paged searching. Results beyond the
                        // server's size limit are then fetched in pages of 1000.
                        objDomainSearcher.PageSize = 1000;
                        // Only the attributes read below are requested.
                        objDomainSearcher.PropertiesToLoad.AddRange(new[] { "userPrincipalName", "sAMAccountName", "displayName", "cn", "objectSid", "objectClass" });
                        objDomainSearcher.Filter = filter;
                        using (var objResults = objDomainSearcher.FindAll())
                        {
                            foreach (SearchResult item in objResults)
                            {
                                var acc = new AccountData();
                                acc.DomainNameDNS = domainName;
                                try
                                {
                                    // The NetBIOS name is resolved again for every result, even
                                    // though domainName never changes. If resolution fails, the
                                    // field is left unset.
                                    acc.DomainNameNetBIOS = WindowsAPI.GetDomainControllerFromDomainName(domainName, string.Empty, false).DomainName;
                                }
                                catch (System.Exception) { }
                                if (item.Properties.Contains("objectSid"))
                                {
                                    try
                                    {
                                        // objectSid is binary, so it is parsed from offset 0 of
                                        // the first value. A malformed value leaves Sid unset.
                                        acc.Sid = new System.Security.Principal.SecurityIdentifier((byte[])item.Properties["objectSid"][0], 0);
                                    }
                                    catch (System.Exception) { }
                                }
                                try
                                {
                                    // Names resolved from the SID take precedence. The attribute
                                    // fallbacks below only fill AccountName and DisplayName when
                                    // they are still empty.
                                    acc.LookupAccountSid(string.Empty);
                                }
                                catch (System.Exception) { }
                                if (string.IsNullOrEmpty(acc.AccountName))
                                {
                                    if (item.Properties.Contains("sAMAccountName"))
                                    {
                                        // sAMAccountName is preferred, and cn is used only when it
                                        // is absent.
                                        acc.AccountName = System.Convert.ToString(item.Properties["sAMAccountName"][0]);
                                    }
                                    else if (item.Properties.Contains("cn"))
                                    {
                                        acc.AccountName = System.Convert.ToString(item.Properties["cn"][0]);
                                    }
                                }
                                if (string.IsNullOrEmpty(acc.DisplayName))
                                {
                                    if (item.Properties.Contains("displayName"))
                                    {
                                        acc.DisplayName = System.Convert.ToString(item.Properties["displayName"][0]).Trim();
                                    }
                                    // A displayName that is missing or only whitespace falls back
                                    // to the trimmed cn.
                                    if (string.IsNullOrWhiteSpace(acc.DisplayName) && item.Properties.Contains("cn"))
                                    {
                                        acc.DisplayName = System.Convert.ToString(item.Properties["cn"][0]).Trim();
                                    }
                                }
                                if (item.Properties.Contains("objectClass"))
                                {
                                    // Computer is tested first because computer objects also list
                                    // user in their objectClass. If no branch matches, Type keeps
                                    // its default.
                                    if (item.Properties["objectClass"].Contains("computer"))
                                    {
                                        acc.Type = AccountType.Computer;
                                    }
                                    else if (item.Properties["objectClass"].Contains("user") && item.Properties["objectClass"].Contains("person") && !item.Properties["objectClass"].Contains("computer"))
                                    {
                                        acc.Type = AccountType.User;
                                    }
                                    else if (item.Properties["objectClass"].Contains("group"))
                                    {
                                        acc.Type = AccountType.Group;
                                    }
                                }
                                // Every result is added, including ones whose enrichment failed.
                                result.Add(acc);
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Escape the special characters of a value used inside an LDAP search filter.
        /// </summary>
        /// <param name="value">Value to escape.</param>
        private static string EscapeLdapFilterValue(string value)
        {
            // Null and empty input both yield an empty string.
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            foreach (char ch in value)
            {
                // Each special character becomes a backslash plus its two-digit hex code. For
                // example, "(x)" becomes "\28x\29". All other characters, including non-ASCII
                // ones, are copied unchanged.
                switch (ch)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }
    }
}
