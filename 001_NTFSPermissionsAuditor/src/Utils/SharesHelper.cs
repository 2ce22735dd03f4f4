using NTFSPermissionsAuditor.Core;
using NTFSPermissionsAuditor.Models;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace NTFSPermissionsAuditor.Utils
{
    /// <summary>
    /// Directory, share-list and share-ACL lookups. Each public method catches exceptions from its
    /// directory or native calls and reports failure through its return value: an empty or partial
    /// list, a placeholder row, or null.
    /// </summary>
    public class SharesHelper
    {
        private const int MAX_COMPUTERS = 25; // Default maximum computers to return
        /// <summary>
        /// Used both as the client timeout and as the server time limit, so a slow domain
        /// controller ends the query after about 10 seconds either way.
        /// </summary>
        private const int QUERY_TIMEOUT_MS = 10000; // Query timeout in milliseconds
        private const int ERROR_ACCESS_DENIED = 5; // Access denied error code

        // SECURITY: Constants for dangerous share access rights
        private const uint FILE_ALL_ACCESS = 0x001F01FF; // Full control access
        private const uint GENERIC_ALL = 0x10000000; // Generic all access
        private const uint GENERIC_WRITE = 0x40000000; // Generic write
        private const uint WRITE_DAC = 0x00040000; // Can modify DACL
        private const uint WRITE_OWNER = 0x00080000; // Can change ownership
        private const uint DELETE = 0x00010000; // Can delete
        private const uint CHANGE_WRITE_BITS = 0x00000116; // FILE_WRITE_DATA | FILE_APPEND_DATA | FILE_WRITE_EA | FILE_WRITE_ATTRIBUTES

        /// <summary>
        /// Returns at most maxComputersToReturn names. Zero, negative values and values above 100
        /// fall back to MAX_COMPUTERS (25). A caller-supplied filter replaces the default one
        /// entirely, so it must select computer objects on its own.
        /// </summary>
        public static List<string> GetDomainComputers(string domainName, int maxComputersToReturn = MAX_COMPUTERS, string computerFilter = null)
        {
            // Apply a reasonable default for maxComputersToReturn
            if (maxComputersToReturn <= 0 || maxComputersToReturn > 100)
            {
                maxComputersToReturn = MAX_COMPUTERS;
            }

            GlobalLogger.LogDebug($"Performing limited domain computer query on {domainName} (max: {maxComputersToReturn} computers)");

            // Apply a more selective filter by default if not provided
            if (string.IsNullOrEmpty(computerFilter))
            {
                computerFilter = "(&(objectCategory=computer)(operatingSystem=Windows Server*))";
            }

            var computers = new List<string>();

            try
            {
                using var domain = Domain.GetDomain(new System.DirectoryServices.ActiveDirectory.DirectoryContext(DirectoryContextType.Domain, domainName));

                // Get the directory entry for the domain
                using var domainEntry = domain.GetDirectoryEntry();
                using (var entry = new DirectoryEntry(domainEntry.Path))
                {
                    using (var searcher = new DirectorySearcher(entry))
                    {
                        // Optimize search parameters
                        searcher.PageSize = Math.Min(maxComputersToReturn, 1000); // Use a page size that matches our needs
                        searcher.Tombstone = false; // Don't include deleted objects
                        searcher.CacheResults = false; // Don't cache results to conserve memory
                        searcher.PropertiesToLoad.Add("name"); // Only load the properties we need

                        // Apply the filter
                        searcher.Filter = computerFilter;

                        // Set size limit to avoid retrieving too many entries
                        searcher.SizeLimit = maxComputersToReturn;

                        // Set a reasonable timeout
                        searcher.ClientTimeout = TimeSpan.FromMilliseconds(QUERY_TIMEOUT_MS);
                        searcher.ServerTimeLimit = TimeSpan.FromMilliseconds(QUERY_TIMEOUT_MS);

                        // Execute the search with a limit on results
                        var results = searcher.FindAll();

                        using (results) // Ensure results are disposed properly
                        {
                            foreach (SearchResult result in results)
                            {
                                if (result.Properties.Contains("name"))
                                {
                                    // Entries without a name are skipped and don't count toward
                                    // the limit. The count check is a second cap on top of
                                    // SizeLimit, in case more results come back than requested.
                                    computers.Add(result.Properties["name"][0].ToString());

                                    // Hard limit on how many computers we'll return
                                    if (computers.Count >= maxComputersToReturn)
                                    {
                                        GlobalLogger.LogDebug($"Domain query reached max limit of {maxComputersToReturn} computers");
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are swallowed here, so callers cannot tell an unreachable domain from one
                // with no matching computers. Names collected before the failure are still
                // returned.
                GlobalLogger.LogError(ex, "Active Directory computer query error for domain: " + domainName);
            }

            GlobalLogger.LogDebug($"Domain query returned {computers.Count} computers from {domainName}");
            return computers;
        }

        /// <summary>
        /// Gets shares on a specific computer
        /// </summary>
        /// <param name="computerName">Name of the computer</param>
        /// <returns>List of shares on the computer</returns>
        public static List<ShareItem> GetComputerShares(string computerName)
        {
            GlobalLogger.LogDebug("Querying shares on computer: " + computerName);
            var shares = new List<ShareItem>();

            try
            {
                int entriesRead = 0;
                int totalEntries = 0;
                // With MAX_PREFERRED_LENGTH the call returns every entry in one buffer, so the
                // resume handle is never used for a follow-up call.
                int resumeHandle = 0;
                // Stride for walking the native array. It must match the native SHARE_INFO_1
                // layout, or every entry after the first is read from the wrong offset.
                int structSize = Marshal.SizeOf(typeof(WindowsAPI.SHARE_INFO_1));
                IntPtr bufPtr = IntPtr.Zero;

                // Call NetShareEnum to get list of shares
                int result = WindowsAPI.NetShareEnum(
                    new StringBuilder(computerName),
                    1, // Level 1 to get basic share info
                    ref bufPtr,
                    0xFFFFFFFF, // MAX_PREFERRED_LENGTH
                    ref entriesRead,
                    ref totalEntries,
                    ref resumeHandle
                );

                // Check for success
                if (result == 0)
                {
                    IntPtr current = bufPtr;

                    // Loop through all shares
                    for (int i = 0; i < entriesRead; i++)
                    {
                        // Marshal the next entry
                        WindowsAPI.SHARE_INFO_1 shareInfo = (WindowsAPI.SHARE_INFO_1)Marshal.PtrToStructure(current, typeof(WindowsAPI.SHARE_INFO_1));

                        // Skip hidden administrative shares (those ending with $)
                        string shareName = shareInfo.shi1_netname ?? string.Empty;
                        if (!string.IsNullOrEmpty(shareName) && !shareName.EndsWith("$"))
                        {
                            shares.Add(new ShareItem(computerName, shareName, shareInfo.shi1_remark ?? string.Empty));
                        }

                        // Move to next record
                        if (IntPtr.Size == 8)
                        {
                            // Pointer arithmetic goes through ToInt64 in 64-bit processes so that
                            // high addresses are not truncated.
                            current = new IntPtr(current.ToInt64() + structSize);
                        }
                        else
                        {
                            current = new IntPtr(current.ToInt32() + structSize);
                        }
                    }

                    // Free the buffer allocated by the system
                    WindowsAPI.NetApiBufferFree(bufPtr);
                }
                else if (result == ERROR_ACCESS_DENIED)
                {
                    // Access denied - user doesn't have rights to enumerate shares on this computer
                    GlobalLogger.LogDebug($"Access denied when querying shares on {computerName}. Check permissions.");
                    // Failure is reported as a row with an empty share name and the message in the
                    // remark field, left unselected.
                    var shareItem = new ShareItem(computerName, string.Empty, "Access denied when querying shares on this computer. Check permissions.");
                    shareItem.IsSelected = false;
                    shares.Add(shareItem);
                }
                else
                {
                    // Other error - return a placeholder with error message
                    string errorMessage = GetNetShareErrorMessage(result);
                    GlobalLogger.LogDebug($"Error querying shares on {computerName}: {result} - {errorMessage}");
                    var shareItem = new ShareItem(computerName, string.Empty, $"Error querying shares: {errorMessage} (code: {result})");
                    shareItem.IsSelected = false;
                    shares.Add(shareItem);
                }
            }
            catch (Exception ex)
            {
                // Log and return error placeholder
                GlobalLogger.LogError(ex, "Exception querying shares on " + computerName);
                shares.Add(new ShareItem(computerName, string.Empty, $"Error: {ex.Message}"));
            }

            // On any failure the list holds a single row with an empty share name. An empty list
            // means the call succeeded but every share was hidden or unnamed.
            return shares;
        }

        /// <summary>
        /// Reads the DACL of a file share and classifies each ACE
        /// on the share's intrinsic rights mask. Inheritance is ignored - a
        /// share has a single level-502 share-level ACL, so every ACE here
        /// applies to the share as a whole.
        /// Uses NetShareGetInfo (level 502), which works purely off the
        /// share name.
        /// Returns null when the ACL cannot be read - an audit should never
        /// fail just because this lookup failed.
        /// </summary>
        public static List<SharePermission>? GetShareSecurity(string? server, string shareName, Func<SecurityIdentifier, AccountData> resolveAccount)
        {
            // Checked before any native call, so no buffer is allocated on this path.
            if (string.IsNullOrEmpty(shareName))
            {
                return null;
            }

            IntPtr infoBuf = IntPtr.Zero;
            try
            {
                int code = WindowsAPI.NetShareGetInfo(
                    string.IsNullOrEmpty(server) ? null : server, // null => local machine
                    shareName,
                    502, // SHARE_INFO_502 - includes the share security descriptor
                    out infoBuf);

                // null (not an empty list) means the ACL was not collected. An empty list means it
                // was read but had no usable allow or deny entries.
                if (code != 0)
                {
                    GlobalLogger.LogDebug($"NetShareGetInfo failed for \\\\{server}\\{shareName}: code {code}. No share-level ACL collected.");
                    return null;
                }

                // Every return from here on passes through the finally block, which frees infoBuf.
                var info = (WindowsAPI.SHARE_INFO_502)Marshal.PtrToStructure(infoBuf, typeof(WindowsAPI.SHARE_INFO_502))!;

                if (info.shi502_security_descriptor == IntPtr.Zero)
                {
                    GlobalLogger.LogDebug($"No security descriptor on share \\\\{server}\\{shareName}.");
                    return null;
                }

                // The descriptor lives inside infoBuf, so it is copied into a managed array before
                // the buffer is freed and is parsed only from that copy.
                uint sdLength = WindowsAPI.GetSecurityDescriptorLength(info.shi502_security_descriptor);
                if (sdLength == 0)
                {
                    return null;
                }

                var raw = new byte[sdLength];
                Marshal.Copy(info.shi502_security_descriptor, raw, 0, (int)sdLength);

                var descriptor = new RawSecurityDescriptor(raw, 0);
                var results = new List<SharePermission>();
                // A descriptor without a DACL yields an empty list, not null.
                if (descriptor.DiscretionaryAcl != null)
                {
                    var aces = descriptor.DiscretionaryAcl.GetEnumerator();
                    while (aces.MoveNext())
                    {
                        // Only allow and deny CommonAces carry a
                        // single identity + access mask we can classify for display
                        if (aces.Current is CommonAce ace && (ace.AceType == AceType.AccessAllowed || ace.AceType == AceType.AccessDenied))
                        {
                            // AceType shows Allow or Deny
                            var allow = ace.AceType == AceType.AccessAllowed;
                            var level = MapAccessMask((uint)ace.AccessMask);
                            var account = resolveAccount(ace.SecurityIdentifier);
                            // Entries whose SID the resolver maps to null are dropped without
                            // logging.
                            if (account != null)
                            {
                                results.Add(new SharePermission(account, level, allow));
                            }
                        }
                    }
                }
                return results;
            }
            catch (Exception ex)
            {
                // Log at debug level only - a missing or unreadable share ACL is
                // not treated as an error condition.
                GlobalLogger.LogDebug($"Failed to read share-level ACL for \\\\{server}\\{shareName}: {ex.Message}");
                return null;
            }
            finally
            {
                if (infoBuf != IntPtr.Zero)
                {
                    WindowsAPI.NetApiBufferFree(infoBuf);
                }
            }
        }

        /// <summary>
        /// A mask that passes both the full-control and the change tests must come out as
        /// FullControl. A single WRITE_DAC or WRITE_OWNER bit is enough for FullControl, and any
        /// single write bit or DELETE is enough for Change. Everything else, including a zero mask,
        /// maps to Read. Example: 0x001301BF has DELETE set but neither WRITE_DAC nor WRITE_OWNER,
        /// and lacks part of FILE_ALL_ACCESS, so it maps to Change. 0x001200A9 shares no bit with
        /// the write or delete masks and maps to Read.
        /// </summary>
        private static SharePermissionLevel MapAccessMask(uint mask)
        {
            // Strongest level first: FullControl, then Change, then Read.
            if ((mask & GENERIC_ALL) != 0 ||
                (mask & FILE_ALL_ACCESS) == FILE_ALL_ACCESS ||
                (mask & WRITE_DAC) != 0 ||
                (mask & WRITE_OWNER) != 0)
            {
                return SharePermissionLevel.FullControl;
            }

            if ((mask & GENERIC_WRITE) != 0 ||
                (mask & CHANGE_WRITE_BITS) != 0 ||
                (mask & DELETE) != 0)
            {
                return SharePermissionLevel.Change;
            }

            return SharePermissionLevel.Read;
        }

        // Helper to get readable error message for NetShareEnum
        private static string GetNetShareErrorMessage(int errorCode)
        {
            // Unlisted codes fall back to a generic text that still carries the number.
            switch (errorCode)
            {
                // Not reached from GetComputerShares, which handles access denied in its own
                // branch before calling this.
                case ERROR_ACCESS_DENIED:
                    return "Access Denied";
                case 53:
                    return "Network path not found";
                case 1231:
                    return "Network busy or unavailable";
                case 1722:
                    return "RPC server unavailable";
                case 2312:
                    return "Session timeout";
                default:
                    return $"Error code {errorCode}";
            }
        }
    }
}
